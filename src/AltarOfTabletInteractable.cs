/*
 * Defines one selectable option of a tablet altar. A valid selection plays the effect and sound,
 * hands off to the connected altar, and flashes the screen. The altar can later switch the option
 * off through Disable.
 */
using Mirror;
using TMPro;
using UnityEngine;

public class AltarOfTabletInteractable : NetworkBehaviour
{
    // ------------------------------------------------------------
    // 상태 / 모델
    // ------------------------------------------------------------
    public Interactable interactable;
    public GameObject selectedEffectObject;
    public AltarOfTablet connected;
    public GameObject selectionPrefab;
    public SpriteRenderer selectionIcon;
    public bool isEnabled = true;
    public FMODUnity.StudioEventEmitter acquireSound;

    public void Select(GameObject actor)
    {
        // An option with no connected altar ignores selection entirely.
        if (connected)
        {
            if (!isEnabled)
                return;

            selectedEffectObject.SetActive(true);

            if (acquireSound)
                acquireSound.Play();

            connected.Select(actor, this);

            if (UIManager.Instance)
                UIManager.Instance.GetElement<UI_FlashScreen>().Flash(Color.white, 0.1f);
        }
    }

    public void Disable()
    {
        // Repeated calls return early, so calling this more than once is harmless.
        if (!isEnabled)
            return;

        isEnabled = false;

        if (selectionIcon)
            selectionIcon.enabled = false;

        if (interactable)
            interactable.enabled = false;
    }
}
