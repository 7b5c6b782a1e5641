/*
 * Gives basic and dash attacks a chance to discharge a dark cloud, then blocks further discharges
 * for a per-level cooldown. HandleAttack is subscribed to both weapon events while the effect is
 * enabled. It rolls a chance scaled by the current weapon's AttackWeightPerSwing; on success, with
 * an enabled DARKCLOUD combo effect, it calls UseCloud and sets isInCooldown. OnUpdate then counts
 * time until the current level's cooldown passes and clears the flag.
 */
using System;
using UnityEngine;

public class Charm_Lightning_BasicAttack : Charm_StatusInstance
{
    /// <summary>
    /// Base chance in percent per hit, before scaling by the weapon's attack weight.
    /// </summary>
    public int[] lightningPercentByLevel = new int[] { 5, 10, 15, 20, 25 };
    public float[] cooldownTimeByLevel = new float[] { 1.2f, 0.9f, 0.8f, 0.7f, 0.5f };
    private bool isInCooldown;
    private float cooldownTimer;
    protected override void OnUpdate()
    {
        base.OnUpdate();

        if (isInCooldown)
        {
            cooldownTimer += Time.deltaTime;
            if (cooldownTimer >= cooldownTimeByLevel.SafeRandomAccess(CurrentLevelToIdx()))
            {
                isInCooldown = false;
                cooldownTimer = 0f;
            }
        }
    }
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        float attackWeight = 1f;
        // With no avatar, weapon controller or current weapon, attackWeight stays 1, so the
        // displayed chance is the unscaled table value.
        if ((bool)avatar && avatar.TryGetComponent<WeaponControllerSimple>(out var weaponController) && (bool)weaponController.currentWeapon)
        {
            attackWeight = weaponController.currentWeapon.AttackWeightPerSwing;
        }
        string percentText;
        if (!showAllLevel)
        {
            float percent = lightningPercentByLevel.SafeRandomAccess(LevelToIdx(level)) * attackWeight;
            // The cap changes only the text. A 25 percent base with a weight of 5 shows 100 rather
            // than 125.
            if (percent > 100f)
            {
                percent = 100f;
            }
            percentText = percent.ToString("0.#");
        }
        else
        {
            float minPercent = lightningPercentByLevel.SafeRandomAccess(0) * attackWeight;
            if (minPercent > 100f)
            {
                minPercent = 100f;
            }
            float maxPercent = lightningPercentByLevel.SafeRandomAccess(maxLevel) * attackWeight;
            if (maxPercent > 100f)
            {
                maxPercent = 100f;
            }
            percentText = minPercent.ToString("0.#") + "→" + maxPercent.ToString("0.#");
        }
        string cooldownText;
        if (!showAllLevel)
        {
            cooldownText = cooldownTimeByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        }
        else
        {
            cooldownText = $"{cooldownTimeByLevel.SafeRandomAccess(0)}→{cooldownTimeByLevel.SafeRandomAccess(maxLevel)}";
        }
        return new Loc.KeywordValue[2]
        {
            new Loc.KeywordValue("COOLDOWN", cooldownText, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("PERCENT", percentText, Charm_Basic.GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        if ((bool)WeaponController)
        {
            WeaponController.OnBasicAttack += HandleAttack;
            WeaponController.OnDashAttack += HandleAttack;
        }
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        if ((bool)WeaponController)
        {
            WeaponController.OnBasicAttack -= HandleAttack;
            WeaponController.OnDashAttack -= HandleAttack;
        }
    }

    /// <summary>
    /// Both weapon events call this one handler, so basic and dash attacks share a single cooldown.
    /// </summary>
    private void HandleAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (isInCooldown)
        {
            return;
        }
        float lightningChance = lightningPercentByLevel.SafeRandomAccess(CurrentLevelToIdx());
        if ((bool)WeaponController && (bool)WeaponController.currentWeapon)
        {
            // At level index 2 the base is 15, and a weight of 0.5 makes it 7.5. Any roll in
            // [0,100) below 7.5 succeeds.
            lightningChance *= WeaponController.currentWeapon.AttackWeightPerSwing;
        }
        if (UnityEngine.Random.Range(0f, 100f) < lightningChance && (bool)NetworkAvatar && (bool)NetworkAvatar.Inventory)
        {
            var comboEffectBase = NetworkAvatar.Inventory.FindComboEffect("DARKCLOUD");
            if (!(comboEffectBase == null) && comboEffectBase.isEnabled && comboEffectBase is ComboEffect_DarkCloud comboEffect_DarkCloud)
            {
                // The cooldown starts only when a cloud is actually used. A failed roll or a
                // missing combo effect leaves the next attack free to try again.
                isInCooldown = true;
                comboEffect_DarkCloud.UseCloud(true);
            }
        }
    }
}
