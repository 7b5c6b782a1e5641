using TMPro;
using UnityEngine;

/// <summary>
/// Speech bubble made on its own (not from the pool) by its speaker: after an initial delay it
/// shows a name and a line for the show time, following the speaker, then destroys itself.
/// </summary>
public class UI_SpeechBubble_NonPool : MonoBehaviour
{
    public TextMeshProUGUI nameText;
    public GameObject nameRoot;
    public TextMeshProUGUI speechText;
    public RectTransform bubbleRect;
    public CanvasGroup canvasGroup;
    public Vector2 textPadding = new Vector2(8f, 6f);

    /// <summary>
    /// The bubble frame is never drawn lower than this (pixels).
    /// </summary>
    protected virtual float LimitBubbleHeight => 16f;

    private Transform speaker;
    private TopdownActorRenderingMetadata topdownActor;
    private float delay;
    private float showTime;
    private float elapsed;
    private float height;

    public string SpeechText { get; private set; } = "";

    public void Initialize(float initialDelay, string _nameText, string _speechText, float _showTime, bool _showFront, bool _typing = false)
    {
        delay = Mathf.Max(0f, initialDelay);
        showTime = _showTime;
        elapsed = 0f;
        SpeechText = _speechText ?? "";

        if (nameText)
        {
            nameText.text = _nameText ?? "";
        }
        if (nameRoot)
        {
            nameRoot.SetActive(!string.IsNullOrEmpty(_nameText));
        }
        if (speechText)
        {
            speechText.text = SpeechText;
            // A typing bubble reveals its text through the typewriter on the text, if it has one.
            if (_typing && speechText.TryGetComponent(out Febucci.UI.Core.TypewriterCore typewriter))
            {
                typewriter.ShowText(SpeechText);
            }
        }
        if (bubbleRect && speechText)
        {
            float bubbleHeight = Mathf.Max(LimitBubbleHeight, speechText.preferredHeight + textPadding.y * 2f);
            bubbleRect.sizeDelta = new Vector2(bubbleRect.sizeDelta.x, bubbleHeight);
        }
        if (_showFront)
        {
            transform.SetAsLastSibling();
        }
        if (canvasGroup)
        {
            canvasGroup.alpha = delay > 0f ? 0f : 1f;
        }
    }

    public void SetTopdownActor(TopdownActorRenderingMetadata actor)
    {
        topdownActor = actor;
    }

    public void SetSpeaker(Transform speaker)
    {
        this.speaker = speaker;
        FollowSpeaker();
    }

    protected virtual void LateUpdate()
    {
        if (delay > 0f)
        {
            delay -= Time.deltaTime;
            if (canvasGroup)
            {
                canvasGroup.alpha = delay > 0f ? 0f : 1f;
            }
        }
        else
        {
            elapsed += Time.deltaTime;
            if (elapsed >= showTime)
            {
                Destroy(gameObject);
                return;
            }
        }

        FollowSpeaker();
    }

    private void FollowSpeaker()
    {
        if (topdownActor)
        {
            height = topdownActor.YPos + topdownActor.size.y;
        }
        if (speaker)
        {
            transform.position = speaker.position + Vector3.up * height;
        }
    }
}
