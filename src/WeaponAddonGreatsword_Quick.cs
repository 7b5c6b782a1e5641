/*
 * Sets the greatsword's quickSweep flag while enabled and clears it on disable; on any other
 * weapon type it does nothing.
 */
using UnityEngine;

public class WeaponAddonGreatsword_Quick : WeaponAddon
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.quickSweep = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.quickSweep = false;
        }
    }
}
