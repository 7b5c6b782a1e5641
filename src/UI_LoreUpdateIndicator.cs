using UnityEngine;

/// <summary>
/// "Lore updated" marker: opened by the lore controller when new lore arrives, it stays for a
/// while and then fades away.
/// </summary>
public class UI_LoreUpdateIndicator : UIBase
{
    public CanvasGroup canvasGroup;
    public Timer showTimer = new Timer(4f);
    public float fadeSpeed = 2f;

    private bool fadingOut;

    public override void OnOpened()
    {
        base.OnOpened();
        showTimer.SetTimer(0f);
        fadingOut = false;
        if (canvasGroup)
        {
            canvasGroup.alpha = 0f;
        }
    }

    private void Update()
    {
        // Unscaled, like the lore controller's delay.
        float delta = Time.unscaledDeltaTime;

        if (!fadingOut)
        {
            if (canvasGroup)
            {
                canvasGroup.alpha = Mathf.Min(1f, canvasGroup.alpha + delta * fadeSpeed);
            }
            fadingOut = showTimer.Update(delta);
            return;
        }

        if (canvasGroup)
        {
            canvasGroup.alpha -= delta * fadeSpeed;
            if (canvasGroup.alpha > 0f) return;
            canvasGroup.alpha = 0f;
        }
        fadingOut = false;
        Close();
    }
}
