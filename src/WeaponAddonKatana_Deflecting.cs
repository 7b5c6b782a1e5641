/*
 * Switches a katana's sheath action from Sheath to Deflecting while enabled and back on disable,
 * on top of the additional elemental damage behaviour it inherits.
 */
using UnityEngine;

public class WeaponAddonKatana_Deflecting : WeaponAddonCommon_AdditionalElementalDamage
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_Katana w)
        {
            w.sheathActionType = WeaponSimple_Katana.ESheathActionType.Deflecting;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_Katana w)
        {
            w.sheathActionType = WeaponSimple_Katana.ESheathActionType.Sheath;
        }
    }
}
