using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// A wall tile by number, as room files store it, with the tiles a discovered hidden room's wall
/// and roof turn into.
/// </summary>
[CreateAssetMenu(fileName = "WallRoofTileEntity", menuName = "Tile/WallRoofTileEntity")]
public class WallRoofTileEntity : ScriptableObject
{
    public int id;
    public TileBase wallTile;
    public TileBase hiddenWallTile;
    public TileBase hiddenRoofTile;
}
