/*
 * On the owner's basic attacks, may spawn an extra ice slash collision at the victim, with a
 * chance scaled by level and by the current weapon's attack weight per swing. An interval timer
 * limits how often this happens. HandleAttack sets slashCreated after a slash, and the next
 * OnUpdate restarts the timer, which then builds up until Check passes again. The collision's base
 * power comes from CalculateDamage(this), and GetDamage combines the physical and ice damage stats
 * with the two multiplier tables. RpcCreateFx, a Mirror ClientRpc, plays the matching visual on
 * clients.
 */
using System;
using Febucci.UI.Core;
using Mirror;
using UnityEngine;

public class Charm_FreezeNormalSlash : Charm_Basic, IAttackableCharm
{
    [Header("IceSlash")]
    public string damageId = "Charm_FreezeNormalSlash";
    /// <summary>
    /// There is a single entry, so under Clamp every level reads 10.
    /// </summary>
    public float[] slashChanceByLevel = { 10f };
    public float[] slashDamageMultiplierByLevel = { 80f, 150, 250 };
    public float[] phSlashDamageMultiplierByLevel = { 72f, 135f, 225f };
    public GameObject collisionPrefab;
    public int staggeringLevel = 1;
    public float externalForcePower = 1f;
    public GameObject slashFxPrefab;
    /// <summary>
    /// HandleAttack refuses to slash until this timer's Check passes.
    /// </summary>
    public Timer slashIntervalTimer = new Timer(0.4f, false, false);

    private bool slashCreated = false;
    
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        float weight = 1f;
        // The weight stays 1 when there is no avatar or weapon, so the tooltip then shows the bare
        // table chance.
        if (avatar && avatar.TryGetComponent(out WeaponControllerSimple weaponController))
        {
            if (weaponController.currentWeapon)
            {
                weight = weaponController.currentWeapon.AttackWeightPerSwing;
            }
        }
        
        string chanceStr;
        if (!showAllLevel)
        {
            // For example, 10 with a weight of 1.5 shows as "15%".
            chanceStr = $"{slashChanceByLevel.SafeRandomAccess(LevelToIdx(level),ArrayExtensions.ERandomAccessType.Clamp) * weight:0.#}%";
        }
        else
        {
            chanceStr = $"{slashChanceByLevel.SafeRandomAccess(0,ArrayExtensions.ERandomAccessType.Clamp) * weight:0.#}→{slashChanceByLevel.SafeRandomAccess(maxLevel,ArrayExtensions.ERandomAccessType.Clamp) * weight:0.#}%";
        }
        
        string damageStr;
        if (!showAllLevel)
        {
            damageStr = $"{slashDamageMultiplierByLevel.SafeRandomAccess(LevelToIdx(level),ArrayExtensions.ERandomAccessType.Clamp):0.#}%";
        }
        else
        {
            damageStr = $"{slashDamageMultiplierByLevel.SafeRandomAccess(0,ArrayExtensions.ERandomAccessType.Clamp):0.#}→{slashDamageMultiplierByLevel.SafeRandomAccess(maxLevel,ArrayExtensions.ERandomAccessType.Clamp):0.#}%";
        }
        
        string phDamageStr;
        if (!showAllLevel)
        {
            phDamageStr = $"{phSlashDamageMultiplierByLevel.SafeRandomAccess(LevelToIdx(level),ArrayExtensions.ERandomAccessType.Clamp):0.#}%";
        }
        else
        {
            phDamageStr = $"{phSlashDamageMultiplierByLevel.SafeRandomAccess(0,ArrayExtensions.ERandomAccessType.Clamp):0.#}→{phSlashDamageMultiplierByLevel.SafeRandomAccess(maxLevel,ArrayExtensions.ERandomAccessType.Clamp):0.#}%";
        }

