// Stand-in for the A* Pathfinding Project's Seeker, under the name the game uses (PathSeeker): a
// path request is searched on PathGrid.Current and handed to the callback on the next frame.
using System;
using System.Collections.Generic;
using UnityEngine;

public class PathSeeker : MonoBehaviour
{
    private Action<PathResult> pendingCallback;
    private PathResult pendingPath;
    private bool hooked;

    /// <summary>
    /// Asks for a path from start to end. A request still pending is dropped, as A*'s Seeker
    /// cancels it; the callback gets the result on the next frame.
    /// </summary>
    public void StartPath(Vector3 start, Vector3 end, Action<PathResult> callback)
    {
        pendingPath = FindPath(PathGrid.Current, start, end);
        pendingCallback = callback;
        if (!hooked)
        {
            hooked = true;
            EngineLoop.AfterUpdate += Deliver;
        }
    }

    private void Deliver()
    {
        Action<PathResult> callback = pendingCallback;
        PathResult path = pendingPath;
        pendingCallback = null;
        pendingPath = null;
        hooked = false;
        EngineLoop.AfterUpdate -= Deliver;
        if (this == null || callback == null)
        {
            return;
        }
        callback(path);
    }

    /// <summary>
    /// The straight line when there is no scanned grid around both ends; otherwise the cells A*
    /// walks, merged into straight runs, from start to (the cell nearest) end.
    /// </summary>
    public static PathResult FindPath(PathGrid grid, Vector3 start, Vector3 end)
    {
        var result = new PathResult();
        if (grid == null || !grid.Contains(grid.CellOf(start)) || !grid.Contains(grid.CellOf(end)))
        {
            result.vectorPath.Add(start);
            result.vectorPath.Add(end);
            return result;
        }
        Vector2Int endCell = grid.CellOf(end);
        List<Vector2Int> cells = grid.FindCells(grid.CellOf(start), endCell);
        if (cells == null)
        {
            result.errorLog = "Path Failed : Target node is not reachable from the start node.";
            return result;
        }
        result.vectorPath.Add(start);
        for (int i = 1; i < cells.Count - 1; i++)
        {
            Vector2Int before = cells[i] - cells[i - 1];
            Vector2Int after = cells[i + 1] - cells[i];
            if (before != after)
            {
                result.vectorPath.Add(grid.CenterOf(cells[i]));
            }
        }
        Vector2Int last = cells[cells.Count - 1];
        result.vectorPath.Add(last == endCell ? end : grid.CenterOf(last));
        return result;
    }
}
