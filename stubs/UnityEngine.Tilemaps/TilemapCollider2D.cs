// Stand-in for the Unity engine (UnityEngine.Tilemaps): TilemapCollider2D, the collider of the Tilemap on its
// GameObject. Its shape is the tilemap's occupied cells, each a box of one cell, read from the tilemap as it is now
// (a cleared cell no longer blocks); a Physics2D query looks up only the cells under its own area.
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public class TilemapCollider2D : Collider2D
    {
        internal override bool HasManyShapes => true;

        internal override List<Shape2D> Shapes()
        {
            Tilemap tilemap = GetComponent<Tilemap>();
            return tilemap != null ? CellShapes(tilemap, tilemap.cellBounds.min, tilemap.cellBounds.max) : new List<Shape2D>();
        }

        internal override List<Shape2D> Shapes(Vector2 min, Vector2 max)
        {
            Tilemap tilemap = GetComponent<Tilemap>();
            if (tilemap == null) return new List<Shape2D>();
            Vector3Int a = tilemap.LocalToCell(transform.InverseTransformPoint(min) - (Vector3)offset);
            Vector3Int b = tilemap.LocalToCell(transform.InverseTransformPoint(max) - (Vector3)offset);
            BoundsInt cells = tilemap.cellBounds;
            // One cell more on each side, for the cells that just touch the area.
            Vector3Int from = Vector3Int.Max(Vector3Int.Min(a, b) - Vector3Int.one, cells.min);
            Vector3Int to = Vector3Int.Min(Vector3Int.Max(a, b) + Vector3Int.one * 2, cells.max);
            return CellShapes(tilemap, from, to);
        }

        internal override void WorldBounds(out Vector2 min, out Vector2 max)
        {
            Tilemap tilemap = GetComponent<Tilemap>();
            BoundsInt cells = tilemap != null ? tilemap.cellBounds : default;
            if (tilemap == null || cells.size.x <= 0 || cells.size.y <= 0)
            {
                min = new Vector2(float.MaxValue, float.MaxValue);
                max = new Vector2(float.MinValue, float.MinValue);
                return;
            }
            Vector2 p = WorldPoint(tilemap.CellToLocal(cells.min)), q = WorldPoint(tilemap.CellToLocal(cells.max));
            min = Vector2.Min(p, q);
            max = Vector2.Max(p, q);
        }

        // A box for each cell from..to (to excluded) that holds a tile.
        List<Shape2D> CellShapes(Tilemap tilemap, Vector3Int from, Vector3Int to)
        {
            List<Shape2D> list = new List<Shape2D>();
            Vector2 origin = WorldPoint(tilemap.CellToLocal(Vector3Int.zero));
            Vector2 stepX = WorldPoint(tilemap.CellToLocal(new Vector3Int(1, 0, 0))) - origin;
            Vector2 stepY = WorldPoint(tilemap.CellToLocal(new Vector3Int(0, 1, 0))) - origin;
            for (int y = from.y; y < to.y; y++)
            {
                for (int x = from.x; x < to.x; x++)
                {
                    if (!tilemap.HasTile(new Vector3Int(x, y, 0))) continue;
                    Vector2 corner = origin + stepX * x + stepY * y;
                    list.Add(new Shape2D { Points = new[] { corner, corner + stepX, corner + stepX + stepY, corner + stepY }, Radius = 0f });
                }
            }
            return list;
        }
    }
}
