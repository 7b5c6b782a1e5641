/*
 * Ties a toggle to whether network connections are allowed. On enable, the toggle mirrors the
 * static flag without firing its callback. SetListenState creates a Steam lobby when turned on and
 * leaves it when turned off, provided a LobbyManager is found on the SteamManager singleton, and
 * it always stores the new value in the flag.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UI_MultiplayerAllowListenToggle : MonoBehaviour
{
    public Toggle toggle;

    void OnEnable()
    {
        if (toggle)
        {
            toggle.SetIsOnWithoutNotify(BratavexNetworkAuthenticator.allowConnection);
        }
    }

    public void SetListenState(bool value)
    {
        HeathenEngineering.SteamworksIntegration.LobbyManager lobbyManager = null;
        var steamManager = SingletonObject.Find("SteamManager");
        if (steamManager)
        {
            lobbyManager = steamManager.GetComponent<HeathenEngineering.SteamworksIntegration.LobbyManager>();
        }

        if (lobbyManager)
        {
            if (value)
            {
                lobbyManager.Create();
            }
            else
            {
                lobbyManager.Leave();
            }
        }
        else
        {
            Debug.LogWarning("Steam Multiplayer용 네트워크 매니저가 아님");
        }

        BratavexNetworkAuthenticator.allowConnection = value;
        Debug.Log($"BratavexNetworkAuthenticator.allowConnection : {BratavexNetworkAuthenticator.allowConnection}");
    }
}
