// Stand-in for the Unity engine (UnityEngine.UI): Graphic and MaskableGraphic (colour, material, raycast target; no drawing).
using System.Collections;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public enum CanvasUpdate
    {
        Prelayout = 0,
        Layout = 1,
        PostLayout = 2,
        PreRender = 3,
        LatePreRender = 4,
        MaxUpdateValue = 5
    }

    public interface ICanvasElement
    {
        void Rebuild(CanvasUpdate executing);
        Transform transform { get; }
        void LayoutComplete();
        void GraphicUpdateComplete();
        bool IsDestroyed();
    }

    public interface ICanvasRaycastFilter
    {
        bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera);
    }

    public interface IMaterialModifier
    {
        Material GetModifiedMaterial(Material baseMaterial);
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        private static Material s_DefaultUI;

        [SerializeField] protected Material m_Material;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private bool m_RaycastTarget = true;
        [SerializeField] private Vector4 m_RaycastPadding;

        [System.NonSerialized] private Coroutine m_ColorTween;

        public static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultUI == null)
                {
                    s_DefaultUI = new Material(Shader.Find("UI/Default"));
                    s_DefaultUI.name = "Default UI Material";
                }
                return s_DefaultUI;
            }
        }

        public virtual Color color
        {
            get => m_Color;
            set
            {
                if (m_Color == value)
                {
                    return;
                }
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public Vector4 raycastPadding
        {
            get => m_RaycastPadding;
            set => m_RaycastPadding = value;
        }

        public virtual Material defaultMaterial => defaultGraphicMaterial;

        public virtual Material material
        {
            get => m_Material != null ? m_Material : defaultMaterial;
            set
            {
                if (m_Material == value)
                {
                    return;
                }
                m_Material = value;
                SetMaterialDirty();
            }
        }

        /// <summary>
        /// The material after the IMaterialModifier components (masks) on this object.
        /// </summary>
        public virtual Material materialForRendering
        {
            get
            {
                Material m = material;
                foreach (Component c in GetComponents<Component>())
                {
                    if (c is IMaterialModifier mod && (!(c is Behaviour b) || b.isActiveAndEnabled))
                    {
                        m = mod.GetModifiedMaterial(m);
                    }
                }
                return m;
            }
        }

        public virtual Texture mainTexture => material != null ? material.mainTexture : null;

        public RectTransform rectTransform => transform as RectTransform;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer r = GetComponent<CanvasRenderer>();
                if (r == null)
                {
                    r = gameObject.AddComponent<CanvasRenderer>();
                }
                return r;
            }
        }

        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null && c.enabled)
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Drawing order under the canvas: later in the hierarchy draws on top.
        /// </summary>
        public int depth
        {
            // This is computed as the position of this transform in a depth-first walk from the
            // canvas, and every transform counts whether it draws or not (canvas 0, its first
            // child 1, that child's first child 2), whereas Unity takes the CanvasRenderer's
            // absoluteDepth.
            get
            {
                Canvas c = canvas;
                if (c == null)
                {
                    return -1;
                }
                int index = 0;
                return DepthOf(c.transform, transform, ref index) ? index : -1;
            }
        }

        private static bool DepthOf(Transform node, Transform target, ref int index)
        {
            if (node == target)
            {
                return true;
            }
            index++;
            for (int i = 0; i < node.childCount; i++)
            {
                if (DepthOf(node.GetChild(i), target, ref index))
                {
                    return true;
                }
            }
            return false;
        }

        public virtual void SetAllDirty()
        {
            SetLayoutDirty();
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetLayoutDirty()
        {
            if (IsActive())
            {
                LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            }
        }

        /// <summary>
        /// This is empty here, as are SetMaterialDirty and Rebuild, so nothing is queued and no
        /// dirty callback runs, whereas Unity registers the graphic with CanvasUpdateRegistry to
        /// rebuild its mesh or material.
        /// </summary>
        public virtual void SetVerticesDirty()
        {
        }

        public virtual void SetMaterialDirty()
        {
        }

        public virtual void Rebuild(CanvasUpdate update)
        {
        }

        public virtual void LayoutComplete()
        {
        }

        public virtual void GraphicUpdateComplete()
        {
        }

        public virtual void SetNativeSize()
        {
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        protected override void OnDisable()
        {
            if (rectTransform != null)
            {
                LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            }
            base.OnDisable();
        }

        /// <summary>
        /// False when a CanvasGroup above does not block raycasts or a raycast filter refuses the point.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera)
        {
            if (!isActiveAndEnabled)
            {
                return false;
            }
            if (!CanvasGroup.AllowsInteraction(gameObject, true))
            {
                return false;
            }
            for (Transform t = transform; t != null; t = t.parent)
            {
                foreach (Component c in t.GetComponents<Component>())
                {
                    if (c is ICanvasRaycastFilter filter && (!(c is Behaviour b) || b.isActiveAndEnabled))
                    {
                        if (!filter.IsRaycastLocationValid(sp, eventCamera))
                        {
                            return false;
                        }
                    }
                }
                if (t.GetComponent<Canvas>() is Canvas canvasOnT && canvasOnT.enabled && canvasOnT.overrideSorting)
                {
                    break;
                }
            }
            return true;
        }

        public Rect GetPixelAdjustedRect()
        {
            // The rect is returned unchanged, and PixelAdjustPoint below likewise returns the
            // point as given, whereas Unity snaps both to whole pixels when the canvas is pixel
            // perfect.
            return rectTransform.rect;
        }

        public Vector2 PixelAdjustPoint(Vector2 point)
        {
            return point;
        }

        /// <summary>
        /// Fades the renderer's colour (not the color property) over the duration, as Unity does.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        }

        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (canvasRenderer == null || (!useRGB && !useAlpha))
            {
                return;
            }
            Color current = canvasRenderer.GetColor();
            if (current.Equals(targetColor))
            {
                StopColorTween();
                return;
            }
            Color target = new Color(useRGB ? targetColor.r : current.r, useRGB ? targetColor.g : current.g,
                useRGB ? targetColor.b : current.b, useAlpha ? targetColor.a : current.a);
            StopColorTween();
            if (duration <= 0f || !isActiveAndEnabled)
            {
                canvasRenderer.SetColor(target);
                return;
            }
            m_ColorTween = StartCoroutine(ColorTween(current, target, duration, ignoreTimeScale));
        }

        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);
        }

        private void StopColorTween()
        {
            if (m_ColorTween != null)
            {
                StopCoroutine(m_ColorTween);
                m_ColorTween = null;
            }
        }

        private IEnumerator ColorTween(Color from, Color to, float duration, bool ignoreTimeScale)
        {
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += ignoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime;
                canvasRenderer.SetColor(Color.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
                yield return null;
            }
            m_ColorTween = null;
        }

        Transform ICanvasElement.transform => transform;
    }

    public abstract class MaskableGraphic : Graphic, IMaterialModifier
    {
        [SerializeField] private bool m_Maskable = true;

        public class CullStateChangedEvent : Events.UnityEvent<bool>
        {
        }

        [SerializeField] private CullStateChangedEvent m_OnCullStateChanged = new CullStateChangedEvent();

        public CullStateChangedEvent onCullStateChanged
        {
            get => m_OnCullStateChanged;
            set => m_OnCullStateChanged = value;
        }

        public bool maskable
        {
            get => m_Maskable;
            set => m_Maskable = value;
        }

        public bool isMaskingGraphic { get; set; }

        /// <summary>
        /// The base material is returned unchanged, and RecalculateMasking and RecalculateClipping
        /// below do nothing, so maskable and onCullStateChanged have no effect here, whereas Unity
        /// swaps in a stencil material under a Mask and culls or clips under a RectMask2D.
        /// </summary>
        public virtual Material GetModifiedMaterial(Material baseMaterial)
        {
            return baseMaterial;
        }

        public virtual void RecalculateMasking()
        {
        }

        public virtual void RecalculateClipping()
        {
        }
    }
}
