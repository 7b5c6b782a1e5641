/*
 * Puts a title on a banner, fades it in while a timer runs, then fades it out and closes it. Open
 * resets the timer, the fade flag and the alpha, so calling it again while the banner is shown
 * restarts the whole cycle. Update drives both phases every frame.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// "Event cleared" banner for a quest board event of the grassland town: shows the event's title,
/// holds, then fades out and closes.
/// </summary>
public class UI_GrasslandTownEventClearHUD : UIBase
{
    public TextMeshProUGUI titleText;
    public CanvasGroup canvasGroup;
    public Timer showTimer = new Timer(3f);
    public float fadeSpeed = 2f;

    bool fadingOut;

    public string Title { get; private set; } = "";

    public void Open(string title)
    {
        Title = title ?? "";
        if (titleText)
        {
            titleText.text = Title;
        }

        // Resetting the timer and the flag means an Open during the fade-out starts the fade-in
        // over.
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
            // The fade-out starts once the timer's Update returns true. Until then the fade-in
            // keeps running, capped at 1.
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
