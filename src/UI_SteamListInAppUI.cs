/*
 * Mirrors the current lobby's members as user icons. Start finds the "SteamManager" object's
 * LobbyManager and subscribes to its create, enter, leave, user-joined and user-left events. Every
 * membership change destroys all icons and rebuilds them from the lobby's member list, without
 * diffing. Leaving clears the icons and hides the panel. OnDestroy removes the same listeners.
 */
using HeathenEngineering.SteamworksIntegration.UI;
using System.Collections.Generic;
using UnityEngine;

public class UI_SteamListInAppUI : MonoBehaviour {
    public UI_MultiplayerUserIcon prefab;
    public GameObject membersPanelImage;
    public RectTransform contentZone;
    private HeathenEngineering.SteamworksIntegration.LobbyManager networkLobby;
    /// <summary>
    /// Owns the created icons, keyed by user. It is cleared before every rebuild, so its keys come
    /// only from the current member list.
    /// </summary>
    private Dictionary<HeathenEngineering.SteamworksIntegration.UserData, UI_MultiplayerUserIcon> memberToUiMapping = new Dictionary<HeathenEngineering.SteamworksIntegration.UserData, UI_MultiplayerUserIcon>();

    private void Start() {
        var managerO = SingletonObject.Find("SteamManager");
        // Listeners are attached only if the object exists and has a LobbyManager; otherwise the
        // panel never reacts to lobby events.
        if (managerO && managerO.TryGetComponent(out networkLobby)) {
            if (networkLobby) {
                networkLobby.evtCreated.AddListener(HandleCreated);
                networkLobby.evtEnterSuccess.AddListener(HandleEnter);
                networkLobby.evtLeave.AddListener(HandleLeave);
                networkLobby.evtUserJoined.AddListener(HandleUserJoined);
                networkLobby.evtUserLeft.AddListener(HandleUserLeft);
            }
        }
    }

    /// <summary>
    /// Detaching stops the lobby manager's events from calling into this destroyed component.
    /// </summary>
    private void OnDestroy() {
        if (networkLobby) {
            networkLobby.evtCreated.RemoveListener(HandleCreated);
            networkLobby.evtEnterSuccess.RemoveListener(HandleEnter);
            networkLobby.evtLeave.RemoveListener(HandleLeave);
            networkLobby.evtUserJoined.RemoveListener(HandleUserJoined);
            networkLobby.evtUserLeft.RemoveListener(HandleUserLeft);
        }
    }

    private void HandleCreated(HeathenEngineering.SteamworksIntegration.LobbyData lobby) {
        membersPanelImage.gameObject.SetActive(true);
        UpdateUserMembers(lobby);
    }

    /// <summary>
    /// The leave data is ignored; the icons are rebuilt from the manager's current lobby.
    /// </summary>
    private void HandleUserLeft(HeathenEngineering.SteamworksIntegration.UserLobbyLeaveData arg0) {
        UpdateUserMembers(networkLobby.Lobby);
    }

    private void HandleLeave() {
        ClearUserMembers();
        membersPanelImage.gameObject.SetActive(false);
    }

    private void HandleEnter(HeathenEngineering.SteamworksIntegration.LobbyData lobby) {
        membersPanelImage.gameObject.SetActive(true);
        UpdateUserMembers(lobby);
    }

    private void HandleUserJoined(HeathenEngineering.SteamworksIntegration.UserData arg0) {
        // A join event with no current lobby only clears the icons.
        if (!networkLobby.HasLobby) {
            ClearUserMembers();
            return;
        }

        UpdateUserMembers(networkLobby.Lobby);
    }

    private void ClearUserMembers() {
        foreach (var userIcon in memberToUiMapping)
        {
            // Icons already destroyed elsewhere are skipped.
            if (userIcon.Value)
                Destroy(userIcon.Value.gameObject);
        }
        memberToUiMapping.Clear();
    }

    private void UpdateUserMembers(HeathenEngineering.SteamworksIntegration.LobbyData lobby) {
        ClearUserMembers();

        // 새로운 멤버 아이콘 생성
        foreach (HeathenEngineering.SteamworksIntegration.LobbyMemberData member in lobby.Members) {
            CreateMemberIcon(member.user);
        }
    }

    private void CreateMemberIcon(HeathenEngineering.SteamworksIntegration.UserData data) {
        var newIcon = Instantiate(prefab, contentZone);
        // Each copy is activated regardless of the prefab's own active state.
        newIcon.gameObject.SetActive(true);
        // The prefab must carry a FriendProfile, because its user data is assigned without a null
        // check.
        newIcon.GetComponent<FriendProfile>().UserData = data;
        memberToUiMapping.Add(data, newIcon);
    }
}
