/*
 * On each final combo swing, hooks the melee collision so that its hit grants gainDarkCloudCount
 * clouds to the owner's enabled DARKCLOUD combo effect. isInCooldown is set on the first hit and
 * cleared in LateUpdate. As a result, a swing hitting several targets in the same frame grants
 * clouds only once.
 */
using UnityEngine;

public class WeaponAddonKatana_GainDarkCloudOnLastAttack : WeaponAddonCommon_StatusUnsafe
{
    public int gainDarkCloudCount = 3;

    bool isInCooldown;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        parent.Networkowner.OnSwingCreated += OnSwingCreated;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        parent.Networkowner.OnSwingCreated -= OnSwingCreated;
       
    }

    /// <summary>
    /// Clearing here, after the frame's hits, limits grants to one per frame rather than over a
    /// timed cooldown.
    /// </summary>
    private void LateUpdate()
    {
        if(isInCooldown)
        {
            isInCooldown = false;
        }
    }

    private void OnSwingCreated(bool isFinalCombo, ProjectileBase projectile)
    {
        if(isFinalCombo)
        {
            if(projectile is MeleeCollision collision)
            {
                collision.AddAttackEvent(OnAttack);
            }
        }
    }

    private void OnAttack(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        if(!isInCooldown)
        {
            isInCooldown= true;
            if(parent.Networkowner.unitAvatar.Inventory)
            {
                var effect = parent.Networkowner.unitAvatar.Inventory.FindComboEffect("DARKCLOUD");
                if(effect != null && effect.isEnabled)
                {
                    // The cast yields null if the effect found under that name is of another type,
                    // and then nothing is added.
                    var avatar = effect as ComboEffect_DarkCloud;
                    if(avatar != null)
                    {
                        avatar.AddCloud(gainDarkCloudCount);
                    }
                }
            }
        }
    }
}
