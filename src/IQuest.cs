/// <summary>
/// Quest definition: id, destiny flag, link to the next quest, localized name and description,
/// rewards, and indexed objective and fail-criteria check prefabs.
/// </summary>
public interface IQuest
{
    string ID { get; }
    bool IsDestinyQuest { get; }
    IQuest NextQuest { get; }
    LocalizedString QuestName { get; }
    LocalizedString QuestDescription { get; }
    QuestReward[] GetQuestRewards();
    int ObjectivesCount { get; }
    QuestCheckMethod GetObjectivePrefab(int i);
    int FailCriteriasCount { get; }
    QuestCheckMethod GetFailCriteriaPrefab(int i);
}
