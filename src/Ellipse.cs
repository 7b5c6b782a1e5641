using UnityEngine;

/// <summary>
/// Ellipse warning with its full width and height (a ground circle seen top-down is twice as wide
/// as tall).
/// </summary>
public class Ellipse : AoeWarningShape
{
    public float width;
    public float height;

    public Ellipse(float width, float height)
    {
        this.width = width;
        this.height = height;
    }

    public override Vector2 Size => new Vector2(width, height);
}
