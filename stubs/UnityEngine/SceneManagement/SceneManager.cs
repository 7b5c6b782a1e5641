// Stand-in for the Unity engine (UnityEngine.SceneManagement): scenes by name, no scene files. Loading a scene
// destroys the objects of the scenes it replaces (not DontDestroyOnLoad ones), raises EngineLoop-side
// SceneManager.buildScene so the start can make the scene's objects, then calls sceneLoaded.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;

        public LoadSceneParameters(LoadSceneMode mode)
        {
            loadSceneMode = mode;
        }
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle => m_Handle;
        public string name => SceneManager.NameOf(m_Handle);
        /// <summary>
        /// Unity gives the scene's real asset path; this stub builds the path from the scene name
        /// under a fixed folder.
        /// </summary>
        public string path => m_Handle == 0 ? "" : "Assets/Scenes/" + name + ".unity";
        public int buildIndex => SceneManager.BuildIndexOf(name);
        public bool isLoaded => SceneManager.IsLoaded(m_Handle);
        public bool IsValid() => m_Handle != 0 && SceneManager.NameOf(m_Handle) != null;
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            List<GameObject> list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (GameObject go in Lifecycle.Roots())
            {
                if (!go.m_Destroyed && go.m_Scene == m_Handle) rootGameObjects.Add(go);
            }
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public bool Equals(Scene other) => other.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        public const string DefaultSceneName = "Title";
        internal const int DontDestroyOnLoadHandle = -1;

        static readonly Dictionary<int, string> s_Loaded = new Dictionary<int, string>();
        static readonly List<(string name, LoadSceneMode mode, AsyncOperation op)> s_Pending = new List<(string, LoadSceneMode, AsyncOperation)>();
        static int s_NextHandle = 1;
        static int s_Active;

        // The scene names in build order (LoadScene(int) and buildIndex); the start may set them.
        public static List<string> buildScenes { get; } = new List<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        // Raised while a scene loads, after the replaced scenes' objects are gone and before sceneLoaded:
        // the start makes the objects the scene would hold here (there are no scene files).
        public static event Action<Scene> buildScene;

        static SceneManager()
        {
            ResetState();
        }

        internal static void ResetState()
        {
            s_Loaded.Clear();
            s_Pending.Clear();
            s_Loaded[DontDestroyOnLoadHandle] = "DontDestroyOnLoad";
            s_Active = s_NextHandle++;
            s_Loaded[s_Active] = DefaultSceneName;
        }

        internal static int ActiveHandle => s_Active;

        internal static string NameOf(int handle) => s_Loaded.TryGetValue(handle, out string n) ? n : null;
        internal static bool IsLoaded(int handle) => handle != DontDestroyOnLoadHandle && s_Loaded.ContainsKey(handle);
        internal static int BuildIndexOf(string name) => name == null ? -1 : buildScenes.IndexOf(name);

        public static int sceneCount => s_Loaded.Count - 1;
        public static int loadedSceneCount => sceneCount;
        public static int sceneCountInBuildSettings => buildScenes.Count;

        public static Scene GetActiveScene() => new Scene(s_Active);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            Scene old = GetActiveScene();
            s_Active = scene.handle;
            activeSceneChanged?.Invoke(old, scene);
            return true;
        }

        public static Scene GetSceneByName(string name)
        {
            foreach (var kv in s_Loaded)
            {
                if (kv.Key != DontDestroyOnLoadHandle && kv.Value == name) return new Scene(kv.Key);
            }
            return new Scene(0);
        }

        public static Scene GetSceneAt(int index)
        {
            int i = 0;
            foreach (var kv in s_Loaded)
            {
                if (kv.Key == DontDestroyOnLoadHandle) continue;
                if (i++ == index) return new Scene(kv.Key);
            }
            throw new ArgumentException("Invalid scene index");
        }

        public static Scene GetSceneByBuildIndex(int buildIndex) => buildIndex >= 0 && buildIndex < buildScenes.Count ? GetSceneByName(buildScenes[buildIndex]) : new Scene(0);

        static string NameOfBuildIndex(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= buildScenes.Count) throw new ArgumentException("Scene with build index " + sceneBuildIndex + " couldn't be loaded.");
            return buildScenes[sceneBuildIndex];
        }

        // As in Unity, the load happens at the end of the current frame (or of the next Tick when called between frames).
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => s_Pending.Add((sceneName, mode, null));
        /// <summary>
        /// Unity returns the scene that is being loaded; this stub always returns a scene with
        /// handle 0, which is not valid.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            LoadScene(sceneName, parameters.loadSceneMode);
            return new Scene(0);
        }
        public static void LoadScene(int sceneBuildIndex) => LoadScene(NameOfBuildIndex(sceneBuildIndex), LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadScene(NameOfBuildIndex(sceneBuildIndex), mode);

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            AsyncOperation op = new AsyncOperation();
            // In Unity, progress rises over frames and stops at 0.9 while activation is held; this
            // stub sets 0.9 at once.
            op.m_Progress = 0.9f;
            s_Pending.Add((sceneName, mode, op));
            return op;
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadSceneAsync(sceneName, parameters.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(NameOfBuildIndex(sceneBuildIndex), LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneAsync(NameOfBuildIndex(sceneBuildIndex), mode);

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex));

        /// <summary>
        /// In Unity the unload runs over later frames; this stub removes the scene's objects at
        /// once, and the operation is already complete when returned.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            AsyncOperation op = new AsyncOperation();
            if (scene.isLoaded) Unload(scene.handle);
            op.Complete();
            return op;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go.transform.parent != null) return;
            go.m_Scene = scene.handle;
        }

        static void Unload(int handle)
        {
            foreach (GameObject go in Lifecycle.Roots().ToArray())
            {
                if (!go.m_Destroyed && go.m_Scene == handle) Lifecycle.DestroyNow(go);
            }
            Scene scene = new Scene(handle);
            sceneUnloaded?.Invoke(scene);
            s_Loaded.Remove(handle);
        }

        internal static void ProcessPendingLoads()
        {
            while (s_Pending.Count > 0)
            {
                var (name, mode, op) = s_Pending[0];
                s_Pending.RemoveAt(0);
                if (op != null && !op.allowSceneActivation)
                {
                    s_Pending.Add((name, mode, op));
                    return;
                }
                Load(name, mode);
                op?.Complete();
            }
        }

        static void Load(string name, LoadSceneMode mode)
        {
            Scene old = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (int handle in new List<int>(s_Loaded.Keys))
                {
                    if (handle != DontDestroyOnLoadHandle) Unload(handle);
                }
            }
            int h = s_NextHandle++;
            s_Loaded[h] = name;
            Scene scene = new Scene(h);
            if (mode == LoadSceneMode.Single)
            {
                s_Active = h;
                Time.s_LevelLoadTime = Time.s_Time;
            }
            try
            {
                buildScene?.Invoke(scene);
                sceneLoaded?.Invoke(scene, mode);
                if (mode == LoadSceneMode.Single) activeSceneChanged?.Invoke(old, scene);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
