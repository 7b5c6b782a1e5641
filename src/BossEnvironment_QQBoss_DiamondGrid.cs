/*
 * Maps between cell indices and world positions on a diamond grid centered on DiamondGridCenter,
 * and draws the grid and the power crystal points as gizmos. Each index step moves half a cell on
 * both axes: raising x moves up-right and raising y moves up-left. The public lookups share
 * private helpers for the half size, the first cell's center, rounding to the nearest cell, and a
 * diamond containment test.
 */
using UnityEngine;

public partial class BossEnvironment_QQBoss
{
    /// <summary>
    /// Example: with a 5 by 5 grid and cell size 1.5 the half size is 0.75, so cell (2,2) adds (0,
    /// 3) to the first center and lands exactly on DiamondGridCenter.
    /// </summary>
    public Vector3 GetDiamondCellCenter(int x, int y)
    {
        Vector2 halfSize = GetDiamondCellHalfSize();
        Vector3 firstCellCenter = GetDiamondFirstCellCenter(halfSize);

        return firstCellCenter + new Vector3((x - y) * halfSize.x, (x + y) * halfSize.y);
    }

    /// <summary>
    /// Corners come back in the order top, right, bottom, left, which the gizmo code joins in that
    /// order.
    /// </summary>
    public Vector3[] GetDiamondCellCorners(int x, int y)
    {
        Vector3 center = GetDiamondCellCenter(x, y);
        Vector2 halfSize = GetDiamondCellHalfSize();

        return new[]
        {
            center + Vector3.up * halfSize.y,
            center + Vector3.right * halfSize.x,
            center + Vector3.down * halfSize.y,
            center + Vector3.left * halfSize.x
        };
    }

    /// <summary>
    /// The nearest index is clamped into the grid, so a far-away point still yields an edge cell;
    /// the containment test then rejects it, and cellIndex is left at (0,0) on failure.
    /// </summary>
    public bool TryGetDiamondCellIndex(Vector3 worldPosition, out Vector2Int cellIndex)
    {
        Vector2 halfSize = GetDiamondCellHalfSize();
        Vector2Int nearestCell = GetNearestDiamondCellIndex(worldPosition, halfSize);
        int x = nearestCell.x;
        int y = nearestCell.y;

        if (!IsDiamondCellIndexValid(x, y) || !ContainsDiamondCellPoint(worldPosition, x, y, halfSize))
        {
            cellIndex = default;
            return false;
        }

        cellIndex = new Vector2Int(x, y);
        return true;
    }

    public Vector2Int GetNearestDiamondCellIndex(Vector3 worldPosition)
    {
        return GetNearestDiamondCellIndex(worldPosition, GetDiamondCellHalfSize());
    }

    public bool IsDiamondCellIndexValid(int x, int y)
    {
        return 0 <= x && x < diamondGridWidth && 0 <= y && y < diamondGridHeight;
    }

    public bool ContainsDiamondCellPoint(Vector3 worldPosition, int x, int y)
    {
        if (!IsDiamondCellIndexValid(x, y))
        {
            return false;
        }

        return ContainsDiamondCellPoint(worldPosition, x, y, GetDiamondCellHalfSize());
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        DrawDiamondGridGizmos();
        DrawPowerCrystalPointGizmos();
    }

    private void DrawDiamondGridGizmos()
    {
        Gizmos.color = diamondGridColor;

        for (int y = 0; y < diamondGridHeight; y++)
        {
            for (int x = 0; x < diamondGridWidth; x++)
            {
                DrawDiamondCellGizmos(x, y);
            }
        }
    }

    private void DrawDiamondCellGizmos(int x, int y)
    {
        Vector3[] corners = GetDiamondCellCorners(x, y);

        for (int i = 0; i < corners.Length; i++)
        {
            // The modulo closes the outline by joining the last corner back to the first.
            Gizmos.DrawLine(corners[i], corners[(i + 1) % corners.Length]);
        }

        if (drawDiamondCellCenters)
        {
            Gizmos.DrawWireSphere(GetDiamondCellCenter(x, y), 0.08f);
        }
    }

    private void DrawPowerCrystalPointGizmos()
    {
        if (powerCrystalPoints == null)
        {
            return;
        }

        Gizmos.color = powerCrystalPointGizmoColor;

        for (int i = 0; i < powerCrystalPoints.Length; i++)
        {
            Transform powerCrystalPoint = powerCrystalPoints[i];
            if (!powerCrystalPoint)
            {
                continue;
            }

            Gizmos.DrawWireSphere(powerCrystalPoint.position, powerCrystalPointGizmoRadius);
        }
    }

    /// <summary>
    /// Floors the half size at 0.01 so the divisions in the lookup and containment code never
    /// divide by zero, even if diamondCellSize is set below its inspector minimum from code.
    /// </summary>
    private Vector2 GetDiamondCellHalfSize()
    {
        float halfSize = Mathf.Max(0.01f, diamondCellSize * 0.5f);
        return new Vector2(halfSize, halfSize);
    }

    private Vector3 GetDiamondFirstCellCenter(Vector2 halfSize)
    {
        // Offsets the first cell so the middle of the grid falls on the center; with 5 by 5 cells
        // and half size 0.75, the x offset is 0 and the y offset is 3.
        float xOffsetByRow = (diamondGridWidth - 1 - (diamondGridHeight - 1)) * 0.5f * halfSize.x;
        float yOffsetByColumn = (diamondGridWidth - 1 + (diamondGridHeight - 1)) * 0.5f * halfSize.y;

        return DiamondGridCenter - new Vector3(xOffsetByRow, yOffsetByColumn);
    }

    private Vector2Int GetNearestDiamondCellIndex(Vector3 worldPosition, Vector2 halfSize)
    {
        Vector3 firstCellCenter = GetDiamondFirstCellCenter(halfSize);
        Vector3 localPosition = worldPosition - firstCellCenter;

        float dx = localPosition.x / halfSize.x;
        float dy = localPosition.y / halfSize.y;

        // Inverts the center formula: dx equals x minus y and dy equals x plus y, so their half
        // sum and half difference give back the indices before rounding.
        int x = Mathf.RoundToInt((dx + dy) * 0.5f);
        int y = Mathf.RoundToInt((dy - dx) * 0.5f);

        return new Vector2Int(
            Mathf.Clamp(x, 0, diamondGridWidth - 1),
            Mathf.Clamp(y, 0, diamondGridHeight - 1)
        );
    }

    private bool ContainsDiamondCellPoint(Vector3 worldPosition, int x, int y, Vector2 halfSize)
    {
        Vector3 delta = worldPosition - GetDiamondCellCenter(x, y);
        // A point is inside when its scaled x and y distances sum to at most 1, and points on the
        // edge count as inside; for example, (0.375, 0.375) from the center with half size 0.75
        // sums to exactly 1.
        return Mathf.Abs(delta.x) / halfSize.x + Mathf.Abs(delta.y) / halfSize.y <= 1f;
    }
}
