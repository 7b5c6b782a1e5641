/*
 * Shows a one-time tutorial popup about preset selection and opens the preset panel on request.
 * Update waits until no control stack is active, no blocking panel, fade or loading screen is
 * showing (loadingScreenType must be -1), and no cutscene or the same message box is open. Then it
 * advances a three-second timer before opening the popup, if the saved flag still allows it.
 * OpenUI opens the preset panel unless it is already open.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class PresetSelector : MonoBehaviour
{
    [Header("Tutorial")]
    public LocalizedString popupTitle;

    public RectTransform[] popupImagePrefabs = new RectTransform[0];
    public RectTransform[] popupTextPrefabs = new RectTransform[0];

    /// <summary>
    /// Advanced only on frames where every check in Update passes.
    /// </summary>
    private Timer popupDelayTimer = new Timer(3);
    bool showPopup = false;

    void Update()
    {
        if (UIManager.Instance.CurrentControlStack != null)
            return;

        if (!showPopup)
        {
            if (UIManager.Instance.GetElement<UI_BossPanel>().IsOpened)
                return;

            if (UIManager.Instance.GetElement<UI_EmptyPanel>().IsOpened)
                return;

            if (UIManager.Instance.GetElement<UI_TreeShopPurchasePanel>().IsOpened)
                return;

            if (ScreenFader.Instance == null || ScreenFader.Instance.IsFading || GameCamera.Instance.Observer.loadingScreenType != -1)
                return;

            if (CutScenePlayer.Current == null && !UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().IsOpened)
                if (popupDelayTimer.Update(Time.deltaTime))
                {
                    // The flag defaults to true, so a save without the key still gets the popup.
                    if (SaveManager.Current.GetBool("OpenPresetSelectorTutorial", true))
                    {
                        UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(popupTitle.ToString(), popupImagePrefabs, popupTextPrefabs,
                        () =>
                        {
                            // Cleared and saved when the popup's callback runs, so later sessions
                            // skip the popup.
                            SaveManager.Current.SetBool("OpenPresetSelectorTutorial", false);
                            SaveManager.Save();
                        });
                    }
                    // Set even when the saved flag is false, so Update does no more popup checks
                    // for the rest of this component's life.
                    showPopup = true;
                }
        }
    }

    public void OpenUI(GameObject actor)
    {
        if (UIManager.Instance.GetElement<UI_PresetPanel>().IsOpened)
            return;

        UIManager.Instance.GetElement<UI_PresetPanel>().Open();
    }
}
