using UnityEngine;

/// <summary>
/// A destiny quest an NPC offers: its texts, rewards, the objectives and fail criteria the quest
/// controller instantiates, and the quest that follows it in a chain. A quest is offered by the NPC
/// whose social id is npcSocialID once every required destiny switch is on; its clear is stored in
/// the profile as "DestinyQuest_&lt;id&gt;_Cleared".
/// </summary>
[CreateAssetMenu(fileName = "DestinyQuestEntity", menuName = "Quest/Destiny Quest")]
public class DestinyQuestEntity : ScriptableObject, IQuest
{
    public string id = "";

    [Header("Texts")]
    public LocalizedString questName = new LocalizedString();
    public LocalizedString questDescription = new LocalizedString();

    [Header("Giver")]
    public string npcSocialID = "";
    // The conversation the giver holds while this quest is bound to it.
    public RoleGraph npcRoleForQuest;
    // Starting quests are handed out without an accept marker over the giver.
    public bool isStartingQuest;
    public string[] requiredDestinySwitches = new string[0];

    [Header("Progress")]
    public QuestReward[] rewards = new QuestReward[0];
    public QuestCheckMethod[] objectives = new QuestCheckMethod[0];
    public QuestCheckMethod[] failCriterias = new QuestCheckMethod[0];
    public DestinyQuestEntity nextQuest;

    /// <summary>
    /// True when every required destiny switch is on.
    /// </summary>
    public bool IsAcceptable
    {
        get
        {
            foreach (string destinySwitch in requiredDestinySwitches)
            {
                if (!string.IsNullOrWhiteSpace(destinySwitch) && !SwitchManager.GetDestinySwitch(destinySwitch, false))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public string ID => id;
    public bool IsDestinyQuest => true;
    public IQuest NextQuest => nextQuest ? nextQuest : null;
    public LocalizedString QuestName => questName;
    public LocalizedString QuestDescription => questDescription;
    public int ObjectivesCount => objectives.Length;
    public int FailCriteriasCount => failCriterias.Length;

    public QuestReward[] GetQuestRewards()
    {
        return rewards;
    }

    public QuestCheckMethod GetObjectivePrefab(int i)
    {
        return objectives[i];
    }

    public QuestCheckMethod GetFailCriteriaPrefab(int i)
    {
        return failCriterias[i];
    }
}
