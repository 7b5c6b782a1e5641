/*
 * Each static handler casts the addressed behaviour to UnitAvatar, checks it is on the side it
 * must run on, decodes the arguments and calls the matching Cmd, Rpc or Target method. Commands
 * require NetworkServer.active and RPCs require NetworkClient.active; on the wrong side the
 * handler logs an error and reads nothing. Ints travel as variable-length ints, small indices as
 * signed bytes, and network behaviours as references looked up among spawned objects. No handler
 * here uses senderConnection.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// The weaver's receiving side of UnitAvatar's commands and RPCs, registered in the static
/// constructor. Each invoker reads the arguments in the order the call writes them and runs the
/// method on the object the message was addressed to; a target RPC's connection is not sent, so
/// it arrives as null.
/// </summary>
public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    /// <summary>
    /// The protection point arrives as a variable-length int and is passed on unchanged.
    /// </summary>
    protected static void InvokeUserCode_CmdSetProtectionPoint__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSetProtectionPoint called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSetProtectionPoint(reader.ReadVarInt());
        }
    }

    /// <summary>
    /// Reads one string and forwards it to CmdAddOrphanedStatusInstance on the server.
    /// </summary>
    protected static void InvokeUserCode_CmdAddOrphanedStatusInstance__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdAddOrphanedStatusInstance called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdAddOrphanedStatusInstance(reader.ReadString());
        }
    }

    /// <summary>
    /// The falling damage arrives as a float and goes to CmdFallingDamage with no checks here.
    /// </summary>
    protected static void InvokeUserCode_CmdFallingDamage__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdFallingDamage called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdFallingDamage(reader.ReadFloat());
        }
    }

    /// <summary>
    /// Same shape as the falling-damage handler: one float handed to CmdApplySystemDamage.
    /// </summary>
    protected static void InvokeUserCode_CmdApplySystemDamage__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdApplySystemDamage called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdApplySystemDamage(reader.ReadFloat());
        }
    }

    /// <summary>
    /// Reads the single float for CmdRevive; what it means is left to that method.
    /// </summary>
    protected static void InvokeUserCode_CmdRevive__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdRevive called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdRevive(reader.ReadFloat());
        }
    }

    /// <summary>
    /// Reads two values in order, a variable-length int level and then a float. Swapping the reads
    /// would misdecode both.
    /// </summary>
    protected static void InvokeUserCode_CmdStartHitFeedback__Int32__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdStartHitFeedback called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdStartHitFeedback(reader.ReadVarInt(), reader.ReadFloat());
        }
    }

    /// <summary>
    /// Receives the Vector3 that ReqSetPositionForSnare sends when it runs on a client without
    /// transform authority.
    /// </summary>
    protected static void InvokeUserCode_CmdSetPositionForSnare__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSetPositionForSnare called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSetPositionForSnare(reader.ReadVector3());
        }
    }

    /// <summary>
    /// Server end of SetMoney's client path; the amount is one variable-length int.
    /// </summary>
    protected static void InvokeUserCode_CmdSetMoney__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSetMoney called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSetMoney(reader.ReadVarInt());
        }
    }

    /// <summary>
    /// Server end of AddMoney's client path; the amount is forwarded as read.
    /// </summary>
    protected static void InvokeUserCode_CmdAddMoney__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdAddMoney called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdAddMoney(reader.ReadVarInt());
        }
    }

    /// <summary>
    /// Server end of SubMoney's client path; the amount is forwarded as read.
    /// </summary>
    protected static void InvokeUserCode_CmdSubMoney__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSubMoney called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSubMoney(reader.ReadVarInt());
        }
    }

    /// <summary>
    /// The recipient reference is read before the amount. If it isn't spawned on the server, the
    /// lookup yields null for it.
    /// </summary>
    protected static void InvokeUserCode_CmdGiveMoney__UnitAvatar__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdGiveMoney called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdGiveMoney(reader.ReadNetworkBehaviour<UnitAvatar>(), reader.ReadVarInt());
        }
    }

    /// <summary>
    /// One float heal amount, forwarded to CmdHeal.
    /// </summary>
    protected static void InvokeUserCode_CmdHeal__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdHeal called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdHeal(reader.ReadFloat());
        }
    }

    /// <summary>
    /// Server end of SetHp's client path; the float is forwarded to CmdSetHP.
    /// </summary>
    protected static void InvokeUserCode_CmdSetHP__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSetHP called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSetHP(reader.ReadFloat());
        }
    }

    /// <summary>
    /// Reads an avatar, then an inventory reference, then a variable-length int, in that order.
    /// </summary>
    protected static void InvokeUserCode_CmdSellToShopInTempStorage__UnitAvatar__GridInventory__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSellToShopInTempStorage called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSellToShopInTempStorage(reader.ReadNetworkBehaviour<UnitAvatar>(), reader.ReadNetworkBehaviour<GridInventory>(), reader.ReadVarInt());
        }
    }

    /// <summary>
    /// Two signed bytes follow the avatar and inventory references, each limited to -128 to 127.
    /// </summary>
    protected static void InvokeUserCode_CmdSellToShop__UnitAvatar__GridInventory__SByte__SByte(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSellToShop called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSellToShop(reader.ReadNetworkBehaviour<UnitAvatar>(), reader.ReadNetworkBehaviour<GridInventory>(), reader.ReadSByte(), reader.ReadSByte());
        }
    }

    /// <summary>
    /// Like the CmdSellToShop handler, but with a single signed byte after the references.
    /// </summary>
    protected static void InvokeUserCode_CmdSellSubBagItemToShop__UnitAvatar__GridInventory__SByte(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSellSubBagItemToShop called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSellSubBagItemToShop(reader.ReadNetworkBehaviour<UnitAvatar>(), reader.ReadNetworkBehaviour<GridInventory>(), reader.ReadSByte());
        }
    }

    /// <summary>
    /// Four signed bytes follow the two references; their order must match the order the caller
    /// writes them.
    /// </summary>
    protected static void InvokeUserCode_CmdBuyFromShop__UnitAvatar__GridInventory__SByte__SByte__SByte__SByte(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdBuyFromShop called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdBuyFromShop(reader.ReadNetworkBehaviour<UnitAvatar>(), reader.ReadNetworkBehaviour<GridInventory>(), reader.ReadSByte(), reader.ReadSByte(), reader.ReadSByte(), reader.ReadSByte());
        }
    }

    /// <summary>
    /// Three signed bytes follow the two references.
    /// </summary>
    protected static void InvokeUserCode_CmdBuyFromShopToSubBag__UnitAvatar__GridInventory__SByte__SByte__SByte(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdBuyFromShopToSubBag called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdBuyFromShopToSubBag(reader.ReadNetworkBehaviour<UnitAvatar>(), reader.ReadNetworkBehaviour<GridInventory>(), reader.ReadSByte(), reader.ReadSByte(), reader.ReadSByte());
        }
    }

    /// <summary>
    /// One string argument.
    /// </summary>
    protected static void InvokeUserCode_CmdTradeBegin__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdTradeBegin called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdTradeBegin(reader.ReadString());
        }
    }

    /// <summary>
    /// Takes no arguments, so only the server-side check runs before the call.
    /// </summary>
    protected static void InvokeUserCode_CmdStartBattle(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdStartBattle called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdStartBattle();
        }
    }

    /// <summary>
    /// Same shape as the CmdStartBattle handler.
    /// </summary>
    protected static void InvokeUserCode_CmdStopBattle(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdStopBattle called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdStopBattle();
        }
    }

    /// <summary>
    /// Reads a string and then a variable-length int.
    /// </summary>
    protected static void InvokeUserCode_CmdSetDungeonEnvironment__String__Int32(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdSetDungeonEnvironment called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdSetDungeonEnvironment(reader.ReadString(), reader.ReadVarInt());
        }
    }

    /// <summary>
    /// The potion effect travels as a network behaviour reference and is null if it is not spawned
    /// on the server.
    /// </summary>
    protected static void InvokeUserCode_CmdReceivePotionDrinkEvent__PotionEffect(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdReceivePotionDrinkEvent called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdReceivePotionDrinkEvent(reader.ReadNetworkBehaviour<PotionEffect>());
        }
    }

    /// <summary>
    /// Reads the safe reference and then two signed bytes.
    /// </summary>
    protected static void InvokeUserCode_CmdAcquireItemFromSafe__Safe__SByte__SByte(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdAcquireItemFromSafe called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdAcquireItemFromSafe(reader.ReadNetworkBehaviour<Safe>(), reader.ReadSByte(), reader.ReadSByte());
        }
    }

    /// <summary>
    /// Reads only the safe reference.
    /// </summary>
    protected static void InvokeUserCode_CmdAcquireAllItemFromSafe__Safe(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogError("Command CmdAcquireAllItemFromSafe called on client.");
        }
        else
        {
            ((UnitAvatar)obj).CmdAcquireAllItemFromSafe(reader.ReadNetworkBehaviour<Safe>());
        }
    }

    /// <summary>
    /// The handlers from here on are client RPCs. This one reads a position and then a float.
    /// </summary>
    protected static void InvokeUserCode_RpcDodgeInvincibleFeedback__Vector3__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcDodgeInvincibleFeedback called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcDodgeInvincibleFeedback(reader.ReadVector3(), reader.ReadFloat());
        }
    }

    /// <summary>
    /// Same position-then-float shape as the dodge feedback handler.
    /// </summary>
    protected static void InvokeUserCode_RpcGuardFx__Vector3__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcGuardFx called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcGuardFx(reader.ReadVector3(), reader.ReadFloat());
        }
    }

    /// <summary>
    /// Position then float, as for RpcGuardFx.
    /// </summary>
    protected static void InvokeUserCode_RpcPerfectGuardFx__Vector3__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcPerfectGuardFx called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcPerfectGuardFx(reader.ReadVector3(), reader.ReadFloat());
        }
    }

    /// <summary>
    /// The whole DamageData is decoded in one call through GeneratedNetworkCode._Read_DamageData.
    /// </summary>
    protected static void InvokeUserCode_RpcApplyDamage__DamageData(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcApplyDamage called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcApplyDamage(GeneratedNetworkCode._Read_DamageData(reader));
        }
    }

    /// <summary>
    /// Reads seven values in parameter order: Vector2, string, colour, variable-length int, bool
    /// and two avatar references. Either reference is null if that object isn't spawned on this
    /// client.
    /// </summary>
    protected static void InvokeUserCode_RpcShowDamageParticle__Vector2__String__Color__Int32__Boolean__UnitAvatar__UnitAvatar(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcShowDamageParticle called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcShowDamageParticle(reader.ReadVector2(), reader.ReadString(), reader.ReadColor(), reader.ReadVarInt(), reader.ReadBool(), reader.ReadNetworkBehaviour<UnitAvatar>(), reader.ReadNetworkBehaviour<UnitAvatar>());
        }
    }

    /// <summary>
    /// Position then float.
    /// </summary>
    protected static void InvokeUserCode_RpcCreateParryFx__Vector3__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcCreateParryFx called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcCreateParryFx(reader.ReadVector3(), reader.ReadFloat());
        }
    }

    /// <summary>
    /// Position then float.
    /// </summary>
    protected static void InvokeUserCode_RpcCreateSuperArmorBreakFx__Vector3__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcCreateSuperArmorBreakFx called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcCreateSuperArmorBreakFx(reader.ReadVector3(), reader.ReadFloat());
        }
    }

    /// <summary>
    /// Takes no arguments; runs only when a client is active.
    /// </summary>
    protected static void InvokeUserCode_RpcCreateAdditionalLifeFx(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcCreateAdditionalLifeFx called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcCreateAdditionalLifeFx();
        }
    }

    /// <summary>
    /// Takes no arguments.
    /// </summary>
    protected static void InvokeUserCode_RpcBloodFestivalHealFx(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcBloodFestivalHealFx called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcBloodFestivalHealFx();
        }
    }

    /// <summary>
    /// Takes no arguments.
    /// </summary>
    protected static void InvokeUserCode_RpcDie(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcDie called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcDie();
        }
    }

    /// <summary>
    /// Takes no arguments.
    /// </summary>
    protected static void InvokeUserCode_RpcSpawnAsDead(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcSpawnAsDead called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcSpawnAsDead();
        }
    }

    /// <summary>
    /// Takes no arguments.
    /// </summary>
    protected static void InvokeUserCode_RpcRevive(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcRevive called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcRevive();
        }
    }

    /// <summary>
    /// Client end of the RpcCancelCurrentAction call in CancelCurrentAction.
    /// </summary>
    protected static void InvokeUserCode_RpcCancelCurrentAction(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcCancelCurrentAction called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcCancelCurrentAction();
        }
    }

    /// <summary>
    /// Client end of StartSnare's RpcStartSnare; the bool is that call's showSnareFx flag.
    /// </summary>
    protected static void InvokeUserCode_RpcStartSnare__Boolean(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcStartSnare called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcStartSnare(reader.ReadBool());
        }
    }

    /// <summary>
    /// The curve enum is decoded by its own reader between the vector and the float, matching
    /// SetAttackDash's argument order.
    /// </summary>
    protected static void InvokeUserCode_RpcSetAttackDash__Vector3__EAttackDashCurveType__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcSetAttackDash called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcSetAttackDash(reader.ReadVector3(), GeneratedNetworkCode._Read_EAttackDashCurveType(reader), reader.ReadFloat());
        }
    }

    /// <summary>
    /// Client end of ResetAttackDash, which CancelCurrentAction also reaches.
    /// </summary>
    protected static void InvokeUserCode_RpcResetAttackDash(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcResetAttackDash called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcResetAttackDash();
        }
    }

    /// <summary>
    /// Reads a variable-length int and then an ItemAdditionCheckResult through its own reader.
    /// </summary>
    protected static void InvokeUserCode_RpcAcquireItemFromSafe__Int32__ItemAdditionCheckResult(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("RPC RpcAcquireItemFromSafe called on server.");
        }
        else
        {
            ((UnitAvatar)obj).RpcAcquireItemFromSafe(reader.ReadVarInt(), GeneratedNetworkCode._Read_ItemAdditionCheckResult(reader));
        }
    }

    /// <summary>
    /// Only the UnitKillData is read, so TargetKillUnit cannot use its connection parameter on the
    /// receiving side.
    /// </summary>
    protected static void InvokeUserCode_TargetKillUnit__NetworkConnectionToClient__UnitKillData(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetKillUnit called on server.");
        }
        else
        {
            ((UnitAvatar)obj).TargetKillUnit(null, GeneratedNetworkCode._Read_UnitKillData(reader));
        }
    }

    /// <summary>
    /// Owner-side end of the snare lift: the server's branch of ReqSetPositionForSnare sends the
    /// position here.
    /// </summary>
    protected static void InvokeUserCode_TargetSetPositionForSnare__NetworkConnectionToClient__Vector3(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetSetPositionForSnare called on server.");
        }
        else
        {
            ((UnitAvatar)obj).TargetSetPositionForSnare(null, reader.ReadVector3());
        }
    }

    /// <summary>
    /// Reads two strings in order.
    /// </summary>
    protected static void InvokeUserCode_TargetCreateEffectHUD__NetworkConnectionToClient__String__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetCreateEffectHUD called on server.");
        }
        else
        {
            ((UnitAvatar)obj).TargetCreateEffectHUD(null, reader.ReadString(), reader.ReadString());
        }
    }

    /// <summary>
    /// Reads two strings in order.
    /// </summary>
    protected static void InvokeUserCode_TargetSetEffectHUDValue__NetworkConnectionToClient__String__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetSetEffectHUDValue called on server.");
        }
        else
        {
            ((UnitAvatar)obj).TargetSetEffectHUDValue(null, reader.ReadString(), reader.ReadString());
        }
    }

    /// <summary>
    /// Reads a string and then a float fill amount.
    /// </summary>
    protected static void InvokeUserCode_TargetSetEffectHUDFillAmount__NetworkConnectionToClient__String__Single(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetSetEffectHUDFillAmount called on server.");
        }
        else
        {
            ((UnitAvatar)obj).TargetSetEffectHUDFillAmount(null, reader.ReadString(), reader.ReadFloat());
        }
    }

    /// <summary>
    /// Reads one string.
    /// </summary>
    protected static void InvokeUserCode_TargetSetEffectHUDFlash__NetworkConnectionToClient__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetSetEffectHUDFlash called on server.");
        }
        else
        {
            ((UnitAvatar)obj).TargetSetEffectHUDFlash(null, reader.ReadString());
        }
    }

    /// <summary>
    /// Reads one string.
    /// </summary>
    protected static void InvokeUserCode_TargetDestroyEffectHUD__NetworkConnectionToClient__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetDestroyEffectHUD called on server.");
        }
        else
        {
            ((UnitAvatar)obj).TargetDestroyEffectHUD(null, reader.ReadString());
        }
    }

    /// <summary>
    /// Reads one string, which is passed to TargetSendCustomMessage unchanged.
    /// </summary>
    protected static void InvokeUserCode_TargetSendCustomMessage__NetworkConnectionToClient__String(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection)
    {
        if (!NetworkClient.active)
        {
            Debug.LogError("TargetRPC TargetSendCustomMessage called on server.");
        }
        else
        {
            ((UnitAvatar)obj).TargetSendCustomMessage(null, reader.ReadString());
        }
    }
}
