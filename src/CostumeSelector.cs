/*
 * Opens the costume panel when its Interactable is used, and once per instance offers a delayed
 * costume tutorial popup. The delay advances only while no boss, empty or shop panel is open, no
 * fade or loading screen is active, and no cutscene or popup is showing. The popup appears only if
 * the save records at least two deaths and the tutorial flag is still set; confirming clears the
 * flag and saves.
 */
using UnityEngine;

public class CostumeSelector : MonoBehaviour
{
    Interactable interactable;

    [Header("Tutorial Popup")]
    public Timer popupDelayTimer = new Timer(5f);
    public RectTransform[] popupImagePrefabs = new RectTransform[0];
    public RectTransform[] popupTextPrefabs = new RectTransform[0];
    [Space(5f)]
    public LocalizedString popupTitle;

    /// <summary>
    /// Set when the timer first expires, whether or not the popup opened, so the save check runs at
    /// most once per instance.
    /// </summary>
    bool showPopup;


    void Awake()
    {
        // Needs an Interactable on the same object; the handler is removed in OnDestroy.
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += HandleInteraction;
    }

    void Update()
    {
        if(!showPopup)
        {
            if(UIManager.Instance.GetElement<UI_BossPanel>().IsOpened)
            {
                return;
            }
            if(UIManager.Instance.GetElement<UI_EmptyPanel>().IsOpened)
            {
                return;
            }
            if(UIManager.Instance.GetElement<UI_TreeShopPurchasePanel>().IsOpened)
            {
                return;
            }
            // GameCamera.Instance is read only after ScreenFader.Instance is known to exist.
            if(ScreenFader.Instance == null || 
                ScreenFader.Instance.IsFading || 
                GameCamera.Instance.Observer.loadingScreenType != Loadingscreen.Type.None)
            {
                return;
            }
            if(CutScenePlayer.Current == null && !UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().IsOpened)
            {
                if(popupDelayTimer.Update(Time.deltaTime))
                {
                    // A missing CostumeTutorial key counts as true, so players who have never seen
                    // the tutorial qualify.
                    if(SaveManager.Current.GetInt("DeathCount", 0) >= 2 && SaveManager.Current.GetBool("CostumeTutorial", true))
                    {
                        UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(popupTitle.ToString(), popupImagePrefabs, popupTextPrefabs,
                        () =>
                        {
                            SaveManager.Current.SetBool("CostumeTutorial", false);
                            SaveManager.Save();
                        });
                    }
                    showPopup = true;
                }
            }

        }
    }

    void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;
    }
    void HandleInteraction(GameObject actor)
    {
        UIManager.Instance.GetElement<UI_CostumePanel>().Open();
    }
}
