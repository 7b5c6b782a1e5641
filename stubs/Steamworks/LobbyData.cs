// Stand-in for Steam (Heathen's Steamworks integration, LobbyData and its event data): a lobby by id,
// read and written through the in-memory lobbies of the local Steam stand-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using Steamworks;
using UnityEngine;

namespace HeathenEngineering.SteamworksIntegration
{
    [Serializable]
    public struct LobbyData : IEquatable<LobbyData>
    {
        private const string DataName = "name";
        private const string DataVersion = "z_heathenGameVersion";
        private const string DataReady = "z_heathenReady";
        private const string DataKick = "z_heathenKick";

        [SerializeField]
        private ulong id;

        public CSteamID SteamId => new CSteamID(id);
        public bool IsValid => LocalSteam.IsLobbyId(id);

        /// <summary>
        /// The lobby code players pass around: the account part of the id in hex.
        /// </summary>
        private string HexId => SteamId.AccountId.ToString("X");

        public string this[string key]
        {
            get => LocalSteam.GetLobbyData(id, key);
            set => LocalSteam.SetLobbyData(id, key, value);
        }

        public string Name
        {
            get => this[DataName];
            set => this[DataName] = value;
        }

        public string GameVersion
        {
            get => this[DataVersion];
            set => this[DataVersion] = value;
        }

        public ELobbyType Type
        {
            get
            {
                LobbyRecord record = LocalSteam.Find(id);
                return record != null ? record.Type : ELobbyType.k_ELobbyTypePrivate;
            }
            set => LocalSteam.SetLobbyType(id, value);
        }

        public int MaxMembers
        {
            get
            {
                LobbyRecord record = LocalSteam.Find(id);
                return record != null ? record.MaxMembers : 0;
            }
            set => LocalSteam.SetMemberLimit(id, value);
        }

        public int MemberCount
        {
            get
            {
                // Counts the lobby's members even when the local user is not in it, unlike Steam,
                // where GetNumLobbyMembers gives 0 to a user outside the lobby.
                LobbyRecord record = LocalSteam.Find(id);
                return record != null ? record.Members.Count : 0;
            }
        }

        public LobbyMemberData[] Members
        {
            get
            {
                // Lists every member from the in-memory record whether or not the local user has
                // joined, unlike Steam, which lists a lobby's members only to its own members.
                LobbyRecord record = LocalSteam.Find(id);
                if (record == null)
                {
                    return new LobbyMemberData[0];
                }
                var members = new LobbyMemberData[record.Members.Count];
                for (int i = 0; i < members.Length; i++)
                {
                    members[i] = new LobbyMemberData { lobby = this, user = UserData.Get(record.Members[i]) };
                }
                return members;
            }
        }

        public LobbyMemberData Owner
        {
            get
            {
                LobbyRecord record = LocalSteam.Find(id);
                return new LobbyMemberData { lobby = this, user = UserData.Get(record != null ? record.Owner : 0UL) };
            }
        }

        public bool IsOwner => LocalSteam.IsOwner(LocalSteam.Find(id));

        /// <summary>
        /// The local user's ready flag, kept as the user's member data in this lobby.
        /// </summary>
        public bool IsReady
        {
            get => LocalSteam.GetMemberData(id, LocalSteam.Me.m_SteamID, DataReady) == "true";
            set => LocalSteam.SetMemberData(id, DataReady, value ? "true" : "false");
        }

        public LobbyGameServer GameServer
        {
            get
            {
                LobbyRecord record = LocalSteam.Find(id);
                if (record == null || !record.HasServer)
                {
                    return default;
                }
                return new LobbyGameServer { id = new CSteamID(record.ServerId), ipAddress = record.ServerIp, port = record.ServerPort };
            }
        }

        /// <summary>
        /// The owner names the game server members connect to (here a user's id: the host).
        /// </summary>
        public void SetGameServer(CSteamID gameServerId)
        {
            LocalSteam.SetGameServer(id, 0, 0, gameServerId.m_SteamID);
        }

