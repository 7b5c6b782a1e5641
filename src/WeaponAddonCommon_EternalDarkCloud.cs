/*
 * Adds 7 to the owner's DARKCLOUDPARRY custom stat while enabled and takes the same 7 away on
 * disable, so the two values must stay equal.
 */
using UnityEngine;

public class WeaponAddonCommon_EternalDarkCloud : WeaponAddonCommon_Status
{
    public int lightningCount = 3;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        parent.Networkowner.unitAvatar.AddCustomStat("DARKCLOUDPARRY", 7);
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        parent.Networkowner.unitAvatar.AddCustomStat("DARKCLOUDPARRY", -7);
    }

    private void FireLightning(int index)
    {
        if (index == 10)
        {
            // Acts only when the owner's inventory holds an enabled DARKCLOUD combo effect that is
            // a ComboEffect_DarkCloud; otherwise nothing happens.
            var kBase = parent.Networkowner.unitAvatar.Inventory.FindComboEffect("DARKCLOUD");
            if (kBase != null && kBase.isEnabled)
            {
                var darkCloudCombo = kBase as ComboEffect_DarkCloud;
                if (darkCloudCombo != null)
                {
                    darkCloudCombo.UseCloud(false, 3);
                }
            }
        }
    }
}
