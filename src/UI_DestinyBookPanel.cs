/*
 * A panel that sets destiny switches by name and, when closed, restarts the game through the
 * network manager with false.
 */
using UnityEngine;
using Mirror;

public class UI_DestinyBookPanel : UIBase
{
    public override void Close()
    {
        base.Close();

        (NetworkManager.singleton as BratavexNetworkManager).RestartGame(false);
    }

    public void SetDestinyTrue(string destinyDummy){
        SwitchManager.SetDestinySwitch(destinyDummy, true);
    }

    public void SetDestinyFalse(string destinyDummy){
        SwitchManager.SetDestinySwitch(destinyDummy, false);
    }
}
