// Stand-in for Mirror: NetworkWriter, its extension writers, Writer<T> and the writer pool; encodes for real.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Mirror
{
    /// <summary>Static writer delegate for T, set by GeneratedNetworkCode.InitReadWriters.</summary>
    public static class Writer<T>
    {
        public static Action<NetworkWriter, T> write;
    }

    /// <summary>A growing byte buffer that values are written into.</summary>
    public class NetworkWriter
    {
        public const int MaxStringLength = 1024 * 32;
        public const int DefaultCapacity = 1500;

        internal byte[] buffer = new byte[DefaultCapacity];

        public int Position;

        public int Capacity => buffer.Length;

        static NetworkWriter()
        {
            BuiltinReadWriters.Init();
        }

        public void Reset()
        {
            Position = 0;
        }

        internal void EnsureCapacity(int value)
        {
            if (buffer.Length < value)
            {
                int capacity = Math.Max(value, buffer.Length * 2);
                Array.Resize(ref buffer, capacity);
            }
        }

        public byte[] ToArray()
        {
            byte[] data = new byte[Position];
            Array.Copy(buffer, 0, data, 0, Position);
            return data;
        }

        public ArraySegment<byte> ToArraySegment()
        {
            return new ArraySegment<byte>(buffer, 0, Position);
        }

        public static implicit operator ArraySegment<byte>(NetworkWriter w) => w.ToArraySegment();

        public void WriteByte(byte value)
        {
            EnsureCapacity(Position + 1);
            buffer[Position++] = value;
        }

        public void WriteBytes(byte[] array, int offset, int count)
        {
            EnsureCapacity(Position + count);
            Array.Copy(array, offset, buffer, Position, count);
            Position += count;
        }

        /// <summary>Writes a little-endian blittable value.</summary>
        public unsafe void WriteBlittable<T>(T value) where T : unmanaged
        {
            int size = sizeof(T);
            EnsureCapacity(Position + size);
            fixed (byte* ptr = &buffer[Position])
            {
                *(T*)ptr = value;
            }
            Position += size;
        }

        internal void WriteBlittableNullable<T>(T? value) where T : unmanaged
        {
            WriteByte((byte)(value.HasValue ? 1 : 0));
            if (value.HasValue)
            {
                WriteBlittable(value.Value);
            }
        }

        /// <summary>Writes any type that has a Writer&lt;T&gt;.</summary>
        public void Write<T>(T value)
        {
            Action<NetworkWriter, T> writeDelegate = Writer<T>.write;
            if (writeDelegate == null)
            {
                // Before logging the error, this stub calls GeneratedCodeLoader.EnsureLoaded and
                // then BuiltinReadWriters.Generate<T>, and reads Writer<T>.write again after each
                // call. Mirror reads Writer<T>.write once and logs as soon as it is null.
                GeneratedCodeLoader.EnsureLoaded();
                writeDelegate = Writer<T>.write;
            }
            if (writeDelegate == null && BuiltinReadWriters.Generate<T>())
            {
                writeDelegate = Writer<T>.write;
            }
            if (writeDelegate == null)
            {
                Debug.LogError($"No Writer found for {typeof(T)}. Use a type supported by Mirror or define a custom Writer");
                return;
            }
            writeDelegate(this, value);
        }

        public override string ToString()
        {
            return $"[{BitConverter.ToString(buffer, 0, Position)} @ {Position}/{Capacity}]";
        }
    }

    /// <summary>The built-in writers, as in Mirror's NetworkWriterExtensions.</summary>
    public static class NetworkWriterExtensions
    {
        static readonly UTF8Encoding encoding = new UTF8Encoding(false, true);

        public static void WriteByteNullable(this NetworkWriter writer, byte? value) => writer.WriteBlittableNullable(value);
        public static void WriteSByte(this NetworkWriter writer, sbyte value) => writer.WriteBlittable(value);
        public static void WriteSByteNullable(this NetworkWriter writer, sbyte? value) => writer.WriteBlittableNullable(value);
        public static void WriteChar(this NetworkWriter writer, char value) => writer.WriteBlittable((ushort)value);
        public static void WriteCharNullable(this NetworkWriter writer, char? value) => writer.WriteBlittableNullable<ushort>((ushort?)value);
        public static void WriteBool(this NetworkWriter writer, bool value) => writer.WriteBlittable((byte)(value ? 1 : 0));
        public static void WriteBoolNullable(this NetworkWriter writer, bool? value) => writer.WriteBlittableNullable<byte>(value.HasValue ? (byte)(value.Value ? 1 : 0) : new byte?());
        public static void WriteShort(this NetworkWriter writer, short value) => writer.WriteBlittable(value);
        public static void WriteShortNullable(this NetworkWriter writer, short? value) => writer.WriteBlittableNullable(value);
        public static void WriteUShort(this NetworkWriter writer, ushort value) => writer.WriteBlittable(value);
        public static void WriteUShortNullable(this NetworkWriter writer, ushort? value) => writer.WriteBlittableNullable(value);
        public static void WriteInt(this NetworkWriter writer, int value) => writer.WriteBlittable(value);
        public static void WriteIntNullable(this NetworkWriter writer, int? value) => writer.WriteBlittableNullable(value);
        public static void WriteUInt(this NetworkWriter writer, uint value) => writer.WriteBlittable(value);
        public static void WriteUIntNullable(this NetworkWriter writer, uint? value) => writer.WriteBlittableNullable(value);
        public static void WriteLong(this NetworkWriter writer, long value) => writer.WriteBlittable(value);
        public static void WriteLongNullable(this NetworkWriter writer, long? value) => writer.WriteBlittableNullable(value);
        public static void WriteULong(this NetworkWriter writer, ulong value) => writer.WriteBlittable(value);
        public static void WriteULongNullable(this NetworkWriter writer, ulong? value) => writer.WriteBlittableNullable(value);
        public static void WriteFloat(this NetworkWriter writer, float value) => writer.WriteBlittable(value);
        public static void WriteFloatNullable(this NetworkWriter writer, float? value) => writer.WriteBlittableNullable(value);
        public static void WriteDouble(this NetworkWriter writer, double value) => writer.WriteBlittable(value);
        public static void WriteDoubleNullable(this NetworkWriter writer, double? value) => writer.WriteBlittableNullable(value);
        public static void WriteDecimal(this NetworkWriter writer, decimal value) => writer.WriteBlittable(value);
        public static void WriteDecimalNullable(this NetworkWriter writer, decimal? value) => writer.WriteBlittableNullable(value);
        public static void WriteHalf(this NetworkWriter writer, Half value) => writer.WriteBlittable(BitConverter.HalfToUInt16Bits(value));

        public static void WriteVarInt(this NetworkWriter writer, int value) => Compression.CompressVarInt(writer, value);
        public static void WriteVarUInt(this NetworkWriter writer, uint value) => Compression.CompressVarUInt(writer, value);
        public static void WriteVarLong(this NetworkWriter writer, long value) => Compression.CompressVarInt(writer, value);
        public static void WriteVarULong(this NetworkWriter writer, ulong value) => Compression.CompressVarUInt(writer, value);

        /// <summary>Length+1 as ushort (0 for null), then the UTF-8 bytes.</summary>
        public static void WriteString(this NetworkWriter writer, string value)
        {
            if (value == null)
            {
                writer.WriteUShort(0);
                return;
            }
            byte[] bytes = encoding.GetBytes(value);
            if (bytes.Length > NetworkWriter.MaxStringLength)
            {
                throw new IndexOutOfRangeException($"NetworkWriter.WriteString - Value too long: {bytes.Length} bytes. Limit: {NetworkWriter.MaxStringLength} bytes");
            }
            writer.WriteUShort(checked((ushort)(bytes.Length + 1)));
            writer.WriteBytes(bytes, 0, bytes.Length);
        }

        public static void WriteBytesAndSize(this NetworkWriter writer, byte[] buffer)
        {
            writer.WriteBytesAndSize(buffer, 0, buffer != null ? buffer.Length : 0);
        }

        /// <summary>Count+1 as var uint (0 for null), then the bytes.</summary>
        public static void WriteBytesAndSize(this NetworkWriter writer, byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                writer.WriteVarUInt(0u);
                return;
            }
            writer.WriteVarUInt(checked((uint)count) + 1u);
            writer.WriteBytes(buffer, offset, count);
        }

        public static void WriteArraySegmentAndSize(this NetworkWriter writer, ArraySegment<byte> segment)
        {
            writer.WriteBytesAndSize(segment.Array, segment.Offset, segment.Count);
        }

        public static void WriteVector2(this NetworkWriter writer, Vector2 value)
        {
            writer.WriteFloat(value.x);
            writer.WriteFloat(value.y);
        }

        public static void WriteVector2Nullable(this NetworkWriter writer, Vector2? value) => WriteNullable(writer, value, WriteVector2);

        public static void WriteVector3(this NetworkWriter writer, Vector3 value)
        {
            writer.WriteFloat(value.x);
            writer.WriteFloat(value.y);
            writer.WriteFloat(value.z);
        }

        public static void WriteVector3Nullable(this NetworkWriter writer, Vector3? value) => WriteNullable(writer, value, WriteVector3);

        public static void WriteVector4(this NetworkWriter writer, Vector4 value)
        {
            writer.WriteFloat(value.x);
            writer.WriteFloat(value.y);
            writer.WriteFloat(value.z);
            writer.WriteFloat(value.w);
        }

        public static void WriteVector4Nullable(this NetworkWriter writer, Vector4? value) => WriteNullable(writer, value, WriteVector4);

        public static void WriteVector2Int(this NetworkWriter writer, Vector2Int value)
        {
            writer.WriteInt(value.x);
            writer.WriteInt(value.y);
        }

        public static void WriteVector2IntNullable(this NetworkWriter writer, Vector2Int? value) => WriteNullable(writer, value, WriteVector2Int);

        public static void WriteVector3Int(this NetworkWriter writer, Vector3Int value)
        {
            writer.WriteInt(value.x);
            writer.WriteInt(value.y);
            writer.WriteInt(value.z);
        }

        public static void WriteVector3IntNullable(this NetworkWriter writer, Vector3Int? value) => WriteNullable(writer, value, WriteVector3Int);

        public static void WriteColor(this NetworkWriter writer, Color value)
        {
            writer.WriteFloat(value.r);
            writer.WriteFloat(value.g);
            writer.WriteFloat(value.b);
            writer.WriteFloat(value.a);
        }

        public static void WriteColorNullable(this NetworkWriter writer, Color? value) => WriteNullable(writer, value, WriteColor);

        public static void WriteColor32(this NetworkWriter writer, Color32 value)
        {
            writer.WriteByte(value.r);
            writer.WriteByte(value.g);
            writer.WriteByte(value.b);
            writer.WriteByte(value.a);
        }

        public static void WriteColor32Nullable(this NetworkWriter writer, Color32? value) => WriteNullable(writer, value, WriteColor32);

        public static void WriteQuaternion(this NetworkWriter writer, Quaternion value)
        {
            writer.WriteFloat(value.x);
            writer.WriteFloat(value.y);
            writer.WriteFloat(value.z);
            writer.WriteFloat(value.w);
        }

        public static void WriteQuaternionNullable(this NetworkWriter writer, Quaternion? value) => WriteNullable(writer, value, WriteQuaternion);

        public static void WriteRect(this NetworkWriter writer, Rect value)
        {
            writer.WriteFloat(value.xMin);
            writer.WriteFloat(value.yMin);
            writer.WriteFloat(value.width);
            writer.WriteFloat(value.height);
        }

        public static void WriteRectNullable(this NetworkWriter writer, Rect? value) => WriteNullable(writer, value, WriteRect);

        public static void WritePlane(this NetworkWriter writer, Plane value)
        {
            writer.WriteVector3(value.normal);
            writer.WriteFloat(value.distance);
        }

        public static void WritePlaneNullable(this NetworkWriter writer, Plane? value) => WriteNullable(writer, value, WritePlane);

        public static void WriteRay(this NetworkWriter writer, Ray value)
        {
            writer.WriteVector3(value.origin);
            writer.WriteVector3(value.direction);
        }

        public static void WriteRayNullable(this NetworkWriter writer, Ray? value) => WriteNullable(writer, value, WriteRay);

        public static void WriteLayerMask(this NetworkWriter writer, LayerMask layerMask)
        {
            writer.WriteVarInt(layerMask.value);
        }

        public static void WriteLayerMaskNullable(this NetworkWriter writer, LayerMask? layerMask) => WriteNullable(writer, layerMask, WriteLayerMask);

        public static void WriteMatrix4x4(this NetworkWriter writer, Matrix4x4 value)
        {
            for (int i = 0; i < 16; i++)
            {
                writer.WriteFloat(value[i]);
            }
        }

        public static void WriteMatrix4x4Nullable(this NetworkWriter writer, Matrix4x4? value) => WriteNullable(writer, value, WriteMatrix4x4);

        public static void WriteGuid(this NetworkWriter writer, Guid value)
        {
            byte[] data = value.ToByteArray();
            writer.WriteBytes(data, 0, data.Length);
        }

        public static void WriteGuidNullable(this NetworkWriter writer, Guid? value) => WriteNullable(writer, value, WriteGuid);

        /// <summary>An identity travels as its netId; 0 stands for null.</summary>
        public static void WriteNetworkIdentity(this NetworkWriter writer, NetworkIdentity value)
        {
            if (value == null)
            {
                writer.WriteVarUInt(0u);
                return;
            }
            if (value.netId == 0)
            {
                Debug.LogWarning($"Attempted to serialize unspawned GameObject: {value.name}. Prefabs and unspawned GameObjects would always be null on the other side. Please spawn it before using it in [SyncVar]s/Rpcs/Cmds/NetworkMessages etc.");
            }
            writer.WriteVarUInt(value.netId);
        }

        /// <summary>A behaviour travels as its identity's netId and its component index.</summary>
        public static void WriteNetworkBehaviour(this NetworkWriter writer, NetworkBehaviour value)
        {
            if (value == null)
            {
                writer.WriteVarUInt(0u);
                return;
            }
            if (value.netId == 0)
            {
                Debug.LogWarning($"Attempted to serialize unspawned NetworkBehaviour: {value.GetType()} on {value.name}. Prefabs and unspawned GameObjects would always be null on the other side. Please spawn it before using it in [SyncVar]s/Rpcs/Cmds/NetworkMessages etc.");
                writer.WriteVarUInt(0u);
                return;
            }
            writer.WriteVarUInt(value.netId);
            writer.WriteByte(value.ComponentIndex);
        }

        public static void WriteTransform(this NetworkWriter writer, Transform value)
        {
            if (value == null)
            {
                writer.WriteVarUInt(0u);
                return;
            }
            if (value.TryGetComponent(out NetworkIdentity identity))
            {
                writer.WriteVarUInt(identity.netId);
                return;
            }
            Debug.LogWarning($"Attempted to sync a Transform ({value}) which isn't networked. Transforms without a NetworkIdentity component can't be synced.");
            writer.WriteVarUInt(0u);
        }

        public static void WriteGameObject(this NetworkWriter writer, GameObject value)
        {
            if (value == null)
            {
                writer.WriteVarUInt(0u);
                return;
            }
            if (!value.TryGetComponent(out NetworkIdentity identity))
            {
                Debug.LogWarning($"Attempted to sync a GameObject ({value}) which isn't networked. GameObject without a NetworkIdentity component can't be synced.");
            }
            writer.WriteNetworkIdentity(identity);
        }

        public static void WriteUri(this NetworkWriter writer, Uri uri)
        {
            writer.WriteString(uri?.ToString());
        }

        /// <summary>Width, height, then the pixels as Color32 (a -1 width stands for null).</summary>
        public static void WriteTexture2D(this NetworkWriter writer, Texture2D texture2D)
        {
            if (texture2D == null)
            {
                writer.WriteShort(-1);
                return;
            }
            writer.WriteShort((short)texture2D.width);
            writer.WriteShort((short)texture2D.height);
            Color32[] pixels = new Color32[texture2D.width * texture2D.height];
            for (int y = 0; y < texture2D.height; y++)
            {
                for (int x = 0; x < texture2D.width; x++)
                {
                    pixels[y * texture2D.width + x] = texture2D.GetPixel(x, y);
                }
            }
            writer.WriteArray(pixels);
        }

        /// <summary>The sprite's texture, rect and pivot.</summary>
        public static void WriteSprite(this NetworkWriter writer, Sprite sprite)
        {
            if (sprite == null)
            {
                writer.WriteTexture2D(null);
                return;
            }
            writer.WriteTexture2D(sprite.texture);
            writer.WriteRect(sprite.rect);
            writer.WriteVector2(sprite.pivot);
        }

        public static void WriteDateTime(this NetworkWriter writer, DateTime dateTime)
        {
            writer.WriteDouble(dateTime.ToOADate());
        }

        public static void WriteDateTimeNullable(this NetworkWriter writer, DateTime? dateTime) => WriteNullable(writer, dateTime, WriteDateTime);

        /// <summary>A has-value bool, then the value through its writer.</summary>
        static void WriteNullable<T>(NetworkWriter writer, T? value, Action<NetworkWriter, T> write) where T : struct
        {
            writer.WriteBool(value.HasValue);
            if (value.HasValue) write(writer, value.Value);
        }

        public static void WriteArray<T>(this NetworkWriter writer, T[] array)
        {
            if (array == null)
            {
                writer.WriteVarUInt(0u);
                return;
            }
            writer.WriteVarUInt(checked((uint)array.Length) + 1u);
            for (int i = 0; i < array.Length; i++)
            {
                writer.Write(array[i]);
            }
        }
    }

    /// <summary>Mirror's variable-length integers: small values take one byte.</summary>
    public static class Compression
    {
        public static void CompressVarInt(NetworkWriter writer, long i)
        {
            ulong zigzagged = (ulong)((i >> 63) ^ (i << 1));
            CompressVarUInt(writer, zigzagged);
        }

        public static void CompressVarUInt(NetworkWriter writer, ulong value)
        {
            if (value <= 240)
            {
                writer.WriteByte((byte)value);
                return;
            }
            if (value <= 2287)
            {
                writer.WriteByte((byte)(((value - 240) >> 8) + 241));
                writer.WriteByte((byte)((value - 240) & 0xFF));
                return;
            }
            if (value <= 67823)
            {
                writer.WriteByte(249);
                writer.WriteByte((byte)((value - 2288) >> 8));
                writer.WriteByte((byte)((value - 2288) & 0xFF));
                return;
            }
            // 250..255 prefix: 3..8 little-endian bytes follow
            int bytes = value <= 0xFFFFFFUL ? 3
                : value <= 0xFFFFFFFFUL ? 4
                : value <= 0xFFFFFFFFFFUL ? 5
                : value <= 0xFFFFFFFFFFFFUL ? 6
                : value <= 0xFFFFFFFFFFFFFFUL ? 7
                : 8;
            writer.WriteByte((byte)(247 + bytes));
            for (int i = 0; i < bytes; i++)
            {
                writer.WriteByte((byte)((value >> (8 * i)) & 0xFF));
            }
        }

        public static long DecompressVarInt(NetworkReader reader)
        {
            ulong data = DecompressVarUInt(reader);
            return ((long)(data >> 1)) ^ -((long)data & 1);
        }

        public static ulong DecompressVarUInt(NetworkReader reader)
        {
            byte a0 = reader.ReadByte();
            if (a0 < 241)
            {
                return a0;
            }
            byte a1 = reader.ReadByte();
            if (a0 <= 248)
            {
                return 240 + ((a0 - (ulong)241) << 8) + a1;
            }
            byte a2 = reader.ReadByte();
            if (a0 == 249)
            {
                return 2288 + ((ulong)a1 << 8) + a2;
            }
            int bytes = a0 - 247;
            ulong value = a1 | ((ulong)a2 << 8);
            for (int i = 2; i < bytes; i++)
            {
                value |= (ulong)reader.ReadByte() << (8 * i);
            }
            return value;
        }
    }

    /// <summary>A pooled writer; dispose (or Return) to give it back.</summary>
    public class NetworkWriterPooled : NetworkWriter, IDisposable
    {
        public void Dispose() => NetworkWriterPool.Return(this);
    }

    public static class NetworkWriterPool
    {
        /// <summary>
        /// The stack starts empty here, so Count is 0 and Get creates new writers until some are
        /// returned. Mirror's writer pool is filled with 1000 writers up front.
        /// </summary>
        static readonly Stack<NetworkWriterPooled> pool = new Stack<NetworkWriterPooled>();

        public static int Count => pool.Count;

        public static NetworkWriterPooled Get()
        {
            NetworkWriterPooled writer = pool.Count > 0 ? pool.Pop() : new NetworkWriterPooled();
            writer.Reset();
            return writer;
        }

        public static void Return(NetworkWriterPooled writer)
        {
            // This stub ignores a null writer or one already in the stack, so returning the same
            // writer twice keeps only one entry. Mirror's Return pushes the writer without either
            // check.
            if (writer != null && !pool.Contains(writer))
            {
                pool.Push(writer);
            }
        }
    }
}
