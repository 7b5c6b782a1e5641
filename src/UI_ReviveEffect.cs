using UnityEngine;

/// <summary>
/// Screen effect played when an additional life revives the player: it appears at full strength
/// and fades out, then closes.
/// </summary>
public class UI_ReviveEffect : UIBase
{
    public CanvasGroup canvasGroup;
    public float duration = 1.5f;

    float elapsed;

    public override void OnOpened()
    {
        base.OnOpened();
        elapsed = 0f;
        if (canvasGroup)
        {
            canvasGroup.alpha = 1f;
        }
    }

    private void Update()
    {
        elapsed += Time.deltaTime;
        float ratio = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;

        if (canvasGroup)
        {
            canvasGroup.alpha = 1f - ratio;
        }
        if (ratio >= 1f)
        {
            Close();
        }
    }
}
