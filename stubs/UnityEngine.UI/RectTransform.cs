// Stand-in for the Unity engine (UnityEngine): RectTransform (anchors, pivot, sizeDelta, anchoredPosition, rect, corners).
using System;

namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle laid out in its parent's rectangle. The pivot's local position
    /// is the anchor reference point in the parent plus anchoredPosition; the size is the anchor span
    /// plus sizeDelta. A local position set through Transform is picked up on the next read.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Edge
        {
            Left,
            Right,
            Top,
            Bottom
        }

        public enum Axis
        {
            Horizontal,
            Vertical
        }

        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition = Vector2.zero;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        // The local x/y last written from anchoredPosition; a differing value was set through Transform.
        // Copied by Instantiate, so a copy keeps its anchoredPosition under its new parent.
        [SerializeField] private Vector2 m_SyncedLocal;
        private Transform m_SyncedParent;

        public RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => Change(() => m_AnchorMin = value);
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => Change(() => m_AnchorMax = value);
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => Change(() => m_Pivot = value);
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => Change(() => m_SizeDelta = value);
        }

        public Vector2 anchoredPosition
        {
            get
            {
                Sync();
                return m_AnchoredPosition;
            }
            set
            {
                Sync();
                m_AnchoredPosition = value;
                WriteLocal();
            }
        }

        public Vector3 anchoredPosition3D
        {
            get
            {
                Vector2 a = anchoredPosition;
                return new Vector3(a.x, a.y, localPosition.z);
            }
            set
            {
                anchoredPosition = new Vector2(value.x, value.y);
                Vector3 lp = localPosition;
                localPosition = new Vector3(lp.x, lp.y, value.z);
                m_SyncedLocal = new Vector2(lp.x, lp.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot));
                Vector2 pos = anchoredPosition + Vector2.Scale(offset, Vector2.one - m_Pivot);
                Change(() =>
                {
                    m_SizeDelta -= offset;
                    m_AnchoredPosition = pos;
                });
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - (anchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot));
                Vector2 pos = anchoredPosition + Vector2.Scale(offset, m_Pivot);
                Change(() =>
                {
                    m_SizeDelta += offset;
                    m_AnchoredPosition = pos;
                });
            }
        }

        /// <summary>
        /// The rectangle in local space, relative to the pivot.
        /// </summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// This stub always returns null, whereas Unity returns the object, such as a layout
        /// component, that drives this RectTransform's values.
        /// </summary>
        public Object drivenByObject => null;

        public void ForceUpdateRectTransforms()
        {
            Sync();
            WriteLocal();
        }

        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>
        /// Bottom-left, top-left, top-right, bottom-right in world space.
        /// </summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            if (fourCornersArray == null || fourCornersArray.Length < 4)
            {
                Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
                return;
            }
            Sync();
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++)
            {
                fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
            }
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = (edge == Edge.Top || edge == Edge.Bottom) ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float anchorValue = end ? 1f : 0f;
            Vector2 aMin = m_AnchorMin;
            Vector2 aMax = m_AnchorMax;
            Vector2 sd = m_SizeDelta;
            Vector2 ap = anchoredPosition;
            if (axis == 0)
            {
                aMin.x = anchorValue;
                aMax.x = anchorValue;
                sd.x = size;
                ap.x = end ? -inset - size * (1f - m_Pivot.x) : inset + size * m_Pivot.x;
            }
            else
            {
                aMin.y = anchorValue;
                aMax.y = anchorValue;
                sd.y = size;
                ap.y = end ? -inset - size * (1f - m_Pivot.y) : inset + size * m_Pivot.y;
            }
            Change(() =>
            {
                m_AnchorMin = aMin;
                m_AnchorMax = aMax;
                m_SizeDelta = sd;
                m_AnchoredPosition = ap;
            });
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = ParentSize();
            Vector2 sd = m_SizeDelta;
            if (axis == Axis.Horizontal)
            {
                sd.x = size - parentSize.x * (m_AnchorMax.x - m_AnchorMin.x);
            }
            else
            {
                sd.y = size - parentSize.y * (m_AnchorMax.y - m_AnchorMin.y);
            }
            sizeDelta = sd;
        }

        // ---- layout arithmetic ----

        private RectTransform ParentRect => m_Parent as RectTransform;

        private Vector2 ParentSize()
        {
            RectTransform p = ParentRect;
            return p == null ? Vector2.zero : p.rect.size;
        }

        private Vector2 Size()
        {
            Vector2 parentSize = ParentSize();
            return new Vector2(parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                parentSize.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        // Where anchoredPosition (0,0) puts the pivot in the parent's local space.
        private Vector2 AnchorReference()
        {
            RectTransform p = ParentRect;
            if (p == null)
            {
                return Vector2.zero;
            }
            Rect pr = p.rect;
            Vector2 aMin = pr.position + Vector2.Scale(pr.size, m_AnchorMin);
            Vector2 aMax = pr.position + Vector2.Scale(pr.size, m_AnchorMax);
            return aMin + Vector2.Scale(aMax - aMin, m_Pivot);
        }

        // Picks up a local position set through Transform, or a new parent (anchoredPosition kept).
        private void Sync()
        {
            Vector2 local = new Vector2(m_LocalPosition.x, m_LocalPosition.y);
            if (local != m_SyncedLocal)
            {
                m_AnchoredPosition = local - AnchorReference();
                m_SyncedLocal = local;
                m_SyncedParent = m_Parent;
            }
            else if (m_SyncedParent != m_Parent)
            {
                m_SyncedParent = m_Parent;
                WriteLocal();
            }
        }

        private void WriteLocal()
        {
            Vector2 local = AnchorReference() + m_AnchoredPosition;
            m_LocalPosition = new Vector3(local.x, local.y, m_LocalPosition.z);
            m_SyncedLocal = local;
            m_SyncedParent = m_Parent;
            hasChanged = true;
        }

        // Applies a change of the layout fields, keeping the children's anchored positions, as Unity does.
        private void Change(Action apply)
        {
            Sync();
            Vector2 oldSize = rect.size;
            Vector2 oldPivot = m_Pivot;
            SyncChildren();
            apply();
            WriteLocal();
            // When the size or pivot changes, this stub only rewrites the local positions of child
            // RectTransforms. Unlike Unity, it sends no OnRectTransformDimensionsChange message to
            // components on this object or its children.
            if (rect.size != oldSize || m_Pivot != oldPivot)
            {
                RelayoutChildren();
            }
        }

        private void SyncChildren()
        {
            foreach (Transform child in m_Children)
            {
                if (child is RectTransform rt)
                {
                    rt.Sync();
                    rt.SyncChildren();
                }
            }
        }

        private void RelayoutChildren()
        {
            foreach (Transform child in m_Children)
            {
                if (child is RectTransform rt)
                {
                    rt.WriteLocal();
                    rt.RelayoutChildren();
                }
            }
        }
    }
}
