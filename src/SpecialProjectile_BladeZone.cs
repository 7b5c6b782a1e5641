/*
 * Runs a pooled circular damage zone that strikes everything around its position on a repeating
 * timer and despawns once its strikes are used up. Initialize sets damage, owner and team, places
 * the zone at the start point, and sets the strike count from the inspector value plus a bonus
 * from the owner's attack speed. On the server, Update calls OnUpdateServer each frame, and each
 * timer cycle it gathers colliders through CheckCollision and passes each one to Attack. A
 * successful hit invokes the onAttack callback and sends RpcCollision, so clients play hit effects
 * and sound. Clients also spawn ambient zone and slash sprites on their own randomized timers.
 */
using System;
using System.Collections.Generic;
using Febucci.UI;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;
public class SpecialProjectile_BladeZone : ProjectileBase
{
    [Header("Main Elements")]
    public string damageId = "";
    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;
    public int staggeringLevel = 1;
    public float externalForcePower = 2f;

    /// <summary>
    /// Targets already damaged in the current strike, cleared at the start of each strike, so a
    /// target reached through several colliders takes damage at most once per strike.
    /// </summary>
    private List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();

    [Header("Blade Zone")]
    public float radius = 2.5f;
    public Timer bladeZoneAttackTimer = new Timer(.2f);
    /// <summary>
    /// Strikes left, counted down in OnUpdateServer. Initialize overwrites it from
    /// baseBladeZoneAttackCount plus the attack speed bonus.
    /// </summary>
    public int bladeZoneAttackCount = 1;
    /// <summary>
    /// Attack speed points needed per extra strike. Zero or less turns the bonus off.
    /// </summary>
    public int addAttackCountPerAttackSpeed = 15;
    /// <summary>
    /// Percent bonus per strike already made, so with 5 the third strike (attackedCount 2) deals
    /// 10% more.
    /// </summary>
    public int addDamagePercentPerAttack = 5;

