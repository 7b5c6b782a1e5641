using System;
using UnityEngine;

/// <summary>
/// On basic or dash attacks, rolls a chance to spend a dark cloud, then waits a level-based
/// cooldown before rolling again.
/// </summary>
public class Charm_Lightning_BasicAttack : Charm_StatusInstance
{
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
        float num = 1f;
        // Tooltip scales the chance by the equipped weapon's attack weight so it matches the
        // in-combat roll; without a weapon the weight is 1.
        if ((bool)avatar && avatar.TryGetComponent<WeaponControllerSimple>(out var component) && (bool)component.currentWeapon)
        {
            num = component.currentWeapon.AttackWeightPerSwing;
        }
        string item;
        if (!showAllLevel)
        {
            float num2 = lightningPercentByLevel.SafeRandomAccess(LevelToIdx(level)) * num;
            // Clamped to 100 because the roll is against 0 to 100; e.g. 25 percent at weight 5
            // gives 125, shown as 100.
            if (num2 > 100f)
            {
                num2 = 100f;
            }
            item = num2.ToString("0.#");
        }
        else
        {
            float num3 = lightningPercentByLevel.SafeRandomAccess(0) * num;
            if (num3 > 100f)
            {
                num3 = 100f;
            }
            float num4 = lightningPercentByLevel.SafeRandomAccess(maxLevel) * num;
            if (num4 > 100f)
            {
                num4 = 100f;
            }
            item = num3.ToString("0.#") + "→" + num4.ToString("0.#");
        }
        string item2;
        if (!showAllLevel)
        {
            item2 = cooldownTimeByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        }
        else
        {
            item2 = $"{cooldownTimeByLevel.SafeRandomAccess(0)}→{cooldownTimeByLevel.SafeRandomAccess(maxLevel)}";
        }
        return new Loc.KeywordValue[2]
        {
            new Loc.KeywordValue("COOLDOWN", item2, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("PERCENT", item, Charm_Basic.GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        if ((bool)WeaponController)
        {
            // Both events share one handler and one cooldown, so a dash attack and a basic attack
            // cannot each trigger inside the same cooldown.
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

    private void HandleAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if (isInCooldown)
        {
            return;
        }
        float num = lightningPercentByLevel.SafeRandomAccess(CurrentLevelToIdx());
        if ((bool)WeaponController && (bool)WeaponController.currentWeapon)
        {
            num *= WeaponController.currentWeapon.AttackWeightPerSwing;
        }
        // Random.Range(0f, 100f) is compared with <, so a chance of 0 never fires and anything at
        // or above 100 always does.
        if (UnityEngine.Random.Range(0f, 100f) < num && (bool)NetworkAvatar && (bool)NetworkAvatar.Inventory)
        {
            var comboEffectBase = NetworkAvatar.Inventory.FindComboEffect("DARKCLOUD");
            if (!(comboEffectBase == null) && comboEffectBase.isEnabled && comboEffectBase is ComboEffect_DarkCloud comboEffect_DarkCloud)
            {
                // Cooldown starts only when a cloud is really used; failed rolls or a missing
                // dark-cloud effect leave the next attack free to roll.
                isInCooldown = true;
                comboEffect_DarkCloud.UseCloud(true);
            }
        }
    }
}
