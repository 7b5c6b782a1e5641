using System;

/// <summary>
/// An item together with the inventory slot it goes to, as loaded from a save.
/// </summary>
[Serializable]
public struct ItemMetadataWithPosition
{
    public ItemPosition pos;
    public ItemMetadata metadata;

    public ItemMetadataWithPosition(int instanceID, int entityID, int quantity, int x, int y)
    {
        pos = new ItemPosition(x, y);
        metadata = new ItemMetadata(instanceID, entityID, quantity);
    }
}
