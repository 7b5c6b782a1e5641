// Stand-in for the Unity engine (UnityEngine): Canvas, CanvasGroup, CanvasRenderer, RenderMode (holders, no drawing).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        private static readonly List<Canvas> s_Canvases = new List<Canvas>();

        [SerializeField] private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        [SerializeField] private Camera m_Camera;
        [SerializeField] private float m_PlaneDistance = 100f;
        [SerializeField] private bool m_PixelPerfect;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private float m_ScaleFactor = 1f;
        [SerializeField] private float m_ReferencePixelsPerUnit = 100f;

        public RenderMode renderMode
        {
            get => m_RenderMode;
            set
            {
                m_RenderMode = value;
                SyncRoot();
            }
        }

        public Camera worldCamera
        {
            get => m_Camera;
            set
            {
                m_Camera = value;
                SyncRoot();
            }
        }

        public float planeDistance
        {
            get => m_PlaneDistance;
            set
            {
                m_PlaneDistance = value;
                SyncRoot();
            }
        }

        public float scaleFactor
        {
            get => m_ScaleFactor;
            set
            {
                m_ScaleFactor = Mathf.Max(0.0001f, value);
                SyncRoot();
            }
        }

        public float referencePixelsPerUnit
        {
            get => m_ReferencePixelsPerUnit;
            set => m_ReferencePixelsPerUnit = value;
        }

        public bool pixelPerfect
        {
            get => m_PixelPerfect;
            set => m_PixelPerfect = value;
        }

        public bool overrideSorting
        {
            get => m_OverrideSorting;
            set => m_OverrideSorting = value;
        }

        /// <summary>
        /// A nested canvas without overrideSorting takes its root's order, as in Unity.
        /// </summary>
        public int sortingOrder
        {
            get => isRootCanvas || m_OverrideSorting ? m_SortingOrder : rootCanvas.sortingOrder;
            set => m_SortingOrder = value;
        }

        public int sortingLayerID
        {
            get => m_SortingLayerID;
            set => m_SortingLayerID = value;
        }

        public bool isRootCanvas => ParentCanvas() == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Canvas c = ParentCanvas(); c != null; c = c.ParentCanvas())
                {
                    root = c;
                }
                return root;
            }
        }

        public Rect pixelRect
        {
            get
            {
                RectTransform rt = transform as RectTransform;
                if (rt == null)
                {
                    return new Rect(0f, 0f, Screen.width, Screen.height);
                }
                return new Rect(0f, 0f, rt.rect.width * m_ScaleFactor, rt.rect.height * m_ScaleFactor);
            }
        }

        /// <summary>
        /// Only the root rects are re-synced here, whereas Unity's call also runs the pending
        /// layout and graphic rebuilds.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
            s_Canvases.RemoveAll(c => c == null);
            foreach (Canvas c in s_Canvases.ToArray())
            {
                c.SyncRoot();
            }
        }

        internal override void OnAttached()
        {
            base.OnAttached();
            // An asset's canvas is no screen's: only the scene's canvases are kept, so dropped assets don't stay.
            if (!gameObject.m_IsAsset && !s_Canvases.Contains(this))
            {
                s_Canvases.Add(this);
            }
            SyncRoot();
        }

        internal override void OnDetached()
        {
            s_Canvases.Remove(this);
            base.OnDetached();
        }

        internal override void OnParentChanged()
        {
            base.OnParentChanged();
            SyncRoot();
        }

        private Canvas ParentCanvas()
        {
            Transform t = transform;
            if (t == null)
            {
                return null;
            }
            for (Transform p = t.parent; p != null; p = p.parent)
            {
                Canvas c = p.GetComponent<Canvas>();
                if (c != null && c.enabled)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// A root screen-space canvas covers the screen: an overlay canvas in pixel coordinates, a
        /// camera canvas on the camera's plane.
        /// </summary>
        internal void SyncRoot()
        {
            if (gameObject == null || m_RenderMode == RenderMode.WorldSpace || !isRootCanvas)
            {
                return;
            }
            RectTransform rt = transform as RectTransform;
            if (rt == null)
            {
                return;
            }
            float w = Screen.width;
            float h = Screen.height;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.zero;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w / m_ScaleFactor, h / m_ScaleFactor);
            if (m_RenderMode == RenderMode.ScreenSpaceCamera && m_Camera != null)
            {
                Vector3 center = m_Camera.ScreenToWorldPoint(new Vector3(w * 0.5f, h * 0.5f, m_PlaneDistance));
                Vector3 top = m_Camera.ScreenToWorldPoint(new Vector3(w * 0.5f, h, m_PlaneDistance));
                float worldPerPixel = h > 0 ? (top - center).magnitude / (h * 0.5f) : 1f;
                float s = worldPerPixel * m_ScaleFactor;
                rt.localScale = new Vector3(s, s, s);
                rt.position = center;
                rt.rotation = m_Camera.transform.rotation;
            }
            else
            {
                rt.localScale = new Vector3(m_ScaleFactor, m_ScaleFactor, m_ScaleFactor);
                rt.position = new Vector3(w * 0.5f, h * 0.5f, 0f);
                rt.rotation = Quaternion.identity;
            }
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField] private float m_Alpha = 1f;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private bool m_BlocksRaycasts = true;
        [SerializeField] private bool m_IgnoreParentGroups;

        public float alpha
        {
            get => m_Alpha;
            set => m_Alpha = Mathf.Clamp01(value);
        }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public bool blocksRaycasts
        {
            get => m_BlocksRaycasts;
            set => m_BlocksRaycasts = value;
        }

        public bool ignoreParentGroups
        {
            get => m_IgnoreParentGroups;
            set => m_IgnoreParentGroups = value;
        }

        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera)
        {
            return blocksRaycasts;
        }

        /// <summary>
        /// Walks the enabled groups from go upward until one ignores its parents.
        /// </summary>
        internal static bool AllowsInteraction(GameObject go, bool raycasts)
        {
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled)
                    {
                        continue;
                    }
                    if (raycasts ? !g.m_BlocksRaycasts : !g.m_Interactable)
                    {
                        return false;
                    }
                    if (g.m_IgnoreParentGroups)
                    {
                        return true;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The product of the group alphas from go upward, as the renderer applies it.
        /// </summary>
        internal static float InheritedAlpha(GameObject go)
        {
            float a = 1f;
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled)
                    {
                        continue;
                    }
                    a *= g.m_Alpha;
                    if (g.m_IgnoreParentGroups)
                    {
                        return a;
                    }
                }
            }
            return a;
        }
    }

    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private Material m_Material;
        private Texture m_Texture;

        public bool cull { get; set; }
        public bool cullTransparentMesh { get; set; }
        /// <summary>
        /// These are fixed here: hasMoved is always false and absoluteDepth always -1, whereas
        /// Unity reports whether the element moved and its depth in the draw order.
        /// </summary>
        public bool hasMoved => false;
        public int absoluteDepth => -1;
        public int materialCount { get; set; } = 1;

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;

        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;

        public float GetInheritedAlpha() => m_Color.a * CanvasGroup.InheritedAlpha(gameObject);

        /// <summary>
        /// The index is ignored and a single material is kept, so GetMaterial(index) returns the
        /// last material set for any index, unlike Unity, which holds a material for each index up
        /// to materialCount.
        /// </summary>
        public void SetMaterial(Material material, int index) => m_Material = material;
        public void SetMaterial(Material material, Texture texture)
        {
            m_Material = material;
            m_Texture = texture;
        }
        public Material GetMaterial() => m_Material;
        public Material GetMaterial(int index) => m_Material;

        public void SetTexture(Texture texture) => m_Texture = texture;

        public void Clear()
        {
            m_Material = null;
            m_Texture = null;
        }
    }
}
