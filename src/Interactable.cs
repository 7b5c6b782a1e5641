using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Something a player can interact with: a player's InteractableChecker highlights the nearest
/// interactable one and calls Interactive on the interaction input. Other components hook in
/// through the events (CheckInteractable, OnInteraction, InteractionString), subclasses through the
/// virtual methods.
/// </summary>
public class Interactable : MonoBehaviour
{
    [Header("Interaction")]
    public LocalizedString interactionDescription = new LocalizedString("Interaction_Interact");
    /// <summary>
    /// Hides the guide while highlighted (a prop that is already talking, for example).
    /// </summary>
    public bool hideGuide;

    [Header("Guide")]
    /// <summary>
    /// Shown above the interactable while it is highlighted and hideGuide is off.
    /// </summary>
    public GameObject guideObject;
    public TMP_Text guideText;
    /// <summary>
    /// Height of the interactable when it has no TopdownActorRenderingMetadata.
    /// </summary>
    public float defaultHeight = 1f;

    /// <summary>
    /// Every handler must return true for the interactable to be usable.
    /// </summary>
    public event Func<bool> CheckInteractable;
    public event Action<GameObject> OnInteraction;
    public event Action OnInteractionHighlighted;
    public event Action OnInteractionDisabled;
    /// <summary>
    /// Replaces the guide text; the last handler's text is shown.
    /// </summary>
    public event Func<string> InteractionString;
    /// <summary>
    /// Calls set on the prefab, given the actor (an altar's choices, a quest board).
    /// </summary>
    public UnityEngine.Events.UnityEvent<GameObject> onInteraction = new UnityEngine.Events.UnityEvent<GameObject>();

    TopdownActorRenderingMetadata topdownActor;

    public TopdownActorRenderingMetadata TopdownActor
    {
        get
        {
            if (!topdownActor)
            {
                topdownActor = GetComponent<TopdownActorRenderingMetadata>();
            }
            return topdownActor;
        }
    }

    public bool IsHighlighted { get; private set; }

    /// <summary>
    /// Top of the interactable above its position (where tooltips and guides sit).
    /// </summary>
    public float Height => TopdownActor ? TopdownActor.YPos + TopdownActor.size.y : defaultHeight;

    public virtual LocalizedString InteractionDescription => interactionDescription;

    protected virtual void Awake()
    {
        if (guideObject)
        {
            guideObject.SetActive(false);
        }
    }

    /// <summary>
    /// Brings the guide in line with the highlight; the checker of the local player calls it every
    /// frame while this is highlighted, so a changing InteractionString shows at once.
    /// </summary>
    public void RefreshGuide()
    {
        if (guideText && IsHighlighted && !hideGuide)
        {
            guideText.text = GetInteractionString();
        }
        if (guideObject && guideObject.activeSelf != (IsHighlighted && !hideGuide))
        {
            guideObject.SetActive(IsHighlighted && !hideGuide);
        }
    }

    /// <summary>
    /// The guide text: InteractionString's text when something supplies one, else the description.
    /// </summary>
    public string GetInteractionString()
    {
        if (InteractionString != null)
        {
            return InteractionString();
        }
        var description = InteractionDescription;
        return description != null ? description.ToString() : "";
    }

    /// <summary>
    /// Usable while active and enabled and every CheckInteractable handler agrees.
    /// </summary>
    public virtual bool IsInteractable(GameObject actor)
    {
        if (!isActiveAndEnabled)
        {
            return false;
        }
        if (CheckInteractable != null)
        {
            foreach (Func<bool> check in CheckInteractable.GetInvocationList())
            {
                if (!check())
                {
                    return false;
                }
            }
        }
        return true;
    }

    public virtual void Interactive(GameObject actor)
    {
        OnInteraction?.Invoke(actor);
        onInteraction.Invoke(actor);
    }

    public virtual void InteractionHighlighted()
    {
        IsHighlighted = true;
        RefreshGuide();
        OnInteractionHighlighted?.Invoke();
    }

    public virtual void InteractionDisabled()
    {
        IsHighlighted = false;
        RefreshGuide();
        OnInteractionDisabled?.Invoke();
    }
}
