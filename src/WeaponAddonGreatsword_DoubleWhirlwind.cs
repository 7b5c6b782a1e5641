/*
 * Sets the greatsword's doubleWhirlwind flag while enabled and clears it on disable; on any other
 * weapon type it does nothing.
 */
using UnityEngine;

public class WeaponAddonGreatsword_DoubleWhirlwind : WeaponAddon
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.doubleWhirlwind = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.doubleWhirlwind = false;
        }
    }
}