        return new[]
        {
            new Loc.KeywordValue("CHANCE", chanceStr, GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("PH_DAMAGE", phDamageStr, GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("DAMAGE", damageStr, GetPositiveColor(virtualLevelOffset)),
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        if (WeaponController)
        {
            WeaponController.OnBasicAttack += HandleAttack;
        }
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        if (WeaponController)
        {
            WeaponController.OnBasicAttack -= HandleAttack;
        }
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();
        
        // The restart happens here rather than in HandleAttack: setting the ratio to 0 begins a
        // new interval from this frame.
        if (slashCreated)
        {
            slashCreated = false;
            slashIntervalTimer.Ratio = 0f;
        }

        // Time is added only while the interval has not yet elapsed.
        if (!slashIntervalTimer.Check())
        {
            slashIntervalTimer.AddTimer(Time.deltaTime);
        }
    }

    private void HandleAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (!WeaponController || !WeaponController.currentWeapon)
            return;

        if (!slashIntervalTimer.Check())
            return;
        
        float chancePercent = slashChanceByLevel.SafeRandomAccess(CurrentLevelToIdx(),ArrayExtensions.ERandomAccessType.Clamp)
                              * WeaponController.currentWeapon.AttackWeightPerSwing;
        
        // The percent becomes a fraction; 10 × weight 0.5 = 5, so the slash proceeds only when the
        // roll is at most 0.05, and any chance of 100 or more always passes.
        if (UnityEngine.Random.Range(0f, 1f) > chancePercent / 100f)
        {
            return;
        }

        var basePower = CalculateDamage(this);
        // The direction points from the owner toward the victim, turned by a random offset of up
        // to 20 degrees either way.
        var dir = BratavexUtility.GetVector2FromAngle(BratavexUtility.GetAngle(victim.transform.position - NetworkAvatar.transform.position)
                                                   + UnityEngine.Random.Range(-20f, 20f));

        // The WeaponRange stat is a percent, so 25 becomes 0.25; this is passed to both the
        // collision and the effect scale.
        var rangeBonus = NetworkAvatar.GetCustomStat(ECustomStat.WeaponRange) / 100f;

        // The slash starts within 0.2 units of the victim and runs one unit along dir, from
        // initPos to initPos + dir.
        var initPos = (Vector2)victim.transform.position + UnityEngine.Random.insideUnitCircle * 0.2f;
            
        var slash = MeleeCollision.Pool.Spawn(
            collisionPrefab.gameObject,
            initPos, false,
            EDamageFromType.None, damageId,
            basePower, staggeringLevel, externalForcePower,
            NetworkAvatar, NetworkAvatar.GetHostileFactionLayers(), 0,
            initPos,
            initPos + dir,
            null, null, rangeBonus, EDamageElementalType.Physical, true);
        
        // It is spawned as Physical and then switched to Ice here.
        slash.elementalType = EDamageElementalType.Ice;
        // The owner's weapon critical bonuses are copied onto the slash; the chance is divided by
        // 100 and the damage rate is added as it is.
        slash.additionalCriticalChancePercent += NetworkAvatar.GetCustomStatUnsafe("WEAPONCRITICAL") / 100f;
        slash.additionalCriticalDamageRate += NetworkAvatar.GetCustomStatUnsafe("WEAPONCRITICALDAMAGE");
        
        // This flag tells the next OnUpdate to restart the interval timer.
        slashCreated = true;

        var initAngle = BratavexUtility.GetAngle(dir);
        RpcCreateFx(initPos, initAngle, rangeBonus);
    }


    [ClientRpc]
    void RpcCreateFx(Vector3 position, float angle, float rangeBonus)
    {
        if (slashFxPrefab == null)
        {
            return;
        }
        SpriteFx fx = SpriteFx.Pool.Spawn(slashFxPrefab, position);
        // The sprite is turned 70 degrees from the slash angle, and flipped by 180 degrees
        // whenever GetRandomSign returns 1.
        fx.SetRotation(new Vector3(0, 0, angle + 70 + (BratavexUtility.GetRandomSign() == 1 ? 180f : 0f)));
        // The scale follows range; a WeaponRange of 25 gives 1.25.
        fx.SetScale(Vector3.one * (1 + rangeBonus));
        fx.SetTransparentOnMultiplayer(true, NetworkAvatar.isOwned ? 1 : 0);
    }

    /// <summary>
    /// For example, at index 1 with PhysicalDamage 100 and IceDamage 40: 100×1.35 + 40×1.5 = 195,
    /// and a WeaponDamageBonus of 10 then makes it 214.5.
    /// </summary>
    public float GetDamage(UnitAvatar avatar)
    {
        var phMultiplier = phSlashDamageMultiplierByLevel.SafeRandomAccess(CurrentLevelToIdx(),ArrayExtensions.ERandomAccessType.Clamp) / 100f;
        var elementalMultiplier = slashDamageMultiplierByLevel.SafeRandomAccess(CurrentLevelToIdx(),ArrayExtensions.ERandomAccessType.Clamp) / 100f;
            
        var phBasedDamage = avatar.GetCustomStat(ECustomStat.PhysicalDamage) * phMultiplier;

        var elementalDamage = avatar.GetCustomStat(ECustomStat.IceDamage) * elementalMultiplier;

        // 무기 데미지
        var goodWeaponDamage = phBasedDamage + elementalDamage;
        // Each of these three bonuses multiplies the running total, so they compound rather than
        // add together.
        goodWeaponDamage += goodWeaponDamage * avatar.GetCustomStat(ECustomStat.WeaponDamageBonus) / 100f;
        goodWeaponDamage += goodWeaponDamage * avatar.GetCustomStat(ECustomStat.BasicAttackDamageBonus) / 100f;
        goodWeaponDamage += goodWeaponDamage * avatar.GetCustomStat(ECustomStat.FinalWeaponDamage) / 100f;

        return goodWeaponDamage;
    }
    
    public override bool Weaved() => true;
}
