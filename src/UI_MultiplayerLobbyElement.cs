/*
 * One entry in a lobby browser that shows a LobbyData's name, member count and "Chapter" metadata,
 * and passes clicks to the owning panel's OnJoinButton.
 */
using HeathenEngineering.SteamworksIntegration;
using TMPro;
using UnityEngine;

public class UI_MultiplayerLobbyElement : MonoBehaviour
{
    public TextMeshProUGUI lobbyNameText;
    public TextMeshProUGUI lobbyMemberText;
    public TextMeshProUGUI chapterText;

    LobbyData lobby = null;
    public UI_MultiplayerPanel multiplayerPanel;

    public void SetLobby(LobbyData lobby, UI_MultiplayerPanel panel)
    {
        this.lobby = lobby;
        lobbyNameText.text = lobby.Name;
        // Shown as current over maximum, for example "3 / 4".
        lobbyMemberText.text = $"{lobby.MemberCount} / {lobby.MaxMembers}";
        multiplayerPanel = panel;
        chapterText.text = lobby["Chapter"];
    }

    public void OnClick()
    {
        // Requires SetLobby to have run, since it sets both the lobby and the panel.
        multiplayerPanel.OnJoinButton(lobby);
    }
}
