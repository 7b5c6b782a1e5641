// Stand-in for Mirror: NetworkBehaviour (network state, SyncVar setters and hooks, command/RPC senders).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public enum SyncMode
    {
        Observers,
        Owner
    }

    public enum SyncDirection
    {
        ServerToClient,
        ClientToServer
    }

    /// <summary>Base of every networked script; lives on (or under) a GameObject with a NetworkIdentity.</summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public SyncDirection syncDirection = SyncDirection.ServerToClient;

        public SyncMode syncMode = SyncMode.Observers;

        public float syncInterval;

        [NonSerialized]
        internal double lastSyncTime;

        [NonSerialized]
        ulong _syncVarDirtyBits;

        [NonSerialized]
        ulong _syncObjectDirtyBits;

        [NonSerialized]
        ulong syncVarHookGuard;

        /// <summary>One bit a SyncVar, set when the value changes and cleared once it was sent.</summary>
        protected ulong syncVarDirtyBits { get => _syncVarDirtyBits; private set => _syncVarDirtyBits = value; }

        /// <summary>One bit a SyncObject (SyncList, SyncDictionary, ...).</summary>
        protected ulong syncObjectDirtyBits { get => _syncObjectDirtyBits; private set => _syncObjectDirtyBits = value; }

        [NonSerialized]
        NetworkIdentity _netIdentity;

        [NonSerialized]
        internal int _componentIndex = -1;

        /// <summary>The SyncObjects of this behaviour, in the order they were registered.</summary>
        [NonSerialized]
        protected readonly List<SyncObject> syncObjects = new List<SyncObject>();

        public bool isServer => netIdentity != null && netIdentity.isServer;
        public bool isClient => netIdentity != null && netIdentity.isClient;
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isServerOnly => netIdentity != null && netIdentity.isServerOnly;
        public bool isClientOnly => netIdentity != null && netIdentity.isClientOnly;
        public bool isOwned => netIdentity != null && netIdentity.isOwned;

        /// <summary>On a client: owned and syncing client to server. On the server (the host too): syncing server
        /// to client, so the host moves the units it owns.</summary>
        public bool authority => (isClient && syncDirection == SyncDirection.ClientToServer && isOwned)
            || (isServer && syncDirection == SyncDirection.ServerToClient);

        public uint netId => netIdentity != null ? netIdentity.netId : 0;

        public NetworkConnection connectionToServer => netIdentity != null ? netIdentity.connectionToServer : null;

        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;

        /// <summary>The NetworkIdentity on this object or its nearest parent.</summary>
        public NetworkIdentity netIdentity
        {
            get
            {
                // This stub finds the identity lazily on first read, on this object or a parent.
                // In Mirror, netIdentity is an auto-property that NetworkIdentity assigns when it
                // initializes its behaviours.
                if (_netIdentity == null && gameObject != null)
                {
                    _netIdentity = GetComponentInParent<NetworkIdentity>(true);
                }
                return _netIdentity;
            }
            internal set => _netIdentity = value;
        }

        /// <summary>This behaviour's index in its identity's NetworkBehaviours.</summary>
        public byte ComponentIndex
        {
            get
            {
                // This stub computes the index on first read by searching the identity's
                // NetworkBehaviours, and gives 0 when this behaviour is not in that array. In
                // Mirror, ComponentIndex is a property that NetworkIdentity sets when it
                // initializes its behaviours.
                if (_componentIndex < 0 && netIdentity != null)
                {
                    _componentIndex = Array.IndexOf(netIdentity.NetworkBehaviours, this);
                }
                return (byte)Math.Max(_componentIndex, 0);
            }
        }

        /// <summary>Overridden by weaved classes to return true.</summary>
        public virtual bool Weaved()
        {
            return false;
        }

        /// <summary>
        /// The body is empty in this stub. Mirror's OnValidate checks in the editor that a
        /// NetworkIdentity sits on this object or a parent, and logs an error if not.
        /// </summary>
        protected virtual void OnValidate()
        {
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }

        [NonSerialized]
        bool syncObjectsScanned;

        /// <summary>
        /// Registers the SyncObject fields the way the weaver's constructor code would (plain source has no
        /// InitSyncObject calls), base class fields first.
        /// </summary>
        internal void InitSyncObjects()
        {
            if (syncObjectsScanned)
            {
                return;
            }
            syncObjectsScanned = true;
            if (syncObjects.Count > 0)
            {
                return;
            }
            List<Type> chain = new List<Type>();
            for (Type type = GetType(); type != null && type != typeof(NetworkBehaviour); type = type.BaseType)
            {
                chain.Insert(0, type);
            }
            foreach (Type type in chain)
            {
                foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (typeof(SyncObject).IsAssignableFrom(field.FieldType) && field.GetValue(this) is SyncObject syncObject)
                    {
                        InitSyncObject(syncObject);
                    }
                }
            }
        }

        protected void InitSyncObject(SyncObject syncObject)
        {
            if (syncObject == null)
            {
                Debug.LogError($"Uninitialized SyncObject in {GetType().Name}. Manually call the constructor on your SyncList, SyncSet, SyncDictionary or SyncField<T>");
                return;
            }
            int index = syncObjects.Count;
            syncObjects.Add(syncObject);
            ulong nthBit = 1UL << index;
            syncObject.OnDirty = () => SetSyncObjectDirtyBit(nthBit);
            syncObject.IsWritable = () =>
            {
                if (NetworkServer.active && NetworkClient.active)
                {
                    return syncDirection == SyncDirection.ServerToClient || isOwned;
                }
                if (NetworkServer.active)
                {
                    return syncDirection == SyncDirection.ServerToClient;
                }
                if (NetworkClient.active)
                {
                    return netId == 0 || (syncDirection == SyncDirection.ClientToServer && isOwned);
                }
                return true;
            };
            // In this stub, changes are recorded whenever the behaviour is on the server, with or
            // without observers, and never on a client. Mirror records on the server only while
            // there are observers, and on a client that owns a ClientToServer behaviour.
            syncObject.IsRecording = () => isServer;
        }

        public void SetSyncVarDirtyBit(ulong dirtyBit)
        {
            syncVarDirtyBits |= dirtyBit;
        }

        internal void SetSyncObjectDirtyBit(ulong dirtyBit)
        {
            syncObjectDirtyBits |= dirtyBit;
        }

        /// <summary>
        /// In this stub, only the dirty bits count. Mirror's IsDirty also requires syncInterval to
        /// have passed since lastSyncTime.
        /// </summary>
        public bool IsDirty() => (syncVarDirtyBits | syncObjectDirtyBits) != 0UL;

        public void ClearAllDirtyBits()
        {
            lastSyncTime = NetworkTime.localTime;
            syncVarDirtyBits = 0L;
            syncObjectDirtyBits = 0L;
            for (int i = 0; i < syncObjects.Count; ++i)
            {
                syncObjects[i].ClearChanges();
            }
        }

        protected bool GetSyncVarHookGuard(ulong dirtyBit) => (syncVarHookGuard & dirtyBit) != 0UL;

        protected void SetSyncVarHookGuard(ulong dirtyBit, bool value)
        {
            if (value)
            {
                syncVarHookGuard |= dirtyBit;
            }
            else
            {
                syncVarHookGuard &= ~dirtyBit;
            }
        }

        public static bool SyncVarEqual<T>(T value, ref T fieldValue)
        {
            return EqualityComparer<T>.Default.Equals(value, fieldValue);
        }

        public void SetSyncVar<T>(T value, ref T fieldValue, ulong dirtyBit)
        {
            SetSyncVarDirtyBit(dirtyBit);
            fieldValue = value;
        }

        /// <summary>
        /// The weaver's SyncVar setter: stores a changed value, marks its dirty bit and, in host mode, runs
        /// the hook (guarded so a hook that sets the same SyncVar doesn't recurse).
        /// </summary>
        public void GeneratedSyncVarSetter<T>(T value, ref T field, ulong dirtyBit, Action<T, T> OnChanged)
        {
            if (!SyncVarEqual(value, ref field))
            {
                T oldValue = field;
                SetSyncVar(value, ref field, dirtyBit);
                InvokeSyncVarHook(OnChanged, oldValue, value, dirtyBit);
            }
        }

        /// <summary>In host mode, runs a changed SyncVar's hook, guarded so a hook that sets the same SyncVar doesn't recurse.</summary>
        void InvokeSyncVarHook<T>(Action<T, T> OnChanged, T oldValue, T value, ulong dirtyBit)
        {
            if (OnChanged != null && NetworkServer.activeHost && !GetSyncVarHookGuard(dirtyBit))
            {
                SetSyncVarHookGuard(dirtyBit, true);
                try
                {
                    OnChanged(oldValue, value);
                }
                finally
                {
                    SetSyncVarHookGuard(dirtyBit, false);
                }
            }
        }

        public void GeneratedSyncVarSetter_GameObject(GameObject value, ref GameObject field, ulong dirtyBit, Action<GameObject, GameObject> OnChanged, ref uint netIdField)
        {
            if (!SyncVarGameObjectEqual(value, netIdField))
            {
                GameObject oldValue = field;
                SetSyncVarGameObject(value, ref field, dirtyBit, ref netIdField);
                InvokeSyncVarHook(OnChanged, oldValue, value, dirtyBit);
            }
        }

        public void GeneratedSyncVarSetter_NetworkIdentity(NetworkIdentity value, ref NetworkIdentity field, ulong dirtyBit, Action<NetworkIdentity, NetworkIdentity> OnChanged, ref uint netIdField)
        {
            if (!SyncVarNetworkIdentityEqual(value, netIdField))
            {
                NetworkIdentity oldValue = field;
                SetSyncVarNetworkIdentity(value, ref field, dirtyBit, ref netIdField);
                InvokeSyncVarHook(OnChanged, oldValue, value, dirtyBit);
            }
        }

        public void GeneratedSyncVarSetter_NetworkBehaviour<T>(T value, ref T field, ulong dirtyBit, Action<T, T> OnChanged, ref NetworkBehaviourSyncVar netIdField) where T : NetworkBehaviour
        {
            if (!SyncVarNetworkBehaviourEqual(value, netIdField))
            {
                T oldValue = field;
                SetSyncVarNetworkBehaviour(value, ref field, dirtyBit, ref netIdField);
                InvokeSyncVarHook(OnChanged, oldValue, value, dirtyBit);
            }
        }

        /// <summary>What the weaver knows of a [SyncVar] field that has no Network property: its dirty bit and hook.</summary>
        sealed class SyncVarField
        {
            public System.Reflection.FieldInfo Field;
            public ulong DirtyBit;
            public System.Reflection.MethodInfo Hook;
            public bool IsNetworkObject;
            public System.Reflection.FieldInfo NetIdField;
        }

        static readonly System.Collections.Concurrent.ConcurrentDictionary<RuntimeFieldHandle, SyncVarField> syncVarFields
            = new System.Collections.Concurrent.ConcurrentDictionary<RuntimeFieldHandle, SyncVarField>();

        /// <summary>
        /// The weaver's setter for a [SyncVar] field written outside its class's constructors that has no
        /// Network property: stores a changed value, marks its dirty bit and, in host mode, runs the hook, as
        /// GeneratedSyncVarSetter does. A GameObject/NetworkIdentity/NetworkBehaviour field is left alone while
        /// its own hook runs, as the _GameObject/_NetworkIdentity/_NetworkBehaviour setters do.
        /// </summary>
        public static void GeneratedSyncVarSetter_Field<T>(NetworkBehaviour owner, T value, RuntimeFieldHandle fieldHandle)
        {
            // Mirror's weaver bakes the dirty bit and hook into generated code at build time. This
            // stub finds them by reflection the first time each field is set or received, then
            // reuses the cached entry from syncVarFields.
            SyncVarField syncVar = syncVarFields.GetOrAdd(fieldHandle, FindSyncVarField);
            if (syncVar.IsNetworkObject && owner.GetSyncVarHookGuard(syncVar.DirtyBit))
            {
                return;
            }
            T oldValue = (T)syncVar.Field.GetValue(owner);
            if (SyncVarEqual(value, ref oldValue))
            {
                return;
            }
            syncVar.Field.SetValue(owner, value);
            owner.SetSyncVarDirtyBit(syncVar.DirtyBit);
            if (syncVar.Hook != null && NetworkServer.activeHost && !owner.GetSyncVarHookGuard(syncVar.DirtyBit))
            {
                owner.SetSyncVarHookGuard(syncVar.DirtyBit, true);
                try
                {
                    syncVar.Hook.Invoke(owner, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] { oldValue, value }, null);
                }
                finally
                {
                    owner.SetSyncVarHookGuard(syncVar.DirtyBit, false);
                }
            }
        }

        /// <summary>
        /// The weaver's order: the field's bit is the number of SyncVars in the base classes plus its index among
        /// its class's SyncVars; the hook is the (old, new) method that [SyncVar(hook)] names.
        /// </summary>
        static SyncVarField FindSyncVarField(RuntimeFieldHandle fieldHandle)
        {
            const System.Reflection.BindingFlags declared = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            System.Reflection.FieldInfo field = System.Reflection.FieldInfo.GetFieldFromHandle(fieldHandle);
            int index = 0;
            for (Type type = field.DeclaringType.BaseType; type != null && type != typeof(NetworkBehaviour); type = type.BaseType)
            {
                index += Array.FindAll(type.GetFields(declared), f => f.IsDefined(typeof(SyncVarAttribute), false)).Length;
            }
            index += Array.FindIndex(Array.FindAll(field.DeclaringType.GetFields(declared), f => f.IsDefined(typeof(SyncVarAttribute), false)),
                f => f == field);
            string hookName = ((SyncVarAttribute)Attribute.GetCustomAttribute(field, typeof(SyncVarAttribute))).hook;
            System.Reflection.MethodInfo hook = null;
            for (Type type = field.DeclaringType; hook == null && !string.IsNullOrEmpty(hookName) && type != null; type = type.BaseType)
            {
                hook = Array.Find(type.GetMethods(declared), m => m.Name == hookName && m.GetParameters().Length == 2
                    && Array.TrueForAll(m.GetParameters(), p => p.ParameterType.IsAssignableFrom(field.FieldType)));
            }
            if (hook == null && !string.IsNullOrEmpty(hookName))
            {
                Debug.LogError($"SyncVar {field.DeclaringType.Name}.{field.Name}: no hook method {hookName}({field.FieldType.Name} oldValue, {field.FieldType.Name} newValue)");
            }
            return new SyncVarField
            {
                Field = field,
                DirtyBit = 1UL << index,
                Hook = hook,
                IsNetworkObject = field.FieldType == typeof(GameObject) || field.FieldType == typeof(NetworkIdentity)
                    || typeof(NetworkBehaviour).IsAssignableFrom(field.FieldType),
                NetIdField = field.FieldType == typeof(GameObject) || field.FieldType == typeof(NetworkIdentity)
                    ? Array.Find(field.DeclaringType.GetFields(declared), f => f.Name == "___" + field.Name + "NetId" && f.FieldType == typeof(uint))
                    : null,
            };
        }

        /// <summary>
        /// The weaver's deserialize step for a [SyncVar] field of a class the weaver stand-in serializes: stores the
        /// received value and runs the field's hook if it changed, as GeneratedSyncVarDeserialize does. A networked
        /// object's field with a ___&lt;field&gt;NetId beside it (read by its Network&lt;field&gt; getter) gets its id too.
        /// </summary>
        public static void GeneratedSyncVarDeserialize_Field<T>(NetworkBehaviour owner, T value, RuntimeFieldHandle fieldHandle)
        {
            SyncVarField syncVar = syncVarFields.GetOrAdd(fieldHandle, FindSyncVarField);
            T previous = (T)syncVar.Field.GetValue(owner);
            syncVar.Field.SetValue(owner, value);
            if (syncVar.NetIdField != null)
            {
                NetworkIdentity identity = value is GameObject go && go != null ? go.GetComponent<NetworkIdentity>() : value as NetworkIdentity;
                syncVar.NetIdField.SetValue(owner, identity != null ? identity.netId : 0u);
            }
            if (syncVar.Hook != null && !SyncVarEqual(previous, ref value))
            {
                syncVar.Hook.Invoke(owner, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] { previous, value }, null);
            }
        }

        public static bool SyncVarGameObjectEqual(GameObject newGameObject, uint netIdField)
        {
            uint newNetId = 0;
            if (newGameObject != null && newGameObject.TryGetComponent(out NetworkIdentity identity))
            {
                newNetId = identity.netId;
            }
            return newNetId == netIdField;
        }

        public void SetSyncVarGameObject(GameObject newGameObject, ref GameObject gameObjectField, ulong dirtyBit, ref uint netIdField)
        {
            if (GetSyncVarHookGuard(dirtyBit))
            {
                return;
            }
            uint newNetId = 0;
            if (newGameObject != null && newGameObject.TryGetComponent(out NetworkIdentity identity))
            {
                newNetId = identity.netId;
            }
            SetSyncVarDirtyBit(dirtyBit);
            gameObjectField = newGameObject;
            netIdField = newNetId;
        }

        public GameObject GetSyncVarGameObject(uint netId, ref GameObject gameObjectField)
        {
            if (isServer || NetworkClient.spawned == null)
            {
                return gameObjectField;
            }
            if (NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity identity) && identity != null)
            {
                return gameObjectField = identity.gameObject;
            }
            return null;
        }

        public static bool SyncVarNetworkIdentityEqual(NetworkIdentity newIdentity, uint netIdField)
        {
            uint newNetId = newIdentity != null ? newIdentity.netId : 0;
            return newNetId == netIdField;
        }

        public void SetSyncVarNetworkIdentity(NetworkIdentity newIdentity, ref NetworkIdentity identityField, ulong dirtyBit, ref uint netIdField)
        {
            if (GetSyncVarHookGuard(dirtyBit))
            {
                return;
            }
            SetSyncVarDirtyBit(dirtyBit);
            netIdField = newIdentity != null ? newIdentity.netId : 0;
            identityField = newIdentity;
        }

        public NetworkIdentity GetSyncVarNetworkIdentity(uint netId, ref NetworkIdentity identityField)
        {
            if (isServer || NetworkClient.spawned == null)
            {
                return identityField;
            }
            NetworkClient.spawned.TryGetValue(netId, out identityField);
            return identityField;
        }

        public static bool SyncVarNetworkBehaviourEqual<T>(T newBehaviour, NetworkBehaviourSyncVar syncField) where T : NetworkBehaviour
        {
            uint newNetId = 0;
            byte newComponentIndex = 0;
            if (newBehaviour != null)
            {
                newNetId = newBehaviour.netId;
                newComponentIndex = newBehaviour.ComponentIndex;
            }
            return syncField.Equals(newNetId, newComponentIndex);
        }

        public void SetSyncVarNetworkBehaviour<T>(T newBehaviour, ref T behaviourField, ulong dirtyBit, ref NetworkBehaviourSyncVar syncField) where T : NetworkBehaviour
        {
            if (GetSyncVarHookGuard(dirtyBit))
            {
                return;
            }
            uint newNetId = 0;
            byte componentIndex = 0;
            if (newBehaviour != null)
            {
                newNetId = newBehaviour.netId;
                componentIndex = newBehaviour.ComponentIndex;
            }
            syncField = new NetworkBehaviourSyncVar(newNetId, componentIndex);
            SetSyncVarDirtyBit(dirtyBit);
            behaviourField = newBehaviour;
        }

        public T GetSyncVarNetworkBehaviour<T>(NetworkBehaviourSyncVar syncNetBehaviour, ref T behaviourField) where T : NetworkBehaviour
        {
            if (isServer)
            {
                return behaviourField;
            }
            if (!NetworkClient.spawned.TryGetValue(syncNetBehaviour.netId, out NetworkIdentity identity))
            {
                return null;
            }
            behaviourField = identity.NetworkBehaviours[syncNetBehaviour.componentIndex] as T;
            return behaviourField;
        }

        /// <summary>The weaver's deserialize step: stores the received value and runs the hook if it changed.</summary>
        public void GeneratedSyncVarDeserialize<T>(ref T field, Action<T, T> OnChanged, T value)
        {
            T previous = field;
            field = value;
            if (OnChanged != null && !SyncVarEqual(previous, ref field))
            {
                OnChanged(previous, field);
            }
        }

        public void GeneratedSyncVarDeserialize_GameObject(ref GameObject field, Action<GameObject, GameObject> OnChanged, NetworkReader reader, ref uint netIdField)
        {
            uint previousNetId = netIdField;
            GameObject previousGameObject = field;
            netIdField = reader.ReadVarUInt();
            field = GetSyncVarGameObject(netIdField, ref field);
            if (OnChanged != null && previousNetId != netIdField)
            {
                OnChanged(previousGameObject, field);
            }
        }

        public void GeneratedSyncVarDeserialize_NetworkIdentity(ref NetworkIdentity field, Action<NetworkIdentity, NetworkIdentity> OnChanged, NetworkReader reader, ref uint netIdField)
        {
            uint previousNetId = netIdField;
            NetworkIdentity previousIdentity = field;
            netIdField = reader.ReadVarUInt();
            field = GetSyncVarNetworkIdentity(netIdField, ref field);
            if (OnChanged != null && previousNetId != netIdField)
            {
                OnChanged(previousIdentity, field);
            }
        }

        public void GeneratedSyncVarDeserialize_NetworkBehaviour<T>(ref T field, Action<T, T> OnChanged, NetworkReader reader, ref NetworkBehaviourSyncVar netIdField) where T : NetworkBehaviour
        {
            NetworkBehaviourSyncVar previousNetId = netIdField;
            T previousBehaviour = field;
            netIdField = reader.ReadNetworkBehaviourSyncVar();
            field = GetSyncVarNetworkBehaviour(netIdField, ref field);
            if (OnChanged != null && !previousNetId.Equals(netIdField))
            {
                OnChanged(previousBehaviour, field);
            }
        }

        /// <summary>Overridden by weaved classes: writes all SyncVars (forceAll) or the dirty ones after their mask.</summary>
        public virtual void SerializeSyncVars(NetworkWriter writer, bool forceAll)
        {
        }

        /// <summary>Overridden by weaved classes: reads what SerializeSyncVars wrote.</summary>
        public virtual void DeserializeSyncVars(NetworkReader reader, bool initialState)
        {
        }

        public virtual void OnSerialize(NetworkWriter writer, bool initialState)
        {
            SerializeSyncObjects(writer, initialState);
            SerializeSyncVars(writer, initialState);
        }

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
            DeserializeSyncObjects(reader, initialState);
            DeserializeSyncVars(reader, initialState);
        }

        void SerializeSyncObjects(NetworkWriter writer, bool initialState)
        {
            InitSyncObjects();
            if (initialState)
            {
                for (int i = 0; i < syncObjects.Count; i++)
                {
                    syncObjects[i].OnSerializeAll(writer);
                }
                return;
            }
            writer.WriteVarULong(syncObjectDirtyBits);
            for (int i = 0; i < syncObjects.Count; i++)
            {
                if ((syncObjectDirtyBits & (1UL << i)) != 0)
                {
                    syncObjects[i].OnSerializeDelta(writer);
                }
            }
        }

        void DeserializeSyncObjects(NetworkReader reader, bool initialState)
        {
            InitSyncObjects();
            if (initialState)
            {
                for (int i = 0; i < syncObjects.Count; i++)
                {
                    syncObjects[i].OnDeserializeAll(reader);
                }
                return;
            }
            ulong dirty = reader.ReadVarULong();
            for (int i = 0; i < syncObjects.Count; i++)
            {
                if ((dirty & (1UL << i)) != 0)
                {
                    syncObjects[i].OnDeserializeDelta(reader);
                }
            }
        }

        /// <summary>Writes this component with a length prefix, so a reader can skip it on error.</summary>
        internal void Serialize(NetworkWriter writer, bool initialState)
        {
            int headerPosition = writer.Position;
            writer.WriteInt(0);
            int contentPosition = writer.Position;
            try
            {
                OnSerialize(writer, initialState);
            }
            catch (Exception e)
            {
                Debug.LogError($"OnSerialize failed for: object={name} component={GetType()} sceneId={netIdentity.sceneId:X}\n\n{e}");
            }
            int endPosition = writer.Position;
            writer.Position = headerPosition;
            writer.WriteInt(endPosition - contentPosition);
            writer.Position = endPosition;
        }

        internal bool Deserialize(NetworkReader reader, bool initialState)
        {
            int size = reader.ReadInt();
            int end = reader.Position + size;
            bool result = true;
            try
            {
                OnDeserialize(reader, initialState);
            }
            catch (Exception e)
            {
                Debug.LogError($"OnDeserialize failed Exception={e.GetType()} (see below) object={name} component={GetType()} netId={netId}. Possible Reasons:\n  * Do {GetType()}'s OnSerialize and OnDeserialize calls write the same amount of data? \n  * Was there an exception in {GetType()}'s OnSerialize/OnDeserialize code?\n  * Are the server and client the exact same project?\n  * Maybe this OnDeserialize call was meant for another GameObject? The sceneIds can easily get out of sync if the Hierarchy was modified only in the client OR the server. Try rebuilding both.\n\n{e}");
                result = false;
            }
            if (reader.Position != end)
            {
                Debug.LogWarning($"OnDeserialize was expected to read {size} instead of {reader.Position - (end - size)} bytes for object:{name} component={GetType()} netId={netId}.");
                reader.Position = end;
            }
            return result;
        }

        /// <summary>Weaved command sender: packs the arguments into a CommandMessage for the server.</summary>
        protected void SendCommandInternal(string functionFullName, int functionHashCode, NetworkWriter writer, int channelId, bool requiresAuthority = true)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError($"Command method '{functionFullName}' called on client but client is not active.");
                return;
            }
            if (!NetworkClient.ready)
            {
                Debug.LogWarning($"Command method '{functionFullName}' called on client but client is not ready.");
                return;
            }
            if (requiresAuthority && !isLocalPlayer && !isOwned)
            {
                Debug.LogWarning($"Command method '{functionFullName}' called on {name} without authority.", gameObject);
                return;
            }
            if (NetworkClient.connection == null)
            {
                Debug.LogError("Command method '" + functionFullName + "' called on client with no connection.");
                return;
            }
            CommandMessage message = new CommandMessage
            {
                netId = netId,
                componentIndex = ComponentIndex,
                functionHash = (ushort)functionHashCode,
                payload = writer.ToArraySegment()
            };
            NetworkClient.connection.Send(message, channelId);
        }

        /// <summary>Weaved ClientRpc sender: sends an RpcMessage to every ready observer.</summary>
        protected void SendRPCInternal(string functionFullName, int functionHashCode, NetworkWriter writer, int channelId, bool includeOwner)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError($"RPC Function {functionFullName} called without an active server.");
                return;
            }
            if (!isServer)
            {
                Debug.LogWarning($"ClientRpc {functionFullName} called on un-spawned object: {name}");
                return;
            }
            RpcMessage message = new RpcMessage
            {
                netId = netId,
                componentIndex = ComponentIndex,
                functionHash = (ushort)functionHashCode,
                payload = writer.ToArraySegment()
            };
            if (netIdentity.observers == null || netIdentity.observers.Count == 0)
            {
                return;
            }
            NetworkServer.SendToReadyObservers(netIdentity, message, includeOwner, channelId);
        }

        /// <summary>Weaved TargetRpc sender: sends an RpcMessage to one connection (the owner by default).</summary>
        protected void SendTargetRPCInternal(NetworkConnection conn, string functionFullName, int functionHashCode, NetworkWriter writer, int channelId)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError($"TargetRPC {functionFullName} was called on {name} when server not active.", gameObject);
                return;
            }
            if (!isServer)
            {
                Debug.LogWarning($"TargetRpc {functionFullName} called on {name} but that object has not been spawned or has been unspawned.", gameObject);
                return;
            }
            if (conn == null)
            {
                conn = connectionToClient;
            }
            if (conn == null)
            {
                Debug.LogError($"TargetRPC {functionFullName} can't be sent because it was given a null connection. Make sure [TargetRpc] methods are given a connection, or that the object has an owner.", gameObject);
                return;
            }
            if (!(conn is NetworkConnectionToClient))
            {
                Debug.LogError($"TargetRPC {functionFullName} called on {name} requires a NetworkConnectionToClient but was given {conn.GetType().Name}", gameObject);
                return;
            }
            RpcMessage message = new RpcMessage
            {
                netId = netId,
                componentIndex = ComponentIndex,
                functionHash = (ushort)functionHashCode,
                payload = writer.ToArraySegment()
            };
            conn.Send(message, channelId);
        }
    }
}
