/*
 * Shows a banner when the connected player's QuestController accepts a new quest. OnQuestAccepted
 * skips continued quests, closes any banner already showing, stores the quest and opens. OnOpened
 * resets the fade and fills the name and description, sizing the name and its label to fit. Update
 * then steps through four states: waiting until UIManager's control stack is empty, fading in over
 * 0.44 s, holding 3 s, fading out, and finally closing. Text is refreshed when the language
 * changes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UI_QuestAcceptNotification : UIBase, IUIPlayerSettable
{
    public CanvasGroup canvasGroup;
    public Image nameLabelImage;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI subNameText;

    Timer fadeInTimer = new Timer(0.44f);
    Timer waitingTimer = new Timer(3f);

    /// <summary>
    /// The states are 0 (waiting for no open UI control), 1 (fade in), 2 (hold), and 3 (fade out
    /// and close).
    /// </summary>
    private int fadeState = 0;

    private QuestController questController;
    private IQuest quest;

    private void OnEnable()
    {
        LocalizationManager.Instance.OnLanguageChanged += OnLanguageChanged;
    }

    private void OnDisable()
    {
        LocalizationManager.Instance.OnLanguageChanged -= OnLanguageChanged;
    }

    private void Update()
    {
        if(fadeState == 0)
        {
            // The banner stays invisible while any entry is on the UI control stack.
            if (UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Count == 0)
            {
                fadeState = 1;
            }
        }
        else if (fadeState == 1)//Fade in
        {   
            if(fadeInTimer.Update(Time.deltaTime))
            {
                fadeState = 2;
                canvasGroup.alpha = 1f;
            }
            else
            {
                canvasGroup.alpha = fadeInTimer.Ratio;
            }
        }
        else if (fadeState == 2)//wait
        {
            if(waitingTimer.Update(Time.deltaTime))
            {
                fadeState = 3;
            }
            canvasGroup.alpha = 1f;
        }
        else if (fadeState == 3)
        {
            // The fade-in timer is advanced at triple speed here, and alpha is set to one minus
            // its ratio.
            if(fadeInTimer.Update(Time.deltaTime * 3))
            {
                canvasGroup.alpha = 0f;
                Close();
            }
            else
            {
                canvasGroup.alpha = 1f - fadeInTimer.Ratio;
            }
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // Timers, state and alpha are reset on every open so a reopened banner starts from the
        // beginning.
        this.fadeInTimer.SetTimer(0f);
        waitingTimer.SetTimer(0f);
        this.fadeState = 0;
        this.canvasGroup.alpha = 0f;

        // quest must be set before Open, which is why OnQuestAccepted calls SetQuest first.
        nameText.text = KeywordDatabase.Convert(quest.QuestName.ToString(), true, true);
        // The width is read after the text is assigned so preferredWidth reflects the new name.
        nameText.rectTransform.sizeDelta = new Vector2(nameText.preferredWidth, nameText.rectTransform.sizeDelta.y);
        subNameText.text = KeywordDatabase.Convert(quest.QuestDescription.ToString());
        // The label is 70 units wider than the name, so a name 200 units wide gets a 270-unit
        // label.
        nameLabelImage.rectTransform.sizeDelta = new Vector2(nameText.preferredWidth + 70f, nameLabelImage.rectTransform.sizeDelta.y);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // The quest reference is dropped on close and a new one is supplied with each accepted
        // quest.
        this.quest = null;
    }

    public void Connect(GameObject playerObject)
    {
        questController = playerObject.GetComponent<QuestController>();
        questController.OnQuestAccepted += OnQuestAccepted;
    }

    public void Disconnect()
    {
        questController.OnQuestAccepted -= OnQuestAccepted;
        questController = null;
    }

    public void SetQuest(IQuest quest)
    {
        this.quest = quest;
    }

    private void OnQuestAccepted(IQuest quest, bool continued)
    {
        if (continued)
        {
            return;
        }

        // Closing first makes Open run OnOpened again with the new quest and fresh timers.
        if (IsOpened)
        {
            Close();
        }

        this.SetQuest(quest);
        this.Open();
    }

    private void OnLanguageChanged(string cultureAndLanguage)
    {
        // Repeats the OnOpened text and sizing steps so the banner's layout matches the new
        // language.
        nameText.text = KeywordDatabase.Convert(quest.QuestName.ToString(), true, true);
        nameText.rectTransform.sizeDelta = new Vector2(nameText.preferredWidth, nameText.rectTransform.sizeDelta.y);
        subNameText.text = KeywordDatabase.Convert(quest.QuestDescription.ToString());
        nameLabelImage.rectTransform.sizeDelta = new Vector2(nameText.preferredWidth + 70f, nameLabelImage.rectTransform.sizeDelta.y);
    }
}
