using System.Collections;
using UnityEngine;

/// <summary>
/// A prop that says a short list of lines in speech bubbles when interacted with. The prop that is
/// talking is CurrentConversationProp, so the skip input can move its bubble on.
/// </summary>
[RequireComponent(typeof(Interactable))]
public class SImpleConversationProp : MonoBehaviour
{
    public static SImpleConversationProp CurrentConversationProp { get; private set; }

    [Header("Lines")]
    public LocalizedString speakerName = new LocalizedString("");
    public bool showName = true;
    public LocalizedString[] lines = new LocalizedString[0];
    public ESpeechBubbleType speechBubbleType = ESpeechBubbleType.Normal;
    /// <summary>
    /// Bubble height above this prop's position.
    /// </summary>
    public float height = 1.5f;
    /// <summary>
    /// Seconds each bubble stays; 0 waits for the skip input.
    /// </summary>
    public float sayTime = 0f;

    Interactable interactable;
    UI_SpeechBubble currentBubble;
    Coroutine talking;

    private void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += HandleInteraction;
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;
        StopTalking();
    }

    private void OnDisable()
    {
        StopTalking();
    }

    void HandleInteraction(GameObject actor)
    {
        // Only the observed player's interaction starts the lines, and only one prop talks at a time.
        if (GameCamera.Instance && GameCamera.Instance.Observer && GameCamera.Instance.Observer.gameObject != actor)
        {
            return;
        }

        if (CurrentConversationProp || lines.Length == 0)
        {
            return;
        }

        talking = StartCoroutine(TalkCoroutine());
    }

    IEnumerator TalkCoroutine()
    {
        CurrentConversationProp = this;
        interactable.hideGuide = true;

        foreach (var line in lines)
        {
            string text = KeywordDatabase.Convert(line.ToString(), false, false, true);
            currentBubble = UnitAvatar.CreateSpeechBubble(speechBubbleType, transform, height, speakerName.ToString(), text, showName, sayTime);
            currentBubble.EnableDespawnGuideOnEOS();

            while (currentBubble && currentBubble.IsSpawned)
            {
                yield return null;
            }

            currentBubble = null;
        }

        talking = null;
        EndTalking();
    }

    /// <summary>
    /// Finishes the typing of the current bubble, or takes it away once its text is complete.
    /// </summary>
    public void SkipCurrentSpeechBubble()
    {
        if (!currentBubble)
        {
            return;
        }

        if (!currentBubble.IsEOS)
        {
            currentBubble.Skip();
        }
        else
        {
            currentBubble.Despawn();
        }
    }

    void StopTalking()
    {
        if (talking != null)
        {
            StopCoroutine(talking);
            talking = null;
        }

        if (currentBubble)
        {
            currentBubble.Despawn();
            currentBubble = null;
        }

        EndTalking();
    }

    void EndTalking()
    {
        if (CurrentConversationProp == this)
        {
            CurrentConversationProp = null;
        }

        if (interactable)
        {
            interactable.hideGuide = false;
        }
    }
}
