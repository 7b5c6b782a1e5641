using UnityEngine;

/// <summary>
/// Geometry of grid rooms: a grid cell is 26 by 18 tiles, and a room covers one, two or four
/// cells. A room's passage slots run clockwise from the top-left cell's up side; each slot has the
/// cell it leaves from, a direction and the edge tiles where it opens.
/// </summary>
public static class GridDungeonGenerator
{
    public const int CellWidth = 26;
    public const int CellHeight = 18;

    /// <summary>
    /// Tiles of an opening along a cell edge: 4 tiles, centred on the edge.
    /// </summary>
    const int OpeningLength = 4;

    // Per room type, per passage slot: the cell (offset from the room's bottom-left cell) the slot
    // leaves from, and its direction (0 up, 1 right, 2 down, 3 left).
    static readonly Vector2Int[][] slotCells =
    {
        // ONE
        new[] { Vector2Int.zero, Vector2Int.zero, Vector2Int.zero, Vector2Int.zero },
        // TWO_H
        new[] { Vector2Int.zero, Vector2Int.right, Vector2Int.right, Vector2Int.right, Vector2Int.zero, Vector2Int.zero },
        // TWO_V
        new[] { Vector2Int.up, Vector2Int.up, Vector2Int.zero, Vector2Int.zero, Vector2Int.zero, Vector2Int.up },
        // FOUR
        new[] { Vector2Int.up, Vector2Int.one, Vector2Int.one, Vector2Int.right, Vector2Int.right, Vector2Int.zero, Vector2Int.zero, Vector2Int.up },
    };

    static readonly int[][] slotDirs =
    {
        new[] { 0, 1, 2, 3 },
        new[] { 0, 0, 1, 2, 2, 3 },
        new[] { 0, 1, 1, 2, 3, 3 },
        new[] { 0, 0, 1, 1, 2, 2, 3, 3 },
    };

    public static Vector2Int GetCellSizeFromType(EGridRoomType type)
    {
        switch (type)
        {
            case EGridRoomType.TWO_H:
                return new Vector2Int(2, 1);
            case EGridRoomType.TWO_V:
                return new Vector2Int(1, 2);
            case EGridRoomType.FOUR:
                return new Vector2Int(2, 2);
            default:
                return Vector2Int.one;
        }
    }

    /// <summary>
    /// Size of the room in tiles, e.g. 52 by 18 for TWO_H.
    /// </summary>
    public static Vector2Int GetTileSizeFromType(EGridRoomType type)
    {
        var cells = GetCellSizeFromType(type);
        return new Vector2Int(cells.x * CellWidth, cells.y * CellHeight);
    }

    public static int GetPassageCount(EGridRoomType type)
    {
        return slotDirs[(int)type].Length;
    }

    public static EGridRoomPassageDir GetPassageDir(EGridRoomType type, int passageIndex)
    {
        return (EGridRoomPassageDir)slotDirs[(int)type][passageIndex];
    }

    public static EGridRoomPassageDir GetReverse(EGridRoomPassageDir dir)
    {
        switch (dir)
        {
            case EGridRoomPassageDir.Up:
                return EGridRoomPassageDir.Down;
            case EGridRoomPassageDir.Right:
                return EGridRoomPassageDir.Left;
            case EGridRoomPassageDir.Down:
                return EGridRoomPassageDir.Up;
            case EGridRoomPassageDir.Left:
                return EGridRoomPassageDir.Right;
            default:
                return EGridRoomPassageDir.None;
        }
    }

    /// <summary>
    /// The cell (offset from the room's bottom-left cell) a passage slot leads into.
    /// </summary>
    public static Vector2Int GetConnectedPosition(EGridRoomType type, int passageIndex)
    {
        return slotCells[(int)type][passageIndex] + DirToVector(GetPassageDir(type, passageIndex));
    }

    /// <summary>
    /// The room's edge tiles (room-local) where a passage slot opens, in order along the edge.
    /// </summary>
    public static Vector2Int[] GetPassageTileIdx(EGridRoomType type, int passageIndex, out EGridRoomPassageDir dir)
    {
        dir = GetPassageDir(type, passageIndex);
        var cell = slotCells[(int)type][passageIndex];
        var cellOrigin = new Vector2Int(cell.x * CellWidth, cell.y * CellHeight);
        var tiles = new Vector2Int[OpeningLength];
        int startX = (CellWidth - OpeningLength) / 2;
        int startY = (CellHeight - OpeningLength) / 2;
        for (int i = 0; i < OpeningLength; i++)
        {
            switch (dir)
            {
                case EGridRoomPassageDir.Up:
                    tiles[i] = cellOrigin + new Vector2Int(startX + i, CellHeight - 1);
                    break;
                case EGridRoomPassageDir.Down:
                    tiles[i] = cellOrigin + new Vector2Int(startX + i, 0);
                    break;
                case EGridRoomPassageDir.Right:
                    tiles[i] = cellOrigin + new Vector2Int(CellWidth - 1, startY + i);
                    break;
                case EGridRoomPassageDir.Left:
                    tiles[i] = cellOrigin + new Vector2Int(0, startY + i);
                    break;
            }
        }
        return tiles;
    }

    /// <summary>
    /// The diagonal cell (offset from the room's bottom-left cell) beyond one corner of the room.
    /// </summary>
    public static Vector2Int GetEdgePosition(EGridRoomType type, ERoomCornerType corner)
    {
        var cells = GetCellSizeFromType(type);
        switch (corner)
        {
            case ERoomCornerType.UpLeft:
                return new Vector2Int(-1, cells.y);
            case ERoomCornerType.UpRight:
                return new Vector2Int(cells.x, cells.y);
            case ERoomCornerType.DownLeft:
                return new Vector2Int(-1, -1);
            default:
                return new Vector2Int(cells.x, -1);
        }
    }

    /// <summary>
    /// Whether a prop's room-local position lies inside a tile rectangle.
    /// </summary>
    public static bool CheckPropInRect(Vector3 position, RectInt rect)
    {
        return position.x >= rect.x && position.x < rect.x + rect.width &&
               position.y >= rect.y && position.y < rect.y + rect.height;
    }

    static Vector2Int DirToVector(EGridRoomPassageDir dir)
    {
        switch (dir)
        {
            case EGridRoomPassageDir.Up:
                return Vector2Int.up;
            case EGridRoomPassageDir.Right:
                return Vector2Int.right;
            case EGridRoomPassageDir.Down:
                return Vector2Int.down;
            case EGridRoomPassageDir.Left:
                return Vector2Int.left;
            default:
                return Vector2Int.zero;
        }
    }
}
