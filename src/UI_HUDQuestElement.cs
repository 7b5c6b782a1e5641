/*
 * Shows one HUD quest row, with the quest name converted through KeywordDatabase and one objective
 * element per objective. Connect stores the quest and fills the text. The language handler later
 * re-reads that stored quest to rebuild the name.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UI_HUDQuestElement : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public UI_QuestElementPing pingImage;
    /// <summary>
    /// A fixed pool, indexed by objective position, so Connect needs at least as many elements as
    /// there are objectives.
    /// </summary>
    public UI_QuestObjectiveElement[] objectiveElements = new UI_QuestObjectiveElement[0];
    private IQuest quest;

    private void OnEnable()
    {
        LocalizationManager.Instance.OnLanguageChanged += OnLanguageChanged;
    }

    private void OnDisable()
    {
        LocalizationManager.Instance.OnLanguageChanged -= OnLanguageChanged;
    }

    public void Ping()
    {
        pingImage.gameObject.SetActive(true);
    }

    public void Connect(IQuest quest, List<QuestCheckMethod> objectives)
    {
        this.quest = quest;

        nameText.text = KeywordDatabase.Convert(quest.QuestName.ToString(), true, true, true);

        // Hiding everything first stops leftovers from a previous quest: a quest with 3 objectives
        // followed by one with 1 leaves elements 1 and 2 hidden.
        foreach (var objective in objectiveElements)
        {
            objective.gameObject.SetActive(false);
        }

        for (int i = 0; i < objectives.Count; i++)
        {
            objectiveElements[i].gameObject.SetActive(true);
            objectiveElements[i].Connect(objectives[i]);
        }
    }

    public void Disconnect()
    {
        foreach (var objective in objectiveElements)
        {
            // Only active elements were connected by Connect, so only they are disconnected.
            if (objective.gameObject.activeSelf)
            {
                objective.Disconnect();
            }
        }
    }

    private void OnLanguageChanged(string cultureAndLanguage)
    {
        nameText.text = KeywordDatabase.Convert(quest.QuestName.ToString(), true, true, true);
    }
}
