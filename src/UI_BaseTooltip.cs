using UnityEngine;

/// <summary>
/// Base of every tooltip panel. Open shows the data of an opener next to a UI rect (offset from
/// its centre), kept inside tooltipRoot and flipped to the left when it would leave the root on
/// the right. AttachToUITarget moves the tooltip under another rect; AttachToWorldTarget makes it
/// follow a world object (a display stand) instead.
/// </summary>
public class UI_BaseTooltip : UIBase
{
    [Header("Tooltip")]
    [Tooltip("툴팁이 화면 안에 머무르는 영역. 비어 있으면 부모.")]
    public RectTransform tooltipRoot;
    [Tooltip("오른쪽에 공간이 없을 때 왼쪽으로 뒤집는다.")]
    public bool allowFlip = true;
    public float screenMargin = 4f;

    /// <summary>
    /// The data shown now; null while closed.
    /// </summary>
    public ITooltip TooltipObject { get; private set; }

    /// <summary>
    /// The opener that showed the current data.
    /// </summary>
    public IUITooltipOpener Opener { get; private set; }

    /// <summary>
    /// The rect the tooltip is placed beside (null when attached to a world target).
    /// </summary>
    protected RectTransform attachedUITarget;

    /// <summary>
    /// The world object the tooltip follows (null when placed beside a rect).
    /// </summary>
    protected Transform attachedWorldTarget;

    /// <summary>
    /// True when the tooltip is placed on the left of its target.
    /// </summary>
    protected bool flipX;

    private RectTransform defaultParent;
    private RectTransform defaultRoot;
    private Vector2 attachedOffset;
    private Vector2 worldPivot = new Vector2(0.5f, 0f);
    private Vector3 worldOffset;

    protected override void Awake()
    {
        base.Awake();

        defaultParent = transform.parent as RectTransform;
        if (!tooltipRoot)
        {
            tooltipRoot = defaultParent;
        }
        defaultRoot = tooltipRoot;
    }

    public virtual void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        // The previous opener no longer shows a tooltip.
        if (Opener != null && Opener != target)
        {
            Opener.Showing = false;
        }

        // A tooltip moved under another rect (AttachToUITarget) goes back to its own place.
        if (defaultParent && transform.parent != defaultParent)
        {
            transform.SetParent(defaultParent, true);
        }
        tooltipRoot = defaultRoot ? defaultRoot : transform.parent as RectTransform;

        Opener = target;
        TooltipObject = data;
        attachedUITarget = attached;
        attachedWorldTarget = null;
        attachedOffset = offset;
        flipX = false;

        if (target != null)
        {
            target.Showing = true;
            target.LastTooltip = this;
        }

        Open();
        SetPositionToTarget();
    }

    /// <summary>
    /// Places the tooltip under parent (a panel's tooltip layer) and keeps it inside that rect.
    /// </summary>
    public void AttachToUITarget(RectTransform parent)
    {
        if (!parent)
        {
            return;
        }

        transform.SetParent(parent, true);
        tooltipRoot = parent;
        SetPositionToTarget();
    }

    /// <summary>
    /// Follows a world object: the tooltip's pivot sits on target.position + offset.
    /// </summary>
    public virtual void AttachToWorldTarget(Transform target, Vector2 pivot, Vector3 offset)
    {
        attachedWorldTarget = target;
        attachedUITarget = null;
        worldPivot = pivot;
        worldOffset = offset;
        flipX = false;
        SetPositionToTarget();
    }

    protected virtual void LateUpdate()
    {
        // The opener drops its Showing flag (deselected, hidden, interaction ended) to take the
        // tooltip down; a destroyed opener does the same.
        if (Opener != null && (!Opener.Showing || (Opener is Object openerObject && !openerObject)))
        {
            Close();
            return;
        }

        // World targets move with the world, so the tooltip follows them every frame.
        if (attachedWorldTarget)
        {
            PlaceOnWorldTarget();
        }
    }

    private void PlaceOnWorldTarget()
    {
        RectTransform rt = rectTransform;
        Vector3 world = attachedWorldTarget.position + worldOffset;
        if (rt)
        {
            rt.pivot = worldPivot;
        }

        Camera cam = Camera.main;
        if (cam && tooltipRoot)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(cam, world);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(tooltipRoot, screen, null, out Vector2 local) && rt)
            {
                rt.localPosition = new Vector3(local.x, local.y, 0f);
                return;
            }
        }

        transform.position = world;
    }

    /// <summary>
    /// Puts the tooltip beside its target: right of the target's centre plus the offset, or left
    /// of it (flipX) when the right side has no room inside tooltipRoot; then clamps it vertically.
    /// </summary>
    protected virtual void SetPositionToTarget()
    {
        if (attachedWorldTarget)
        {
            PlaceOnWorldTarget();
            return;
        }

        RectTransform rt = rectTransform;
        if (!rt || !attachedUITarget)
        {
            return;
        }

        RectTransform root = tooltipRoot ? tooltipRoot : transform.parent as RectTransform;
        Vector3 targetInRoot = root
            ? root.InverseTransformPoint(attachedUITarget.position)
            : attachedUITarget.position;

        // Root coordinates with (0, 0) at the root's bottom-left corner.
        Vector2 rootSize = root ? root.rect.size : Vector2.zero;
        Vector2 rootMin = root ? root.rect.min : Vector2.zero;
        Vector2 target = new Vector2(targetInRoot.x - rootMin.x, targetInRoot.y - rootMin.y);
        Vector2 size = rt.sizeDelta;

        // Anchored at the root's bottom-left, pivot at the middle of the left edge.
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.zero;
        rt.pivot = new Vector2(0f, 0.5f);

        float x = target.x + attachedOffset.x;
        flipX = false;
        if (allowFlip && root && x + size.x + screenMargin > rootSize.x)
        {
            flipX = true;
            x = target.x - attachedOffset.x - size.x;
        }

        float y = target.y + attachedOffset.y;
        if (root)
        {
            x = Mathf.Clamp(x, screenMargin, Mathf.Max(screenMargin, rootSize.x - size.x - screenMargin));
            float half = size.y * 0.5f + screenMargin;
            y = Mathf.Clamp(y, half, Mathf.Max(half, rootSize.y - half));
        }

        rt.anchoredPosition = new Vector2(x, y);
    }

    public override void OnClosed()
    {
        base.OnClosed();

        if (Opener != null)
        {
            Opener.Showing = false;
        }

        Opener = null;
        TooltipObject = null;
        attachedUITarget = null;
        attachedWorldTarget = null;
    }
}
