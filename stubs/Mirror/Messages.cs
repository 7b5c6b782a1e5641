// Stand-in for Mirror: NetworkMessage, the built-in messages and how messages are packed with their id.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    /// <summary>Marks a struct as a message that connections send.</summary>
    public interface NetworkMessage
    {
    }

    public struct ReadyMessage : NetworkMessage
    {
    }

    public struct NotReadyMessage : NetworkMessage
    {
    }

    public struct AddPlayerMessage : NetworkMessage
    {
    }

    public enum SceneOperation : byte
    {
        Normal,
        LoadAdditive,
        UnloadAdditive
    }

    public struct SceneMessage : NetworkMessage
    {
        public string sceneName;
        public SceneOperation sceneOperation;
        public bool customHandling;
    }

    public struct CommandMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public ArraySegment<byte> payload;
    }

    public struct RpcMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public ushort functionHash;
        public ArraySegment<byte> payload;
    }

    [Flags]
    public enum SpawnFlags : byte
    {
        None = 0,
        isOwner = 1 << 0,
        isLocalPlayer = 1 << 1
    }

    public struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public SpawnFlags spawnFlags;
        public ulong sceneId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        public ArraySegment<byte> payload;

        public bool isOwner
        {
            get => (spawnFlags & SpawnFlags.isOwner) != 0;
            set => spawnFlags = value ? spawnFlags | SpawnFlags.isOwner : spawnFlags & ~SpawnFlags.isOwner;
        }

        public bool isLocalPlayer
        {
            get => (spawnFlags & SpawnFlags.isLocalPlayer) != 0;
            set => spawnFlags = value ? spawnFlags | SpawnFlags.isLocalPlayer : spawnFlags & ~SpawnFlags.isLocalPlayer;
        }
    }

    public struct ChangeOwnerMessage : NetworkMessage
    {
        public uint netId;
        public SpawnFlags spawnFlags;

        public bool isOwner
        {
            get => (spawnFlags & SpawnFlags.isOwner) != 0;
            set => spawnFlags = value ? spawnFlags | SpawnFlags.isOwner : spawnFlags & ~SpawnFlags.isOwner;
        }

        public bool isLocalPlayer
        {
            get => (spawnFlags & SpawnFlags.isLocalPlayer) != 0;
            set => spawnFlags = value ? spawnFlags | SpawnFlags.isLocalPlayer : spawnFlags & ~SpawnFlags.isLocalPlayer;
        }
    }

    public struct ObjectSpawnStartedMessage : NetworkMessage
    {
    }

    public struct ObjectSpawnFinishedMessage : NetworkMessage
    {
    }

    public struct ObjectDestroyMessage : NetworkMessage
    {
        public uint netId;
    }

    public struct ObjectHideMessage : NetworkMessage
    {
        public uint netId;
    }

    public struct EntityStateMessage : NetworkMessage
    {
        public uint netId;
        public ArraySegment<byte> payload;
    }

    public struct NetworkPingMessage : NetworkMessage
    {
        public double localTime;
        public double predictedTimeAdjusted;
    }

    public struct NetworkPongMessage : NetworkMessage
    {
        public double localTime;
        public double predictionErrorUnadjusted;
        public double predictionErrorAdjusted;
    }

    public struct TimeSnapshotMessage : NetworkMessage
    {
    }

    /// <summary>A NetworkBehaviour reference held as netId and component index.</summary>
    public struct NetworkBehaviourSyncVar : IEquatable<NetworkBehaviourSyncVar>
    {
        public uint netId;
        public byte componentIndex;

        public NetworkBehaviourSyncVar(uint netId, int componentIndex)
        {
            this.netId = netId;
            this.componentIndex = (byte)componentIndex;
        }

        public bool Equals(NetworkBehaviourSyncVar other) => other.netId == netId && other.componentIndex == componentIndex;

        public bool Equals(uint netId, int componentIndex) => this.netId == netId && this.componentIndex == componentIndex;

        public override string ToString() => $"[netId:{netId} compIndex:{componentIndex}]";
    }

    /// <summary>Message ids and packing: a ushort id, then the message's own bytes.</summary>
    public static class NetworkMessages
    {
        public const int IdSize = sizeof(ushort);

        /// <summary>Message type names by id, for logs.</summary>
        public static readonly Dictionary<ushort, Type> Lookup = new Dictionary<ushort, Type>();

        public static ushort GetId<T>() where T : struct, NetworkMessage => NetworkMessageId<T>.Id;

        public static void Pack<T>(T message, NetworkWriter writer) where T : struct, NetworkMessage
        {
            writer.WriteUShort(NetworkMessageId<T>.Id);
            writer.Write(message);
        }

        public static bool UnpackId(NetworkReader reader, out ushort messageId)
        {
            try
            {
                messageId = reader.ReadUShort();
                return true;
            }
            catch (System.IO.EndOfStreamException)
            {
                messageId = 0;
                return false;
            }
        }
    }

    /// <summary>The id of message type T: the stable hash of its full name.</summary>
    public static class NetworkMessageId<T> where T : struct, NetworkMessage
    {
        public static readonly ushort Id = CalculateId();

        static ushort CalculateId()
        {
            ushort id = (ushort)typeof(T).FullName.GetStableHashCode();
            NetworkMessages.Lookup[id] = typeof(T);
            return id;
        }
    }

    /// <summary>NetworkTransform's snapshot record (only its serializer is called).</summary>
    public struct SyncData
    {
        public byte changedDataByte;
        public Vector3 position;
        public Quaternion quatRotation;
        public Vector3 scale;
    }

    public static class SyncDataReaderWriter
    {
        /// <summary>
        /// This stub writes the changed byte and then all of position, rotation and scale every
        /// time, whatever the byte says, and ReadSyncData reads them back the same way; Mirror's
        /// own SyncData writer writes only the parts that byte marks as changed.
        /// </summary>
        public static void WriteSyncData(this NetworkWriter writer, SyncData syncData)
        {
            writer.WriteByte(syncData.changedDataByte);
            writer.WriteVector3(syncData.position);
            writer.WriteQuaternion(syncData.quatRotation);
            writer.WriteVector3(syncData.scale);
        }

        public static SyncData ReadSyncData(this NetworkReader reader)
        {
            return new SyncData
            {
                changedDataByte = reader.ReadByte(),
                position = reader.ReadVector3(),
                quatRotation = reader.ReadQuaternion(),
                scale = reader.ReadVector3()
            };
        }
    }

    /// <summary>PredictedRigidbody's state record (only its serializer is called).</summary>
    public struct PredictedSyncData
    {
        public float deltaTime;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public static class PredictedSyncDataReadWrite
    {
        public static void WritePredictedSyncData(this NetworkWriter writer, PredictedSyncData data)
        {
            writer.WriteFloat(data.deltaTime);
            writer.WriteVector3(data.position);
            writer.WriteQuaternion(data.rotation);
            writer.WriteVector3(data.velocity);
            writer.WriteVector3(data.angularVelocity);
        }

        public static PredictedSyncData ReadPredictedSyncData(this NetworkReader reader)
        {
            return new PredictedSyncData
            {
                deltaTime = reader.ReadFloat(),
                position = reader.ReadVector3(),
                rotation = reader.ReadQuaternion(),
                velocity = reader.ReadVector3(),
                angularVelocity = reader.ReadVector3()
            };
        }
    }

    public static class Extensions
    {
        /// <summary>FNV-1a over the string's chars, as Mirror hashes names.</summary>
        public static int GetStableHashCode(this string text)
        {
            unchecked
            {
                uint hash = 0x811c9dc5;
                uint prime = 0x1000193;
                for (int i = 0; i < text.Length; ++i)
                {
                    byte value = (byte)text[i];
                    hash ^= value;
                    hash *= prime;
                }
                return (int)hash;
            }
        }
    }

    public static class Utils
    {
        public static NetworkIdentity GetSpawnedInServerOrClient(uint netId)
        {
            if (NetworkServer.active)
            {
                NetworkServer.spawned.TryGetValue(netId, out NetworkIdentity entry);
                return entry;
            }
            if (NetworkClient.active)
            {
                NetworkClient.spawned.TryGetValue(netId, out NetworkIdentity entry);
                return entry;
            }
            return null;
        }
    }
}
