using UnityEngine;

/// <summary>
/// Ring warning: the circle of the radius without the inner circle (innerRatio of the radius),
/// which is the safe hole.
/// </summary>
public class Donut : AoeWarningShape
{
    public float radius;
    public float innerRatio;

    public Donut(float radius, float innerRatio)
    {
        this.radius = radius;
        this.innerRatio = Mathf.Clamp01(innerRatio);
    }

    public override Vector2 Size => new Vector2(radius * 2f, radius * 2f);
}
