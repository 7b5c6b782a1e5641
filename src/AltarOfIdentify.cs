/*
 * Handles the local player's use of an identify altar. If the inventory has no identifiable item,
 * it plays a sound and shows a short message. Otherwise it binds this altar to the inventory and
 * opens the status panel in identification mode. A one-time tutorial follows, and a saved flag
 * keeps it from showing again.
 */
using System.Collections;
using Mirror;
using UnityEngine;

public class AltarOfIdentify : AreaProp
{
    public Interactable interactable;
    public FMODUnity.StudioEventEmitter openSound;
    public FMODUnity.StudioEventEmitter noItemSound;

    [Header("Identify")]
    public LocalizedString noItemString = new();
    public RectTransform tutorialImagePrefab;
    public RectTransform tutorialTextPrefab;

    [Header("Tutorial")]
    public LocalizedString tutorialTitle = new();

    void Awake()
    {
        // Subscribed here and removed in OnDestroy, so a destroyed altar no longer receives
        // interactions.
        interactable.OnInteraction += HandleInteractive;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        interactable.OnInteraction -= HandleInteractive;
    }


    void HandleInteractive(GameObject actor)
    {
        // Only the actor the game camera is observing proceeds, so interactions by other players'
        // objects do nothing on this client.
        if (actor != GameCamera.Instance.Observer.gameObject)
            return;

        var unit = actor.GetComponent<UnitAvatar>();

        if (!unit.Inventory.HasAnyItemOfType(EItemType.Identifiable))
        {
            if (noItemSound)
                noItemSound.Play();

            // The message stays up for 2.75 seconds.
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(noItemString.ToString(), 2.75f, false);
            return;
        }
        // The inventory keeps this reference so later identification is tied to this altar.
        unit.Inventory.BindedAltarOfIdentify = this;
        if (openSound) openSound.Play();
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().Open();
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.Identification);
        
        if (!SaveManager.Current.GetBool("AltarOfIdentifyTutorialEnd"))
        {
            StartCoroutine(Tutorial());
        }
    }
    IEnumerator Tutorial()
    {
        // The 0.4 second wait lets the status panel open before the tutorial box appears.
        yield return new WaitForSeconds(0.4f);

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenImageYes(tutorialTitle.ToString(), tutorialImagePrefab, tutorialTextPrefab);
        // The flag is set and saved as soon as the box opens, so the tutorial shows only once per
        // save.
        SaveManager.Current.SetBool("AltarOfIdentifyTutorialEnd", true);
        SaveManager.Save();
    }
}
