/*
 * Applies the inherited string-keyed stat list and, for a dagger parent, sets easyParry while
 * enabled and clears it on disable. The base hook runs first in both cases.
 */
using UnityEngine;

public class WeaponAddonDagger_EasyParry : WeaponAddonCommon_StatusUnsafe
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        if (parent is WeaponSimple_Dagger)
        {
            WeaponSimple_Dagger dagger = (WeaponSimple_Dagger)parent;

            dagger.easyParry = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        if (parent is WeaponSimple_Dagger)
        {
            WeaponSimple_Dagger dagger = (WeaponSimple_Dagger)parent;

            dagger.easyParry = false;
        }
    }
}
