using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The quests a player is doing. Accepting a quest makes its objectives and fail criteria from
/// their prefabs; the quest is cleared once every objective is met and failed as soon as one fail
/// criterion is. A cleared quest with a follow-up hands over to it at once.
/// </summary>
public class QuestController : MonoBehaviour
{
    /// <summary>
    /// Holds a cleared quest's item rewards; left by the player when the quest is cleared.
    /// </summary>
    public QuestChest questChestPrefab;
    public Vector3 questChestOffset = new Vector3(0f, 1f, 0f);

    /// <summary>
    /// The quest, and true when it is one that goes on (the next quest of a chain).
    /// </summary>
    public event Action<IQuest, bool> OnQuestAccepted;
    public event Action<IQuest> OnQuestCleared;
    public event Action<IQuest> OnQuestFailed;

    public PlayerAvatar Avatar { get; private set; }

    class QuestInstance
    {
        public IQuest quest;
        public List<QuestCheckMethod> objectives = new List<QuestCheckMethod>();
        public List<QuestCheckMethod> failCriterias = new List<QuestCheckMethod>();
    }

    readonly List<QuestInstance> doing = new List<QuestInstance>();

    private void Awake()
    {
        Avatar = GetComponent<PlayerAvatar>();
    }

    private void OnDestroy()
    {
        foreach (var instance in doing.ToArray())
        {
            Remove(instance);
        }
        doing.Clear();
    }

    public bool IsDoingQuest(string id)
    {
        return Find(id) != null;
    }

    /// <summary>
    /// The live objectives of a quest being done (empty when it isn't).
    /// </summary>
    public List<QuestCheckMethod> GetObjectiveInstances(IQuest quest)
    {
        foreach (var instance in doing)
        {
            if (instance.quest == quest)
            {
                return new List<QuestCheckMethod>(instance.objectives);
            }
        }
        return new List<QuestCheckMethod>();
    }

    public void AcceptQuest(IQuest quest)
    {
        AcceptQuest(quest, false);
    }

    void AcceptQuest(IQuest quest, bool continued)
    {
        // A destiny quest is done once: a cleared one is not taken on again.
        if (quest == null || IsDoingQuest(quest.ID) ||
            (quest.IsDestinyQuest && SaveManager.Current != null && SaveManager.Current.GetBool($"DestinyQuest_{quest.ID}_Cleared", false)))
        {
            return;
        }

        var instance = new QuestInstance { quest = quest };
        doing.Add(instance);

        for (int i = 0; i < quest.ObjectivesCount; i++)
        {
            var objective = Create(quest.GetObjectivePrefab(i), quest);
            if (objective)
            {
                instance.objectives.Add(objective);
                objective.OnArchive += HandleObjectiveArchived;
            }
        }

        for (int i = 0; i < quest.FailCriteriasCount; i++)
        {
            var criteria = Create(quest.GetFailCriteriaPrefab(i), quest);
            if (criteria)
            {
                instance.failCriterias.Add(criteria);
                criteria.OnArchive += HandleFailCriteriaArchived;
            }
        }

        OnQuestAccepted?.Invoke(quest, continued);

        // A quest whose objectives were met while connecting (or that has none) ends at once.
        CheckCleared(instance);
    }

    QuestCheckMethod Create(QuestCheckMethod prefab, IQuest quest)
    {
        if (!prefab)
        {
            return null;
        }
        var method = Instantiate(prefab, transform);
        method.Connect(this, quest);
        return method;
    }

    QuestInstance Find(string id)
    {
        foreach (var instance in doing)
        {
            if (instance.quest.ID == id)
            {
                return instance;
            }
        }
        return null;
    }

    QuestInstance FindByMethod(QuestCheckMethod method)
    {
        foreach (var instance in doing)
        {
            if (instance.objectives.Contains(method) || instance.failCriterias.Contains(method))
            {
                return instance;
            }
        }
        return null;
    }

    void HandleObjectiveArchived(QuestCheckMethod objective)
    {
        var instance = FindByMethod(objective);
        if (instance != null)
        {
            CheckCleared(instance);
        }
    }

    void HandleFailCriteriaArchived(QuestCheckMethod criteria)
    {
        var instance = FindByMethod(criteria);
        if (instance == null)
        {
            return;
        }
        Remove(instance);
        OnQuestFailed?.Invoke(instance.quest);
    }

    void CheckCleared(QuestInstance instance)
    {
        if (!doing.Contains(instance))
        {
            return;
        }
        foreach (var objective in instance.objectives)
        {
            if (!objective.IsArchived)
            {
                return;
            }
        }

        var quest = instance.quest;
        Remove(instance);

        if (quest.IsDestinyQuest && SaveManager.Current != null)
        {
            SaveManager.Current.SetBool($"DestinyQuest_{quest.ID}_Cleared", true);
        }
        GiveRewards(quest);

        OnQuestCleared?.Invoke(quest);

        if (quest.NextQuest != null)
        {
            AcceptQuest(quest.NextQuest, true);
        }
    }

    /// <summary>
    /// The methods are disconnected (which takes their markers away) and destroyed.
    /// </summary>
    void Remove(QuestInstance instance)
    {
        doing.Remove(instance);
        foreach (var objective in instance.objectives)
        {
            if (objective)
            {
                objective.OnArchive -= HandleObjectiveArchived;
                objective.Disconnect();
                Destroy(objective.gameObject);
            }
        }
        foreach (var criteria in instance.failCriterias)
        {
            if (criteria)
            {
                criteria.OnArchive -= HandleFailCriteriaArchived;
                criteria.Disconnect();
                Destroy(criteria.gameObject);
            }
        }
    }

    /// <summary>
    /// Item rewards go into a quest chest left beside the player (on the server, which owns
    /// inventories).
    /// </summary>
    void GiveRewards(IQuest quest)
    {
        var rewards = quest.GetQuestRewards();
        if (rewards == null || rewards.Length == 0 || !questChestPrefab || !Mirror.NetworkServer.active)
        {
            return;
        }

        bool hasItem = false;
        foreach (var reward in rewards)
        {
            if (reward != null && reward.type == QuestRewardType.Item && reward.itemValue)
            {
                hasItem = true;
            }
        }
        if (!hasItem)
        {
            return;
        }

        var chest = Instantiate(questChestPrefab, transform.position + questChestOffset, Quaternion.identity);
        Mirror.NetworkServer.Spawn(chest.gameObject);
        chest.SetRewards(this, rewards);
    }
}
