// Stand-in for Steam (Heathen's Steamworks integration, LobbyManager): the component that creates,
// finds, joins and leaves one lobby and raises its events, over the in-memory lobbies of the local
// Steam stand-in. Create, Join and Search answer once Steam's callbacks run (the next frame).
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine;
using UnityEngine.Events;

namespace HeathenEngineering.SteamworksIntegration
{
    /// <summary>
    /// Keeps the current lobby in Lobby and asks LocalSteam whether the user is still in it, so
    /// IsPlayerOwner gives false and Members gives an empty list once the user is not. Create and
    /// Join hand LocalSteam callbacks that set Lobby before the success event fires. LocalSteam
    /// data updates, subscribed between Awake and OnDestroy, reach evtDataUpdated only for the
    /// current lobby.
    /// </summary>
    public class LobbyManager : MonoBehaviour
    {
        // Used by Create: the game sets the type and size it wants once the lobby exists.
        private const ELobbyType CreateType = ELobbyType.k_ELobbyTypePublic;
        private const int CreateSlots = 4;

        public SearchArguments searchArguments = new SearchArguments();

        public UnityEvent<LobbyData[]> evtFound = new UnityEvent<LobbyData[]>();
        public UnityEvent<LobbyData> evtCreated = new UnityEvent<LobbyData>();
        public UnityEvent<EResult> evtCreateFailed = new UnityEvent<EResult>();
        public UnityEvent<LobbyData> evtEnterSuccess = new UnityEvent<LobbyData>();
        public UnityEvent<EChatRoomEnterResponse> evtEnterFailed = new UnityEvent<EChatRoomEnterResponse>();
        public UnityEvent<LobbyDataUpdateEventData> evtDataUpdated = new UnityEvent<LobbyDataUpdateEventData>();
        public UnityEvent evtLeave = new UnityEvent();
        public UnityEvent evtAskedToLeave = new UnityEvent();
        // Raised for other users entering or leaving; the local user is the only one there is.
        public UnityEvent<UserData> evtUserJoined = new UnityEvent<UserData>();
        public UnityEvent<UserLobbyLeaveData> evtUserLeft = new UnityEvent<UserLobbyLeaveData>();

        public LobbyData Lobby { get; set; }

        public bool HasLobby => LocalSteam.IsMember(LocalSteam.Find(Lobby));

        public bool IsPlayerOwner => HasLobby && Lobby.IsOwner;

        public List<LobbyMemberData> Members => HasLobby ? new List<LobbyMemberData>(Lobby.Members) : new List<LobbyMemberData>();

        private void Awake()
        {
            LocalSteam.LobbyDataUpdated += HandleLobbyDataUpdated;
        }

        private void OnDestroy()
        {
            LocalSteam.LobbyDataUpdated -= HandleLobbyDataUpdated;
        }

        public void Create()
        {
            LocalSteam.CreateLobby(CreateType, CreateSlots, (result, id) =>
            {
                if (result == EResult.k_EResultOK)
                {
                    Lobby = LobbyData.Get(id);
                    evtCreated.Invoke(Lobby);
                }
                else
                {
                    evtCreateFailed.Invoke(result);
                }
            });
        }

        public void Join(LobbyData lobby)
        {
            LocalSteam.JoinLobby(lobby, response =>
            {
                if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
                {
                    Lobby = lobby;
                    evtEnterSuccess.Invoke(lobby);
                }
                else
                {
                    evtEnterFailed.Invoke(response);
                }
            });
        }

        public void Leave()
        {
            if (!HasLobby)
            {
                return;
            }
            Lobby.Leave();
            Lobby = default;
            evtLeave.Invoke();
        }

        public void Search(int maxResults)
        {
            LocalSteam.RequestLobbyList(searchArguments.Matches, maxResults, ids =>
            {
                var found = new LobbyData[ids.Length];
                for (int i = 0; i < ids.Length; i++)
                {
                    found[i] = LobbyData.Get(ids[i]);
                }
                evtFound.Invoke(found);
            });
        }

        private void HandleLobbyDataUpdated(ulong lobbyId, ulong memberId)
        {
            if (!HasLobby || (ulong)Lobby != lobbyId)
            {
                return;
            }
            evtDataUpdated.Invoke(new LobbyDataUpdateEventData { lobby = Lobby });
            if (HasLobby && Lobby.IsAskedToLeave)
            {
                evtAskedToLeave.Invoke();
            }
        }
    }
}
