using UnityEngine;

/// <summary>
/// Editor gizmo shapes drawn with Gizmos lines in the current Gizmos colour.
/// </summary>
public static class GizmosExtensions
{
    private const float ArrowHeadLength = 0.25f;
    private const float ArrowHeadAngle = 20f;

    /// <summary>
    /// A line from 'from' to 'to' with an arrow head at 'to'.
    /// </summary>
    public static void DrawArrowLine(Vector3 from, Vector3 to)
    {
        Gizmos.DrawLine(from, to);
        Vector3 direction = to - from;
        if (direction.sqrMagnitude <= Mathf.Epsilon)
        {
            return;
        }
        float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
        for (int side = -1; side <= 1; side += 2)
        {
            float headAngle = (angle + 180f + side * ArrowHeadAngle) * Mathf.Deg2Rad;
            Vector3 head = new Vector3(Mathf.Cos(headAngle), Mathf.Sin(headAngle), 0f) * ArrowHeadLength;
            Gizmos.DrawLine(to, to + head);
        }
    }

    /// <summary>
    /// An arrow from 'from' along 'direction'.
    /// </summary>
    public static void DrawArrowRay(Vector3 from, Vector3 direction)
    {
        DrawArrowLine(from, from + direction);
    }

    /// <summary>
    /// A circle of the radius squashed vertically by yScale (the top-down ground ellipse).
    /// </summary>
    public static void DrawEllipse(Vector3 center, float radius, float yScale, int segments = 32)
    {
        Vector3 previous = center + new Vector3(radius, 0f, 0f);
        for (int i = 1; i <= segments; i++)
        {
            float rad = i * Mathf.PI * 2f / segments;
            Vector3 next = center + new Vector3(Mathf.Cos(rad) * radius, Mathf.Sin(rad) * radius * yScale, 0f);
            Gizmos.DrawLine(previous, next);
            previous = next;
        }
    }
}
