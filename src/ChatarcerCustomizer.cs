/*
 * Opens the character customization panel when the local player interacts with this object. It
 * hooks the Interactable on the same GameObject, which must exist in Awake, and unhooks it on
 * destroy.
 */
using UnityEngine;

public class ChatarcerCustomizer : MonoBehaviour
{
    Interactable interactable;

    private void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += CharacterCustomize;
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= CharacterCustomize;
    }

    void CharacterCustomize(GameObject actor)
    {
        if (!actor)
        {
            return;
        }

        // Interactions by any actor other than the local observer are ignored, so the panel opens
        // only on the interacting player's own client.
        if (GameCamera.Instance.Observer.gameObject != actor)
        {
            return;
        }
        UIManager.Instance.GetElement<UI_CharacterCustomizationPanel>().Open();
    }
}
