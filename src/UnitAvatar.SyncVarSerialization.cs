/*
 * Writes a UnitAvatar's networked state into a Mirror NetworkWriter, after whatever the base
 * CombatBehaviour writes. SerializeSyncVars has two paths. When forceAll is set, it writes every
 * one of its 46 fields in a fixed order with no header. Otherwise it writes the syncVarDirtyBits
 * mask first, then only the fields whose bit is set. Both paths use the same field order and
 * encoding, so a reader of this stream must use that order and, in the delta case, use the mask to
 * tell which fields follow.
 */
using UnityEngine;
using Mirror;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.UI;
using UnityEngine.Rendering;
using Cysharp.Threading.Tasks;
using FMODUnity;
using UnityEngine.Rendering.Universal;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    /// <summary>
    /// Writes either a full snapshot or a delta, depending on forceAll. In the delta case, each
    /// field is tied to one bit of syncVarDirtyBits, from bit 0 (randomID) to bit 45
    /// (NetworkflameGround). Adding, removing or reordering a field changes both the full order and
    /// the bit numbering.
    /// </summary>
    public override void SerializeSyncVars(NetworkWriter writer, bool forceAll)
    {
        // The base class writes its data before this class's fields, so in the stream the base
        // state comes first for both full and delta writes.
        base.SerializeSyncVars(writer, forceAll);
        // The full path writes no mask, so a reader must assume all 46 fields are present, in
        // exactly this order.
        if (forceAll)
        {
            // WriteVarInt uses a variable-length encoding, so small values such as IDs and
            // counters take fewer bytes than a fixed four-byte int.
            writer.WriteVarInt(randomID);
            writer.WriteString(defaultNameKey);
            // The enum goes through the generated writer for EMonsterType rather than a direct
            // integer write.
            GeneratedNetworkCode._Write_EMonsterType(writer, monsterType);
            writer.WriteVarInt(showHPBar);
            writer.WriteFloat(hp);
            writer.WriteVarInt(mp);
            writer.WriteVarInt(reservedMp);
            writer.WriteVarInt(protectionPoint);
            writer.WriteFloat(maxHp);
            writer.WriteFloat(finalMaxHp);
            // Fields written with WriteSByte take a single signed byte each.
            writer.WriteSByte(isHPCursed);
            writer.WriteVarInt(cursedMaxHp);
            writer.WriteVarInt(maxMp);
            writer.WriteVarInt(attack);
            writer.WriteVarInt(highestElementalBonus);
            writer.WriteSByte(additionalLife);
            writer.WriteSByte(additionalLifeUsed);
            writer.WriteSByte(canBeTarget);
            writer.WriteString(faction);
            writer.WriteFloat(remainingSuperArmor);
            writer.WriteFloat(InitializedMaxSuperArmor);
            writer.WriteBool(hitStuck);
            writer.WriteVarInt(currentHitStuckLevel);
            writer.WriteFloat(receivedDamage);
            writer.WriteBool(IsDead);
            writer.WriteSByte(isInBattle);
            writer.WriteSByte(isCounterInvincibleApplied);
            writer.WriteSByte(parryInvincibleApplied);
            writer.WriteVarInt(currentMoney);
            writer.WriteBool(isInStun);
            writer.WriteBool(isSnared);
            writer.WriteBool(isShowingSnaredFx);
            writer.WriteFloat(moveSpeed);
            writer.WriteFloat(moveSpeedMultiplier);
            writer.WriteFloat(frostbiteMoveSpeedMultiplier);
            writer.WriteFloat(localMoveSpeedMultiplier);
            writer.WriteSByte(blockMoveByInput);
            writer.WriteBool(isInputReceived);
            writer.WriteSByte(canMoveCount);
            writer.WriteSByte(CanRun);
            writer.WriteBool(isGuardEnabled);
            writer.WriteFloat(guardAngle);
            writer.WriteFloat(guardAngleOffset);
            writer.WriteVector2(currentLookingLocalPosition);
            // These two fields are written as references to NetworkBehaviour components, not as
            // their contents.
            writer.WriteNetworkBehaviour(NetworkLeader);
            writer.WriteNetworkBehaviour(NetworkflameGround);
            // Returning here keeps the full snapshot from being followed by a dirty mask and a
            // second, partial copy of the fields.
            return;
        }
        // The mask goes out as a variable-length ulong, so a mask with only low bits set costs few
        // bytes. For example, with only randomID and hp dirty, the mask is 17 (binary 10001), and
        // after it come only randomID's varint and hp's float.
        writer.WriteVarULong(base.syncVarDirtyBits);
        // Each check tests one power of two. The mask doubles for each following field, so field n
        // is present exactly when bit n is set.
        if ((base.syncVarDirtyBits & 1L) != 0L)
        {
            writer.WriteVarInt(randomID);
        }
        if ((base.syncVarDirtyBits & 2L) != 0L)
        {
            writer.WriteString(defaultNameKey);
        }
        if ((base.syncVarDirtyBits & 4L) != 0L)
        {
            GeneratedNetworkCode._Write_EMonsterType(writer, monsterType);
        }
        if ((base.syncVarDirtyBits & 8L) != 0L)
        {
            writer.WriteVarInt(showHPBar);
        }
        if ((base.syncVarDirtyBits & 16L) != 0L)
        {
            writer.WriteFloat(hp);
        }
        if ((base.syncVarDirtyBits & 32L) != 0L)
        {
            writer.WriteVarInt(mp);
        }
        if ((base.syncVarDirtyBits & 64L) != 0L)
        {
            writer.WriteVarInt(reservedMp);
        }
        if ((base.syncVarDirtyBits & 128L) != 0L)
        {
            writer.WriteVarInt(protectionPoint);
        }
        if ((base.syncVarDirtyBits & 256L) != 0L)
        {
            writer.WriteFloat(maxHp);
        }
        if ((base.syncVarDirtyBits & 512L) != 0L)
        {
            writer.WriteFloat(finalMaxHp);
        }
        if ((base.syncVarDirtyBits & 1024L) != 0L)
        {
            writer.WriteSByte(isHPCursed);
        }
        if ((base.syncVarDirtyBits & 2048L) != 0L)
        {
            writer.WriteVarInt(cursedMaxHp);
        }
        if ((base.syncVarDirtyBits & 4096L) != 0L)
        {
            writer.WriteVarInt(maxMp);
        }
        if ((base.syncVarDirtyBits & 8192L) != 0L)
        {
            writer.WriteVarInt(attack);
        }
        if ((base.syncVarDirtyBits & 16384L) != 0L)
        {
            writer.WriteVarInt(highestElementalBonus);
        }
        if ((base.syncVarDirtyBits & 32768L) != 0L)
        {
            writer.WriteSByte(additionalLife);
        }
        if ((base.syncVarDirtyBits & 65536L) != 0L)
        {
            writer.WriteSByte(additionalLifeUsed);
        }
        if ((base.syncVarDirtyBits & 131072L) != 0L)
        {
            writer.WriteSByte(canBeTarget);
        }
        if ((base.syncVarDirtyBits & 262144L) != 0L)
        {
            writer.WriteString(faction);
        }
        if ((base.syncVarDirtyBits & 524288L) != 0L)
        {
            writer.WriteFloat(remainingSuperArmor);
        }
        if ((base.syncVarDirtyBits & 1048576L) != 0L)
        {
            writer.WriteFloat(InitializedMaxSuperArmor);
        }
        if ((base.syncVarDirtyBits & 2097152L) != 0L)
        {
            writer.WriteBool(hitStuck);
        }
        if ((base.syncVarDirtyBits & 4194304L) != 0L)
        {
            writer.WriteVarInt(currentHitStuckLevel);
        }
        if ((base.syncVarDirtyBits & 8388608L) != 0L)
        {
            writer.WriteFloat(receivedDamage);
        }
        if ((base.syncVarDirtyBits & 16777216L) != 0L)
        {
            writer.WriteBool(IsDead);
        }
        if ((base.syncVarDirtyBits & 33554432L) != 0L)
        {
            writer.WriteSByte(isInBattle);
        }
        if ((base.syncVarDirtyBits & 67108864L) != 0L)
        {
            writer.WriteSByte(isCounterInvincibleApplied);
        }
        if ((base.syncVarDirtyBits & 134217728L) != 0L)
        {
            writer.WriteSByte(parryInvincibleApplied);
        }
        if ((base.syncVarDirtyBits & 268435456L) != 0L)
        {
            writer.WriteVarInt(currentMoney);
        }
        if ((base.syncVarDirtyBits & 536870912L) != 0L)
        {
            writer.WriteBool(isInStun);
        }
        if ((base.syncVarDirtyBits & 1073741824L) != 0L)
        {
            writer.WriteBool(isSnared);
        }
        // This is bit 31, so from here on the masks no longer fit in 32 bits, and the dirty mask
        // has to be a 64-bit value.
        if ((base.syncVarDirtyBits & 2147483648L) != 0L)
        {
            writer.WriteBool(isShowingSnaredFx);
        }
        // Bit 32 covers moveSpeed. This and every later field can only be marked dirty because the
        // mask is wider than 32 bits.
        if ((base.syncVarDirtyBits & 4294967296L) != 0L)
        {
            writer.WriteFloat(moveSpeed);
        }
        if ((base.syncVarDirtyBits & 8589934592L) != 0L)
        {
            writer.WriteFloat(moveSpeedMultiplier);
        }
        if ((base.syncVarDirtyBits & 17179869184L) != 0L)
        {
            writer.WriteFloat(frostbiteMoveSpeedMultiplier);
        }
        if ((base.syncVarDirtyBits & 34359738368L) != 0L)
        {
            writer.WriteFloat(localMoveSpeedMultiplier);
        }
        if ((base.syncVarDirtyBits & 68719476736L) != 0L)
        {
            writer.WriteSByte(blockMoveByInput);
        }
        if ((base.syncVarDirtyBits & 137438953472L) != 0L)
        {
            writer.WriteBool(isInputReceived);
        }
        if ((base.syncVarDirtyBits & 274877906944L) != 0L)
        {
            writer.WriteSByte(canMoveCount);
        }
        if ((base.syncVarDirtyBits & 549755813888L) != 0L)
        {
            writer.WriteSByte(CanRun);
        }
        if ((base.syncVarDirtyBits & 1099511627776L) != 0L)
        {
            writer.WriteBool(isGuardEnabled);
        }
        if ((base.syncVarDirtyBits & 2199023255552L) != 0L)
        {
            writer.WriteFloat(guardAngle);
        }
        if ((base.syncVarDirtyBits & 4398046511104L) != 0L)
        {
            writer.WriteFloat(guardAngleOffset);
        }
        if ((base.syncVarDirtyBits & 8796093022208L) != 0L)
        {
            writer.WriteVector2(currentLookingLocalPosition);
        }
        if ((base.syncVarDirtyBits & 17592186044416L) != 0L)
        {
            writer.WriteNetworkBehaviour(NetworkLeader);
        }
        // Bit 45 is the highest bit this method reads, so any higher bits set in the mask are
        // ignored here.
        if ((base.syncVarDirtyBits & 35184372088832L) != 0L)
        {
            writer.WriteNetworkBehaviour(NetworkflameGround);
        }
    }
}
