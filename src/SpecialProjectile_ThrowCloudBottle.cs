/*
 * Fires a burst of bullets from a start area toward an end area, spawning them on the server over
 * several timer ticks. Initialize stores the hit settings and counts the owner's enabled charms
 * that match countTargetEntityItemID, and that count is how many bullets to fire, with a minimum
 * of one. Update then spawns up to bulletSpawnCountPerTick bullets on each tick, passes its damage
 * settings and bonuses on to each one, and despawns itself once all have been fired.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class SpecialProjectile_ThrowCloudBottle : ProjectileBase
{
    public float damage;
    public bool canBeTransparentOnMultiplayer;
    /// <summary>
    /// Assigning through Networkowner rather than the field lets Mirror mark the owner for sync.
    /// </summary>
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
    [SyncVar] public int usedMP;

    public int NetworkusedMP
    {
        get => usedMP;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref usedMP, 131072uL, null);
    }

    [SyncVar] public float rangeBonus;

    public float NetworkrangeBonus
    {
        get => rangeBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rangeBonus, 262144uL, null);
    }

    public EDamageElementalType elementalType;
    private Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack;
    private List<CombatBehaviour> sharedTarget;

    #region Collision

    protected readonly RaycastHit2D[] hits = new RaycastHit2D[30];

    #endregion

    #region main Elements

    [Header("Main Elements")]
    public string damageId = "";
    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;
    public int staggeringLevel = 1;
    public float externalForcePower = 2f;
    private List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();

    #endregion

    [Header("Fire Bullet")]
    public GameObject bulletPrefab;
    public int bulletSpawnCountPerTick = 1;

    /// <summary>
    /// Spawn pacing, checked once per frame in OnUpdateServer.
    /// </summary>
    public Timer bulletSpawnTimer = new Timer(.0125f);

    /// <summary>
    /// Bullets still to fire in this use; it is set by Initialize from the charm count and is never
    /// below 1.
    /// </summary>
    private int bulletCount;
    private int spawnedBulletCount;

    /// <summary>
    /// Each bullet's start and end points are jittered within these radii around motionDataBegin
    /// and motionDataEnd, so bullets spread rather than stacking.
    /// </summary>
    public float startRandomRadius = .75f;
    public float endRandomRadius = 1f;

    [Header("Count Target Entity Item ID")]
    public int countTargetEntityItemID;

    public override int HitCount => 0;

    private void Update()
    {
        #region Main

        if (isServer) // Authority
        {
            OnUpdateServer();
        }

        #endregion
    }

    protected virtual void OnUpdateServer()
    {
        // On each tick where the timer reports true, spawns up to bulletSpawnCountPerTick bullets
        // but stops at bulletCount. Example: 3 matching charms and one bullet per tick take three
        // ticks, and the instance despawns on the third.
        if (bulletSpawnTimer.Update(Time.deltaTime))
        {
            for (int count = 0; count < bulletSpawnCountPerTick; count++)
            {
                if (spawnedBulletCount >= bulletCount) break;
                float dmg = damage;

                Vector3 beginPos = motionDataBegin + (Vector3)UnityEngine.Random.insideUnitCircle * (startRandomRadius);
                Vector3 endPos = motionDataEnd + (Vector3)UnityEngine.Random.insideUnitCircle * (endRandomRadius);

                // The owner is required here, since its hostile faction layers for fromType are
                // passed as the bullet's targets.
                var bullet = Bullet.Pool.Spawn(bulletPrefab, beginPos, canBeTransparentOnMultiplayer, fromType,
                    damageId, dmg * defaultDamageRatio,
                    staggeringLevel, externalForcePower, Networkowner,
                    Networkowner.GetHostileFactionLayers(fromType), height,
                    (Vector2)beginPos, (Vector2)endPos, sharedTarget, onAttack, rangeBonus, elementalType, true);
                bullet.swingMultiplier = swingMultiplier;
                bullet.additionalCriticalChancePercent += additionalCriticalChancePercent;
                bullet.additionalCriticalDamageRate += additionalCriticalDamageRate;
                // The bullet's critical multiplier is multiplied while the other bonuses are
                // added, so a bullet's own modifiers stack with the projectile's.
                bullet.additionalCriticalDamageMultiplier *= additionalCriticalDamageMultiplier;
                bullet.additionalDamagePercent += additionalDamagePercent;
                bullet.ignoreDefense += ignoreDefense;
                bullet.swingId = swingId;

                spawnedBulletCount++;
            }

            if (spawnedBulletCount >= bulletCount)
            {
                Despawn();
                return;
            }
        } 
    }

    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId,
        float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height, 
        Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget,
        Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack, float rangeBonus, EDamageElementalType elementalType)
    {
        this.canBeTransparentOnMultiplayer = canBeTransparentOnMultiplayer;
        this.fromType = fromType;
        this.damageId = damageId;
        this.damage = damage;
        Networkowner = owner;
        this.staggeringLevel = staggeringLevel;
        this.externalForcePower = externalForcePower;
        this.targetTeam = targetTeam;
        this.height = height;
        this.motionDataBegin = motionDataBegin;
        this.motionDataEnd = motionDataEnd;
        this.sharedTarget = sharedTarget;
        this.onAttack = onAttack;
        NetworkrangeBonus = rangeBonus;
        this.elementalType = elementalType;
        transform.position = motionDataBegin;
        transform.eulerAngles = new Vector3(0f, 0,
            BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));

        int itemCount = 0;

        if (owner && owner.Inventory)
        {
            foreach (KeyValuePair<ItemPosition, Charm_Basic> kvp in owner.Inventory.charms)
            {
                Charm_Basic charm = kvp.Value;

                // Counts only charms whose effect is enabled and whose item EntityID equals
                // countTargetEntityItemID.
                if (charm != null && charm.IsEffectEnabled && charm.Item != null &&
                    charm.Item.EntityID == countTargetEntityItemID)
                {
                    itemCount++;
                }
            }
        }

        bulletCount = Mathf.Max(itemCount, 1);
    }

    public override void OnSpawn()
    {
        attackedInSwing.Clear();
        // Pooled instances are reused, so the fired count restarts at zero on each spawn.
        spawnedBulletCount = 0;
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
        onAttack = null;
    }
}
