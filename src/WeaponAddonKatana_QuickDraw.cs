/*
 * Turns on the katana's useQuickDraw flag while enabled and clears it on disable, after running
 * the inherited status behaviour.
 */
using UnityEngine;

public class WeaponAddonKatana_QuickDraw : WeaponAddonCommon_Status
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_Katana w)
        {
            w.useQuickDraw = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_Katana w)
        {
            w.useQuickDraw = false;
        }
    }
}
