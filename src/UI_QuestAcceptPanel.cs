/*
 * A detail panel for one offered quest. SetQuest must run before Open: it replaces the reward
 * icons with one for each reward across the quest's NextQuest chain and stores an accept callback.
 * OnOpened fills in the name and description. AcceptQuest passes the quest to the connected
 * player's QuestController, invokes the callback and closes, and closing clears both the quest and
 * the callback.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System;

public class UI_QuestAcceptPanel : UIBase, IUIPlayerSettable
{
    private IQuest quest;
    public TextMeshProUGUI questNameText;
    public TextMeshProUGUI questDescriptionText;
    public GameObject questRewardIconPrefab;
    public RectTransform rewardIconContentZone;
    private QuestController questController;
    private event Action<IQuest> OnAcceptQuest;

    public override void OnOpened()
    {
        base.OnOpened();
        questNameText.text = quest.QuestName.ToString();
        questDescriptionText.text = quest.QuestDescription.ToString();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        quest = null;
        OnAcceptQuest = null;
    }

    public void Connect(GameObject playerObject)
    {
        questController = playerObject.GetComponent<QuestController>();
    }

    public void Disconnect()
    {
        questController = null;
    }

    public void SetQuest(IQuest q, Action<IQuest> onAcceptQuest)
    {
        this.ClearIcons();
        quest = q;
        OnAcceptQuest = onAcceptQuest;
        // A chain A→B with 2 and 1 rewards produces 3 icons.
        for (IQuest _quest = quest; _quest != null; _quest = _quest.NextQuest)
        {
            foreach (var reward in _quest.GetQuestRewards())
            {
                UI_QuestRewardIcon icon = Instantiate(questRewardIconPrefab, rewardIconContentZone).GetComponent<UI_QuestRewardIcon>();
                icon.Initialize(reward);
                this.icons.Add(icon);
            }
        }
    }

    public void AcceptQuest() 
    { 
        // Needs Connect to have set questController first.
        this.questController.AcceptQuest(quest); 
        // The callback runs after the controller has taken the quest and before Close clears the
        // callback.
        OnAcceptQuest?.Invoke(quest);
        Close(); 
    }

    private void ClearIcons()
    {
        foreach (var icon in icons)
        {
            Destroy(icon.gameObject);
        }
        this.icons.Clear();
    }

    /// <summary>
    /// The icons are tracked only so the next SetQuest can destroy them; closing leaves them in
    /// place.
    /// </summary>
    private List<UI_QuestRewardIcon> icons = new List<UI_QuestRewardIcon>();
}
