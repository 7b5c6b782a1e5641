/*
 * A Selectable that holds an index from 0 to numberOfElements-1 and changes it with left and right
 * input, wrapping or clamping at the ends according to overflowType. Up and down follow normal
 * navigation, with optional forced targets. Hovering moves the EventSystem selection unless
 * CanSelect vetoes it. ChangeValue notifies through both the C# event and the UnityEvent, while
 * ChangeValueWithoutNotify only stores the value.
 */
using UnityEngine;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_HorizontalSelectionBox : Selectable
{
    public enum OverflowType
    {
        Repeat,
        Clamp
    }

    public int numberOfElements = 3;
    public OverflowType overflowType;

    public int CurrentSelection { get; private set; }

    public event System.Action<int> OnValueChanged;
    public UnityEngine.Events.UnityEvent<int> ValueChangedCallback = new UnityEngine.Events.UnityEvent<int>();
    [Header("Force Nav")]
    public Selectable forceNavUp;
    public Selectable forceNavDown;

    public event System.Func<bool> CanSelect;

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        if (CanSelect != null && !CanSelect()) return;
        if (EventSystem.current)
        {
            EventSystem.current.SetSelectedGameObject(this.gameObject);
        }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);

        if (CanSelect != null && !CanSelect()) return;
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == this.gameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == this.gameObject)
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
    }

    /// <summary>
    /// Left and right are consumed here to change the value, so they never move focus off the box.
    /// </summary>
    public override void OnMove(AxisEventData eventData)
    {
        if (eventData.moveDir == MoveDirection.Left)
        {
            ChangePrev();
        }
        else if (eventData.moveDir == MoveDirection.Right)
        {
            ChangeNext();
        }
        else
        {
            base.OnMove(eventData);
        }
    }

    public override Selectable FindSelectableOnUp()
    {
        if (forceNavUp != null && forceNavUp.gameObject.activeInHierarchy && forceNavUp.IsInteractable()) return forceNavUp;

        return base.FindSelectableOnUp();
    }

    public override Selectable FindSelectableOnDown()
    {
        if (forceNavDown != null && forceNavDown.gameObject.activeInHierarchy && forceNavDown.IsInteractable()) return forceNavDown;

        return base.FindSelectableOnDown();
    }

    public void ChangeValue(int idx)
    {
        // Repeat wraps by replacing the value, not by modulo. With 3 elements, next from 2 gives 0
        // and previous from 0 gives 2, but a direct 5 becomes 0. Clamp turns 5 into 2.
        if (overflowType == OverflowType.Repeat)
        {
            if (idx < 0) idx = numberOfElements - 1;
            if (idx >= numberOfElements) idx = 0;
        }
        else if (overflowType == OverflowType.Clamp)
        {
            idx = Mathf.Clamp(idx, 0, numberOfElements - 1);
        }
        CurrentSelection = idx;
        OnValueChanged?.Invoke(CurrentSelection);

        // Exceptions from UnityEvent listeners are logged and not rethrown. The OnValueChanged
        // invocation above has no such guard.
        try
        {
            ValueChangedCallback?.Invoke(CurrentSelection);
        }
        catch (System.Exception e)
        {
            Debug.LogError(string.Format("ValueChangedCallback Error : {0}", e));
        }
        
    }

    /// <summary>
    /// Always clamps, whatever overflowType is, and raises no events, so callers must refresh their
    /// own display, as the companion scripts do after calling it.
    /// </summary>
    public void ChangeValueWithoutNotify(int idx)
    {
        idx = Mathf.Clamp(idx, 0, numberOfElements - 1);
        CurrentSelection = idx;
    }

    public void ChangePrev()
    {
        ChangeValue(CurrentSelection - 1);
    }

    public void ChangeNext()
    {
        ChangeValue(CurrentSelection + 1);
    }
}
