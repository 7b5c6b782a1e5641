/*
 * Runs a conversation between a speaking AI unit and a listening avatar. A coroutine walks the
 * nodes of a RoleGraph while the panel fades in and out. SetTalkingBehaviours must be called
 * before Open. OnOpened uses the speaker, listener and graph to turn the two units toward each
 * other and fill in the name, faction and portrait. It also hides the HUD, opens the letterbox and
 * points the camera at the speaker. Update fades the panel in, and once a close is requested it
 * fades the panel out and calls Close. OnClosed then restores the HUD and camera and clears the
 * references. Nodes can call OpenChoices, and SkipRequest forwards a skip to the current node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class UI_ConversationPanel : UIBase
{
    public UnitAvatar CurrentListening { get; private set; }

    private UnitAI_NewBasic currentSaying;
    private ConversationNode currentNode;
 
    private RoleGraph roleGraph;

    public UI_ConversationChoicePanel conversationChoicePanel;

    private Coroutine talkingCoroutine;

    public RectTransform avatarImageWrapper;
    public Image avatarImage;
    public TextMeshProUGUI avatarNameText;
    public TextMeshProUGUI factionText;

    /// <summary>
    /// Fade value in the range 0 to 1. It drives CanvasGroup.alpha and the portrait's vertical
    /// offset.
    /// </summary>
    float alpha = 0f;
    bool closeRequest = false;
    float zoom = 4f;

    private void Update()
    {
        if (closeRequest)
        {
            // Fades out at 2 per second, so a full fade out takes 0.5 s. Close runs only once
            // alpha reaches 0.
            alpha -= Time.deltaTime * 2f;
            if (alpha <= 0)
            {
                alpha = 0;
                Close();
            }
        }
        else
        {
            // Fades in at 1.2 per second, so a full fade in from 0 takes about 0.83 s.
            alpha += Time.deltaTime * 1.2f;
            if (alpha > 1f)
                alpha = 1f;

            // If either unit enters battle, the conversation is aborted. This sets closeRequest,
            // so the frames after this one fade the panel out.
            if (currentSaying && currentSaying.Avatar.IsInBattle || CurrentListening && CurrentListening.IsInBattle)
            {
                ForceQuitConversation();
            }
        }

        // The portrait rises as the panel fades in: y = clamp01(alpha*2)*20+8. At alpha 0, y is 8;
        // at 0.25 it is 18; from 0.5 upward it stays at 28.
        avatarImageWrapper.anchoredPosition = new Vector2(avatarImageWrapper.anchoredPosition.x, Mathf.Clamp01(alpha * 2f) * 20f + 8f);
        CanvasGroup.alpha = alpha;
    }

    public void SetTalkingBehaviours(RoleGraph roleForConversation, UnitAI_NewBasic saying, UnitAvatar listening, float zoom = 4f)
    {
        roleGraph = roleForConversation;
        currentSaying = saying;
        CurrentListening = listening;
        this.zoom = zoom;
    }

    public override void OnOpened()
    {
        base.OnOpened();
        closeRequest = false;

        alpha = 0f;
        CanvasGroup.alpha = 0f;

        currentSaying.Avatar.Aim(CurrentListening.transform.position);
        CurrentListening.Aim(currentSaying.transform.position);
        currentSaying.Avatar.CancelCurrentAction();
        CurrentListening.CancelCurrentAction();

        avatarNameText.text = currentSaying.Avatar.Name;

        Faction faction = FactionDatabase.FindFactionByName(currentSaying.Avatar.faction);
        factionText.text = faction.aName.ToString();

        avatarImage.sprite = currentSaying.Avatar.FaceChipSprite;
        if (!avatarImage.sprite)
            avatarImage.rectTransform.sizeDelta = new Vector2(0, 0);
        else {
            var imgSprite = avatarImage.sprite;
            // The portrait is drawn at twice the sprite's pixel size. Its pivot is the sprite's
            // pivot divided by the sprite's size, so the image is anchored at the same point as
            // the sprite.
            avatarImage.rectTransform.sizeDelta = new Vector2(imgSprite.rect.width * 2, imgSprite.rect.height * 2);
            avatarImage.rectTransform.pivot = imgSprite.pivot / imgSprite.rect.size;
            avatarImage.rectTransform.anchoredPosition = Vector2.zero;
        }
            
        UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.HUD).MakeVisible(false);
        UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.DynamicHUD).MakeVisible(false);
        UIManager.Instance.GetElement<UI_EventLetterBox>().Open();
        GameCamera.Instance.targetTracker.SetZoom(zoom, 0.5f);

        {
            GameCamera.Instance.targetTracker.SetTempTarget(currentSaying.transform, Vector2.up * 1.5f, 999999f, false);
            GameCamera.Instance.targetTracker.TurnOffGlobalOffset();
        }

        talkingCoroutine = StartCoroutine(StartConversationCoroutine());
    }

    public override void OnClosed()
    {
        base.OnClosed();

        UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.HUD).MakeVisible(true);
        UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.DynamicHUD).MakeVisible(true);
        UIManager.Instance.GetElement<UI_EventLetterBox>().Close();
        GameCamera.Instance.targetTracker.ResetZoom(0.3f);

        {
            GameCamera.Instance.targetTracker.ResetTempTarget();
            GameCamera.Instance.targetTracker.TurnOnGlobalOffset();
        }

        currentSaying.StopTalk();
        currentSaying = null;

        CurrentListening = null;

        roleGraph = null;
    }

    public void RequestClose()
    {
        closeRequest = true;
    }

    public void ForceQuitConversation()
    {
        closeRequest = true;

        // Stopping the coroutine skips its own RequestClose and StopTalking calls, so the
        // equivalent steps are done here.
        if (talkingCoroutine != null)
            StopCoroutine(talkingCoroutine);
        talkingCoroutine = null;

        if (currentSaying)
        {
            currentSaying.Avatar.DestroyCurrentSpeechBubble();
        }

        currentNode = null;

        if (roleGraph)
        {
            roleGraph.StopTalking();
        }
    }

    IEnumerator StartConversationCoroutine()
    {
        roleGraph.StartTalking(this, CurrentListening);

        currentNode = roleGraph.GetRootNode();

        while (currentNode) {
            // The camera target is reset and set again for every node, so the camera follows each
            // node's focus target.
            GameCamera.Instance.targetTracker.ResetTempTarget();
            GameCamera.Instance.targetTracker.SetTempTarget(currentNode.GetFocusTarget(), Vector2.up * 1.5f, 999999f, false);

            // Waits for the node's routine to finish before asking for the next node. A null next
            // node ends the loop.
            yield return currentNode.DoSomething();

            currentNode = currentNode.MoveNext();

            yield return null;
        }

        currentNode = null;
        // Requests a close instead of calling Close, so Update can fade the panel out first.
        RequestClose();

        roleGraph.StopTalking();
    }

    public void SkipRequest() {
        if (currentNode)
            currentNode.RequestSkip();
    }

    public void OpenChoices(List<ConversationChoice> choices, Action<int> onSelectChoice)
    {
        conversationChoicePanel.SetChoices(choices, onSelectChoice);
        conversationChoicePanel.Open();
        conversationChoicePanel.transform.position = CurrentListening.transform.position;
    }
}
