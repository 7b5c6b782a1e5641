/*
 * Lists several quests to choose from. SetQuests stores the quests and an accept callback and must
 * run before Open. OnOpened creates one UI_QuestChoiceElement per quest and passes each the shared
 * callback. OnClosed resets and destroys the elements, then drops the quests and callback.
 */
using System;
using UnityEngine;

public class UI_QuestChoicePanel : UIBase
{
    public UI_QuestChoiceElement prefab;
    public Transform contentsZone;

    private UI_QuestChoiceElement[] questElements;
    private IQuest[] quests;
    private event Action<IQuest> OnAcceptQuest;

    public void SetQuests(IQuest[] q, Action<IQuest> onAcceptQuest)
    {
        this.quests = q;
        OnAcceptQuest = onAcceptQuest;
    }

    public override void OnOpened()
    {
        base.OnOpened();
        
        // An empty quest array yields no elements.
        questElements = new UI_QuestChoiceElement[quests.Length];
        for (int i = 0; i < quests.Length; i++)
        {
            UI_QuestChoiceElement element = GameObject.Instantiate(prefab, contentsZone);
            element.SetQuest(quests[i], OnAcceptQuest);
            questElements[i] = element;
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
        Clear();
        quests = null;
        OnAcceptQuest = null;
    }

    private void Clear()
    {
        // Each element is reset before it is destroyed so it releases its quest and callback.
        foreach (var element in questElements)
        {
            element.ResetQuest();
            Destroy(element.gameObject);
        }
        questElements = null;
    }
}
