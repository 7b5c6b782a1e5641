// Stand-in for the A* Pathfinding Project's grid graph, under the name the game uses (PathGrid):
// a grid of walkable cells scanned from the colliders on the obstacle layers, searched by A*.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PathGrid
{
    /// <summary>
    /// The scene's one grid (A*'s active graph).
    /// </summary>
    public static PathGrid Current { get; } = new PathGrid();

    /// <summary>
    /// Side of one cell in world units.
    /// </summary>
    public float nodeSize = 0.5f;

    /// <summary>
    /// Layers whose (non-trigger) colliders make a cell unwalkable, as the scene's grid graph sets them.
    /// </summary>
    public string[] obstacleLayers = { "Blockable", "Tile", "Pit", "Pit_Water", "Cliff" };

    private int obstacleMask;
    private Vector2 origin;
    private int width;
    private int depth;
    private bool[] walkable;

    public bool IsScanned => walkable != null;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void HookReset()
    {
        EngineLoop.Resetting += () => Current.walkable = null;
    }

    /// <summary>
    /// Scans a grid of width by depth cells centred on center (a coroutine, as A*'s ScanAsync is;
    /// the scan itself completes on its first step).
    /// </summary>
    public IEnumerator ScanAsync(Vector2 center, int width, int depth)
    {
        Scan(center, width, depth);
        yield break;
    }

    public void Scan(Vector2 center, int width, int depth)
    {
        obstacleMask = LayerMask.GetMask(obstacleLayers);
        this.width = Math.Max(1, width);
        this.depth = Math.Max(1, depth);
        origin = center - new Vector2(this.width, this.depth) * (nodeSize * 0.5f);
        walkable = new bool[this.width * this.depth];
        for (int y = 0; y < this.depth; y++)
        {
            for (int x = 0; x < this.width; x++)
            {
                walkable[y * this.width + x] = CheckWalkable(x, y);
            }
        }
    }

    /// <summary>
    /// Scans again the cells that the bounds touch (after a door or wall changed).
    /// </summary>
    public void UpdateRegion(Bounds bounds)
    {
        if (!IsScanned)
        {
            return;
        }
        Vector2Int min = CellOf(bounds.min);
        Vector2Int max = CellOf(bounds.max);
        for (int y = Math.Max(0, min.y); y <= Math.Min(depth - 1, max.y); y++)
        {
            for (int x = Math.Max(0, min.x); x <= Math.Min(width - 1, max.x); x++)
            {
                walkable[y * width + x] = CheckWalkable(x, y);
            }
        }
    }

    public bool IsWalkable(Vector2Int cell)
    {
        return Contains(cell) && walkable[cell.y * width + cell.x];
    }

    public bool Contains(Vector2Int cell)
    {
        return IsScanned && cell.x >= 0 && cell.y >= 0 && cell.x < width && cell.y < depth;
    }

    public Vector2Int CellOf(Vector2 position)
    {
        Vector2 local = (position - origin) / nodeSize;
        return new Vector2Int(Mathf.FloorToInt(local.x), Mathf.FloorToInt(local.y));
    }

    public Vector3 CenterOf(Vector2Int cell)
    {
        return origin + new Vector2(cell.x + 0.5f, cell.y + 0.5f) * nodeSize;
    }

    private bool CheckWalkable(int x, int y)
    {
        Vector2 center = CenterOf(new Vector2Int(x, y));
        foreach (Collider2D hit in Physics2D.OverlapBoxAll(center, Vector2.one * (nodeSize * 0.9f), 0f, obstacleMask))
        {
            if (hit != null && !hit.isTrigger)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The cells from start to end (8 directions, no corner cutting), or null when end can't be
    /// reached. An unwalkable end is moved to the nearest walkable cell, as A* does.
    /// </summary>
    public List<Vector2Int> FindCells(Vector2Int start, Vector2Int end)
    {
        if (!IsWalkable(start))
        {
            start = NearestWalkable(start);
        }
        if (!IsWalkable(end))
        {
            end = NearestWalkable(end);
        }
        if (!IsWalkable(start) || !IsWalkable(end))
        {
            return null;
        }
        var cameFrom = new Dictionary<Vector2Int, Vector2Int>();
        var cost = new Dictionary<Vector2Int, float> { [start] = 0f };
        var open = new PriorityQueue<Vector2Int, float>();
        open.Enqueue(start, Heuristic(start, end));
        var closed = new HashSet<Vector2Int>();
        while (open.Count > 0)
        {
            Vector2Int current = open.Dequeue();
            if (current == end)
            {
                var cells = new List<Vector2Int> { current };
                while (cameFrom.TryGetValue(current, out Vector2Int previous))
                {
                    current = previous;
                    cells.Add(current);
                }
                cells.Reverse();
                return cells;
            }
            if (!closed.Add(current))
            {
                continue;
            }
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx == 0 && dy == 0)
                    {
                        continue;
                    }
                    var next = new Vector2Int(current.x + dx, current.y + dy);
                    if (!IsWalkable(next) || closed.Contains(next))
                    {
                        continue;
                    }
                    if (dx != 0 && dy != 0 && (!IsWalkable(new Vector2Int(current.x + dx, current.y)) || !IsWalkable(new Vector2Int(current.x, current.y + dy))))
                    {
                        continue;
                    }
                    float nextCost = cost[current] + (dx != 0 && dy != 0 ? 1.41421356f : 1f);
                    if (!cost.TryGetValue(next, out float known) || nextCost < known)
                    {
                        cost[next] = nextCost;
                        cameFrom[next] = current;
                        open.Enqueue(next, nextCost + Heuristic(next, end));
                    }
                }
            }
        }
        return null;
    }

    private static float Heuristic(Vector2Int a, Vector2Int b)
    {
        int dx = Math.Abs(a.x - b.x);
        int dy = Math.Abs(a.y - b.y);
        return Math.Max(dx, dy) + 0.41421356f * Math.Min(dx, dy);
    }

    private Vector2Int NearestWalkable(Vector2Int cell)
    {
        Vector2Int clamped = new Vector2Int(Mathf.Clamp(cell.x, 0, width - 1), Mathf.Clamp(cell.y, 0, depth - 1));
        int maxRadius = Math.Max(width, depth);
        for (int r = 0; r <= maxRadius; r++)
        {
            Vector2Int best = clamped;
            float bestDistance = float.MaxValue;
            for (int y = clamped.y - r; y <= clamped.y + r; y++)
            {
                for (int x = clamped.x - r; x <= clamped.x + r; x++)
                {
                    if (Math.Max(Math.Abs(x - clamped.x), Math.Abs(y - clamped.y)) != r)
                    {
                        continue;
                    }
                    var candidate = new Vector2Int(x, y);
                    float distance = (candidate - cell).sqrMagnitude;
                    if (IsWalkable(candidate) && distance < bestDistance)
                    {
                        best = candidate;
                        bestDistance = distance;
                    }
                }
            }
            if (bestDistance < float.MaxValue)
            {
                return best;
            }
        }
        return clamped;
    }
}
