/*
 * Keeps two tables for each tile kind: one from number to entity, for turning the numbers in room
 * files into tiles, and one from tile asset to entity, for the way back. Each kind loads from its
 * own Resources folder through the shared Add, which logs and rejects a duplicate number. Only an
 * entity accepted by number that also has a tile goes into the reverse table. Get methods look up
 * by number and Find methods by tile, both returning null on a miss. Both kinds need Initialize to
 * have run and Destroy not to have run since.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// Ground, wall and cliff tiles (Resources/GroundTile, WallTile, CliffTile) by number and by tile,
/// so room layers convert between tile maps and the numbers room files hold.
/// </summary>
public static class TileDatabase
{
    private static Dictionary<int, GroundTileEntity> groundById;
    private static Dictionary<TileBase, GroundTileEntity> groundByTile;
    private static Dictionary<int, WallRoofTileEntity> wallById;
    private static Dictionary<TileBase, WallRoofTileEntity> wallByTile;
    private static Dictionary<int, CliffTileEntity> cliffById;
    private static Dictionary<TileBase, CliffTileEntity> cliffByTile;

    public static void Initialize()
    {
        groundById = new Dictionary<int, GroundTileEntity>();
        groundByTile = new Dictionary<TileBase, GroundTileEntity>();
        foreach (GroundTileEntity entity in Resources.LoadAll<GroundTileEntity>("GroundTile"))
        {
            if (Add(groundById, entity.id, entity) && entity.tile)
            {
                // Uses the indexer instead of Add, so two entities sharing one tile asset do not
                // throw; the later one replaces the earlier, and FindGroundTile returns it.
                groundByTile[entity.tile] = entity;
            }
        }

        wallById = new Dictionary<int, WallRoofTileEntity>();
        wallByTile = new Dictionary<TileBase, WallRoofTileEntity>();
        foreach (WallRoofTileEntity entity in Resources.LoadAll<WallRoofTileEntity>("WallTile"))
        {
            // Walls are looked up in reverse only by wallTile.
            if (Add(wallById, entity.id, entity) && entity.wallTile)
            {
                wallByTile[entity.wallTile] = entity;
            }
        }

        cliffById = new Dictionary<int, CliffTileEntity>();
        cliffByTile = new Dictionary<TileBase, CliffTileEntity>();
        foreach (CliffTileEntity entity in Resources.LoadAll<CliffTileEntity>("CliffTile"))
        {
            if (Add(cliffById, entity.id, entity) && entity.tile)
            {
                cliffByTile[entity.tile] = entity;
            }
        }
    }

    /// <summary>
    /// The first entity loaded with a number keeps it; later ones are logged and left out of both
    /// tables.
    /// </summary>
    private static bool Add<T>(Dictionary<int, T> byId, int id, T entity) where T : Object
    {
        if (byId.ContainsKey(id))
        {
            Debug.LogError(string.Format("{0}에 설정된 타일 번호 '{1}'는 이미 쓰이고 있음 : {2}", entity, id, byId[id]));
            return false;
        }
        byId.Add(id, entity);
        return true;
    }

    public static void Destroy()
    {
        groundById = null;
        groundByTile = null;
        wallById = null;
        wallByTile = null;
        cliffById = null;
        cliffByTile = null;
    }

    public static GroundTileEntity GetGroundTile(int id) => groundById.TryGetValue(id, out var e) ? e : null;

    public static WallRoofTileEntity GetWallTile(int id) => wallById.TryGetValue(id, out var e) ? e : null;

    public static CliffTileEntity GetCliffTile(int id) => cliffById.TryGetValue(id, out var e) ? e : null;

    /// <summary>
    /// A null or destroyed tile returns null before the table is touched, since a null dictionary
    /// key would throw.
    /// </summary>
    public static GroundTileEntity FindGroundTile(TileBase tile) => tile && groundByTile.TryGetValue(tile, out var e) ? e : null;

    public static WallRoofTileEntity FindWallTile(TileBase tile) => tile && wallByTile.TryGetValue(tile, out var e) ? e : null;

    public static CliffTileEntity FindCliffTile(TileBase tile) => tile && cliffByTile.TryGetValue(tile, out var e) ? e : null;
}
