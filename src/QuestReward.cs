using System;

/// <summary>
/// One reward of a quest.
/// </summary>
[Serializable]
public class QuestReward
{
    public QuestRewardType type = QuestRewardType.Item;
    /// <summary>
    /// The item given when type is Item.
    /// </summary>
    public ItemEntity itemValue;
}