        /// <summary>
        /// The owner adds the user to the lobby's kick list; that user's LobbyManager sees it in the
        /// next data update and is asked to leave.
        /// </summary>
        public void KickMember(UserData user)
        {
            if (!IsOwner || user.IsMe)
            {
                return;
            }
            string entry = "[" + user.SteamId + "]";
            string list = this[DataKick];
            if (!list.Contains(entry))
            {
                this[DataKick] = list + entry;
            }
        }

        internal bool IsAskedToLeave => this[DataKick].Contains("[" + LocalSteam.Me.m_SteamID + "]");

        public bool RequestData()
        {
            return LocalSteam.RequestLobbyData(id);
        }

        internal void Leave()
        {
            LocalSteam.LeaveLobby(id);
        }

        internal static LobbyData Get(ulong id)
        {
            return new LobbyData { id = id };
        }

        /// <summary>
        /// Reads a lobby code (HexId); anything that is not hex gives an invalid lobby.
        /// </summary>
        public static LobbyData Get(string hexId)
        {
            if (!string.IsNullOrEmpty(hexId) && uint.TryParse(hexId, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint account))
            {
                return Get(LocalSteam.LobbyIdFromAccount(account).m_SteamID);
            }
            return default;
        }

        public override string ToString()
        {
            return HexId;
        }

        public bool Equals(LobbyData other)
        {
            return id == other.id;
        }

        public override bool Equals(object obj)
        {
            return obj is LobbyData other && Equals(other);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public static bool operator ==(LobbyData l, LobbyData r)
        {
            return l.id == r.id;
        }

        public static bool operator !=(LobbyData l, LobbyData r)
        {
            return l.id != r.id;
        }

        public static implicit operator LobbyData(ulong id)
        {
            return Get(id);
        }

        public static implicit operator LobbyData(string hexId)
        {
            return Get(hexId);
        }

        public static implicit operator ulong(LobbyData lobby)
        {
            return lobby.id;
        }
    }

    [Serializable]
    public struct LobbyMemberData
    {
        public LobbyData lobby;
        public UserData user;

        public void Kick()
        {
            lobby.KickMember(user);
        }
    }

    [Serializable]
    public struct LobbyGameServer
    {
        public CSteamID id;
        public uint ipAddress;
        public ushort port;
    }

    [Serializable]
    public struct LobbyDataUpdateEventData
    {
        public LobbyData lobby;
    }

    [Serializable]
    public struct UserLobbyLeaveData
    {
        public UserData user;
    }

    [Serializable]
    public struct StringFilter
    {
        public string key;
        public string value;
        public ELobbyComparison comparison;

        /// <summary>
        /// Steam compares the lobby's value against the filter's: Equal passes on a match,
        /// LessThan when the lobby's value sorts before the filter's, and so on.
        /// </summary>
        internal bool Matches(LobbyRecord record)
        {
            record.Data.TryGetValue(key ?? "", out string actual);
            int order = string.CompareOrdinal(actual ?? "", value ?? "");
            switch (comparison)
            {
                case ELobbyComparison.k_ELobbyComparisonEqualToOrLessThan: return order <= 0;
                case ELobbyComparison.k_ELobbyComparisonLessThan: return order < 0;
                case ELobbyComparison.k_ELobbyComparisonGreaterThan: return order > 0;
                case ELobbyComparison.k_ELobbyComparisonEqualToOrGreaterThan: return order >= 0;
                case ELobbyComparison.k_ELobbyComparisonNotEqual: return order != 0;
                default: return order == 0;
            }
        }
    }

    /// <summary>
    /// What a lobby search asks for. Every lobby is local, so any distance finds them all.
    /// </summary>
    [Serializable]
    public class SearchArguments
    {
        public ELobbyDistanceFilter distance = ELobbyDistanceFilter.k_ELobbyDistanceFilterDefault;
        public List<StringFilter> stringFilters = new List<StringFilter>();

        internal bool Matches(LobbyRecord record)
        {
            foreach (StringFilter filter in stringFilters)
            {
                if (!filter.Matches(record))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
