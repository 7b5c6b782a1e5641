// Stand-in for Mirror: NetworkManager (the singleton that starts and stops host, server and client, and the
// callbacks the game's manager overrides).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public enum NetworkManagerMode
    {
        Offline,
        ServerOnly,
        ClientOnly,
        Host
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }

        public bool dontDestroyOnLoad = true;

        /// <summary>
        /// Nothing in this stub reads this field; Mirror sets Application.runInBackground from it
        /// when the server or client is set up.
        /// </summary>
        public bool runInBackground = true;

        /// <summary>
        /// Nothing in this stub reads this field; Mirror applies it as the server's tick rate.
        /// </summary>
        public int sendRate = 60;

        /// <summary>Scene the server and clients go to when the network stops.</summary>
        public string offlineScene = "";

        /// <summary>Scene the server switches to when it starts.</summary>
        public string onlineScene = "";

        public Transport transport;

        public string networkAddress = "localhost";

        public int maxConnections = 100;

        public bool disconnectInactiveConnections;

        public float disconnectInactiveTimeout = 60f;

        public NetworkAuthenticator authenticator;

        public GameObject playerPrefab;

        public bool autoCreatePlayer = true;

        public List<GameObject> spawnPrefabs = new List<GameObject>();

        public bool exceptionsDisconnect = true;

        public static List<Transform> startPositions = new List<Transform>();

        public static int startPositionIndex;

        [NonSerialized]
        public bool isNetworkActive;

        [NonSerialized]
        public bool clientLoadedScene;

        public NetworkManagerMode mode { get; private set; }

        /// <summary>The scene the server is in (and tells clients to load).</summary>
        public static string networkSceneName { get; protected set; } = "";

        /// <summary>Connections that have a player.</summary>
        public int numPlayers
        {
            get
            {
                int count = 0;
                foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values)
                {
                    if (conn != null && conn.identity != null)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        [NonSerialized]
        bool finishStartHostPending;

        [NonSerialized]
        bool serverSceneLoading;

        /// <summary>
        /// Mirror's Awake also subscribes to SceneManager.sceneLoaded. This stub does not, so it
        /// notices a finished load only by polling in LateUpdate.
        /// </summary>
        public virtual void Awake()
        {
            if (!InitializeSingleton())
            {
                return;
            }
            networkSceneName = offlineScene;
        }

        bool InitializeSingleton()
        {
            if (singleton != null && singleton == this)
            {
                return true;
            }
            if (dontDestroyOnLoad)
            {
                if (singleton != null)
                {
                    Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                    Destroy(gameObject);
                    return false;
                }
                singleton = this;
                gameObject.transform.SetParent(null);
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                singleton = this;
            }
            // no socket transport runs here: the in-process one stands in when none is set
            if (transport == null && !TryGetComponent(out transport))
            {
                transport = gameObject.AddComponent<LocalTransport>();
            }
            Transport.active = transport;
            return true;
        }

        public virtual void LateUpdate()
        {
            UpdateScene();
        }

        // start / stop /////////////////////////////////////////////////////

        bool IsServerOnlineSceneChangeNeeded()
        {
            return !string.IsNullOrWhiteSpace(onlineScene) && !IsSceneActive(onlineScene) && onlineScene != offlineScene;
        }

        static bool IsSceneActive(string scene)
        {
            Scene activeScene = SceneManager.GetActiveScene();
            return activeScene.path == scene || activeScene.name == scene;
        }

        void SetupServer()
        {
            InitializeSingleton();
            NetworkServer.disconnectInactiveConnections = disconnectInactiveConnections;
            NetworkServer.disconnectInactiveTimeout = disconnectInactiveTimeout;
            NetworkServer.exceptionsDisconnect = exceptionsDisconnect;
            if (authenticator != null)
            {
                authenticator.OnStartServer();
                authenticator.OnServerAuthenticated.AddListener(OnServerAuthenticated);
            }
            NetworkServer.Listen(maxConnections);
            RegisterServerMessages();
            isNetworkActive = true;
        }

        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }
            mode = NetworkManagerMode.ServerOnly;
            SetupServer();
            OnStartServer();
            if (IsServerOnlineSceneChangeNeeded())
            {
                ServerChangeScene(onlineScene);
            }
            else
            {
                NetworkServer.SpawnObjects();
            }
        }

        void SetupClient()
        {
            InitializeSingleton();
            NetworkClient.exceptionsDisconnect = exceptionsDisconnect;
            if (authenticator != null)
            {
                authenticator.OnStartClient();
                authenticator.OnClientAuthenticated.AddListener(OnClientAuthenticated);
            }
            isNetworkActive = true;
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }
            mode = NetworkManagerMode.ClientOnly;
            SetupClient();
            RegisterClientMessages();
            if (string.IsNullOrWhiteSpace(networkAddress))
            {
                Debug.LogError("Must set the Network Address field in the manager");
                return;
            }
            NetworkClient.Connect(networkAddress);
            OnStartClient();
        }

        /// <summary>
        /// This stub keeps only uri.Host and then connects by address, so the URI's port and scheme
        /// are dropped. Mirror hands the whole URI to the transport.
        /// </summary>
        public void StartClient(Uri uri)
        {
            networkAddress = uri.Host;
            StartClient();
        }

        /// <summary>Starts the server and connects the host's own client to it.</summary>
        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or Client already started.");
                return;
            }
            mode = NetworkManagerMode.Host;
            SetupServer();
            if (IsServerOnlineSceneChangeNeeded())
            {
                finishStartHostPending = true;
                ServerChangeScene(onlineScene);
            }
            else
            {
                FinishStartHost();
            }
        }

        void FinishStartHost()
        {
            // the local connection exists before OnStartServer, so SyncVar hooks run for objects spawned there
            NetworkClient.ConnectHost();
            OnStartServer();
            OnStartHost();
            NetworkServer.SpawnObjects();
            SetupClient();
            networkAddress = "localhost";
            RegisterClientMessages();
            // the server sees the host connect now; the host client on the next frame
            NetworkServer.OnConnected(NetworkServer.localConnection);
            ((LocalConnectionToServer)NetworkClient.connection).QueueConnectedEvent();
            OnStartClient();
        }

        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticated.RemoveListener(OnServerAuthenticated);
                authenticator.OnStopServer();
            }
            OnStopServer();
            NetworkServer.Shutdown();
            mode = NetworkManagerMode.Offline;
            isNetworkActive = NetworkClient.active;
            if (!string.IsNullOrWhiteSpace(offlineScene))
            {
                // Mirror changes to the offline scene through ServerChangeScene, which also calls
                // OnServerChangeScene. This stub loads the scene directly and never sets
                // serverSceneLoading, so neither OnServerChangeScene nor FinishLoadScene runs.
                SceneManager.LoadScene(offlineScene);
            }
            startPositionIndex = 0;
            networkSceneName = "";
        }

        public void StopClient()
        {
            if (mode == NetworkManagerMode.Offline)
            {
                return;
            }
            if (mode == NetworkManagerMode.Host)
            {
                OnServerDisconnect(NetworkServer.localConnection);
            }
            NetworkClient.Disconnect();
        }

        public virtual void OnApplicationQuit()
        {
            if (NetworkClient.isConnected)
            {
                StopClient();
            }
            if (NetworkServer.active)
            {
                StopServer();
            }
            ResetStatics();
        }

        /// <summary>Stops whatever runs and forgets the singleton.</summary>
        public static void ResetStatics()
        {
            if (singleton)
            {
                singleton.StopHost();
            }
            NetworkServer.Shutdown();
            NetworkClient.Shutdown();
            startPositions.Clear();
            startPositionIndex = 0;
            networkSceneName = string.Empty;
            singleton = null;
            Transport.active = null;
        }

        public virtual void OnDestroy()
        {
            if (singleton == this)
            {
                singleton = null;
            }
        }

        // scenes ///////////////////////////////////////////////////////////

        /// <summary>Moves the server (and its clients) to another scene.</summary>
        public virtual void ServerChangeScene(string newSceneName)
        {
            if (string.IsNullOrWhiteSpace(newSceneName))
            {
                Debug.LogError("ServerChangeScene empty scene name");
                return;
            }
            if (NetworkServer.isLoadingScene && newSceneName == networkSceneName)
            {
                Debug.LogError($"Scene change is already in progress for {newSceneName}");
                return;
            }
            if (!NetworkServer.active && newSceneName != offlineScene)
            {
                Debug.LogError("ServerChangeScene can only be called on an active server.");
                return;
            }
            NetworkServer.SetAllClientsNotReady();
            networkSceneName = newSceneName;
            OnServerChangeScene(newSceneName);
            NetworkServer.isLoadingScene = true;
            serverSceneLoading = true;
            // Mirror loads with LoadSceneAsync and finishes when that operation reports done. This
            // stub uses the synchronous LoadScene, which Unity completes on the next frame.
            // UpdateScene then detects the finish by comparing the active scene's name or path
            // with networkSceneName.
            SceneManager.LoadScene(newSceneName);
            if (NetworkServer.active)
            {
                NetworkServer.SendToAll(new SceneMessage
                {
                    sceneName = newSceneName
                });
            }
            startPositionIndex = 0;
            startPositions.Clear();
        }

        void UpdateScene()
        {
            if (serverSceneLoading && IsSceneActive(networkSceneName))
            {
                serverSceneLoading = false;
                FinishLoadScene();
            }
            // a remote client's load of the server's scene
            else if (mode == NetworkManagerMode.ClientOnly && NetworkClient.isLoadingScene && IsSceneActive(networkSceneName))
            {
                FinishLoadScene();
            }
        }

        void FinishLoadScene()
        {
            NetworkServer.isLoadingScene = false;
            NetworkClient.isLoadingScene = false;
            if (mode == NetworkManagerMode.Host)
            {
                if (finishStartHostPending)
                {
                    finishStartHostPending = false;
                    FinishStartHost();
                    OnServerSceneChanged(networkSceneName);
                }
                else
                {
                    NetworkServer.SpawnObjects();
                    OnServerSceneChanged(networkSceneName);
                    if (NetworkClient.isConnected)
                    {
                        OnClientSceneChanged();
                    }
                }
            }
            else if (mode == NetworkManagerMode.ServerOnly)
            {
                NetworkServer.SpawnObjects();
                OnServerSceneChanged(networkSceneName);
            }
            else if (mode == NetworkManagerMode.ClientOnly && NetworkClient.isConnected)
            {
                OnClientSceneChanged();
            }
        }

        // start positions ////////////////////////////////////////////////

        public static void RegisterStartPosition(Transform start)
        {
            startPositions.Add(start);
        }

        public static void UnRegisterStartPosition(Transform start)
        {
            startPositions.Remove(start);
        }

        public Transform GetStartPosition()
        {
            startPositions.RemoveAll(t => t == null);
            if (startPositions.Count == 0)
            {
                return null;
            }
            // This stub always hands out positions in turn, while Mirror can also pick one at
            // random through its playerSpawnMethod field. With three positions the index runs 0,
            // 1, 2, 0. The modulo on the read also covers a list that shrank after null entries
            // were removed.
            Transform startPosition = startPositions[startPositionIndex % startPositions.Count];
            startPositionIndex = (startPositionIndex + 1) % startPositions.Count;
            return startPosition;
        }

        // server internals ///////////////////////////////////////////////

        void RegisterServerMessages()
        {
            NetworkServer.OnConnectedEvent = OnServerConnectInternal;
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.OnErrorEvent = OnServerError;
            NetworkServer.OnTransportExceptionEvent = OnServerTransportException;
            NetworkServer.RegisterHandler<AddPlayerMessage>(OnServerAddPlayerInternal);
            NetworkServer.ReplaceHandler<ReadyMessage>(OnServerReadyMessageInternal);
        }

        void OnServerConnectInternal(NetworkConnectionToClient conn)
        {
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticate(conn);
            }
            else
            {
                OnServerAuthenticated(conn);
            }
        }

        void OnServerAuthenticated(NetworkConnectionToClient conn)
        {
            conn.isAuthenticated = true;
            if (!string.IsNullOrWhiteSpace(networkSceneName) && networkSceneName != offlineScene)
            {
                conn.Send(new SceneMessage
                {
                    sceneName = networkSceneName
                });
            }
            OnServerConnect(conn);
        }

        void OnServerReadyMessageInternal(NetworkConnectionToClient conn, ReadyMessage msg)
        {
            OnServerReady(conn);
        }

        void OnServerAddPlayerInternal(NetworkConnectionToClient conn, AddPlayerMessage msg)
        {
            if (autoCreatePlayer && playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }
            if (autoCreatePlayer && !playerPrefab.TryGetComponent(out NetworkIdentity _))
            {
                Debug.LogError("The PlayerPrefab does not have a NetworkIdentity. Please add a NetworkIdentity to the player prefab.");
                return;
            }
            if (conn.identity != null)
            {
                Debug.LogError("There is already a player for this connection.");
                return;
            }
            OnServerAddPlayer(conn);
        }

        // client internals ///////////////////////////////////////////////

        void RegisterClientMessages()
        {
            NetworkClient.OnConnectedEvent = OnClientConnectInternal;
            NetworkClient.OnDisconnectedEvent = OnClientDisconnectInternal;
            NetworkClient.OnErrorEvent = OnClientError;
            NetworkClient.OnTransportExceptionEvent = OnClientTransportException;
            NetworkClient.RegisterHandler<NotReadyMessage>(OnClientNotReadyMessageInternal);
            NetworkClient.RegisterHandler<SceneMessage>(OnClientSceneInternal, false);
            if (playerPrefab != null)
            {
                NetworkClient.RegisterPrefab(playerPrefab);
            }
            foreach (GameObject prefab in spawnPrefabs)
            {
                if (prefab != null)
                {
                    NetworkClient.RegisterPrefab(prefab);
                }
            }
        }

        void OnClientConnectInternal()
        {
            if (authenticator != null)
            {
                authenticator.OnClientAuthenticate();
            }
            else
            {
                OnClientAuthenticated();
            }
        }

        void OnClientAuthenticated()
        {
            NetworkClient.connection.isAuthenticated = true;
            // a scene the server sent still loading (here it is active at once) is waited for as in Mirror
            clientLoadedScene = NetworkClient.isLoadingScene || !(string.IsNullOrWhiteSpace(onlineScene) || onlineScene == offlineScene || IsSceneActive(onlineScene));
            OnClientConnect();
        }

        void OnClientDisconnectInternal()
        {
            if (mode == NetworkManagerMode.ServerOnly || mode == NetworkManagerMode.Offline)
            {
                return;
            }
            OnClientDisconnect();
            if (authenticator != null)
            {
                authenticator.OnClientAuthenticated.RemoveListener(OnClientAuthenticated);
                authenticator.OnStopClient();
            }
            mode = mode == NetworkManagerMode.Host ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
            NetworkClient.Shutdown();
            OnStopClient();
            isNetworkActive = NetworkServer.active;
            if (mode == NetworkManagerMode.ServerOnly)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(offlineScene) && !IsSceneActive(offlineScene) && !NetworkServer.active)
            {
                SceneManager.LoadScene(offlineScene);
            }
            networkSceneName = "";
        }

        void OnClientNotReadyMessageInternal(NotReadyMessage msg)
        {
            NetworkClient.ready = false;
            OnClientNotReady();
        }

        void OnClientSceneInternal(SceneMessage msg)
        {
            // the host client shares the server's scene
            if (NetworkClient.isConnected && !NetworkServer.active)
            {
                networkSceneName = msg.sceneName;
                NetworkClient.isLoadingScene = true;
                OnClientChangeScene(msg.sceneName, msg.sceneOperation, msg.customHandling);
                // This stub passes sceneOperation and customHandling to the callback, then always
                // does a single synchronous load. Mirror loads or unloads additively for the
                // matching operations and skips loading when customHandling is set.
                SceneManager.LoadScene(msg.sceneName);
            }
        }

        // server callbacks ///////////////////////////////////////////////

        public virtual void OnServerConnect(NetworkConnectionToClient conn)
        {
        }

        /// <summary>Destroys the connection's player and owned objects.</summary>
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        public virtual void OnServerReady(NetworkConnectionToClient conn)
        {
            NetworkServer.SetClientReady(conn);
        }

        /// <summary>Instantiates the player prefab and makes it the connection's player.</summary>
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            Transform startPos = GetStartPosition();
            GameObject player = startPos != null
                ? Instantiate(playerPrefab, startPos.position, startPos.rotation)
                : Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason)
        {
        }

        public virtual void OnServerTransportException(NetworkConnectionToClient conn, Exception exception)
        {
        }

        public virtual void OnServerChangeScene(string newSceneName)
        {
        }

        public virtual void OnServerSceneChanged(string sceneName)
        {
        }

        // client callbacks ///////////////////////////////////////////////

        /// <summary>Readies the client and asks for its player, unless a scene load will do it.</summary>
        public virtual void OnClientConnect()
        {
            if (!clientLoadedScene)
            {
                if (!NetworkClient.ready)
                {
                    NetworkClient.Ready();
                }
                if (autoCreatePlayer)
                {
                    NetworkClient.AddPlayer();
                }
            }
        }

        public virtual void OnClientDisconnect()
        {
        }

        public virtual void OnClientError(TransportError error, string reason)
        {
        }

        public virtual void OnClientTransportException(Exception exception)
        {
        }

        public virtual void OnClientNotReady()
        {
        }

        public virtual void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling)
        {
        }

        /// <summary>Readies the client and asks for its player after a scene change.</summary>
        public virtual void OnClientSceneChanged()
        {
            if (NetworkClient.connection.isAuthenticated && !NetworkClient.ready)
            {
                NetworkClient.Ready();
            }
            if (NetworkClient.connection.isAuthenticated && autoCreatePlayer && NetworkClient.localPlayer == null)
            {
                NetworkClient.AddPlayer();
            }
        }

        // start / stop callbacks /////////////////////////////////////////

        public virtual void OnStartHost()
        {
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnStopHost()
        {
        }
    }
}
