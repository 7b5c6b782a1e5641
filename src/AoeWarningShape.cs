using UnityEngine;

/// <summary>
/// Shape of a procedural AOE warning, in world units around the warning's centre. Contains tells
/// whether a point (relative to the centre) is inside; Size is the box the shape fills.
/// </summary>
public abstract class AoeWarningShape
{
    public abstract Vector2 Size { get; }

    public abstract bool Contains(Vector2 localPoint);

    /// <summary>
    /// Angle of a point in degrees, 0 to the right and counter-clockwise, as BratavexUtility.
    /// </summary>
    protected static float AngleOf(Vector2 point)
    {
        return Mathf.Atan2(point.y, point.x) * Mathf.Rad2Deg;
    }
}
