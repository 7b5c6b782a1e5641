// Stand-in for the Unity engine (UnityEngine): Renderer and SpriteRenderer as holders of what the game
// sets and reads back (sprite, colour, flips, sorting, materials); nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteDrawMode
    {
        Simple,
        Sliced,
        Tiled
    }

    public struct SortingLayer
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int> { { "Default", 0 } };
        static readonly Dictionary<int, string> s_Names = new Dictionary<int, string> { { 0, "Default" } };

        // The project's sorting layers are not known here: each name gets an id on first use,
        // "Default" being 0 as in Unity.
        public static int NameToID(string name)
        {
            if (string.IsNullOrEmpty(name)) return 0;
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                {
                    id = s_Ids.Count;
                    s_Ids[name] = id;
                    s_Names[id] = name;
                }
                return id;
            }
        }

        public static string IDToName(int id)
        {
            lock (s_Ids)
            {
                return s_Names.TryGetValue(id, out string name) ? name : "";
            }
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material m_Material;
        [SerializeField] int m_SortingOrder;
        [SerializeField] int m_SortingLayerID;
        bool m_MaterialInstanced;
        readonly PropertyTable m_PropertyBlock = new PropertyTable();

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public int sortingOrder
        {
            get => m_SortingOrder;
            set => m_SortingOrder = value;
        }

        public int sortingLayerID
        {
            get => m_SortingLayerID;
            set => m_SortingLayerID = value;
        }

        public string sortingLayerName
        {
            get => SortingLayer.IDToName(sortingLayerID);
            set => sortingLayerID = SortingLayer.NameToID(value);
        }

        public Material sharedMaterial
        {
            get => m_Material;
            set
            {
                m_Material = value;
                m_MaterialInstanced = false;
            }
        }

        // As in Unity, the first read gives this renderer its own copy of the shared material.
        public Material material
        {
            get
            {
                if (!m_MaterialInstanced && m_Material != null)
                {
                    m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" };
                    m_MaterialInstanced = true;
                }
                return m_Material;
            }
            set
            {
                m_Material = value;
                m_MaterialInstanced = true;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) m_PropertyBlock.values.Clear();
            else m_PropertyBlock.CopyFrom(properties.m_Properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.m_Properties.CopyFrom(m_PropertyBlock);
        }
    }

    public class SpriteRenderer : Renderer
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_FlipX;
        [SerializeField] bool m_FlipY;
        [SerializeField] SpriteDrawMode m_DrawMode;
        [SerializeField] Vector2 m_Size;

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public bool flipX
        {
            get => m_FlipX;
            set => m_FlipX = value;
        }

        public bool flipY
        {
            get => m_FlipY;
            set => m_FlipY = value;
        }

        public SpriteDrawMode drawMode
        {
            get => m_DrawMode;
            set => m_DrawMode = value;
        }

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                m_Sprite = value;
                // A simple sprite takes its size from the sprite, as in Unity.
                if (drawMode == SpriteDrawMode.Simple && value != null) m_Size = value.bounds.size;
            }
        }

        // The drawn size for sliced and tiled sprites.
        public Vector2 size
        {
            get => m_Size;
            set => m_Size = value;
        }
    }

    /// <summary>
    /// Only the members of Renderer exist here; Unity's TrailRenderer adds its own, such as time
    /// and the trail widths.
    /// </summary>
    public class TrailRenderer : Renderer
    {
    }

    /// <summary>
    /// Only the members of Renderer exist here; Unity's ParticleSystemRenderer adds its own, such
    /// as the render mode.
    /// </summary>
    public class ParticleSystemRenderer : Renderer
    {
    }
}
