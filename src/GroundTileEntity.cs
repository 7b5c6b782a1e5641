using UnityEngine;
using UnityEngine.Tilemaps;

/// <summary>
/// A ground tile by number, as room files store it, and what kind of ground it is.
/// </summary>
[CreateAssetMenu(fileName = "GroundTileEntity", menuName = "Tile/GroundTileEntity")]
public class GroundTileEntity : ScriptableObject
{
    public enum Type
    {
        Normal,
        Pit,
        Water
    }

    public int id;
    public TileBase tile;
    public Type type = Type.Normal;
}
