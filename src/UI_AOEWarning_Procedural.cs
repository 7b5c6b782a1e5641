using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Warning drawn from a shape (circle, ellipse, diamond, rectangle, donut, pacman) instead of a
/// drawn sprite. It is taken from the UI pool when a prefab is registered, otherwise built on the
/// spot and destroyed when it ends.
/// </summary>
public class UI_AOEWarning_Procedural : UI_AOEWarning
{
    public AoeWarningShape Shape { get; private set; }
    public int OutlineThickness { get; private set; } = 1;

    /// <summary>
    /// Built outside the pool; destroyed instead of being kept on despawn.
    /// </summary>
    public bool IsStandalone { get; set; }

    public void Initialize(AoeWarningShape shape, Color color, int outlineThickness, float time)
    {
        Shape = shape;
        OutlineThickness = Mathf.Max(0, outlineThickness);

        if (areaImage && shape != null)
        {
            areaImage.rectTransform.sizeDelta = shape.Size * AOEWarningFactory.PixelsPerUnit;
        }
        SetColor(color);
        SetFadeTime(time);
    }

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

    public override void OnDespawn()
    {
        base.OnDespawn();
        if (IsStandalone)
        {
            Destroy(gameObject);
        }
    }
}
