// Stand-in for Mirror: NetworkClient (the host's client: its connection, handlers, spawned objects, local player).
using System;
using System.Collections.Generic;
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    public enum ConnectState
    {
        None,
        Connecting,
        Connected,
        Disconnecting,
        Disconnected
    }

    /// <summary>The client; in host mode it shares the server's objects through a local connection.</summary>
    public static class NetworkClient
    {
        internal static readonly Dictionary<ushort, NetworkMessageDelegate> handlers = new Dictionary<ushort, NetworkMessageDelegate>();

        public static NetworkConnection connection { get; internal set; }

        public static bool ready;

        public static NetworkIdentity localPlayer { get; internal set; }

        internal static ConnectState connectState = ConnectState.None;

        /// <summary>
        /// In this stub serverIp is one of two fixed words, chosen by the connection's type. In
        /// Mirror it returns the connection's address.
        /// </summary>
        public static string serverIp => connection is NetworkConnectionToServer && !(connection is LocalConnectionToServer) ? "remote" : "localhost";

        public static bool active => connectState == ConnectState.Connecting || connectState == ConnectState.Connected;

        public static bool activeHost => connection is LocalConnectionToServer;

        public static bool isConnecting => connectState == ConnectState.Connecting;

        public static bool isConnected => connectState == ConnectState.Connected;

        public static bool isLoadingScene;

        public static bool exceptionsDisconnect = true;

        public static readonly Dictionary<uint, GameObject> prefabs = new Dictionary<uint, GameObject>();

        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        /// <summary>The scene's networked objects not spawned yet, by scene id (collected when a spawn batch starts).</summary>
        internal static readonly Dictionary<ulong, NetworkIdentity> spawnableObjects = new Dictionary<ulong, NetworkIdentity>();

        /// <summary>False while the server's first batch of spawns arrives: their start callbacks wait for its end.</summary>
        internal static bool isSpawnFinished = true;

        public static Action OnConnectedEvent;
        public static Action OnDisconnectedEvent;
        public static Action<TransportError, string> OnErrorEvent;
        public static Action<Exception> OnTransportExceptionEvent;

        /// <summary>Connects this client to the server in the same process (host mode).</summary>
        public static void ConnectHost()
        {
            GeneratedCodeLoader.EnsureLoaded();
            NetworkLoop.Hook();
            RegisterSystemHandlers(true);
            connectState = ConnectState.Connected;
            LocalConnectionToServer connectionToServer = new LocalConnectionToServer();
            LocalConnectionToClient connectionToClient = new LocalConnectionToClient();
            connectionToServer.connectionToClient = connectionToClient;
            connectionToClient.connectionToServer = connectionToServer;
            connection = connectionToServer;
            NetworkServer.SetLocalConnection(connectionToClient);
        }

        /// <summary>Connects to a remote server through the active transport.</summary>
        public static void Connect(string address)
        {
            GeneratedCodeLoader.EnsureLoaded();
            NetworkLoop.Hook();
            RegisterSystemHandlers(false);
            Transport transport = Transport.active;
            if (transport == null)
            {
                Debug.LogError("NetworkClient.Connect: no Transport is active.");
                return;
            }
            transport.OnClientConnected = OnTransportConnected;
            transport.OnClientDataReceived = OnTransportData;
            transport.OnClientDisconnected = OnTransportDisconnected;
            transport.OnClientError = OnTransportError;
            connectState = ConnectState.Connecting;
            connection = new NetworkConnectionToServer();
            transport.ClientConnect(address);
        }

        static void OnTransportConnected()
        {
            if (connection != null)
            {
                connectState = ConnectState.Connected;
                NetworkTime.ResetStatics();
                OnConnectedEvent?.Invoke();
            }
            else
            {
                Debug.LogError("Skipped Connect message handling because connection is null.");
            }
        }

        internal static void OnTransportDisconnected()
        {
            if (connectState == ConnectState.Disconnected)
            {
                return;
            }
            connectState = ConnectState.Disconnected;
            ready = false;
            OnDisconnectedEvent?.Invoke();
            connection = null;
        }

        static void OnTransportError(TransportError error, string reason)
        {
            Debug.LogWarning($"Client Transport Error: {error}: {reason}. This is fine.");
            OnErrorEvent?.Invoke(error, reason);
        }

        /// <summary>Unpacks each message in the bytes and runs its handler.</summary>
        internal static void OnTransportData(ArraySegment<byte> data, int channelId)
        {
            if (connection == null)
            {
                Debug.LogError("Skipped Data message handling because connection is null.");
                return;
            }
            // This stub reads the whole segment as one message, with no batch header. Mirror's
            // client unbatches the received data and runs every message in the batch.
            using (NetworkReaderPooled reader = NetworkReaderPool.Get(data))
            {
                if (!NetworkMessages.UnpackId(reader, out ushort msgType))
                {
                    Debug.LogError("Closed connection: Invalid message header.");
                    connection.Disconnect();
                    return;
                }
                if (handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                {
                    handler.Invoke(connection, reader, channelId);
                }
                else
                {
                    // Here an unknown id only logs, and the connection stays open. Mirror's client
                    // logs this warning and then disconnects, because the rest of the batch can no
                    // longer be read.
                    Debug.LogWarning($"Unknown message id: {msgType}. This can happen if no handler was registered for this message.");
                }
            }
        }

        public static void Disconnect()
        {
            if (connectState != ConnectState.Connecting && connectState != ConnectState.Connected)
            {
                return;
            }
            connectState = ConnectState.Disconnecting;
            ready = false;
            if (connection is LocalConnectionToServer local)
            {
                local.connectionToClient.DisconnectInternal();
                local.DisconnectInternal();
                NetworkServer.RemoveLocalConnection();
                connectState = ConnectState.Disconnected;
                OnDisconnectedEvent?.Invoke();
                connection = null;
            }
            else
            {
                connection?.Disconnect();
            }
        }

        // handlers ///////////////////////////////////////////////////////

        internal static void RegisterSystemHandlers(bool hostMode)
        {
            if (hostMode)
            {
                RegisterHandler<ObjectDestroyMessage>(OnHostClientObjectDestroy);
                RegisterHandler<ObjectHideMessage>(OnHostClientObjectHide);
                RegisterHandler<NetworkPongMessage>(_ => { }, false);
                RegisterHandler<SpawnMessage>(OnHostClientSpawn);
                RegisterHandler<ObjectSpawnStartedMessage>(_ => { });
                RegisterHandler<ObjectSpawnFinishedMessage>(_ => { });
                RegisterHandler<EntityStateMessage>(_ => { });
            }
            else
            {
                RegisterHandler<ObjectDestroyMessage>(OnObjectDestroy);
                RegisterHandler<ObjectHideMessage>(OnObjectHide);
                RegisterHandler<NetworkPongMessage>(_ => { }, false);
                RegisterHandler<SpawnMessage>(OnSpawn);
                RegisterHandler<ObjectSpawnStartedMessage>(OnObjectSpawnStarted);
                RegisterHandler<ObjectSpawnFinishedMessage>(OnObjectSpawnFinished);
                RegisterHandler<EntityStateMessage>(OnEntityStateMessage);
            }
            RegisterHandler<TimeSnapshotMessage>(_ => { });
            RegisterHandler<ChangeOwnerMessage>(OnChangeOwner);
            RegisterHandler<RpcMessage>(OnRPCMessage);
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            ushort msgType = NetworkMessageId<T>.Id;
            // In this stub a second registration for the same message type silently replaces the
            // first. Mirror logs a warning when it replaces a handler.
            handlers[msgType] = NetworkServer.MakeHandler<T, NetworkConnection>((conn, msg, _) => handler(msg), requireAuthentication, exceptionsDisconnect);
        }

        public static void RegisterHandler<T>(Action<T, int> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            ushort msgType = NetworkMessageId<T>.Id;
            handlers[msgType] = NetworkServer.MakeHandler<T, NetworkConnection>((conn, msg, channelId) => handler(msg, channelId), requireAuthentication, exceptionsDisconnect);
        }

        /// <summary>Sends a message to the server.</summary>
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection != null)
            {
                if (connectState == ConnectState.Connected)
                {
                    connection.Send(message, channelId);
                }
                else
                {
                    Debug.LogError("NetworkClient Send when not connected to a server");
                }
            }
            else
            {
                Debug.LogError("NetworkClient Send with no connection");
            }
        }

        // prefabs ////////////////////////////////////////////////////////

        /// <summary>Registers a prefab the server may spawn; its assetId comes from its name when unset.</summary>
        public static void RegisterPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                Debug.LogError("Could not register prefab because it was null");
                return;
            }
            if (!prefab.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogError($"Could not register '{prefab.name}' since it contains no NetworkIdentity component");
                return;
            }
            // Here a zero asset id is replaced by one derived from the prefab's name. Mirror logs
            // an error and refuses to register a prefab whose assetId is empty.
            if (identity.assetId == 0)
            {
                identity.assetId = (uint)prefab.name.GetStableHashCode();
            }
            prefabs[identity.assetId] = prefab;
        }

        // ready / players ////////////////////////////////////////////////

        /// <summary>Tells the server this client is ready for state updates.</summary>
        public static bool Ready()
        {
            if (ready)
            {
                Debug.LogError("NetworkClient is already ready. It shouldn't be called twice.");
                return false;
            }
            if (connection == null)
            {
                Debug.LogError("Ready() called with invalid connection object: conn=null");
                return false;
            }
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
            return true;
        }

        /// <summary>Asks the server to add this client's player.</summary>
        public static bool AddPlayer()
        {
            if (connection == null)
            {
                Debug.LogError("AddPlayer requires a valid NetworkClient.connection.");
                return false;
            }
            if (!ready)
            {
                Debug.LogError("AddPlayer requires a ready NetworkClient.");
                return false;
            }
            if (connection.identity != null)
            {
                Debug.LogError("NetworkClient.AddPlayer: a PlayerController was already added. Did you call AddPlayer twice?");
                return false;
            }
            connection.Send(new AddPlayerMessage());
            return true;
        }

        internal static void InternalAddPlayer(NetworkIdentity identity)
        {
            localPlayer = identity;
            if (ready && connection != null)
            {
                connection.identity = identity;
            }
            else
            {
                Debug.LogWarning("No ready connection found for setting player controller during InternalAddPlayer");
            }
        }

        // host client handlers ///////////////////////////////////////////

        static void OnHostClientSpawn(SpawnMessage message)
        {
            if (NetworkServer.spawned.TryGetValue(message.netId, out NetworkIdentity localObject) && localObject != null)
            {
                spawned[message.netId] = localObject;
                if (message.isLocalPlayer)
                {
                    InternalAddPlayer(localObject);
                }
                localObject.isOwned = message.isOwner;
                localObject.connectionToServer = connection;
                localObject.NotifyAuthority();
                localObject.OnStartClient();
                CheckForLocalPlayer(localObject);
            }
        }

        static void OnHostClientObjectDestroy(ObjectDestroyMessage message)
        {
            spawned.Remove(message.netId);
        }

        static void OnHostClientObjectHide(ObjectHideMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity localObject) && localObject != null)
            {
                localObject.isOwned = false;
                localObject.NotifyAuthority();
                spawned.Remove(message.netId);
            }
        }

        static void CheckForLocalPlayer(NetworkIdentity identity)
        {
            if (identity == localPlayer)
            {
                identity.connectionToServer = connection;
                identity.OnStartLocalPlayer();
            }
        }

        static void OnChangeOwner(ChangeOwnerMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity) && identity != null)
            {
                if (identity.isLocalPlayer && !message.isLocalPlayer)
                {
                    identity.OnStopLocalPlayer();
                }
                identity.isOwned = message.isOwner;
                identity.NotifyAuthority();
                if (!identity.isLocalPlayer && message.isLocalPlayer)
                {
                    localPlayer = identity;
                    identity.connectionToServer = connection;
                    identity.OnStartLocalPlayer();
                }
            }
            else
            {
                Debug.LogError($"OnChangeOwner: Could not find object with netId {message.netId}");
            }
        }

        /// <summary>Runs a received ClientRpc/TargetRpc: reader over the payload → registered invoker.</summary>
        static void OnRPCMessage(RpcMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity) && identity != null)
            {
                using (NetworkReaderPooled reader = NetworkReaderPool.Get(message.payload))
                {
                    identity.HandleRemoteCall(message.componentIndex, message.functionHash, RemoteCallType.ClientRpc, reader);
                }
            }
        }

        // remote client handlers /////////////////////////////////////////

        /// <summary>A spawned object of the server: an object of this client's scene (by scene id) or an instance of
        /// a registered prefab (by asset id), given the server's state; its start callbacks run once the first batch
        /// of spawns has arrived.</summary>
        static void OnSpawn(SpawnMessage message)
        {
            if (!spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
            {
                if (message.sceneId != 0)
                {
                    if (!spawnableObjects.Remove(message.sceneId, out identity) || identity == null)
                    {
                        Debug.LogError($"Spawn scene object not found for {message.sceneId:X}. Make sure that client and server use exactly the same project. This only happens if the hierarchy gets out of sync.");
                        return;
                    }
                }
                else if (prefabs.TryGetValue(message.assetId, out GameObject prefab))
                {
                    identity = UnityEngine.Object.Instantiate(prefab, message.position, message.rotation).GetComponent<NetworkIdentity>();
                }
                else
                {
                    Debug.LogError($"Failed to spawn server object, did you forget to add it to the NetworkManager? assetId={message.assetId} netId={message.netId}");
                    return;
                }
            }
            if (!identity.gameObject.activeSelf)
            {
                identity.gameObject.SetActive(true);
            }
            Transform transform = identity.transform;
            transform.localPosition = message.position;
            transform.localRotation = message.rotation;
            transform.localScale = message.scale;
            identity.netId = message.netId;
            identity.isClient = true;
            identity.isOwned = message.isOwner;
            if (message.isLocalPlayer)
            {
                InternalAddPlayer(identity);
            }
            spawned[message.netId] = identity;
            if (identity.isOwned)
            {
                connection?.owned.Add(identity);
            }
            if (message.payload.Count > 0)
            {
                using (NetworkReaderPooled payloadReader = NetworkReaderPool.Get(message.payload))
                {
                    // This stub reads a count byte and fills that many components in order,
                    // starting from the first. Mirror reads a component mask and deserializes only
                    // the components whose bits are set.
                    int count = payloadReader.ReadByte();
                    for (int i = 0; i < count && i < identity.NetworkBehaviours.Length; i++)
                    {
                        identity.NetworkBehaviours[i].Deserialize(payloadReader, true);
                    }
                }
            }
            if (isSpawnFinished)
            {
                InvokeIdentityCallbacks(identity);
            }
        }

        static void InvokeIdentityCallbacks(NetworkIdentity identity)
        {
            identity.NotifyAuthority();
            identity.OnStartClient();
            CheckForLocalPlayer(identity);
        }

        /// <summary>The server starts sending what this client sees: the scene's networked objects wait for their ids.</summary>
        static void OnObjectSpawnStarted(ObjectSpawnStartedMessage _)
        {
            spawnableObjects.Clear();
            foreach (NetworkIdentity identity in UnityEngine.Object.FindObjectsOfType<NetworkIdentity>(true))
            {
                if (identity.sceneId != 0 && identity.netId == 0 && !identity.gameObject.activeSelf)
                {
                    spawnableObjects[identity.sceneId] = identity;
                }
            }
            isSpawnFinished = false;
        }

        /// <summary>All of the first batch arrived: their start callbacks run, in the order of their ids.</summary>
        static void OnObjectSpawnFinished(ObjectSpawnFinishedMessage _)
        {
            List<NetworkIdentity> identities = new List<NetworkIdentity>(spawned.Values);
            identities.Sort((a, b) => a.netId.CompareTo(b.netId));
            foreach (NetworkIdentity identity in identities)
            {
                if (identity != null)
                {
                    InvokeIdentityCallbacks(identity);
                }
            }
            isSpawnFinished = true;
        }

        static void OnObjectDestroy(ObjectDestroyMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity) && identity != null)
            {
                if (identity.isLocalPlayer)
                {
                    identity.OnStopLocalPlayer();
                }
                identity.OnStopClient();
                // This stub destroys every object, scene objects included. Mirror does not destroy
                // a scene object (nonzero sceneId): it deactivates and resets it and returns it to
                // the spawnable objects.
                UnityEngine.Object.Destroy(identity.gameObject);
                spawned.Remove(message.netId);
            }
        }

        static void OnObjectHide(ObjectHideMessage message) => OnObjectDestroy(new ObjectDestroyMessage { netId = message.netId });

        static void OnEntityStateMessage(EntityStateMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity) && identity != null)
            {
                using (NetworkReaderPooled reader = NetworkReaderPool.Get(message.payload))
                {
                    ulong mask = reader.ReadVarULong();
                    NetworkBehaviour[] components = identity.NetworkBehaviours;
                    for (int i = 0; i < components.Length && i < 64; ++i)
                    {
                        if ((mask & (1UL << i)) != 0)
                        {
                            components[i].Deserialize(reader, false);
                        }
                    }
                }
            }
        }

        // update / shutdown //////////////////////////////////////////////

        internal static void NetworkEarlyUpdate()
        {
            if (connection is LocalConnectionToServer localConnection)
            {
                localConnection.Update();
            }
            else if (connection != null)
            {
                Transport.active?.ClientEarlyUpdate();
            }
        }

        /// <summary>A remote client sends the changed state of what it owns and syncs client to server.</summary>
        internal static void NetworkLateUpdate()
        {
            if (!isConnected || activeHost || !ready)
            {
                return;
            }
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(spawned.Values))
            {
                if (identity == null || !identity.isOwned)
                {
                    continue;
                }
                using (NetworkWriterPooled writer = NetworkWriterPool.Get())
                {
                    if (identity.SerializeDirty(writer, SyncDirection.ClientToServer))
                    {
                        Send(new EntityStateMessage
                        {
                            netId = identity.netId,
                            payload = writer.ToArraySegment()
                        });
                    }
                }
                identity.ClearAllComponentsDirtyBits();
            }
        }

        /// <summary>Stops every spawned object on the client and forgets the connection.</summary>
        public static void Shutdown()
        {
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(spawned.Values))
            {
                if (identity != null)
                {
                    identity.OnStopClient();
                    if (!NetworkServer.active)
                    {
                        UnityEngine.Object.Destroy(identity.gameObject);
                    }
                }
            }
            spawned.Clear();
            spawnableObjects.Clear();
            isSpawnFinished = true;
            handlers.Clear();
            connectState = ConnectState.None;
            connection = null;
            localPlayer = null;
            NetworkIdentity.previousLocalPlayer = null;
            ready = false;
            isLoadingScene = false;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            OnErrorEvent = null;
            OnTransportExceptionEvent = null;
        }
    }
}
