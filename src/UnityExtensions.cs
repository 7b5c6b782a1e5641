using UnityEngine;

/// <summary>
/// Extension forms of the game's maths and text helpers for engine values and strings. Angles are in degrees,
/// counter-clockwise from +x, as in BratavexUtility.
/// </summary>
public static class UnityExtensions
{
    #region Angles

    public static float GetAngleFromVector(this Vector2 vector)
    {
        return BratavexUtility.GetAngleFromVector(vector);
    }

    public static Vector2 GetVector2FromAngle(this float angle)
    {
        return BratavexUtility.GetVector2FromAngle(angle);
    }

    /// <summary>
    /// Angle of the line from this point to 'to' on the x/y plane (z is ignored).
    /// </summary>
    public static float GetAngleFromVector2D(this Vector3 from, Vector3 to)
    {
        return BratavexUtility.GetAngle((Vector2)to, (Vector2)from);
    }

    #endregion

    #region Values

    /// <summary>
    /// The same colour with another alpha.
    /// </summary>
    public static Color EditAlpha(this Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    /// <summary>
    /// A copy with the given components replaced, e.g. position.Update(z: 0).
    /// </summary>
    public static Vector3 Update(this Vector3 vector, float? x = null, float? y = null, float? z = null)
    {
        return new Vector3(x ?? vector.x, y ?? vector.y, z ?? vector.z);
    }

    /// <summary>
    /// A float from min (inclusive) to max (exclusive), drawn from this seeded generator.
    /// </summary>
    public static float GetFloat(this System.Random random, float min, float max)
    {
        return min + (float)random.NextDouble() * (max - min);
    }

    #endregion

    #region Text

    /// <summary>
    /// Reads an invariant-culture number ("1.5"), as BratavexUtility.ParseToFloat.
    /// </summary>
    public static float ParseToFloat(this string text)
    {
        return BratavexUtility.ParseToFloat(text);
    }

    #endregion
}
