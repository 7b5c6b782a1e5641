// Stand-in for Steam (Heathen's Steamworks integration, the API namespace): the app's sign-in state,
// lobby data events, the overlay, the Steam Deck keyboard, Steam Cloud files (a local folder) and
// the reset of stats and achievements, over the local Steam stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Steamworks;
using UnityEngine;
using UnityEngine.Events;

namespace HeathenEngineering.SteamworksIntegration.API
{
    /// <summary>
    /// The local user is always signed in, so Steam initializes and never reports an error.
    /// </summary>
    public static class App
    {
        public static UnityEvent<string> evtSteamInitializationError = new UnityEvent<string>();

        public static bool Initialized => true;
        public static bool HasInitializationError => !string.IsNullOrEmpty(InitializationErrorMessage);
        public static string InitializationErrorMessage => "";
        public static AppData Id => AppData.Get(LocalSteam.AppId);
    }

    public static class Matchmaking
    {
        public static class Client
        {
            public static UnityEvent<LobbyDataUpdateEventData> EventLobbyDataUpdate = new UnityEvent<LobbyDataUpdateEventData>();

            static Client()
            {
                LocalSteam.LobbyDataUpdated += (lobbyId, memberId) =>
                    EventLobbyDataUpdate.Invoke(new LobbyDataUpdateEventData { lobby = LobbyData.Get(lobbyId) });
            }
        }
    }

    /// <summary>
    /// The overlay is never injected into this process: a request is logged and shows nothing.
    /// </summary>
    public static class Overlay
    {
        public static class Client
        {
            public static void Activate(OverlayDialog dialog)
            {
                Debug.Log($"Steam overlay is not available: {dialog} not shown");
            }

            public static void ActivateWebPage(string url)
            {
                Debug.Log($"Steam overlay is not available: {url} not shown");
            }
        }
    }

    public static class Utilities
    {
        public static class Client
        {
            /// <summary>
            /// Raised when Steam's floating keyboard is dismissed.
            /// </summary>
            public static UnityEvent EventKeyboardClosed = new UnityEvent();

            public static bool IsSteamRunningOnSteamDeck => SteamUtils.IsSteamRunningOnSteamDeck();

            /// <summary>
            /// Steam sets SteamTenfoot=1 for games it starts from Big Picture.
            /// </summary>
            public static bool IsSteamInBigPictureMode => Environment.GetEnvironmentVariable("SteamTenfoot") == "1";

            /// <summary>
            /// Steam draws the floating keyboard through its overlay, which is never there: the
            /// keyboard is not shown, as Steam answers then.
            /// </summary>
            public static bool ShowVirtualKeyboard(EFloatingGamepadTextInputMode mode, RectTransform textField, Canvas canvas)
            {
                return SteamUtils.IsOverlayEnabled() && (IsSteamRunningOnSteamDeck || IsSteamInBigPictureMode);
            }
        }
    }

    /// <summary>
    /// Steam Cloud: each file is a file of the same name in the cloud folder
    /// (LocalSteam.CloudFolder).
    /// </summary>
    public static class RemoteStorage
    {
        public static class Client
        {
            public static bool IsEnabled => true;

            public static bool FileWrite(string file, string data, Encoding encoding)
            {
                return FileWrite(file, (encoding ?? Encoding.UTF8).GetBytes(data ?? ""));
            }

            private static bool FileWrite(string file, byte[] data)
            {
                string path = PathOf(file);
                if (path == null || data == null)
                {
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
                return true;
            }

            internal static byte[] FileRead(string file)
            {
                string path = PathOf(file);
                return path != null && File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            }

            public static bool FileDelete(string file)
            {
                string path = PathOf(file);
                if (path == null || !File.Exists(path))
                {
                    return false;
                }
                File.Delete(path);
                return true;
            }

            public static RemoteStorageFile[] GetFiles()
            {
                string folder = LocalSteam.CloudFolder;
                if (!Directory.Exists(folder))
                {
                    return new RemoteStorageFile[0];
                }
                var files = new List<RemoteStorageFile>();
                foreach (string path in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    files.Add(new RemoteStorageFile
                    {
                        name = Path.GetRelativePath(folder, path).Replace('\\', '/'),
                    });
                }
                files.Sort((a, b) => string.CompareOrdinal(a.name, b.name));
                return files.ToArray();
            }

            /// <summary>
            /// Steam Cloud names are relative and at most 260 characters.
            /// </summary>
            private static string PathOf(string file)
            {
                if (string.IsNullOrEmpty(file) || file.Length > 260 || Path.IsPathRooted(file) || file.Contains(".."))
                {
                    return null;
                }
                return Path.Combine(LocalSteam.CloudFolder, file);
            }
        }
    }

    public static class StatsAndAchievements
    {
        public static class Client
        {
            public static bool ResetAllStats(bool achievementsToo)
            {
                LocalSteam.ResetAllStats(achievementsToo);
                return true;
            }
        }
    }
}

namespace HeathenEngineering.SteamworksIntegration
{
    public enum OverlayDialog
    {
        friends,
        community,
        players,
        settings,
        officialgamegroup,
        stats,
        achievements,
    }

    [Serializable]
    public struct RemoteStorageFile
    {
        public string name;

        public byte[] Data => API.RemoteStorage.Client.FileRead(name);
    }

    [Serializable]
    public struct AppData : IEquatable<AppData>
    {
        [SerializeField]
        private uint id;

        public static AppData Get(AppId_t appId)
        {
            return new AppData { id = appId.m_AppId };
        }

        public override string ToString()
        {
            return id.ToString();
        }

        public bool Equals(AppData other)
        {
            return id == other.id;
        }

        public override bool Equals(object obj)
        {
            return obj is AppData other && Equals(other);
        }

        public override int GetHashCode()
        {
            return id.GetHashCode();
        }

        public static bool operator ==(AppData l, AppData r)
        {
            return l.id == r.id;
        }

        public static bool operator !=(AppData l, AppData r)
        {
            return l.id != r.id;
        }

        public static explicit operator AppData(uint id)
        {
            return new AppData { id = id };
        }
    }

    /// <summary>
    /// An achievement by its API name, recorded in the local Steam stand-in's memory.
    /// </summary>
    [Serializable]
    public struct AchievementData
    {
        [SerializeField]
        private string id;

        public bool IsAchieved => LocalSteam.IsAchieved(id);

        public void Unlock()
        {
            LocalSteam.SetAchievement(id);
        }

        public static AchievementData Get(string apiName)
        {
            return new AchievementData { id = apiName };
        }

        public static implicit operator AchievementData(string apiName)
        {
            return Get(apiName);
        }
    }
}

namespace HeathenEngineering
{
    public static class CommandLine
    {
        /// <summary>
        /// The lobby Steam passes with "+connect_lobby &lt;id&gt;" when the game is started from an
        /// invite; 0 when there is none.
        /// </summary>
        public static ulong GetSteamLobbyInvite()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out ulong id))
                {
                    return id;
                }
            }
            return 0;
        }
    }
}
