/*
 * Drives a networked sword orb that flies to a target point, spins up into a damaging blade storm,
 * then either ends or flies back to its owner. The server owns the state: it moves the object,
 * advances lifePhase (0 travelling, 1 storm, 2 ended, 3 returning), ticks area damage and syncs
 * the blade angle. Every client reads those synced values to show the warning circle, the storm
 * effects and the animator transitions. Initialize has to run before the object is spawned,
 * because OnStartServer aims the blade from targetPosition and the damage code reads owner. The
 * object despawns through DestroyAnimation or when it arrives back at the owner.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class SwordSphere : NetworkBehaviour
{
    /// <summary>
    /// Times the storm on the server while lifePhase is 1. When it completes and useInfinityLife is
    /// off, the phase moves to 2.
    /// </summary>
    public Timer lifeTimer = new Timer(3);
    private Vector3 targetPosition = Vector3.zero;
    private Vector3 prevOwnerPosition = Vector3.zero;

    [SyncVar]
    public int lifePhase;

    /// <summary>
    /// Writing through this property instead of the field lets Mirror mark the change with dirty
    /// bit 1 and send it to clients. Every server write of the phase in this class goes through it.
    /// </summary>
    public int NetworklifePhase
    {
        get => lifePhase;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref lifePhase, 1uL, null);
    }

    public bool useInfinityLife = false;

    public Animator2D_SpriteRenderer animator;

    [Header("Blade Object")]
    public Transform bladeObjectTransform;
    public float bladeObjectRotationSpeed = 360;
    public float bladeObjectSpeedAcceleration = 360;

    private float curBladeObjectRotationSpeed = 0;
    /// <summary>
    /// Holds the blade angle in hundredths of a degree, packed as an int for sync. For example,
    /// 123.456° is sent as 12345 and read back by clients as 123.45°.
    /// </summary>
    [SyncVar]
    public int moveDirectionClientSide = 0;

    public int NetworkmoveDirectionClientSide
    {
        get => moveDirectionClientSide;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref moveDirectionClientSide, 2uL, null);
    }

    private UnitAvatar owner = null;

    [Header("Movement")]
    public float moveAcceleration = 10;
    private float moveVelocity = 0;

    [Header("Blade Storm")]
    public GameObject bladeStormStartFxPrefabs;
    public GameObject bladeStormFxPrefabs;
    public Timer bladeStormFxSpawnTimer = new Timer(0.05f);
    public float bladeStormFxOnCycleRandomRatio = 0.4f;

    public GameObject bladeStormSlashFxPrefabs;
    public float bladeStormSlashFxOnCycleRandomRatio = 0.4f;
    public Timer bladeStormSlashFxSpawnTimer = new Timer(0.05f);
    public float bladeStormSlashFxInRadius = 3;
    public float bladeStormSlashFxOutRadius = 4;

    /// <summary>
    /// Radius of both the warning circle and the storm's damage query. The gizmo draws it in red.
    /// </summary>
    public float collisionCheckRadius = 3.5f;

    public bool useCustomWarningSize = true;
    public string warningSize = "112x112";

    UI_AOEWarning bladeStormFxWarning = null;
    bool isBladeStormFxWarningCreated = false;

    [Header("Blade Storm : Damage Area")]
    public float damageAreaDamageRatio = 0.2f;
    /// <summary>
    /// Delay between entering the storm phase and the first damage tick. Clients also use its
    /// completion to fire the start effect and the animator's IDLE to start transition, so it gates
    /// both visuals and damage.
    /// </summary>
    public Timer damageAreaDelayTimer = new Timer(0.5f, false, false);
    public Timer damageAreaCheckTimer = new Timer(0.1f);
    public Vector2 damageAreaOffset = Vector2.zero;
    /// <summary>
    /// Targets hit recently, each with the seconds since its hit. Entries older than 0.5 s are
    /// dropped, so a target standing in the storm is hit about twice a second at most, even though
    /// damageAreaCheckTimer ticks every 0.1 s.
    /// </summary>
    private List<Attacked> attackedList = new List<Attacked>();
    /// <summary>
    /// A single buffer shared by every instance for the storm tick and for Explode. At most 15
    /// colliders are considered per query.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[15];

    [Header("Explosion")]
    public float explosionDamageRatio = 1;
    public GameObject explosionFxPrefab;
    public float explosionWarningTime = 1;
    public float explosionWarningTimeOffset = 0.5f;

    [Header("Return")]
    public bool useAutomaticReturn = false;

    [SyncVar]
    public bool isReturning = false;

    /// <summary>
    /// Syncs with dirty bit 4. Clients see it through the animator's LOOP to IDLE transition.
    /// </summary>
    public bool NetworkisReturning
    {
        get => isReturning;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isReturning, 4uL, null);
    }

    /// <summary>
    /// Angle on the slash ring where the next slash effect appears. It advances by 144° per spawn.
    /// </summary>
    private float slashFxAngle = 0;

    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position + (Vector3)damageAreaOffset, collisionCheckRadius);
        Gizmos.color = Color.blue;
        Gizmos.DrawWireSphere(transform.position + (Vector3)damageAreaOffset, bladeStormSlashFxInRadius);
        Gizmos.DrawWireSphere(transform.position + (Vector3)damageAreaOffset, bladeStormSlashFxOutRadius);
    }

    private void Start()
    {
        // Builds the animator graph from the synced fields only, so every client steps through the
        // storm animation. The graph goes from IDLE to start once the delay timer finishes in
        // phase 1, loops in phase 1, goes to END on phase 2 and returns to IDLE when returning.
        List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>();
        transitions.Add(new FSMTransitionMetadata("IDLE", "BLADESTOME_START", new FSMTransitionCriteria(() =>
        {
            return lifePhase == 1 && damageAreaDelayTimer.Check();
        }), false));
        transitions.Add(new FSMTransitionMetadata("BLADESTOME_START", "BLADESTOME_LOOP", new FSMTransitionCriteria(() =>
        {
            return lifePhase == 1;
        }), true));
        transitions.Add(new FSMTransitionMetadata("BLADESTOME_LOOP", "END", new FSMTransitionCriteria(() =>
        {
            return lifePhase == 2;
        }), false));
        transitions.Add(new FSMTransitionMetadata("BLADESTOME_LOOP", "IDLE", new FSMTransitionCriteria(() =>
        {
            return isReturning;
        }), false));

        if (animator)
        {
            animator.SetTransition(transitions);
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        if (bladeObjectTransform)
        {
            // targetPosition is whatever Initialize set before spawn, or Vector3.zero if it was
            // never called. The blade starts pointing along the flight line, and the same angle is
            // sent to clients.
            Vector3 dir = targetPosition - transform.position;
            NetworkmoveDirectionClientSide = (int)(BratavexUtility.GetAngleFromVector(dir) * 100);
            bladeObjectTransform.localEulerAngles = new Vector3(0, 0, BratavexUtility.GetAngleFromVector(dir));
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // The host already set the angle in OnStartServer, so only remote clients apply the synced
        // value here.
        if (isServer)
            return;

        if (bladeObjectTransform)
        {
            bladeObjectTransform.localEulerAngles = new Vector3(0, 0, moveDirectionClientSide / 100f);
        }
    }

    private void OnDestroy()
    {
        // Ends a warning circle that is still showing, for example when the sphere is destroyed
        // mid-flight, so the circle does not outlive the sphere.
        if(bladeStormFxWarning)
        {
            if(bladeStormFxWarning.IsSpawned)
            {
                bladeStormFxWarning.forceEnd();
            }
            bladeStormFxWarning = null;
        }
    }

    private void Update()
    {
        if (isClient)
        {
            // Drops the reference once the warning reports it is no longer spawned, so the code
            // below does not move or end a despawned object.
            if (bladeStormFxWarning && !bladeStormFxWarning.IsSpawned)
            {
                bladeStormFxWarning = null;
            }

            if (bladeStormFxWarning)
            {
                // On reaching phase 1 the warning is moved one last time and ended, because the
                // storm effects take its place. While the sphere travels, the warning follows it.
                if (lifePhase == 1)
                {
                    bladeStormFxWarning.transform.position = transform.position + (Vector3)damageAreaOffset;
                    bladeStormFxWarning.forceEnd();
                    bladeStormFxWarning = null;
                }
                else
                {
                    bladeStormFxWarning.transform.position = transform.position + (Vector3)damageAreaOffset;
                }
            }

            if(lifePhase == 1)
            {
                if(!damageAreaDelayTimer.Check()) // start!
                {
                    // The frame the delay completes, this plays the start effect once, sets the
                    // storm effect timer to ratio 0.5 and picks a random starting angle for the
                    // slash ring.
                    if(damageAreaDelayTimer.Update(Time.deltaTime))
                    {
                        Vector3 clientFxPosition = transform.position + (Vector3)damageAreaOffset;
                        if (bladeStormStartFxPrefabs)
                        {
                            SpriteFx.Pool.Spawn(bladeStormStartFxPrefabs, clientFxPosition);
                        }
                        bladeStormFxSpawnTimer.Ratio = 0.5f;
                        slashFxAngle = UnityEngine.Random.Range(0f, 360f);
                    }
                }
                else
                {
                    if (bladeStormFxSpawnTimer.Update(Time.deltaTime))
                    {
                        if (bladeStormFxPrefabs)
                        {
                            Vector3 clientFxPosition = transform.position + (Vector3)damageAreaOffset;
                            SpriteFx fx = SpriteFx.Pool.Spawn(bladeStormFxPrefabs, clientFxPosition);
                            fx.SetRotation(new Vector3(UnityEngine.Random.Range(-45f, 45f), UnityEngine.Random.Range(-45f, 45f), UnityEngine.Random.Range(0f, 360f)));

                            // Each spawn resets the ratio to a random value in [0,
                            // bladeStormFxOnCycleRandomRatio), which varies the spacing between
                            // effects.
                            bladeStormFxSpawnTimer.Ratio = UnityEngine.Random.Range(0, bladeStormFxOnCycleRandomRatio);
                        }
                    }

                    if (bladeStormSlashFxSpawnTimer.Update(Time.deltaTime))
                    {
                        if (bladeStormSlashFxPrefabs)
                        {
                            Vector3 clientFxPosition = transform.position + (Vector3)damageAreaOffset;
                            // Each slash lands on a ring between the inner and outer radii around
                            // the storm centre, within ±20° of slashFxAngle. With the defaults
                            // that is 3 to 4 units out.
                            Vector3 slashFxPos = clientFxPosition + BratavexUtility.GetVector3FromAngle(slashFxAngle + UnityEngine.Random.Range(-20f, 20f)) * UnityEngine.Random.Range(bladeStormSlashFxInRadius, bladeStormSlashFxOutRadius);
                            SpriteFx fx = SpriteFx.Pool.Spawn(bladeStormSlashFxPrefabs, slashFxPos);
                            float angle = BratavexUtility.GetAngleFromVector(slashFxPos - clientFxPosition);
                            // The outward angle plus 90° lays the slash roughly along the ring's
                            // tangent, with up to ±50° of jitter.
                            fx.SetRotation(new Vector3(0, 0, angle + 90 + UnityEngine.Random.Range(-50f, 50f)));

                            bladeStormSlashFxSpawnTimer.Ratio = UnityEngine.Random.Range(0, bladeStormSlashFxOnCycleRandomRatio);
                            // Stepping by 144° visits five points before repeating: 0, 144, 288,
                            // 72, 216, then back to 0. Consecutive slashes therefore jump across
                            // the circle instead of walking around it.
                            slashFxAngle += 144;
                            if (slashFxAngle >= 360)
                            {
                                slashFxAngle -= 360;
                            }
                        }
                    }
                }
            }
        }

        if (isServer)
        {
            // Update Attack List.
            for (int i = attackedList.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt does not skip the entry that shifts into
                // index i.
                attackedList[i].timer += Time.deltaTime;
                if (attackedList[i].timer > 0.5f)
                {
                    attackedList.RemoveAt(i);
                }
            }

            // Updated every frame so the return flight homes on the owner's latest position. If
            // the owner is gone, the last known position is kept.
            if(owner)
            {
                prevOwnerPosition = owner.transform.position;
            }

            if (bladeObjectTransform && lifePhase != 0)
            {
                // Spin speed eases toward ±bladeObjectRotationSpeed at
                // bladeObjectSpeedAcceleration per second, and the sign flips while returning.
                // With the defaults, reversing from +360 to -360 °/s takes 2 s. The blade does not
                // spin while travelling (phase 0).
                curBladeObjectRotationSpeed = Mathf.MoveTowards(curBladeObjectRotationSpeed, bladeObjectRotationSpeed * (isReturning ? -1 : 1), bladeObjectSpeedAcceleration * Time.deltaTime);

                float z = bladeObjectTransform.localEulerAngles.z;
                z += curBladeObjectRotationSpeed * Time.deltaTime;
                // Wraps the angle back into 0..360 so the value packed into the int below stays
                // bounded.
                if (z > 360)
                    z -= 360;
                if (z < 0)
                    z += 360;

                bladeObjectTransform.localEulerAngles = new Vector3(0, 0, z);
                NetworkmoveDirectionClientSide = (int)(z * 100);
            }
            
            if(!isReturning)
            {
                switch (lifePhase)
                {
                    case 0:
                        // The warning RPC goes out once, on the first server frame of travel.
                        if(!isBladeStormFxWarningCreated)
                        {
                            RpcCreateBladeStormFxWarning();
                            isBladeStormFxWarningCreated = true;
                        }

                        // GOTO toDest!
                        moveVelocity = Mathf.MoveTowards(moveVelocity, moveAcceleration, this.moveAcceleration * Time.deltaTime);
                        // Speed climbs toward moveAcceleration at moveAcceleration per second, so
                        // with the default of 10 it reaches 10 units/s after one second.
                        // MoveTowards never overshoots the target.
                        transform.position = Vector3.MoveTowards(transform.position, targetPosition, moveVelocity * Time.deltaTime);

                        // Arrival means a squared distance of 0.1 or less, about 0.32 units. After
                        // that the sphere stops moving and the storm phase begins.
                        if ((targetPosition - transform.position).sqrMagnitude <= 0.1f)
                        {
                            NetworklifePhase = 1; // Grow up!
                        }
                        break;

                    case 1:
                        // With useInfinityLife set, the storm ends only through Return. Phase 2
                        // has no case in this switch, so damage ticks stop as soon as the timer
                        // fires.
                        if(!useInfinityLife && lifeTimer.Update(Time.deltaTime))
                        {
                            NetworklifePhase = 2; // Die!

                            if(useAutomaticReturn)
                            {
                                Return();
                            }
                        }
                        else
                        {
                            // A host already advances the delay timer in the client branch above.
                            if (!isClient && !damageAreaDelayTimer.Check())
                            {
                                damageAreaDelayTimer.Update(Time.deltaTime);
                            }

                            // Damage runs only after the start delay. Each tick queries colliders
                            // within collisionCheckRadius of the offset centre and hits each new
                            // target for damageAreaDamageRatio of the owner's standard damage.
                            if (damageAreaDelayTimer.Check() && damageAreaCheckTimer.Update(Time.deltaTime))
                            {
                                Vector2 overlap = (Vector2)transform.position + damageAreaOffset;
                                // owner must have been set by Initialize, because its faction
                                // layer is read here for the hostility test below.
                                long ownerFaction = RuntimeFactionManager.Instance.FindFactionLayer(owner.faction);
                                int hitCount = BratavexPhysics2D.OverlapCircle(overlap, collisionCheckRadius, hits, CombatManager.Topdown1FLayerMask);
                                for (int i = 0; i < hitCount; i++)
                                {
                                    if (hits[i] == null) continue;
                                    if (!hits[i].TryGetComponent(out Hitbox hitbox)) continue;

                                    CombatBehaviour otherCreature = hitbox.GetCombatBehaviour(0);
                                    if (!otherCreature) continue;
                                    // Skips the sphere's own combat behaviour, and below, any
                                    // target already hit within the last 0.5 s.
                                    if (otherCreature.gameObject == gameObject) continue;

                                    bool containAttackList = false;
                                    foreach (Attacked attacked in attackedList)
                                    {
                                        if (attacked.combatBehaviour == otherCreature)
                                        {
                                            containAttackList = true;
                                            break;
                                        }
                                    }
                                    if (containAttackList)
                                        continue;


                                    // Only UnitAvatar targets are filtered by faction: they are
                                    // skipped unless they count the owner's faction as hostile.
                                    // Other combat behaviours pass without this test.
                                    UnitAvatar otherUnitAvatar = otherCreature as UnitAvatar;
                                    if (otherUnitAvatar != null)
                                    {
                                        long hostileFactions = otherUnitAvatar.GetHostileFactionLayers(EDamageFromType.None);
                                        if ((hostileFactions & ownerFaction) == 0)
                                        {
                                            continue;
                                        }
                                    }

                                    // The hit point is the collider's nearest point to the storm
                                    // centre. The normal points from the centre to the target and
                                    // is not normalized.
                                    Vector2 hitPoint = hits[i].ClosestPoint(overlap);
                                    Vector2 normal = (Vector2)otherCreature.transform.position - overlap;

                                    // The damage is attributed to the owner, so the source, the
                                    // damage amount and the hostile layers all come from the
                                    // owner.
                                    DamageInstance damage = DamageInstance.GetDamage(owner, "BasicAttack", hitPoint,
                                            owner.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                                            owner.RequestStandardDamage() * damageAreaDamageRatio, EDamageType.Projectile, EDamageFromType.None, normal);

                                    otherCreature.ApplyDamage(damage);
                                    // Recording the target starts its 0.5 s cooldown.
                                    attackedList.Add(new Attacked()
                                    {
                                        timer = 0,
                                        combatBehaviour = otherCreature,
                                    });
                                }
                            }
                        }
                        break;
                }
            }
            else // isReturning
            {
                // Within 0.5 units (0.25 squared) of the owner's position the sphere despawns. The
                // early return keeps the movement below from running that frame.
                if ((prevOwnerPosition - transform.position).sqrMagnitude <= 0.25f)
                {
                    NetworkisReturning = false;
                    NetworkServer.Destroy(this.gameObject);
                    return;
                }

                // Uses the same acceleration as the outbound flight, starting from zero because
                // Return clears moveVelocity.
                moveVelocity = Mathf.MoveTowards(moveVelocity, moveAcceleration, this.moveAcceleration * Time.deltaTime);
                transform.position = Vector3.MoveTowards(transform.position, prevOwnerPosition, moveVelocity * Time.deltaTime);
            }
		}
		else
		{
            if (bladeObjectTransform && lifePhase != 0)
            {
                // Remote clients apply the synced blade angle every frame, because the server
                // rotates the blade in the branch above.
                bladeObjectTransform.localEulerAngles = new Vector3(0, 0, moveDirectionClientSide / 100f);
            }
        }
    }

    /// <summary>
    /// Must be called on the server before spawn: OnStartServer reads targetPosition, and the
    /// damage and return code read owner.
    /// </summary>
    public void Initialize(UnitAvatar owner, Vector3 targetPosition)
    {
        this.targetPosition = targetPosition;
        this.owner = owner;
    }

    public void Explode()
    {
        // Server-only burst: it plays the explosion effect on all clients, then hits each combat
        // behaviour found within 3.5 units of the storm centre for explosionDamageRatio of the
        // owner's standard damage. attackedList is neither read nor updated here.
        if(isServer)
        {
            RpcCreateExplosionFx(transform.position + (Vector3)damageAreaOffset);

            Vector2 overlap = (Vector2)transform.position + damageAreaOffset;
            int hitCount = BratavexPhysics2D.OverlapCircle(overlap, 3.5f, hits, CombatManager.Topdown1FLayerMask);
            for (int i = 0; i < hitCount; i++)
            {
                if (hits[i] == null) continue;
                Hitbox hitbox = hits[i].GetComponent<Hitbox>();
                if (!hitbox) continue;

                CombatBehaviour otherCreature = hitbox.GetCombatBehaviour(0);
                if (!otherCreature) continue;

                Vector2 hitPoint = hits[i].ClosestPoint(overlap);
                Vector2 normal = (Vector2)otherCreature.transform.position - overlap;

                DamageInstance damage = DamageInstance.GetDamage(owner, "BasicAttack", hitPoint,
                        owner.GetHostileFactionLayers(EDamageFromType.DirectAttack),
                        owner.RequestStandardDamage() * explosionDamageRatio, EDamageType.Projectile, EDamageFromType.None, normal);

                otherCreature.ApplyDamage(damage);
            }
        }
    }

    [ClientRpc]
    public void RpcCreateExplosionFx(Vector3 position)
    {
        // Runs on every client, the host included, and spawns the effect at the position the
        // server passed.
        if(explosionFxPrefab)
        {
            SpriteFx.Pool.Spawn(explosionFxPrefab, position);
        }
    }

    /// <summary>
    /// 애니메이션 끝에, 애니메이션 이벤트로 호출해주세요.
    /// </summary>
    public void DestroyAnimation()
    {
        if (isServer)
        {
            NetworkServer.Destroy(gameObject);
        }
    }

    [ClientRpc]
    void RpcCreateBladeStormFxWarning()
    {
        // The warning is created on each client at the storm centre, with collisionCheckRadius as
        // its radius so it matches the damage area.
        Vector3 warningPosition = transform.position + (Vector3)damageAreaOffset;
        bladeStormFxWarning = AOEWarningFactory.CreateAoe_Circle(warningPosition, warningPosition, AOEWarningFactory.HostileWarningColor, collisionCheckRadius, 999f);

        if(useCustomWarningSize)
        {
            // When useCustomWarningSize is set and the created warning has a circle component, it
            // switches to the warningSize string.
            if(bladeStormFxWarning.TryGetComponent(out UI_AOEWarning_Circle warningCircle))
            {
                warningCircle.SetCustomMode(warningSize);
            }
        }
    }

    /// <summary>
    /// Server-only. A second call while already returning does nothing. Zeroing moveVelocity makes
    /// the return flight accelerate from rest, and phase 3 stops the phase-1 storm effects on
    /// clients.
    /// </summary>
    [Server]
    public void Return()
    {
        if (isReturning)
        {
            return;
        }

        NetworkisReturning = true;
        moveVelocity = 0f;
        NetworklifePhase = 3;
    }

    /// <summary>
    /// Entry in attackedList: the target and the seconds since it was hit.
    /// </summary>
    private class Attacked
    {
        public float timer;
        public CombatBehaviour combatBehaviour;
    }
}
