/*
 * Puts a katana into move set 1 with the blade sheathed while enabled and returns it to move set
 * 0, unsheathed, on disable; the base status behaviour runs first in both.
 */
using UnityEngine;

public class WeaponAddonKatana_DefaultSheath : WeaponAddonCommon_StatusUnsafe
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_Katana w)
        {
            w.attackMoveSet = 1;
            w.NetworkisBladeSheathed = true;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_Katana w)
        {
            w.attackMoveSet = 0;
            w.NetworkisBladeSheathed = false;
        }
    }
}
