using System;

/// <summary>
/// One reward a sephirite offers: the instance it will become and the item entity.
/// </summary>
[Serializable]
public struct SephiriteRewardMetadata : IItemEntity, IItemInstance
{
    public int instanceID;
    public int entityID;

    public SephiriteRewardMetadata(int instanceID, int entityID)
    {
        this.instanceID = instanceID;
        this.entityID = entityID;
    }

    public int IEntityID => entityID;
    public int IUID => instanceID;
}
