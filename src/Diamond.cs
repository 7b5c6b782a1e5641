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
}
