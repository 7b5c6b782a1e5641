/*
 * Runs only on the server. It waits until the switch named by targetSwitchName turns on, then
 * steps delayTimer each frame until its Update reports true. At that point it sets
 * delayTurnOnSwitchName and spawns the optional NPC, exactly once.
 */
using HeathenEngineering.SteamworksIntegration.API;
using Mirror;
using UnityEngine;

public class C5_ClearEvent : NetworkBehaviour
{
    /// <summary>
    /// Phase 0 watches the target switch, phase 1 advances the delay timer, and phase 2 does no
    /// more work, so the switch and the spawn fire a single time.
    /// </summary>
    int phase = 0;

    [Header("Turn OnDelay")]
    public string targetSwitchName = "QBossClear";
    public Timer delayTimer = new Timer(10);
    public string delayTurnOnSwitchName = "QBossClear_After";
    public SocialAvatarSpawer delayTurnOnNPC;

    private void Update()
    {
        if (!isServer) return;

        if(phase == 0)
        {
            // An empty target name leaves the component in phase 0 for good.
            if(!string.IsNullOrEmpty(targetSwitchName))
            {
                if(SwitchManager.GetSwitch(targetSwitchName))
                {
                    phase = 1;
                }
            }
        }
        else if(phase == 1)
        {
            if(delayTimer.Update(Time.deltaTime))
            {
                SwitchManager.SetSwitch(delayTurnOnSwitchName, true);
                if(delayTurnOnNPC)
                {
                    delayTurnOnNPC.ManualSpawn();
                }
                phase = 2;
            }
        }
    }
}
