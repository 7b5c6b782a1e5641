using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rectangle warning of the given size (world units) centred on its target point and turned by an
/// angle.
/// </summary>
public class UI_AOEWarning_Rectangle : UI_AOEWarning
{
    public Vector2 Size { get; private set; }
    public float Angle { get; private set; }

    public override void SetColor(Color color)
    {
        if (areaImage)
        {
            areaImage.color = color;
        }
    }

    public override void SetToPosition(Vector3 to)
    {
        base.SetToPosition(to);
        transform.position = to;
    }

    public void Initialize(Vector2 size, float angle)
    {
        Size = size;
        if (areaImage)
        {
            areaImage.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            areaImage.rectTransform.sizeDelta = size * AOEWarningFactory.PixelsPerUnit;
        }
        SetAngle(angle);
    }

    public void SetAngle(float angle)
    {
        Angle = angle;
        transform.rotation = Quaternion.Euler(0f, 0f, angle);
    }

}
