// Stand-in for Mirror: NetworkIdentity, the networked object's id, ownership and observers.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public enum Visibility
    {
        Default,
        ForceHidden,
        ForceShown
    }

    /// <summary>Gives a GameObject its netId; the NetworkBehaviours on it and its children act through it.</summary>
    public sealed class NetworkIdentity : MonoBehaviour, ISerializationCallbackReceiver
    {
        [NonSerialized]
        bool _isClient;

        [NonSerialized]
        bool _isServer;

        [NonSerialized]
        bool _isOwned;

        [NonSerialized]
        uint _netId;

        [NonSerialized]
        NetworkConnection _connectionToServer;

        public bool isClient { get => _isClient; internal set => _isClient = value; }
        public bool isServer { get => _isServer; internal set => _isServer = value; }

        public bool isLocalPlayer => NetworkClient.localPlayer == this;

        public bool isServerOnly => isServer && !isClient;
        public bool isClientOnly => isClient && !isServer;

        /// <summary>True on the client that owns this object (in host mode: the host's own objects).</summary>
        public bool isOwned { get => _isOwned; internal set => _isOwned = value; }

        public uint netId { get => _netId; internal set => _netId = value; }

        /// <summary>Set for objects placed in a scene; 0 for spawned prefab instances.</summary>
        public ulong sceneId;

        public bool serverOnly;

        public Visibility visibility = Visibility.Default;

        /// <summary>The prefab id the clients spawn this from (copied with the object when instantiated).</summary>
        [SerializeField]
        uint _assetId;

        public uint assetId
        {
            get
            {
                // The editor gives every prefab asset its id; here it comes from the prefab's name.
                if (_assetId == 0 && gameObject != null && gameObject.m_IsAsset)
                {
                    _assetId = (uint)gameObject.name.GetStableHashCode();
                }
                return _assetId;
            }
            internal set => _assetId = value;
        }

        /// <summary>A prefab's id is known before it is copied, so its instances carry it.</summary>
        public void OnBeforeSerialize()
        {
            _ = assetId;
        }

        public void OnAfterDeserialize()
        {
        }

        /// <summary>The connections that see this object, keyed by connection id (server only).</summary>
        [NonSerialized]
        public Dictionary<int, NetworkConnectionToClient> observers;

        public NetworkConnection connectionToServer { get => _connectionToServer; internal set => _connectionToServer = value; }

        [NonSerialized]
        NetworkConnectionToClient _connectionToClient;

        /// <summary>The owner's connection (server only); null for objects the server owns.</summary>
        public NetworkConnectionToClient connectionToClient
        {
            get => _connectionToClient;
            internal set
            {
                _connectionToClient?.RemoveOwnedObject(this);
                _connectionToClient = value;
                _connectionToClient?.AddOwnedObject(this);
            }
        }

        [NonSerialized]
        NetworkBehaviour[] _networkBehaviours;

        public NetworkBehaviour[] NetworkBehaviours
        {
            get
            {
                if (_networkBehaviours == null)
                {
                    InitializeNetworkBehaviours();
                }
                return _networkBehaviours;
            }
        }

        [NonSerialized]
        internal bool destroyCalled;

        [NonSerialized]
        bool hadAuthority;

        [NonSerialized]
        bool clientStarted;

        [NonSerialized]
        bool serverStarted;

        static uint nextNetworkId = 1;

        internal static uint GetNextNetworkId() => nextNetworkId++;

        public static void ResetNextNetworkId() => nextNetworkId = 1;

        void InitializeNetworkBehaviours()
        {
            _networkBehaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            if (_networkBehaviours.Length > byte.MaxValue)
            {
                Debug.LogError($"NetworkIdentity {name} has too many NetworkBehaviours: only {byte.MaxValue} NetworkBehaviours are allowed in order to save bandwidth.", this);
            }
            for (int i = 0; i < _networkBehaviours.Length; ++i)
            {
                NetworkBehaviour component = _networkBehaviours[i];
                component.netIdentity = this;
                component._componentIndex = i;
            }
        }

        void Awake()
        {
            InitializeNetworkBehaviours();
        }

        /// <summary>Gives ownership of this object to a client (server only).</summary>
        public bool AssignClientAuthority(NetworkConnectionToClient conn)
        {
            if (!isServer)
            {
                Debug.LogError("AssignClientAuthority can only be called on the server for spawned objects.");
                return false;
            }
            if (conn == null)
            {
                Debug.LogError($"AssignClientAuthority for {gameObject} owner cannot be null. Use RemoveClientAuthority() instead.");
                return false;
            }
            if (connectionToClient != null && conn != connectionToClient)
            {
                Debug.LogError($"AssignClientAuthority for {gameObject} already has an owner. Use RemoveClientAuthority() first.");
                return false;
            }
            SetClientOwner(conn);
            NetworkServer.SendChangeOwnerMessage(this, conn);
            return true;
        }

        /// <summary>Takes ownership away from the owning client (server only).</summary>
        public void RemoveClientAuthority()
        {
            if (!isServer)
            {
                Debug.LogError("RemoveClientAuthority can only be called on the server for spawned objects.");
                return;
            }
            if (connectionToClient?.identity == this)
            {
                Debug.LogError("RemoveClientAuthority cannot remove authority for a player object");
                return;
            }
            if (connectionToClient != null)
            {
                NetworkConnectionToClient previousOwner = connectionToClient;
                connectionToClient = null;
                NetworkServer.SendChangeOwnerMessage(this, previousOwner);
            }
        }

        internal void SetClientOwner(NetworkConnectionToClient conn)
        {
            if (connectionToClient != null && conn != connectionToClient)
            {
                Debug.LogError($"Object {this} netId={netId} already has an owner. Use RemoveClientAuthority() first", this);
                return;
            }
            connectionToClient = conn;
        }

        internal void AddObserver(NetworkConnectionToClient conn)
        {
            if (observers == null)
            {
                Debug.LogError($"AddObserver for {gameObject} observer list is null");
                return;
            }
            if (observers.ContainsKey(conn.connectionId))
            {
                return;
            }
            // Mirror clears every component's dirty bits when the first observer is added. This
            // stub adds the observer without touching any dirty bits.
            observers[conn.connectionId] = conn;
            conn.AddToObserving(this);
        }

        internal void RemoveObserver(NetworkConnection conn)
        {
            observers?.Remove(conn.connectionId);
        }

        internal void ClearObservers()
        {
            if (observers != null)
            {
                foreach (NetworkConnectionToClient conn in observers.Values)
                {
                    conn.RemoveFromObserving(this, true);
                }
                observers.Clear();
            }
        }

        internal void OnStartServer()
        {
            if (serverStarted)
            {
                return;
            }
            serverStarted = true;
            isServer = true;
            if (netId == 0)
            {
                netId = GetNextNetworkId();
            }
            observers = new Dictionary<int, NetworkConnectionToClient>();
            NetworkServer.spawned[netId] = this;
            // in host mode isClient is set before OnStartServer, as in Mirror
            if (NetworkClient.active)
            {
                isClient = true;
            }
            CallEach(comp => comp.OnStartServer(), true);
        }

        internal void OnStopServer()
        {
            CallEach(comp => comp.OnStopServer());
        }

        internal void OnStartClient()
        {
            if (clientStarted)
            {
                return;
            }
            clientStarted = true;
            isClient = true;
            CallEach(comp => comp.OnStartClient(), true);
        }

        internal void OnStopClient()
        {
            if (!clientStarted)
            {
                return;
            }
            CallEach(comp => comp.OnStopClient());
        }

        internal static NetworkIdentity previousLocalPlayer;

        internal void OnStartLocalPlayer()
        {
            if (previousLocalPlayer == this)
            {
                return;
            }
            previousLocalPlayer = this;
            CallEach(comp => comp.OnStartLocalPlayer());
        }

        internal void OnStopLocalPlayer()
        {
            CallEach(comp => comp.OnStopLocalPlayer());
        }

        /// <summary>Calls OnStartAuthority/OnStopAuthority when isOwned changed since the last call.</summary>
        internal void NotifyAuthority()
        {
            if (!hadAuthority && isOwned)
            {
                OnStartAuthority();
            }
            if (hadAuthority && !isOwned)
            {
                OnStopAuthority();
            }
            hadAuthority = isOwned;
        }

        void OnStartAuthority()
        {
            CallEach(comp => comp.OnStartAuthority());
        }

        void OnStopAuthority()
        {
            CallEach(comp => comp.OnStopAuthority());
        }

        /// <summary>Calls a callback on each component (after readying its sync objects if asked); one that throws is logged and the others still run.</summary>
        void CallEach(Action<NetworkBehaviour> callback, bool initSyncObjects = false)
        {
            foreach (NetworkBehaviour comp in NetworkBehaviours)
            {
                if (initSyncObjects)
                {
                    comp.InitSyncObjects();
                }
                try
                {
                    callback(comp);
                }
                catch (Exception e)
                {
                    Debug.LogException(e, comp);
                }
            }
        }

        /// <summary>Runs a received command or RPC on the component it names.</summary>
        internal void HandleRemoteCall(byte componentIndex, ushort functionHash, RemoteCalls.RemoteCallType remoteCallType, NetworkReader reader, NetworkConnectionToClient senderConnection = null)
        {
            if (this == null)
            {
                Debug.LogWarning($"{remoteCallType} [{functionHash}] received for deleted object [netId={netId}]");
                return;
            }
            if (componentIndex >= NetworkBehaviours.Length)
            {
                Debug.LogWarning($"Component [{componentIndex}] not found for [netId={netId}]");
                return;
            }
            NetworkBehaviour invokeComponent = NetworkBehaviours[componentIndex];
            if (!RemoteCalls.RemoteProcedureCalls.Invoke(functionHash, remoteCallType, reader, invokeComponent, senderConnection))
            {
                Debug.LogError($"Found no receiver for incoming {remoteCallType} [{functionHash}] on {gameObject.name}, the server and client should have the same NetworkBehaviour instances [netId={netId}].");
            }
        }

        /// <summary>Writes every component (initial state) for a spawn message.</summary>
        internal void SerializeAll(NetworkWriter writer)
        {
            // Every component's data goes into one writer that all receivers share. Mirror's
            // server instead writes an owner payload and an observer payload separately, so
            // components that sync only to their owner are left out of what other clients receive.
            // SerializeDirty below follows the same single-writer pattern.
            NetworkBehaviour[] components = NetworkBehaviours;
            writer.WriteByte((byte)components.Length);
            for (int i = 0; i < components.Length; ++i)
            {
                components[i].Serialize(writer, true);
            }
        }

        /// <summary>Writes the dirty components (a mask, then each) for a state update, only those syncing in the
        /// given direction if one is given; false when none is dirty.</summary>
        internal bool SerializeDirty(NetworkWriter writer, SyncDirection? direction = null)
        {
            NetworkBehaviour[] components = NetworkBehaviours;
            ulong mask = 0;
            for (int i = 0; i < components.Length && i < 64; ++i)
            {
                if (components[i].IsDirty() && (direction == null || components[i].syncDirection == direction))
                {
                    mask |= 1UL << i;
                }
            }
            if (mask == 0)
            {
                return false;
            }
            writer.WriteVarULong(mask);
            for (int i = 0; i < components.Length && i < 64; ++i)
            {
                if ((mask & (1UL << i)) != 0)
                {
                    components[i].Serialize(writer, false);
                }
            }
            return true;
        }

        internal void ClearAllComponentsDirtyBits()
        {
            foreach (NetworkBehaviour comp in NetworkBehaviours)
            {
                comp.ClearAllDirtyBits();
            }
        }

        /// <summary>Back to the unspawned state (after a host stops, or for reuse).</summary>
        internal void ResetState()
        {
            clientStarted = false;
            serverStarted = false;
            isClient = false;
            isServer = false;
            isOwned = false;
            // Clearing hadAuthority directly means OnStopAuthority never runs here, even for an
            // owned object. Mirror clears isOwned and then calls NotifyAuthority, which calls
            // OnStopAuthority on components that had authority.
            hadAuthority = false;
            netId = 0;
            connectionToServer = null;
            connectionToClient = null;
            ClearObservers();
            if (isLocalPlayer)
            {
                NetworkClient.localPlayer = null;
            }
            if (previousLocalPlayer == this)
            {
                previousLocalPlayer = null;
            }
        }

        void OnDestroy()
        {
            // a spawned object destroyed with Object.Destroy still leaves the server and client properly
            if (isServer && !destroyCalled)
            {
                NetworkServer.DestroyObjectOnDestroy(this);
            }
            if (isLocalPlayer && NetworkClient.localPlayer == this)
            {
                NetworkClient.localPlayer = null;
            }
            if (isClient)
            {
                NetworkClient.spawned.Remove(netId);
            }
        }
    }
}
