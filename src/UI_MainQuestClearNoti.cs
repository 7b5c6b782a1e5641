/*
 * Watches the connected player's main quest progress and shows a timed banner when it increases.
 * Connect records the current progress and subscribes, while Disconnect unsubscribes and resets
 * the baseline. Show resets the timer and the alpha. Update then fades the banner in, waits for
 * the timer, fades it out and closes it.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Banner shown when the player's main quest moves on (a main quest step is cleared). It holds,
/// then fades out and closes; other pop-ups wait while it is open.
/// </summary>
public class UI_MainQuestClearNoti : UIBase, IUIPlayerSettable
{
    public CanvasGroup canvasGroup;
    public TextMeshProUGUI titleText;
    public LocalizedString clearString = new LocalizedString("UI_MainQuestClear");
    public Timer showTimer = new Timer(3f);
    public float fadeSpeed = 2f;

    PlayerLocalDataStorage localDataStorage;
    /// <summary>
    /// -1 means there is no baseline yet, so no change counts as a clear until Connect has set one.
    /// </summary>
    int lastProgress = -1;
    bool fadingOut;

    public void Connect(GameObject playerObject)
    {
        localDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
        if (localDataStorage)
        {
            // The progress the player already has is not a clear.
            lastProgress = localDataStorage.mainQuestProgress;
            localDataStorage.OnMainQuestProgressChangedClientside += HandleMainQuestProgressChanged;
        }
    }

    public void Disconnect()
    {
        if (localDataStorage)
        {
            localDataStorage.OnMainQuestProgressChangedClientside -= HandleMainQuestProgressChanged;
        }
        localDataStorage = null;
        lastProgress = -1;
    }

    void HandleMainQuestProgressChanged(int progress)
    {
        // Only an increase over a known baseline counts as a clear. For example, going from 2 to 3
        // shows the banner, while a drop from 3 to 1 just moves the baseline to 1.
        bool cleared = lastProgress >= 0 && progress > lastProgress;
        lastProgress = progress;

        if (cleared)
        {
            Show();
        }
    }

    public void Show()
    {
        if (titleText)
        {
            titleText.text = clearString.ToString();
        }
        showTimer.SetTimer(0f);
        fadingOut = false;
        if (!IsOpened)
        {
            Open();
        }
        if (canvasGroup)
        {
            canvasGroup.alpha = 0f;
        }
    }

    private void Update()
    {
        if (!fadingOut)
        {
            if (canvasGroup)
            {
                canvasGroup.alpha = Mathf.Min(1f, canvasGroup.alpha + Time.deltaTime * fadeSpeed);
            }
            // The fade-out starts once the timer reports done. A Show during the fade-out restarts
            // from the fade-in.
            fadingOut = showTimer.Update(Time.deltaTime);
            return;
        }

        if (canvasGroup)
        {
            canvasGroup.alpha -= Time.deltaTime * fadeSpeed;
            if (canvasGroup.alpha > 0f) return;
            canvasGroup.alpha = 0f;
        }
        // Without a canvas group the banner closes on the first fade-out frame.
        fadingOut = false;
        Close();
    }
}
