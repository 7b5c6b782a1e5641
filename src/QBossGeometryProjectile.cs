/*
 * Drives a boss attack in which several vertex objects start evenly spaced on a circle around a
 * target point, slide inward to it, and then explode there. Start builds the vertices from the
 * synchronized target, count, angle and radius on every instance, and Update moves them each frame
 * on server and clients alike. Only the server applies damage: it checks vertex overlaps on a
 * timer, keeps a short per-target cooldown list, and once every vertex has arrived calls Explode,
 * which damages the area, flags exploded and sends the effects RPC. After that, every instance
 * hides the vertices, and the server destroys the object once destroyTimer reports true.
 */
using System.Collections.Generic;

using UnityEngine;

using Mirror;

using FMODUnity;
using System.Runtime.InteropServices;

public class QBossGeometryProjectile : NetworkBehaviour
{
    [SyncVar] public Vector2 targetPosition = Vector2.zero;

    /// <summary>
    /// Server code sets the target through this property, which hands Mirror's setter dirty bit 1
    /// so the change is sent to clients. Each synchronized field below uses its own bit (2, 4, 8,
    /// 16, 32) in the same way.
    /// </summary>
    public Vector2 NetworktargetPosition
    {
        get => targetPosition;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref targetPosition, 1uL, null);
    }

    [SyncVar] public int vertexCount = 4;

    public int NetworkvertexCount
    {
        get => vertexCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref vertexCount, 2uL, null);
    }

    [SyncVar] public float angleOffset = 90.0f;

    public float NetworkangleOffset
    {
        get => angleOffset;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref angleOffset, 4uL, null);
    }

    [SyncVar] public float radius = 3.0f;

    public float Networkradius
    {
        get => radius;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref radius, 8uL, null);
    }

    /// <summary>
    /// Set only by Initialize on the server and not synchronized, so clients never hold owner or
    /// damage. With no owner, no damage is dealt.
    /// </summary>
    private UnitAvatar owner;
    private float damage;

    [Header("Vertex")]
    public GameObject vertexPrefab;

    [Header("Movement")]
    [SyncVar] public float moveSpeed = 5.0f;

    public float NetworkmoveSpeed
    {
        get => moveSpeed;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref moveSpeed, 16uL, null);
    }

    public float arrivalThreshold = 0.1f;

    [Header("Collision")]
    public float hitRadius = 0.5f;
    /// <summary>
    /// Collision checks run only when this timer's Update reports true, not every frame.
    /// </summary>
    public Timer collisionTimer = new Timer(0.2f);
    /// <summary>
    /// Overlap result buffer shared by every instance, with 20 slots; each use reads it right after
    /// filling it.
    /// </summary>
    private static Collider2D[] cachedColliders = new Collider2D[20];

    // Cooldown for objects that were damaged
    private const float AttackedCooldown = 0.5f;
    /// <summary>
    /// Records one damaged target and the time since it was hit. UpdateAttackedCooldowns drops the
    /// entry once timer reaches AttackedCooldown.
    /// </summary>
    private class AttackedEntry
    {
        public CombatBehaviour combatBehaviour;
        public float timer;
    }
    private readonly List<AttackedEntry> attackedList = new List<AttackedEntry>();

    [Header("FX")]
    public GameObject spawnFxPrefab;
    public GameObject tailFxPrefab;
    public Timer tailFxTimer = new Timer(0.1f);
    public GameObject explosionFxPrefab;

    [Header("Explosion")]
    public float explosionRadius = 1.0f;
    [SyncVar] public bool exploded;

    public bool Networkexploded
    {
        get => exploded;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref exploded, 32uL, null);
    }

    [Header("Disappearing")]
    public Timer destroyTimer = new Timer(1.0f);

    public EventReference explosionSound;


    /// <summary>
    /// Parallel arrays indexed by vertex and created in Start. They stay null when no vertices are
    /// built, and then Update does nothing.
    /// </summary>
    private Transform[] vertexTransforms;
    private SpriteRenderer[] vertexRenderers;
    private bool[] vertexArrived;

    /// <summary>
    /// Start reads targetPosition to place the vertices, so this must run on the server before
    /// Start does.
    /// </summary>
    [Server]
    public void Initialize(UnitAvatar owner, float damage, Vector2 targetPosition)
    {
        if (!NetworkServer.active) {Debug.LogWarning("[Server] function 'System.Void QBossGeometryProjectile::Initialize(UnitAvatar,System.Single,UnityEngine.Vector2)' called when server was not active"); return;};
        this.owner = owner;
        this.damage = damage;
        NetworktargetPosition = targetPosition;
    }

    private void Start()
    {
        // A non-positive count or a missing prefab leaves the arrays null, so the projectile never
        // moves or explodes.
        if (vertexCount <= 0 || !vertexPrefab) return;

        vertexTransforms = new Transform[vertexCount];
        vertexRenderers = new SpriteRenderer[vertexCount];
        vertexArrived = new bool[vertexCount];

        // With vertexCount 4 and angleOffset 90, gapAngle is 90 and the vertices sit at angles 90,
        // 180, 270 and 360, each radius (3) away from the target.
        float gapAngle = 360.0f / vertexCount;
        for (int i = 0; i < vertexCount; i++)
        {
            float angle = angleOffset + gapAngle * i;
            Vector2 direction = BratavexUtility.GetVector2FromAngle(angle);
            Vector2 startPosition = targetPosition + direction * radius;
            Vector2 towardVector = targetPosition - startPosition;

            // Each vertex is rotated to face the target and parented to this object, so destroying
            // the projectile removes the vertices as well.
            GameObject vertexObject = Instantiate(vertexPrefab, startPosition, Quaternion.Euler(0, 0, BratavexUtility.GetAngleFromVector(towardVector)), this.transform);
            vertexTransforms[i] = vertexObject.transform;
            vertexRenderers[i] = vertexObject.GetComponentInChildren<SpriteRenderer>();
            vertexArrived[i] = false;

            if (spawnFxPrefab)
            {
                SpriteFx.Pool.Spawn(spawnFxPrefab, startPosition);
            }
        }
    }

    private void Update()
    {
        if (vertexTransforms == null) return;

        // Once exploded, every instance hides the vertices each frame, and only the server counts
        // down destroyTimer. Returning here also keeps Explode from running a second time.
        if (exploded)
        {
            DisableAllRenderers();

            if (isServer && destroyTimer.Update(Time.deltaTime))
            {
                NetworkServer.Destroy(this.gameObject);
            }
            return;
        }

        // Stays true only if every vertex had already arrived or arrives this frame.
        bool allArrived = true;
        for (int i = 0; i < vertexTransforms.Length; i++)
        {
            if (vertexArrived[i]) continue;

            Vector2 currentPosition = vertexTransforms[i].position;
            Vector2 toward = targetPosition - currentPosition;
            float distance = toward.magnitude;

            // A vertex within arrivalThreshold snaps exactly onto the target and is hidden. From
            // then on it is skipped by movement, tail fx and collision checks.
            if (distance <= arrivalThreshold)
            {
                vertexTransforms[i].position = targetPosition;
                vertexArrived[i] = true;

                if (vertexRenderers[i])
                {
                    vertexRenderers[i].enabled = false;
                }
            }
            else
            {
                allArrived = false;
                float step = moveSpeed * Time.deltaTime;
                // Clamping stops overshoot. At moveSpeed 5 and a 0.05 s frame the step is 0.25, so
                // a vertex 0.2 away moves only 0.2 and lands on the target; on the next frame its
                // distance is 0 and it counts as arrived.
                if (step > distance)
                {
                    step = distance;
                }
                vertexTransforms[i].position += (Vector3)(toward.normalized * step);
            }
        }

        // Tail fx spawn only for vertices still moving, each rotated along its heading toward the
        // target.
        if (tailFxPrefab && tailFxTimer.Update(Time.deltaTime))
        {
            for (int i = 0; i < vertexTransforms.Length; i++)
            {
                if (vertexArrived[i]) continue;

                Vector2 currentPosition = vertexTransforms[i].position;
                Vector2 toward = targetPosition - currentPosition;
                float angle = BratavexUtility.GetAngleFromVector(toward);
                SpriteFx.Pool.Spawn(tailFxPrefab, vertexTransforms[i].position + Vector3.up * 0.0001f)
                    .SetRotation(new Vector3(0f, 0f, angle));
            }
        }

        if (isServer)
        {
            // Cooldowns are aged before the collision check, so entries that expire this frame no
            // longer block a hit.
            UpdateAttackedCooldowns();

            if (collisionTimer.Update(Time.deltaTime)) CheckCollisions();

            // Runs on the frame the last vertex arrives and sets exploded, so later frames take
            // the branch above.
            if (allArrived) Explode();
        }
    }

    /// <summary>
    /// Walks the list backwards so RemoveAt does not shift entries that have not yet been visited.
    /// A target is blocked for 0.5 s of accumulated time and can be hit again at the first
    /// collision check after that.
    /// </summary>
    private void UpdateAttackedCooldowns()
    {
        for (int i = attackedList.Count - 1; i >= 0; i--)
        {
            attackedList[i].timer += Time.deltaTime;
            if (attackedList[i].timer >= AttackedCooldown)
            {
                attackedList.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Damages hostile targets that overlap any vertex still moving. An entry is added right after
    /// each hit, so a target touched by several vertices or hitboxes in one check is damaged only
    /// once.
    /// </summary>
    private void CheckCollisions()
    {
        if (!owner) return;
        long hostileFactionLayers = owner.GetHostileFactionLayers(EDamageFromType.DirectAttack);

        for (int i = 0; i < vertexTransforms.Length; i++)
        {
            if (vertexArrived[i]) continue;

            Vector2 currentPosition = vertexTransforms[i].position;
            int numColliders = BratavexPhysics2D.OverlapCircle(currentPosition, hitRadius, cachedColliders, CombatManager.Topdown1FLayerMask);

            for (int j = 0; j < numColliders; j++)
            {
                // If not hit with monster, skip
                if (!cachedColliders[j].TryGetComponent(out Hitbox hitbox)) continue;
                // Combat Behaviour is unavailable, skip
                CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();
                if (!combatBehaviour) continue;

                // If the object already damaged, skip
                bool alreadyAttacked = false;
                for (int k = 0; k < attackedList.Count; k++)
                {
                    if (attackedList[k].combatBehaviour == combatBehaviour)
                    {
                        alreadyAttacked = true;
                        break;
                    }
                }
                if (alreadyAttacked) continue;

                // Damage !
                Vector2 normal = (targetPosition - currentPosition).normalized;
                DamageInstance damageInstance = DamageInstance.GetDamage(owner, "GeometryProjectile", hitbox.transform.position, hostileFactionLayers, this.damage, EDamageType.Projectile, EDamageFromType.DirectAttack, normal);
                combatBehaviour.ApplyDamage(damageInstance);
                attackedList.Add(new AttackedEntry { combatBehaviour = combatBehaviour, timer = 0 });
            }
        }
    }

    /// <summary>
    /// Damages every hitbox with a CombatBehaviour inside explosionRadius around the target, with a
    /// zero normal. attackedList is not consulted, so targets still on cooldown from vertex hits
    /// are struck as well. The RPC then plays the effects.
    /// </summary>
    [Server]
    private void Explode()
    {
        if (!NetworkServer.active) {Debug.LogWarning("[Server] function 'System.Void QBossGeometryProjectile::Explode()' called when server was not active"); return;};
        Networkexploded = true;

        // Damage
        if (owner)
        {
            long hostileFactionLayers = owner.GetHostileFactionLayers(EDamageFromType.DirectAttack);
            int numColliders = BratavexPhysics2D.OverlapCircle(targetPosition, explosionRadius, cachedColliders, CombatManager.Topdown1FLayerMask);
            for (int j = 0; j < numColliders; j++)
            {
                // If not hit with monster, skip
                if (!cachedColliders[j].TryGetComponent(out Hitbox hitbox)) continue;
                // Combat Behaviour is unavailable, skip
                CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();
                if (!combatBehaviour) continue;

                // Damage !
                DamageInstance damageInstance = DamageInstance.GetDamage(owner, "GeometryExplosion", hitbox.transform.position, hostileFactionLayers, this.damage, EDamageType.Projectile, EDamageFromType.DirectAttack, Vector2.zero);
                combatBehaviour.ApplyDamage(damageInstance);
            }
        }

        RpcExplode();
    }

    /// <summary>
    /// Runs on each client, the host included, to play the explosion fx, sound and camera shake at
    /// the target. It has no effect on damage.
    /// </summary>
    [ClientRpc]
    private void RpcExplode()
    {
        if (explosionFxPrefab) SpriteFx.Pool.Spawn(explosionFxPrefab, targetPosition);
        if (!explosionSound.IsNull) RuntimeManager.PlayOneShot(explosionSound, targetPosition);
        if (GameCamera.Instance) GameCamera.Instance.targetTracker.CreateCameraShaking(targetPosition, EShakeCameraType.Impact, Vector2.one * 0.2f, time: 0.2f, sensitivity: 1.0f);
    }

    /// <summary>
    /// Called every frame after the explosion. The enabled check skips renderers that are already
    /// hidden, including those hidden on arrival.
    /// </summary>
    private void DisableAllRenderers()
    {
        if (vertexRenderers == null) return;
        for (int i = 0; i < vertexRenderers.Length; i++)
        {
            if (vertexRenderers[i] && vertexRenderers[i].enabled)
            {
                vertexRenderers[i].enabled = false;
            }
        }
    }
}
