/*
 * Converts every message and game data type that crosses the network to and from bytes, using the
 * NetworkWriter and NetworkReader primitives from Mirror. Each type has a _Write_ function and a
 * _Read_ function that must visit the same fields, in the same order, with the same encodings,
 * because the reader just consumes bytes in sequence and has no field names to resync on. Nested
 * records, arrays and nullable class types are handled by calling the inner type's helper, so
 * encodings compose. InitReadWriters runs once before the first scene loads and stores these
 * functions in the static Writer<T>.write and Reader<T>.read slots, where generic and array calls
 * look them up by type.
 */
using System;
using System.Runtime.InteropServices;
using HeathenEngineering.SteamworksIntegration;
using Mirror.Discovery;
using UnityEngine;
using static BratavexNetworkAuthenticator;

namespace Mirror;

/// <summary>
/// Static holder of paired serializer functions. Every method is stateless and works only on the
/// reader or writer passed in. The only shared state it touches is the set of static
/// Writer&lt;T&gt;.write and Reader&lt;T&gt;.read slots that InitReadWriters fills, which the array
/// helpers and generic reads and writes depend on at call time.
/// </summary>
[StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
public static class GeneratedNetworkCode
{
	/// <summary>
	/// Returns default(TimeSnapshotMessage) without touching the reader, because this message has
	/// no serialized fields here. Its body is zero bytes, so the receiver learns only that a
	/// message of this type arrived. The writer below must also stay empty; otherwise the reader
	/// would stop short and leave the writer's bytes unread.
	/// </summary>
	public static TimeSnapshotMessage _Read_Mirror_002ETimeSnapshotMessage(NetworkReader reader)
	{
		TimeSnapshotMessage value = default(TimeSnapshotMessage);
		return value;
	}

	/// <summary>
	/// Writes nothing. It pairs with the empty reader above, so both sides agree that the body is
	/// zero bytes long.
	/// </summary>
	public static void _Write_Mirror_002ETimeSnapshotMessage(NetworkWriter writer, TimeSnapshotMessage value)
	{
	}

	/// <summary>
	/// Uses the same zero-byte pattern as TimeSnapshotMessage. A ReadyMessage carries no fields, so
	/// reading yields the default value and consumes no input.
	/// </summary>
	public static ReadyMessage _Read_Mirror_002EReadyMessage(NetworkReader reader)
	{
		ReadyMessage value = default(ReadyMessage);
		return value;
	}

	public static void _Write_Mirror_002EReadyMessage(NetworkWriter writer, ReadyMessage value)
	{
	}

	/// <summary>
	/// NotReadyMessage also has an empty body. Its meaning comes entirely from its type, and the
	/// reader and writer here neither read nor write any bytes.
	/// </summary>
	public static NotReadyMessage _Read_Mirror_002ENotReadyMessage(NetworkReader reader)
	{
		NotReadyMessage value = default(NotReadyMessage);
		return value;
	}

	public static void _Write_Mirror_002ENotReadyMessage(NetworkWriter writer, NotReadyMessage value)
	{
	}

	/// <summary>
	/// AddPlayerMessage is encoded as zero bytes, like the other field-less messages above. If a
	/// field is added to it, lines are needed in both this reader and the writer below.
	/// </summary>
	public static AddPlayerMessage _Read_Mirror_002EAddPlayerMessage(NetworkReader reader)
	{
		AddPlayerMessage value = default(AddPlayerMessage);
		return value;
	}

	public static void _Write_Mirror_002EAddPlayerMessage(NetworkWriter writer, AddPlayerMessage value)
	{
	}

	/// <summary>
	/// Reads sceneName, then the operation byte, then customHandling. An object initializer runs
	/// its assignments top to bottom, so this textual order is the wire order and must match
	/// _Write_Mirror_002ESceneMessage. Example: the string name, then operation value 1 as a single
	/// byte, then false as a bool.
	/// </summary>
	public static SceneMessage _Read_Mirror_002ESceneMessage(NetworkReader reader)
	{
		return new SceneMessage
		{
			sceneName = reader.ReadString(),
			sceneOperation = _Read_Mirror_002ESceneOperation(reader),
			customHandling = reader.ReadBool()
		};
	}

	/// <summary>
	/// SceneOperation travels as one byte, so only underlying values 0–255 survive the round trip.
	/// The C# cast back to the enum does no range check, so any byte read becomes a SceneOperation
	/// value, whether or not a named member has that number.
	/// </summary>
	public static SceneOperation _Read_Mirror_002ESceneOperation(NetworkReader reader)
	{
		return (SceneOperation)reader.ReadByte();
	}

	/// <summary>
	/// Writes the three fields in exactly the order the reader consumes them. Swapping any two
	/// would shift every later byte for the receiver.
	/// </summary>
	public static void _Write_Mirror_002ESceneMessage(NetworkWriter writer, SceneMessage value)
	{
		writer.WriteString(value.sceneName);
		_Write_Mirror_002ESceneOperation(writer, value.sceneOperation);
		writer.WriteBool(value.customHandling);
	}

	/// <summary>
	/// The narrowing cast to byte mirrors the ReadByte in the reader. Both SceneMessage paths go
	/// through this pair, so the operation is one byte in both directions.
	/// </summary>
	public static void _Write_Mirror_002ESceneOperation(NetworkWriter writer, SceneOperation value)
	{
		writer.WriteByte((byte)value);
	}

	/// <summary>
	/// Reads four fields in order. netId is a variable-length unsigned int, componentIndex a single
	/// byte, functionHash a fixed two-byte ushort, and payload a length-prefixed byte segment. The
	/// payload is taken as opaque bytes; its inner layout is not interpreted here, so its format is
	/// defined by whatever later consumes it.
	/// </summary>
	public static CommandMessage _Read_Mirror_002ECommandMessage(NetworkReader reader)
	{
		return new CommandMessage
		{
			netId = reader.ReadVarUInt(),
			componentIndex = reader.ReadByte(),
			functionHash = reader.ReadUShort(),
			payload = reader.ReadArraySegmentAndSize()
		};
	}

	/// <summary>
	/// Writes the same four fields in the reader's order. componentIndex is typed byte, so this
	/// layout addresses component indices 0–255 only.
	/// </summary>
	public static void _Write_Mirror_002ECommandMessage(NetworkWriter writer, CommandMessage value)
	{
		writer.WriteVarUInt(value.netId);
		writer.WriteByte(value.componentIndex);
		writer.WriteUShort(value.functionHash);
		writer.WriteArraySegmentAndSize(value.payload);
	}

	/// <summary>
	/// Has the same layout as CommandMessage: netId, componentIndex, functionHash, payload. The two
	/// types differ in type only, not in the bytes they produce. Each has its own pair of helpers,
	/// so changing one layout leaves the other untouched.
	/// </summary>
	public static RpcMessage _Read_Mirror_002ERpcMessage(NetworkReader reader)
	{
		return new RpcMessage
		{
			netId = reader.ReadVarUInt(),
			componentIndex = reader.ReadByte(),
			functionHash = reader.ReadUShort(),
			payload = reader.ReadArraySegmentAndSize()
		};
	}

	/// <summary>
	/// Field order must match _Read_Mirror_002ERpcMessage exactly. A mismatch on componentIndex or
	/// functionHash would not fail to parse, but would decode the wrong numbers and a misaligned
	/// payload length.
	/// </summary>
	public static void _Write_Mirror_002ERpcMessage(NetworkWriter writer, RpcMessage value)
	{
		writer.WriteVarUInt(value.netId);
		writer.WriteByte(value.componentIndex);
		writer.WriteUShort(value.functionHash);
		writer.WriteArraySegmentAndSize(value.payload);
	}

	/// <summary>
	/// Reads eight fields: netId (VarUInt), spawnFlags (one byte via its helper), sceneId
	/// (VarULong), assetId (VarUInt), position, rotation and scale, then a length-prefixed payload.
	/// The variable-length ids come first, so no later field sits at a fixed offset, and the
	/// payload can be reached only by reading everything before it.
	/// </summary>
	public static SpawnMessage _Read_Mirror_002ESpawnMessage(NetworkReader reader)
	{
		return new SpawnMessage
		{
			netId = reader.ReadVarUInt(),
			spawnFlags = _Read_Mirror_002ESpawnFlags(reader),
			sceneId = reader.ReadVarULong(),
			assetId = reader.ReadVarUInt(),
			position = reader.ReadVector3(),
			rotation = reader.ReadQuaternion(),
			scale = reader.ReadVector3(),
			payload = reader.ReadArraySegmentAndSize()
		};
	}

	/// <summary>
	/// SpawnFlags is carried as one byte and shared by SpawnMessage and ChangeOwnerMessage, so both
	/// decode flags identically. Any combination of flags must fit in eight bits.
	/// </summary>
	public static SpawnFlags _Read_Mirror_002ESpawnFlags(NetworkReader reader)
	{
		return (SpawnFlags)reader.ReadByte();
	}

	/// <summary>
	/// Writes the same eight fields in the reader's order. position and scale are both Vector3, so
	/// swapping them on one side would still parse but would exchange the values without any error.
	/// </summary>
	public static void _Write_Mirror_002ESpawnMessage(NetworkWriter writer, SpawnMessage value)
	{
		writer.WriteVarUInt(value.netId);
		_Write_Mirror_002ESpawnFlags(writer, value.spawnFlags);
		writer.WriteVarULong(value.sceneId);
		writer.WriteVarUInt(value.assetId);
		writer.WriteVector3(value.position);
		writer.WriteQuaternion(value.rotation);
		writer.WriteVector3(value.scale);
		writer.WriteArraySegmentAndSize(value.payload);
	}

	public static void _Write_Mirror_002ESpawnFlags(NetworkWriter writer, SpawnFlags value)
	{
		writer.WriteByte((byte)value);
	}

	/// <summary>
	/// Carries only netId and the flags byte. It reuses the SpawnFlags helper, so its flags share
	/// SpawnMessage's one-byte encoding.
	/// </summary>
	public static ChangeOwnerMessage _Read_Mirror_002EChangeOwnerMessage(NetworkReader reader)
	{
		return new ChangeOwnerMessage
		{
			netId = reader.ReadVarUInt(),
			spawnFlags = _Read_Mirror_002ESpawnFlags(reader)
		};
	}

	public static void _Write_Mirror_002EChangeOwnerMessage(NetworkWriter writer, ChangeOwnerMessage value)
	{
		writer.WriteVarUInt(value.netId);
		_Write_Mirror_002ESpawnFlags(writer, value.spawnFlags);
	}

	/// <summary>
	/// Has a zero-byte body: the reader returns the default value and the writer below emits
	/// nothing.
	/// </summary>
	public static ObjectSpawnStartedMessage _Read_Mirror_002EObjectSpawnStartedMessage(NetworkReader reader)
	{
		ObjectSpawnStartedMessage value = default(ObjectSpawnStartedMessage);
		return value;
	}

	public static void _Write_Mirror_002EObjectSpawnStartedMessage(NetworkWriter writer, ObjectSpawnStartedMessage value)
	{
	}

	/// <summary>
	/// Also has a zero-byte body. Only the message type distinguishes it from
	/// ObjectSpawnStartedMessage.
	/// </summary>
	public static ObjectSpawnFinishedMessage _Read_Mirror_002EObjectSpawnFinishedMessage(NetworkReader reader)
	{
		ObjectSpawnFinishedMessage value = default(ObjectSpawnFinishedMessage);
		return value;
	}

	public static void _Write_Mirror_002EObjectSpawnFinishedMessage(NetworkWriter writer, ObjectSpawnFinishedMessage value)
	{
	}

	/// <summary>
	/// The body is just the object's netId as a VarUInt. ObjectHideMessage below produces exactly
	/// the same bytes, so the two are told apart only by message type, never by content.
	/// </summary>
	public static ObjectDestroyMessage _Read_Mirror_002EObjectDestroyMessage(NetworkReader reader)
	{
		return new ObjectDestroyMessage
		{
			netId = reader.ReadVarUInt()
		};
	}

	public static void _Write_Mirror_002EObjectDestroyMessage(NetworkWriter writer, ObjectDestroyMessage value)
	{
		writer.WriteVarUInt(value.netId);
	}

	/// <summary>
	/// Same single-VarUInt layout as ObjectDestroyMessage. Only the netId identifies which object
	/// is meant.
	/// </summary>
	public static ObjectHideMessage _Read_Mirror_002EObjectHideMessage(NetworkReader reader)
	{
		return new ObjectHideMessage
		{
			netId = reader.ReadVarUInt()
		};
	}

	public static void _Write_Mirror_002EObjectHideMessage(NetworkWriter writer, ObjectHideMessage value)
	{
		writer.WriteVarUInt(value.netId);
	}

	/// <summary>
	/// netId followed by a length-prefixed payload. The inner structure of the payload is left
	/// opaque, so this pair only frames the bytes and does not decode them.
	/// </summary>
	public static EntityStateMessage _Read_Mirror_002EEntityStateMessage(NetworkReader reader)
	{
		return new EntityStateMessage
		{
			netId = reader.ReadVarUInt(),
			payload = reader.ReadArraySegmentAndSize()
		};
	}

	public static void _Write_Mirror_002EEntityStateMessage(NetworkWriter writer, EntityStateMessage value)
	{
		writer.WriteVarUInt(value.netId);
		writer.WriteArraySegmentAndSize(value.payload);
	}

	/// <summary>
	/// Two doubles in fixed order: localTime, then predictedTimeAdjusted. Doubles are fixed width,
	/// so this body has the same size for every value.
	/// </summary>
	public static NetworkPingMessage _Read_Mirror_002ENetworkPingMessage(NetworkReader reader)
	{
		return new NetworkPingMessage
		{
			localTime = reader.ReadDouble(),
			predictedTimeAdjusted = reader.ReadDouble()
		};
	}

	public static void _Write_Mirror_002ENetworkPingMessage(NetworkWriter writer, NetworkPingMessage value)
	{
		writer.WriteDouble(value.localTime);
		writer.WriteDouble(value.predictedTimeAdjusted);
	}

	/// <summary>
	/// Reads three doubles: localTime, predictionErrorUnadjusted, predictionErrorAdjusted. All
	/// three share a type, so an order mismatch with the writer would not fail; it would silently
	/// swap the two error values.
	/// </summary>
	public static NetworkPongMessage _Read_Mirror_002ENetworkPongMessage(NetworkReader reader)
	{
		return new NetworkPongMessage
		{
			localTime = reader.ReadDouble(),
			predictionErrorUnadjusted = reader.ReadDouble(),
			predictionErrorAdjusted = reader.ReadDouble()
		};
	}

	public static void _Write_Mirror_002ENetworkPongMessage(NetworkWriter writer, NetworkPongMessage value)
	{
		writer.WriteDouble(value.localTime);
		writer.WriteDouble(value.predictionErrorUnadjusted);
		writer.WriteDouble(value.predictionErrorAdjusted);
	}

	/// <summary>
	/// A discovery request with no serialized fields. Reading returns the default value and the
	/// writer below emits nothing.
	/// </summary>
	public static ServerRequest _Read_Mirror_002EDiscovery_002EServerRequest(NetworkReader reader)
	{
		ServerRequest value = default(ServerRequest);
		return value;
	}

	public static void _Write_Mirror_002EDiscovery_002EServerRequest(NetworkWriter writer, ServerRequest value)
	{
	}

	/// <summary>
	/// Reads uri with ReadUri, then serverId as a variable-length signed long. The order matches
	/// _Write_Mirror_002EDiscovery_002EServerResponse.
	/// </summary>
	public static ServerResponse _Read_Mirror_002EDiscovery_002EServerResponse(NetworkReader reader)
	{
		return new ServerResponse
		{
			uri = reader.ReadUri(),
			serverId = reader.ReadVarLong()
		};
	}

	public static void _Write_Mirror_002EDiscovery_002EServerResponse(NetworkWriter writer, ServerResponse value)
	{
		writer.WriteUri(value.uri);
		writer.WriteVarLong(value.serverId);
	}

	/// <summary>
	/// Two strings, version then playerGuid. Both have the same type, so only their position on the
	/// wire tells them apart, and both helpers must keep this order.
	/// </summary>
	public static VersionMessage _Read_BratavexNetworkAuthenticator_002EBratavexNetworkAuthenticator_002EVersionMessage(NetworkReader reader)
	{
		return new VersionMessage
		{
			version = reader.ReadString(),
			playerGuid = reader.ReadString()
		};
	}

	public static void _Write_BratavexNetworkAuthenticator_002EBratavexNetworkAuthenticator_002EVersionMessage(NetworkWriter writer, VersionMessage value)
	{
		writer.WriteString(value.version);
		writer.WriteString(value.playerGuid);
	}

	/// <summary>
	/// Reads the success flag, then errorMessage, then playerGuid. The writer sends every field
	/// unconditionally, so errorMessage is present on the wire even when success is true.
	/// </summary>
	public static VersionResponseMessage _Read_BratavexNetworkAuthenticator_002EBratavexNetworkAuthenticator_002EVersionResponseMessage(NetworkReader reader)
	{
		return new VersionResponseMessage
		{
			success = reader.ReadBool(),
			errorMessage = reader.ReadString(),
			playerGuid = reader.ReadString()
		};
	}

	public static void _Write_BratavexNetworkAuthenticator_002EBratavexNetworkAuthenticator_002EVersionResponseMessage(NetworkWriter writer, VersionResponseMessage value)
	{
		writer.WriteBool(value.success);
		writer.WriteString(value.errorMessage);
		writer.WriteString(value.playerGuid);
	}

	/// <summary>
	/// ShieldData is a class, so a leading bool marks whether a value is present. False means the
	/// sender had null and nothing else follows; true means key, shield and maxShield come next.
	/// Example: null costs one bool, while key "x", shield 5, maxShield 10 becomes true, a string
	/// and two floats.
	/// </summary>
	public static UnitAvatar.ShieldData _Read_ShieldData(NetworkReader reader)
	{
		if (!reader.ReadBool())
		{
			return null;
		}
		return new UnitAvatar.ShieldData
		{
			key = reader.ReadString(),
			shield = reader.ReadFloat(),
			maxShield = reader.ReadFloat()
		};
	}

	/// <summary>
	/// The presence flag must come before any field, and must be true only when the three fields
	/// follow. _Read_ShieldData decides from that one bool whether to read anything more.
	/// </summary>
	public static void _Write_UnitAvatar_002EShieldData(NetworkWriter writer, UnitAvatar.ShieldData value)
	{
		if (value == null)
		{
			writer.WriteBool(value: false);
			return;
		}
		writer.WriteBool(value: true);
		writer.WriteString(value.key);
		writer.WriteFloat(value.shield);
		writer.WriteFloat(value.maxShield);
	}

	/// <summary>
	/// Writes no presence flag, unlike ShieldData and DamageFeedback, so this value is always
	/// written in full. damageType and elementalType go as VarInts through their enum helpers,
	/// followed by damage, position, shieldDamage and mpShieldDamage.
	/// </summary>
	public static void _Write_DamageData(NetworkWriter writer, DamageData value)
	{
		_Write_EDamageType(writer, value.damageType);
		_Write_EDamageElementalType(writer, value.elementalType);
		writer.WriteFloat(value.damage);
		writer.WriteVector3(value.position);
		writer.WriteFloat(value.shieldDamage);
		writer.WriteFloat(value.mpShieldDamage);
	}

	/// <summary>
	/// Enums are sent as a VarInt of their int value rather than as a single byte, so any
	/// int-backed member round-trips. Example: a member whose value is 3 is written as VarInt 3 and
	/// cast straight back by _Read_EDamageType.
	/// </summary>
	public static void _Write_EDamageType(NetworkWriter writer, EDamageType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static void _Write_EDamageElementalType(NetworkWriter writer, EDamageElementalType value)
	{
		writer.WriteVarInt((int)value);
	}

	/// <summary>
	/// Field order mirrors _Write_DamageData. shieldDamage and mpShieldDamage are both floats, so
	/// swapping them on one side would parse cleanly but exchange the values.
	/// </summary>
	public static DamageData _Read_DamageData(NetworkReader reader)
	{
		return new DamageData
		{
			damageType = _Read_EDamageType(reader),
			elementalType = _Read_EDamageElementalType(reader),
			damage = reader.ReadFloat(),
			position = reader.ReadVector3(),
			shieldDamage = reader.ReadFloat(),
			mpShieldDamage = reader.ReadFloat()
		};
	}

	/// <summary>
	/// Casts the VarInt straight to the enum. C# does not check that the number names a member, so
	/// any int read becomes an EDamageType value.
	/// </summary>
	public static EDamageType _Read_EDamageType(NetworkReader reader)
	{
		return (EDamageType)reader.ReadVarInt();
	}

	public static EDamageElementalType _Read_EDamageElementalType(NetworkReader reader)
	{
		return (EDamageElementalType)reader.ReadVarInt();
	}

	/// <summary>
	/// WriteArray writes the element count and then each element through
	/// Writer&lt;DamageFeedback&gt;.write, which InitReadWriters points at _Write_DamageFeedback.
	/// As a result each element carries its own presence flag, and null entries survive the trip as
	/// null.
	/// </summary>
	public static void _Write_DamageFeedback_005B_005D(NetworkWriter writer, DamageFeedback[] value)
	{
		writer.WriteArray(value);
	}

	/// <summary>
	/// After the presence flag, position goes as a Vector2 and damageValue as a VarInt. The colour
	/// follows as four separate bytes in a, r, g, b order, and fontSize as a signed byte, so each
	/// channel is 0–255 and fontSize -128–127 by type. The two UnitAvatar fields are sent as
	/// network object references, not as their contents.
	/// </summary>
	public static void _Write_DamageFeedback(NetworkWriter writer, DamageFeedback value)
	{
		if (value == null)
		{
			writer.WriteBool(value: false);
			return;
		}
		writer.WriteBool(value: true);
		writer.WriteVector2(value.position);
		writer.WriteByte(value.msgType);
		writer.WriteVarInt(value.damageValue);
		writer.WriteByte(value.a);
		writer.WriteByte(value.r);
		writer.WriteByte(value.g);
		writer.WriteByte(value.b);
		writer.WriteSByte(value.fontSize);
		writer.WriteBool(value.isPrivate);
		writer.WriteNetworkBehaviour(value.attacker);
		writer.WriteNetworkBehaviour(value.self);
	}

	/// <summary>
	/// ReadArray&lt;DamageFeedback&gt; reads the count and then calls
	/// Reader&lt;DamageFeedback&gt;.read for each element. It works only once InitReadWriters has
	/// registered _Read_DamageFeedback.
	/// </summary>
	public static DamageFeedback[] _Read_DamageFeedback_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<DamageFeedback>();
	}

	/// <summary>
	/// Reads the colour bytes in a, r, g, b order to match the writer.
	/// ReadNetworkBehaviour&lt;UnitAvatar&gt; resolves each reference against the networked objects
	/// known on the receiving side, so the resulting objects depend on what that side has spawned.
	/// </summary>
	public static DamageFeedback _Read_DamageFeedback(NetworkReader reader)
	{
		if (!reader.ReadBool())
		{
			return null;
		}
		return new DamageFeedback
		{
			position = reader.ReadVector2(),
			msgType = reader.ReadByte(),
			damageValue = reader.ReadVarInt(),
			a = reader.ReadByte(),
			r = reader.ReadByte(),
			g = reader.ReadByte(),
			b = reader.ReadByte(),
			fontSize = reader.ReadSByte(),
			isPrivate = reader.ReadBool(),
			attacker = reader.ReadNetworkBehaviour<UnitAvatar>(),
			self = reader.ReadNetworkBehaviour<UnitAvatar>()
		};
	}

	/// <summary>
	/// Writes the factionName string, then fromType as a VarInt through its enum helper. There is
	/// no null flag, so the value is always written whole.
	/// </summary>
	public static void _Write_UnitKillData(NetworkWriter writer, UnitKillData value)
	{
		writer.WriteString(value.factionName);
		_Write_EDamageFromType(writer, value.fromType);
	}

	public static void _Write_EDamageFromType(NetworkWriter writer, EDamageFromType value)
	{
		writer.WriteVarInt((int)value);
	}

	/// <summary>
	/// Reads factionName before fromType, the same order _Write_UnitKillData uses.
	/// </summary>
	public static UnitKillData _Read_UnitKillData(NetworkReader reader)
	{
		return new UnitKillData
		{
			factionName = reader.ReadString(),
			fromType = _Read_EDamageFromType(reader)
		};
	}

	public static EDamageFromType _Read_EDamageFromType(NetworkReader reader)
	{
		return (EDamageFromType)reader.ReadVarInt();
	}

	/// <summary>
	/// Registered in InitReadWriters so the enum can be sent on its own through the generic
	/// Writer/Reader slots. It uses the same int VarInt encoding as the other enums.
	/// </summary>
	public static void _Write_EAttackDashCurveType(NetworkWriter writer, EAttackDashCurveType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static EAttackDashCurveType _Read_EAttackDashCurveType(NetworkReader reader)
	{
		return (EAttackDashCurveType)reader.ReadVarInt();
	}

	/// <summary>
	/// Check results travel as their int value. The reader casts without validating membership.
	/// </summary>
	public static void _Write_ItemAdditionCheckResult(NetworkWriter writer, ItemAdditionCheckResult value)
	{
		writer.WriteVarInt((int)value);
	}

	public static ItemAdditionCheckResult _Read_ItemAdditionCheckResult(NetworkReader reader)
	{
		return (ItemAdditionCheckResult)reader.ReadVarInt();
	}

	public static void _Write_EMonsterType(NetworkWriter writer, EMonsterType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static EMonsterType _Read_EMonsterType(NetworkReader reader)
	{
		return (EMonsterType)reader.ReadVarInt();
	}

	/// <summary>
	/// ECastingType and EMagicClass below each use the int VarInt encoding, with their readers
	/// further down.
	/// </summary>
	public static void _Write_ECastingType(NetworkWriter writer, ECastingType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static void _Write_EMagicClass(NetworkWriter writer, EMagicClass value)
	{
		writer.WriteVarInt((int)value);
	}

	public static ECastingType _Read_ECastingType(NetworkReader reader)
	{
		return (ECastingType)reader.ReadVarInt();
	}

	public static EMagicClass _Read_EMagicClass(NetworkReader reader)
	{
		return (EMagicClass)reader.ReadVarInt();
	}

	/// <summary>
	/// ECanUseSkillResult uses the same VarInt pattern, so a result value keeps its exact int on
	/// both sides.
	/// </summary>
	public static void _Write_ECanUseSkillResult(NetworkWriter writer, ECanUseSkillResult value)
	{
		writer.WriteVarInt((int)value);
	}

	public static ECanUseSkillResult _Read_ECanUseSkillResult(NetworkReader reader)
	{
		return (ECanUseSkillResult)reader.ReadVarInt();
	}

	/// <summary>
	/// Reads a presence bool, then 25 fields whose order is the contract with _Write_FloorData.
	/// Ints go as VarInts, prefabAssetId as a VarUInt, the two enums through their VarInt helpers,
	/// connectionToOtherFloors as a string array, and the node anchor as two floats. Runs of
	/// same-typed neighbours, such as the three leading strings or the bools near the end, would
	/// decode without error if reordered on one side, only with their values exchanged.
	/// </summary>
	public static FloorData _Read_FloorData(NetworkReader reader)
	{
		if (!reader.ReadBool())
		{
			return null;
		}
		return new FloorData
		{
			guid = reader.ReadString(),
			name = reader.ReadString(),
			stageName = reader.ReadString(),
			globalX = reader.ReadVarInt(),
			globalY = reader.ReadVarInt(),
			nodeProgress = reader.ReadVarInt(),
			prefabAssetId = reader.ReadVarUInt(),
			difficulty = reader.ReadVarInt(),
			seed = reader.ReadVarInt(),
			hasTraveler = reader.ReadBool(),
			isHidden = reader.ReadBool(),
			generateMerchantType = reader.ReadVarInt(),
			mainEventType = _Read_EFloorMainEventType(reader),
			threatType = _Read_EFloorThreatType(reader),
			connectionToOtherFloors = _Read_System_002EString_005B_005D(reader),
			nodeAnchoredPositionX = reader.ReadFloat(),
			nodeAnchoredPositionY = reader.ReadFloat(),
			hiddenRoomCount = reader.ReadVarInt(),
			pocketDimension = reader.ReadBool(),
			disturbance = reader.ReadString(),
			bossHard = reader.ReadString(),
			questBoardEventId = reader.ReadString(),
			cameraEffect_Sepia = reader.ReadBool(),
			isAnvilFirstReward = reader.ReadBool(),
			randomRoomCount = reader.ReadVarInt()
		};
	}

	/// <summary>
	/// Main event type is read as a VarInt and cast without a membership check.
	/// </summary>
	public static EFloorMainEventType _Read_EFloorMainEventType(NetworkReader reader)
	{
		return (EFloorMainEventType)reader.ReadVarInt();
	}

	public static EFloorThreatType _Read_EFloorThreatType(NetworkReader reader)
	{
		return (EFloorThreatType)reader.ReadVarInt();
	}

	/// <summary>
	/// Relies on Reader&lt;string&gt;.read for each element, which InitReadWriters registers as
	/// ReadString.
	/// </summary>
	public static string[] _Read_System_002EString_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<string>();
	}

	/// <summary>
	/// For a null FloorData this writes false alone, so the reader returns null and consumes
	/// nothing more. Otherwise every field follows in the reader's order. A field added here
	/// without a matching read line would shift every later field for the receiver.
	/// </summary>
	public static void _Write_FloorData(NetworkWriter writer, FloorData value)
	{
		if (value == null)
		{
			writer.WriteBool(value: false);
			return;
		}
		writer.WriteBool(value: true);
		writer.WriteString(value.guid);
		writer.WriteString(value.name);
		writer.WriteString(value.stageName);
		writer.WriteVarInt(value.globalX);
		writer.WriteVarInt(value.globalY);
		writer.WriteVarInt(value.nodeProgress);
		writer.WriteVarUInt(value.prefabAssetId);
		writer.WriteVarInt(value.difficulty);
		writer.WriteVarInt(value.seed);
		writer.WriteBool(value.hasTraveler);
		writer.WriteBool(value.isHidden);
		writer.WriteVarInt(value.generateMerchantType);
		_Write_EFloorMainEventType(writer, value.mainEventType);
		_Write_EFloorThreatType(writer, value.threatType);
		_Write_System_002EString_005B_005D(writer, value.connectionToOtherFloors);
		writer.WriteFloat(value.nodeAnchoredPositionX);
		writer.WriteFloat(value.nodeAnchoredPositionY);
		writer.WriteVarInt(value.hiddenRoomCount);
		writer.WriteBool(value.pocketDimension);
		writer.WriteString(value.disturbance);
		writer.WriteString(value.bossHard);
		writer.WriteString(value.questBoardEventId);
		writer.WriteBool(value.cameraEffect_Sepia);
		writer.WriteBool(value.isAnvilFirstReward);
		writer.WriteVarInt(value.randomRoomCount);
	}

	public static void _Write_EFloorMainEventType(NetworkWriter writer, EFloorMainEventType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static void _Write_EFloorThreatType(NetworkWriter writer, EFloorThreatType value)
	{
		writer.WriteVarInt((int)value);
	}

	/// <summary>
	/// WriteArray puts the length before the elements. Example: connectionToOtherFloors with two
	/// entries becomes a count followed by two strings, each written by Writer&lt;string&gt;.
	/// </summary>
	public static void _Write_System_002EString_005B_005D(NetworkWriter writer, string[] value)
	{
		writer.WriteArray(value);
	}

	/// <summary>
	/// The weather state travels as a VarInt of its int value, like the other enums.
	/// </summary>
	public static void _Write_DungeonManager_002EEWeatherState(NetworkWriter writer, DungeonManager.EWeatherState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static DungeonManager.EWeatherState _Read_DungeonManager_002EEWeatherState(NetworkReader reader)
	{
		return (DungeonManager.EWeatherState)reader.ReadVarInt();
	}

	/// <summary>
	/// Reads categoryName, then weight as a VarInt. There is no presence flag, so this type is
	/// written in full every time it appears, including as an array element.
	/// </summary>
	public static GridInventory.ItemDropBonusData _Read_GridInventory_002EItemDropBonusData(NetworkReader reader)
	{
		return new GridInventory.ItemDropBonusData
		{
			categoryName = reader.ReadString(),
			weight = reader.ReadVarInt()
		};
	}

	public static void _Write_GridInventory_002EItemDropBonusData(NetworkWriter writer, GridInventory.ItemDropBonusData value)
	{
		writer.WriteString(value.categoryName);
		writer.WriteVarInt(value.weight);
	}

	/// <summary>
	/// Each element goes through Writer&lt;int&gt;, which InitReadWriters maps to WriteVarInt.
	/// Small numbers in the array therefore take fewer bytes than a fixed four-byte int.
	/// </summary>
	public static void _Write_System_002EInt32_005B_005D(NetworkWriter writer, int[] value)
	{
		writer.WriteArray(value);
	}

	public static int[] _Read_System_002EInt32_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<int>();
	}

	/// <summary>
	/// Writes the count, then each element through Writer&lt;FarmAbilityExpData&gt;, which writes
	/// id and exp as VarInts with no flag.
	/// </summary>
	public static void _Write_FarmAbilityExpData_005B_005D(NetworkWriter writer, FarmAbilityExpData[] value)
	{
		writer.WriteArray(value);
	}

	public static void _Write_FarmAbilityExpData(NetworkWriter writer, FarmAbilityExpData value)
	{
		writer.WriteVarInt(value.id);
		writer.WriteVarInt(value.exp);
	}

	public static void _Write_DestinyInscriptionPurchaseData_005B_005D(NetworkWriter writer, DestinyInscriptionPurchaseData[] value)
	{
		writer.WriteArray(value);
	}

	/// <summary>
	/// Writes id then purchasedCount as VarInts. _Read_DestinyInscriptionPurchaseData reads them in
	/// the same order.
	/// </summary>
	public static void _Write_DestinyInscriptionPurchaseData(NetworkWriter writer, DestinyInscriptionPurchaseData value)
	{
		writer.WriteVarInt(value.id);
		writer.WriteVarInt(value.purchasedCount);
	}

	public static void _Write_PlayerAvatar_002EPassiveStatSaveData_005B_005D(NetworkWriter writer, PlayerAvatar.PassiveStatSaveData[] value)
	{
		writer.WriteArray(value);
	}

	/// <summary>
	/// id is a VarULong while point is a VarInt, so the reader must call ReadVarULong and then
	/// ReadVarInt in that order. Reading id with the int reader would misjudge its length and
	/// corrupt point.
	/// </summary>
	public static void _Write_PlayerAvatar_002EPassiveStatSaveData(NetworkWriter writer, PlayerAvatar.PassiveStatSaveData value)
	{
		writer.WriteVarULong(value.id);
		writer.WriteVarInt(value.point);
	}

	public static void _Write_GridInventory_002EItemDropBonusData_005B_005D(NetworkWriter writer, GridInventory.ItemDropBonusData[] value)
	{
		writer.WriteArray(value);
	}

	/// <summary>
	/// Each element is read through Reader&lt;FarmAbilityExpData&gt;, which is registered to
	/// _Read_FarmAbilityExpData.
	/// </summary>
	public static FarmAbilityExpData[] _Read_FarmAbilityExpData_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<FarmAbilityExpData>();
	}

	public static FarmAbilityExpData _Read_FarmAbilityExpData(NetworkReader reader)
	{
		return new FarmAbilityExpData
		{
			id = reader.ReadVarInt(),
			exp = reader.ReadVarInt()
		};
	}

	public static DestinyInscriptionPurchaseData[] _Read_DestinyInscriptionPurchaseData_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<DestinyInscriptionPurchaseData>();
	}

	public static DestinyInscriptionPurchaseData _Read_DestinyInscriptionPurchaseData(NetworkReader reader)
	{
		return new DestinyInscriptionPurchaseData
		{
			id = reader.ReadVarInt(),
			purchasedCount = reader.ReadVarInt()
		};
	}

	/// <summary>
	/// Uses Reader&lt;PlayerAvatar.PassiveStatSaveData&gt; per element, so the VarULong/VarInt pair
	/// below is decoded once per entry.
	/// </summary>
	public static PlayerAvatar.PassiveStatSaveData[] _Read_PlayerAvatar_002EPassiveStatSaveData_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<PlayerAvatar.PassiveStatSaveData>();
	}

	public static PlayerAvatar.PassiveStatSaveData _Read_PlayerAvatar_002EPassiveStatSaveData(NetworkReader reader)
	{
		return new PlayerAvatar.PassiveStatSaveData
		{
			id = reader.ReadVarULong(),
			point = reader.ReadVarInt()
		};
	}

	public static GridInventory.ItemDropBonusData[] _Read_GridInventory_002EItemDropBonusData_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<GridInventory.ItemDropBonusData>();
	}

	/// <summary>
	/// LobbyData has a zero-byte encoding here: nothing is written, and the reader below yields
	/// default(LobbyData) without reading.
	/// </summary>
	public static void _Write_HeathenEngineering_002ESteamworksIntegration_002ELobbyData(NetworkWriter writer, LobbyData value)
	{
	}

	public static LobbyData _Read_HeathenEngineering_002ESteamworksIntegration_002ELobbyData(NetworkReader reader)
	{
		LobbyData value = default(LobbyData);
		return value;
	}

	/// <summary>
	/// The barrier direction is sent as the int value of the enum through a VarInt.
	/// </summary>
	public static void _Write_BreakableProp_ElementalBarrier_002EEDirection(NetworkWriter writer, BreakableProp_ElementalBarrier.EDirection value)
	{
		writer.WriteVarInt((int)value);
	}

	public static BreakableProp_ElementalBarrier.EDirection _Read_BreakableProp_ElementalBarrier_002EEDirection(NetworkReader reader)
	{
		return (BreakableProp_ElementalBarrier.EDirection)reader.ReadVarInt();
	}

	/// <summary>
	/// HiddenPortalSide uses the same VarInt enum encoding, with a matching reader directly below.
	/// </summary>
	public static void _Write_HiddenPortalSide(NetworkWriter writer, HiddenPortalSide value)
	{
		writer.WriteVarInt((int)value);
	}

	public static HiddenPortalSide _Read_HiddenPortalSide(NetworkReader reader)
	{
		return (HiddenPortalSide)reader.ReadVarInt();
	}

	/// <summary>
	/// Reads id, then tier, both as VarInts. There is no presence flag.
	/// </summary>
	public static FarmAbilityController.EquipInfo _Read_FarmAbilityController_002EEquipInfo(NetworkReader reader)
	{
		return new FarmAbilityController.EquipInfo
		{
			id = reader.ReadVarInt(),
			tier = reader.ReadVarInt()
		};
	}

	public static void _Write_FarmAbilityController_002EEquipInfo(NetworkWriter writer, FarmAbilityController.EquipInfo value)
	{
		writer.WriteVarInt(value.id);
		writer.WriteVarInt(value.tier);
	}

	/// <summary>
	/// The equip result travels as its int value. The reader below casts it back unchecked.
	/// </summary>
	public static void _Write_EFarmAbilityEquipResult(NetworkWriter writer, EFarmAbilityEquipResult value)
	{
		writer.WriteVarInt((int)value);
	}

	public static EFarmAbilityEquipResult _Read_EFarmAbilityEquipResult(NetworkReader reader)
	{
		return (EFarmAbilityEquipResult)reader.ReadVarInt();
	}

	/// <summary>
	/// Each coordinate is one signed byte, so positions range from -128 to 127 on each axis.
	/// Example: (3, -1) becomes the byte for 3 followed by the byte for -1. DependencyEntry,
	/// ItemMetadataWithPosition and both StoneTablet addition records embed this helper, so
	/// changing its layout changes all of them.
	/// </summary>
	public static ItemPosition _Read_ItemPosition(NetworkReader reader)
	{
		return new ItemPosition
		{
			x = reader.ReadSByte(),
			y = reader.ReadSByte()
		};
	}

	/// <summary>
	/// Writes x before y, matching _Read_ItemPosition. Both are sbyte, so swapping them would go
	/// unnoticed on the wire.
	/// </summary>
	public static void _Write_ItemPosition(NetworkWriter writer, ItemPosition value)
	{
		writer.WriteSByte(value.x);
		writer.WriteSByte(value.y);
	}

	/// <summary>
	/// Reads a presence bool, then InstanceID and EntityID as VarInts around three one-byte fields
	/// (Quantity, XIdx, YIdx). Last come two network object references for Charm and StoneTablet.
	/// The sbyte fields limit quantity and grid indices to -128–127.
	/// </summary>
	public static NewItemOwnInstance _Read_NewItemOwnInstance(NetworkReader reader)
	{
		if (!reader.ReadBool())
		{
			return null;
		}
		return new NewItemOwnInstance
		{
			InstanceID = reader.ReadVarInt(),
			Quantity = reader.ReadSByte(),
			XIdx = reader.ReadSByte(),
			YIdx = reader.ReadSByte(),
			EntityID = reader.ReadVarInt(),
			Charm = reader.ReadNetworkBehaviour<Charm_Basic>(),
			StoneTablet = reader.ReadNetworkBehaviour<StoneTablet>()
		};
	}

	/// <summary>
	/// Writes false alone for null. Otherwise it writes the fields in exactly the order
	/// _Read_NewItemOwnInstance consumes them, with Charm and StoneTablet as object references.
	/// </summary>
	public static void _Write_NewItemOwnInstance(NetworkWriter writer, NewItemOwnInstance value)
	{
		if (value == null)
		{
			writer.WriteBool(value: false);
			return;
		}
		writer.WriteBool(value: true);
		writer.WriteVarInt(value.InstanceID);
		writer.WriteSByte(value.Quantity);
		writer.WriteSByte(value.XIdx);
		writer.WriteSByte(value.YIdx);
		writer.WriteVarInt(value.EntityID);
		writer.WriteNetworkBehaviour(value.Charm);
		writer.WriteNetworkBehaviour(value.StoneTablet);
	}

	/// <summary>
	/// Reads instanceID, entityID, then quantity as a signed byte. There is no presence flag, so
	/// the value is always read in full, also when nested inside ItemMetadataWithPosition.
	/// </summary>
	public static ItemMetadata _Read_ItemMetadata(NetworkReader reader)
	{
		return new ItemMetadata
		{
			instanceID = reader.ReadVarInt(),
			entityID = reader.ReadVarInt(),
			quantity = reader.ReadSByte()
		};
	}

	public static void _Write_ItemMetadata(NetworkWriter writer, ItemMetadata value)
	{
		writer.WriteVarInt(value.instanceID);
		writer.WriteVarInt(value.entityID);
		writer.WriteSByte(value.quantity);
	}

	/// <summary>
	/// Reads position through the shared ItemPosition helper, then charmNetId as a VarUInt. Here
	/// the charm is carried as a raw net id rather than as a ReadNetworkBehaviour reference.
	/// </summary>
	public static GridInventory.DependencyEntry _Read_GridInventory_002EDependencyEntry(NetworkReader reader)
	{
		return new GridInventory.DependencyEntry
		{
			position = _Read_ItemPosition(reader),
			charmNetId = reader.ReadVarUInt()
		};
	}

	public static void _Write_GridInventory_002EDependencyEntry(NetworkWriter writer, GridInventory.DependencyEntry value)
	{
		_Write_ItemPosition(writer, value.position);
		writer.WriteVarUInt(value.charmNetId);
	}

	/// <summary>
	/// Each element is written by Writer&lt;ItemMetadata&gt;, with two VarInts and one signed byte
	/// per entry.
	/// </summary>
	public static void _Write_ItemMetadata_005B_005D(NetworkWriter writer, ItemMetadata[] value)
	{
		writer.WriteArray(value);
	}

	public static ItemMetadata[] _Read_ItemMetadata_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<ItemMetadata>();
	}

	public static void _Write_ItemMetadataWithPosition_005B_005D(NetworkWriter writer, ItemMetadataWithPosition[] value)
	{
		writer.WriteArray(value);
	}

	/// <summary>
	/// Nested values are written inline with no separators: two position bytes followed directly by
	/// the ItemMetadata fields. The reader must therefore call the two helpers in the same order.
	/// </summary>
	public static void _Write_ItemMetadataWithPosition(NetworkWriter writer, ItemMetadataWithPosition value)
	{
		_Write_ItemPosition(writer, value.pos);
		_Write_ItemMetadata(writer, value.metadata);
	}

	public static ItemMetadataWithPosition[] _Read_ItemMetadataWithPosition_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<ItemMetadataWithPosition>();
	}

	/// <summary>
	/// Reads pos before metadata, mirroring the inline layout written by
	/// _Write_ItemMetadataWithPosition.
	/// </summary>
	public static ItemMetadataWithPosition _Read_ItemMetadataWithPosition(NetworkReader reader)
	{
		return new ItemMetadataWithPosition
		{
			pos = _Read_ItemPosition(reader),
			metadata = _Read_ItemMetadata(reader)
		};
	}

	/// <summary>
	/// The reason travels as a VarInt of its int value.
	/// </summary>
	public static void _Write_GridInventory_002ECannotThrowItemReason(NetworkWriter writer, GridInventory.CannotThrowItemReason value)
	{
		writer.WriteVarInt((int)value);
	}

	public static GridInventory.CannotThrowItemReason _Read_GridInventory_002ECannotThrowItemReason(NetworkReader reader)
	{
		return (GridInventory.CannotThrowItemReason)reader.ReadVarInt();
	}

	/// <summary>
	/// Reads the position, the criteria type as a VarInt, then six bools: X and Y world position
	/// and the four borders in top, right, bottom, left order. The six bools are indistinguishable
	/// on the wire, so their order here and in the writer is all that keeps, say, borderTop from
	/// landing in borderRight.
	/// </summary>
	public static StoneTablet.AdditionCriteriaData _Read_StoneTablet_002EAdditionCriteriaData(NetworkReader reader)
	{
		return new StoneTablet.AdditionCriteriaData
		{
			position = _Read_ItemPosition(reader),
			effectType = _Read_StoneTablet_002ECriteriaType(reader),
			isXWorldPosition = reader.ReadBool(),
			isYWorldPosition = reader.ReadBool(),
			borderTop = reader.ReadBool(),
			borderRight = reader.ReadBool(),
			borderBottom = reader.ReadBool(),
			borderLeft = reader.ReadBool()
		};
	}

	public static StoneTablet.CriteriaType _Read_StoneTablet_002ECriteriaType(NetworkReader reader)
	{
		return (StoneTablet.CriteriaType)reader.ReadVarInt();
	}

	/// <summary>
	/// Must emit the six bools in the same top, right, bottom, left order that
	/// _Read_StoneTablet_002EAdditionCriteriaData expects.
	/// </summary>
	public static void _Write_StoneTablet_002EAdditionCriteriaData(NetworkWriter writer, StoneTablet.AdditionCriteriaData value)
	{
		_Write_ItemPosition(writer, value.position);
		_Write_StoneTablet_002ECriteriaType(writer, value.effectType);
		writer.WriteBool(value.isXWorldPosition);
		writer.WriteBool(value.isYWorldPosition);
		writer.WriteBool(value.borderTop);
		writer.WriteBool(value.borderRight);
		writer.WriteBool(value.borderBottom);
		writer.WriteBool(value.borderLeft);
	}

	public static void _Write_StoneTablet_002ECriteriaType(NetworkWriter writer, StoneTablet.CriteriaType value)
	{
		writer.WriteVarInt((int)value);
	}

	/// <summary>
	/// Same shape as AdditionCriteriaData except for levelParam, a VarInt read between effectType
	/// and the six bools. Code that handles the two records alike has to account for that extra
	/// field.
	/// </summary>
	public static StoneTablet.AdditionEffectData _Read_StoneTablet_002EAdditionEffectData(NetworkReader reader)
	{
		return new StoneTablet.AdditionEffectData
		{
			position = _Read_ItemPosition(reader),
			effectType = _Read_StoneTablet_002EEffectType(reader),
			levelParam = reader.ReadVarInt(),
			isXWorldPosition = reader.ReadBool(),
			isYWorldPosition = reader.ReadBool(),
			borderTop = reader.ReadBool(),
			borderRight = reader.ReadBool(),
			borderBottom = reader.ReadBool(),
			borderLeft = reader.ReadBool()
		};
	}

	public static StoneTablet.EffectType _Read_StoneTablet_002EEffectType(NetworkReader reader)
	{
		return (StoneTablet.EffectType)reader.ReadVarInt();
	}

	/// <summary>
	/// Writes levelParam right after effectType, matching the reader. Leaving it out would make the
	/// first bool read its bytes.
	/// </summary>
	public static void _Write_StoneTablet_002EAdditionEffectData(NetworkWriter writer, StoneTablet.AdditionEffectData value)
	{
		_Write_ItemPosition(writer, value.position);
		_Write_StoneTablet_002EEffectType(writer, value.effectType);
		writer.WriteVarInt(value.levelParam);
		writer.WriteBool(value.isXWorldPosition);
		writer.WriteBool(value.isYWorldPosition);
		writer.WriteBool(value.borderTop);
		writer.WriteBool(value.borderRight);
		writer.WriteBool(value.borderBottom);
		writer.WriteBool(value.borderLeft);
	}

	public static void _Write_StoneTablet_002EEffectType(NetworkWriter writer, StoneTablet.EffectType value)
	{
		writer.WriteVarInt((int)value);
	}

	/// <summary>
	/// Reads a presence bool first, then hit and hitPlaced, then the nested AdditionCriteriaData
	/// inline without its own flag. A null history costs one bool; a present one costs two bools
	/// plus the whole criteria record.
	/// </summary>
	public static StoneTablet.CriteriaHistory _Read_StoneTablet_002ECriteriaHistory(NetworkReader reader)
	{
		if (!reader.ReadBool())
		{
			return null;
		}
		return new StoneTablet.CriteriaHistory
		{
			hit = reader.ReadBool(),
			hitPlaced = reader.ReadBool(),
			criteria = _Read_StoneTablet_002EAdditionCriteriaData(reader)
		};
	}

	/// <summary>
	/// The nested criteria is written without a null check of its own, so only the outer history
	/// can be absent on the wire.
	/// </summary>
	public static void _Write_StoneTablet_002ECriteriaHistory(NetworkWriter writer, StoneTablet.CriteriaHistory value)
	{
		if (value == null)
		{
			writer.WriteBool(value: false);
			return;
		}
		writer.WriteBool(value: true);
		writer.WriteBool(value.hit);
		writer.WriteBool(value.hitPlaced);
		_Write_StoneTablet_002EAdditionCriteriaData(writer, value.criteria);
	}

	/// <summary>
	/// Reads a presence bool, then the charm as a network object reference and the nested effect
	/// record inline.
	/// </summary>
	public static StoneTablet.CharmIncreaseHistory _Read_StoneTablet_002ECharmIncreaseHistory(NetworkReader reader)
	{
		if (!reader.ReadBool())
		{
			return null;
		}
		return new StoneTablet.CharmIncreaseHistory
		{
			charm = reader.ReadNetworkBehaviour<Charm_Basic>(),
			effect = _Read_StoneTablet_002EAdditionEffectData(reader)
		};
	}

	/// <summary>
	/// Writes the charm reference before the effect record, the order
	/// _Read_StoneTablet_002ECharmIncreaseHistory reads them in.
	/// </summary>
	public static void _Write_StoneTablet_002ECharmIncreaseHistory(NetworkWriter writer, StoneTablet.CharmIncreaseHistory value)
	{
		if (value == null)
		{
			writer.WriteBool(value: false);
			return;
		}
		writer.WriteBool(value: true);
		writer.WriteNetworkBehaviour(value.charm);
		_Write_StoneTablet_002EAdditionEffectData(writer, value.effect);
	}

	/// <summary>
	/// Reads a presence bool, then the id and rewardName strings, playerIndex as a VarInt, and the
	/// isSelected bool.
	/// </summary>
	public static BossRewardSpawner.GeneratedRewardInfo _Read_BossRewardSpawner_002EGeneratedRewardInfo(NetworkReader reader)
	{
		if (!reader.ReadBool())
		{
			return null;
		}
		return new BossRewardSpawner.GeneratedRewardInfo
		{
			id = reader.ReadString(),
			rewardName = reader.ReadString(),
			playerIndex = reader.ReadVarInt(),
			isSelected = reader.ReadBool()
		};
	}

	/// <summary>
	/// Writes false alone for null. Otherwise it writes the four fields in the reader's order, with
	/// id before rewardName, since both are strings.
	/// </summary>
	public static void _Write_BossRewardSpawner_002EGeneratedRewardInfo(NetworkWriter writer, BossRewardSpawner.GeneratedRewardInfo value)
	{
		if (value == null)
		{
			writer.WriteBool(value: false);
			return;
		}
		writer.WriteBool(value: true);
		writer.WriteString(value.id);
		writer.WriteString(value.rewardName);
		writer.WriteVarInt(value.playerIndex);
		writer.WriteBool(value.isSelected);
	}

	public static void _Write_MiracleMetadata_005B_005D(NetworkWriter writer, MiracleMetadata[] value)
	{
		writer.WriteArray(value);
	}

	/// <summary>
	/// Writes instanceID as a VarInt, then id as a string. There is no presence flag, so each array
	/// element is written whole.
	/// </summary>
	public static void _Write_MiracleMetadata(NetworkWriter writer, MiracleMetadata value)
	{
		writer.WriteVarInt(value.instanceID);
		writer.WriteString(value.id);
	}

	public static MiracleMetadata[] _Read_MiracleMetadata_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<MiracleMetadata>();
	}

	public static MiracleMetadata _Read_MiracleMetadata(NetworkReader reader)
	{
		return new MiracleMetadata
		{
			instanceID = reader.ReadVarInt(),
			id = reader.ReadString()
		};
	}

	/// <summary>
	/// Reads two VarInts, instanceID then entityID, which are always present.
	/// </summary>
	public static SephiriteRewardMetadata _Read_SephiriteRewardMetadata(NetworkReader reader)
	{
		return new SephiriteRewardMetadata
		{
			instanceID = reader.ReadVarInt(),
			entityID = reader.ReadVarInt()
		};
	}

	public static void _Write_SephiriteRewardMetadata(NetworkWriter writer, SephiriteRewardMetadata value)
	{
		writer.WriteVarInt(value.instanceID);
		writer.WriteVarInt(value.entityID);
	}

	/// <summary>
	/// The emoji enum is sent as a VarInt of its int value.
	/// </summary>
	public static void _Write_UnitAvatar_002EEEmoji(NetworkWriter writer, UnitAvatar.EEmoji value)
	{
		writer.WriteVarInt((int)value);
	}

	public static UnitAvatar.EEmoji _Read_UnitAvatar_002EEEmoji(NetworkReader reader)
	{
		return (UnitAvatar.EEmoji)reader.ReadVarInt();
	}

	/// <summary>
	/// Each element is written by Writer&lt;Vector2&gt;, which is registered as WriteVector2.
	/// </summary>
	public static void _Write_UnityEngine_002EVector2_005B_005D(NetworkWriter writer, Vector2[] value)
	{
		writer.WriteArray(value);
	}

	public static Vector2[] _Read_UnityEngine_002EVector2_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<Vector2>();
	}

	/// <summary>
	/// Builds the value through the constructor rather than an initializer. C# evaluates arguments
	/// left to right, so the string is read before the elemental type, matching the writer's
	/// Id-then-ElementalType order.
	/// </summary>
	public static DamageKey _Read_DamageKey(NetworkReader reader)
	{
		return new DamageKey(reader.ReadString(), _Read_EDamageElementalType(reader));
	}

	/// <summary>
	/// Takes Id and ElementalType from the value, the same two pieces the reader passes back into
	/// the DamageKey constructor.
	/// </summary>
	public static void _Write_DamageKey(NetworkWriter writer, DamageKey value)
	{
		writer.WriteString(value.Id);
		_Write_EDamageElementalType(writer, value.ElementalType);
	}

	public static EWeaponType _Read_EWeaponType(NetworkReader reader)
	{
		return (EWeaponType)reader.ReadVarInt();
	}

	public static void _Write_EWeaponType(NetworkWriter writer, EWeaponType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static void _Write_Loc_002EKeywordValue_005B_005D(NetworkWriter writer, Loc.KeywordValue[] value)
	{
		writer.WriteArray(value);
	}

	/// <summary>
	/// color is written whether or not changeColor is set, so every entry has the same field set:
	/// keyword, value, the changeColor flag and a Color.
	/// </summary>
	public static void _Write_Loc_002EKeywordValue(NetworkWriter writer, Loc.KeywordValue value)
	{
		writer.WriteString(value.keyword);
		writer.WriteString(value.value);
		writer.WriteBool(value.changeColor);
		writer.WriteColor(value.color);
	}

	public static Loc.KeywordValue[] _Read_Loc_002EKeywordValue_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<Loc.KeywordValue>();
	}

	/// <summary>
	/// Reads keyword before value; both are strings, so swapping them in one helper would exchange
	/// them without error.
	/// </summary>
	public static Loc.KeywordValue _Read_Loc_002EKeywordValue(NetworkReader reader)
	{
		return new Loc.KeywordValue
		{
			keyword = reader.ReadString(),
			value = reader.ReadString(),
			changeColor = reader.ReadBool(),
			color = reader.ReadColor()
		};
	}

	/// <summary>
	/// Personality and faction alignment use the int VarInt encoding, with their readers just
	/// below.
	/// </summary>
	public static void _Write_EPersonality(NetworkWriter writer, EPersonality value)
	{
		writer.WriteVarInt((int)value);
	}

	public static void _Write_EFactionAlignment(NetworkWriter writer, EFactionAlignment value)
	{
		writer.WriteVarInt((int)value);
	}

	public static EPersonality _Read_EPersonality(NetworkReader reader)
	{
		return (EPersonality)reader.ReadVarInt();
	}

	public static EFactionAlignment _Read_EFactionAlignment(NetworkReader reader)
	{
		return (EFactionAlignment)reader.ReadVarInt();
	}

	/// <summary>
	/// The per-unit state enums from here on follow one pattern: the int value goes as a VarInt and
	/// is cast back unchecked. This lets each be passed through the generic Writer/Reader slots.
	/// </summary>
	public static void _Write_Unit_ArmadilloGolem_002EEHeadState(NetworkWriter writer, Unit_ArmadilloGolem.EHeadState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_ArmadilloGolem.EHeadState _Read_Unit_ArmadilloGolem_002EEHeadState(NetworkReader reader)
	{
		return (Unit_ArmadilloGolem.EHeadState)reader.ReadVarInt();
	}

	public static void _Write_Unit_ArmadilloGolem_Hand_002EEHandState(NetworkWriter writer, Unit_ArmadilloGolem_Hand.EHandState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_ArmadilloGolem_Hand.EHandState _Read_Unit_ArmadilloGolem_Hand_002EEHandState(NetworkReader reader)
	{
		return (Unit_ArmadilloGolem_Hand.EHandState)reader.ReadVarInt();
	}

	public static void _Write_ESpeechBubbleType(NetworkWriter writer, ESpeechBubbleType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static ESpeechBubbleType _Read_ESpeechBubbleType(NetworkReader reader)
	{
		return (ESpeechBubbleType)reader.ReadVarInt();
	}

	public static void _Write_Unit_BabaMerchantHard_002EEState(NetworkWriter writer, Unit_BabaMerchantHard.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_BabaMerchantHard.EState _Read_Unit_BabaMerchantHard_002EEState(NetworkReader reader)
	{
		return (Unit_BabaMerchantHard.EState)reader.ReadVarInt();
	}

	/// <summary>
	/// Each element is written by Writer&lt;Vector3&gt;, registered as WriteVector3.
	/// </summary>
	public static void _Write_UnityEngine_002EVector3_005B_005D(NetworkWriter writer, Vector3[] value)
	{
		writer.WriteArray(value);
	}

	public static Vector3[] _Read_UnityEngine_002EVector3_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<Vector3>();
	}

	public static void _Write_Unit_BirdDemon_002EEPatternState(NetworkWriter writer, Unit_BirdDemon.EPatternState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_BirdDemon.EPatternState _Read_Unit_BirdDemon_002EEPatternState(NetworkReader reader)
	{
		return (Unit_BirdDemon.EPatternState)reader.ReadVarInt();
	}

	public static void _Write_Unit_BoneDemon_002EEState(NetworkWriter writer, Unit_BoneDemon.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_BoneDemon.EState _Read_Unit_BoneDemon_002EEState(NetworkReader reader)
	{
		return (Unit_BoneDemon.EState)reader.ReadVarInt();
	}

	public static void _Write_Unit_CannonDemon_002EEState(NetworkWriter writer, Unit_CannonDemon.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_CannonDemon.EState _Read_Unit_CannonDemon_002EEState(NetworkReader reader)
	{
		return (Unit_CannonDemon.EState)reader.ReadVarInt();
	}

	public static void _Write_Unit_CrystalDemon_002EEState(NetworkWriter writer, Unit_CrystalDemon.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_CrystalDemon.EState _Read_Unit_CrystalDemon_002EEState(NetworkReader reader)
	{
		return (Unit_CrystalDemon.EState)reader.ReadVarInt();
	}

	public static void _Write_Unit_Soldier_002EEState(NetworkWriter writer, Unit_Soldier.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_Soldier.EState _Read_Unit_Soldier_002EEState(NetworkReader reader)
	{
		return (Unit_Soldier.EState)reader.ReadVarInt();
	}

	public static void _Write_EMonsterAttackPhase(NetworkWriter writer, EMonsterAttackPhase value)
	{
		writer.WriteVarInt((int)value);
	}

	public static EMonsterAttackPhase _Read_EMonsterAttackPhase(NetworkReader reader)
	{
		return (EMonsterAttackPhase)reader.ReadVarInt();
	}

	public static void _Write_Unit_FanaticDemonSamurai_002EEPatternState(NetworkWriter writer, Unit_FanaticDemonSamurai.EPatternState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_FanaticDemonSamurai.EPatternState _Read_Unit_FanaticDemonSamurai_002EEPatternState(NetworkReader reader)
	{
		return (Unit_FanaticDemonSamurai.EPatternState)reader.ReadVarInt();
	}

	public static void _Write_Unit_Howitzer_002EEState(NetworkWriter writer, Unit_Howitzer.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_Howitzer.EState _Read_Unit_Howitzer_002EEState(NetworkReader reader)
	{
		return (Unit_Howitzer.EState)reader.ReadVarInt();
	}

	/// <summary>
	/// HugeSkeleton has two separate enums, each with its own slot, so both can be sent on their
	/// own.
	/// </summary>
	public static void _Write_Unit_HugeSkeleton_002EECurrentAction(NetworkWriter writer, Unit_HugeSkeleton.ECurrentAction value)
	{
		writer.WriteVarInt((int)value);
	}

	public static void _Write_Unit_HugeSkeleton_002EEAttackAnimationState(NetworkWriter writer, Unit_HugeSkeleton.EAttackAnimationState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_HugeSkeleton.ECurrentAction _Read_Unit_HugeSkeleton_002EECurrentAction(NetworkReader reader)
	{
		return (Unit_HugeSkeleton.ECurrentAction)reader.ReadVarInt();
	}

	public static Unit_HugeSkeleton.EAttackAnimationState _Read_Unit_HugeSkeleton_002EEAttackAnimationState(NetworkReader reader)
	{
		return (Unit_HugeSkeleton.EAttackAnimationState)reader.ReadVarInt();
	}

	public static void _Write_Unit_KnightDemon_002EEState(NetworkWriter writer, Unit_KnightDemon.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_KnightDemon.EState _Read_Unit_KnightDemon_002EEState(NetworkReader reader)
	{
		return (Unit_KnightDemon.EState)reader.ReadVarInt();
	}

	public static void _Write_Unit_LibraryGuard_002EEState(NetworkWriter writer, Unit_LibraryGuard.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_LibraryGuard.EState _Read_Unit_LibraryGuard_002EEState(NetworkReader reader)
	{
		return (Unit_LibraryGuard.EState)reader.ReadVarInt();
	}

	public static void _Write_Unit_OinkChief_002EEActionState(NetworkWriter writer, Unit_OinkChief.EActionState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_OinkChief.EActionState _Read_Unit_OinkChief_002EEActionState(NetworkReader reader)
	{
		return (Unit_OinkChief.EActionState)reader.ReadVarInt();
	}

	public static void _Write_Unit_PantherRogueKing_002EEPatternState(NetworkWriter writer, Unit_PantherRogueKing.EPatternState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_PantherRogueKing.EPatternState _Read_Unit_PantherRogueKing_002EEPatternState(NetworkReader reader)
	{
		return (Unit_PantherRogueKing.EPatternState)reader.ReadVarInt();
	}

	public static void _Write_Unit_PoisonDemon_002EEState(NetworkWriter writer, Unit_PoisonDemon.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_PoisonDemon.EState _Read_Unit_PoisonDemon_002EEState(NetworkReader reader)
	{
		return (Unit_PoisonDemon.EState)reader.ReadVarInt();
	}

	/// <summary>
	/// QBoss registers three independent enums. Each pair must use the same VarInt encoding on both
	/// sides.
	/// </summary>
	public static void _Write_Unit_QBoss_002EEAnimation(NetworkWriter writer, Unit_QBoss.EAnimation value)
	{
		writer.WriteVarInt((int)value);
	}

	public static void _Write_Unit_QBoss_002EEStompJumpPhase(NetworkWriter writer, Unit_QBoss.EStompJumpPhase value)
	{
		writer.WriteVarInt((int)value);
	}

	public static void _Write_Unit_QBoss_002EELevitationPhase(NetworkWriter writer, Unit_QBoss.ELevitationPhase value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QBoss.EAnimation _Read_Unit_QBoss_002EEAnimation(NetworkReader reader)
	{
		return (Unit_QBoss.EAnimation)reader.ReadVarInt();
	}

	public static Unit_QBoss.EStompJumpPhase _Read_Unit_QBoss_002EEStompJumpPhase(NetworkReader reader)
	{
		return (Unit_QBoss.EStompJumpPhase)reader.ReadVarInt();
	}

	public static Unit_QBoss.ELevitationPhase _Read_Unit_QBoss_002EELevitationPhase(NetworkReader reader)
	{
		return (Unit_QBoss.ELevitationPhase)reader.ReadVarInt();
	}

	public static void _Write_QQBossLineZone_002EEDirection(NetworkWriter writer, QQBossLineZone.EDirection value)
	{
		writer.WriteVarInt((int)value);
	}

	public static QQBossLineZone.EDirection _Read_QQBossLineZone_002EEDirection(NetworkReader reader)
	{
		return (QQBossLineZone.EDirection)reader.ReadVarInt();
	}

	public static void _Write_Unit_QQBoss_002EEAnimation(NetworkWriter writer, Unit_QQBoss.EAnimation value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QQBoss.EAnimation _Read_Unit_QQBoss_002EEAnimation(NetworkReader reader)
	{
		return (Unit_QQBoss.EAnimation)reader.ReadVarInt();
	}

	public static void _Write_Unit_QQBossTentacle_002EEAttackDirection(NetworkWriter writer, Unit_QQBossTentacle.EAttackDirection value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QQBossTentacle.EAttackDirection _Read_Unit_QQBossTentacle_002EEAttackDirection(NetworkReader reader)
	{
		return (Unit_QQBossTentacle.EAttackDirection)reader.ReadVarInt();
	}

	public static void _Write_Unit_QQQBoss_002EEBodyType(NetworkWriter writer, Unit_QQQBoss.EBodyType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QQQBoss.EBodyType _Read_Unit_QQQBoss_002EEBodyType(NetworkReader reader)
	{
		return (Unit_QQQBoss.EBodyType)reader.ReadVarInt();
	}

	public static void _Write_Unit_QQQBoss_002EEInAndOutAttackType(NetworkWriter writer, Unit_QQQBoss.EInAndOutAttackType value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QQQBoss.EInAndOutAttackType _Read_Unit_QQQBoss_002EEInAndOutAttackType(NetworkReader reader)
	{
		return (Unit_QQQBoss.EInAndOutAttackType)reader.ReadVarInt();
	}

	public static void _Write_Unit_QQQBoss_002EEAnimation(NetworkWriter writer, Unit_QQQBoss.EAnimation value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QQQBoss.EAnimation _Read_Unit_QQQBoss_002EEAnimation(NetworkReader reader)
	{
		return (Unit_QQQBoss.EAnimation)reader.ReadVarInt();
	}

	public static void _Write_Unit_QQQBossObeliskSummoner_002EEState(NetworkWriter writer, Unit_QQQBossObeliskSummoner.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QQQBossObeliskSummoner.EState _Read_Unit_QQQBossObeliskSummoner_002EEState(NetworkReader reader)
	{
		return (Unit_QQQBossObeliskSummoner.EState)reader.ReadVarInt();
	}

	public static void _Write_Unit_QTempleMB_L_002EEAnimation(NetworkWriter writer, Unit_QTempleMB_L.EAnimation value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QTempleMB_L.EAnimation _Read_Unit_QTempleMB_L_002EEAnimation(NetworkReader reader)
	{
		return (Unit_QTempleMB_L.EAnimation)reader.ReadVarInt();
	}

	public static void _Write_Unit_QTempleMB_M_002EEPatternState(NetworkWriter writer, Unit_QTempleMB_M.EPatternState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_QTempleMB_M.EPatternState _Read_Unit_QTempleMB_M_002EEPatternState(NetworkReader reader)
	{
		return (Unit_QTempleMB_M.EPatternState)reader.ReadVarInt();
	}

	/// <summary>
	/// Each element goes through Writer&lt;float&gt;, which is registered as WriteFloat, so every
	/// entry is fixed width.
	/// </summary>
	public static void _Write_System_002ESingle_005B_005D(NetworkWriter writer, float[] value)
	{
		writer.WriteArray(value);
	}

	public static float[] _Read_System_002ESingle_005B_005D(NetworkReader reader)
	{
		return reader.ReadArray<float>();
	}

	public static void _Write_Unit_SpikeEye_002EECurrentAction(NetworkWriter writer, Unit_SpikeEye.ECurrentAction value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_SpikeEye.ECurrentAction _Read_Unit_SpikeEye_002EECurrentAction(NetworkReader reader)
	{
		return (Unit_SpikeEye.ECurrentAction)reader.ReadVarInt();
	}

	public static void _Write_Unit_VampireBat_002EEState(NetworkWriter writer, Unit_VampireBat.EState value)
	{
		writer.WriteVarInt((int)value);
	}

	public static Unit_VampireBat.EState _Read_Unit_VampireBat_002EEState(NetworkReader reader)
	{
		return (Unit_VampireBat.EState)reader.ReadVarInt();
	}

	/// <summary>
	/// The damage result travels as its int value through a VarInt.
	/// </summary>
	public static void _Write_EApplyDamageResult(NetworkWriter writer, EApplyDamageResult value)
	{
		writer.WriteVarInt((int)value);
	}

	public static EApplyDamageResult _Read_EApplyDamageResult(NetworkReader reader)
	{
		return (EApplyDamageResult)reader.ReadVarInt();
	}

	/// <summary>
	/// Reads four VarInts: entityId, idx, order, quantity. All are int, so only their order
	/// separates them on the wire.
	/// </summary>
	public static ItemController.QuickSlot _Read_ItemController_002EQuickSlot(NetworkReader reader)
	{
		return new ItemController.QuickSlot
		{
			entityId = reader.ReadVarInt(),
			idx = reader.ReadVarInt(),
			order = reader.ReadVarInt(),
			quantity = reader.ReadVarInt()
		};
	}

	/// <summary>
	/// Writes the four fields in the same order _Read_ItemController_002EQuickSlot reads them.
	/// </summary>
	public static void _Write_ItemController_002EQuickSlot(NetworkWriter writer, ItemController.QuickSlot value)
	{
		writer.WriteVarInt(value.entityId);
		writer.WriteVarInt(value.idx);
		writer.WriteVarInt(value.order);
		writer.WriteVarInt(value.quantity);
	}

	/// <summary>
	/// Unity calls this once before the first scene loads. It fills the static
	/// Writer&lt;T&gt;.write and Reader&lt;T&gt;.read slots that generic writes, reads and the
	/// array helpers look up by type. A type with no slot assigned here gets no function from this
	/// method. The relative order of the assignments carries no meaning, since each slot is
	/// independent and is only looked up when used.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	public static void InitReadWriters()
	{
		// Primitive types come first. Each nullable variant gets its own slot using the Nullable
		// writer, so byte and byte? have distinct encodings and must be read with their own
		// matching readers.
		Writer<byte>.write = delegate(NetworkWriter w, byte v)
		{
			w.WriteByte(v);
		};
		Writer<byte?>.write = delegate(NetworkWriter w, byte? v)
		{
			w.WriteByteNullable(v);
		};
		Writer<sbyte>.write = delegate(NetworkWriter w, sbyte v)
		{
			w.WriteSByte(v);
		};
		Writer<sbyte?>.write = delegate(NetworkWriter w, sbyte? v)
		{
			w.WriteSByteNullable(v);
		};
		Writer<char>.write = delegate(NetworkWriter w, char v)
		{
			w.WriteChar(v);
		};
		Writer<char?>.write = delegate(NetworkWriter w, char? v)
		{
			w.WriteCharNullable(v);
		};
		Writer<bool>.write = delegate(NetworkWriter w, bool v)
		{
			w.WriteBool(v);
		};
		Writer<bool?>.write = delegate(NetworkWriter w, bool? v)
		{
			w.WriteBoolNullable(v);
		};
		Writer<short>.write = delegate(NetworkWriter w, short v)
		{
			w.WriteShort(v);
		};
		Writer<short?>.write = delegate(NetworkWriter w, short? v)
		{
			w.WriteShortNullable(v);
		};
		Writer<ushort>.write = delegate(NetworkWriter w, ushort v)
		{
			w.WriteUShort(v);
		};
		Writer<ushort?>.write = delegate(NetworkWriter w, ushort? v)
		{
			w.WriteUShortNullable(v);
		};
		// int, uint, long and ulong map to variable-length writers, so every int serialized
		// through Writer<int>, including elements of int[], uses VarInt. Reader<int> must stay
		// ReadVarInt to match.
		Writer<int>.write = delegate(NetworkWriter w, int v)
		{
			w.WriteVarInt(v);
		};
		Writer<int?>.write = delegate(NetworkWriter w, int? v)
		{
			w.WriteIntNullable(v);
		};
		Writer<uint>.write = delegate(NetworkWriter w, uint v)
		{
			w.WriteVarUInt(v);
		};
		Writer<uint?>.write = delegate(NetworkWriter w, uint? v)
		{
			w.WriteUIntNullable(v);
		};
		Writer<long>.write = delegate(NetworkWriter w, long v)
		{
			w.WriteVarLong(v);
		};
		Writer<long?>.write = delegate(NetworkWriter w, long? v)
		{
			w.WriteLongNullable(v);
		};
		Writer<ulong>.write = delegate(NetworkWriter w, ulong v)
		{
			w.WriteVarULong(v);
		};
		Writer<ulong?>.write = delegate(NetworkWriter w, ulong? v)
		{
			w.WriteULongNullable(v);
		};
		Writer<float>.write = delegate(NetworkWriter w, float v)
		{
			w.WriteFloat(v);
		};
		Writer<float?>.write = delegate(NetworkWriter w, float? v)
		{
			w.WriteFloatNullable(v);
		};
		Writer<double>.write = delegate(NetworkWriter w, double v)
		{
			w.WriteDouble(v);
		};
		Writer<double?>.write = delegate(NetworkWriter w, double? v)
		{
			w.WriteDoubleNullable(v);
		};
		Writer<decimal>.write = delegate(NetworkWriter w, decimal v)
		{
			w.WriteDecimal(v);
		};
		Writer<decimal?>.write = delegate(NetworkWriter w, decimal? v)
		{
			w.WriteDecimalNullable(v);
		};
		Writer<Half>.write = delegate(NetworkWriter w, Half v)
		{
			w.WriteHalf(v);
		};
		Writer<string>.write = delegate(NetworkWriter w, string v)
		{
			w.WriteString(v);
		};
		// byte[] uses WriteBytesAndSize, a length prefix followed by the bytes, and
		// ArraySegment<byte> uses its segment counterpart. The readers below must use the matching
		// AndSize calls.
		Writer<byte[]>.write = delegate(NetworkWriter w, byte[] v)
		{
			w.WriteBytesAndSize(v);
		};
		Writer<ArraySegment<byte>>.write = delegate(NetworkWriter w, ArraySegment<byte> v)
		{
			w.WriteArraySegmentAndSize(v);
		};
		Writer<Vector2>.write = delegate(NetworkWriter w, Vector2 v)
		{
			w.WriteVector2(v);
		};
		Writer<Vector2?>.write = delegate(NetworkWriter w, Vector2? v)
		{
			w.WriteVector2Nullable(v);
		};
		Writer<Vector3>.write = delegate(NetworkWriter w, Vector3 v)
		{
			w.WriteVector3(v);
		};
		Writer<Vector3?>.write = delegate(NetworkWriter w, Vector3? v)
		{
			w.WriteVector3Nullable(v);
		};
		Writer<Vector4>.write = delegate(NetworkWriter w, Vector4 v)
		{
			w.WriteVector4(v);
		};
		Writer<Vector4?>.write = delegate(NetworkWriter w, Vector4? v)
		{
			w.WriteVector4Nullable(v);
		};
		Writer<Vector2Int>.write = delegate(NetworkWriter w, Vector2Int v)
		{
			w.WriteVector2Int(v);
		};
		Writer<Vector2Int?>.write = delegate(NetworkWriter w, Vector2Int? v)
		{
			w.WriteVector2IntNullable(v);
		};
		Writer<Vector3Int>.write = delegate(NetworkWriter w, Vector3Int v)
		{
			w.WriteVector3Int(v);
		};
		Writer<Vector3Int?>.write = delegate(NetworkWriter w, Vector3Int? v)
		{
			w.WriteVector3IntNullable(v);
		};
		Writer<Color>.write = delegate(NetworkWriter w, Color v)
		{
			w.WriteColor(v);
		};
		Writer<Color?>.write = delegate(NetworkWriter w, Color? v)
		{
			w.WriteColorNullable(v);
		};
		Writer<Color32>.write = delegate(NetworkWriter w, Color32 v)
		{
			w.WriteColor32(v);
		};
		Writer<Color32?>.write = delegate(NetworkWriter w, Color32? v)
		{
			w.WriteColor32Nullable(v);
		};
		Writer<Quaternion>.write = delegate(NetworkWriter w, Quaternion v)
		{
			w.WriteQuaternion(v);
		};
		Writer<Quaternion?>.write = delegate(NetworkWriter w, Quaternion? v)
		{
			w.WriteQuaternionNullable(v);
		};
		Writer<Rect>.write = delegate(NetworkWriter w, Rect v)
		{
			w.WriteRect(v);
		};
		Writer<Rect?>.write = delegate(NetworkWriter w, Rect? v)
		{
			w.WriteRectNullable(v);
		};
		Writer<Plane>.write = delegate(NetworkWriter w, Plane v)
		{
			w.WritePlane(v);
		};
		Writer<Plane?>.write = delegate(NetworkWriter w, Plane? v)
		{
			w.WritePlaneNullable(v);
		};
		Writer<Ray>.write = delegate(NetworkWriter w, Ray v)
		{
			w.WriteRay(v);
		};
		Writer<Ray?>.write = delegate(NetworkWriter w, Ray? v)
		{
			w.WriteRayNullable(v);
		};
		Writer<LayerMask>.write = delegate(NetworkWriter w, LayerMask v)
		{
			w.WriteLayerMask(v);
		};
		Writer<LayerMask?>.write = delegate(NetworkWriter w, LayerMask? v)
		{
			w.WriteLayerMaskNullable(v);
		};
		Writer<Matrix4x4>.write = delegate(NetworkWriter w, Matrix4x4 v)
		{
			w.WriteMatrix4x4(v);
		};
		Writer<Matrix4x4?>.write = delegate(NetworkWriter w, Matrix4x4? v)
		{
			w.WriteMatrix4x4Nullable(v);
		};
		Writer<Guid>.write = delegate(NetworkWriter w, Guid v)
		{
			w.WriteGuid(v);
		};
		Writer<Guid?>.write = delegate(NetworkWriter w, Guid? v)
		{
			w.WriteGuidNullable(v);
		};
		// NetworkIdentity, NetworkBehaviour, Transform and GameObject are sent as references to
		// networked objects through the writer's dedicated methods, rather than as their full
		// data.
		Writer<NetworkIdentity>.write = delegate(NetworkWriter w, NetworkIdentity v)
		{
			w.WriteNetworkIdentity(v);
		};
		Writer<NetworkBehaviour>.write = delegate(NetworkWriter w, NetworkBehaviour v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<Transform>.write = delegate(NetworkWriter w, Transform v)
		{
			w.WriteTransform(v);
		};
		Writer<GameObject>.write = delegate(NetworkWriter w, GameObject v)
		{
			w.WriteGameObject(v);
		};
		Writer<Uri>.write = delegate(NetworkWriter w, Uri v)
		{
			w.WriteUri(v);
		};
		Writer<Texture2D>.write = delegate(NetworkWriter w, Texture2D v)
		{
			w.WriteTexture2D(v);
		};
		Writer<Sprite>.write = delegate(NetworkWriter w, Sprite v)
		{
			w.WriteSprite(v);
		};
		Writer<DateTime>.write = delegate(NetworkWriter w, DateTime v)
		{
			w.WriteDateTime(v);
		};
		Writer<DateTime?>.write = delegate(NetworkWriter w, DateTime? v)
		{
			w.WriteDateTimeNullable(v);
		};
		// The message types from here on point at the _Write_ helpers above. Each lambda only
		// forwards, so changing an encoding means editing the helper, not this line.
		Writer<TimeSnapshotMessage>.write = delegate(NetworkWriter w, TimeSnapshotMessage v)
		{
			_Write_Mirror_002ETimeSnapshotMessage(w, v);
		};
		Writer<ReadyMessage>.write = delegate(NetworkWriter w, ReadyMessage v)
		{
			_Write_Mirror_002EReadyMessage(w, v);
		};
		Writer<NotReadyMessage>.write = delegate(NetworkWriter w, NotReadyMessage v)
		{
			_Write_Mirror_002ENotReadyMessage(w, v);
		};
		Writer<AddPlayerMessage>.write = delegate(NetworkWriter w, AddPlayerMessage v)
		{
			_Write_Mirror_002EAddPlayerMessage(w, v);
		};
		Writer<SceneMessage>.write = delegate(NetworkWriter w, SceneMessage v)
		{
			_Write_Mirror_002ESceneMessage(w, v);
		};
		Writer<SceneOperation>.write = delegate(NetworkWriter w, SceneOperation v)
		{
			_Write_Mirror_002ESceneOperation(w, v);
		};
		Writer<CommandMessage>.write = delegate(NetworkWriter w, CommandMessage v)
		{
			_Write_Mirror_002ECommandMessage(w, v);
		};
		Writer<RpcMessage>.write = delegate(NetworkWriter w, RpcMessage v)
		{
			_Write_Mirror_002ERpcMessage(w, v);
		};
		Writer<SpawnMessage>.write = delegate(NetworkWriter w, SpawnMessage v)
		{
			_Write_Mirror_002ESpawnMessage(w, v);
		};
		Writer<SpawnFlags>.write = delegate(NetworkWriter w, SpawnFlags v)
		{
			_Write_Mirror_002ESpawnFlags(w, v);
		};
		Writer<ChangeOwnerMessage>.write = delegate(NetworkWriter w, ChangeOwnerMessage v)
		{
			_Write_Mirror_002EChangeOwnerMessage(w, v);
		};
		Writer<ObjectSpawnStartedMessage>.write = delegate(NetworkWriter w, ObjectSpawnStartedMessage v)
		{
			_Write_Mirror_002EObjectSpawnStartedMessage(w, v);
		};
		Writer<ObjectSpawnFinishedMessage>.write = delegate(NetworkWriter w, ObjectSpawnFinishedMessage v)
		{
			_Write_Mirror_002EObjectSpawnFinishedMessage(w, v);
		};
		Writer<ObjectDestroyMessage>.write = delegate(NetworkWriter w, ObjectDestroyMessage v)
		{
			_Write_Mirror_002EObjectDestroyMessage(w, v);
		};
		Writer<ObjectHideMessage>.write = delegate(NetworkWriter w, ObjectHideMessage v)
		{
			_Write_Mirror_002EObjectHideMessage(w, v);
		};
		Writer<EntityStateMessage>.write = delegate(NetworkWriter w, EntityStateMessage v)
		{
			_Write_Mirror_002EEntityStateMessage(w, v);
		};
		Writer<NetworkPingMessage>.write = delegate(NetworkWriter w, NetworkPingMessage v)
		{
			_Write_Mirror_002ENetworkPingMessage(w, v);
		};
		Writer<NetworkPongMessage>.write = delegate(NetworkWriter w, NetworkPongMessage v)
		{
			_Write_Mirror_002ENetworkPongMessage(w, v);
		};
		// SyncData and PredictedSyncData are handed to SyncDataReaderWriter and
		// PredictedSyncDataReadWrite, whose encodings live outside this class. Their readers are
		// assigned as method groups further down.
		Writer<SyncData>.write = delegate(NetworkWriter writer, SyncData value)
		{
			SyncDataReaderWriter.WriteSyncData(writer, value);
		};
		Writer<PredictedSyncData>.write = delegate(NetworkWriter writer, PredictedSyncData value)
		{
			PredictedSyncDataReadWrite.WritePredictedSyncData(writer, value);
		};
		Writer<ServerRequest>.write = delegate(NetworkWriter w, ServerRequest v)
		{
			_Write_Mirror_002EDiscovery_002EServerRequest(w, v);
		};
		Writer<ServerResponse>.write = delegate(NetworkWriter w, ServerResponse v)
		{
			_Write_Mirror_002EDiscovery_002EServerResponse(w, v);
		};
		Writer<VersionMessage>.write = delegate(NetworkWriter w, VersionMessage v)
		{
			_Write_BratavexNetworkAuthenticator_002EBratavexNetworkAuthenticator_002EVersionMessage(w, v);
		};
		Writer<VersionResponseMessage>.write = delegate(NetworkWriter w, VersionResponseMessage v)
		{
			_Write_BratavexNetworkAuthenticator_002EBratavexNetworkAuthenticator_002EVersionResponseMessage(w, v);
		};
		// Game components deriving from NetworkBehaviour are written with WriteNetworkBehaviour
		// and read back with the typed ReadNetworkBehaviour<T>. The reader's type argument must
		// match the slot type.
		Writer<UnitAvatar>.write = delegate(NetworkWriter w, UnitAvatar v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<UnitAvatar.ShieldData>.write = delegate(NetworkWriter w, UnitAvatar.ShieldData v)
		{
			_Write_UnitAvatar_002EShieldData(w, v);
		};
		Writer<DamageData>.write = delegate(NetworkWriter w, DamageData v)
		{
			_Write_DamageData(w, v);
		};
		Writer<EDamageType>.write = delegate(NetworkWriter w, EDamageType v)
		{
			_Write_EDamageType(w, v);
		};
		Writer<EDamageElementalType>.write = delegate(NetworkWriter w, EDamageElementalType v)
		{
			_Write_EDamageElementalType(w, v);
		};
		// Both the array slot and the element slot are registered. The array helper looks up the
		// element slot on each call, so both must be present before a DamageFeedback[] is sent.
		Writer<DamageFeedback[]>.write = delegate(NetworkWriter w, DamageFeedback[] v)
		{
			_Write_DamageFeedback_005B_005D(w, v);
		};
		Writer<DamageFeedback>.write = delegate(NetworkWriter w, DamageFeedback v)
		{
			_Write_DamageFeedback(w, v);
		};
		Writer<UnitKillData>.write = delegate(NetworkWriter w, UnitKillData v)
		{
			_Write_UnitKillData(w, v);
		};
		Writer<EDamageFromType>.write = delegate(NetworkWriter w, EDamageFromType v)
		{
			_Write_EDamageFromType(w, v);
		};
		Writer<EAttackDashCurveType>.write = delegate(NetworkWriter w, EAttackDashCurveType v)
		{
			_Write_EAttackDashCurveType(w, v);
		};
		Writer<GridInventory>.write = delegate(NetworkWriter w, GridInventory v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<PotionEffect>.write = delegate(NetworkWriter w, PotionEffect v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<Safe>.write = delegate(NetworkWriter w, Safe v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<ItemAdditionCheckResult>.write = delegate(NetworkWriter w, ItemAdditionCheckResult v)
		{
			_Write_ItemAdditionCheckResult(w, v);
		};
		Writer<EMonsterType>.write = delegate(NetworkWriter w, EMonsterType v)
		{
			_Write_EMonsterType(w, v);
		};
		Writer<AttackSummonBone>.write = delegate(NetworkWriter w, AttackSummonBone v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<Charm_Magic>.write = delegate(NetworkWriter w, Charm_Magic v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<ECastingType>.write = delegate(NetworkWriter w, ECastingType v)
		{
			_Write_ECastingType(w, v);
		};
		Writer<EMagicClass>.write = delegate(NetworkWriter w, EMagicClass v)
		{
			_Write_EMagicClass(w, v);
		};
		Writer<ECanUseSkillResult>.write = delegate(NetworkWriter w, ECanUseSkillResult v)
		{
			_Write_ECanUseSkillResult(w, v);
		};
		Writer<PlayerSpawner>.write = delegate(NetworkWriter w, PlayerSpawner v)
		{
			w.WriteNetworkBehaviour(v);
		};
		// The slot points at the flagged writer, so a null FloorData sent through it costs a
		// single bool.
		Writer<FloorData>.write = delegate(NetworkWriter w, FloorData v)
		{
			_Write_FloorData(w, v);
		};
		Writer<EFloorMainEventType>.write = delegate(NetworkWriter w, EFloorMainEventType v)
		{
			_Write_EFloorMainEventType(w, v);
		};
		Writer<EFloorThreatType>.write = delegate(NetworkWriter w, EFloorThreatType v)
		{
			_Write_EFloorThreatType(w, v);
		};
		// This slot also serves FloorData.connectionToOtherFloors, which is written through the
		// string-array helper.
		Writer<string[]>.write = delegate(NetworkWriter w, string[] v)
		{
			_Write_System_002EString_005B_005D(w, v);
		};
		Writer<PlayerAvatar>.write = delegate(NetworkWriter w, PlayerAvatar v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<DungeonManager.EWeatherState>.write = delegate(NetworkWriter w, DungeonManager.EWeatherState v)
		{
			_Write_DungeonManager_002EEWeatherState(w, v);
		};
		Writer<GridInventory.ItemDropBonusData>.write = delegate(NetworkWriter w, GridInventory.ItemDropBonusData v)
		{
			_Write_GridInventory_002EItemDropBonusData(w, v);
		};
		Writer<int[]>.write = delegate(NetworkWriter w, int[] v)
		{
			_Write_System_002EInt32_005B_005D(w, v);
		};
		Writer<FarmAbilityExpData[]>.write = delegate(NetworkWriter w, FarmAbilityExpData[] v)
		{
			_Write_FarmAbilityExpData_005B_005D(w, v);
		};
		Writer<FarmAbilityExpData>.write = delegate(NetworkWriter w, FarmAbilityExpData v)
		{
			_Write_FarmAbilityExpData(w, v);
		};
		Writer<DestinyInscriptionPurchaseData[]>.write = delegate(NetworkWriter w, DestinyInscriptionPurchaseData[] v)
		{
			_Write_DestinyInscriptionPurchaseData_005B_005D(w, v);
		};
		Writer<DestinyInscriptionPurchaseData>.write = delegate(NetworkWriter w, DestinyInscriptionPurchaseData v)
		{
			_Write_DestinyInscriptionPurchaseData(w, v);
		};
		Writer<PlayerAvatar.PassiveStatSaveData[]>.write = delegate(NetworkWriter w, PlayerAvatar.PassiveStatSaveData[] v)
		{
			_Write_PlayerAvatar_002EPassiveStatSaveData_005B_005D(w, v);
		};
		Writer<PlayerAvatar.PassiveStatSaveData>.write = delegate(NetworkWriter w, PlayerAvatar.PassiveStatSaveData v)
		{
			_Write_PlayerAvatar_002EPassiveStatSaveData(w, v);
		};
		Writer<GridInventory.ItemDropBonusData[]>.write = delegate(NetworkWriter w, GridInventory.ItemDropBonusData[] v)
		{
			_Write_GridInventory_002EItemDropBonusData_005B_005D(w, v);
		};
		// LobbyData's slot points at the zero-byte writer, so nothing is written for it through
		// this path.
		Writer<LobbyData>.write = delegate(NetworkWriter w, LobbyData v)
		{
			_Write_HeathenEngineering_002ESteamworksIntegration_002ELobbyData(w, v);
		};
		Writer<BreakableProp_ElementalBarrier.EDirection>.write = delegate(NetworkWriter w, BreakableProp_ElementalBarrier.EDirection v)
		{
			_Write_BreakableProp_ElementalBarrier_002EEDirection(w, v);
		};
		Writer<HiddenPortalSide>.write = delegate(NetworkWriter w, HiddenPortalSide v)
		{
			_Write_HiddenPortalSide(w, v);
		};
		Writer<Sephirite>.write = delegate(NetworkWriter w, Sephirite v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<FarmAbilityController.EquipInfo>.write = delegate(NetworkWriter w, FarmAbilityController.EquipInfo v)
		{
			_Write_FarmAbilityController_002EEquipInfo(w, v);
		};
		Writer<EFarmAbilityEquipResult>.write = delegate(NetworkWriter w, EFarmAbilityEquipResult v)
		{
			_Write_EFarmAbilityEquipResult(w, v);
		};
		Writer<ItemPosition>.write = delegate(NetworkWriter w, ItemPosition v)
		{
			_Write_ItemPosition(w, v);
		};
		// NewItemOwnInstance is a nullable class record, so its slot writes the presence flag
		// before any field.
		Writer<NewItemOwnInstance>.write = delegate(NetworkWriter w, NewItemOwnInstance v)
		{
			_Write_NewItemOwnInstance(w, v);
		};
		Writer<Charm_Basic>.write = delegate(NetworkWriter w, Charm_Basic v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<StoneTablet>.write = delegate(NetworkWriter w, StoneTablet v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<ItemMetadata>.write = delegate(NetworkWriter w, ItemMetadata v)
		{
			_Write_ItemMetadata(w, v);
		};
		Writer<ComboEffectBase>.write = delegate(NetworkWriter w, ComboEffectBase v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<GridInventory.DependencyEntry>.write = delegate(NetworkWriter w, GridInventory.DependencyEntry v)
		{
			_Write_GridInventory_002EDependencyEntry(w, v);
		};
		Writer<ItemMetadata[]>.write = delegate(NetworkWriter w, ItemMetadata[] v)
		{
			_Write_ItemMetadata_005B_005D(w, v);
		};
		Writer<ItemMetadataWithPosition[]>.write = delegate(NetworkWriter w, ItemMetadataWithPosition[] v)
		{
			_Write_ItemMetadataWithPosition_005B_005D(w, v);
		};
		Writer<ItemMetadataWithPosition>.write = delegate(NetworkWriter w, ItemMetadataWithPosition v)
		{
			_Write_ItemMetadataWithPosition(w, v);
		};
		Writer<GridInventory.CannotThrowItemReason>.write = delegate(NetworkWriter w, GridInventory.CannotThrowItemReason v)
		{
			_Write_GridInventory_002ECannotThrowItemReason(w, v);
		};
		Writer<TabletMix>.write = delegate(NetworkWriter w, TabletMix v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<StoneTablet.AdditionCriteriaData>.write = delegate(NetworkWriter w, StoneTablet.AdditionCriteriaData v)
		{
			_Write_StoneTablet_002EAdditionCriteriaData(w, v);
		};
		Writer<StoneTablet.CriteriaType>.write = delegate(NetworkWriter w, StoneTablet.CriteriaType v)
		{
			_Write_StoneTablet_002ECriteriaType(w, v);
		};
		Writer<StoneTablet.AdditionEffectData>.write = delegate(NetworkWriter w, StoneTablet.AdditionEffectData v)
		{
			_Write_StoneTablet_002EAdditionEffectData(w, v);
		};
		Writer<StoneTablet.EffectType>.write = delegate(NetworkWriter w, StoneTablet.EffectType v)
		{
			_Write_StoneTablet_002EEffectType(w, v);
		};
		Writer<StoneTablet.CriteriaHistory>.write = delegate(NetworkWriter w, StoneTablet.CriteriaHistory v)
		{
			_Write_StoneTablet_002ECriteriaHistory(w, v);
		};
		Writer<StoneTablet.CharmIncreaseHistory>.write = delegate(NetworkWriter w, StoneTablet.CharmIncreaseHistory v)
		{
			_Write_StoneTablet_002ECharmIncreaseHistory(w, v);
		};
		Writer<Miracle>.write = delegate(NetworkWriter w, Miracle v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<AltarOfTabletInteractable>.write = delegate(NetworkWriter w, AltarOfTabletInteractable v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<BossRewardSpawner.GeneratedRewardInfo>.write = delegate(NetworkWriter w, BossRewardSpawner.GeneratedRewardInfo v)
		{
			_Write_BossRewardSpawner_002EGeneratedRewardInfo(w, v);
		};
		Writer<MiracleController>.write = delegate(NetworkWriter w, MiracleController v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<MiracleMetadata[]>.write = delegate(NetworkWriter w, MiracleMetadata[] v)
		{
			_Write_MiracleMetadata_005B_005D(w, v);
		};
		Writer<MiracleMetadata>.write = delegate(NetworkWriter w, MiracleMetadata v)
		{
			_Write_MiracleMetadata(w, v);
		};
		Writer<SephiriteRewardMetadata>.write = delegate(NetworkWriter w, SephiriteRewardMetadata v)
		{
			_Write_SephiriteRewardMetadata(w, v);
		};
		Writer<CombatBehaviour>.write = delegate(NetworkWriter w, CombatBehaviour v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<UnitAvatar.EEmoji>.write = delegate(NetworkWriter w, UnitAvatar.EEmoji v)
		{
			_Write_UnitAvatar_002EEEmoji(w, v);
		};
		Writer<Vector2[]>.write = delegate(NetworkWriter w, Vector2[] v)
		{
			_Write_UnityEngine_002EVector2_005B_005D(w, v);
		};
		Writer<DamageKey>.write = delegate(NetworkWriter w, DamageKey v)
		{
			_Write_DamageKey(w, v);
		};
		Writer<EWeaponType>.write = delegate(NetworkWriter w, EWeaponType v)
		{
			_Write_EWeaponType(w, v);
		};
		Writer<Loc.KeywordValue[]>.write = delegate(NetworkWriter w, Loc.KeywordValue[] v)
		{
			_Write_Loc_002EKeywordValue_005B_005D(w, v);
		};
		Writer<Loc.KeywordValue>.write = delegate(NetworkWriter w, Loc.KeywordValue v)
		{
			_Write_Loc_002EKeywordValue(w, v);
		};
		Writer<EPersonality>.write = delegate(NetworkWriter w, EPersonality v)
		{
			_Write_EPersonality(w, v);
		};
		Writer<EFactionAlignment>.write = delegate(NetworkWriter w, EFactionAlignment v)
		{
			_Write_EFactionAlignment(w, v);
		};
		Writer<Unit_ArmadilloGolem.EHeadState>.write = delegate(NetworkWriter w, Unit_ArmadilloGolem.EHeadState v)
		{
			_Write_Unit_ArmadilloGolem_002EEHeadState(w, v);
		};
		Writer<Unit_ArmadilloGolem_Hand.EHandState>.write = delegate(NetworkWriter w, Unit_ArmadilloGolem_Hand.EHandState v)
		{
			_Write_Unit_ArmadilloGolem_Hand_002EEHandState(w, v);
		};
		Writer<ESpeechBubbleType>.write = delegate(NetworkWriter w, ESpeechBubbleType v)
		{
			_Write_ESpeechBubbleType(w, v);
		};
		Writer<Unit_BabaMerchantHard.EState>.write = delegate(NetworkWriter w, Unit_BabaMerchantHard.EState v)
		{
			_Write_Unit_BabaMerchantHard_002EEState(w, v);
		};
		Writer<Vector3[]>.write = delegate(NetworkWriter w, Vector3[] v)
		{
			_Write_UnityEngine_002EVector3_005B_005D(w, v);
		};
		Writer<Unit_BirdDemon.EPatternState>.write = delegate(NetworkWriter w, Unit_BirdDemon.EPatternState v)
		{
			_Write_Unit_BirdDemon_002EEPatternState(w, v);
		};
		Writer<Unit_BoneDemon.EState>.write = delegate(NetworkWriter w, Unit_BoneDemon.EState v)
		{
			_Write_Unit_BoneDemon_002EEState(w, v);
		};
		Writer<Unit_CannonDemon.EState>.write = delegate(NetworkWriter w, Unit_CannonDemon.EState v)
		{
			_Write_Unit_CannonDemon_002EEState(w, v);
		};
		Writer<Unit_CrystalDemon.EState>.write = delegate(NetworkWriter w, Unit_CrystalDemon.EState v)
		{
			_Write_Unit_CrystalDemon_002EEState(w, v);
		};
		Writer<Unit_Soldier.EState>.write = delegate(NetworkWriter w, Unit_Soldier.EState v)
		{
			_Write_Unit_Soldier_002EEState(w, v);
		};
		Writer<EMonsterAttackPhase>.write = delegate(NetworkWriter w, EMonsterAttackPhase v)
		{
			_Write_EMonsterAttackPhase(w, v);
		};
		Writer<Unit_FanaticDemonSamurai.EPatternState>.write = delegate(NetworkWriter w, Unit_FanaticDemonSamurai.EPatternState v)
		{
			_Write_Unit_FanaticDemonSamurai_002EEPatternState(w, v);
		};
		Writer<Unit_Howitzer.EState>.write = delegate(NetworkWriter w, Unit_Howitzer.EState v)
		{
			_Write_Unit_Howitzer_002EEState(w, v);
		};
		Writer<Unit_HugeSkeleton.ECurrentAction>.write = delegate(NetworkWriter w, Unit_HugeSkeleton.ECurrentAction v)
		{
			_Write_Unit_HugeSkeleton_002EECurrentAction(w, v);
		};
		Writer<Unit_HugeSkeleton.EAttackAnimationState>.write = delegate(NetworkWriter w, Unit_HugeSkeleton.EAttackAnimationState v)
		{
			_Write_Unit_HugeSkeleton_002EEAttackAnimationState(w, v);
		};
		Writer<Unit_KnightDemon.EState>.write = delegate(NetworkWriter w, Unit_KnightDemon.EState v)
		{
			_Write_Unit_KnightDemon_002EEState(w, v);
		};
		Writer<Unit_LibraryGuard.EState>.write = delegate(NetworkWriter w, Unit_LibraryGuard.EState v)
		{
			_Write_Unit_LibraryGuard_002EEState(w, v);
		};
		Writer<Unit_OinkChief.EActionState>.write = delegate(NetworkWriter w, Unit_OinkChief.EActionState v)
		{
			_Write_Unit_OinkChief_002EEActionState(w, v);
		};
		Writer<Unit_PantherRogueKing.EPatternState>.write = delegate(NetworkWriter w, Unit_PantherRogueKing.EPatternState v)
		{
			_Write_Unit_PantherRogueKing_002EEPatternState(w, v);
		};
		Writer<Unit_PoisonDemon.EState>.write = delegate(NetworkWriter w, Unit_PoisonDemon.EState v)
		{
			_Write_Unit_PoisonDemon_002EEState(w, v);
		};
		Writer<Unit_QBoss.EAnimation>.write = delegate(NetworkWriter w, Unit_QBoss.EAnimation v)
		{
			_Write_Unit_QBoss_002EEAnimation(w, v);
		};
		Writer<Unit_QBoss.EStompJumpPhase>.write = delegate(NetworkWriter w, Unit_QBoss.EStompJumpPhase v)
		{
			_Write_Unit_QBoss_002EEStompJumpPhase(w, v);
		};
		Writer<Unit_QBoss.ELevitationPhase>.write = delegate(NetworkWriter w, Unit_QBoss.ELevitationPhase v)
		{
			_Write_Unit_QBoss_002EELevitationPhase(w, v);
		};
		Writer<QQBossLineZone.EDirection>.write = delegate(NetworkWriter w, QQBossLineZone.EDirection v)
		{
			_Write_QQBossLineZone_002EEDirection(w, v);
		};
		Writer<Unit_QQBoss.EAnimation>.write = delegate(NetworkWriter w, Unit_QQBoss.EAnimation v)
		{
			_Write_Unit_QQBoss_002EEAnimation(w, v);
		};
		Writer<Unit_QQBossTentacle.EAttackDirection>.write = delegate(NetworkWriter w, Unit_QQBossTentacle.EAttackDirection v)
		{
			_Write_Unit_QQBossTentacle_002EEAttackDirection(w, v);
		};
		Writer<Unit_QQQBoss.EBodyType>.write = delegate(NetworkWriter w, Unit_QQQBoss.EBodyType v)
		{
			_Write_Unit_QQQBoss_002EEBodyType(w, v);
		};
		Writer<Unit_QQQBoss.EInAndOutAttackType>.write = delegate(NetworkWriter w, Unit_QQQBoss.EInAndOutAttackType v)
		{
			_Write_Unit_QQQBoss_002EEInAndOutAttackType(w, v);
		};
		Writer<Unit_QQQBoss.EAnimation>.write = delegate(NetworkWriter w, Unit_QQQBoss.EAnimation v)
		{
			_Write_Unit_QQQBoss_002EEAnimation(w, v);
		};
		Writer<Unit_QQQBossObeliskSummoner.EState>.write = delegate(NetworkWriter w, Unit_QQQBossObeliskSummoner.EState v)
		{
			_Write_Unit_QQQBossObeliskSummoner_002EEState(w, v);
		};
		Writer<Unit_QTempleMB_L.EAnimation>.write = delegate(NetworkWriter w, Unit_QTempleMB_L.EAnimation v)
		{
			_Write_Unit_QTempleMB_L_002EEAnimation(w, v);
		};
		Writer<Unit_QTempleMB_M.EPatternState>.write = delegate(NetworkWriter w, Unit_QTempleMB_M.EPatternState v)
		{
			_Write_Unit_QTempleMB_M_002EEPatternState(w, v);
		};
		// The float[] slot forwards to the WriteArray helper, and each element is written by
		// Writer<float>.
		Writer<float[]>.write = delegate(NetworkWriter w, float[] v)
		{
			_Write_System_002ESingle_005B_005D(w, v);
		};
		Writer<Unit_RootDemonPart>.write = delegate(NetworkWriter w, Unit_RootDemonPart v)
		{
			w.WriteNetworkBehaviour(v);
		};
		Writer<Unit_SpikeEye.ECurrentAction>.write = delegate(NetworkWriter w, Unit_SpikeEye.ECurrentAction v)
		{
			_Write_Unit_SpikeEye_002EECurrentAction(w, v);
		};
		Writer<Unit_VampireBat.EState>.write = delegate(NetworkWriter w, Unit_VampireBat.EState v)
		{
			_Write_Unit_VampireBat_002EEState(w, v);
		};
		Writer<EApplyDamageResult>.write = delegate(NetworkWriter w, EApplyDamageResult v)
		{
			_Write_EApplyDamageResult(w, v);
		};
		Writer<ItemController.QuickSlot>.write = delegate(NetworkWriter w, ItemController.QuickSlot v)
		{
			_Write_ItemController_002EQuickSlot(w, v);
		};
		// This is the last writer slot. The reader slots below follow, matched by type to the
		// writers above.
		Writer<WeaponSimple>.write = delegate(NetworkWriter w, WeaponSimple v)
		{
			w.WriteNetworkBehaviour(v);
		};
		// Each reader here must agree with the writer for the same type. If one disagrees, every
		// field after it in the same message is decoded from the wrong bytes.
		Reader<byte>.read = (NetworkReader r) => r.ReadByte();
		Reader<byte?>.read = (NetworkReader r) => r.ReadByteNullable();
		Reader<sbyte>.read = (NetworkReader r) => r.ReadSByte();
		Reader<sbyte?>.read = (NetworkReader r) => r.ReadSByteNullable();
		Reader<char>.read = (NetworkReader r) => r.ReadChar();
		Reader<char?>.read = (NetworkReader r) => r.ReadCharNullable();
		Reader<bool>.read = (NetworkReader r) => r.ReadBool();
		Reader<bool?>.read = (NetworkReader r) => r.ReadBoolNullable();
		Reader<short>.read = (NetworkReader r) => r.ReadShort();
		Reader<short?>.read = (NetworkReader r) => r.ReadShortNullable();
		Reader<ushort>.read = (NetworkReader r) => r.ReadUShort();
		Reader<ushort?>.read = (NetworkReader r) => r.ReadUShortNullable();
		// ReadVarInt pairs with Writer<int>'s WriteVarInt, and the unsigned and long readers below
		// pair with their VarUInt, VarLong and VarULong writers the same way.
		Reader<int>.read = (NetworkReader r) => r.ReadVarInt();
		Reader<int?>.read = (NetworkReader r) => r.ReadIntNullable();
		Reader<uint>.read = (NetworkReader r) => r.ReadVarUInt();
		Reader<uint?>.read = (NetworkReader r) => r.ReadUIntNullable();
		Reader<long>.read = (NetworkReader r) => r.ReadVarLong();
		Reader<long?>.read = (NetworkReader r) => r.ReadLongNullable();
		Reader<ulong>.read = (NetworkReader r) => r.ReadVarULong();
		Reader<ulong?>.read = (NetworkReader r) => r.ReadULongNullable();
		Reader<float>.read = (NetworkReader r) => r.ReadFloat();
		Reader<float?>.read = (NetworkReader r) => r.ReadFloatNullable();
		Reader<double>.read = (NetworkReader r) => r.ReadDouble();
		Reader<double?>.read = (NetworkReader r) => r.ReadDoubleNullable();
		Reader<decimal>.read = (NetworkReader r) => r.ReadDecimal();
		Reader<decimal?>.read = (NetworkReader r) => r.ReadDecimalNullable();
		Reader<Half>.read = (NetworkReader r) => r.ReadHalf();
		Reader<string>.read = (NetworkReader r) => r.ReadString();
		// ReadBytesAndSize and ReadArraySegmentAndSize consume the length prefix written by their
		// matching writers.
		Reader<byte[]>.read = (NetworkReader r) => r.ReadBytesAndSize();
		Reader<ArraySegment<byte>>.read = (NetworkReader r) => r.ReadArraySegmentAndSize();
		Reader<Vector2>.read = (NetworkReader r) => r.ReadVector2();
		Reader<Vector2?>.read = (NetworkReader r) => r.ReadVector2Nullable();
		Reader<Vector3>.read = (NetworkReader r) => r.ReadVector3();
		Reader<Vector3?>.read = (NetworkReader r) => r.ReadVector3Nullable();
		Reader<Vector4>.read = (NetworkReader r) => r.ReadVector4();
		Reader<Vector4?>.read = (NetworkReader r) => r.ReadVector4Nullable();
		Reader<Vector2Int>.read = (NetworkReader r) => r.ReadVector2Int();
		Reader<Vector2Int?>.read = (NetworkReader r) => r.ReadVector2IntNullable();
		Reader<Vector3Int>.read = (NetworkReader r) => r.ReadVector3Int();
		Reader<Vector3Int?>.read = (NetworkReader r) => r.ReadVector3IntNullable();
		Reader<Color>.read = (NetworkReader r) => r.ReadColor();
		Reader<Color?>.read = (NetworkReader r) => r.ReadColorNullable();
		Reader<Color32>.read = (NetworkReader r) => r.ReadColor32();
		Reader<Color32?>.read = (NetworkReader r) => r.ReadColor32Nullable();
		Reader<Quaternion>.read = (NetworkReader r) => r.ReadQuaternion();
		Reader<Quaternion?>.read = (NetworkReader r) => r.ReadQuaternionNullable();
		Reader<Rect>.read = (NetworkReader r) => r.ReadRect();
		Reader<Rect?>.read = (NetworkReader r) => r.ReadRectNullable();
		Reader<Plane>.read = (NetworkReader r) => r.ReadPlane();
		Reader<Plane?>.read = (NetworkReader r) => r.ReadPlaneNullable();
		Reader<Ray>.read = (NetworkReader r) => r.ReadRay();
		Reader<Ray?>.read = (NetworkReader r) => r.ReadRayNullable();
		Reader<LayerMask>.read = (NetworkReader r) => r.ReadLayerMask();
		Reader<LayerMask?>.read = (NetworkReader r) => r.ReadLayerMaskNullable();
		Reader<Matrix4x4>.read = (NetworkReader r) => r.ReadMatrix4x4();
		Reader<Matrix4x4?>.read = (NetworkReader r) => r.ReadMatrix4x4Nullable();
		Reader<Guid>.read = (NetworkReader r) => r.ReadGuid();
		Reader<Guid?>.read = (NetworkReader r) => r.ReadGuidNullable();
		// These reference readers resolve the networked objects written by the matching reference
		// writers.
		Reader<NetworkIdentity>.read = (NetworkReader r) => r.ReadNetworkIdentity();
		Reader<NetworkBehaviour>.read = (NetworkReader r) => r.ReadNetworkBehaviour();
		Reader<NetworkBehaviourSyncVar>.read = (NetworkReader r) => r.ReadNetworkBehaviourSyncVar();
		Reader<Transform>.read = (NetworkReader r) => r.ReadTransform();
		Reader<GameObject>.read = (NetworkReader r) => r.ReadGameObject();
		Reader<Uri>.read = (NetworkReader r) => r.ReadUri();
		Reader<Texture2D>.read = (NetworkReader r) => r.ReadTexture2D();
		Reader<Sprite>.read = (NetworkReader r) => r.ReadSprite();
		Reader<DateTime>.read = (NetworkReader r) => r.ReadDateTime();
		Reader<DateTime?>.read = (NetworkReader r) => r.ReadDateTimeNullable();
		// The message readers forward to the _Read_ helpers above. The empty message types return
		// default values without reading.
		Reader<TimeSnapshotMessage>.read = (NetworkReader r) => _Read_Mirror_002ETimeSnapshotMessage(r);
		Reader<ReadyMessage>.read = (NetworkReader r) => _Read_Mirror_002EReadyMessage(r);
		Reader<NotReadyMessage>.read = (NetworkReader r) => _Read_Mirror_002ENotReadyMessage(r);
		Reader<AddPlayerMessage>.read = (NetworkReader r) => _Read_Mirror_002EAddPlayerMessage(r);
		Reader<SceneMessage>.read = (NetworkReader r) => _Read_Mirror_002ESceneMessage(r);
		Reader<SceneOperation>.read = (NetworkReader r) => _Read_Mirror_002ESceneOperation(r);
		Reader<CommandMessage>.read = (NetworkReader r) => _Read_Mirror_002ECommandMessage(r);
		Reader<RpcMessage>.read = (NetworkReader r) => _Read_Mirror_002ERpcMessage(r);
		Reader<SpawnMessage>.read = (NetworkReader r) => _Read_Mirror_002ESpawnMessage(r);
		Reader<SpawnFlags>.read = (NetworkReader r) => _Read_Mirror_002ESpawnFlags(r);
		Reader<ChangeOwnerMessage>.read = (NetworkReader r) => _Read_Mirror_002EChangeOwnerMessage(r);
		Reader<ObjectSpawnStartedMessage>.read = (NetworkReader r) => _Read_Mirror_002EObjectSpawnStartedMessage(r);
		Reader<ObjectSpawnFinishedMessage>.read = (NetworkReader r) => _Read_Mirror_002EObjectSpawnFinishedMessage(r);
		Reader<ObjectDestroyMessage>.read = (NetworkReader r) => _Read_Mirror_002EObjectDestroyMessage(r);
		Reader<ObjectHideMessage>.read = (NetworkReader r) => _Read_Mirror_002EObjectHideMessage(r);
		Reader<EntityStateMessage>.read = (NetworkReader r) => _Read_Mirror_002EEntityStateMessage(r);
		Reader<NetworkPingMessage>.read = (NetworkReader r) => _Read_Mirror_002ENetworkPingMessage(r);
		Reader<NetworkPongMessage>.read = (NetworkReader r) => _Read_Mirror_002ENetworkPongMessage(r);
		// Assigned as method groups rather than lambdas, with the same effect. Decoding is left to
		// the external classes.
		Reader<SyncData>.read = SyncDataReaderWriter.ReadSyncData;
		Reader<PredictedSyncData>.read = PredictedSyncDataReadWrite.ReadPredictedSyncData;
		Reader<ServerRequest>.read = (NetworkReader r) => _Read_Mirror_002EDiscovery_002EServerRequest(r);
		Reader<ServerResponse>.read = (NetworkReader r) => _Read_Mirror_002EDiscovery_002EServerResponse(r);
		Reader<VersionMessage>.read = (NetworkReader r) => _Read_BratavexNetworkAuthenticator_002EBratavexNetworkAuthenticator_002EVersionMessage(r);
		Reader<VersionResponseMessage>.read = (NetworkReader r) => _Read_BratavexNetworkAuthenticator_002EBratavexNetworkAuthenticator_002EVersionResponseMessage(r);
		// The typed ReadNetworkBehaviour<UnitAvatar> matches the WriteNetworkBehaviour used by
		// Writer<UnitAvatar>.
		Reader<UnitAvatar>.read = (NetworkReader r) => r.ReadNetworkBehaviour<UnitAvatar>();
		Reader<UnitAvatar.ShieldData>.read = (NetworkReader r) => _Read_ShieldData(r);
		Reader<DamageData>.read = (NetworkReader r) => _Read_DamageData(r);
		Reader<EDamageType>.read = (NetworkReader r) => _Read_EDamageType(r);
		Reader<EDamageElementalType>.read = (NetworkReader r) => _Read_EDamageElementalType(r);
		// The array reader looks up Reader<DamageFeedback> only when it runs, so it does not
		// matter that the element reader is assigned on the next line.
		Reader<DamageFeedback[]>.read = (NetworkReader r) => _Read_DamageFeedback_005B_005D(r);
		Reader<DamageFeedback>.read = (NetworkReader r) => _Read_DamageFeedback(r);
		Reader<UnitKillData>.read = (NetworkReader r) => _Read_UnitKillData(r);
		Reader<EDamageFromType>.read = (NetworkReader r) => _Read_EDamageFromType(r);
		Reader<EAttackDashCurveType>.read = (NetworkReader r) => _Read_EAttackDashCurveType(r);
		Reader<GridInventory>.read = (NetworkReader r) => r.ReadNetworkBehaviour<GridInventory>();
		Reader<PotionEffect>.read = (NetworkReader r) => r.ReadNetworkBehaviour<PotionEffect>();
		Reader<Safe>.read = (NetworkReader r) => r.ReadNetworkBehaviour<Safe>();
		Reader<ItemAdditionCheckResult>.read = (NetworkReader r) => _Read_ItemAdditionCheckResult(r);
		Reader<EMonsterType>.read = (NetworkReader r) => _Read_EMonsterType(r);
		Reader<AttackSummonBone>.read = (NetworkReader r) => r.ReadNetworkBehaviour<AttackSummonBone>();
		Reader<Charm_Magic>.read = (NetworkReader r) => r.ReadNetworkBehaviour<Charm_Magic>();
		Reader<ECastingType>.read = (NetworkReader r) => _Read_ECastingType(r);
		Reader<EMagicClass>.read = (NetworkReader r) => _Read_EMagicClass(r);
		Reader<ECanUseSkillResult>.read = (NetworkReader r) => _Read_ECanUseSkillResult(r);
		Reader<PlayerSpawner>.read = (NetworkReader r) => r.ReadNetworkBehaviour<PlayerSpawner>();
		// Returns null when the presence bool is false, and a fully read FloorData otherwise.
		Reader<FloorData>.read = (NetworkReader r) => _Read_FloorData(r);
		Reader<EFloorMainEventType>.read = (NetworkReader r) => _Read_EFloorMainEventType(r);
		Reader<EFloorThreatType>.read = (NetworkReader r) => _Read_EFloorThreatType(r);
		Reader<string[]>.read = (NetworkReader r) => _Read_System_002EString_005B_005D(r);
		Reader<PlayerAvatar>.read = (NetworkReader r) => r.ReadNetworkBehaviour<PlayerAvatar>();
		Reader<DungeonManager.EWeatherState>.read = (NetworkReader r) => _Read_DungeonManager_002EEWeatherState(r);
		Reader<GridInventory.ItemDropBonusData>.read = (NetworkReader r) => _Read_GridInventory_002EItemDropBonusData(r);
		Reader<int[]>.read = (NetworkReader r) => _Read_System_002EInt32_005B_005D(r);
		Reader<FarmAbilityExpData[]>.read = (NetworkReader r) => _Read_FarmAbilityExpData_005B_005D(r);
		Reader<FarmAbilityExpData>.read = (NetworkReader r) => _Read_FarmAbilityExpData(r);
		Reader<DestinyInscriptionPurchaseData[]>.read = (NetworkReader r) => _Read_DestinyInscriptionPurchaseData_005B_005D(r);
		Reader<DestinyInscriptionPurchaseData>.read = (NetworkReader r) => _Read_DestinyInscriptionPurchaseData(r);
		Reader<PlayerAvatar.PassiveStatSaveData[]>.read = (NetworkReader r) => _Read_PlayerAvatar_002EPassiveStatSaveData_005B_005D(r);
		Reader<PlayerAvatar.PassiveStatSaveData>.read = (NetworkReader r) => _Read_PlayerAvatar_002EPassiveStatSaveData(r);
		Reader<GridInventory.ItemDropBonusData[]>.read = (NetworkReader r) => _Read_GridInventory_002EItemDropBonusData_005B_005D(r);
		// Reading LobbyData consumes no bytes and yields default(LobbyData).
		Reader<LobbyData>.read = (NetworkReader r) => _Read_HeathenEngineering_002ESteamworksIntegration_002ELobbyData(r);
		Reader<BreakableProp_ElementalBarrier.EDirection>.read = (NetworkReader r) => _Read_BreakableProp_ElementalBarrier_002EEDirection(r);
		Reader<HiddenPortalSide>.read = (NetworkReader r) => _Read_HiddenPortalSide(r);
		Reader<Sephirite>.read = (NetworkReader r) => r.ReadNetworkBehaviour<Sephirite>();
		Reader<FarmAbilityController.EquipInfo>.read = (NetworkReader r) => _Read_FarmAbilityController_002EEquipInfo(r);
		Reader<EFarmAbilityEquipResult>.read = (NetworkReader r) => _Read_EFarmAbilityEquipResult(r);
		// ItemPosition's slot reads the two signed bytes that the nested position fields also use.
		Reader<ItemPosition>.read = (NetworkReader r) => _Read_ItemPosition(r);
		Reader<NewItemOwnInstance>.read = (NetworkReader r) => _Read_NewItemOwnInstance(r);
		Reader<Charm_Basic>.read = (NetworkReader r) => r.ReadNetworkBehaviour<Charm_Basic>();
		Reader<StoneTablet>.read = (NetworkReader r) => r.ReadNetworkBehaviour<StoneTablet>();
		Reader<ItemMetadata>.read = (NetworkReader r) => _Read_ItemMetadata(r);
		Reader<ComboEffectBase>.read = (NetworkReader r) => r.ReadNetworkBehaviour<ComboEffectBase>();
		Reader<GridInventory.DependencyEntry>.read = (NetworkReader r) => _Read_GridInventory_002EDependencyEntry(r);
		Reader<ItemMetadata[]>.read = (NetworkReader r) => _Read_ItemMetadata_005B_005D(r);
		Reader<ItemMetadataWithPosition[]>.read = (NetworkReader r) => _Read_ItemMetadataWithPosition_005B_005D(r);
		Reader<ItemMetadataWithPosition>.read = (NetworkReader r) => _Read_ItemMetadataWithPosition(r);
		Reader<GridInventory.CannotThrowItemReason>.read = (NetworkReader r) => _Read_GridInventory_002ECannotThrowItemReason(r);
		Reader<TabletMix>.read = (NetworkReader r) => r.ReadNetworkBehaviour<TabletMix>();
		Reader<StoneTablet.AdditionCriteriaData>.read = (NetworkReader r) => _Read_StoneTablet_002EAdditionCriteriaData(r);
		Reader<StoneTablet.CriteriaType>.read = (NetworkReader r) => _Read_StoneTablet_002ECriteriaType(r);
		Reader<StoneTablet.AdditionEffectData>.read = (NetworkReader r) => _Read_StoneTablet_002EAdditionEffectData(r);
		Reader<StoneTablet.EffectType>.read = (NetworkReader r) => _Read_StoneTablet_002EEffectType(r);
		Reader<StoneTablet.CriteriaHistory>.read = (NetworkReader r) => _Read_StoneTablet_002ECriteriaHistory(r);
		Reader<StoneTablet.CharmIncreaseHistory>.read = (NetworkReader r) => _Read_StoneTablet_002ECharmIncreaseHistory(r);
		Reader<Miracle>.read = (NetworkReader r) => r.ReadNetworkBehaviour<Miracle>();
		Reader<AltarOfTabletInteractable>.read = (NetworkReader r) => r.ReadNetworkBehaviour<AltarOfTabletInteractable>();
		Reader<BossRewardSpawner.GeneratedRewardInfo>.read = (NetworkReader r) => _Read_BossRewardSpawner_002EGeneratedRewardInfo(r);
		Reader<MiracleController>.read = (NetworkReader r) => r.ReadNetworkBehaviour<MiracleController>();
		Reader<MiracleMetadata[]>.read = (NetworkReader r) => _Read_MiracleMetadata_005B_005D(r);
		Reader<MiracleMetadata>.read = (NetworkReader r) => _Read_MiracleMetadata(r);
		Reader<SephiriteRewardMetadata>.read = (NetworkReader r) => _Read_SephiriteRewardMetadata(r);
		Reader<CombatBehaviour>.read = (NetworkReader r) => r.ReadNetworkBehaviour<CombatBehaviour>();
		Reader<UnitAvatar.EEmoji>.read = (NetworkReader r) => _Read_UnitAvatar_002EEEmoji(r);
		Reader<Vector2[]>.read = (NetworkReader r) => _Read_UnityEngine_002EVector2_005B_005D(r);
		// Reads the string first and the elemental type second, through the constructor-based
		// helper.
		Reader<DamageKey>.read = (NetworkReader r) => _Read_DamageKey(r);
		Reader<EWeaponType>.read = (NetworkReader r) => _Read_EWeaponType(r);
		Reader<Loc.KeywordValue[]>.read = (NetworkReader r) => _Read_Loc_002EKeywordValue_005B_005D(r);
		Reader<Loc.KeywordValue>.read = (NetworkReader r) => _Read_Loc_002EKeywordValue(r);
		Reader<EPersonality>.read = (NetworkReader r) => _Read_EPersonality(r);
		Reader<EFactionAlignment>.read = (NetworkReader r) => _Read_EFactionAlignment(r);
		Reader<Unit_ArmadilloGolem.EHeadState>.read = (NetworkReader r) => _Read_Unit_ArmadilloGolem_002EEHeadState(r);
		Reader<Unit_ArmadilloGolem_Hand.EHandState>.read = (NetworkReader r) => _Read_Unit_ArmadilloGolem_Hand_002EEHandState(r);
		Reader<ESpeechBubbleType>.read = (NetworkReader r) => _Read_ESpeechBubbleType(r);
		Reader<Unit_BabaMerchantHard.EState>.read = (NetworkReader r) => _Read_Unit_BabaMerchantHard_002EEState(r);
		Reader<Vector3[]>.read = (NetworkReader r) => _Read_UnityEngine_002EVector3_005B_005D(r);
		Reader<Unit_BirdDemon.EPatternState>.read = (NetworkReader r) => _Read_Unit_BirdDemon_002EEPatternState(r);
		Reader<Unit_BoneDemon.EState>.read = (NetworkReader r) => _Read_Unit_BoneDemon_002EEState(r);
		Reader<Unit_CannonDemon.EState>.read = (NetworkReader r) => _Read_Unit_CannonDemon_002EEState(r);
		Reader<Unit_CrystalDemon.EState>.read = (NetworkReader r) => _Read_Unit_CrystalDemon_002EEState(r);
		Reader<Unit_Soldier.EState>.read = (NetworkReader r) => _Read_Unit_Soldier_002EEState(r);
		Reader<EMonsterAttackPhase>.read = (NetworkReader r) => _Read_EMonsterAttackPhase(r);
		Reader<Unit_FanaticDemonSamurai.EPatternState>.read = (NetworkReader r) => _Read_Unit_FanaticDemonSamurai_002EEPatternState(r);
		Reader<Unit_Howitzer.EState>.read = (NetworkReader r) => _Read_Unit_Howitzer_002EEState(r);
		Reader<Unit_HugeSkeleton.ECurrentAction>.read = (NetworkReader r) => _Read_Unit_HugeSkeleton_002EECurrentAction(r);
		Reader<Unit_HugeSkeleton.EAttackAnimationState>.read = (NetworkReader r) => _Read_Unit_HugeSkeleton_002EEAttackAnimationState(r);
		Reader<Unit_KnightDemon.EState>.read = (NetworkReader r) => _Read_Unit_KnightDemon_002EEState(r);
		Reader<Unit_LibraryGuard.EState>.read = (NetworkReader r) => _Read_Unit_LibraryGuard_002EEState(r);
		Reader<Unit_OinkChief.EActionState>.read = (NetworkReader r) => _Read_Unit_OinkChief_002EEActionState(r);
		Reader<Unit_PantherRogueKing.EPatternState>.read = (NetworkReader r) => _Read_Unit_PantherRogueKing_002EEPatternState(r);
		Reader<Unit_PoisonDemon.EState>.read = (NetworkReader r) => _Read_Unit_PoisonDemon_002EEState(r);
		Reader<Unit_QBoss.EAnimation>.read = (NetworkReader r) => _Read_Unit_QBoss_002EEAnimation(r);
		Reader<Unit_QBoss.EStompJumpPhase>.read = (NetworkReader r) => _Read_Unit_QBoss_002EEStompJumpPhase(r);
		Reader<Unit_QBoss.ELevitationPhase>.read = (NetworkReader r) => _Read_Unit_QBoss_002EELevitationPhase(r);
		Reader<QQBossLineZone.EDirection>.read = (NetworkReader r) => _Read_QQBossLineZone_002EEDirection(r);
		Reader<Unit_QQBoss.EAnimation>.read = (NetworkReader r) => _Read_Unit_QQBoss_002EEAnimation(r);
		Reader<Unit_QQBossTentacle.EAttackDirection>.read = (NetworkReader r) => _Read_Unit_QQBossTentacle_002EEAttackDirection(r);
		Reader<Unit_QQQBoss.EBodyType>.read = (NetworkReader r) => _Read_Unit_QQQBoss_002EEBodyType(r);
		Reader<Unit_QQQBoss.EInAndOutAttackType>.read = (NetworkReader r) => _Read_Unit_QQQBoss_002EEInAndOutAttackType(r);
		Reader<Unit_QQQBoss.EAnimation>.read = (NetworkReader r) => _Read_Unit_QQQBoss_002EEAnimation(r);
		Reader<Unit_QQQBossObeliskSummoner.EState>.read = (NetworkReader r) => _Read_Unit_QQQBossObeliskSummoner_002EEState(r);
		Reader<Unit_QTempleMB_L.EAnimation>.read = (NetworkReader r) => _Read_Unit_QTempleMB_L_002EEAnimation(r);
		Reader<Unit_QTempleMB_M.EPatternState>.read = (NetworkReader r) => _Read_Unit_QTempleMB_M_002EEPatternState(r);
		Reader<float[]>.read = (NetworkReader r) => _Read_System_002ESingle_005B_005D(r);
		Reader<Unit_RootDemonPart>.read = (NetworkReader r) => r.ReadNetworkBehaviour<Unit_RootDemonPart>();
		Reader<Unit_SpikeEye.ECurrentAction>.read = (NetworkReader r) => _Read_Unit_SpikeEye_002EECurrentAction(r);
		Reader<Unit_VampireBat.EState>.read = (NetworkReader r) => _Read_Unit_VampireBat_002EEState(r);
		Reader<EApplyDamageResult>.read = (NetworkReader r) => _Read_EApplyDamageResult(r);
		Reader<ItemController.QuickSlot>.read = (NetworkReader r) => _Read_ItemController_002EQuickSlot(r);
		// Final reader slot. Once this method returns, each slot assigned here holds its delegate
		// until other code reassigns it.
		Reader<WeaponSimple>.read = (NetworkReader r) => r.ReadNetworkBehaviour<WeaponSimple>();
	}
}
