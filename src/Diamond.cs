using UnityEngine;

/// <summary>
/// Diamond (rhombus) warning with its full width and height.
/// </summary>
public class Diamond : AoeWarningShape
{
    public float width;
    public float height;

    public Diamond(float width, float height)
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

        return Mathf.Abs(localPoint.x) / rx + Mathf.Abs(localPoint.y) / ry <= 1f;
    }
}
