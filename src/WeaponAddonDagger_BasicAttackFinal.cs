/*
 * Sets the dagger's basicAttackFinal flag while the addon is enabled and clears it to false on
 * disable. If the parent is not a WeaponSimple_Dagger, both hooks only run the base logic.
 */
using UnityEngine;

public class WeaponAddonDagger_BasicAttackFinal : WeaponAddon
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        if (parent is WeaponSimple_Dagger)
        {
            WeaponSimple_Dagger dagger = (WeaponSimple_Dagger)parent;

            dagger.basicAttackFinal = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        if (parent is WeaponSimple_Dagger)
        {
            WeaponSimple_Dagger dagger = (WeaponSimple_Dagger)parent;

            dagger.basicAttackFinal = false;
        }
    }
}
