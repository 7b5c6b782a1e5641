/*
 * Grants a one-time permanent status when a player avatar interacts with this orb. The grant is
 * recorded in the save data, applied to that avatar at once, and a tutorial message box is shown.
 * From then on, Update hides the orb whenever the save flag is set.
 */
using UnityEngine;

public class ShrineOrb : MonoBehaviour
{
    [Header("Tutorial")]
    public LocalizedString tutorialTitle = new LocalizedString("TutorialMessageBoxTitle_ShrineOrb");
    public RectTransform tutorialImagePrefab;
    public RectTransform tutorialTextPrefab;

    public string targetStatus = "LEVEL_UP_INVENTORY_SLOT/1"; //예: LEVEL_UP_INVENTORY_SLOT/1

    private Interactable interactable;

    private void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += HandleInteraction;
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;
    }

    private void Update()
    {
        // This is checked every frame, so the orb also disappears whenever the flag is already
        // true, not only right after this orb sets it.
        if (SaveManager.Current.GetBool("ShrineOrbAcquired"))
        {
            gameObject.SetActive(false);
            return;
        }
    }

    private void HandleInteraction(GameObject actor)
    {
        // A peer that is not the server ignores the interaction, so the grant runs on one machine
        // only; with no local network player at all, it proceeds.
        if (NetworkPlayer.Self && NetworkPlayer.Self.isServer==false)
            return;

        PlayerAvatar playerAvatar = actor.GetComponent<PlayerAvatar>();
        if(playerAvatar)
        {
            Debug.Log("인벤획득");
            SaveManager.Current.SetBool("ShrineOrbAcquired", true);

            // PermanentStatus is a comma-separated list. An empty value becomes just targetStatus,
            // and an existing value "A" becomes "A," followed by targetStatus.
            var permanentStatus = SaveManager.Current.GetString("PermanentStatus");
            if(!string.IsNullOrEmpty(permanentStatus))
            {
                permanentStatus += ",";
            }
            permanentStatus += targetStatus;
            SaveManager.Current.SetString("PermanentStatus", permanentStatus);

            var statusEntity = StatusDatabase.CreateStatusEntity(targetStatus);
            statusEntity.SetTarget(playerAvatar);
            statusEntity.ApplyStatus(true);

            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenImageYes(tutorialTitle.ToString(), tutorialImagePrefab, tutorialTextPrefab, null);
        }
    }
}
