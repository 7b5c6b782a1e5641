using UnityEngine;

/// <summary>
/// Blue ring around the screen while the HP-based damage charm is active. The charm opens and
/// closes it; the ring pulses while open.
/// </summary>
public class UI_BlueRingEffect : UIBase
{
    public CanvasGroup canvasGroup;
    public float minAlpha = 0.5f;
    public float pulseSpeed = 2f;

    private void Update()
    {
        if (canvasGroup)
        {
            canvasGroup.alpha = Mathf.Lerp(minAlpha, 1f, (Mathf.Sin(Time.time * pulseSpeed) + 1f) * 0.5f);
        }
    }
}
