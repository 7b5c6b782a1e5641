/*
 * Publishes the unit's networked state to Mirror and registers the unit's remote calls. Each
 * Network-prefixed property reads its backing field directly. Each one writes through
 * GeneratedSyncVarSetter, which ties the field to a single bit of a 64-bit change mask and, for
 * some fields, a hook delegate. The static constructor runs once for the type before any instance
 * is used. It fills the shared elemental name tables and the charm offset table. It then binds
 * each command a client sends to the server, and each RPC the server sends to clients, to the
 * handler Mirror calls when that message arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using FMODUnity;
using Mirror;
using Mirror.RemoteCalls;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using UnityEngine.Tilemaps;
using XNode;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    /// <summary>
    /// Each property in this block owns one distinct power-of-two bit of the change mask. The bits
    /// start at 1 here and double at each step, ending at 2199023255552 (2 to the 41st) for
    /// NetworkguardAngle: 42 bits of the 64 a ulong can hold. Two properties sharing a bit would
    /// make their changes impossible to tell apart, so the next free bit is 4398046511104.
    /// </summary>
    public int NetworkrandomID
    {
        get => randomID;
        // Writes should go through this setter rather than straight to randomID. Only the setter
        // marks bit 1 as changed, so a direct field assignment would not be flagged for sending.
        [param: In]
        set => GeneratedSyncVarSetter(value, ref randomID, 1uL, null);
    }

    /// <summary>
    /// A string field compares by value, so assigning an equal string is not a change. Switching
    /// between null and any string is a change.
    /// </summary>
    public string NetworkdefaultNameKey
    {
        get => defaultNameKey;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref defaultNameKey, 2uL, null);
    }

    /// <summary>
    /// This is the first property to pass a hook delegate instead of null, so a real change to
    /// monsterType also runs its hook. The other hooked fields in this block are showHPBar,
    /// protectionPoint, highestElementalBonus, faction, InitializedMaxSuperArmor, the counter and
    /// parry invincibility flags, currentMoney, isInStun, isSnared, isShowingSnaredFx,
    /// moveSpeedMultiplier and isGuardEnabled.
    /// </summary>
    public EMonsterType NetworkmonsterType
    {
        get => monsterType;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref monsterType, 4uL, _Mirror_SyncVarHookDelegate_monsterType);
    }

    /// <summary>
    /// showHPBar is an int rather than a bool, so any int value is stored and sent exactly as
    /// given.
    /// </summary>
    public int NetworkshowHPBar
    {
        get => showHPBar;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref showHPBar, 8uL, _Mirror_SyncVarHookDelegate_showHPBar);
    }

    /// <summary>
    /// hp is a float while mp, reservedMp and maxMp are ints. Mixing them in arithmetic elsewhere
    /// needs an explicit conversion back to int for the mp side.
    /// </summary>
    public float Networkhp
    {
        get => hp;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref hp, 16uL, null);
    }

    public int Networkmp
    {
        get => mp;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref mp, 32uL, null);
    }

    public int NetworkreservedMp
    {
        get => reservedMp;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref reservedMp, 64uL, null);
    }

    /// <summary>
    /// protectionPoint has its own hook and its own bit (128). CmdSetProtectionPoint, registered
    /// below, takes an int of the same type.
    /// </summary>
    public int NetworkprotectionPoint
    {
        get => protectionPoint;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref protectionPoint, 128uL, _Mirror_SyncVarHookDelegate_protectionPoint);
    }

    public float NetworkmaxHp
    {
        get => maxHp;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref maxHp, 256uL, null);
    }

    public float NetworkfinalMaxHp
    {
        get => finalMaxHp;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref finalMaxHp, 512uL, null);
    }

    /// <summary>
    /// Several flags in this block (isHPCursed, canBeTarget, isInBattle, the invincibility flags,
    /// blockMoveByInput, CanRun) are sbyte, not bool. The setter stores any value from -128 to 127
    /// unchanged, so code reading them must agree on which numbers mean what.
    /// </summary>
    public sbyte NetworkisHPCursed
    {
        get => isHPCursed;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isHPCursed, 1024uL, null);
    }

    public int NetworkcursedMaxHp
    {
        get => cursedMaxHp;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref cursedMaxHp, 2048uL, null);
    }

    public int NetworkmaxMp
    {
        get => maxMp;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref maxMp, 4096uL, null);
    }

    public int Networkattack
    {
        get => attack;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref attack, 8192uL, null);
    }

    public int NetworkhighestElementalBonus
    {
        get => highestElementalBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref highestElementalBonus, 16384uL, _Mirror_SyncVarHookDelegate_highestElementalBonus);
    }

    /// <summary>
    /// additionalLife and additionalLifeUsed are both sbyte, so each is limited to the range -128
    /// to 127.
    /// </summary>
    public sbyte NetworkadditionalLife
    {
        get => additionalLife;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref additionalLife, 32768uL, null);
    }

    public sbyte NetworkadditionalLifeUsed
    {
        get => additionalLifeUsed;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref additionalLifeUsed, 65536uL, null);
    }

    public sbyte NetworkcanBeTarget
    {
        get => canBeTarget;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref canBeTarget, 131072uL, null);
    }

    /// <summary>
    /// faction carries a hook at bit 262144 (2 to the 18th). Assigning null after a string, or the
    /// reverse, counts as a change and runs the hook.
    /// </summary>
    public string Networkfaction
    {
        get => faction;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref faction, 262144uL, _Mirror_SyncVarHookDelegate_faction);
    }

    public float NetworkremainingSuperArmor
    {
        get => remainingSuperArmor;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref remainingSuperArmor, 524288uL, null);
    }

    /// <summary>
    /// The property name keeps the field's capital first letter, InitializedMaxSuperArmor. It is
    /// hooked, whereas remainingSuperArmor, just above, is not.
    /// </summary>
    public float NetworkInitializedMaxSuperArmor
    {
        get => InitializedMaxSuperArmor;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref InitializedMaxSuperArmor, 1048576uL, _Mirror_SyncVarHookDelegate_InitializedMaxSuperArmor);
    }

    public bool NetworkhitStuck
    {
        get => hitStuck;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref hitStuck, 2097152uL, null);
    }

    public int NetworkcurrentHitStuckLevel
    {
        get => currentHitStuckLevel;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentHitStuckLevel, 4194304uL, null);
    }

    public float NetworkreceivedDamage
    {
        get => receivedDamage;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref receivedDamage, 8388608uL, null);
    }

    /// <summary>
    /// IsDead is a plain bool at bit 16777216 (2 to the 24th). It has no hook, so a change here
    /// runs no callback through this setter.
    /// </summary>
    public bool NetworkIsDead
    {
        get => IsDead;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref IsDead, 16777216uL, null);
    }

    public sbyte NetworkisInBattle
    {
        get => isInBattle;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isInBattle, 33554432uL, null);
    }

    public sbyte NetworkisCounterInvincibleApplied
    {
        get => isCounterInvincibleApplied;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isCounterInvincibleApplied, 67108864uL, _Mirror_SyncVarHookDelegate_isCounterInvincibleApplied);
    }

    public sbyte NetworkparryInvincibleApplied
    {
        get => parryInvincibleApplied;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref parryInvincibleApplied, 134217728uL, _Mirror_SyncVarHookDelegate_parryInvincibleApplied);
    }

    /// <summary>
    /// currentMoney is hooked. CmdSetMoney, CmdAddMoney, CmdSubMoney and CmdGiveMoney below all
    /// take int amounts of the same type as this field.
    /// </summary>
    public int NetworkcurrentMoney
    {
        get => currentMoney;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentMoney, 268435456uL, _Mirror_SyncVarHookDelegate_currentMoney);
    }

    public bool NetworkisInStun
    {
        get => isInStun;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isInStun, 536870912uL, _Mirror_SyncVarHookDelegate_isInStun);
    }

    public bool NetworkisSnared
    {
        get => isSnared;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isSnared, 1073741824uL, _Mirror_SyncVarHookDelegate_isSnared);
    }

    /// <summary>
    /// isShowingSnaredFx sits at 2147483648, which is 2 to the 31st and the last bit that fits in
    /// 32 bits.
    /// </summary>
    public bool NetworkisShowingSnaredFx
    {
        get => isShowingSnaredFx;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isShowingSnaredFx, 2147483648uL, _Mirror_SyncVarHookDelegate_isShowingSnaredFx);
    }

    /// <summary>
    /// From here on the masks pass 32 bits, which is why they are ulong literals. moveSpeed takes
    /// 4294967296, which is 2 to the 32nd.
    /// </summary>
    public float NetworkmoveSpeed
    {
        get => moveSpeed;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref moveSpeed, 4294967296uL, null);
    }

    /// <summary>
    /// Three separate speed multipliers are sent: this hooked one, plus
    /// frostbiteMoveSpeedMultiplier and localMoveSpeedMultiplier, which have no hook. Each has its
    /// own bit, so changing one does not flag the others.
    /// </summary>
    public float NetworkmoveSpeedMultiplier
    {
        get => moveSpeedMultiplier;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref moveSpeedMultiplier, 8589934592uL, _Mirror_SyncVarHookDelegate_moveSpeedMultiplier);
    }

    public float NetworkfrostbiteMoveSpeedMultiplier
    {
        get => frostbiteMoveSpeedMultiplier;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref frostbiteMoveSpeedMultiplier, 17179869184uL, null);
    }

    public float NetworklocalMoveSpeedMultiplier
    {
        get => localMoveSpeedMultiplier;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref localMoveSpeedMultiplier, 34359738368uL, null);
    }

    public sbyte NetworkblockMoveByInput
    {
        get => blockMoveByInput;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref blockMoveByInput, 68719476736uL, null);
    }

    public bool NetworkisInputReceived
    {
        get => isInputReceived;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isInputReceived, 137438953472uL, null);
    }

    /// <summary>
    /// canMoveCount is an sbyte counter rather than a flag, so its value is bounded to -128 through
    /// 127.
    /// </summary>
    public sbyte NetworkcanMoveCount
    {
        get => canMoveCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref canMoveCount, 274877906944uL, null);
    }

    public sbyte NetworkCanRun
    {
        get => CanRun;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref CanRun, 549755813888uL, null);
    }

    /// <summary>
    /// isGuardEnabled is hooked, while guardAngle, the last property, is not. guardAngle holds the
    /// highest bit in use, 2 to the 41st.
    /// </summary>
    public bool NetworkisGuardEnabled
    {
        get => isGuardEnabled;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isGuardEnabled, 1099511627776uL, _Mirror_SyncVarHookDelegate_isGuardEnabled);
    }

    public float NetworkguardAngle
    {
        get => guardAngle;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref guardAngle, 2199023255552uL, null);
    }

    /// <summary>
    /// Runs once for the type. The fields are assigned in order, so each builder call below runs
    /// after every table assigned above it is already filled. After the tables, the constructor
    /// registers each remote call by its full signature string.
    /// </summary>
    static UnitAvatar()
    {
        // The dictionary starts empty, and this constructor adds no entries to it.
        enumToString = new Dictionary<ECustomStat, string>();
        // ElementalNames and ElementalDamageKeys are parallel four-entry arrays. The same index
        // names the same element in both: index 0 is PHYSICAL and PHYSICALDAMAGE, and index 3 is
        // LIGHTNING and LIGHTNINGDAMAGE. Reordering one array without the other breaks that
        // pairing.
        ElementalNames = new string[4] { "PHYSICAL", "FIRE", "ICE", "LIGHTNING" };
        ElementalDamageKeys = new string[4] { "PHYSICALDAMAGE", "FIREDAMAGE", "ICEDAMAGE", "LIGHTNINGDAMAGE" };
        // ElementalConversionKeys is assigned before BuildElementalConversionKeySet is called, so
        // the set builder runs with the key array already in place.
        ElementalConversionKeys = BuildElementalConversionKeys();
        ElementalConversionKeySet = BuildElementalConversionKeySet();
        // The ten offsets form five mirrored pairs: each pair shares a y value and flips the sign
        // of x, for example (-0.75, 1.375) and (0.75, 1.375). Appending an entry to one side only
        // breaks that symmetry.
        golemCharmOffsets = new[]
        {
            new Vector2(-0.75f, 1.375f),
            new Vector2(0.75f, 1.375f),
            new Vector2(-1.125f, 0.9375f),
            new Vector2(1.125f, 0.9375f),
            new Vector2(-0.875f, 0.375f),
            new Vector2(0.875f, 0.375f),
            new Vector2(-0.75f, 1.625f),
            new Vector2(0.75f, 1.625f),
            new Vector2(-1.125f, 1.1875f),
            new Vector2(1.125f, 1.1875f)
        };
        // AllowAllyMark starts out true for the whole type, because a static field is shared by
        // every UnitAvatar.
        AllowAllyMark = true;
        // Commands travel from client to server. Each one is identified by its exact signature
        // string, so the text must match the method's return type, name and parameter types
        // character for character. Renaming a method or changing a parameter without updating its
        // string stops the call from being routed. With requiresAuthority set, Mirror accepts the
        // command only from the client that owns this object.
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSetProtectionPoint(System.Int32)", InvokeUserCode_CmdSetProtectionPoint__Int32, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdAddOrphanedStatusInstance(System.String)", InvokeUserCode_CmdAddOrphanedStatusInstance__String, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdFallingDamage(System.Single)", InvokeUserCode_CmdFallingDamage__Single, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdApplySystemDamage(System.Single)", InvokeUserCode_CmdApplySystemDamage__Single, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdRevive(System.Single)", InvokeUserCode_CmdRevive__Single, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdStartHitFeedback(System.Int32,System.Single)", InvokeUserCode_CmdStartHitFeedback__Int32__Single, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSetPositionForSnare(UnityEngine.Vector3)", InvokeUserCode_CmdSetPositionForSnare__Vector3, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSetMoney(System.Int32)", InvokeUserCode_CmdSetMoney__Int32, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdAddMoney(System.Int32)", InvokeUserCode_CmdAddMoney__Int32, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSubMoney(System.Int32)", InvokeUserCode_CmdSubMoney__Int32, requiresAuthority: true);
        // Parameters of type UnitAvatar, GridInventory or Safe are network objects. Mirror sends
        // them as references to spawned objects rather than copying their contents.
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdGiveMoney(UnitAvatar,System.Int32)", InvokeUserCode_CmdGiveMoney__UnitAvatar__Int32, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdHeal(System.Single)", InvokeUserCode_CmdHeal__Single, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSetHP(System.Single)", InvokeUserCode_CmdSetHP__Single, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSellToShopInTempStorage(UnitAvatar,GridInventory,System.Int32)", InvokeUserCode_CmdSellToShopInTempStorage__UnitAvatar__GridInventory__Int32, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSellToShop(UnitAvatar,GridInventory,System.SByte,System.SByte)", InvokeUserCode_CmdSellToShop__UnitAvatar__GridInventory__SByte__SByte, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSellSubBagItemToShop(UnitAvatar,GridInventory,System.SByte)", InvokeUserCode_CmdSellSubBagItemToShop__UnitAvatar__GridInventory__SByte, requiresAuthority: true);
        // The shop and safe commands pass their index-like arguments as sbyte, so each such
        // argument is limited to -128 through 127 on the wire.
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdBuyFromShop(UnitAvatar,GridInventory,System.SByte,System.SByte,System.SByte,System.SByte)", InvokeUserCode_CmdBuyFromShop__UnitAvatar__GridInventory__SByte__SByte__SByte__SByte, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdBuyFromShopToSubBag(UnitAvatar,GridInventory,System.SByte,System.SByte,System.SByte)", InvokeUserCode_CmdBuyFromShopToSubBag__UnitAvatar__GridInventory__SByte__SByte__SByte, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdTradeBegin(System.String)", InvokeUserCode_CmdTradeBegin__String, requiresAuthority: true);
        // Commands with no parameters still keep the empty parentheses in their signature string.
        // CmdStartBattle and CmdStopBattle are registered as two separate entries.
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdStartBattle()", InvokeUserCode_CmdStartBattle, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdStopBattle()", InvokeUserCode_CmdStopBattle, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdSetDungeonEnvironment(System.String,System.Int32)", InvokeUserCode_CmdSetDungeonEnvironment__String__Int32, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdReceivePotionDrinkEvent(PotionEffect)", InvokeUserCode_CmdReceivePotionDrinkEvent__PotionEffect, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdAcquireItemFromSafe(Safe,System.SByte,System.SByte)", InvokeUserCode_CmdAcquireItemFromSafe__Safe__SByte__SByte, requiresAuthority: true);
        RemoteProcedureCalls.RegisterCommand(typeof(UnitAvatar), "System.Void UnitAvatar::CmdAcquireAllItemFromSafe(Safe)", InvokeUserCode_CmdAcquireAllItemFromSafe__Safe, requiresAuthority: true);
        // RPCs travel from server to clients. They are registered through RegisterRpc and carry no
        // authority flag, so the authority rule above applies only to commands.
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcDodgeInvincibleFeedback(UnityEngine.Vector3,System.Single)", InvokeUserCode_RpcDodgeInvincibleFeedback__Vector3__Single);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcGuardFx(UnityEngine.Vector3,System.Single)", InvokeUserCode_RpcGuardFx__Vector3__Single);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcPerfectGuardFx(UnityEngine.Vector3,System.Single)", InvokeUserCode_RpcPerfectGuardFx__Vector3__Single);
        // DamageData is a custom type, so sending it depends on Mirror having a reader and writer
        // for it.
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcApplyDamage(DamageData)", InvokeUserCode_RpcApplyDamage__DamageData);
        // Unlike its neighbours, this entry uses an inline lambda. The lambda reads the
        // DamageFeedback array straight from the NetworkReader, casts the receiving behaviour to
        // UnitAvatar and calls RpcShowAllDamageParticles with the array.
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcShowAllDamageParticles(DamageFeedback[])", (NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection) => ((UnitAvatar)obj).RpcShowAllDamageParticles(GeneratedNetworkCode._Read_DamageFeedback_005B_005D(reader)));
        // This RPC passes two UnitAvatar references alongside the position, text, colour, int and
        // flag. Both travel as references to spawned objects, like the command parameters above.
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcShowDamageParticle(UnityEngine.Vector2,System.String,UnityEngine.Color,System.Int32,System.Boolean,UnitAvatar,UnitAvatar)", InvokeUserCode_RpcShowDamageParticle__Vector2__String__Color__Int32__Boolean__UnitAvatar__UnitAvatar);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcCreateParryFx(UnityEngine.Vector3,System.Single)", InvokeUserCode_RpcCreateParryFx__Vector3__Single);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcCreateSuperArmorBreakFx(UnityEngine.Vector3,System.Single)", InvokeUserCode_RpcCreateSuperArmorBreakFx__Vector3__Single);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcCreateAdditionalLifeFx()", InvokeUserCode_RpcCreateAdditionalLifeFx);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcBloodFestivalHealFx()", InvokeUserCode_RpcBloodFestivalHealFx);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcDie()", InvokeUserCode_RpcDie);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcSpawnAsDead()", InvokeUserCode_RpcSpawnAsDead);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcRevive()", InvokeUserCode_RpcRevive);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcCancelCurrentAction()", InvokeUserCode_RpcCancelCurrentAction);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcStartSnare(System.Boolean)", InvokeUserCode_RpcStartSnare__Boolean);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcSetAttackDash(UnityEngine.Vector3,EAttackDashCurveType,System.Single)", InvokeUserCode_RpcSetAttackDash__Vector3__EAttackDashCurveType__Single);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcResetAttackDash()", InvokeUserCode_RpcResetAttackDash);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::RpcAcquireItemFromSafe(System.Int32,ItemAdditionCheckResult)", InvokeUserCode_RpcAcquireItemFromSafe__Int32__ItemAdditionCheckResult);
        // Target calls are registered through RegisterRpc as well. Their signature strings still
        // list the NetworkConnectionToClient parameter first, and each name must match the method
        // exactly.
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::TargetKillUnit(Mirror.NetworkConnectionToClient,UnitKillData)", InvokeUserCode_TargetKillUnit__NetworkConnectionToClient__UnitKillData);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::TargetSetPositionForSnare(Mirror.NetworkConnectionToClient,UnityEngine.Vector3)", InvokeUserCode_TargetSetPositionForSnare__NetworkConnectionToClient__Vector3);
        // The effect HUD calls share a string key as their first value after the connection:
        // create, set value, set fill amount, flash and destroy. All of them address the same HUD
        // entry by that key.
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::TargetCreateEffectHUD(Mirror.NetworkConnectionToClient,System.String,System.String)", InvokeUserCode_TargetCreateEffectHUD__NetworkConnectionToClient__String__String);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::TargetSetEffectHUDValue(Mirror.NetworkConnectionToClient,System.String,System.String)", InvokeUserCode_TargetSetEffectHUDValue__NetworkConnectionToClient__String__String);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::TargetSetEffectHUDFillAmount(Mirror.NetworkConnectionToClient,System.String,System.Single)", InvokeUserCode_TargetSetEffectHUDFillAmount__NetworkConnectionToClient__String__Single);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::TargetSetEffectHUDFlash(Mirror.NetworkConnectionToClient,System.String)", InvokeUserCode_TargetSetEffectHUDFlash__NetworkConnectionToClient__String);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::TargetDestroyEffectHUD(Mirror.NetworkConnectionToClient,System.String)", InvokeUserCode_TargetDestroyEffectHUD__NetworkConnectionToClient__String);
        RemoteProcedureCalls.RegisterRpc(typeof(UnitAvatar), "System.Void UnitAvatar::TargetSendCustomMessage(Mirror.NetworkConnectionToClient,System.String)", InvokeUserCode_TargetSendCustomMessage__NetworkConnectionToClient__String);
    }

    /// <summary>
    /// Always returns true, telling Mirror that the sync variable and remote call setup for this
    /// type is present.
    /// </summary>
    public override bool Weaved()
    {
        return true;
    }
}
