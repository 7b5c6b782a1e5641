/*
 * Only calls the base enable and disable hooks and adds no behaviour of its own.
 */
using UnityEngine;

public class WeaponAddonDagger_NewBasicAttack : WeaponAddon
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
    }
}
