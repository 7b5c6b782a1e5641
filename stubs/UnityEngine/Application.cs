// Stand-in for the Unity engine (UnityEngine): Application (paths on disk, version, platform, quit, log callbacks).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17,
        PS4 = 25,
        XboxOne = 27,
        Switch = 32,
        PS5 = 44
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean,
        Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian, Spanish,
        Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown, Hindi
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public static class Application
    {
        internal static bool s_QuitRequested;
        static string s_PersistentDataPath;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        public static bool isPlaying => true;
        public static bool isEditor => false;
        /// <summary>
        /// A fixed true in this stub, whereas Unity reports true only when the player was started
        /// in batch mode.
        /// </summary>
        public static bool isBatchMode => true;
        /// <summary>
        /// A fixed true here, whereas Unity follows whether the player window actually has focus.
        /// </summary>
        public static bool isFocused => true;
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        static string s_Version;

        /// <summary>The project's version: Unity keeps it in the player settings, here data/ProjectSettings.json ("bundleVersion").</summary>
        public static string version
        {
            get
            {
                if (s_Version == null)
                {
                    string file = System.IO.Path.Combine(dataPath, "ProjectSettings.json");
                    s_Version = File.Exists(file) ? (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["bundleVersion"] ?? "" : "";
                }
                return s_Version;
            }
        }
        /// <summary>
        /// Product name, company name and identifier are fixed strings in this stub, whereas Unity
        /// takes them from the project's player settings.
        /// </summary>
        public static string productName => "Game";
        public static string companyName => "Game";
        public static string identifier => "com.game.game";
        /// <summary>
        /// A fixed string here, whereas Unity reports the engine version it is running on.
        /// </summary>
        public static string unityVersion => "2022.3.0f1";
        /// <summary>
        /// Always English here, whereas Unity reports the operating system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        /// <summary>
        /// Always NotReachable in this stub, whereas Unity reports the device's actual network
        /// connection.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.NotReachable;

        // Whether Quit was called (the start ends its loop on it).
        public static bool quitRequested => s_QuitRequested;

        public static RuntimePlatform platform
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return RuntimePlatform.WindowsPlayer;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return RuntimePlatform.OSXPlayer;
                return RuntimePlatform.LinuxPlayer;
            }
        }

        // The game's data: the repository's data/ folder.
        public static string dataPath => DataFolder.Path;
        public static string streamingAssetsPath => System.IO.Path.Combine(DataFolder.Path, "StreamingAssets");

        // Saves: env GAME_SAVE_DIR, else <repo>/saves (git-ignored).
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string dir = Environment.GetEnvironmentVariable("GAME_SAVE_DIR");
                    if (string.IsNullOrEmpty(dir))
                    {
                        string repo = DataFolder.RepoRoot;
                        dir = System.IO.Path.Combine(repo ?? Directory.GetCurrentDirectory(), "saves");
                    }
                    s_PersistentDataPath = System.IO.Path.GetFullPath(dir);
                }
                Directory.CreateDirectory(s_PersistentDataPath);
                return s_PersistentDataPath;
            }
        }

        /// <summary>
        /// Unity keeps this cache in a temporary folder of its own, but here it is a Temp folder
        /// inside persistentDataPath, created on every read.
        /// </summary>
        public static string temporaryCachePath
        {
            get
            {
                string dir = System.IO.Path.Combine(persistentDataPath, "Temp");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // No browser here: the address is only written to the log.
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);

        // Unity ends the player; here the scripts get OnApplicationQuit, then every object is destroyed (OnDisable,
        // OnDestroy) as Unity does on the way out (at the end of the frame when called inside one), PlayerPrefs are
        // saved and quitRequested is set.
        public static void Quit() => Quit(0);

        /// <summary>
        /// The exitCode is ignored here, whereas Unity's player ends the process with it as the
        /// exit code.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (s_QuitRequested) return;
            s_QuitRequested = true;
            try
            {
                quitting?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            Lifecycle.ApplicationQuit();
            EngineLoop.DestroyOnQuit();
            PlayerPrefs.Save();
        }

        internal static void RaiseFocusChanged(bool focus) => focusChanged?.Invoke(focus);
    }

    // Finds data/ (Resources) and the repository root: env GAME_DATA_DIR, else the folder "data" beside Game.sln,
    // walking up from the current directory and from the program's directory.
    internal static class DataFolder
    {
        static string s_Path;
        static string s_Repo;
        static bool s_Searched;

        public static string Path
        {
            get
            {
                Search();
                return s_Path;
            }
        }

        public static string RepoRoot
        {
            get
            {
                Search();
                return s_Repo;
            }
        }

        static void Search()
        {
            if (s_Searched) return;
            s_Searched = true;
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                {
                    if (File.Exists(System.IO.Path.Combine(d.FullName, "Game.sln")))
                    {
                        s_Repo = d.FullName;
                        break;
                    }
                }
                if (s_Repo != null) break;
            }
            string env = Environment.GetEnvironmentVariable("GAME_DATA_DIR");
            if (!string.IsNullOrEmpty(env)) s_Path = System.IO.Path.GetFullPath(env);
            else if (s_Repo != null) s_Path = System.IO.Path.Combine(s_Repo, "data");
            else s_Path = System.IO.Path.Combine(Directory.GetCurrentDirectory(), "data");
        }
    }
}
