/*
 * A ScriptableObject asset holding four tile references, named floor, road, water and wall.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

public class GrasslandFloorTheme : ScriptableObject
{
    public TileBase floorTile;
    public TileBase roadTile;
    public TileBase waterTile;
    public TileBase wallTile;
}
