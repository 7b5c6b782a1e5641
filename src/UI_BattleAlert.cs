/*
 * ShowAlert sets the text, opens the banner at full opacity and restarts showTimer. Update waits
 * until the timer reports done, then lowers the alpha by fadeSpeed per second and closes the
 * banner at zero.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Battle alert banner. An ambush shows the ambush line for a while, then the banner fades away.
/// </summary>
public class UI_BattleAlert : UIBase
{
    public TextMeshProUGUI alertText;
    public LocalizedString ambushString = new LocalizedString("UI_BattleAlert_Ambush");
    public CanvasGroup canvasGroup;
    public Timer showTimer = new Timer(2f);
    /// <summary>
    /// At 4 per second, a banner at full opacity fades out in 0.25 s.
    /// </summary>
    public float fadeSpeed = 4f;

    private bool fadingOut;

    public string CurrentAlert { get; private set; } = "";

    public void AmbushAlert()
    {
        ShowAlert(ambushString.ToString());
    }

    private void ShowAlert(string text)
    {
        CurrentAlert = text;
        if (alertText)
        {
            alertText.text = text;
        }

        // Resetting the timer and the flag lets a new alert that arrives mid-fade show in full
        // instead of closing.
        showTimer.SetTimer(0f);
        fadingOut = false;
        if (!IsOpened)
        {
            Open();
        }
        if (canvasGroup)
        {
            canvasGroup.alpha = 1f;
        }
    }

    private void Update()
    {
        if (!fadingOut)
        {
            if (showTimer.Update(Time.deltaTime))
            {
                fadingOut = true;
            }
            return;
        }

        // Without a canvasGroup the banner closes as soon as the timer is done.
        if (canvasGroup)
        {
            canvasGroup.alpha -= Time.deltaTime * fadeSpeed;
            if (canvasGroup.alpha > 0f) return;
            canvasGroup.alpha = 0f;
        }

        fadingOut = false;
        Close();
    }
}
