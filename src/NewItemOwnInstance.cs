using UnityEngine;

/// <summary>
/// An item placed in a GridInventory slot: its instance and entity, the slot it sits in, how many,
/// and the charm or stone tablet spawned for it. The inventory replaces the whole record when one
/// of these changes. A YIdx of 100 is the potion belt and -2 the sub bag.
/// </summary>
public class NewItemOwnInstance : IItemEntity, IItemInstance, ITooltip
{
    public int InstanceID { get; set; }
    public int EntityID { get; set; }
    public sbyte XIdx { get; set; }
    public sbyte YIdx { get; set; }
    public sbyte Quantity { get; set; }
    public Charm_Basic Charm { get; set; }
    public StoneTablet StoneTablet { get; set; }

    public NewItemOwnInstance()
    {
    }

    public NewItemOwnInstance(int instanceID, int entityID, sbyte xIdx, sbyte yIdx, sbyte quantity, Charm_Basic charm = null, StoneTablet stoneTablet = null)
    {
        InstanceID = instanceID;
        EntityID = entityID;
        XIdx = xIdx;
        YIdx = yIdx;
        Quantity = quantity;
        Charm = charm;
        StoneTablet = stoneTablet;
    }

    public ItemEntity Entity => ItemDatabase.FindItemById(EntityID);

    public ItemPosition Position => new ItemPosition(XIdx, YIdx);

    public int IEntityID => EntityID;
    public int IUID => InstanceID;

    // The item's name, as renamed for this instance when it was.
    public string Name
    {
        get
        {
            var entity = Entity;
            return DungeonManager.GetItemName(InstanceID, entity ? entity.Name : "");
        }
    }

    public string Context
    {
        get
        {
            var entity = Entity;
            return entity ? entity.Context : "";
        }
    }

    /// <summary>
    /// What a click on the item does, run on the server inside the inventory's permission scope: a
    /// stone tablet turns a quarter (when it may rotate), an identifiable item gets identified.
    /// </summary>
    public void DoClickAction()
    {
        if (StoneTablet)
        {
            StoneTablet.Rotate();
            return;
        }

        var entity = Entity;
        if (!entity || entity.type != EItemType.Identifiable || !entity.resourcePrefab)
        {
            return;
        }

        if (!entity.resourcePrefab.TryGetComponent(out IdentifiableItem identifiable))
        {
            return;
        }

        var inventory = FindOwningInventory();
        if (!inventory)
        {
            return;
        }

        identifiable.Connect(this, inventory.UnitAvatar, inventory);
        // Identify takes the write permission itself.
        inventory.RunOutsidePermission(identifiable.Identify);
        identifiable.Disconnect();
    }

    // The inventory whose grid holds this very record.
    private GridInventory FindOwningInventory()
    {
        foreach (var inventory in Object.FindObjectsByType<GridInventory>(FindObjectsSortMode.None))
        {
            if (inventory.FindItem(Position) == this)
            {
                return inventory;
            }
        }

        return null;
    }

    public override string ToString()
    {
        return $"Item(instance {InstanceID}, entity {EntityID}, x{Quantity} at {XIdx},{YIdx})";
    }
}
