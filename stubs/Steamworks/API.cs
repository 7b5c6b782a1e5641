// Stand-in for Steam (Heathen's Steamworks integration, the API namespace): the app's sign-in state,
// lobby data events, the overlay, the Steam Deck keyboard (shown on a Deck or in Big Picture, closed
// with DismissVirtualKeyboard), Steam Cloud files (a local folder) and the reset of stats and
// achievements, over the local Steam stand-in.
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
    /// The overlay draws nothing here: a request is logged, as shown where Steam has its overlay (on
    /// a Deck or in Big Picture), else as not available.
    /// </summary>
    public static class Overlay
    {
        public static class Client
        {
            public static void Activate(OverlayDialog dialog)
            {
                Debug.Log(SteamUtils.IsOverlayEnabled() ? $"Steam overlay: {dialog} shown" : $"Steam overlay is not available: {dialog} not shown");
            }

            public static void ActivateWebPage(string url)
            {
                Debug.Log(SteamUtils.IsOverlayEnabled() ? $"Steam overlay: {url} shown" : $"Steam overlay is not available: {url} not shown");
            }
        }
    }

    public static class Utilities
    {
        public static class Client
        {
            /// <summary>
            /// Raised when Steam's floating keyboard is dismissed (FloatingGamepadTextInputDismissed).
            /// </summary>
            public static UnityEvent EventKeyboardClosed = new UnityEvent();

            public static bool IsSteamRunningOnSteamDeck => SteamUtils.IsSteamRunningOnSteamDeck();

            public static bool IsSteamInBigPictureMode => SteamUtils.IsSteamInBigPictureMode();

            /// <summary>
            /// Whether the floating keyboard is up, and the last request made for it (stand-in only: what
            /// the player would see).
            /// </summary>
            public static bool IsVirtualKeyboardShown => LocalSteam.KeyboardShown;
            public static EFloatingGamepadTextInputMode VirtualKeyboardMode => LocalSteam.KeyboardMode;
            public static RectTransform VirtualKeyboardTextField => LocalSteam.KeyboardField;

            /// <summary>
            /// Steam draws the floating keyboard through its overlay: on a Deck or in Big Picture the
            /// request is recorded and the keyboard is up; without the overlay it is not shown, as Steam
            /// answers then.
            /// </summary>
            public static bool ShowVirtualKeyboard(EFloatingGamepadTextInputMode mode, RectTransform textField, Canvas canvas)
            {
                if (!SteamUtils.IsOverlayEnabled())
                {
                    return false;
                }
                LocalSteam.KeyboardShown = true;
                LocalSteam.KeyboardMode = mode;
                LocalSteam.KeyboardField = textField;
                Debug.Log($"Steam: floating keyboard shown ({mode}) for {(textField ? textField.name : "a field")}");
                return true;
            }

            /// <summary>
            /// Stand-in only: the player closes the floating keyboard. As Steam does, the dismissal
            /// reaches the game with the next callbacks (SteamAPI.RunCallbacks).
            /// </summary>
            public static void DismissVirtualKeyboard()
            {
                if (!IsVirtualKeyboardShown)
                {
                    return;
                }
                LocalSteam.KeyboardShown = false;
                LocalSteam.KeyboardField = null;
                Debug.Log("Steam: floating keyboard dismissed");
                LocalSteam.Queue(() => EventKeyboardClosed.Invoke());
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
    /// An achievement by its API name, kept by the local Steam stand-in.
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
