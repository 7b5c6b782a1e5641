/*
 * Turns dash attacks into extra dark clouds on a cooldown. OnUpdate counts time until
 * readyToRestore is set. HandleDashAttack is hooked to the weapon controller's dash event while
 * the effect is enabled. It spends that readiness by adding clouds to the avatar's enabled
 * DARKCLOUD combo effect.
 */
using UnityEngine;

public class Charm_LightningPouch : Charm_StatusInstance
{
    /// <summary>
    /// Seconds until the charm is ready again, looked up by the current level index. At index 1 the
    /// charm is ready 3 seconds after its last use and then adds 2 clouds.
    /// </summary>
    public float[] cooldownByLevel = new float[] { 5f, 3f, 2f };
    public int[] cloudByLevel = new int[] { 1, 2, 3, 5, 7 };
    private float cooldownTimer;
    private bool readyToRestore;

    protected override void OnUpdate()
    {
        base.OnUpdate();

        // The timer runs only while the charm is not ready. A ready charm waits with no time limit
        // for a dash attack, and the next countdown starts from zero after the clouds are spent.
        if (!readyToRestore)
        {
            cooldownTimer += Time.deltaTime;
            if (cooldownTimer >= cooldownByLevel.SafeRandomAccess(CurrentLevelToIdx()))
            {
                readyToRestore = true;
                cooldownTimer = 0f;
            }
        }
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string cooldownStr;
        string cloudStr;
        if (!showAllLevel)
        {
            cooldownStr = cooldownByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("0.#");
        }
        else
        {
            cooldownStr = $"{cooldownByLevel.SafeRandomAccess(0):0.#}→{cooldownByLevel.SafeRandomAccess(maxLevel)}";
        }
        if (!showAllLevel)
        {
            cloudStr = cloudByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        }
        else
        {
            cloudStr = $"{cloudByLevel.SafeRandomAccess(0)}→{cloudByLevel.SafeRandomAccess(maxLevel)}";
        }
        return new Loc.KeywordValue[2]
        {
            new Loc.KeywordValue("TIME", cooldownStr),
            new Loc.KeywordValue("CLOUD", cloudStr, Charm_Basic.GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        if ((bool)WeaponController)
        {
            WeaponController.OnDashAttack += HandleDashAttack;
        }
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        if ((bool)WeaponController)
        {
            WeaponController.OnDashAttack -= HandleDashAttack;
        }
    }

    private void HandleDashAttack(CombatBehaviour behaviour, DamageInstance damage, ProjectileBase projectile)
    {
        if (!readyToRestore || !NetworkAvatar || !NetworkAvatar.Inventory)
        {
            return;
        }

        var darkCloud = NetworkAvatar.Inventory.FindComboEffect("DARKCLOUD");
        // Readiness is spent only when the clouds were actually added. A dash without an enabled
        // dark cloud combo leaves the charm ready.
        if (!(darkCloud == null) && darkCloud.isEnabled && darkCloud is ComboEffect_DarkCloud darkCloudEffect)
        {
            darkCloudEffect.AddCloud(cloudByLevel.SafeRandomAccess(CurrentLevelToIdx()));
            readyToRestore = false;
        }
    }
}
