using System;
using Newtonsoft.Json;

/// <summary>
/// An item as a plain value: which instance, of which entity, how many. Used by the sub bag, the
/// temporary storage, rewards and the network. An entityID of -1 marks "no item".
/// </summary>
[Serializable]
public struct ItemMetadata : IItemEntity, IItemInstance, ITooltip
{
    public int instanceID;
    public int entityID;
    public sbyte quantity;

    public ItemMetadata(int instanceID, int entityID, int quantity)
    {
        this.instanceID = instanceID;
        this.entityID = entityID;
        this.quantity = (sbyte)quantity;
    }

    public ItemMetadata(int instanceID, ItemEntity entity, int quantity)
        : this(instanceID, entity ? entity.id : -1, quantity)
    {
    }

    [JsonIgnore]
    public int IEntityID => entityID;

    [JsonIgnore]
    public int IUID => instanceID;

    // The item's name, as renamed for this instance when it was.
    [JsonIgnore]
    public string Name
    {
        get
        {
            var entity = ItemDatabase.FindItemById(entityID);
            return DungeonManager.GetItemName(instanceID, entity ? entity.Name : "");
        }
    }

    [JsonIgnore]
    public string Context
    {
        get
        {
            var entity = ItemDatabase.FindItemById(entityID);
            return entity ? entity.Context : "";
        }
    }

    public override string ToString()
    {
        return $"Item(instance {instanceID}, entity {entityID}, x{quantity})";
    }
}
