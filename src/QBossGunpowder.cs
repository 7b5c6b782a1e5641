/*
 * Runs a gunpowder trail attack in two parts. On the server, Initialize stores owner and damage,
 * starts a coroutine that sets isExpanding, and sends an RPC that starts AttackCoroutine on each
 * client. While isExpanding holds, Update lengthens a particle trail along direction until a
 * raycast against tiles reaches a wall. The server coroutine then waits 4 seconds and flags
 * disappearing, and Update destroys the object when the destroy timer reports true. After a delay,
 * AttackCoroutine steps a blast outward along the same direction, spawning fx everywhere but
 * damaging only on the server, each target at most once.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Mirror;

using FMODUnity;
using System.Runtime.InteropServices;

public class QBossGunpowder : NetworkBehaviour
{
    [Header("Expand")]
    [SyncVar] public Vector2 direction = Vector2.zero;

    public Vector2 Networkdirection
    {
        get => direction;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref direction, 1uL, null);
    }

    [Header("Powder Particle")]
    public ParticleSystem powderParticle;
    /// <summary>
    /// Distance the trail tip has moved along direction. It is reset to 0 in Start and grown
    /// locally on every instance while expanding.
    /// </summary>
    public float length;

    [SyncVar] public bool isExpanding;

    public bool NetworkisExpanding
    {
        get => isExpanding;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isExpanding, 2uL, null);
    }

    public float expandSpeed = 10;
    private float expandSkinWidth = -1.0f;
    public float waitTimeBeforeAttack = 0.75f;
    public float expandAttackSpeed = 10;
    public float expandAttackWaitTime = 0.1f;
    public float attackRadius = 1.5f;

    [Header("Attack")]
    public EventReference attackSound;
    public GameObject attackFxPrefab;
    private UnitAvatar owner;
    private float damage;
    private static Collider2D[] cachedColliders = new Collider2D[20];
    /// <summary>
    /// Spans the whole attack, so each CombatBehaviour is damaged at most once per gunpowder
    /// object.
    /// </summary>
    private readonly HashSet<CombatBehaviour> attackedSet = new HashSet<CombatBehaviour>();

    [Header("Disappearing")]
    public bool isDisappearing;
    private Timer destroyTimerAfterDisappearing = new Timer(1.0f);


    private void Start()
    {
        length = 0.0f;
    }

    [Server]
    public void Initialize(UnitAvatar owner, Vector2 direction, float damage)
    {
        if (!NetworkServer.active) {Debug.LogWarning("[Server] function 'System.Void QBossGunpowder::Initialize(UnitAvatar,UnityEngine.Vector2,System.Single)' called when server was not active"); return;};
        this.owner = owner;
        Networkdirection = direction;
        this.damage = damage;

        // Expand Coroutine
        StartCoroutine(ServerExpandCoroutine());

        // Attack Coroutine (Client)
        RpcAttackCoroutine(direction);
    }

    [ClientRpc]
    private void RpcAttackCoroutine(Vector2 direction)
    {
        // Each client steps the blast from its own current transform position.
        StartCoroutine(AttackCoroutine(this.transform.position, direction));
    }

    /// <summary>
    /// Waits until Update clears isExpanding on reaching a wall, then 4 seconds, before marking the
    /// object for removal. If no wall is ever reached, it keeps waiting.
    /// </summary>
    private IEnumerator ServerExpandCoroutine()
    {
        NetworkisExpanding = true;
        while (isExpanding) yield return null;
        yield return new WaitForSeconds(4.0f);
        isDisappearing = true;
    }

    private void Update()
    {
        // The particle follows the trail tip every frame, even after expansion stops.
        powderParticle.transform.position = this.transform.position + (Vector3)direction * length;
        if (isExpanding)
        {
            length += Time.deltaTime * expandSpeed;

            // The skin width of -1 shortens the wall ray by one unit. At length 3 the ray is 2
            // long, and below length 1 it is clamped to 0.
            float calcLength = length + expandSkinWidth;
            if (calcLength < 0) calcLength = 0;
            // Stop expanding if colliding
            if (Physics2D.Raycast(transform.position, direction, calcLength, CombatManager.TileLayerMask))
            {
                NetworkisExpanding = false;
                powderParticle.Stop();
            }

        }

        if (isServer && isDisappearing && destroyTimerAfterDisappearing.Update(Time.deltaTime))
        {
            NetworkServer.Destroy(this.gameObject);
        }
    }

    private IEnumerator AttackCoroutine(Vector3 startPosition, Vector3 direction)
    {
        // Wait before attacking
        yield return new WaitForSeconds(waitTimeBeforeAttack);
        // Audio
        if (!attackSound.IsNull) RuntimeManager.PlayOneShot(attackSound, transform.position);

        // Each step spawns fx and waits half of expandAttackWaitTime, then does both again. With
        // 0.1, a step takes 0.1 s, and the 20 steps take about 2 s after the 0.75 s delay.
        WaitForSeconds wfs = new WaitForSeconds(expandAttackWaitTime / 2.0f);
        Vector3 currentPosition = startPosition;
        float checkLength = 0.0f;

        // Damage
        for (int i = 0; i < 20; i++)
        {
            // The blast moves expandAttackSpeed times direction each step, while checkLength grows
            // by expandAttackSpeed for the wall ray from the object's origin. The loop stops at
            // the first step whose ray reaches a tile.
            currentPosition += direction * expandAttackSpeed;
            checkLength += expandAttackSpeed;
            // Collision check with wall
            if (Physics2D.Raycast(transform.position, direction, checkLength, CombatManager.TileLayerMask)) break;

            // Damage Hitbox
            if (isServer && owner)
            {
                int numColliders = BratavexPhysics2D.OverlapCircle(currentPosition, attackRadius, cachedColliders, CombatManager.Topdown1FLayerMask);
                for (int j = 0; j < numColliders; j++)
                {
                    // If not hit with monster, skip
                    if (!cachedColliders[j].TryGetComponent(out Hitbox hitbox)) continue;
                    // Combat Behaviour is unavailable, skip
                    CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();
                    if (!combatBehaviour) continue;
                    // If the object already damaged, skip
                    if (attackedSet.Contains(combatBehaviour)) continue;

                    // Damage !
                    DamageInstance damageInstance = DamageInstance.GetDamage(owner, "Gunpowder", hitbox.transform.position, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), this.damage, EDamageType.Projectile, EDamageFromType.DirectAttack, direction.normalized);
                    combatBehaviour.ApplyDamage(damageInstance);

                    attackedSet.Add(combatBehaviour);
                }
            }

            // Fx
            SpriteFx.Pool.Spawn(attackFxPrefab, currentPosition + (Vector3)Random.insideUnitCircle);

            yield return wfs;

            SpriteFx.Pool.Spawn(attackFxPrefab, currentPosition + (Vector3)Random.insideUnitCircle);

            yield return wfs;
        }
    }
}
