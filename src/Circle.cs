using UnityEngine;

/// <summary>
/// Round warning of the given radius.
/// </summary>
public class Circle : AoeWarningShape
{
    public float radius;

    public Circle(float radius)
    {
        this.radius = radius;
    }

    public override Vector2 Size => new Vector2(radius * 2f, radius * 2f);
}
