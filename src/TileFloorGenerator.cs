using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Base of the floors that are drawn into tile maps from room presets. It holds the tile maps and
/// the tiles used around the rooms, draws single cells, and measures the floor from what was drawn.
/// </summary>
public abstract class TileFloorGenerator : FloorGenerator
{
    /// <summary>
    /// Bit of passage slot i in a room's passage mask.
    /// </summary>
    protected static readonly int[] Passage = { 1 << 0, 1 << 1, 1 << 2, 1 << 3, 1 << 4, 1 << 5, 1 << 6, 1 << 7 };
    /// <summary>
    /// Mask that clears passage slot i.
    /// </summary>
    protected static readonly int[] PassageReverse = { ~(1 << 0), ~(1 << 1), ~(1 << 2), ~(1 << 3), ~(1 << 4), ~(1 << 5), ~(1 << 6), ~(1 << 7) };

    [Header("Tilemaps")]
    public Tilemap ground;
    public Tilemap upperGround;
    public Tilemap wall;
    /// <summary>
    /// The tops of walls, drawn over everything.
    /// </summary>
    public Tilemap roof;
    public Tilemap cliff;
    /// <summary>
    /// Optional backdrop drawn under the whole floor area.
    /// </summary>
    public Tilemap cliffBackground;
    /// <summary>
    /// Invisible blocking cells at drops without a cliff tile.
    /// </summary>
    public Tilemap cliffCollider;

    [Header("Default Tiles")]
    public TileBase defaultGroundTile;
    public TileBase defaultOutlineWallTile;
    public TileBase defaultOutlineRoofTile;
    /// <summary>
    /// Tile set in cliffCollider where SetCliffCollider blocks a cell.
    /// </summary>
    public TileBase cliffColliderTile;

    [Header("Options")]
    /// <summary>
    /// Whether walls around hidden rooms show a hint.
    /// </summary>
    public EHiddenRoomTileType hiddenRoomTileType = EHiddenRoomTileType.None;
    /// <summary>
    /// Blocks empty cells around the rooms with cliff colliders instead of leaving them open.
    /// </summary>
    public bool useTransCliffTile;

    /// <summary>
    /// Size of the drawn area (ground and walls) in world units.
    /// </summary>
    public override Vector2 Size
    {
        get
        {
            GetDrawnArea(out Vector2 min, out Vector2 max);
            return max - min;
        }
    }

    /// <summary>
    /// Centre of the drawn area, relative to this floor's position.
    /// </summary>
    public override Vector2 Center
    {
        get
        {
            GetDrawnArea(out Vector2 min, out Vector2 max);
            return (min + max) / 2f;
        }
    }

    /// <summary>
    /// Corners of the union of the ground and wall tile maps' cells, relative to this floor.
    /// </summary>
    void GetDrawnArea(out Vector2 min, out Vector2 max)
    {
        bool any = false;
        min = Vector2.zero;
        max = Vector2.zero;
        foreach (var map in new[] { ground, upperGround, wall, cliff })
        {
            if (!map)
            {
                continue;
            }
            map.CompressBounds();
            var bounds = map.cellBounds;
            if (bounds.size.x <= 0 || bounds.size.y <= 0)
            {
                continue;
            }
            Vector2 offset = map.transform.position - transform.position;
            Vector2 mapMin = offset + new Vector2(bounds.min.x, bounds.min.y);
            Vector2 mapMax = offset + new Vector2(bounds.max.x, bounds.max.y);
            if (!any)
            {
                min = mapMin;
                max = mapMax;
                any = true;
            }
            else
            {
                min = Vector2.Min(min, mapMin);
                max = Vector2.Max(max, mapMax);
            }
        }
    }

    public void SetGroundTile(Vector3Int position, TileBase tile)
    {
        if (ground)
        {
            ground.SetTile(position, tile);
        }
    }

    public void SetUpperGroundTile(Vector3Int position, TileBase tile)
    {
        if (upperGround)
        {
            upperGround.SetTile(position, tile);
        }
    }

    /// <summary>
    /// Sets the wall of a cell; clearing it also clears the roof above it, so an opened cell shows
    /// no wall top.
    /// </summary>
    public void SetWallTile(Vector3Int position, TileBase tile)
    {
        if (wall)
        {
            wall.SetTile(position, tile);
        }
        if (tile == null && roof)
        {
            roof.SetTile(position, null);
        }
    }

    public void SetCliffTile(Vector3Int position, TileBase tile)
    {
        if (cliff)
        {
            cliff.SetTile(position, tile);
        }
    }

    /// <summary>
    /// Blocks (or frees) a cell with an invisible cliff collider.
    /// </summary>
    public void SetCliffCollider(Vector3Int position, bool value)
    {
        if (cliffCollider)
        {
            cliffCollider.SetTile(position, value ? cliffColliderTile : null);
        }
    }
}
