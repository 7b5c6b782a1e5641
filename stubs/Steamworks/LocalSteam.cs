// Stand-in for Steam (the Steam client behind Steamworks.NET): one signed-in local user, lobbies and
// their data held in memory, achievements kept beside the user's cloud folder (each unlock logged),
// cloud files in a local folder. Results
// that Steam hands back later (lobby created/entered, data updates, search results) are queued and
// delivered by SteamAPI.RunCallbacks, which the engine loop calls once a frame.
using System;
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    internal sealed class LobbyRecord
    {
        public ulong Id;
        public ulong Owner;
        public readonly List<ulong> Members = new List<ulong>();
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        public int MaxMembers;
        public ELobbyType Type;
        public bool HasServer;
        public uint ServerIp;
        public ushort ServerPort;
        public ulong ServerId;
    }

    internal static class LocalSteam
    {
        // Public universe (1), individual account (1), desktop instance (1), account id 1.
        public static readonly CSteamID Me = new CSteamID(1, 1, 1, 1);
        public const string PersonaName = "Player";

        // The app id the game's Steam settings carry; Steam's own SteamAppId variable or a
        // steam_appid.txt beside the game override it, as with the real client.
        private const uint DefaultAppId = 2436940;

        private const uint LobbyAccountType = 8;
        private const uint LobbyInstanceFlags = 0x40000 | 0x20000;

        private static readonly Dictionary<ulong, LobbyRecord> lobbies = new Dictionary<ulong, LobbyRecord>();
        private static readonly List<Action> pending = new List<Action>();
        private static readonly HashSet<string> achieved = new HashSet<string>();
        private static bool achievedLoaded;

        // The floating keyboard (Steam Deck, Big Picture): whether it is up and what it was asked for.
        public static bool KeyboardShown;
        public static EFloatingGamepadTextInputMode KeyboardMode;
        public static UnityEngine.RectTransform KeyboardField;
        private static uint nextLobbyAccount = 1;
        private static AppId_t? appId;

        /// <summary>
        /// A lobby's data (member 0) or a member's data changed, or its data was requested.
        /// Raised while callbacks run.
        /// </summary>
        public static event Action<ulong, ulong> LobbyDataUpdated;

        public static AppId_t AppId
        {
            get
            {
                if (appId == null)
                {
                    appId = new AppId_t(ReadAppId());
                }
                return appId.Value;
            }
        }

        private static uint ReadAppId()
        {
            string env = Environment.GetEnvironmentVariable("SteamAppId");
            if (uint.TryParse(env, out uint fromEnv) && fromEnv != 0)
            {
                return fromEnv;
            }
            foreach (string dir in new[] { Directory.GetCurrentDirectory(), RepoRoot() })
            {
                if (dir == null)
                {
                    continue;
                }
                string file = Path.Combine(dir, "steam_appid.txt");
                if (File.Exists(file) && uint.TryParse(File.ReadAllText(file).Trim(), out uint fromFile) && fromFile != 0)
                {
                    return fromFile;
                }
            }
            return DefaultAppId;
        }

        /// <summary>
        /// The folder holding Game.sln, walking up from the current folder and then from the
        /// program's folder; null when neither lies inside the repository.
        /// </summary>
        public static string RepoRoot()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                var dir = new DirectoryInfo(start);
                while (dir != null)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "Game.sln")))
                    {
                        return dir.FullName;
                    }
                    dir = dir.Parent;
                }
            }
            return null;
        }

        /// <summary>
        /// Steam Cloud's files for this user and app: GAME_STEAM_CLOUD_DIR, else the folder steamcloud in
        /// GAME_SAVE_DIR, else &lt;repo&gt;/saves/steamcloud.
        /// </summary>
        public static string CloudFolder
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("GAME_STEAM_CLOUD_DIR");
                if (!string.IsNullOrEmpty(env))
                {
                    return env;
                }
                string saves = Environment.GetEnvironmentVariable("GAME_SAVE_DIR");
                if (!string.IsNullOrEmpty(saves))
                {
                    return Path.Combine(saves, "steamcloud");
                }
                string root = RepoRoot() ?? Directory.GetCurrentDirectory();
                return Path.Combine(root, "saves", "steamcloud");
            }
        }

        #region Callbacks

        static LocalSteam()
        {
            UnityEngine.EngineLoop.AfterUpdate += RunCallbacks;
            UnityEngine.EngineLoop.Resetting += Reset;
        }

        public static void Queue(Action callback)
        {
            pending.Add(callback);
        }

        public static void RunCallbacks()
        {
            // Callbacks queued while these run are delivered on the next call, as in Steam.
            if (pending.Count == 0)
            {
                return;
            }
            Action[] batch = pending.ToArray();
            pending.Clear();
            foreach (Action callback in batch)
            {
                callback();
            }
        }

        /// <summary>
        /// EngineLoop.Reset starts a fresh run: no lobbies, no results on the way; achievements are
        /// read again from disk when next asked. Cloud files stay on disk.
        /// </summary>
        private static void Reset()
        {
            pending.Clear();
            lobbies.Clear();
            achieved.Clear();
            achievedLoaded = false;
            KeyboardShown = false;
            KeyboardField = null;
            nextLobbyAccount = 1;
        }

        private static void RaiseDataUpdate(ulong lobbyId, ulong memberId)
        {
            Queue(() =>
            {
                if (lobbies.ContainsKey(lobbyId))
                {
                    LobbyDataUpdated?.Invoke(lobbyId, memberId);
                }
            });
        }

        #endregion

        #region Lobbies

        public static CSteamID LobbyIdFromAccount(uint account)
        {
            return new CSteamID(account, LobbyInstanceFlags, LobbyAccountType, 1);
        }

        public static bool IsLobbyId(ulong id)
        {
            var steamId = new CSteamID(id);
            return steamId.IsValid() && steamId.AccountType == LobbyAccountType;
        }

        public static LobbyRecord Find(ulong id)
        {
            lobbies.TryGetValue(id, out LobbyRecord record);
            return record;
        }

        public static void CreateLobby(ELobbyType type, int maxMembers, Action<EResult, ulong> done)
        {
            Queue(() =>
            {
                if (maxMembers < 1 || maxMembers > 250)
                {
                    done(EResult.k_EResultInvalidParam, 0);
                    return;
                }
                var record = new LobbyRecord
                {
                    Id = LobbyIdFromAccount(nextLobbyAccount++).m_SteamID,
                    Owner = Me.m_SteamID,
                    MaxMembers = maxMembers,
                    Type = type,
                };
                record.Members.Add(Me.m_SteamID);
                lobbies[record.Id] = record;
                done(EResult.k_EResultOK, record.Id);
            });
        }

        public static void JoinLobby(ulong id, Action<EChatRoomEnterResponse> done)
        {
            Queue(() =>
            {
                LobbyRecord record = Find(id);
                if (record == null)
                {
                    done(EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist);
                    return;
                }
                if (!record.Members.Contains(Me.m_SteamID))
                {
                    if (record.Members.Count >= record.MaxMembers)
                    {
                        done(EChatRoomEnterResponse.k_EChatRoomEnterResponseFull);
                        return;
                    }
                    record.Members.Add(Me.m_SteamID);
                }
                done(EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess);
            });
        }

        /// <summary>
        /// The lobby goes away with its last member; an owner who leaves hands it to the next one.
        /// </summary>
        public static void LeaveLobby(ulong id)
        {
            LobbyRecord record = Find(id);
            if (record == null || !record.Members.Remove(Me.m_SteamID))
            {
                return;
            }
            record.MemberData.Remove(Me.m_SteamID);
            if (record.Members.Count == 0)
            {
                lobbies.Remove(id);
            }
            else if (record.Owner == Me.m_SteamID)
            {
                record.Owner = record.Members[0];
            }
        }

        public static bool IsMember(LobbyRecord record)
        {
            return record != null && record.Members.Contains(Me.m_SteamID);
        }

        public static bool IsOwner(LobbyRecord record)
        {
            return record != null && record.Owner == Me.m_SteamID;
        }

        public static string GetLobbyData(ulong id, string key)
        {
            LobbyRecord record = Find(id);
            if (record == null || key == null || !record.Data.TryGetValue(key, out string value))
            {
                return "";
            }
            return value;
        }

        /// <summary>
        /// Only the owner writes lobby data; members see the change as a data update.
        /// </summary>
        public static bool SetLobbyData(ulong id, string key, string value)
        {
            LobbyRecord record = Find(id);
            if (!IsOwner(record) || string.IsNullOrEmpty(key))
            {
                return false;
            }
            value = value ?? "";
            if (record.Data.TryGetValue(key, out string old) && old == value)
            {
                return true;
            }
            record.Data[key] = value;
            RaiseDataUpdate(id, id);
            return true;
        }

        public static string GetMemberData(ulong id, ulong member, string key)
        {
            LobbyRecord record = Find(id);
            if (record == null || !record.MemberData.TryGetValue(member, out var data) || !data.TryGetValue(key, out string value))
            {
                return "";
            }
            return value;
        }

        public static void SetMemberData(ulong id, string key, string value)
        {
            LobbyRecord record = Find(id);
            if (!IsMember(record))
            {
                return;
            }
            if (!record.MemberData.TryGetValue(Me.m_SteamID, out var data))
            {
                data = new Dictionary<string, string>();
                record.MemberData[Me.m_SteamID] = data;
            }
            data[key] = value ?? "";
            RaiseDataUpdate(id, Me.m_SteamID);
        }

        public static bool SetMemberLimit(ulong id, int max)
        {
            LobbyRecord record = Find(id);
            if (!IsOwner(record) || max < 1)
            {
                return false;
            }
            record.MaxMembers = max;
            RaiseDataUpdate(id, id);
            return true;
        }

        public static bool SetLobbyType(ulong id, ELobbyType type)
        {
            LobbyRecord record = Find(id);
            if (!IsOwner(record))
            {
                return false;
            }
            record.Type = type;
            RaiseDataUpdate(id, id);
            return true;
        }

        public static void SetGameServer(ulong id, uint ip, ushort port, ulong server)
        {
            LobbyRecord record = Find(id);
            if (!IsOwner(record))
            {
                return;
            }
            record.HasServer = true;
            record.ServerIp = ip;
            record.ServerPort = port;
            record.ServerId = server;
            RaiseDataUpdate(id, id);
        }

        /// <summary>
        /// Steam answers a data request with a data update once the data arrives; for a lobby that
        /// does not exist (or no longer does), with a data update that failed (its data stays empty).
        /// </summary>
        public static bool RequestLobbyData(ulong id)
        {
            if (!IsLobbyId(id))
            {
                return false;
            }
            Queue(() => LobbyDataUpdated?.Invoke(id, id));
            return true;
        }

        /// <summary>
        /// Lists public lobbies of this app that pass the filter, at most maxResults of them.
        /// </summary>
        public static void RequestLobbyList(Func<LobbyRecord, bool> filter, int maxResults, Action<ulong[]> done)
        {
            Queue(() =>
            {
                var found = new List<ulong>();
                foreach (LobbyRecord record in lobbies.Values)
                {
                    if (found.Count >= maxResults)
                    {
                        break;
                    }
                    if (record.Type == ELobbyType.k_ELobbyTypePublic && filter(record))
                    {
                        found.Add(record.Id);
                    }
                }
                done(found.ToArray());
            });
        }

        #endregion

        #region Achievements

        /// <summary>
        /// The user's unlocked achievements, one API name a line, beside the user's cloud folder and named
        /// after it (Steam keeps them with the account, so they outlast the game's own saves).
        /// </summary>
        public static string AchievementsFile => Path.GetFullPath(CloudFolder).TrimEnd(Path.DirectorySeparatorChar) + ".achievements.txt";

        private static void LoadAchievements()
        {
            if (achievedLoaded)
            {
                return;
            }
            achievedLoaded = true;
            string file = AchievementsFile;
            if (File.Exists(file))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line.Trim().Length > 0)
                    {
                        achieved.Add(line.Trim());
                    }
                }
            }
        }

        private static void SaveAchievements()
        {
            string file = AchievementsFile;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var names = new List<string>(achieved);
            names.Sort(StringComparer.Ordinal);
            File.WriteAllLines(file, names);
        }

        public static bool IsAchieved(string name)
        {
            LoadAchievements();
            return name != null && achieved.Contains(name);
        }

        /// <summary>
        /// Unlocks and keeps it; Steam shows a new unlock to the player, here it is logged.
        /// </summary>
        public static bool SetAchievement(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            LoadAchievements();
            if (achieved.Add(name))
            {
                SaveAchievements();
                UnityEngine.Debug.Log("Steam: achievement unlocked: " + name);
            }
            return true;
        }

        public static void ResetAllStats(bool achievementsToo)
        {
            if (achievementsToo)
            {
                LoadAchievements();
                achieved.Clear();
                SaveAchievements();
            }
        }

        #endregion
    }
}
