using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A grid of the live TopdownRigidbodies, so area attacks and traps find the bodies near a point
/// without testing every collider. Bodies register themselves while enabled and move to a new
/// cell as they move. A query collects the bodies of the cells the shape covers and keeps those
/// whose movement collider (or, without one, whose position) lies in the shape; results beyond
/// the buffer's length are dropped.
/// </summary>
public static class TopdownSpatialHash
{
    // World units per cell; most query shapes cover a few cells at most.
    private const float CellSize = 4f;

    private static Dictionary<Vector2Int, List<TopdownRigidbody>> cells;
    private static Dictionary<TopdownRigidbody, Vector2Int> cellOfBody;
    private static readonly List<TopdownRigidbody> candidates = new List<TopdownRigidbody>();

    public static void Initialize()
    {
        cells = new Dictionary<Vector2Int, List<TopdownRigidbody>>();
        cellOfBody = new Dictionary<TopdownRigidbody, Vector2Int>();
    }

    public static void Destroy()
    {
        cells = null;
        cellOfBody = null;
        candidates.Clear();
    }

    private static void EnsureInitialized()
    {
        if (cells == null)
        {
            Initialize();
        }
    }

    private static Vector2Int CellOf(Vector2 position)
    {
        return new Vector2Int(Mathf.FloorToInt(position.x / CellSize), Mathf.FloorToInt(position.y / CellSize));
    }

    #region Registration

    /// <summary>Adds the body, or moves it to the cell of its current position.</summary>
    public static void UpdateBody(TopdownRigidbody body)
    {
        EnsureInitialized();

        Vector2Int cell = CellOf(body.transform.position);
        if (cellOfBody.TryGetValue(body, out Vector2Int oldCell))
        {
            if (oldCell == cell)
            {
                return;
            }
            cells[oldCell].Remove(body);
        }

        if (!cells.TryGetValue(cell, out List<TopdownRigidbody> list))
        {
            list = new List<TopdownRigidbody>();
            cells.Add(cell, list);
        }
        list.Add(body);
        cellOfBody[body] = cell;
    }

    public static void Remove(TopdownRigidbody body)
    {
        if (cellOfBody == null)
        {
            return;
        }

        if (cellOfBody.TryGetValue(body, out Vector2Int cell))
        {
            cells[cell].Remove(body);
            cellOfBody.Remove(body);
        }
    }

    #endregion

    #region Queries

    // Bodies registered in the cells that the box from min to max touches. A body is found in
    // the cell of its position, so the box is widened by a cell to catch colliders that reach
    // over a cell border.
    private static List<TopdownRigidbody> Collect(Vector2 min, Vector2 max)
    {
        EnsureInitialized();
        candidates.Clear();

        Vector2Int from = CellOf(min - Vector2.one * CellSize);
        Vector2Int to = CellOf(max + Vector2.one * CellSize);
        for (int x = from.x; x <= to.x; x++)
        {
            for (int y = from.y; y <= to.y; y++)
            {
                if (cells.TryGetValue(new Vector2Int(x, y), out List<TopdownRigidbody> list))
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        TopdownRigidbody body = list[i];
                        if (body && body.isActiveAndEnabled)
                        {
                            candidates.Add(body);
                        }
                    }
                }
            }
        }

        return candidates;
    }

    /// <summary>Bodies touching the circle.</summary>
    public static int CircleCastNonAlloc(Vector2 center, float radius, TopdownRigidbody[] results)
    {
        List<TopdownRigidbody> found = Collect(center - new Vector2(radius, radius), center + new Vector2(radius, radius));
        int count = 0;
        for (int i = 0; i < found.Count && count < results.Length; i++)
        {
            Collider2D collider = found[i].MovementCollider;
            Vector2 closest = collider && collider.enabled ? collider.ClosestPoint(center) : (Vector2)found[i].transform.position;
            if ((closest - center).sqrMagnitude <= radius * radius)
            {
                results[count++] = found[i];
            }
        }
        return count;
    }

    /// <summary>Bodies touching the axis-aligned box of that centre and size.</summary>
    public static int BoxCastNonAlloc(Vector2 center, Vector2 size, TopdownRigidbody[] results)
    {
        Vector2 half = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y)) * 0.5f;
        Vector2 min = center - half;
        Vector2 max = center + half;

        List<TopdownRigidbody> found = Collect(min, max);
        int count = 0;
        for (int i = 0; i < found.Count && count < results.Length; i++)
        {
            Collider2D collider = found[i].MovementCollider;
            bool inside;
            if (collider && collider.enabled)
            {
                Bounds bounds = collider.bounds;
                inside = bounds.min.x <= max.x && bounds.max.x >= min.x && bounds.min.y <= max.y && bounds.max.y >= min.y;
            }
            else
            {
                Vector2 p = found[i].transform.position;
                inside = p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y;
            }

            if (inside)
            {
                results[count++] = found[i];
            }
        }
        return count;
    }

    /// <summary>Bodies whose movement collider (or position) overlaps the given collider.</summary>
    public static int ColliderCastNonAlloc(Collider2D collider, TopdownRigidbody[] results)
    {
        if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy)
        {
            return 0;
        }

        Bounds area = collider.bounds;
        List<TopdownRigidbody> found = Collect(area.min, area.max);
        int count = 0;
        for (int i = 0; i < found.Count && count < results.Length; i++)
        {
            Collider2D movementCollider = found[i].MovementCollider;
            bool touching;
            if (movementCollider && movementCollider.enabled)
            {
                ColliderDistance2D distance = collider.Distance(movementCollider);
                touching = movementCollider == collider || (distance.isValid && distance.distance <= 0f);
            }
            else
            {
                touching = collider.OverlapPoint(found[i].transform.position);
            }

            if (touching)
            {
                results[count++] = found[i];
            }
        }
        return count;
    }

    /// <summary>Same as ColliderCastNonAlloc: the bodies inside the collider.</summary>
    public static int Overlap(Collider2D collider, TopdownRigidbody[] results)
    {
        return ColliderCastNonAlloc(collider, results);
    }

    #endregion
}
