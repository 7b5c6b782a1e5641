using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Splits the QQQ boss's diamond grid into contiguous regions for its "fall guys" pattern: every
/// cell belongs to exactly one region, and a region lights up as a whole when a player steps on
/// any of its cells.
/// </summary>
public static class QQQBossFallGuysGridPartitionBuilder
{
    static readonly Vector2Int[] Neighbours =
    {
        new Vector2Int(1, 0),
        new Vector2Int(-1, 0),
        new Vector2Int(0, 1),
        new Vector2Int(0, -1),
    };

    /// <summary>
    /// Grows regionCount regions from random seed cells, the smallest region first, so the
    /// regions end up about the same size; e.g. a 10 x 10 grid in 20 regions gives about 5 cells
    /// each. A grid with fewer cells than regionCount gets one region per cell. An empty grid
    /// gives null for both results.
    /// </summary>
    public static void Build(int width, int height, int regionCount, out int[,] cellRegionMap, out List<List<Vector2Int>> regions)
    {
        cellRegionMap = null;
        regions = null;

        if (width <= 0 || height <= 0 || regionCount <= 0)
        {
            return;
        }

        int cellCount = width * height;
        int count = Mathf.Min(regionCount, cellCount);

        int[,] map = new int[width, height];
        List<Vector2Int> cells = new List<Vector2Int>(cellCount);
        for (int x = 0; x < width; x++)
        {
            for (int y = 0; y < height; y++)
            {
                map[x, y] = -1;
                cells.Add(new Vector2Int(x, y));
            }
        }

        Shuffle(cells);

        List<List<Vector2Int>> result = new List<List<Vector2Int>>(count);
        List<List<Vector2Int>> frontiers = new List<List<Vector2Int>>(count);
        for (int i = 0; i < count; i++)
        {
            Vector2Int seed = cells[i];
            map[seed.x, seed.y] = i;
            result.Add(new List<Vector2Int> { seed });
            frontiers.Add(new List<Vector2Int> { seed });
        }

        int assigned = count;
        List<int> order = new List<int>(count);

        while (assigned < cellCount)
        {
            // The smallest regions grow first; equal sizes are taken in random order.
            order.Clear();
            for (int i = 0; i < count; i++)
            {
                if (frontiers[i].Count > 0)
                {
                    order.Add(i);
                }
            }

            if (order.Count == 0)
            {
                break;
            }

            Shuffle(order);
            order.Sort((a, b) => result[a].Count.CompareTo(result[b].Count));

            bool grown = false;
            foreach (int regionId in order)
            {
                if (TryGrow(map, width, height, regionId, result[regionId], frontiers[regionId]))
                {
                    assigned++;
                    grown = true;
                    break;
                }
            }

            if (!grown)
            {
                break;
            }
        }

        cellRegionMap = map;
        regions = result;
    }

    /// <summary>
    /// Claims one free cell next to the region; frontier cells with no free neighbour left are
    /// dropped.
    /// </summary>
    static bool TryGrow(int[,] map, int width, int height, int regionId, List<Vector2Int> region, List<Vector2Int> frontier)
    {
        while (frontier.Count > 0)
        {
            int index = Random.Range(0, frontier.Count);
            Vector2Int cell = frontier[index];

            int start = Random.Range(0, Neighbours.Length);
            for (int n = 0; n < Neighbours.Length; n++)
            {
                Vector2Int next = cell + Neighbours[(start + n) % Neighbours.Length];
                if (next.x < 0 || next.y < 0 || next.x >= width || next.y >= height)
                {
                    continue;
                }

                if (map[next.x, next.y] != -1)
                {
                    continue;
                }

                map[next.x, next.y] = regionId;
                region.Add(next);
                frontier.Add(next);
                return true;
            }

            frontier.RemoveAt(index);
        }

        return false;
    }

    static void Shuffle<T>(List<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
