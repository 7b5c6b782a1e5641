// Stand-in for the Unity engine (UnityEngine.UI): Image and RawImage (sprite, fill, uv; no drawing).
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic, ILayoutElement, ICanvasRaycastFilter
    {
        public enum Type
        {
            Simple = 0,
            Sliced = 1,
            Tiled = 2,
            Filled = 3
        }

        public enum FillMethod
        {
            Horizontal = 0,
            Vertical = 1,
            Radial90 = 2,
            Radial180 = 3,
            Radial360 = 4
        }

        public enum OriginHorizontal
        {
            Left,
            Right
        }

        public enum OriginVertical
        {
            Bottom,
            Top
        }

        public enum Origin90
        {
            BottomLeft,
            TopLeft,
            TopRight,
            BottomRight
        }

        public enum Origin180
        {
            Bottom,
            Left,
            Top,
            Right
        }

        public enum Origin360
        {
            Bottom,
            Right,
            Top,
            Left
        }

        [SerializeField] private Sprite m_Sprite;
        [System.NonSerialized] private Sprite m_OverrideSprite;
        [SerializeField] private Type m_Type = Type.Simple;
        [SerializeField] private bool m_PreserveAspect;
        [SerializeField] private bool m_FillCenter = true;
        [SerializeField] private FillMethod m_FillMethod = FillMethod.Radial360;
        [SerializeField] private float m_FillAmount = 1f;
        [SerializeField] private bool m_FillClockwise = true;
        [SerializeField] private int m_FillOrigin;
        [SerializeField] private bool m_UseSpriteMesh;
        [SerializeField] private float m_PixelsPerUnitMultiplier = 1f;
        private float m_AlphaHitTestMinimumThreshold;

        public Sprite sprite
        {
            get => m_Sprite;
            set
            {
                if (m_Sprite == value)
                {
                    return;
                }
                m_Sprite = value;
                SetAllDirty();
            }
        }

        public Sprite overrideSprite
        {
            get => activeSprite;
            set
            {
                m_OverrideSprite = value;
                SetAllDirty();
            }
        }

        private Sprite activeSprite => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;

        public Type type
        {
            get => m_Type;
            set
            {
                m_Type = value;
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// This and the fill setters below only store the value; Unity's setters also mark the
        /// vertices dirty.
        /// </summary>
        public bool preserveAspect
        {
            get => m_PreserveAspect;
            set => m_PreserveAspect = value;
        }

        public bool fillCenter
        {
            get => m_FillCenter;
            set => m_FillCenter = value;
        }

        public FillMethod fillMethod
        {
            get => m_FillMethod;
            set
            {
                m_FillMethod = value;
                m_FillOrigin = 0;
            }
        }

        /// <summary>
        /// Clamped to [0, 1] as in Unity.
        /// </summary>
        public float fillAmount
        {
            get => m_FillAmount;
            set => m_FillAmount = Mathf.Clamp01(value);
        }

        public bool fillClockwise
        {
            get => m_FillClockwise;
            set => m_FillClockwise = value;
        }

        public int fillOrigin
        {
            get => m_FillOrigin;
            set => m_FillOrigin = value;
        }

        public bool useSpriteMesh
        {
            get => m_UseSpriteMesh;
            set => m_UseSpriteMesh = value;
        }

        public float pixelsPerUnitMultiplier
        {
            get => m_PixelsPerUnitMultiplier;
            set => m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value);
        }

        public float alphaHitTestMinimumThreshold
        {
            get => m_AlphaHitTestMinimumThreshold;
            set => m_AlphaHitTestMinimumThreshold = value;
        }

        /// <summary>
        /// This is always false here; Unity reports true when the active sprite has a nonzero
        /// border.
        /// </summary>
        public bool hasBorder => false;

        public override Texture mainTexture
        {
            get
            {
                Sprite s = activeSprite;
                if (s != null)
                {
                    return s.texture;
                }
                // With neither a sprite nor a material texture this gives null, where Unity falls
                // back to its white texture.
                return material != null ? material.mainTexture : null;
            }
        }

        /// <summary>
        /// Sprite pixels per UI unit: the sprite's pixelsPerUnit over the canvas's reference.
        /// </summary>
        public float pixelsPerUnit
        {
            get
            {
                float spritePixelsPerUnit = activeSprite != null ? activeSprite.pixelsPerUnit : 100f;
                Canvas c = canvas;
                float referencePixelsPerUnit = c != null ? c.referencePixelsPerUnit : 100f;
                // The multiplier is folded in here, so SetNativeSize and the preferred sizes
                // shrink with it; Unity's pixelsPerUnit leaves it out, and only
                // multipliedPixelsPerUnit applies it.
                return spritePixelsPerUnit / referencePixelsPerUnit * m_PixelsPerUnitMultiplier;
            }
        }

        public override void SetNativeSize()
        {
            Sprite s = activeSprite;
            if (s == null || rectTransform == null)
            {
                return;
            }
            float w = s.rect.width / pixelsPerUnit;
            float h = s.rect.height / pixelsPerUnit;
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
            SetAllDirty();
        }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        public virtual float minWidth => 0f;
        public virtual float minHeight => 0f;

        /// <summary>
        /// The whole sprite rect is used for every image type; for Sliced and Tiled, Unity uses the
        /// sprite's minimum size from its border instead.
        /// </summary>
        public virtual float preferredWidth => activeSprite == null ? 0f : activeSprite.rect.width / pixelsPerUnit;

        public virtual float preferredHeight => activeSprite == null ? 0f : activeSprite.rect.height / pixelsPerUnit;

        public virtual float flexibleWidth => -1f;
        public virtual float flexibleHeight => -1f;
        public virtual int layoutPriority => 0;

        public virtual bool IsRaycastLocationValid(Vector2 screenPoint, Camera eventCamera)
        {
            // No pixels are read; alpha hit testing passes every point.
            return true;
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField] private Texture m_Texture;
        [SerializeField] private Rect m_UVRect = new Rect(0f, 0f, 1f, 1f);

        public override Texture mainTexture
        {
            get
            {
                if (m_Texture == null)
                {
                    // This gives null when neither a texture nor a material texture is set, where
                    // Unity returns its white texture.
                    return material != null ? material.mainTexture : null;
                }
                return m_Texture;
            }
        }

        public Texture texture
        {
            get => m_Texture;
            set
            {
                if (m_Texture == value)
                {
                    return;
                }
                m_Texture = value;
                SetVerticesDirty();
                SetMaterialDirty();
            }
        }

        public Rect uvRect
        {
            get => m_UVRect;
            set => m_UVRect = value;
        }

        public override void SetNativeSize()
        {
            Texture tex = mainTexture;
            if (tex == null || rectTransform == null)
            {
                return;
            }
            int w = Mathf.RoundToInt(tex.width * uvRect.width);
            int h = Mathf.RoundToInt(tex.height * uvRect.height);
            rectTransform.anchorMax = rectTransform.anchorMin;
            rectTransform.sizeDelta = new Vector2(w, h);
        }
    }
}
