/*
 * Passes the connected player's UnitAvatar to the MP bar and clears the bar on Disconnect.
 */
using UnityEngine;

public class UI_PlayerMP : UIBase  , IUIPlayerSettable
{
    public UI_MpBar mpBar;

    public void Connect(GameObject playerObject)
    {
        var playerAvatar = playerObject.GetComponent<UnitAvatar>();
        mpBar.SetTarget(playerAvatar);
    }
    public void Disconnect()
    {
        mpBar.SetTarget(null);
    }
}
