/*
 * Gives a stall a trade-or-steal interaction tied to a Safe. The prompt reads Trade while the
 * safe's merchant exists and is alive, and Steal otherwise. Using the stall forwards the actor to
 * the safe's Trade unless that merchant is in battle.
 */
using UnityEngine;

public class StallTable : MonoBehaviour
{
    public Safe connectSafe;

    public LocalizedString interactionText_Trade = new LocalizedString("Interaction_Trade");
    public LocalizedString interactionText_Steal = new LocalizedString("Interaction_Steal");
    public LocalizedString cantUseText = new LocalizedString("SystemMessage_CantUse");
    public Interactable interactable;

    void Awake()
    {
        // Without a safe no handlers are attached, so Interaction never runs against a null
        // connectSafe.
        if (connectSafe == null)
            return;

        interactable.OnInteraction += Interaction;
        interactable.InteractionString += () =>
        {
            if (connectSafe.NetworkconnectedMerchant && connectSafe.NetworkconnectedMerchant.Avatar.IsDead == false)
                return interactionText_Trade.ToString();
            else
                return interactionText_Steal.ToString();
        };
    }

    void Interaction(GameObject actor)
    {
        if (connectSafe.NetworkconnectedMerchant && connectSafe.NetworkconnectedMerchant.Avatar.IsInBattle)
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cantUseText.ToString(), 2f);
        else
            connectSafe.Trade(actor);
    }
}
