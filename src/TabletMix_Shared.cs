/*
 * Every client gets the station's minimap icon after its used-state query.
 */
using UnityEngine;

public class TabletMix_Shared : TabletMix
{
    public override void OnStartClient()
    {
        base.OnStartClient();

        AddMinimapIcon();
    }
}
