// Stand-in for the Unity engine (UnityEngine): Sprite, a rectangle of a texture with a pivot; no drawing.
namespace UnityEngine
{
    public class Sprite : Object
    {
        [SerializeField] Texture2D m_Texture;
        [SerializeField] Rect m_Rect;
        [SerializeField] Vector2 m_Pivot;
        [SerializeField] float m_PixelsPerUnit = 100f;

        public Texture2D texture => m_Texture;

        // The sprite's area on its texture, in pixels.
        public Rect rect => m_Rect;

        // No packing here: the sprite's area on the texture is its rect.
        public Rect textureRect => m_Rect;

        // The pivot in pixels from the rect's bottom-left corner.
        public Vector2 pivot => m_Pivot;

        public float pixelsPerUnit => m_PixelsPerUnit;

        // Local bounds in world units, placed around the pivot as the sprite is drawn.
        public Bounds bounds
        {
            get
            {
                Vector2 size = m_Rect.size / m_PixelsPerUnit;
                Vector2 center = (m_Rect.size * 0.5f - m_Pivot) / m_PixelsPerUnit;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        // pivot is normalised (0..1 of the rect), as in Unity.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite
            {
                m_Texture = texture,
                m_Rect = rect,
                m_Pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                m_PixelsPerUnit = pixelsPerUnit,
                name = texture != null ? texture.name : ""
            };
        }
    }
}
