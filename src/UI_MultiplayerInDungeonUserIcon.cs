/*
 * One row in an in-dungeon player list that shows a spawner's name, avatar and host marker, and
 * offers show-info and kick actions. SetUser must run before either button is used, because both
 * read the stored spawner. A kick is server-only. After a yes/no confirmation it bans rejoin by
 * the spawner's guid, kicks the member from the Steam lobby if one exists, and then disconnects
 * the connection.
 */
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MultiplayerInDungeonUserIcon : MonoBehaviour
{
    public LocalizedString kickSureMessage = new LocalizedString("UI_Multiplayer_KickSure");
    public UIBase parentPanel;
    public TextMeshProUGUI nameText;
    public RawImage avatarImage;
    public GameObject hostImage;
    public GameObject kickButton;
    public GameObject showPlayerInfoButton;

    PlayerSpawner spawner;

    public void SetUser(UIBase parentPanel, PlayerSpawner spawner, Texture2D avatar, bool isHost, bool isMe)
    {
        this.parentPanel = parentPanel;
        this.spawner = spawner;
        nameText.text = spawner.PlayerAvatar.Name;
        // A null avatar keeps the row's existing texture.
        if(avatar != null)
        {
            avatarImage.texture = avatar;
        }
        // The kick button appears only on the server and never on the user's own row.
        kickButton.SetActive(NetworkServer.active && !isMe);
        hostImage.SetActive(isHost);
        showPlayerInfoButton.SetActive(!isMe);
    }

    public void ShowPlayerInfo()
    {
        if (spawner && spawner.PlayerAvatar)
        {
            // The owning panel is closed before the character panel opens over it.
            if (parentPanel) parentPanel.Close();
            UIManager.Instance.GetElement<UI_OtherCharacterPanel>().Open(spawner.PlayerAvatar);
        }
    }

    public void KickUser()
    {
        // The server check is made again at click time, independent of the button visibility set
        // in SetUser.
        if (!NetworkServer.active) return;
        UIManager.Instance.GetElement<UI_MessageBoxHolder>()
            .OpenYesNo(Loc.Convert(kickSureMessage.ToString(), "USERNAME", spawner.PlayerAvatar.Name), () =>
            {
                // The connection is looked up when the user confirms. If it is already gone,
                // nothing happens, including no ban.
                if (NetworkServer.connections.TryGetValue(spawner.connectionToClient.connectionId, out var kickConn))
                {
                    var nw = NetworkManager.singleton as BratavexNetworkManager;
                    if(nw != null)
                    {
                        // The rejoin ban applies only when the active NetworkManager is a
                        // BratavexNetworkManager.
                        nw.BanRejoinGuid(spawner.playerGuid);
                    }
                    GameObject NetworkLobbyObject = SingletonObject.Find("SteamManager");
                    LobbyManager networkLobby;
                    if (NetworkLobbyObject)
                    {
                        if (NetworkLobbyObject.TryGetComponent(out networkLobby))
                        {
                            if (networkLobby.HasLobby)
                            {
                                networkLobby.Lobby.KickMember(UserData.Get(spawner.steamID));
                            }
                        }
                    }
                    // Disconnecting comes last, after the ban and the lobby kick have been issued.
                    kickConn.Disconnect();
                }
            });
    }
}
