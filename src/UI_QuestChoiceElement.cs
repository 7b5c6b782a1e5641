/*
 * One entry in the quest choice list. SetQuest shows the quest's name and description, adds a
 * reward icon for each reward of it and of every quest chained through NextQuest, and keeps the
 * accept callback. DetailsButton hands the quest and callback to UI_QuestAcceptPanel and opens it.
 * ResetQuest drops both.
 */
using UnityEngine;
using System;
using TMPro;

public class UI_QuestChoiceElement : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI descriptionText;
    public RectTransform rewardIconContentsZone;
    public GameObject questRewardIconPrefab;

    private IQuest quest;
    private event Action<IQuest> OnAcceptQuest;

    public void SetQuest(IQuest q, Action<IQuest> onAcceptQuest)
    {
        quest = q;
        OnAcceptQuest = onAcceptQuest;
        nameText.text = quest.QuestName.ToString();
        descriptionText.text = quest.QuestDescription.ToString();

        for (IQuest _quest = quest; _quest != null; _quest = _quest.NextQuest)
        {
            foreach (var reward in _quest.GetQuestRewards())
            {
                UnityEngine.Object.Instantiate(questRewardIconPrefab, rewardIconContentsZone).GetComponent<UI_QuestRewardIcon>().Initialize(reward);
            }
        }
    }

    public void ResetQuest()
    {
        this.quest = null;
        this.OnAcceptQuest = null;
    }

    public void DetailsButton()
    {
        // Forwarding the callback lets an acceptance made in the detail panel reach whoever
        // supplied it to the choice panel.
        UIManager.Instance.GetElement<UI_QuestAcceptPanel>().SetQuest(quest, OnAcceptQuest);
        UIManager.Instance.GetElement<UI_QuestAcceptPanel>().Open();
    }

}
