using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Grab range of the samurai demon: a filled inner circle and a faint outer circle of the grab
/// diameter. It has no time of its own; the demon moves it and ends it (forceEnd or Despawn).
/// </summary>
public class UI_AOEWarning_SamuraiGrab : UI_AOEWarning
{
    // Long enough never to run out while a grab is readied.
    private const float KeepTime = 99999f;

    public Image outerCircleImage;

    public float Diameter { get; private set; }

    public void Initialize(float diameter, Color color, float outerCircleAlpha)
    {
        Diameter = diameter;
        Vector2 size = new Vector2(diameter, diameter * 0.5f) * AOEWarningFactory.PixelsPerUnit;

        if (areaImage)
        {
            areaImage.color = color;
            areaImage.rectTransform.sizeDelta = size;
        }
        if (outerCircleImage)
        {
            Color outer = color;
            outer.a = outerCircleAlpha;
            outerCircleImage.color = outer;
            outerCircleImage.rectTransform.sizeDelta = size;
        }

        SetFadeTime(KeepTime);
    }

    public override void SetColor(Color color)
    {
        if (areaImage)
        {
            areaImage.color = color;
        }
    }
}
