/*
 * Extends the standard button with hover-to-select, configurable directional navigation and a
 * separate text color for the disabled state. Each FindSelectableOn* method tries candidates in a
 * fixed order and stops at the first hit: a forced target that is active and interactable, then
 * the nearest interactable selectable inside a group in that direction, then, if useAABBNav is on,
 * a ray cast against every selectable's world rectangle, and finally Unity's default search.
 * Pointer enter and exit move the EventSystem selection unless CanSelect vetoes it, and disabling
 * the button releases the selection if the button holds it. Awake records the text color during
 * play, and DoStateTransition switches the text between that color and disabledColor.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_BratavexButton : Button
{
    [Header("Disable Font Color")]
    public TextMeshProUGUI text;
    /// <summary>
    /// Awake replaces this with the text's authored color during play. White remains only when text
    /// is null, and in that case DoStateTransition returns before it reads this field.
    /// </summary>
    private Color defaultColor = Color.white;
    public Color disabledColor = Color.gray;

    /// <summary>
    /// Becomes true only in Awake during play with text assigned. Until then DoStateTransition
    /// leaves the text color alone, so transitions in edit mode never recolor it.
    /// </summary>
    private bool colorInitalized = false;

    [Header("Force Nav")]
    [SerializeField]private Selectable forceNavUp;
    [SerializeField] private Selectable forceNavDown;
    [SerializeField] private Selectable forceNavLeft;
    [SerializeField] private Selectable forceNavRight;

    /// <summary>
    /// A setter called with isLock true sets the matching flag, and every later call for that
    /// direction is ignored. Nothing in this class clears these flags.
    /// </summary>
    private bool forceNavUpLock = false;
    private bool forceNavDownLock = false;
    private bool forceNavLeftLock = false;
    private bool forceNavRightLock = false;

    /// <summary>
    /// Optional group roots that are searched after the forced target. A candidate counts only if
    /// its transform is a descendant of the group.
    /// </summary>
    private RectTransform forceNavUpGroup;
    private RectTransform forceNavDownGroup;
    private RectTransform forceNavLeftGroup;
    private RectTransform forceNavRightGroup;

    [Header("AABB Raycast Nav")]
    public bool useAABBNav = false;

    /// <summary>
    /// If there are several subscribers, invoking the delegate returns only the last one's result.
    /// When that result is false, pointer enter and exit leave the EventSystem selection unchanged.
    /// </summary>
    public event System.Func<bool> CanSelect;

    /// <summary>
    /// When false, OnSubmit returns before the base Button handles the submit, so keyboard or
    /// controller confirm does not fire onClick.
    /// </summary>
    [HideInInspector] public bool allowSubmitInput = true;
    public override void OnSubmit(BaseEventData eventData)
    {
        if (!allowSubmitInput) return;
        base.OnSubmit(eventData);
    }

    /// <summary>
    /// Does nothing once the Up direction is locked. Otherwise it stores the target and the lock.
    /// Calling with null and isLock true permanently leaves Up with no forced target.
    /// </summary>
    public void SetForceNavUp(UnityEngine.UI.Selectable selectable, bool isLock = false)
    {
        if (forceNavUpLock) return;
        forceNavUp = selectable;
        forceNavUpLock = isLock;
    }

    public void SetForceNavDown(UnityEngine.UI.Selectable selectable, bool isLock = false)
    {
        if (forceNavDownLock) return;
        forceNavDown = selectable;
        forceNavDownLock = isLock;
    }

    public void SetForceNavLeft(UnityEngine.UI.Selectable selectable, bool isLock = false)
    {
        if (forceNavLeftLock) return;
        forceNavLeft = selectable;
        forceNavLeftLock = isLock;
    }

    public void SetForceNavRight(UnityEngine.UI.Selectable selectable, bool isLock = false)
    {
        if (forceNavRightLock) return;
        forceNavRight = selectable;
        forceNavRightLock = isLock;
    }

    /// <summary>
    /// Group setters have no lock. Passing null removes the group step from the search.
    /// </summary>
    public void SetForceNavUpGroup(RectTransform group)
    {
        forceNavUpGroup = group;
    }

    public void SetForceNavDownGroup(RectTransform group)
    {
        forceNavDownGroup = group;
    }

    public void SetForceNavLeftGroup(RectTransform group)
    {
        forceNavLeftGroup = group;
    }

    public void SetForceNavRightGroup(RectTransform group)
    {
        forceNavRightGroup = group;
    }

    protected override void Awake()
    {
        base.Awake();
        // Selectable components also run in the editor. Capturing the color only in play mode
        // keeps edit-time transitions from recoloring the text.
        if (Application.isPlaying && text != null)
        {
            colorInitalized = true;
            defaultColor = text.color;
        }
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);
        // A disabled button neither takes nor releases the selection on hover.
        if (!IsInteractable())
        {
            return;
        }

        if (CanSelect != null && !CanSelect()) return;
        if (EventSystem.current)
        {
            EventSystem.current.SetSelectedGameObject(this.gameObject);
        }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);
        if (!IsInteractable())
        {
            return;
        }

        if (CanSelect != null && !CanSelect()) return;
        // The selection is cleared only if this object still holds it, so a selection made by
        // keyboard or by another control is not wiped.
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == this.gameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// The direction is rotated by this button's rotation, so a rotated button navigates along its
    /// own local up. A forced target that is inactive or not interactable is skipped, and the
    /// search falls through to the group.
    /// </summary>
    public override Selectable FindSelectableOnUp()
    {
        if (forceNavUp != null && forceNavUp.gameObject.activeInHierarchy && forceNavUp.IsInteractable()) return forceNavUp;

        if (forceNavUpGroup != null)
        {
            Selectable result = FindClosestSelectableInGroup(transform.rotation * Vector3.up, forceNavUpGroup);
            if (result != null) return result;
        }

        if (useAABBNav)
        {
            Selectable result = FindClosestSelectable(transform.rotation * Vector3.up);
            // Unity's overloaded bool test treats destroyed objects as null. When the ray hits
            // nothing, the default search is used.
            if (result) return result;
            else return base.FindSelectableOnUp();
        }
        return base.FindSelectableOnUp();
    }

    public override Selectable FindSelectableOnDown()
    {
        if (forceNavDown != null && forceNavDown.gameObject.activeInHierarchy && forceNavDown.IsInteractable()) return forceNavDown;

        if (forceNavDownGroup != null)
        {
            Selectable result = FindClosestSelectableInGroup(transform.rotation * Vector3.down, forceNavDownGroup);
            if (result != null) return result;
        }

        if (useAABBNav)
        {
            Selectable result = FindClosestSelectable(transform.rotation * Vector3.down);
            if (result) return result;
            else return base.FindSelectableOnDown();
        }
        return base.FindSelectableOnDown();
    }

    public override Selectable FindSelectableOnLeft()
    {
        if (forceNavLeft != null && forceNavLeft.gameObject.activeInHierarchy && forceNavLeft.IsInteractable()) return forceNavLeft;

        if (forceNavLeftGroup != null)
        {
            Selectable result = FindClosestSelectableInGroup(transform.rotation * Vector3.left, forceNavLeftGroup);
            if (result != null) return result;
        }

        if (useAABBNav)
        {
            Selectable result = FindClosestSelectable(transform.rotation * Vector3.left);
            if (result) return result;
            else return base.FindSelectableOnLeft();

        }
        return base.FindSelectableOnLeft();
    }
    public override Selectable FindSelectableOnRight()
    {
        if (forceNavRight != null && forceNavRight.gameObject.activeInHierarchy && forceNavRight.IsInteractable()) return forceNavRight;

        if (forceNavRightGroup != null)
        {
            Selectable result = FindClosestSelectableInGroup(transform.rotation * Vector3.right, forceNavRightGroup);
            if (result != null) return result;
        }

        if (useAABBNav)
        {
            Selectable result = FindClosestSelectable(transform.rotation * Vector3.right);
            if (result) return result;
            else return base.FindSelectableOnRight();
        }
        return base.FindSelectableOnRight();
    }

    /// <summary>
    /// Normalizes dir and casts a ray from this button's pivot against the axis-aligned bounding
    /// box of each registered selectable. It skips itself, destroyed entries, items that are not
    /// interactable and items with Navigation.Mode.None, and keeps the smallest entry distance. For
    /// example, with the ray pointing up from (0,0,0), a rect spanning y 100..140 gives 100 and one
    /// spanning y 300..340 gives 300, so the first is chosen.
    /// </summary>
    public Selectable FindClosestSelectable(Vector3 dir)
    {
        dir = dir.normalized;
        Vector3 fromPos = this.transform.position;
        float minDis = float.MaxValue;
        Selectable selectable = null;

        foreach (var item in allSelectablesArray)
        {
            if (item == this || item == null || !item.IsInteractable())
            {
                continue;
            }
            if (item.navigation.mode == Navigation.Mode.None) continue;

            float distance;
            // On a flat canvas the ray's z component is zero. The z test in RayAABBIntersection
            // then passes only when the rect lies in the same z plane as this button's pivot.
            if (RayIntersectsRect(fromPos, dir, item.transform as RectTransform, out distance))
            {
                if (distance < minDis)
                {
                    minDis = distance;
                    selectable = item;
                }
            }
        }

        return selectable;
    }

    /// <summary>
    /// Unlike FindClosestSelectable, this casts no ray. It compares pivot positions of candidates
    /// under group and returns the closest one roughly ahead, or null when group is null or nothing
    /// qualifies.
    /// </summary>
    public Selectable FindClosestSelectableInGroup(Vector3 dir, Transform group)
    {
        if (group == null) return null;
        dir = dir.normalized;
        Vector3 fromPos = this.transform.position;
        Selectable closestSelectable = null;
        float closestDistance = float.MaxValue;

        foreach (var item in allSelectablesArray)
        {
            if (item == this || item == null || !item.IsInteractable())
            {
                continue;
            }
            if (item.navigation.mode == Navigation.Mode.None) continue;
            if (!item.transform.IsChildOf(group)) continue;

            Vector3 toItem = item.transform.position - fromPos;
            // The 0.1 threshold keeps items within about 84 degrees of dir. For example, with dir
            // (1,0,0), an item offset by (100,500) gives about 0.196 and is kept, while an offset
            // of (10,500) gives about 0.02 and is skipped.
            if (Vector3.Dot(toItem.normalized, dir) < 0.1f) continue;

            // Squared distance ranks candidates in the same order as true distance without taking
            // a square root.
            float dis = toItem.sqrMagnitude;
            if (dis < closestDistance)
            {
                closestDistance = dis;
                closestSelectable = item;
            }
        }

        return closestSelectable;
    }

    /// <summary>
    /// Turns the rect into a world-space axis-aligned box that encloses all four corners, then
    /// tests the ray against it. A null rect returns false with distance left at float.MaxValue.
    /// </summary>
    bool RayIntersectsRect(Vector3 rayOrigin, Vector3 rayDirection, RectTransform rectTransform, out float distance)
    {
        distance = float.MaxValue;
        if (rectTransform == null) return false;

        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);

        // Seeding with corners 0 and 2 and then folding in all four corners still yields the true
        // extent when the rect is rotated.
        Vector3 min = corners[0];
        Vector3 max = corners[2];

        for (int i = 0; i < 4; i++)
        {
            min = Vector3.Min(min, corners[i]);
            max = Vector3.Max(max, corners[i]);
        }

        return RayAABBIntersection(rayOrigin, rayDirection, min, max, out distance);
    }
    /// <summary>
    /// Slab test. The result is measured in multiples of rayDirection's length, so with the
    /// normalized directions used by the callers it is a world distance. An origin inside the box
    /// returns 0.
    /// </summary>
    bool RayAABBIntersection(Vector3 rayOrigin, Vector3 rayDirection, Vector3 aabbMin, Vector3 aabbMax, out float distance)
    {
        distance = 0f; // 初始化距离为0
        float tMax = float.MaxValue; // 初始化最大可能距离为无限大
        for (int i = 0; i < 3; i++) // 对三个轴(x,y,z)分别进行判断
        {
            float origin = rayOrigin[i]; // 获取射线起点的坐标
            float direction = rayDirection[i]; // 获取射线方向的坐标
            float min = aabbMin[i]; // 获取AABB的最小边界坐标
            float max = aabbMax[i]; // 获取AABB的最大边界坐标

            // 对于这个轴上的方向为0的射线点判断
            if (Mathf.Abs(direction) < 1.0E-06f)
            {
                // 如果射线起点坐标不在AABB的边界内
                if (origin < min || origin > max)
                {
                    return false; // 射线与AABB不相交
                }
            }
            else
            {
                // 否则计算射线穿过此轴上的最近和最远的平面的距离
                float t1 = (min - origin) / direction; // 射线投射到最近点的距离 
                float t2 = (max - origin) / direction; // 射线投射到最远点的距离

                // 确保t1是较小的距离，t2是较大的距离
                if (t1 > t2)
                {
                    float temp = t1;
                    t1 = t2;
                    t2 = temp;
                }

                // 更新交点的起始距离和最大值
                distance = Mathf.Max(distance, t1);
                // For a box entirely behind the origin, t2 is negative, so tMax drops below
                // distance (which never goes under 0) and the next check returns false. Example:
                // origin y 0, direction y 1, box y 100..140 gives t1 100 and t2 140, so distance
                // becomes 100.
                tMax = Mathf.Min(tMax, t2);

                // 如果计算之后，交点起始距离大于最大的交点距离，则没有交点
                if (distance > tMax)
                {
                    return false;
                }
            }
        }

        // 如果距离大于等于0，则射线向正方向计算，有交点
        return distance >= 0;
    }
    protected override void OnDisable()
    {
        base.OnDisable();
        // A button that is hidden or deactivated gives up the EventSystem selection instead of
        // keeping focus while it cannot be seen.
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == this.gameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Runs after the base tint or sprite swap. Disabled gets disabledColor and every other state
    /// restores the color captured in Awake.
    /// </summary>
    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        base.DoStateTransition(state, instant);
        if (text == null) return;

        if (!colorInitalized) return;
        if (Application.isPlaying)
        {
            if (state == SelectionState.Disabled)
            {
                text.color = this.disabledColor;
            }
            else
            {
                text.color = this.defaultColor;
            }
        }
    }
}
