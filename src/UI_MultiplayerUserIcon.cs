/*
 * Shows one lobby member's name and avatar, marks the lobby owner, and lets the owner kick anyone
 * except themself. SetUserData stores the member and the lobby before refreshing, so UpdateState
 * needs both set first. A kick is confirmed through a message box. On the active server it also
 * bans the player's rejoin GUID and drops their network connection before removing them from the
 * lobby.
 */
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MultiplayerUserIcon : MonoBehaviour
{
    public UserData userData;

    [Header("Host")]
    public Image hostImage;
    public TextMeshProUGUI userNameText;
    public RawImage faceImage;

    [Header("Kick")]
    public GameObject kickButton;

    public LobbyData lobbyData = null;

    public LocalizedString kickSureMessage = new LocalizedString("UI_Multiplayer_KickSure");

    public void SetUserData(UserData data, LobbyData lobby)
    {
        userData = data;
        lobbyData = lobby;
        UpdateState();
    }

    public void SetAvatar(Texture2D avatar)
    {
        // A null or destroyed texture leaves the current face image unchanged.
        if (avatar)
        {
            faceImage.texture = avatar;
        }
    }

    public void UpdateState()
    {
        userNameText.text = userData.Nickname;
        hostImage.gameObject.SetActive(lobbyData.Owner.user == userData);
        // The kick button shows only to the lobby owner and never on the owner's own entry.
        kickButton.SetActive(lobbyData.IsOwner && !userData.Equals(UserData.Me));
    }

    public void KickUser()
    {
        if (lobbyData.IsOwner)
        {
            if (userData.Equals(UserData.Me))
            {
                return;
            }
            
            // The USERNAME keyword in the confirmation text becomes the member's nickname.
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(kickSureMessage.ToString(), "USERNAME", userData.Nickname, true), ()
                => 
                {
                    if (NetworkServer.active)
                    {
                        // Stays null when no spawned player has this Steam ID; in that case only
                        // the lobby kick runs.
                        NetworkConnectionToClient conn = null;
                        foreach(PlayerSpawner ps in PlayerSpawner.MultiplayerList)
                        {
                            if (ps.steamID == userData.SteamId)
                            {
                                conn = ps.PlayerAvatar.connectionToClient;
                                // 추방 밴: Steam 측 차단 불가시 대비 — 서버가 권위있게 재접속을 차단한다.
                                if (NetworkManager.singleton is BratavexNetworkManager bratavexNm)
                                {
                                    bratavexNm.BanRejoinGuid(ps.playerGuid);
                                }
                                break;
                            }
                        }
                        conn?.Disconnect();
                    }

                    // Runs even when this peer is not the active server, so the lobby-side kick
                    // happens in every confirmed case.
                    lobbyData.KickMember(userData);
                }
            );
        }
    }
}
