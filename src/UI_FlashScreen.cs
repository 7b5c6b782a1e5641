using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Full-screen flash: the colour appears at its alpha, holds for the wait time, then fades to
/// nothing over the flash time, in scaled or unscaled time.
/// </summary>
public class UI_FlashScreen : UIBase
{
    public Image flashImage;

    private Color flashColor = Color.clear;
    private float flashTime;
    private float elapsed;
    private float waitTime;
    private EFlashScreenTImeType timeType = EFlashScreenTImeType.SCALED;

    /// <summary>
    /// A panel's own flash (inside another panel, such as the sephirite reward's) is that panel's;
    /// looking the flash screen up by type gives the screen's one.
    /// </summary>
    public override bool CanBeSearchedByTypeHash => !(transform.parent && transform.parent.GetComponentInParent<UIBase>(true));

    public void Flash(Color color, float time, EFlashScreenTImeType type = EFlashScreenTImeType.SCALED)
    {
        flashColor = color;
        flashTime = Mathf.Max(0.0001f, time);
        timeType = type;
        elapsed = 0f;
        waitTime = 0f;

        if (!IsOpened)
        {
            Open();
        }
        Apply(color.a);
    }

    /// <summary>
    /// Holds the current flash at full strength for this long before it starts to fade.
    /// </summary>
    public void SetWaitTime(float time)
    {
        waitTime = Mathf.Max(0f, time);
    }

    private void Update()
    {
        float delta = timeType == EFlashScreenTImeType.UNSCALED ? Time.unscaledDeltaTime : Time.deltaTime;

        if (waitTime > 0f)
        {
            waitTime -= delta;
            return;
        }

        elapsed += delta;
        float ratio = Mathf.Clamp01(elapsed / flashTime);
        Apply(Mathf.Lerp(flashColor.a, 0f, ratio));

        if (ratio >= 1f)
        {
            Close();
        }
    }

    private void Apply(float alpha)
    {
        if (!flashImage) return;

        Color color = flashColor;
        color.a = alpha;
        flashImage.color = color;
    }
}
