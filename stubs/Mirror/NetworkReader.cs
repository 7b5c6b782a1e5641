// Stand-in for Mirror: NetworkReader, its extension readers, Reader<T> and the reader pool; decodes what NetworkWriter wrote.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    /// <summary>Static reader delegate for T, set by GeneratedNetworkCode.InitReadWriters.</summary>
    public static class Reader<T>
    {
        public static Func<NetworkReader, T> read;
    }

    /// <summary>Reads values back from a byte segment.</summary>
    public class NetworkReader
    {
        public const int AllocationLimit = 1024 * 1024 * 16;

        internal ArraySegment<byte> buffer;

        public int Position;

        public int Remaining => buffer.Count - Position;

        public int Capacity => buffer.Count;

        static NetworkReader()
        {
            BuiltinReadWriters.Init();
        }

        public NetworkReader(ArraySegment<byte> segment)
        {
            buffer = segment;
        }

        public NetworkReader(byte[] bytes)
        {
            buffer = new ArraySegment<byte>(bytes, 0, bytes.Length);
        }

        public void SetBuffer(ArraySegment<byte> segment)
        {
            buffer = segment;
            Position = 0;
        }

        public void SetBuffer(byte[] bytes)
        {
            SetBuffer(new ArraySegment<byte>(bytes, 0, bytes.Length));
        }

        void Need(int size)
        {
            if (Remaining < size)
            {
                throw new EndOfStreamException($"ReadBlittable<T> not enough data in buffer to read {size} bytes: {ToString()}");
            }
        }

        /// <summary>Reads a little-endian blittable value.</summary>
        public unsafe T ReadBlittable<T>() where T : unmanaged
        {
            int size = sizeof(T);
            Need(size);
            T value;
            fixed (byte* ptr = &buffer.Array[buffer.Offset + Position])
            {
                value = *(T*)ptr;
            }
            Position += size;
            return value;
        }

        internal T? ReadBlittableNullable<T>() where T : unmanaged
        {
            return ReadByte() != 0 ? ReadBlittable<T>() : default(T?);
        }

        public byte ReadByte() => ReadBlittable<byte>();

        public byte[] ReadBytes(byte[] bytes, int count)
        {
            if (bytes.Length < count)
            {
                throw new EndOfStreamException("ReadBytes can't read " + count + " + bytes because the passed byte[] only has length " + bytes.Length);
            }
            Need(count);
            Array.Copy(buffer.Array, buffer.Offset + Position, bytes, 0, count);
            Position += count;
            return bytes;
        }

        public ArraySegment<byte> ReadBytesSegment(int count)
        {
            Need(count);
            ArraySegment<byte> result = new ArraySegment<byte>(buffer.Array, buffer.Offset + Position, count);
            Position += count;
            return result;
        }

        /// <summary>Reads any type that has a Reader&lt;T&gt;.</summary>
        public T Read<T>()
        {
            Func<NetworkReader, T> readerDelegate = Reader<T>.read;
            // Mirror logs the missing-reader error as soon as Reader<T>.read is null. This stub
            // first tries GeneratedCodeLoader.EnsureLoaded and then BuiltinReadWriters.Generate
            // before it gives up.
            if (readerDelegate == null)
            {
                GeneratedCodeLoader.EnsureLoaded();
                readerDelegate = Reader<T>.read;
            }
            if (readerDelegate == null && BuiltinReadWriters.Generate<T>())
            {
                readerDelegate = Reader<T>.read;
            }
            if (readerDelegate == null)
            {
                Debug.LogError($"No reader found for {typeof(T)}. Use a type supported by Mirror or define a custom reader extension for {typeof(T)}.");
                return default;
            }
            return readerDelegate(this);
        }

        public override string ToString()
        {
            return $"[{BitConverter.ToString(buffer.Array, buffer.Offset, buffer.Count)} @ {Position}/{Capacity}]";
        }
    }

    /// <summary>The built-in readers, as in Mirror's NetworkReaderExtensions.</summary>
    public static class NetworkReaderExtensions
    {
        static readonly UTF8Encoding encoding = new UTF8Encoding(false, true);

        public static byte? ReadByteNullable(this NetworkReader reader) => reader.ReadBlittableNullable<byte>();
        public static sbyte ReadSByte(this NetworkReader reader) => reader.ReadBlittable<sbyte>();
        public static sbyte? ReadSByteNullable(this NetworkReader reader) => reader.ReadBlittableNullable<sbyte>();
        public static char ReadChar(this NetworkReader reader) => (char)reader.ReadBlittable<ushort>();
        public static char? ReadCharNullable(this NetworkReader reader) => (char?)reader.ReadBlittableNullable<ushort>();
        public static bool ReadBool(this NetworkReader reader) => reader.ReadBlittable<byte>() != 0;
        public static bool? ReadBoolNullable(this NetworkReader reader)
        {
            byte? value = reader.ReadBlittableNullable<byte>();
            return value.HasValue ? (value.Value != 0) : default(bool?);
        }
        public static short ReadShort(this NetworkReader reader) => reader.ReadBlittable<short>();
        public static short? ReadShortNullable(this NetworkReader reader) => reader.ReadBlittableNullable<short>();
        public static ushort ReadUShort(this NetworkReader reader) => reader.ReadBlittable<ushort>();
        public static ushort? ReadUShortNullable(this NetworkReader reader) => reader.ReadBlittableNullable<ushort>();
        public static int ReadInt(this NetworkReader reader) => reader.ReadBlittable<int>();
        public static int? ReadIntNullable(this NetworkReader reader) => reader.ReadBlittableNullable<int>();
        public static uint ReadUInt(this NetworkReader reader) => reader.ReadBlittable<uint>();
        public static uint? ReadUIntNullable(this NetworkReader reader) => reader.ReadBlittableNullable<uint>();
        public static long ReadLong(this NetworkReader reader) => reader.ReadBlittable<long>();
        public static long? ReadLongNullable(this NetworkReader reader) => reader.ReadBlittableNullable<long>();
        public static ulong ReadULong(this NetworkReader reader) => reader.ReadBlittable<ulong>();
        public static ulong? ReadULongNullable(this NetworkReader reader) => reader.ReadBlittableNullable<ulong>();
        public static float ReadFloat(this NetworkReader reader) => reader.ReadBlittable<float>();
        public static float? ReadFloatNullable(this NetworkReader reader) => reader.ReadBlittableNullable<float>();
        public static double ReadDouble(this NetworkReader reader) => reader.ReadBlittable<double>();
        public static double? ReadDoubleNullable(this NetworkReader reader) => reader.ReadBlittableNullable<double>();
        public static decimal ReadDecimal(this NetworkReader reader) => reader.ReadBlittable<decimal>();
        public static decimal? ReadDecimalNullable(this NetworkReader reader) => reader.ReadBlittableNullable<decimal>();
        public static Half ReadHalf(this NetworkReader reader) => BitConverter.UInt16BitsToHalf(reader.ReadBlittable<ushort>());

        public static int ReadVarInt(this NetworkReader reader) => (int)Compression.DecompressVarInt(reader);
        public static uint ReadVarUInt(this NetworkReader reader) => (uint)Compression.DecompressVarUInt(reader);
        public static long ReadVarLong(this NetworkReader reader) => Compression.DecompressVarInt(reader);
        public static ulong ReadVarULong(this NetworkReader reader) => Compression.DecompressVarUInt(reader);

        public static string ReadString(this NetworkReader reader)
        {
            ushort size = reader.ReadUShort();
            if (size == 0)
            {
                return null;
            }
            int realSize = size - 1;
            if (realSize > NetworkWriter.MaxStringLength)
            {
                throw new EndOfStreamException($"NetworkReader.ReadString - Value too long: {realSize} bytes. Limit is: {NetworkWriter.MaxStringLength} bytes");
            }
            ArraySegment<byte> data = reader.ReadBytesSegment(realSize);
            return encoding.GetString(data.Array, data.Offset, data.Count);
        }

        public static byte[] ReadBytesAndSize(this NetworkReader reader)
        {
            uint count = reader.ReadVarUInt();
            return count == 0 ? null : reader.ReadBytes(new byte[checked((int)(count - 1u))], checked((int)(count - 1u)));
        }

        public static byte[] ReadBytes(this NetworkReader reader, int count)
        {
            return reader.ReadBytes(new byte[count], count);
        }

        public static ArraySegment<byte> ReadArraySegmentAndSize(this NetworkReader reader)
        {
            uint count = reader.ReadVarUInt();
            return count == 0 ? default : reader.ReadBytesSegment(checked((int)(count - 1u)));
        }

        public static Vector2 ReadVector2(this NetworkReader reader) => new Vector2(reader.ReadFloat(), reader.ReadFloat());
        public static Vector2? ReadVector2Nullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadVector2() : default(Vector2?);
        public static Vector3 ReadVector3(this NetworkReader reader) => new Vector3(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Vector3? ReadVector3Nullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadVector3() : default(Vector3?);
        public static Vector4 ReadVector4(this NetworkReader reader) => new Vector4(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Vector4? ReadVector4Nullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadVector4() : default(Vector4?);
        public static Vector2Int ReadVector2Int(this NetworkReader reader) => new Vector2Int(reader.ReadInt(), reader.ReadInt());
        public static Vector2Int? ReadVector2IntNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadVector2Int() : default(Vector2Int?);
        public static Vector3Int ReadVector3Int(this NetworkReader reader) => new Vector3Int(reader.ReadInt(), reader.ReadInt(), reader.ReadInt());
        public static Vector3Int? ReadVector3IntNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadVector3Int() : default(Vector3Int?);
        public static Color ReadColor(this NetworkReader reader) => new Color(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Color? ReadColorNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadColor() : default(Color?);
        public static Color32 ReadColor32(this NetworkReader reader) => new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
        public static Color32? ReadColor32Nullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadColor32() : default(Color32?);
        public static Quaternion ReadQuaternion(this NetworkReader reader) => new Quaternion(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Quaternion? ReadQuaternionNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadQuaternion() : default(Quaternion?);
        public static Rect ReadRect(this NetworkReader reader) => new Rect(reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat(), reader.ReadFloat());
        public static Rect? ReadRectNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadRect() : default(Rect?);
        public static Plane ReadPlane(this NetworkReader reader) => new Plane(reader.ReadVector3(), reader.ReadFloat());
        public static Plane? ReadPlaneNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadPlane() : default(Plane?);
        public static Ray ReadRay(this NetworkReader reader) => new Ray(reader.ReadVector3(), reader.ReadVector3());
        public static Ray? ReadRayNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadRay() : default(Ray?);

        public static LayerMask ReadLayerMask(this NetworkReader reader)
        {
            LayerMask layerMask = default;
            layerMask.value = reader.ReadVarInt();
            return layerMask;
        }

        public static LayerMask? ReadLayerMaskNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadLayerMask() : default(LayerMask?);

        public static Matrix4x4 ReadMatrix4x4(this NetworkReader reader)
        {
            Matrix4x4 value = default;
            for (int i = 0; i < 16; i++)
            {
                value[i] = reader.ReadFloat();
            }
            return value;
        }

        public static Matrix4x4? ReadMatrix4x4Nullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadMatrix4x4() : default(Matrix4x4?);

        public static Guid ReadGuid(this NetworkReader reader) => new Guid(reader.ReadBytes(16));
        public static Guid? ReadGuidNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadGuid() : default(Guid?);

        /// <summary>Looks the netId up among the spawned objects (server first, then client).</summary>
        public static NetworkIdentity ReadNetworkIdentity(this NetworkReader reader)
        {
            uint netId = reader.ReadVarUInt();
            if (netId == 0)
            {
                return null;
            }
            return Utils.GetSpawnedInServerOrClient(netId);
        }

        public static NetworkBehaviour ReadNetworkBehaviour(this NetworkReader reader)
        {
            uint netId = reader.ReadVarUInt();
            if (netId == 0)
            {
                return null;
            }
            byte componentIndex = reader.ReadByte();
            NetworkIdentity identity = Utils.GetSpawnedInServerOrClient(netId);
            return identity != null ? identity.NetworkBehaviours[componentIndex] : null;
        }

        public static T ReadNetworkBehaviour<T>(this NetworkReader reader) where T : NetworkBehaviour
        {
            return reader.ReadNetworkBehaviour() as T;
        }

        public static NetworkBehaviourSyncVar ReadNetworkBehaviourSyncVar(this NetworkReader reader)
        {
            uint netId = reader.ReadVarUInt();
            byte componentIndex = default;
            if (netId != 0)
            {
                componentIndex = reader.ReadByte();
            }
            return new NetworkBehaviourSyncVar(netId, componentIndex);
        }

        public static Transform ReadTransform(this NetworkReader reader)
        {
            NetworkIdentity networkIdentity = reader.ReadNetworkIdentity();
            return networkIdentity != null ? networkIdentity.transform : null;
        }

        public static GameObject ReadGameObject(this NetworkReader reader)
        {
            NetworkIdentity identity = reader.ReadNetworkIdentity();
            return identity != null ? identity.gameObject : null;
        }

        public static Uri ReadUri(this NetworkReader reader)
        {
            string uriString = reader.ReadString();
            return string.IsNullOrWhiteSpace(uriString) ? null : new Uri(uriString);
        }

        public static Texture2D ReadTexture2D(this NetworkReader reader)
        {
            short width = reader.ReadShort();
            if (width == -1)
            {
                return null;
            }
            short height = reader.ReadShort();
            Texture2D texture2D = new Texture2D(width, height);
            Color32[] pixels = reader.ReadArray<Color32>();
            texture2D.SetPixels32(pixels);
            texture2D.Apply();
            return texture2D;
        }

        public static Sprite ReadSprite(this NetworkReader reader)
        {
            Texture2D texture = reader.ReadTexture2D();
            if (texture == null)
            {
                return null;
            }
            return Sprite.Create(texture, reader.ReadRect(), reader.ReadVector2());
        }

        public static DateTime ReadDateTime(this NetworkReader reader) => DateTime.FromOADate(reader.ReadDouble());
        public static DateTime? ReadDateTimeNullable(this NetworkReader reader) => reader.ReadBool() ? reader.ReadDateTime() : default(DateTime?);

        static int ReadCount(NetworkReader reader)
        {
            uint length = reader.ReadVarUInt();
            if (length == 0)
            {
                return -1;
            }
            int count = checked((int)(length - 1u));
            if (count > NetworkReader.AllocationLimit)
            {
                throw new EndOfStreamException($"NetworkReader attempted to allocate {count} items, which is larger than the allowed limit of {NetworkReader.AllocationLimit}.");
            }
            return count;
        }

        public static T[] ReadArray<T>(this NetworkReader reader)
        {
            int count = ReadCount(reader);
            if (count < 0)
            {
                return null;
            }
            T[] result = new T[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = reader.Read<T>();
            }
            return result;
        }
    }

    /// <summary>A pooled reader; dispose (or Return) to give it back.</summary>
    public class NetworkReaderPooled : NetworkReader, IDisposable
    {
        internal NetworkReaderPooled(byte[] bytes) : base(bytes) { }
        internal NetworkReaderPooled(ArraySegment<byte> segment) : base(segment) { }
        public void Dispose() => NetworkReaderPool.Return(this);
    }

    public static class NetworkReaderPool
    {
        static readonly Stack<NetworkReaderPooled> pool = new Stack<NetworkReaderPooled>();

        public static int Count => pool.Count;

        public static NetworkReaderPooled Get(byte[] bytes)
        {
            NetworkReaderPooled reader = pool.Count > 0 ? pool.Pop() : new NetworkReaderPooled(bytes);
            reader.SetBuffer(bytes);
            return reader;
        }

        public static NetworkReaderPooled Get(ArraySegment<byte> segment)
        {
            NetworkReaderPooled reader = pool.Count > 0 ? pool.Pop() : new NetworkReaderPooled(segment);
            reader.SetBuffer(segment);
            return reader;
        }

        public static void Return(NetworkReaderPooled reader)
        {
            // This stub ignores a reader that is already in the pool, so disposing one twice
            // leaves a single entry. Mirror's pool pushes without checking. The Contains call
            // scans the whole stack on every return.
            if (reader != null && !pool.Contains(reader))
            {
                pool.Push(reader);
            }
        }
    }
}
