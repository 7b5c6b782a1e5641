/// <summary>
/// Kind of a quest reward.
/// </summary>
public enum QuestRewardType
{
    /// <summary>
    /// One item (itemValue) put into the quest chest.
    /// </summary>
    Item = 0,
}
