/*
 * Opens the tree shop panel after a screen fade when a unit interacts with this object.
 * Interactable asks Interactable_CheckInteractable whether interaction is allowed and calls
 * HandleInteraction when it happens. Both handlers are attached in Awake and removed in OnDestroy.
 */
using Mirror;
using System.Collections.Generic;
using UnityEngine;

public class ClientTreeShopOpenObject : MonoBehaviour
{
    public LocalizedString choiceOpen = new LocalizedString("");
    public LocalizedString choiceQuit = new LocalizedString("");
    /// <summary>
    /// When true, interaction is allowed only where no server is running, which excludes hosts and
    /// dedicated servers.
    /// </summary>
    public bool onlyClient = true;

    Interactable interactable;

    private void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += HandleInteraction;
        interactable.CheckInteractable += Interactable_CheckInteractable;
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;
        interactable.CheckInteractable -= Interactable_CheckInteractable;
    }

    bool Interactable_CheckInteractable()
    {
        // Also blocks interaction during a fade, so a second fade cannot start over the first.
        return (onlyClient ? !NetworkServer.active : true) && !ScreenFader.Instance.IsFading;
    }

    void HandleInteraction(GameObject interactor)
    {
        // Interactors without a UnitAvatar are ignored.
        if (interactor.TryGetComponent<UnitAvatar>(out var user))
        {
            // The panel opens only in the fade-out completion callback.
            ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, () =>
            {
                UIManager.Instance.GetElement<UI_TreeShopPanel>().Open();
            }, true);
        }
    }

    /// <summary>
    /// Shows an open-or-quit choice next to the avatar. Index 0 fades and opens the shop, and index
    /// 1 leads to no action in this callback.
    /// </summary>
    void Choice(UnitAvatar avatar)
    {
        List<ConversationChoice> choices = new List<ConversationChoice>()
        {
             new ConversationChoice(choiceOpen, true),
             new ConversationChoice(choiceQuit, true),
        };

        var panel = UIManager.Instance.GetElement<UI_ConversationChoicePanel>();
        panel.SetChoices(choices, (idx) =>
        {
            if (idx == 0)
            {
                ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, () =>
                {
                    UIManager.Instance.GetElement<UI_TreeShopPanel>().Open();
                }, true);
            }
        }, true);
        panel.Open();
        // Positioned after Open, at the avatar's world position.
        panel.transform.position = avatar.transform.position;
    }
}
