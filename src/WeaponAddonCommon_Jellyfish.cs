/*
 * Makes every summon charm flagged as jellyfish recompute its unit damage on the server whenever
 * this addon is enabled or disabled. The refresh runs after the base step, so the recalculation
 * sees whatever that step changed. A missing avatar or inventory skips the refresh, and empty
 * charm slots are passed over.
 */
using UnityEngine;

public class WeaponAddonCommon_Jellyfish : WeaponAddonCommon_StatusUnsafe
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent.Networkowner.unitAvatar && parent.Networkowner.unitAvatar.Inventory)
        {
            foreach (var charm in parent.Networkowner.unitAvatar.Inventory.charms)
            {
                if (charm.Value)
                {
                    // Charms of other types fail the cast and are ignored.
                    var tmp = charm.Value as Charm_SummonUnit;
                    if (tmp != null && tmp.isJellyfish)
                    {
                        tmp.UpdateUnitDamageServer();
                    }
                }
            }
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent.Networkowner.unitAvatar && parent.Networkowner.unitAvatar.Inventory)
        {
            foreach (var charm in parent.Networkowner.unitAvatar.Inventory.charms)
            {
                if (charm.Value)
                {
                    var tmp = charm.Value as Charm_SummonUnit;
                    if (tmp != null && tmp.isJellyfish)
                    {
                        tmp.UpdateUnitDamageServer();
                    }
                }
            }
        }
    }
}
