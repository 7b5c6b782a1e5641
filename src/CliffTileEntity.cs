using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// A cliff tile by number, as room files store it.
/// </summary>
[CreateAssetMenu(fileName = "CliffTileEntity", menuName = "Tile/CliffTileEntity")]
public class CliffTileEntity : ScriptableObject
{
    public int id;
    public TileBase tile;
}
