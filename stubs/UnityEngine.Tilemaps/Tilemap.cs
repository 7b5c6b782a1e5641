// Stand-in for the Unity engine (UnityEngine.Tilemaps): Grid, Tilemap and tiles. A tilemap holds the tile at
// each cell and maps cells to world positions through its Grid's cell size and its own transform; nothing is
// drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        public Vector3 cellSize => LayoutCellSize;

        internal virtual Vector3 LayoutCellSize => new Vector3(1f, 1f, 0f);

        public Vector3 CellToLocal(Vector3Int cellPosition)
        {
            return Vector3.Scale(new Vector3(cellPosition.x, cellPosition.y, cellPosition.z), cellSize);
        }

        public Vector3Int LocalToCell(Vector3 localPosition)
        {
            Vector3 pitch = cellSize;
            return new Vector3Int(
                Mathf.FloorToInt(localPosition.x / pitch.x),
                Mathf.FloorToInt(localPosition.y / pitch.y),
                pitch.z == 0f ? 0 : Mathf.FloorToInt(localPosition.z / pitch.z));
        }

        public Vector3 CellToWorld(Vector3Int cellPosition) => transform.TransformPoint(CellToLocal(cellPosition));

        public Vector3Int WorldToCell(Vector3 worldPosition) => LocalToCell(transform.InverseTransformPoint(worldPosition));
    }

    public class Grid : GridLayout
    {
        [SerializeField] Vector3 m_CellSize = new Vector3(1f, 1f, 0f);

        public new Vector3 cellSize
        {
            get => m_CellSize;
            set => m_CellSize = value;
        }

        internal override Vector3 LayoutCellSize => cellSize;
    }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject
    {
    }

    /// <summary>
    /// Only sprite and colour are kept here, whereas Unity's Tile also has a transform matrix,
    /// flags, an instantiated game object and a collider type.
    /// </summary>
    public class Tile : TileBase
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Tilemap : GridLayout, ISerializationCallbackReceiver
    {
        // The tiles as saved (in data, and through Instantiate): cell positions and their tiles, index by index.
        [SerializeField] List<Vector3Int> m_TilePositions = new List<Vector3Int>();
        [SerializeField] List<TileBase> m_TileAssets = new List<TileBase>();
        [SerializeField] BoundsInt m_CellBounds;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Vector3 m_TileAnchor = new Vector3(0.5f, 0.5f, 0f);
        readonly Dictionary<Vector3Int, TileBase> m_Tiles = new Dictionary<Vector3Int, TileBase>();

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        // Where a tile's sprite sits in its cell: the centre by default.
        public Vector3 tileAnchor
        {
            get => m_TileAnchor;
            set => m_TileAnchor = value;
        }

        public Grid layoutGrid => GetComponentInParent<Grid>();

        internal override Vector3 LayoutCellSize => layoutGrid != null ? layoutGrid.cellSize : new Vector3(1f, 1f, 0f);

        // Grows as tiles are set; shrinks only on CompressBounds, as in Unity.
        public BoundsInt cellBounds => m_CellBounds;

        public TileBase GetTile(Vector3Int position) => m_Tiles.TryGetValue(position, out TileBase tile) ? tile : null;

        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;

        public bool HasTile(Vector3Int position) => m_Tiles.ContainsKey(position);

        public void SetTile(Vector3Int position, TileBase tile)
        {
            if (tile == null)
            {
                m_Tiles.Remove(position);
                return;
            }
            m_Tiles[position] = tile;
            Encapsulate(position);
        }

        public void SetTiles(Vector3Int[] positionArray, TileBase[] tileArray)
        {
            for (int i = 0; i < positionArray.Length && i < tileArray.Length; i++) SetTile(positionArray[i], tileArray[i]);
        }

        public void ClearAllTiles()
        {
            m_Tiles.Clear();
            m_CellBounds = default;
        }

        public void CompressBounds()
        {
            bool first = true;
            m_CellBounds = default;
            foreach (Vector3Int position in m_Tiles.Keys)
            {
                if (first)
                {
                    m_CellBounds = new BoundsInt(position, Vector3Int.one);
                    first = false;
                }
                else
                {
                    Encapsulate(position);
                }
            }
        }

        // Redraws tiles in Unity; nothing is drawn here.
        public void RefreshAllTiles()
        {
        }

        public Vector3 GetCellCenterLocal(Vector3Int position)
        {
            return CellToLocal(position) + Vector3.Scale(tileAnchor, cellSize);
        }

        public Vector3 GetCellCenterWorld(Vector3Int position) => transform.TransformPoint(GetCellCenterLocal(position));

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
            m_TilePositions.Clear();
            m_TileAssets.Clear();
            foreach (KeyValuePair<Vector3Int, TileBase> kv in m_Tiles)
            {
                m_TilePositions.Add(kv.Key);
                m_TileAssets.Add(kv.Value);
            }
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            m_Tiles.Clear();
            for (int i = 0; i < m_TilePositions.Count && i < m_TileAssets.Count; i++)
            {
                if (m_TileAssets[i] != null) m_Tiles[m_TilePositions[i]] = m_TileAssets[i];
            }
        }

        void Encapsulate(Vector3Int position)
        {
            if (m_CellBounds.size == Vector3Int.zero)
            {
                m_CellBounds = new BoundsInt(position, Vector3Int.one);
                return;
            }
            Vector3Int min = Vector3Int.Min(m_CellBounds.min, position);
            Vector3Int max = Vector3Int.Max(m_CellBounds.max, position + Vector3Int.one);
            m_CellBounds = new BoundsInt(min, max - min);
        }
    }
}
