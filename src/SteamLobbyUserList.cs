/*
 * Keeps a list of profile UI entries for the other members of the current Steam lobby. On entering
 * a lobby it adds one entry per member except the local user. It adds an entry when a user joins
 * and removes it when they leave. memberToUiMapping holds at most one entry per user. The
 * component disables itself when no SteamManager object with a LobbyManager is found.
 */
using System.Collections.Generic;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;

public class SteamLobbyUserList : MonoBehaviour
{
    public GameObject memberPrefab;
    public Transform contentRoot;

    private LobbyManager networkLobby;
    private Dictionary<UserData, GameObject> memberToUiMapping = new Dictionary<UserData, GameObject>();

    void Awake()
    {
        var go = SingletonObject.Find("SteamManager");
        if (go)
        {
            if (go.TryGetComponent(out networkLobby))
            {
                networkLobby.evtEnterSuccess.AddListener(HandleLobbyEnter);
                networkLobby.evtUserJoined.AddListener(HandleUserJoined);
                networkLobby.evtUserLeft.AddListener(HandleUserLeft);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Unsubscribes only when Awake found a LobbyManager and subscribed.
    /// </summary>
    void OnDestroy()
    {
        if (networkLobby == null)
        {
            return;
        }
        networkLobby.evtEnterSuccess.RemoveListener(HandleLobbyEnter);
        networkLobby.evtUserJoined.RemoveListener(HandleUserJoined);
        networkLobby.evtUserLeft.RemoveListener(HandleUserLeft);
    }
    void HandleLobbyEnter(LobbyData lobby)
    {
        foreach (var member in lobby.Members)
        {
            var member1 = member;
            if (member1.user.IsMe)
            {
                continue;
            }
            var go = Instantiate(memberPrefab, contentRoot);
            // The entry is created before the check. If the user is already mapped, TryAdd fails
            // and the new object is destroyed, so a duplicate entry never stays.
            if (memberToUiMapping.TryAdd(member1.user, go))
            {
                go.GetComponent<HeathenEngineering.SteamworksIntegration.UI.FriendProfile>().UserData = member1.user;
            }
            else
            {
                Destroy(go);
                Debug.LogWarning("Attempted to add a UI element for member " + member1.user.Name +
                                 ", the attempted failed suggesting the user's already listed in the UI.");
            }
        }
    }

    void HandleUserJoined(UserData user)
    {
        var go = Instantiate(memberPrefab, contentRoot);
        // Uses the same create-then-TryAdd duplicate guard as HandleLobbyEnter.
        if (memberToUiMapping.TryAdd(user, go))
        {
            go.GetComponent<HeathenEngineering.SteamworksIntegration.UI.FriendProfile>().UserData = user;
        }
        else
        {
            Destroy(go);
            Debug.LogWarning("Attempted to add a UI element for member " + user.Name +
                             ", the attempted failed suggesting the user's already listed in the UI.");
        }
    }

    void HandleUserLeft(UserLobbyLeaveData data)
    {
        // Leaves from users with no entry are ignored. Otherwise both the mapping and the UI
        // object are removed.
        if (memberToUiMapping.TryGetValue(data.user, out var uiObj))
        {
            memberToUiMapping.Remove(data.user);
            Destroy(uiObj);
        }
    }
}
