// Stand-in for Mirror: NetworkServer (connections, message handlers, spawning, commands, state updates).
using System;
using System.Collections.Generic;
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    public delegate void NetworkMessageDelegate(NetworkConnection conn, NetworkReader reader, int channelId);

    public enum DestroyMode
    {
        Destroy,
        Reset
    }

    /// <summary>The server: runs in the same process as the host client.</summary>
    public static class NetworkServer
    {
        static bool initialized;

        public static int maxConnections;

        public static bool active { get; internal set; }

        /// <summary>The host client's connection, when a host runs.</summary>
        public static LocalConnectionToClient localConnection { get; private set; }

        public static bool localClientActive => localConnection != null;

        /// <summary>Server and host client both running in this process.</summary>
        public static bool activeHost => localConnection != null;

        public static Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        internal static readonly Dictionary<ushort, NetworkMessageDelegate> handlers = new Dictionary<ushort, NetworkMessageDelegate>();

        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        public static bool dontListen;

        public static bool isLoadingScene;

        public static bool exceptionsDisconnect = true;

        public static bool disconnectInactiveConnections;

        public static float disconnectInactiveTimeout = 60f;

        public static Action<NetworkConnectionToClient> OnConnectedEvent;
        public static Action<NetworkConnectionToClient> OnDisconnectedEvent;
        public static Action<NetworkConnectionToClient, TransportError, string> OnErrorEvent;
        public static Action<NetworkConnectionToClient, Exception> OnTransportExceptionEvent;

        /// <summary>Starts the server (and the transport unless dontListen).</summary>
        public static void Listen(int maxConns)
        {
            Initialize();
            maxConnections = maxConns;
            if (!dontListen)
            {
                Transport.active?.ServerStart();
            }
            active = true;
            RegisterMessageHandlers();
        }

        static void Initialize()
        {
            if (initialized)
            {
                return;
            }
            connections.Clear();
            GeneratedCodeLoader.EnsureLoaded();
            NetworkTime.ResetStatics();
            AddTransportHandlers();
            NetworkLoop.Hook();
            initialized = true;
        }

        static void AddTransportHandlers()
        {
            Transport transport = Transport.active;
            if (transport == null)
            {
                return;
            }
            transport.OnServerConnected = OnTransportConnected;
            transport.OnServerDataReceived = OnTransportData;
            transport.OnServerDisconnected = OnTransportDisconnected;
            transport.OnServerError = OnTransportError;
        }

        static void RegisterMessageHandlers()
        {
            RegisterHandler<ReadyMessage>(OnClientReadyMessage);
            RegisterHandler<CommandMessage>(OnCommandMessage);
            RegisterHandler<NetworkPingMessage>(NetworkTime.OnServerPing, false);
            // In this stub, pong messages are read and then dropped, whereas Mirror hands them to
            // NetworkTime so the server can measure its round trip time to that client.
            RegisterHandler<NetworkPongMessage>((conn, msg) => { }, false);
            RegisterHandler<EntityStateMessage>(OnEntityStateMessage, true);
            // In this stub, time snapshot messages are read and then dropped, whereas Mirror feeds
            // each one into the sending connection's snapshot interpolation.
            RegisterHandler<TimeSnapshotMessage>((conn, msg) => { }, true);
        }

        /// <summary>Stops the server, destroys its spawned objects and drops every connection.</summary>
        public static void Shutdown()
        {
            if (initialized)
            {
                DisconnectAll();
                Transport.active?.ServerStop();
                initialized = false;
            }
            dontListen = false;
            isLoadingScene = false;
            active = false;
            handlers.Clear();
            CleanupSpawned();
            connections.Clear();
            localConnection = null;
            OnConnectedEvent = null;
            OnDisconnectedEvent = null;
            OnErrorEvent = null;
            OnTransportExceptionEvent = null;
        }

        static void CleanupSpawned()
        {
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(spawned.Values))
            {
                if (identity == null)
                {
                    continue;
                }
                if (identity.sceneId != 0)
                {
                    DestroyObject(identity, DestroyMode.Reset);
                    identity.gameObject.SetActive(false);
                }
                else
                {
                    DestroyObject(identity, DestroyMode.Destroy);
                }
            }
            spawned.Clear();
        }

        internal static void SetLocalConnection(LocalConnectionToClient conn)
        {
            if (localConnection != null)
            {
                Debug.LogError("Local Connection already exists");
                return;
            }
            localConnection = conn;
        }

        internal static void RemoveLocalConnection()
        {
            if (localConnection != null)
            {
                localConnection.Disconnect();
                localConnection = null;
            }
            RemoveConnection(0);
        }

        public static bool AddConnection(NetworkConnectionToClient conn)
        {
            if (!connections.ContainsKey(conn.connectionId))
            {
                connections[conn.connectionId] = conn;
                return true;
            }
            return false;
        }

        public static bool RemoveConnection(int connectionId)
        {
            return connections.Remove(connectionId);
        }

        // transport events ////////////////////////////////////////////////

        static void OnTransportConnected(int connectionId)
        {
            if (connectionId == 0)
            {
                Debug.LogError($"Server.HandleConnect: invalid connectionId: {connectionId} . Needs to be != 0, because 0 is reserved for local player.");
                Transport.active.ServerDisconnect(connectionId);
                return;
            }
            if (connections.ContainsKey(connectionId))
            {
                Transport.active.ServerDisconnect(connectionId);
                return;
            }
            if (connections.Count < maxConnections)
            {
                NetworkConnectionToClient conn = new NetworkConnectionToClient(connectionId, Transport.active.ServerGetClientAddress(connectionId));
                OnConnected(conn);
            }
            else
            {
                Transport.active.ServerDisconnect(connectionId);
            }
        }

        internal static void OnConnected(NetworkConnectionToClient conn)
        {
            AddConnection(conn);
            OnConnectedEvent?.Invoke(conn);
        }

        /// <summary>Unpacks each message in the bytes and runs its handler.</summary>
        internal static void OnTransportData(int connectionId, ArraySegment<byte> data, int channelId)
        {
            if (!connections.TryGetValue(connectionId, out NetworkConnectionToClient connection))
            {
                Debug.LogError($"HandleData Unknown connectionId:{connectionId}");
                return;
            }
            connection.lastMessageTime = Time.time;
            using (NetworkReaderPooled reader = NetworkReaderPool.Get(data))
            {
                if (!UnpackAndInvoke(connection, reader, channelId))
                {
                    if (exceptionsDisconnect)
                    {
                        Debug.LogError($"NetworkServer: received message from {connection} with invalid data. Disconnecting.");
                        connection.Disconnect();
                    }
                    else
                    {
                        Debug.LogWarning($"NetworkServer: received message from {connection} with invalid data. Kept alive (exceptionsDisconnect=false).");
                    }
                }
            }
        }

        static bool UnpackAndInvoke(NetworkConnectionToClient connection, NetworkReader reader, int channelId)
        {
            if (NetworkMessages.UnpackId(reader, out ushort msgType))
            {
                if (handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                {
                    handler.Invoke(connection, reader, channelId);
                    connection.lastMessageTime = Time.time;
                    return true;
                }
                Debug.LogWarning($"Unknown message id: {msgType} for connection: {connection}. This can happen if no handler was registered for this message.");
                return false;
            }
            Debug.LogError($"Closed connection: {connection}. Invalid message header.");
            return false;
        }

        internal static void OnTransportDisconnected(int connectionId)
        {
            if (connections.TryGetValue(connectionId, out NetworkConnectionToClient conn))
            {
                conn.isReady = false;
                RemoveConnection(connectionId);
                if (OnDisconnectedEvent != null)
                {
                    OnDisconnectedEvent.Invoke(conn);
                }
                else
                {
                    DestroyPlayerForConnection(conn);
                }
            }
        }

        static void OnTransportError(int connectionId, TransportError error, string reason)
        {
            Debug.LogWarning($"Server Transport Error for connId={connectionId}: {error}: {reason}. This is fine.");
            connections.TryGetValue(connectionId, out NetworkConnectionToClient conn);
            OnErrorEvent?.Invoke(conn, error, reason);
        }

        public static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            conn.DestroyOwnedObjects();
            conn.RemoveFromObservingsObservers();
            conn.identity = null;
        }

        public static void DisconnectAll()
        {
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(connections.Values))
            {
                conn.Disconnect();
                if (conn.connectionId != NetworkConnection.LocalConnectionId)
                {
                    OnTransportDisconnected(conn.connectionId);
                }
            }
            connections.Clear();
            localConnection = null;
        }

        // message handlers ///////////////////////////////////////////////

        static NetworkMessageDelegate WrapHandler<T, C>(Action<C, T, int> handler, bool requireAuthentication, bool exceptionsDisconnect)
            where T : struct, NetworkMessage
            where C : NetworkConnection
        {
            return (conn, reader, channelId) =>
            {
                T message = default;
                int startPos = reader.Position;
                try
                {
                    if (requireAuthentication && !conn.isAuthenticated)
                    {
                        Debug.LogWarning($"Disconnecting connection: {conn}. Received message {typeof(T)} that required authentication, but the user has not authenticated yet");
                        conn.Disconnect();
                        return;
                    }
                    message = reader.Read<T>();
                }
                catch (Exception exception)
                {
                    // as Mirror logs it: the line the disconnect reports look for, then the exception itself
                    if (exceptionsDisconnect)
                    {
                        Debug.Log($"Disconnecting connection: {conn} because reading a message of type {typeof(T)} caused an Exception. This can happen if the other side accidentally (or an attacker intentionally) sent invalid data. Reason: {exception.Message}");
                        Debug.LogException(exception);
                        conn.Disconnect();
                    }
                    else
                    {
                        Debug.Log($"Caught an Exception when reading a message from: {conn} of type {typeof(T)}. Reason: {exception.Message}");
                        Debug.LogException(exception);
                    }
                    return;
                }
                finally
                {
                    int endPos = reader.Position;
                    Profiling(typeof(T), endPos - startPos);
                }
                try
                {
                    handler((C)conn, message, channelId);
                }
                catch (Exception exception)
                {
                    if (exceptionsDisconnect)
                    {
                        Debug.Log($"Disconnecting connection: {conn} because handling a message of type {typeof(T)} caused an Exception. This can happen if the other side accidentally (or an attacker intentionally) sent invalid data. Reason: {exception.Message}");
                        Debug.LogException(exception);
                        conn.Disconnect();
                    }
                    else
                    {
                        Debug.Log($"Caught an Exception when handling a message from: {conn} of type {typeof(T)}. Reason: {exception.Message}");
                        Debug.LogException(exception);
                    }
                }
            };
        }

        /// <summary>
        /// In this stub the body is empty, so the byte counts that WrapHandler measures go nowhere;
        /// Mirror reports each received message and its size to NetworkDiagnostics at this point.
        /// </summary>
        static void Profiling(Type type, int bytes)
        {
        }

        internal static NetworkMessageDelegate MakeHandler<T, C>(Action<C, T, int> handler, bool requireAuthentication, bool disconnectOnException)
            where T : struct, NetworkMessage
            where C : NetworkConnection
        {
            return WrapHandler(handler, requireAuthentication, disconnectOnException);
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            ushort msgType = NetworkMessageId<T>.Id;
            if (handlers.ContainsKey(msgType))
            {
                Debug.LogWarning($"NetworkServer.RegisterHandler replacing handler for {typeof(T).FullName}, id={msgType}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            }
            handlers[msgType] = WrapHandler<T, NetworkConnectionToClient>((conn, msg, _) => handler(conn, msg), requireAuthentication, exceptionsDisconnect);
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T, int> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            ushort msgType = NetworkMessageId<T>.Id;
            if (handlers.ContainsKey(msgType))
            {
                Debug.LogWarning($"NetworkServer.RegisterHandler replacing handler for {typeof(T).FullName}, id={msgType}. If replacement is intentional, use ReplaceHandler instead to avoid this warning.");
            }
            handlers[msgType] = WrapHandler(handler, requireAuthentication, exceptionsDisconnect);
        }

        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true)
            where T : struct, NetworkMessage
        {
            ushort msgType = NetworkMessageId<T>.Id;
            handlers[msgType] = WrapHandler<T, NetworkConnectionToClient>((conn, msg, _) => handler(conn, msg), requireAuthentication, exceptionsDisconnect);
        }

        // sending //////////////////////////////////////////////////////////

        public static void SendToAll<T>(T message, int channelId = Channels.Reliable, bool sendToReadyOnly = false)
            where T : struct, NetworkMessage
        {
            if (!active)
            {
                Debug.LogWarning("Can not send using NetworkServer.SendToAll<T>(T msg) because NetworkServer is not active");
                return;
            }
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(connections.Values))
            {
                if (sendToReadyOnly && !conn.isReady)
                {
                    continue;
                }
                conn.Send(message, channelId);
            }
        }

        static void SendToObservers<T>(NetworkIdentity identity, T message, int channelId = Channels.Reliable)
            where T : struct, NetworkMessage
        {
            if (identity == null || identity.observers == null || identity.observers.Count == 0)
            {
                return;
            }
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(identity.observers.Values))
            {
                conn.Send(message, channelId);
            }
        }

        public static void SendToReadyObservers<T>(NetworkIdentity identity, T message, bool includeOwner = true, int channelId = Channels.Reliable)
            where T : struct, NetworkMessage
        {
            if (identity == null || identity.observers == null || identity.observers.Count == 0)
            {
                return;
            }
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(identity.observers.Values))
            {
                bool isOwner = conn == identity.connectionToClient;
                if ((!isOwner || includeOwner) && conn.isReady)
                {
                    conn.Send(message, channelId);
                }
            }
        }

        // ready / players //////////////////////////////////////////////////

        static void OnClientReadyMessage(NetworkConnectionToClient conn, ReadyMessage msg)
        {
            SetClientReady(conn);
        }

        /// <summary>Marks the connection ready and spawns every visible object for it.</summary>
        public static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            SpawnObserversForConnection(conn);
        }

        static void SpawnObserversForConnection(NetworkConnectionToClient conn)
        {
            if (!conn.isReady)
            {
                return;
            }
            conn.Send(new ObjectSpawnStartedMessage());
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(spawned.Values))
            {
                if (identity != null && identity.gameObject.activeSelf && identity.visibility != Visibility.ForceHidden)
                {
                    identity.AddObserver(conn);
                }
            }
            conn.Send(new ObjectSpawnFinishedMessage());
        }

        public static void SetClientNotReady(NetworkConnectionToClient conn)
        {
            conn.isReady = false;
            conn.RemoveFromObservingsObservers();
            conn.Send(new NotReadyMessage());
        }

        public static void SetAllClientsNotReady()
        {
            foreach (NetworkConnectionToClient conn in connections.Values)
            {
                SetClientNotReady(conn);
            }
        }

        /// <summary>Makes the object the connection's player and spawns it, owned by that connection.</summary>
        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            if (!player.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogWarning($"AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }
            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }
            conn.identity = identity;
            identity.SetClientOwner(conn);
            if (conn is LocalConnectionToClient)
            {
                identity.isOwned = true;
                NetworkClient.InternalAddPlayer(identity);
            }
            SetClientReady(conn);
            Respawn(identity);
            return true;
        }

        static void Respawn(NetworkIdentity identity)
        {
            if (identity.netId == 0)
            {
                Spawn(identity.gameObject, identity.connectionToClient);
            }
            else
            {
                SendSpawnMessage(identity, identity.connectionToClient);
            }
        }

        public static void RemovePlayerForConnection(NetworkConnection conn, bool destroyServerObject)
        {
            if (conn.identity == null)
            {
                return;
            }
            if (destroyServerObject)
            {
                Destroy(conn.identity.gameObject);
            }
            else
            {
                UnSpawn(conn.identity.gameObject);
            }
            conn.identity = null;
        }

        // commands and state /////////////////////////////////////////////

        static void OnCommandMessage(NetworkConnectionToClient conn, CommandMessage msg, int channelId)
        {
            if (!conn.isReady)
            {
                if (channelId == Channels.Reliable)
                {
                    if (spawned.TryGetValue(msg.netId, out NetworkIdentity netIdentity) && msg.componentIndex < netIdentity.NetworkBehaviours.Length)
                    {
                        if (RemoteProcedureCalls.GetFunctionMethodName(msg.functionHash, out string methodName))
                        {
                            Debug.LogWarning($"Command {methodName} received for {netIdentity.name} [netId={msg.netId}] component {netIdentity.NetworkBehaviours[msg.componentIndex].name} [index={msg.componentIndex}] when client not ready.\nThis may be ignored if client intentionally set NotReady.");
                            return;
                        }
                    }
                    Debug.LogWarning("Command received while client is not ready.\nThis may be ignored if client intentionally set NotReady.");
                }
                return;
            }
            if (!spawned.TryGetValue(msg.netId, out NetworkIdentity identity))
            {
                if (channelId == Channels.Reliable)
                {
                    Debug.LogWarning($"Spawned object not found when handling Command message netId={msg.netId}");
                }
                return;
            }
            bool requiresAuthority = RemoteProcedureCalls.CommandRequiresAuthority(msg.functionHash,
                msg.componentIndex < identity.NetworkBehaviours.Length ? identity.NetworkBehaviours[msg.componentIndex] : null);
            if (requiresAuthority && identity.connectionToClient != conn)
            {
                if (msg.componentIndex < identity.NetworkBehaviours.Length && RemoteProcedureCalls.GetFunctionMethodName(msg.functionHash, out string methodName))
                {
                    Debug.LogWarning($"Command {methodName} received for {identity.name} [netId={msg.netId}] component [index={msg.componentIndex}] without authority");
                    return;
                }
                Debug.LogWarning($"Command received for {identity.name} [netId={msg.netId}] without authority");
                return;
            }
            using (NetworkReaderPooled networkReader = NetworkReaderPool.Get(msg.payload))
            {
                identity.HandleRemoteCall(msg.componentIndex, msg.functionHash, RemoteCallType.Command, networkReader, conn);
            }
        }

        static void OnEntityStateMessage(NetworkConnectionToClient connection, EntityStateMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity) && identity != null)
            {
                if (identity.connectionToClient == connection)
                {
                    using (NetworkReaderPooled reader = NetworkReaderPool.Get(message.payload))
                    {
                        ApplyStateUpdate(identity, reader);
                    }
                }
                else
                {
                    Debug.LogWarning($"EntityStateMessage from {connection} for {identity} without authority.");
                }
            }
        }

        static void ApplyStateUpdate(NetworkIdentity identity, NetworkReader reader)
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

        // spawning ////////////////////////////////////////////////////////

        internal static void ShowForConnection(NetworkIdentity identity, NetworkConnection conn)
        {
            if (conn.isReady)
            {
                SendSpawnMessage(identity, conn);
            }
        }

        internal static void HideForConnection(NetworkIdentity identity, NetworkConnection conn)
        {
            ObjectHideMessage msg = new ObjectHideMessage
            {
                netId = identity.netId
            };
            conn.Send(msg);
        }

        internal static void SendSpawnMessage(NetworkIdentity identity, NetworkConnection conn)
        {
            if (identity.serverOnly)
            {
                return;
            }
            using (NetworkWriterPooled payload = NetworkWriterPool.Get())
            {
                bool isOwner = identity.connectionToClient == conn;
                // the host client shares the server's object, so only remote clients need its state
                if (!(conn is LocalConnectionToClient))
                {
                    identity.SerializeAll(payload);
                }
                Transform transform = identity.transform;
                SpawnMessage message = new SpawnMessage
                {
                    netId = identity.netId,
                    sceneId = identity.sceneId,
                    assetId = identity.assetId,
                    position = transform.localPosition,
                    rotation = transform.localRotation,
                    scale = transform.localScale,
                    payload = payload.ToArraySegment()
                };
                message.isLocalPlayer = conn.identity == identity;
                message.isOwner = isOwner;
                conn.Send(message);
            }
        }

        internal static void SendChangeOwnerMessage(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (identity.netId == 0 || identity.serverOnly)
            {
                return;
            }
            if (!conn.observing.Contains(identity))
            {
                return;
            }
            ChangeOwnerMessage message = new ChangeOwnerMessage
            {
                netId = identity.netId
            };
            message.isOwner = identity.connectionToClient == conn;
            message.isLocalPlayer = conn.identity == identity;
            conn.Send(message);
        }

        static bool ValidParent(NetworkIdentity identity)
        {
            return identity.transform.parent == null || identity.transform.parent.gameObject.activeInHierarchy;
        }

        /// <summary>Spawns every scene object (a NetworkIdentity with a sceneId) that isn't spawned yet.</summary>
        public static bool SpawnObjects()
        {
            if (!active)
            {
                return false;
            }
            foreach (NetworkIdentity identity in UnityEngine.Object.FindObjectsOfType<NetworkIdentity>(true))
            {
                if (identity.sceneId != 0 && identity.netId == 0 && ValidParent(identity))
                {
                    identity.gameObject.SetActive(true);
                    Spawn(identity.gameObject);
                }
            }
            return true;
        }

        /// <summary>Spawns the object on the server and for every ready client that can see it.</summary>
        public static void Spawn(GameObject obj, NetworkConnection ownerConnection = null)
        {
            SpawnObject(obj, ownerConnection);
        }

        /// <summary>Spawns the object owned by the connection of the given player object.</summary>
        public static void Spawn(GameObject obj, GameObject ownerPlayer)
        {
            if (!ownerPlayer.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogError("Player object has no NetworkIdentity");
                return;
            }
            if (identity.connectionToClient == null)
            {
                Debug.LogError("Player object is not a player.");
                return;
            }
            Spawn(obj, identity.connectionToClient);
        }

        static void SpawnObject(GameObject obj, NetworkConnection ownerConnection)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }
            if (obj == null)
            {
                Debug.LogError("SpawnObject: obj is null");
                return;
            }
            if (!obj.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}");
                return;
            }
            if (identity.netId != 0 && spawned.ContainsKey(identity.netId))
            {
                Debug.LogWarning($"{identity.name} [netId={identity.netId}] was already spawned.", identity.gameObject);
                return;
            }
            identity.connectionToClient = (NetworkConnectionToClient)ownerConnection;
            // host mode: the host's own objects are owned already on start
            if (ownerConnection is LocalConnectionToClient)
            {
                identity.isOwned = true;
            }
            if (!identity.gameObject.activeSelf)
            {
                identity.gameObject.SetActive(true);
            }
            identity.OnStartServer();
            if (identity == null)
            {
                return;
            }
            RebuildObservers(identity, true);
        }

        /// <summary>Every ready connection observes every object (no interest management).</summary>
        public static void RebuildObservers(NetworkIdentity identity, bool initialize)
        {
            // In this stub the initialize argument is ignored and no interest management is
            // consulted, so every call adds all ready connections. In Mirror, an interest
            // management component, when one is present, decides the observers.
            if (identity.observers == null)
            {
                return;
            }
            if (identity.visibility == Visibility.ForceHidden)
            {
                return;
            }
            foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(connections.Values))
            {
                if (conn.isReady)
                {
                    identity.AddObserver(conn);
                }
            }
        }

        /// <summary>Removes the object from the clients and resets it, without destroying it on the server.</summary>
        public static void UnSpawn(GameObject obj)
        {
            if (obj != null && obj.TryGetComponent(out NetworkIdentity identity))
            {
                DestroyObject(identity, DestroyMode.Reset);
            }
        }

        /// <summary>Removes the object from the clients and destroys it everywhere.</summary>
        public static void Destroy(GameObject obj)
        {
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy() called without an active server. Servers can only destroy while active, clients can only ask the server to destroy (for example, with a [Command]), after which the server may decide to destroy the object and broadcast the change to all clients.");
                return;
            }
            if (obj == null)
            {
                Debug.Log("NetworkServer.Destroy(): object is null");
                return;
            }
            if (obj.TryGetComponent(out NetworkIdentity identity))
            {
                if (identity.sceneId != 0)
                {
                    DestroyObject(identity, DestroyMode.Reset);
                    obj.SetActive(false);
                }
                else
                {
                    DestroyObject(identity, DestroyMode.Destroy);
                }
            }
            else
            {
                UnityEngine.Object.Destroy(obj);
            }
        }

        internal static void DestroyObjectOnDestroy(NetworkIdentity identity)
        {
            identity.destroyCalled = true;
            DestroyObject(identity, DestroyMode.Reset);
        }

        static void DestroyObject(NetworkIdentity identity, DestroyMode mode)
        {
            if (identity.netId != 0)
            {
                spawned.Remove(identity.netId);
            }
            identity.connectionToClient?.RemoveOwnedObject(identity);
            if (identity.netId != 0)
            {
                SendToObservers(identity, new ObjectDestroyMessage
                {
                    netId = identity.netId
                });
            }
            identity.ClearObservers();
            // host mode: the host client stops the object right away
            if (NetworkClient.active && activeHost)
            {
                if (identity.isLocalPlayer)
                {
                    identity.OnStopLocalPlayer();
                }
                identity.OnStopClient();
                identity.isOwned = false;
                identity.NotifyAuthority();
                NetworkClient.connection?.owned.Remove(identity);
                NetworkClient.spawned.Remove(identity.netId);
            }
            if (identity.isServer)
            {
                identity.OnStopServer();
            }
            switch (mode)
            {
                case DestroyMode.Destroy:
                    identity.destroyCalled = true;
                    UnityEngine.Object.Destroy(identity.gameObject);
                    break;
                case DestroyMode.Reset:
                    identity.ResetState();
                    break;
            }
        }

        // update //////////////////////////////////////////////////////////

        /// <summary>Takes in what the remote clients sent.</summary>
        internal static void NetworkEarlyUpdate()
        {
            if (active)
            {
                Transport.active?.ServerEarlyUpdate();
            }
        }

        /// <summary>
        /// Sends each dirty object's changes to its remote observers, then clears the dirty bits (the host
        /// client shares the server's objects and needs no copy).
        /// </summary>
        internal static void NetworkLateUpdate()
        {
            // In this stub, state goes out on every call. Mirror only broadcasts when its send
            // interval has elapsed, and it also calls the transport's ServerLateUpdate, which is
            // never called here.
            if (!active)
            {
                return;
            }
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(spawned.Values))
            {
                if (identity == null)
                {
                    continue;
                }
                bool hasRemote = false;
                if (identity.observers != null)
                {
                    foreach (NetworkConnectionToClient conn in identity.observers.Values)
                    {
                        if (!(conn is LocalConnectionToClient) && conn.isReady)
                        {
                            hasRemote = true;
                            break;
                        }
                    }
                }
                if (hasRemote)
                {
                    // the owner sent what it syncs client to server itself
                    using (NetworkWriterPooled writer = NetworkWriterPool.Get())
                    using (NetworkWriterPooled ownerWriter = NetworkWriterPool.Get())
                    {
                        bool dirty = identity.SerializeDirty(writer);
                        bool ownerDirty = identity.SerializeDirty(ownerWriter, SyncDirection.ServerToClient);
                        foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(identity.observers.Values))
                        {
                            if (conn is LocalConnectionToClient || !conn.isReady)
                            {
                                continue;
                            }
                            bool isOwner = conn == identity.connectionToClient;
                            if (isOwner ? ownerDirty : dirty)
                            {
                                conn.Send(new EntityStateMessage
                                {
                                    netId = identity.netId,
                                    payload = (isOwner ? ownerWriter : writer).ToArraySegment()
                                }, Channels.Reliable);
                            }
                        }
                    }
                }
                identity.ClearAllComponentsDirtyBits();
            }
            if (disconnectInactiveConnections)
            {
                foreach (NetworkConnectionToClient conn in new List<NetworkConnectionToClient>(connections.Values))
                {
                    if (!(conn is LocalConnectionToClient) && Time.time - conn.lastMessageTime > disconnectInactiveTimeout)
                    {
                        Debug.LogWarning($"Disconnecting {conn} for inactivity!");
                        conn.Disconnect();
                    }
                }
            }
        }
    }
}
