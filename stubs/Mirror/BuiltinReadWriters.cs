// Stand-in for Mirror: the writer/reader delegates the weaver would generate for Mirror's own types, and the
// loader that runs the game's GeneratedNetworkCode.InitReadWriters (Unity runs it before the first scene).
using System;
using System.Reflection;
using Mirror.Discovery;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Fills Mirror's static Writer&lt;T&gt;.write and Reader&lt;T&gt;.read delegates for built-in
    /// values and Mirror's own message structs, and on request for NetworkBehaviour and enum types,
    /// never replacing a delegate that is already set; GeneratedCodeLoader runs the game's
    /// generated InitReadWriters by reflection.
    /// </summary>
    internal static class BuiltinReadWriters
    {
        static bool initialized;

        /// <summary>Sets the delegates Mirror itself needs, leaving any already set in place.</summary>
        internal static void Init()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;

            Set((w, v) => w.WriteByte(v), r => r.ReadByte());
            Set((w, v) => w.WriteSByte(v), r => r.ReadSByte());
            Set((w, v) => w.WriteChar(v), r => r.ReadChar());
            Set((w, v) => w.WriteBool(v), r => r.ReadBool());
            Set((w, v) => w.WriteShort(v), r => r.ReadShort());
            Set((w, v) => w.WriteUShort(v), r => r.ReadUShort());
            Set((w, v) => w.WriteVarInt(v), r => r.ReadVarInt());
            Set((w, v) => w.WriteVarUInt(v), r => r.ReadVarUInt());
            Set((w, v) => w.WriteVarLong(v), r => r.ReadVarLong());
            Set((w, v) => w.WriteVarULong(v), r => r.ReadVarULong());
            Set((w, v) => w.WriteFloat(v), r => r.ReadFloat());
            Set((w, v) => w.WriteDouble(v), r => r.ReadDouble());
            Set((w, v) => w.WriteDecimal(v), r => r.ReadDecimal());
            Set((w, v) => w.WriteString(v), r => r.ReadString());
            Set<byte[]>((w, v) => w.WriteBytesAndSize(v), r => r.ReadBytesAndSize());
            Set((w, v) => w.WriteArraySegmentAndSize(v), r => r.ReadArraySegmentAndSize());
            Set((w, v) => w.WriteVector2(v), r => r.ReadVector2());
            Set((w, v) => w.WriteVector3(v), r => r.ReadVector3());
            Set((w, v) => w.WriteVector4(v), r => r.ReadVector4());
            Set((w, v) => w.WriteVector2Int(v), r => r.ReadVector2Int());
            Set((w, v) => w.WriteVector3Int(v), r => r.ReadVector3Int());
            Set((w, v) => w.WriteColor(v), r => r.ReadColor());
            Set((w, v) => w.WriteColor32(v), r => r.ReadColor32());
            Set((w, v) => w.WriteQuaternion(v), r => r.ReadQuaternion());
            Set((w, v) => w.WriteRect(v), r => r.ReadRect());
            Set((w, v) => w.WriteGuid(v), r => r.ReadGuid());
            Set((w, v) => w.WriteNetworkIdentity(v), r => r.ReadNetworkIdentity());
            Set((w, v) => w.WriteNetworkBehaviour(v), r => r.ReadNetworkBehaviour());
            Set((w, v) => w.WriteGameObject(v), r => r.ReadGameObject());
            Set((w, v) => w.WriteTransform(v), r => r.ReadTransform());
            Set((w, v) => w.WriteUri(v), r => r.ReadUri());
            Set((w, v) => w.WriteDateTime(v), r => r.ReadDateTime());

            Set<ReadyMessage>((w, v) => { }, r => default);
            Set<NotReadyMessage>((w, v) => { }, r => default);
            Set<AddPlayerMessage>((w, v) => { }, r => default);
            Set<ObjectSpawnStartedMessage>((w, v) => { }, r => default);
            Set<ObjectSpawnFinishedMessage>((w, v) => { }, r => default);
            Set<TimeSnapshotMessage>((w, v) => { }, r => default);
            Set<ServerRequest>((w, v) => { }, r => default);
            Set((w, v) =>
            {
                w.WriteString(v.sceneName);
                w.WriteByte((byte)v.sceneOperation);
                w.WriteBool(v.customHandling);
            }, r => new SceneMessage { sceneName = r.ReadString(), sceneOperation = (SceneOperation)r.ReadByte(), customHandling = r.ReadBool() });
            Set((w, v) =>
            {
                w.WriteVarUInt(v.netId);
                w.WriteByte(v.componentIndex);
                w.WriteUShort(v.functionHash);
                w.WriteArraySegmentAndSize(v.payload);
            }, r => new CommandMessage { netId = r.ReadVarUInt(), componentIndex = r.ReadByte(), functionHash = r.ReadUShort(), payload = r.ReadArraySegmentAndSize() });
            Set((w, v) =>
            {
                w.WriteVarUInt(v.netId);
                w.WriteByte(v.componentIndex);
                w.WriteUShort(v.functionHash);
                w.WriteArraySegmentAndSize(v.payload);
            }, r => new RpcMessage { netId = r.ReadVarUInt(), componentIndex = r.ReadByte(), functionHash = r.ReadUShort(), payload = r.ReadArraySegmentAndSize() });
            Set((w, v) =>
            {
                w.WriteVarUInt(v.netId);
                w.WriteByte((byte)v.spawnFlags);
                w.WriteVarULong(v.sceneId);
                w.WriteVarUInt(v.assetId);
                w.WriteVector3(v.position);
                w.WriteQuaternion(v.rotation);
                w.WriteVector3(v.scale);
                w.WriteArraySegmentAndSize(v.payload);
            }, r => new SpawnMessage
            {
                netId = r.ReadVarUInt(),
                spawnFlags = (SpawnFlags)r.ReadByte(),
                sceneId = r.ReadVarULong(),
                assetId = r.ReadVarUInt(),
                position = r.ReadVector3(),
                rotation = r.ReadQuaternion(),
                scale = r.ReadVector3(),
                payload = r.ReadArraySegmentAndSize()
            });
            Set((w, v) =>
            {
                w.WriteVarUInt(v.netId);
                w.WriteByte((byte)v.spawnFlags);
            }, r => new ChangeOwnerMessage { netId = r.ReadVarUInt(), spawnFlags = (SpawnFlags)r.ReadByte() });
            Set((w, v) => w.WriteVarUInt(v.netId), r => new ObjectDestroyMessage { netId = r.ReadVarUInt() });
            Set((w, v) => w.WriteVarUInt(v.netId), r => new ObjectHideMessage { netId = r.ReadVarUInt() });
            Set((w, v) =>
            {
                w.WriteVarUInt(v.netId);
                w.WriteArraySegmentAndSize(v.payload);
            }, r => new EntityStateMessage { netId = r.ReadVarUInt(), payload = r.ReadArraySegmentAndSize() });
            Set((w, v) =>
            {
                w.WriteDouble(v.localTime);
                w.WriteDouble(v.predictedTimeAdjusted);
            }, r => new NetworkPingMessage { localTime = r.ReadDouble(), predictedTimeAdjusted = r.ReadDouble() });
            Set((w, v) =>
            {
                w.WriteDouble(v.localTime);
                w.WriteDouble(v.predictionErrorUnadjusted);
                w.WriteDouble(v.predictionErrorAdjusted);
            }, r => new NetworkPongMessage { localTime = r.ReadDouble(), predictionErrorUnadjusted = r.ReadDouble(), predictionErrorAdjusted = r.ReadDouble() });
            Set((w, v) =>
            {
                w.WriteUri(v.uri);
                w.WriteVarLong(v.serverId);
            }, r => new ServerResponse { uri = r.ReadUri(), serverId = r.ReadVarLong() });
        }

        /// <summary>
        /// What Mirror's weaver generates for a type of a SyncVar or remote call that the game's generated code has
        /// no writer for: a NetworkBehaviour goes as its netId and component index, an enum as its underlying number.
        /// False for any other type.
        /// </summary>
        internal static bool Generate<T>()
        {
            Type type = typeof(T);
            if (typeof(NetworkBehaviour).IsAssignableFrom(type))
            {
                Set<T>((w, v) => w.WriteNetworkBehaviour(v as NetworkBehaviour), r => r.ReadNetworkBehaviour() is T behaviour ? behaviour : default);
                return true;
            }
            if (type.IsEnum)
            {
                typeof(BuiltinReadWriters).GetMethod(nameof(SetEnum), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(type, Enum.GetUnderlyingType(type)).Invoke(null, null);
                return true;
            }
            return false;
        }

        static void SetEnum<T, U>()
        {
            Set<T>((w, v) => w.Write((U)(object)v), r => (T)(object)r.Read<U>());
        }

        static void Set<T>(Action<NetworkWriter, T> write, Func<NetworkReader, T> read)
        {
            if (Writer<T>.write == null)
            {
                Writer<T>.write = write;
            }
            if (Reader<T>.read == null)
            {
                Reader<T>.read = read;
            }
        }
    }

    /// <summary>Finds Mirror.GeneratedNetworkCode in the loaded assemblies and runs its InitReadWriters once.</summary>
    public static class GeneratedCodeLoader
    {
        static bool loaded;

        /// <summary>
        /// Only the first loaded assembly that holds Mirror.GeneratedNetworkCode is run, and only
        /// when this method is called, whereas Unity runs each woven assembly's InitReadWriters by
        /// itself at startup. Once a match is found, loaded stays true even if InitReadWriters
        /// throws, so a failed run is logged and not retried.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (loaded)
            {
                return;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type;
                try
                {
                    type = assembly.GetType("Mirror.GeneratedNetworkCode", false);
                }
                catch (Exception)
                {
                    continue;
                }
                MethodInfo init = type?.GetMethod("InitReadWriters", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (init == null)
                {
                    continue;
                }
                loaded = true;
                try
                {
                    init.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                return;
            }
        }
    }
}
