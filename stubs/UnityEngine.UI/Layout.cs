// Stand-in for the Unity engine (UnityEngine.UI): the auto layout (layout elements, layout groups, ContentSizeFitter,
// LayoutRebuilder, LayoutUtility), computed for real so sizes read back after a rebuild are the laid-out ones.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutElement
    {
        void CalculateLayoutInputHorizontal();
        void CalculateLayoutInputVertical();
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutGroup : ILayoutController
    {
    }

    public interface ILayoutSelfController : ILayoutController
    {
    }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;
        [SerializeField] private int m_LayoutPriority = 1;

        /// <summary>
        /// Every setter here marks a rebuild even when the value is unchanged; Unity's setters mark
        /// only on a change.
        /// </summary>
        public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; SetDirty(); } }
        public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; SetDirty(); } }
        public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; SetDirty(); } }
        public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; SetDirty(); } }
        public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
        public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; SetDirty(); } }
        public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; SetDirty(); } }
        public virtual int layoutPriority { get => m_LayoutPriority; set { m_LayoutPriority = value; SetDirty(); } }

        public virtual void CalculateLayoutInputHorizontal()
        {
        }

        public virtual void CalculateLayoutInputVertical()
        {
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty();
            base.OnDisable();
        }

        protected void SetDirty()
        {
            if (IsActive())
            {
                LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
            }
        }
    }

    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        [SerializeField] protected RectOffset m_Padding = new RectOffset();

        [NonSerialized] private readonly List<RectTransform> m_RectChildren = new List<RectTransform>();

        private Vector2 m_TotalMinSize = Vector2.zero;
        private Vector2 m_TotalPreferredSize = Vector2.zero;
        private Vector2 m_TotalFlexibleSize = Vector2.zero;

        public RectOffset padding
        {
            get => m_Padding;
            set
            {
                m_Padding = value;
                SetDirty();
            }
        }

        protected RectTransform rectTransform => transform as RectTransform;

        protected List<RectTransform> rectChildren => m_RectChildren;

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            for (int i = 0; i < rectTransform.childCount; i++)
            {
                RectTransform rect = rectTransform.GetChild(i) as RectTransform;
                if (rect == null || !rect.gameObject.activeInHierarchy)
                {
                    continue;
                }
                ILayoutIgnorer ignorer = rect.GetComponent<ILayoutIgnorer>();
                if (ignorer != null && (!(ignorer is Behaviour b) || b.isActiveAndEnabled) && ignorer.ignoreLayout)
                {
                    continue;
                }
                m_RectChildren.Add(rect);
            }
        }

        public abstract void CalculateLayoutInputVertical();

        public virtual float minWidth => GetTotalMinSize(0);
        public virtual float preferredWidth => GetTotalPreferredSize(0);
        public virtual float flexibleWidth => GetTotalFlexibleSize(0);
        public virtual float minHeight => GetTotalMinSize(1);
        public virtual float preferredHeight => GetTotalPreferredSize(1);
        public virtual float flexibleHeight => GetTotalFlexibleSize(1);
        public virtual int layoutPriority => 0;

        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected float GetTotalMinSize(int axis) => axis == 0 ? m_TotalMinSize.x : m_TotalMinSize.y;
        protected float GetTotalPreferredSize(int axis) => axis == 0 ? m_TotalPreferredSize.x : m_TotalPreferredSize.y;
        protected float GetTotalFlexibleSize(int axis) => axis == 0 ? m_TotalFlexibleSize.x : m_TotalFlexibleSize.y;

        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            if (axis == 0)
            {
                m_TotalMinSize.x = totalMin;
                m_TotalPreferredSize.x = totalPreferred;
                m_TotalFlexibleSize.x = totalFlexible;
            }
            else
            {
                m_TotalMinSize.y = totalMin;
                m_TotalPreferredSize.y = totalPreferred;
                m_TotalFlexibleSize.y = totalFlexible;
            }
        }

        /// <summary>
        /// Places a child along one axis: pos is the inset from the left (axis 0) or top (axis 1) edge.
        /// </summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null)
            {
                return;
            }
            rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }

        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos)
        {
            if (rect == null)
            {
                return;
            }
            float size = axis == 0 ? rect.rect.width : rect.rect.height;
            rect.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty();
            base.OnDisable();
        }

        /// <summary>
        /// Here only enabling, disabling and the property setters call this. Unity's group also
        /// marks itself when children are added or removed and when its rect resizes, so here such
        /// changes need an explicit MarkLayoutForRebuild or ForceRebuildLayoutImmediate.
        /// </summary>
        protected void SetDirty()
        {
            if (IsActive())
            {
                LayoutRebuilder.MarkLayoutForRebuild(rectTransform);
            }
        }

        protected void SetProperty<T>(ref T currentValue, T newValue)
        {
            if (EqualityComparer<T>.Default.Equals(currentValue, newValue))
            {
                return;
            }
            currentValue = newValue;
            SetDirty();
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] protected float m_Spacing;
        [SerializeField] protected bool m_ChildForceExpandWidth = true;
        [SerializeField] protected bool m_ChildForceExpandHeight = true;
        [SerializeField] protected bool m_ChildControlWidth = true;
        [SerializeField] protected bool m_ChildControlHeight = true;
        [SerializeField] protected bool m_ChildScaleWidth;
        [SerializeField] protected bool m_ChildScaleHeight;
        [SerializeField] protected bool m_ReverseArrangement;

        public float spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => SetProperty(ref m_ChildForceExpandWidth, value); }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => SetProperty(ref m_ChildForceExpandHeight, value); }
        public bool childControlWidth { get => m_ChildControlWidth; set => SetProperty(ref m_ChildControlWidth, value); }
        public bool childControlHeight { get => m_ChildControlHeight; set => SetProperty(ref m_ChildControlHeight, value); }
        public bool childScaleWidth { get => m_ChildScaleWidth; set => SetProperty(ref m_ChildScaleWidth, value); }
        public bool childScaleHeight { get => m_ChildScaleHeight; set => SetProperty(ref m_ChildScaleHeight, value); }
        public bool reverseArrangement { get => m_ReverseArrangement; set => SetProperty(ref m_ReverseArrangement, value); }

        private float Inset(int axis) => axis == 0 ? padding.left : padding.top;
        private float PaddingTotal(int axis) => axis == 0 ? padding.horizontal : padding.vertical;

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            float combinedPadding = PaddingTotal(axis);
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;

            float totalMin = combinedPadding;
            float totalPreferred = combinedPadding;
            float totalFlexible = 0f;

            bool alongOtherAxis = isVertical ^ (axis == 1);
            int count = rectChildren.Count;
            for (int i = 0; i < count; i++)
            {
                RectTransform child = rectChildren[i];
                GetChildSizes(child, axis, controlSize, childForceExpandSize, out float min, out float preferred, out float flexible);
                if (useScale)
                {
                    float scale = axis == 0 ? child.localScale.x : child.localScale.y;
                    min *= scale;
                    preferred *= scale;
                    flexible *= scale;
                }
                if (alongOtherAxis)
                {
                    totalMin = Mathf.Max(min + combinedPadding, totalMin);
                    totalPreferred = Mathf.Max(preferred + combinedPadding, totalPreferred);
                    totalFlexible = Mathf.Max(flexible, totalFlexible);
                }
                else
                {
                    totalMin += min + m_Spacing;
                    totalPreferred += preferred + m_Spacing;
                    totalFlexible += flexible;
                }
            }

            if (!alongOtherAxis && count > 0)
            {
                totalMin -= m_Spacing;
                totalPreferred -= m_Spacing;
            }
            totalPreferred = Mathf.Max(totalMin, totalPreferred);
            SetLayoutInputForAxis(totalMin, totalPreferred, totalFlexible, axis);
        }

        /// <summary>
        /// Children are always placed from the left or top padding on both axes. Unity shifts them
        /// by childAlignment when they do not fill the group, and this stub has no alignment.
        /// </summary>
        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = axis == 0 ? rectTransform.rect.width : rectTransform.rect.height;
            bool controlSize = axis == 0 ? m_ChildControlWidth : m_ChildControlHeight;
            bool useScale = axis == 0 ? m_ChildScaleWidth : m_ChildScaleHeight;
            bool childForceExpandSize = axis == 0 ? m_ChildForceExpandWidth : m_ChildForceExpandHeight;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            int count = rectChildren.Count;

            if (alongOtherAxis)
            {
                float innerSize = size - PaddingTotal(axis);
                for (int i = 0; i < count; i++)
                {
                    RectTransform child = rectChildren[m_ReverseArrangement ? count - 1 - i : i];
                    GetChildSizes(child, axis, controlSize, childForceExpandSize, out float min, out float preferred, out float flexible);
                    float scaleFactor = useScale ? (axis == 0 ? child.localScale.x : child.localScale.y) : 1f;
                    float requiredSpace = Mathf.Clamp(innerSize, min, flexible > 0 ? size : preferred);
                    float startOffset = Inset(axis);
                    if (controlSize)
                    {
                        SetChildAlongAxis(child, axis, startOffset, requiredSpace / scaleFactor);
                    }
                    else
                    {
                        SetChildAlongAxis(child, axis, startOffset);
                    }
                }
                return;
            }

            float pos = Inset(axis);
            float itemFlexibleMultiplier = 0f;
            float surplusSpace = size - GetTotalPreferredSize(axis);
            float minMaxLerp = 0f;
            // With spare space and flexible children, minMaxLerp stays 0, so each child grows from
            // its min rather than its preferred size, where Unity clamps the lerp to 1. For one
            // child with min 10, preferred 30 and flexible 1 in a size of 100: surplus 70, so 10 +
            // 70 = 80 here but 30 + 70 = 100 in Unity.
            if (surplusSpace > 0)
            {
                if (GetTotalFlexibleSize(axis) > 0)
                {
                    itemFlexibleMultiplier = surplusSpace / GetTotalFlexibleSize(axis);
                }
            }
            else if (GetTotalMinSize(axis) != GetTotalPreferredSize(axis))
            {
                minMaxLerp = Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis)));
            }
            else
            {
                minMaxLerp = 1f;
            }
            if (surplusSpace > 0 && itemFlexibleMultiplier == 0f)
            {
                minMaxLerp = 1f;
            }

            for (int i = 0; i < count; i++)
            {
                RectTransform child = rectChildren[m_ReverseArrangement ? count - 1 - i : i];
                GetChildSizes(child, axis, controlSize, childForceExpandSize, out float min, out float preferred, out float flexible);
                float scaleFactor = useScale ? (axis == 0 ? child.localScale.x : child.localScale.y) : 1f;
                float childSize = Mathf.Lerp(min, preferred, minMaxLerp);
                childSize += flexible * itemFlexibleMultiplier;
                if (controlSize)
                {
                    SetChildAlongAxis(child, axis, pos, childSize);
                }
                else
                {
                    SetChildAlongAxis(child, axis, pos);
                    childSize = axis == 0 ? child.rect.width : child.rect.height;
                }
                pos += childSize * scaleFactor + m_Spacing;
            }
        }

        private void GetChildSizes(RectTransform child, int axis, bool controlSize, bool childForceExpand,
            out float min, out float preferred, out float flexible)
        {
            if (!controlSize)
            {
                // Uncontrolled children report their current rect size; Unity reads sizeDelta on
                // the axis, which differs for children stretched by their anchors.
                min = axis == 0 ? child.rect.width : child.rect.height;
                preferred = min;
                flexible = 0f;
            }
            else
            {
                min = LayoutUtility.GetMinSize(child, axis);
                preferred = LayoutUtility.GetPreferredSize(child, axis);
                flexible = LayoutUtility.GetFlexibleSize(child, axis);
            }
            if (childForceExpand)
            {
                flexible = Mathf.Max(flexible, 1f);
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, false);
        }

        public override void CalculateLayoutInputVertical()
        {
            CalcAlongAxis(1, false);
        }

        public override void SetLayoutHorizontal()
        {
            SetChildrenAlongAxis(0, false);
        }

        public override void SetLayoutVertical()
        {
            SetChildrenAlongAxis(1, false);
        }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            CalcAlongAxis(0, true);
        }

        public override void CalculateLayoutInputVertical()
        {
            CalcAlongAxis(1, true);
        }

        public override void SetLayoutHorizontal()
        {
            SetChildrenAlongAxis(0, true);
        }

        public override void SetLayoutVertical()
        {
            SetChildrenAlongAxis(1, true);
        }
    }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner
        {
            UpperLeft = 0,
            UpperRight = 1,
            LowerLeft = 2,
            LowerRight = 3
        }

        public enum Axis
        {
            Horizontal = 0,
            Vertical = 1
        }

        public enum Constraint
        {
            Flexible = 0,
            FixedColumnCount = 1,
            FixedRowCount = 2
        }

        [SerializeField] protected Corner m_StartCorner = Corner.UpperLeft;
        [SerializeField] protected Axis m_StartAxis = Axis.Horizontal;
        [SerializeField] protected Vector2 m_CellSize = new Vector2(100, 100);
        [SerializeField] protected Vector2 m_Spacing = Vector2.zero;
        [SerializeField] protected Constraint m_Constraint = Constraint.Flexible;
        [SerializeField] protected int m_ConstraintCount = 2;

        public Corner startCorner { get => m_StartCorner; set => SetProperty(ref m_StartCorner, value); }
        public Axis startAxis { get => m_StartAxis; set => SetProperty(ref m_StartAxis, value); }
        public Vector2 cellSize { get => m_CellSize; set => SetProperty(ref m_CellSize, value); }
        public Vector2 spacing { get => m_Spacing; set => SetProperty(ref m_Spacing, value); }
        public Constraint constraint { get => m_Constraint; set => SetProperty(ref m_Constraint, value); }
        public int constraintCount { get => m_ConstraintCount; set => SetProperty(ref m_ConstraintCount, Mathf.Max(1, value)); }

        public override void CalculateLayoutInputHorizontal()
        {
            base.CalculateLayoutInputHorizontal();
            int minColumns;
            int preferredColumns;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                minColumns = preferredColumns = m_ConstraintCount;
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                minColumns = preferredColumns = Mathf.CeilToInt(rectChildren.Count / (float)m_ConstraintCount - 0.001f);
            }
            else
            {
                minColumns = 1;
                preferredColumns = Mathf.CeilToInt(Mathf.Sqrt(rectChildren.Count));
            }
            SetLayoutInputForAxis(
                padding.horizontal + (cellSize.x + spacing.x) * minColumns - spacing.x,
                padding.horizontal + (cellSize.x + spacing.x) * preferredColumns - spacing.x,
                -1, 0);
        }

        public override void CalculateLayoutInputVertical()
        {
            int minRows;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                minRows = Mathf.CeilToInt(rectChildren.Count / (float)m_ConstraintCount - 0.001f);
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                minRows = m_ConstraintCount;
            }
            else
            {
                float width = rectTransform.rect.width;
                int cellCountX = Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                minRows = Mathf.CeilToInt(rectChildren.Count / (float)cellCountX);
            }
            float minSpace = padding.vertical + (cellSize.y + spacing.y) * minRows - spacing.y;
            SetLayoutInputForAxis(minSpace, minSpace, -1, 1);
        }

        public override void SetLayoutHorizontal()
        {
            SetCellsAlongAxis(0);
        }

        public override void SetLayoutVertical()
        {
            SetCellsAlongAxis(1);
        }

        private void SetCellsAlongAxis(int axis)
        {
            int count = rectChildren.Count;
            if (axis == 0)
            {
                // The first pass only sizes the cells.
                foreach (RectTransform rect in rectChildren)
                {
                    rect.anchorMin = Vector2.up;
                    rect.anchorMax = Vector2.up;
                    rect.sizeDelta = cellSize;
                }
                return;
            }

            float width = rectTransform.rect.size.x;
            float height = rectTransform.rect.size.y;
            int cellCountX;
            int cellCountY;
            if (m_Constraint == Constraint.FixedColumnCount)
            {
                cellCountX = m_ConstraintCount;
                cellCountY = count > cellCountX ? count / cellCountX + (count % cellCountX > 0 ? 1 : 0) : 1;
            }
            else if (m_Constraint == Constraint.FixedRowCount)
            {
                cellCountY = m_ConstraintCount;
                cellCountX = count > cellCountY ? count / cellCountY + (count % cellCountY > 0 ? 1 : 0) : 1;
            }
            else
            {
                cellCountX = cellSize.x + spacing.x <= 0 ? int.MaxValue
                    : Mathf.Max(1, Mathf.FloorToInt((width - padding.horizontal + spacing.x + 0.001f) / (cellSize.x + spacing.x)));
                cellCountY = cellSize.y + spacing.y <= 0 ? int.MaxValue
                    : Mathf.Max(1, Mathf.FloorToInt((height - padding.vertical + spacing.y + 0.001f) / (cellSize.y + spacing.y)));
            }

            int cornerX = (int)startCorner % 2;
            int cornerY = (int)startCorner / 2;
            int cellsPerMainAxis;
            int actualCellCountX;
            int actualCellCountY;
            if (startAxis == Axis.Horizontal)
            {
                cellsPerMainAxis = cellCountX;
                actualCellCountX = Mathf.Clamp(cellCountX, 1, count);
                actualCellCountY = m_Constraint == Constraint.FixedRowCount
                    ? Mathf.Min(cellCountY, count)
                    : Mathf.Clamp(cellCountY, 1, Mathf.CeilToInt(count / (float)cellsPerMainAxis));
            }
            else
            {
                cellsPerMainAxis = cellCountY;
                actualCellCountY = Mathf.Clamp(cellCountY, 1, count);
                actualCellCountX = m_Constraint == Constraint.FixedColumnCount
                    ? Mathf.Min(cellCountX, count)
                    : Mathf.Clamp(cellCountX, 1, Mathf.CeilToInt(count / (float)cellsPerMainAxis));
            }

            for (int i = 0; i < count; i++)
            {
                int positionX;
                int positionY;
                if (startAxis == Axis.Horizontal)
                {
                    positionX = i % cellsPerMainAxis;
                    positionY = i / cellsPerMainAxis;
                }
                else
                {
                    positionX = i / cellsPerMainAxis;
                    positionY = i % cellsPerMainAxis;
                }
                if (cornerX == 1)
                {
                    positionX = actualCellCountX - 1 - positionX;
                }
                if (cornerY == 1)
                {
                    positionY = actualCellCountY - 1 - positionY;
                }
                // Cells start at the top-left padding; Unity also offsets the whole block by
                // childAlignment when it does not fill the group.
                SetChildAlongAxis(rectChildren[i], 0, padding.left + (cellSize.x + spacing.x) * positionX, cellSize.x);
                SetChildAlongAxis(rectChildren[i], 1, padding.top + (cellSize.y + spacing.y) * positionY, cellSize.y);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }

        [SerializeField] protected FitMode m_HorizontalFit = FitMode.Unconstrained;
        [SerializeField] protected FitMode m_VerticalFit = FitMode.Unconstrained;

        public FitMode horizontalFit
        {
            get => m_HorizontalFit;
            set
            {
                m_HorizontalFit = value;
                SetDirty();
            }
        }

        public FitMode verticalFit
        {
            get => m_VerticalFit;
            set
            {
                m_VerticalFit = value;
                SetDirty();
            }
        }

        public virtual void SetLayoutHorizontal()
        {
            HandleSelfFittingAlongAxis(0);
        }

        public virtual void SetLayoutVertical()
        {
            HandleSelfFittingAlongAxis(1);
        }

        private void HandleSelfFittingAlongAxis(int axis)
        {
            FitMode fitting = axis == 0 ? m_HorizontalFit : m_VerticalFit;
            RectTransform rt = transform as RectTransform;
            if (fitting == FitMode.Unconstrained || rt == null)
            {
                return;
            }
            float size = fitting == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
            rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetDirty();
        }

        protected override void OnDisable()
        {
            SetDirty();
            base.OnDisable();
        }

        /// <summary>
        /// Unity's fitter also marks itself when its own rect changes size; here only enabling,
        /// disabling and the fit setters do.
        /// </summary>
        protected void SetDirty()
        {
            if (IsActive())
            {
                LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform);
            }
        }
    }

    public static class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);

        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);

        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);

        public static float GetMinWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.minWidth, 0);

        public static float GetPreferredWidth(RectTransform rect)
        {
            return Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0));
        }

        public static float GetFlexibleWidth(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleWidth, 0);

        public static float GetMinHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.minHeight, 0);

        public static float GetPreferredHeight(RectTransform rect)
        {
            return Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        }

        public static float GetFlexibleHeight(RectTransform rect) => GetLayoutProperty(rect, e => e.flexibleHeight, 0);

        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            return GetLayoutProperty(rect, property, defaultValue, out ILayoutElement _);
        }

        /// <summary>
        /// Among the layout elements on the object, the highest priority that reports a value (>= 0) wins;
        /// at equal priority the larger value wins.
        /// </summary>
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue, out ILayoutElement source)
        {
            source = null;
            if (rect == null)
            {
                return 0;
            }
            float min = defaultValue;
            int maxPriority = int.MinValue;
            foreach (Component c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement layoutComp))
                {
                    continue;
                }
                if (c is Behaviour b && !b.isActiveAndEnabled)
                {
                    continue;
                }
                if (c is ILayoutIgnorer ignorer && ignorer.ignoreLayout)
                {
                    continue;
                }
                int priority = layoutComp.layoutPriority;
                if (priority < maxPriority)
                {
                    continue;
                }
                float prop = property(layoutComp);
                if (prop < 0)
                {
                    continue;
                }
                if (priority > maxPriority)
                {
                    min = prop;
                    maxPriority = priority;
                    source = layoutComp;
                }
                else if (prop > min)
                {
                    min = prop;
                    source = layoutComp;
                }
            }
            return min;
        }
    }

    /// <summary>
    /// Rebuilds run as in Unity: layout inputs bottom-up, then controllers top-down, width before height.
    /// A marked rebuild runs at the end of the frame; ForceRebuildLayoutImmediate runs now.
    /// </summary>
    public class LayoutRebuilder
    {
        private static readonly List<RectTransform> s_Pending = new List<RectTransform>();
        private static bool s_Hooked;

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null)
            {
                return;
            }
            PerformLayoutCalculation(layoutRoot, e => e.CalculateLayoutInputHorizontal());
            PerformLayoutControl(layoutRoot, c => c.SetLayoutHorizontal());
            PerformLayoutCalculation(layoutRoot, e => e.CalculateLayoutInputVertical());
            PerformLayoutControl(layoutRoot, c => c.SetLayoutVertical());
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null || rect.gameObject == null)
            {
                return;
            }
            RectTransform layoutRoot = rect;
            while (true)
            {
                RectTransform parent = layoutRoot.parent as RectTransform;
                if (parent == null || !IsLayoutGroup(parent))
                {
                    break;
                }
                layoutRoot = parent;
            }
            if (layoutRoot == rect && !IsController(layoutRoot))
            {
                return;
            }
            if (!s_Pending.Contains(layoutRoot))
            {
                s_Pending.Add(layoutRoot);
            }
            if (!s_Hooked)
            {
                s_Hooked = true;
                // Queued roots are rebuilt only by this end-of-frame hook; Unity rebuilds them in
                // the canvas update before rendering, which Canvas.ForceUpdateCanvases also runs.
                EngineLoop.EndOfFrame += RunPending;
                EngineLoop.Resetting += () => s_Pending.Clear();
            }
        }

        private static void RunPending()
        {
            if (s_Pending.Count == 0)
            {
                return;
            }
            RectTransform[] roots = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (RectTransform root in roots)
            {
                if (root != null && root.gameObject.activeInHierarchy)
                {
                    ForceRebuildLayoutImmediate(root);
                }
            }
        }

        private static bool IsLayoutGroup(RectTransform rt)
        {
            foreach (Component c in rt.GetComponents<Component>())
            {
                if (c is ILayoutGroup && c is Behaviour b && b.isActiveAndEnabled)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsController(RectTransform rt)
        {
            foreach (Component c in rt.GetComponents<Component>())
            {
                if (c is ILayoutController && c is Behaviour b && b.isActiveAndEnabled)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ValidController(Component c)
        {
            return !(c is Behaviour b) || b.isActiveAndEnabled;
        }

        private static void PerformLayoutCalculation(RectTransform rect, Action<ILayoutElement> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy)
            {
                return;
            }
            List<ILayoutElement> elements = new List<ILayoutElement>();
            foreach (Component c in rect.GetComponents<Component>())
            {
                if (c is ILayoutElement e && ValidController(c))
                {
                    elements.Add(e);
                }
            }
            // A rect with no layout element and no group ends the subtree; children come first.
            if (elements.Count == 0 && rect.GetComponent<ILayoutGroup>() == null)
            {
                return;
            }
            for (int i = 0; i < rect.childCount; i++)
            {
                PerformLayoutCalculation(rect.GetChild(i) as RectTransform, action);
            }
            foreach (ILayoutElement e in elements)
            {
                action(e);
            }
        }

        private static void PerformLayoutControl(RectTransform rect, Action<ILayoutController> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy)
            {
                return;
            }
            List<ILayoutController> controllers = new List<ILayoutController>();
            foreach (Component c in rect.GetComponents<Component>())
            {
                if (c is ILayoutController lc && ValidController(c))
                {
                    controllers.Add(lc);
                }
            }
            if (controllers.Count == 0)
            {
                return;
            }
            // Self controllers (fitters) first, then the groups, then the children.
            foreach (ILayoutController lc in controllers)
            {
                if (lc is ILayoutSelfController)
                {
                    action(lc);
                }
            }
            foreach (ILayoutController lc in controllers)
            {
                if (!(lc is ILayoutSelfController))
                {
                    action(lc);
                }
            }
            for (int i = 0; i < rect.childCount; i++)
            {
                PerformLayoutControl(rect.GetChild(i) as RectTransform, action);
            }
        }
    }
}
