using UnityEngine;

/// <summary>
/// Axis-aligned rectangle warning with its full width and height.
/// </summary>
public class Rectangle : AoeWarningShape
{
    public float width;
    public float height;

    public Rectangle(float width, float height)
    {
        this.width = width;
        this.height = height;
    }

    public override Vector2 Size => new Vector2(width, height);
}
