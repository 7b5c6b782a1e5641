/*
 * Holds nested helper types and a few network calls for the partial GridInventory class.
 * Permission is a scoped guard that wraps server-side inventory writes. The value types are sent
 * over the network or compared in hashed sets, and the snapshot classes are cloned and replayed by
 * the auto-arrange search. The tablet-mix command and the two client RPCs only forward to server
 * logic or client events defined elsewhere in the class.
 */
using UnityEngine;
using Mirror;
using System.Collections.Generic;
using Random = System.Random;
#nullable enable

public partial class GridInventory : NetworkBehaviour
{
    /// <summary>
    /// Record of a charm that was merged while unique pair was active. When the count falls back to
    /// zero, enchantedInstanceID is disenchanted and the instanceID/entityID pair is re-added as
    /// one item.
    /// </summary>
    public class UniquePairArtifactConvertData
    {
        public int enchantedInstanceID;
        public int instanceID;
        public int entityID;

        public UniquePairArtifactConvertData(int enchantedInstanceID, int instanceID, int entityID)
        {
            this.enchantedInstanceID = enchantedInstanceID;
            this.instanceID = instanceID;
            this.entityID = entityID;
        }
    }

    [System.Serializable]
    public struct DependencyEntry
        : System.IEquatable<DependencyEntry>
    {
        public ItemPosition position;
        public uint charmNetId;

        /// <summary>
        /// Equal only when both position and charmNetId match; GetHashCode combines the same two
        /// fields, so equal entries hash alike.
        /// </summary>
        public bool Equals(DependencyEntry other)
        {
            return this.position.Equals(other.position) &&
                this.charmNetId == other.charmNetId;
        }

        public override int GetHashCode()
        {
            return System.HashCode.Combine(this.position, this.charmNetId);
        }
    }

    /// <summary>
    /// The constructor calls GetPermission and Dispose calls ReleasePermission, so a using block
    /// holds write access for exactly its body and releases it even when the body throws.
    /// </summary>
    public class Permission
        : System.IDisposable
    {
        GridInventory inventory;

        public Permission(GridInventory inventory)
        {
            this.inventory = inventory;
            inventory.GetPermission();
        }

        public void Dispose()
        {
            inventory.ReleasePermission();
        }
    }

    private sealed class AutoArrangeSlotState
    {
        public bool hasItem;
        public int instanceID;
        public int entityID;
        public sbyte quantity;
        public Charm_Basic? charm;
        public StoneTablet? tablet;
        public int rotation;

        /// <summary>
        /// Copies field by field, but charm and tablet are shared references to live components,
        /// not copies.
        /// </summary>
        public AutoArrangeSlotState Clone()
        {
            return new AutoArrangeSlotState
            {
                hasItem = this.hasItem,
                instanceID = this.instanceID,
                entityID = this.entityID,
                quantity = this.quantity,
                charm = this.charm,
                tablet = this.tablet,
                rotation = this.rotation
            };
        }
    }

    private sealed class AutoArrangeState
    {
        public readonly List<AutoArrangeSlotState> slots = new List<AutoArrangeSlotState>();

        /// <summary>
        /// Every slot is cloned so a candidate can change one slot's rotation or order without
        /// touching the state it was cloned from.
        /// </summary>
        public AutoArrangeState Clone()
        {
            AutoArrangeState copy = new AutoArrangeState();
            foreach (AutoArrangeSlotState slot in this.slots)
            {
                copy.slots.Add(slot.Clone());
            }

            return copy;
        }
    }

    public enum CannotThrowItemReason
    {
        MultiZone,
        CannotThrow,
        // Reported with the multi-zone message: the same value as MultiZone.
        Quest = MultiZone,
    }

    public delegate void ItemAdditionDelegate(ItemAdditionResult result, ItemPosition pos);

    [System.Serializable]
    public struct ItemDropBonusData
    {
        public string categoryName;
        public int weight;
    }

    public delegate void UpdateItemDelegate(NewItemOwnInstance item, ItemPosition pos);

    [Command]
    private void CmdMixTablet(int instanceID1, int rotation1, int instanceID2, int rotation2, string overrideName, TabletMix tabletMix)
    {
        using (new Permission(this))
        {
            ServerMixTablet(instanceID1, rotation1, instanceID2, rotation2, overrideName, tabletMix);
        }
    }

    [ClientRpc]
    private void RpcSendMessageTabletRotated(StoneTablet tablet, int rotation)
    {
        OnTabletRotatedClientside?.Invoke(tablet, rotation);
    }

    [ClientRpc]
    private void RpcBroadcastInventoryMessage(string messageName, string arg)
    {
        // Exceptions thrown by client subscribers are logged here instead of escaping the RPC.
        try
        {
            OnReceivedInventoryMessageClientside?.Invoke(messageName, arg);
        }
        catch (System.Exception ex)
        {
            Debug.LogError($"RpcBroadcastInventoryMessage error: {ex}");
        }
    }
}