    public Timer bladeZoneFxSpawnTimer = new Timer(.05f);
    public float bladeZoneFxOnCycleRandomRatio = .4f;
    public Timer bladeZoneFxSlashSpawnTimer = new Timer(.05f);
    public float bladeZoneFxSlashSpawnRadiusOffset = .5f;
    /// <summary>
    /// Slashes appear between this distance and radius minus bladeZoneFxSlashSpawnRadiusOffset from
    /// the center, so 1 to 2 units with the defaults.
    /// </summary>
    public float bladeZoneFxSlashSpawnRadiusMin = 1f;
    public float bladeZoneFxSlashOnCycleRandomRatio = .4f;
    /// <summary>
    /// Static buffer of 30 that every instance reuses for each strike's overlap query.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[30];
    /// <summary>
    /// Successful hits over this spawn's lifetime, reset in OnDespawn.
    /// </summary>
    private int hitCount;
    public override int HitCount
    {
        get
        {
            return hitCount;
        }
    }
    public float damage;
    [SyncVar] public UnitAvatar owner;

    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 65536uL, null);
    }

    public long targetTeam;
    public EDamageFromType fromType;
    public float height;
    [SyncVar] public float rangeBonus;

    public float NetworkrangeBonus
    {
        get => rangeBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rangeBonus, 131072uL, null);
    }

    public EDamageElementalType elementalType;
    private Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;
    /// <summary>
    /// Targets hit by this projectile are added here, and this projectile skips any target already
    /// listed, for its whole life rather than per strike.
    /// </summary>
    private List<CombatBehaviour> sharedTarget;
    /// <summary>
    /// Strikes completed so far. It increments even when a strike hits nothing and drives the
    /// per-strike damage bonus.
    /// </summary>
    private int attackedCount;
    /// <summary>
    /// -1 until the first Initialize caches the inspector strike count, so pooled reuse does not
    /// stack the attack speed bonus.
    /// </summary>
    private int baseBladeZoneAttackCount = -1;

    [Header("Blade Zone FX")]
    public GameObject bladeZoneFxPrefab;
    public GameObject bladeZoneFxSlashPrefab;
    private float bladeZoneFxSlashAngle;

    [Header("Hit Feedback")]
    public GameObject bladeZoneFxSlashHitPrefab;
    public EventReference attackSucceededSoundEvent;

    private void Start()
    {
        bladeZoneFxSpawnTimer.Ratio = 1f;
        bladeZoneFxSlashSpawnTimer.Ratio = 1f;
        // Random starting angle so separate zones do not draw their slashes in the same pattern.
        bladeZoneFxSlashAngle = Random.Range(0f, 360f);
    }

    private void Update()
    {
        // A host runs both the server branch and the client branch in the same frame.
        if (isServer)
            OnUpdateServer();

        if (isClient)
        {
            if (bladeZoneFxSpawnTimer.Update(Time.deltaTime))
            {
                if (bladeZoneFxPrefab)
                {
                    Vector3 pos = transform.position;

                    SpriteFx fx = SpriteFx.Pool.Spawn(bladeZoneFxPrefab, pos, null);
                    fx.SetRotation(new Vector3(Random.Range(-45f, 45f), Random.Range(-45f, 45f), Random.Range(0f, 360f)));
                    // Scales with rangeBonus the same way CheckCollision scales the radius: a
                    // bonus of 0.5 gives 1.5.
                    fx.SetScale(new Vector3(1f + 1f * rangeBonus, 1f + 1f * rangeBonus, 1));

                    // Stays -1 if the owner matches no player spawner, directly or through its
                    // NetworkLeader. It becomes 1 if the matching spawner is locally owned and 0
                    // otherwise.
                    int infoForTransparentOnMultiplayer = -1;

                    foreach (PlayerSpawner playerSpawner in PlayerSpawner.MultiplayerList)
                        if (playerSpawner && owner)
                            if (owner.gameObject == playerSpawner.gameObject || (owner.NetworkLeader && owner.NetworkLeader.gameObject == playerSpawner.gameObject))
                            {
                                infoForTransparentOnMultiplayer = playerSpawner.isOwned ? 1 : 0;
                                break;
                            }

                    fx.SetTransparentOnMultiplayer(true, infoForTransparentOnMultiplayer);

                    // Sets the timer ratio to a random value after each spawn so the sprites do
                    // not appear at a fixed rhythm.
                    bladeZoneFxSpawnTimer.Ratio = Random.Range(0f, bladeZoneFxOnCycleRandomRatio);
                }
            }

            if (bladeZoneFxSlashPrefab && bladeZoneFxSlashSpawnTimer.Update(Time.deltaTime))
                CreateSlashFx();
        }
    }

    private void CreateSlashFx()
    {
        Vector3 pos = transform.position;
        // Picks a direction within 20 degrees of the current slash angle. The distance uses the
        // unscaled radius, so rangeBonus does not widen the slash ring.
        Vector3 midPos = pos + BratavexUtility.GetVector3FromAngle(bladeZoneFxSlashAngle + Random.Range(-20f, 20f)) * Random.Range(bladeZoneFxSlashSpawnRadiusMin, radius - bladeZoneFxSlashSpawnRadiusOffset);

        SpriteFx fx = SpriteFx.Pool.Spawn(bladeZoneFxSlashPrefab, midPos, null);
        // Turns the slash to point outward from the center, then adds up to 50 degrees of jitter.
        float rot = BratavexUtility.GetAngleFromVector(midPos - pos);
        fx.SetRotation(new Vector3(0, 0, rot + Random.Range(-50f, 50f)));
        bladeZoneFxSlashSpawnTimer.Ratio = Random.Range(0f, bladeZoneFxSlashOnCycleRandomRatio);

        int infoForTransparentOnMultiplayer = -1;
        foreach (PlayerSpawner playerSpawner in PlayerSpawner.MultiplayerList)
            if (playerSpawner && owner)
                if (owner.gameObject == playerSpawner.gameObject || (owner.NetworkLeader && owner.NetworkLeader.gameObject == playerSpawner.gameObject))
                {
                    infoForTransparentOnMultiplayer = playerSpawner.isOwned ? 1 : 0;
                    break;
                }
        fx.SetTransparentOnMultiplayer(true, infoForTransparentOnMultiplayer);
        // Stepping 144 degrees visits 0, 144, 288, 72 and 216 before repeating, which spreads
        // consecutive slashes across the circle.
        bladeZoneFxSlashAngle += 144f;
        if (bladeZoneFxSlashAngle >= 360f)
            bladeZoneFxSlashAngle -= 360f;
    }

    protected virtual void OnUpdateServer()
    {
        if (bladeZoneAttackTimer.Update(Time.deltaTime))
        {
            // The check comes before the decrement, so a count of N gives N strikes and the zone
            // despawns on the next cycle. A count of zero despawns without striking.
            if (bladeZoneAttackCount <= 0)
            {
                Despawn();
                return;
            }

            attackedInSwing.Clear();

            bladeZoneAttackCount -= 1;

            if (owner)
            {
                int hitCount = CheckCollision(hits);

                for (int i = 0; i < hitCount; i++)
                {
                    if (hits[i] == null)
                        continue;

                    // Skips the owner's own collider.
                    if (owner.transform == hits[i].transform)
                        continue;

                    // Uses the point on the collider nearest the zone center.
                    Vector2 hitPoint = hits[i].ClosestPoint(transform.position);
                    Attack(0, hitPoint, hits[i].transform);
                }
            }
            // Counted after the damage, so the first strike gets no per-strike bonus.
            attackedCount++;
        }
    }
    protected virtual bool Attack(int type, Vector3 hitPoint, Transform hitTransform)
    {
        bool attacked = false;

        // Direction from the zone center to the target, passed to the damage as its direction.
        Vector3 dir = hitTransform.position - transform.position;

        Hitbox hitbox = hitTransform.GetComponent<Hitbox>();
        // Colliders without a Hitbox, or whose hitbox yields no combat behaviour, are ignored.
        CombatBehaviour combatBehaviour = hitbox != null ? hitbox.GetCombatBehaviour(0) : null;
        if (combatBehaviour)
            if (attackedInSwing.Contains(combatBehaviour) == false)
                if (sharedTarget == null || sharedTarget.Contains(combatBehaviour) == false)
                {
                    attackedInSwing.Add(combatBehaviour);
                    if (sharedTarget != null)
                        sharedTarget.Add(combatBehaviour);

                    // Always built as a Slice DirectAttack, whatever the fromType field holds.
                    DamageInstance damageInstance = DamageInstance.GetDamage(owner, damageId, hitPoint, targetTeam, damage * defaultDamageRatio, EDamageType.Slice, EDamageFromType.DirectAttack, dir, staggeringLevel, externalForcePower);
                    damageInstance.flag = swingId;
                    damageInstance.criticalChancePercent += additionalCriticalChancePercent;
                    damageInstance.criticalDamageRate += additionalCriticalDamageRate;
                    damageInstance.criticalDamageMultiplier *= additionalCriticalDamageMultiplier;
                    damageInstance.damage += damageInstance.damage * additionalDamagePercent / 100f;
                    // The per-strike bonus uses the damage already raised by
                    // additionalDamagePercent. For example, 100 with 20% becomes 120, and at
                    // attackedCount 2 with 5% it adds 120*5/100*2 = 12 for 132.
                    float additionalDamageByAttackCount = damageInstance.damage * addDamagePercentPerAttack / 100f * attackedCount;
                    damageInstance.damage += additionalDamageByAttackCount;
                    damageInstance.ignoreDefense += ignoreDefense;
                    damageInstance.elementalType = elementalType;

                    if (elementalType == EDamageElementalType.Chaos)
                        if (useChaosDamageColor)
                            damageInstance.SetCustomColor(true, chaosDamageColor);

                    EApplyDamageResult result = combatBehaviour.ApplyDamage(damageInstance);

                    // Only a Success result counts as a hit, fires onAttack and notifies clients.
                    if (result == EApplyDamageResult.Success)
                    {
                        onAttack?.Invoke(combatBehaviour, damageInstance, this);
                        attacked = true;

                        this.hitCount++;

                        // Sends the zone center and the target's position rather than hitPoint, so
                        // the client effect lands on the target.
                        RpcCollision(transform.position, combatBehaviour.transform.position, combatBehaviour);
                    }
                }
        return attacked;
    }

    [ClientRpc]
    void RpcCollision(Vector2 startPoint, Vector2 hitPoint, CombatBehaviour combatBehaviour)
    {
        float rot = BratavexUtility.GetAngleFromVector(hitPoint - startPoint);

        if (bladeZoneFxSlashHitPrefab)
        {
            // Mirrors the hit sprite to the owner's facing, taken from the sign of its x scale. It
            // defaults to unmirrored when there is no owner.
            float dirX = owner ? Mathf.Sign(owner.transform.localScale.x) : 1f;

            // Offsets the sprite by up to 0.4 units so repeated hits on one target do not stack
            // exactly.
            SpriteFx fx = SpriteFx.Pool.Spawn(bladeZoneFxSlashHitPrefab, hitPoint + Random.insideUnitCircle * .4f, null);
            fx.SetRotation(new Vector3(0, 0, rot + Random.Range(-45f, 45f)));
            Vector3 sc = fx.transform.localScale;
            sc.x *= dirX;
            fx.SetScale(sc);
        }

        if (combatBehaviour)
        {
            if (attackSucceededSoundEvent.IsNull == false)
            {
                EventInstance instance = RuntimeManager.CreateInstance(attackSucceededSoundEvent);

                // Lets the sound vary by the target's body material.
                instance.setParameterByName("Material", (int)combatBehaviour.BodyMaterial);

                instance.set3DAttributes(((Vector3)hitPoint).To3DAttributes());

                instance.start();

                // Releasing right after start lets FMOD free the instance once it finishes
                // playing.
                instance.release();
            }
        }
    }

    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget = null, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack = null, float rangeBonus = 0f, EDamageElementalType elementalType = EDamageElementalType.Physical)
    {
        this.fromType = fromType;
        this.damageId = damageId;
        this.damage = damage;
        this.owner = owner;
        this.staggeringLevel = staggeringLevel;
        this.externalForcePower = externalForcePower;
        this.targetTeam = targetTeam;
        this.height = height;
        this.motionDataBegin = motionDataBegin;
        this.motionDataEnd = motionDataEnd;
        this.sharedTarget = sharedTarget;
        this.onAttack = onAttack;
        this.rangeBonus = rangeBonus;
        this.elementalType = elementalType;

        // Places the zone at the start point.
        transform.position = motionDataBegin;
        transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));

        // Cached only on the first call. Later calls start from the inspector value, not from a
        // count left over by a previous spawn.
        if (baseBladeZoneAttackCount < 0)
            baseBladeZoneAttackCount = bladeZoneAttackCount;
        this.bladeZoneAttackCount = baseBladeZoneAttackCount;

        if (owner)
            if (owner.GetCustomStat(ECustomStat.AttackSpeed) > 0 && addAttackCountPerAttackSpeed > 0)
            {
                // Integer division: with 15 per strike, an attack speed of 44 adds 2 strikes and
                // 14 adds none. Adds to the inspector value, which is restored on each
                // initialization of a pooled instance.
                this.bladeZoneAttackCount += owner.GetCustomStat(ECustomStat.AttackSpeed) / addAttackCountPerAttackSpeed;
                Debug.Log($"Blade Zone Attack Count: {bladeZoneAttackCount}");
            }
    }

    public override void OnSpawn()
    {
        // Clears the per-strike list and restarts the strike timer for a fresh spawn.
        attackedInSwing.Clear();
        bladeZoneAttackTimer.SetTimer(0f);
    }

    public override void OnSpawnFinalized()
    {
        
    }

    public override void DestroySelf(bool forceDestroy)
    {
        Despawn();
    }

    public override void OnDespawn()
    {
        // Clears the counters and drops the callback so a reused instance starts clean and cannot
        // call a previous caller's onAttack.
        this.hitCount = 0;
        attackedCount = 0;
        onAttack = null;
    }

    public virtual Vector2 GetSize(float degree)
    {
        return default;
    }

    protected virtual int CheckCollision(Collider2D[] hits)
    {
        // Radius grows by rangeBonus, so 2.5 with a bonus of 0.4 gives 3.5. Only colliders on the
        // top-down layer mask are returned, and the hit count is returned.
        return BratavexPhysics2D.OverlapCircle(transform.position, radius + radius * rangeBonus, hits, CombatManager.Topdown1FLayerMask);
    }
}
