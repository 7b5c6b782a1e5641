/*
 * When a crossbow swing is the final combo, cuts the cooldown of every charm in the owner's
 * inventory by a share of that charm's own cooldown ratio. The addon subscribes to the owner's
 * OnSwingCreated only when the parent is a crossbow, and it unsubscribes under the same condition.
 */
using UnityEngine;

public class WeaponAddonCrossbow_FinalComboDecreaseCooldown : WeaponAddon
{
    public float lastAttackDecreaseCooldownRatio = 0.25f;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        if (parent is WeaponSimple_Crossbow)
        {
            WeaponSimple_Crossbow crossbow = (WeaponSimple_Crossbow)parent;

            crossbow.Networkowner.OnSwingCreated += OnSwingCreated;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        if (parent is WeaponSimple_Crossbow)
        {
            WeaponSimple_Crossbow crossbow = (WeaponSimple_Crossbow)parent;

            crossbow.Networkowner.OnSwingCreated -= OnSwingCreated;
        }
    }

    private void OnSwingCreated(bool isFinalCombo, ProjectileBase projectile)
    {
        // Returns early if any link from the weapon to the inventory is missing, because the
        // charms are reached through all of these links.
        if (parent == null || parent.Networkowner == null || parent.Networkowner.unitAvatar == null ||
            parent.Networkowner.unitAvatar.Inventory == null)
        {
            return;
        }

        if (!isFinalCombo)
        {
            return;
        }

        foreach (var charm in parent.Networkowner.unitAvatar.Inventory.charms.Values)
        {
            // Charm_Magic is tested first, so a charm that is also IActiveCasting only takes this
            // branch.
            if (charm is Charm_Magic magicCharm)
            {
                float targetDecrease = magicCharm.CooldownRatio;

                // With CooldownRatio 0.8 and the default ratio of 0.25, the bonus passed is 0.2.
                magicCharm.AddCooldownBonus(targetDecrease * lastAttackDecreaseCooldownRatio);
            }
            else if (charm is IActiveCasting activeCast)
            {
                float targetDecrease = activeCast.GetCooldownRatio();
                
                activeCast.CooldownDecrease(targetDecrease * lastAttackDecreaseCooldownRatio);
            }
        }
    }
}
