using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Line warning of a ranged attack: it starts at the shooter and runs to the target point, with a
/// fixed width. The line image's pivot is its start.
/// </summary>
public class UI_AOEWarning_RangeAttackLine : UI_AOEWarning
{
    [Tooltip("선 두께 (픽셀)")]
    public float lineWidth = 8f;
    public RectTransform lineRect;

    public float Length { get; private set; }
    public float Angle { get; private set; }

    public override void SetColor(Color color)
    {
        if (areaImage)
        {
            areaImage.color = color;
        }
    }

    /// <summary>
    /// Puts the line from one world point to another.
    /// </summary>
    public void SetFromTo(Vector3 from, Vector3 to)
    {
        SetFromPosition(from);
        SetToPosition(to);

        Vector2 delta = to - from;
        Length = delta.magnitude;
        Angle = BratavexUtility.GetAngle(delta);

        transform.position = from;
        transform.rotation = Quaternion.Euler(0f, 0f, Angle);

        RectTransform rect = lineRect ? lineRect : (areaImage ? areaImage.rectTransform : null);
        if (rect)
        {
            rect.sizeDelta = new Vector2(Length * AOEWarningFactory.PixelsPerUnit, lineWidth);
        }
    }
}
