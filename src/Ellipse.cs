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

    public override bool Contains(Vector2 localPoint)
    {
        float rx = width * 0.5f;
        float ry = height * 0.5f;
        if (rx <= 0f || ry <= 0f) return false;

        float x = localPoint.x / rx;
        float y = localPoint.y / ry;
        return x * x + y * y <= 1f;
    }
}
