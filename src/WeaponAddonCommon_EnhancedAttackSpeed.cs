/*
 * Adds its amplify amount to the weapon's attack speed amplify on enable and subtracts the same
 * amount on disable. Stacked addons therefore combine additively, and each one removes only its
 * own share.
 */
using Mirror;
using UnityEngine;

public class WeaponAddonCommon_EnhancedAttackSpeed : WeaponAddon
{
    public float attackSpeedAmplify = 0.5f;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        parent.NetworkattackSpeedAmplify = parent.attackSpeedAmplify + attackSpeedAmplify;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        parent.NetworkattackSpeedAmplify = parent.attackSpeedAmplify - attackSpeedAmplify;
    }
}
