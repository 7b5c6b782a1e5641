using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Destiny quests (Resources/DestinyQuest) by giver, and the main quest nodes (Resources/MainQuest)
/// in stream and order. A main quest node is cleared when its clearCriteria holds for the profile
/// save (MainQuestCriteriaEvaluator: e.g. "DestinySwitch_Chapter1Clear &amp;&amp;
/// [INT/Chapter1ClearCount&gt;=1]").
/// </summary>
public static class QuestDatabase
{
    private static Dictionary<string, DestinyQuestEntity> destinyQuests;
    private static Dictionary<string, List<DestinyQuestEntity>> destinyQuestsByNPC;
    private static HashSet<DestinyQuestEntity> startingDestinyQuests;
    private static List<MainQuestNodeEntity> mainQuestNodes;

    public static void Initialize()
    {
        destinyQuests = new Dictionary<string, DestinyQuestEntity>();
        destinyQuestsByNPC = new Dictionary<string, List<DestinyQuestEntity>>();
        startingDestinyQuests = new HashSet<DestinyQuestEntity>();

        foreach (DestinyQuestEntity quest in Resources.LoadAll<DestinyQuestEntity>("DestinyQuest"))
        {
            if (destinyQuests.ContainsKey(quest.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음", quest, quest.id));
                continue;
            }
            destinyQuests.Add(quest.id, quest);

            if (!string.IsNullOrEmpty(quest.npcSocialID))
            {
                if (!destinyQuestsByNPC.TryGetValue(quest.npcSocialID, out var list))
                {
                    list = new List<DestinyQuestEntity>();
                    destinyQuestsByNPC.Add(quest.npcSocialID, list);
                }
                list.Add(quest);
            }

            if (quest.isStartingQuest)
            {
                startingDestinyQuests.Add(quest);
            }
        }

        mainQuestNodes = Resources.LoadAll<MainQuestNodeEntity>("MainQuest")
            .OrderBy(node => node.streamNumber)
            .ThenBy(node => node.questOrder)
            .ToList();
    }

    public static void Destroy()
    {
        destinyQuests = null;
        destinyQuestsByNPC = null;
        startingDestinyQuests = null;
        mainQuestNodes = null;
    }

    /// <summary>
    /// The quests this NPC offers, or null when it offers none.
    /// </summary>
    public static List<DestinyQuestEntity> FindDestinyQuestByNPC(string socialID)
    {
        if (destinyQuestsByNPC != null && socialID != null && destinyQuestsByNPC.TryGetValue(socialID, out var list))
        {
            return list;
        }
        return null;
    }

    public static bool ContainsStartingDestinyQuest(DestinyQuestEntity quest)
    {
        return startingDestinyQuests != null && quest != null && startingDestinyQuests.Contains(quest);
    }

    /// <summary>
    /// Every main quest node, by stream and then quest order.
    /// </summary>
    public static List<MainQuestNodeEntity> GetAllMainQuestNodes()
    {
        return new List<MainQuestNodeEntity>(mainQuestNodes);
    }

    /// <summary>
    /// The first node of each stream that the save has not cleared, main stream first; empty when
    /// every node is cleared.
    /// </summary>
    public static List<MainQuestNodeEntity> GetCurrentMainQuestNode(SaveData save)
    {
        var result = new List<MainQuestNodeEntity>();
        var doneStreams = new HashSet<int>();
        foreach (MainQuestNodeEntity node in mainQuestNodes)
        {
            if (doneStreams.Contains(node.streamNumber))
            {
                continue;
            }
            if (!IsMainQuestCleared(save, node))
            {
                result.Add(node);
                doneStreams.Add(node.streamNumber);
            }
        }
        return result;
    }

    public static bool IsMainQuestCleared(SaveData save, MainQuestNodeEntity node)
    {
        if (save == null || node == null || string.IsNullOrWhiteSpace(node.clearCriteria))
        {
            return false;
        }
        return MainQuestCriteriaEvaluator.Evaluate(node.clearCriteria, save);
    }

    public static bool TryGetCurrentMainQuestChapter(SaveData save, out int chapterNum, out int chapterDetail)
    {
        return TryGetCurrentMainQuestChapter(GetCurrentMainQuestNode(save), out chapterNum, out chapterDetail);
    }

    /// <summary>
    /// Chapter and sub-chapter of the current main-stream node (stream 0); false when there is
    /// none.
    /// </summary>
    public static bool TryGetCurrentMainQuestChapter(List<MainQuestNodeEntity> currentNodes, out int chapterNum, out int chapterDetail)
    {
        chapterNum = 0;
        chapterDetail = 0;
        if (currentNodes == null)
        {
            return false;
        }
        foreach (MainQuestNodeEntity node in currentNodes)
        {
            if (node && node.streamNumber == 0)
            {
                chapterNum = node.questChapterNum;
                chapterDetail = node.subChapterNum;
                return true;
            }
        }
        return false;
    }
}
