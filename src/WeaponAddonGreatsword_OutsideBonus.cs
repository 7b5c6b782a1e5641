/*
 * Sets the greatsword's outsideBonus flag while enabled and clears it on disable; on any other
 * weapon type it does nothing.
 */
using UnityEngine;

public class WeaponAddonGreatsword_OutsideBonus : WeaponAddon
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.outsideBonus = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.outsideBonus = false;
        }
    }
}
