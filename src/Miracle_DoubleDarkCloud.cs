/*
 * Raises the owner's DarkCloudScale and FlameGroundDisable stats by one each while owned and
 * lowers them by one on removal, so the values work as counts shared with other sources.
 */
using UnityEngine;

public class Miracle_DoubleDarkCloud : Miracle
{
    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        Owner.AddCustomStat(ECustomStat.DarkCloudScale, 1);
        Owner.AddCustomStat(ECustomStat.FlameGroundDisable, 1);
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();

        Owner.AddCustomStat(ECustomStat.DarkCloudScale, -1);
        Owner.AddCustomStat(ECustomStat.FlameGroundDisable, -1);
    }
}
