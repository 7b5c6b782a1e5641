/*
 * Turns one throw into a fan of pooled shield bullets on the server. Initialize stores the damage
 * setup and the aim from motionDataBegin to motionDataEnd, and OnSpawn re-arms canThrowShield. On
 * the first server Update with an owner, OnUpdateServer spawns the whole spread, copies this
 * projectile's critical and damage modifiers onto each bullet, and clears the flag. The next
 * server Update, or the first one without an owner, despawns this object, so it never deals damage
 * itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class SpecialProjectile_ThrowingShield : ProjectileBase
{
    [Header("Main Elements")]
    public string damageId = "";
    public float damage;
    public bool canBeTransparentOnMultiplayer;
    [SyncVar] public UnitAvatar owner;

    /// <summary>
    /// Setting through this property, rather than the field, passes the value to Mirror's generated
    /// setter with this SyncVar's own dirty bit; the three properties here use distinct bits.
    /// </summary>
    public UnitAvatar Networkowner
    {
        get => owner;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref owner, 65536uL, null);
    }

    public long targetTeam;
    public EDamageFromType fromType;
    public float height;
    public Vector3 motionDataBegin = Vector3.zero;
    public Vector3 motionDataEnd = Vector3.zero;
    [SyncVar] public int usedMP;

    public int NetworkusedMP
    {
        get => usedMP;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref usedMP, 131072uL, null);
    }

    public int staggeringLevel = 1;
    public float externalForcePower = 2f;
    [SyncVar] public float rangeBonus = 0f;

    public float NetworkrangeBonus
    {
        get => rangeBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rangeBonus, 262144uL, null);
    }

    public EDamageElementalType elementalType = EDamageElementalType.Physical;
    System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack = null;

    List<CombatBehaviour> attackedInSwing = new List<CombatBehaviour>();
    List<CombatBehaviour> sharedTarget = null;

    private int hitCount = 0;
    public override int HitCount { get { return hitCount; } }

    // Fire Bullet
    public GameObject shieldBulletPrefab;
    [Header("Fire Bullet")]
    public int defaultBulletCount = 2;
    public float bulletAngleInterval = 20;
    private bool canThrowShield = true;

    void Update()
    {
        if(isServer) { OnUpdateServer(); }
    }

    protected virtual void OnUpdateServer()
    {
        // Fires only once per spawn: canThrowShield is set false below, and only OnSpawn sets it
        // back.
        if (canThrowShield && owner)
        {
            int bulletCount = defaultBulletCount;

            // bullet count bonus
            int basicattackDamage = owner.GetCustomStat(ECustomStat.BasicAttackDamageBonus);
            if (basicattackDamage > 0)
            {
                // Extra bullets are the stat divided by the database constant, truncated toward
                // zero; for example a bonus of 25 with a constant of 10 adds 2, giving 4 bullets
                // from the default 2.
                bulletCount += (int)((float)basicattackDamage / KeywordDatabase.GetConstValue("throwingShieldBulletCountBonusByBasicAttackDamage"));
            }

            // cal data
            float angle = BratavexUtility.GetAngle(motionDataEnd - motionDataBegin);
            // An odd count is centred on the aim angle: for 3 bullets at 20 degrees, totalAngle is
            // 40 and the bullets go at aim-20, aim and aim+20. An even count keeps one bullet on
            // the aim and picks a side at random: for 2 bullets totalAngle is 40, so offset 0
            // gives aim-20 and aim, and offset 1 gives aim and aim+20.
            bool isEven = bulletCount % 2 == 0;
            int randomForEvenBulletCount = isEven ? UnityEngine.Random.Range(0, 2) : 0;
            float totalAngle = (bulletCount + (isEven ? 0 : -1)) * bulletAngleInterval;
            float angleMinusHalf = angle - (totalAngle / 2);

            for (int i = 0; i < bulletCount; ++i)
            {
                Vector3 begin = motionDataBegin;
                // Each bullet's target lies 20 units from the start along its fan angle.
                Vector3 end = begin + (Vector3)BratavexUtility.GetVector2FromAngle(angleMinusHalf + (i + randomForEvenBulletCount) * bulletAngleInterval) * 20f;

                // The bullet's hostile layers come from the owner and fromType; targetTeam is not
                // passed on.
                Bullet throwingShield = Bullet.Pool.Spawn(shieldBulletPrefab, begin, canBeTransparentOnMultiplayer, fromType, damageId, damage * defaultDamageRatio, staggeringLevel, externalForcePower, owner, owner.GetHostileFactionLayers(fromType), height, begin, end, sharedTarget, onAttack, rangeBonus, elementalType, true);
                throwingShield.swingMultiplier = swingMultiplier;
                throwingShield.additionalCriticalChancePercent += additionalCriticalChancePercent;
                throwingShield.additionalCriticalDamageRate += additionalCriticalDamageRate;
                // The critical damage multiplier is combined by product, while the other modifiers
                // are added.
                throwingShield.additionalCriticalDamageMultiplier *= additionalCriticalDamageMultiplier;
                throwingShield.additionalDamagePercent += additionalDamagePercent;
                throwingShield.ignoreDefense += ignoreDefense;
                throwingShield.swingId = swingId;
            }
            canThrowShield = false;
        }
        else
        {
            Despawn();
        }
    }

    public override void Initialize(bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower,
                                    UnitAvatar owner, long targetTeam, float height, Vector2 motionDataBegin, Vector2 motionDataEnd, List<CombatBehaviour> sharedTarget, System.Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack,
                                    float rangeBonus, EDamageElementalType elementalType)
    {
        this.canBeTransparentOnMultiplayer = canBeTransparentOnMultiplayer;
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

        transform.position = motionDataBegin;
        transform.eulerAngles = new Vector3(0, 0, BratavexUtility.GetAngle(motionDataEnd, motionDataBegin));
    }
    public override void OnSpawn() 
    { 
        attackedInSwing.Clear();
        canThrowShield = true; 
    }
    public override void OnSpawnFinalized() { }
    public override void DestroySelf(bool forceDestroy) { Despawn(); }
    /// <summary>
    /// Clearing the callback keeps a pooled instance from carrying a previous thrower's onAttack
    /// into its next use.
    /// </summary>
    public override void OnDespawn() 
    { 
        hitCount = 0;
        onAttack = null; 
    }
}
