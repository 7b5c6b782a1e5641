// Stand-in for the Unity engine (UnityEngine.Tilemaps): TilemapCollider2D, the collider of the Tilemap on its
// GameObject. Its shape is the tilemap's occupied cells, each a box of one cell, read from the tilemap as it is now
// (a cleared cell no longer blocks); a Physics2D query looks up only the cells under its own area.
using System;
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public class TilemapCollider2D : Collider2D
    {
        internal override bool HasManyShapes => true;

        internal override List<Shape2D> Shapes()
        {
            Tilemap tilemap = GetComponent<Tilemap>();
            if (tilemap == null) return new List<Shape2D>();
            Frame(tilemap, out Vector2 origin, out Vector2 stepX, out Vector2 stepY);
            return CellShapes(tilemap, tilemap.cellBounds.min, tilemap.cellBounds.max, origin, stepX, stepY);
        }

        internal override List<Shape2D> Shapes(Vector2 min, Vector2 max)
        {
            Tilemap tilemap = GetComponent<Tilemap>();
            if (tilemap == null) return new List<Shape2D>();
            Frame(tilemap, out Vector2 origin, out Vector2 stepX, out Vector2 stepY);
            // The cells under the area's corners, and those that just touch it.
            float det = stepX.x * stepY.y - stepX.y * stepY.x;
            if (det == 0f) return new List<Shape2D>();
            float uMin = float.MaxValue, uMax = float.MinValue, vMin = float.MaxValue, vMax = float.MinValue;
            void Corner(float x, float y)
            {
                float dx = x - origin.x, dy = y - origin.y;
                float u = (dx * stepY.y - dy * stepY.x) / det, v = (stepX.x * dy - stepX.y * dx) / det;
                uMin = Math.Min(uMin, u);
                uMax = Math.Max(uMax, u);
                vMin = Math.Min(vMin, v);
                vMax = Math.Max(vMax, v);
            }
            Corner(min.x, min.y);
            Corner(max.x, max.y);
            Corner(min.x, max.y);
            Corner(max.x, min.y);
            const float touch = 0.001f;
            BoundsInt cells = tilemap.cellBounds;
            Vector3Int from = new Vector3Int(Math.Max(cells.min.x, Mathf.FloorToInt(uMin - touch)), Math.Max(cells.min.y, Mathf.FloorToInt(vMin - touch)), 0);
            Vector3Int to = new Vector3Int(Math.Min(cells.max.x, Mathf.FloorToInt(uMax + touch) + 1), Math.Min(cells.max.y, Mathf.FloorToInt(vMax + touch) + 1), 0);
            return CellShapes(tilemap, from, to, origin, stepX, stepY);
        }

        internal override void WorldBounds(out Vector2 min, out Vector2 max)
        {
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            Tilemap tilemap = GetComponent<Tilemap>();
            if (tilemap == null) return;
            BoundsInt cells = tilemap.cellBounds;
            if (cells.size.x <= 0 || cells.size.y <= 0) return;
            Frame(tilemap, out Vector2 origin, out Vector2 stepX, out Vector2 stepY);
            foreach (Vector2Int c in new[] { new Vector2Int(cells.min.x, cells.min.y), new Vector2Int(cells.max.x, cells.max.y), new Vector2Int(cells.min.x, cells.max.y), new Vector2Int(cells.max.x, cells.min.y) })
            {
                Vector2 p = origin + stepX * c.x + stepY * c.y;
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
        }

        // The world corner of cell (0, 0) and the world steps of one cell along x and along y.
        void Frame(Tilemap tilemap, out Vector2 origin, out Vector2 stepX, out Vector2 stepY)
        {
            Vector3 size = tilemap.cellSize;
            Vector3 position = transform.position, scale = transform.lossyScale;
            Quaternion rotation = transform.rotation;
            origin = position + rotation * Vector3.Scale(scale, offset);
            stepX = rotation * Vector3.Scale(scale, new Vector3(size.x, 0f, 0f));
            stepY = rotation * Vector3.Scale(scale, new Vector3(0f, size.y, 0f));
        }

        // A box for each cell from..to (to excluded) that holds a tile.
        static List<Shape2D> CellShapes(Tilemap tilemap, Vector3Int from, Vector3Int to, Vector2 origin, Vector2 stepX, Vector2 stepY)
        {
            List<Shape2D> list = new List<Shape2D>();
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
