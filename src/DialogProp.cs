/*
 * Turns an object that has an Interactable into a lore prop: interacting either opens an image
 * panel or shows a speech bubble, and the bubble stays while the prop is highlighted and is
 * despawned after a short countdown once it is not. Awake subscribes to the Interactable's events
 * and registers the instance in a static dictionary keyed by the lore's group name, and OnDestroy
 * reverses both. Update drives the despawn countdown and hides the interaction guide whenever a
 * bubble exists. Subclasses can substitute the lore through ActiveLore and extend Awake,
 * OnDestroy, Update and HandleInteraction.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DialogProp : MonoBehaviour
{
    [Header("Lore Entity")]
    public LoreEntity loreEntity;

    [Header("Dialog Prop")]
    public StudioEventEmitter speechSound;

    [Message("이 프롭의 대사 출력 위치를 지정합니다. 비어있으면 프롭 위치에 출력됩니다.")]
    public Transform dialogSpeakerOverride;
    public float dialogOffset = 2f;
    /// <summary>
    /// Shared by every DialogProp; a group's list stays in the dictionary even after OnDestroy has
    /// removed all of its members.
    /// </summary>
    public static Dictionary<string, List<DialogProp>> dialogPropGroup = new();
    /// <summary>
    /// Set when the highlight is lost or when the player interacts again after the text has
    /// finished; either this flag or a false isHighlighted makes Update run the countdown.
    /// </summary>
    private bool autoDespawn = false;
    private Timer autoDespawnTimer = new(0.5f);
    private UI_SpeechBubble currentSaying;
    protected Interactable interactable;
    private bool isHighlighted;
    public LocalizedString cannotOpenInBattleStateString = new("UI_CannotOpenInBattleState");

    protected bool IsSpeechBubbleActive => currentSaying != null;

    /// <summary>
    /// Every lore lookup in this class goes through this property rather than the field, so an
    /// override changes interaction, grouping and bubble text together.
    /// </summary>
    protected virtual LoreEntity ActiveLore => loreEntity;

    protected virtual void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += HandleInteraction;
        interactable.OnInteractionHighlighted += HandleInteractionHighlighted;
        interactable.OnInteractionDisabled += HandleInteractionDisabled;

        // With no lore the prop is not interactable and joins no group; the event handlers stay
        // subscribed, and OnDestroy's matching early return skips group removal.
        if (ActiveLore == null)
        {
            interactable.enabled = false;
            return;
        }

        string dialogPropGroupName = ActiveLore != null ? ActiveLore.dialogPropGroupName : "";
        // Props whose lore has an empty group name are all collected under "NoneGroup".
        if (dialogPropGroupName.Length > 0)
        {
            if (!dialogPropGroup.ContainsKey(dialogPropGroupName))
            {
                dialogPropGroup.Add(dialogPropGroupName, new List<DialogProp>());
            }
            dialogPropGroup[dialogPropGroupName].Add(this);
        }
        else
        {
            if (!dialogPropGroup.ContainsKey("NoneGroup"))
            {
                dialogPropGroup.Add("NoneGroup", new List<DialogProp>());
            }
            dialogPropGroup["NoneGroup"].Add(this);
        }
    }

    protected virtual void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;
        interactable.OnInteractionHighlighted -= HandleInteractionHighlighted;
        interactable.OnInteractionDisabled -= HandleInteractionDisabled;

        // Mirrors Awake, so a prop that never joined a group is not looked up in one.
        if (ActiveLore == null) return;
        string dialogPropGroupName = ActiveLore != null ? ActiveLore.dialogPropGroupName : "";
        if (dialogPropGroupName.Length > 0)
        {
            if (!dialogPropGroup.ContainsKey(dialogPropGroupName))
            {
                dialogPropGroup.Add(dialogPropGroupName, new List<DialogProp>());
            }
            dialogPropGroup[dialogPropGroupName].Remove(this);
        }
        else
        {
            if (!dialogPropGroup.ContainsKey("NoneGroup"))
            {
                dialogPropGroup.Add("NoneGroup", new List<DialogProp>());
            }
            dialogPropGroup["NoneGroup"].Remove(this);
        }

        // A bubble still shown when the prop is destroyed is returned through Despawn and the
        // reference cleared.
        if (currentSaying)
        {
            currentSaying.Despawn();
            currentSaying = null;
        }
    }

    public bool CanBeViewed()
    {
        return ActiveLore != null && ActiveLore.CanBeViewed();
    }

    protected virtual void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position + Vector3.up * dialogOffset, 0.25f);
    }

    protected virtual void HandleInteraction(GameObject actor)
    {
        // The battle check and LoreController activation need a UnitAvatar; other actors skip them
        // but still reach the display step.
        if (actor.TryGetComponent(out UnitAvatar avatar))
        {
            // A positive isInBattle blocks the whole interaction: only the system message is
            // shown.
            if (avatar.isInBattle > 0)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleStateString.ToString());
                return;
            }

            if (avatar.TryGetComponent(out LoreController controller))
            {
                controller.ActivateLore(ActiveLore);
            }
        }

        // Image lore opens the lore panel; every other display type goes through the speech-bubble
        // path.
        if (ActiveLore.displayType == ELoreDisplayType.ImagePrefab)
        {
            var panel = UIManager.Instance.GetElement<UI_LorePanel>();
            panel.Open(ActiveLore.imagePrefab);
        }
        else
        {
            CreateSpeechBubble(actor);
        }
    }

    private void HandleInteractionHighlighted()
    {
        // Regaining the highlight cancels a pending despawn by clearing the flag and rewinding the
        // timer.
        if (currentSaying)
        {
            currentSaying.EnableDespawnGuideOnEOS();
            autoDespawn = false;
            autoDespawnTimer.Ratio = 0;
        }
        isHighlighted = true;
    }

    private void HandleInteractionDisabled()
    {
        // Arms the countdown only if a bubble exists; clearing isHighlighted alone would also make
        // Update count down.
        if (currentSaying)
        {
            currentSaying.DisableDespawnGuideOnEOS();
            autoDespawn = true;
        }
        isHighlighted = false;
    }

    protected virtual void Update()
    {
        if (currentSaying != null)
        {
            // The interaction guide is hidden for as long as a bubble is on screen.
            interactable.hideGuide = true;

            if (autoDespawn || !isHighlighted)
            {
                currentSaying.DisableDespawnGuideOnEOS();
                // The bubble is despawned once autoDespawnTimer.Update reports completion; the
                // timer is rewound whenever the highlight returns or a new bubble is created.
                if (autoDespawnTimer.Update(Time.deltaTime))
                {
                    currentSaying.Despawn();
                    currentSaying = null;
                }
            }
            else
            {
                currentSaying.EnableDespawnGuideOnEOS();
            }
        }
        else
        {
            interactable.hideGuide = false;
        }
    }

    public void CreateSpeechBubble(GameObject actor)
    {
        // Repeated presses never stack bubbles: a press while text is still running skips to its
        // end (IsEOS false), and a press after it has ended arms the despawn countdown.
        if (currentSaying)
        {
            if (!currentSaying.IsEOS)
            {
                currentSaying.Skip();
            }
            else
            {
                autoDespawn = true;
            }
            return;
        }

        // Dialog lore speaks from above the prop with its speech sound; Monologue lore speaks from
        // above the actor; any other type creates no bubble.
        if (ActiveLore != null && ActiveLore.type == ELoreType.Dialog)
        {
            currentSaying = CreateSpeechBubble(transform, dialogOffset, "", ActiveLore.GetDialogPropDescription(),
                false);
            currentSaying.SetSpeechSound(speechSound);
        }
        else if (ActiveLore != null && ActiveLore.type == ELoreType.Monologue)
        {
            // Falls back to a height of 1 when the actor has no TopdownActorRenderingMetadata;
            // e.g. size.y 1.5 with dialogOffset 2 gives a bubble height of 3.5.
            float actorHeight = 1;
            if (actor.GetComponent<TopdownActorRenderingMetadata>() is {} meta)
            {
                actorHeight = meta.size.y;
            }
            
            currentSaying = CreateSpeechBubble(actor.transform, actorHeight + dialogOffset, "",
                ActiveLore.GetDialogPropDescription(), false);
        }
    }

    /// <summary>
    /// The transform parameter hides the component's own; the bubble spawns at the passed
    /// transform's position, but its speaker is dialogSpeakerOverride whenever that is set.
    /// </summary>
    public UI_SpeechBubble CreateSpeechBubble(Transform transform, float height, string name, string context,
        bool showName = true)
    {
        // Each new bubble starts with a fresh countdown state.
        autoDespawn = false;
        autoDespawnTimer.Ratio = 0;
        
        UI_SpeechBubble element = UIManager.Pool.Spawn<UI_SpeechBubble>(transform.position);
        var actualName = showName ? name : "";
        
        // The monologue flag comes from ActiveLore, not from the caller, so both overloads agree
        // on it.
        var isMonologue = ActiveLore is {type: ELoreType.Monologue};
        element.Initialize(height, actualName, context, 0, isMonologue);
        var speaker = dialogSpeakerOverride;
        if (speaker == null)
        {
            speaker = transform;
        }
        element.speaker = speaker;
        element.EnableDespawnGuideOnEOS();

        return element;
    }
}
