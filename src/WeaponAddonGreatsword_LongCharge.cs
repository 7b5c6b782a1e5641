/*
 * Sets the greatsword's longCharge flag while enabled and clears it on disable; on any other
 * weapon type it does nothing.
 */
using UnityEngine;

public class WeaponAddonGreatsword_LongCharge : WeaponAddon
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.longCharge = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.longCharge = false;
        }
    }
}
