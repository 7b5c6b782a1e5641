/*
 * Turns a button into a press-and-hold button. Start moves the button's click listeners aside, so
 * they fire only after the hold timer completes. A hold begins with a left mouse press, or a
 * submit press while the button is selected, and fills an optional progress bar. Releasing cancels
 * it, as do leaving with the pointer, losing keyboard selection, or moving too far during a parent
 * scroll drag.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

public class UI_DelayedButtonClickAction : MonoBehaviour, IPointerUpHandler, IPointerDownHandler, IPointerExitHandler
{
    public Timer clickTimer = new Timer(1f);
    public Image progressBar;

    public UI_CustomScrollRect parentScrollRect;

    Button button;
    Button.ButtonClickedEvent baseEvent;
    bool _clicking = false;
    bool clicking
    {
        get => _clicking;
        set => _clicking = value;
    }

    bool isScrollRectDrag;

    Vector3 scrollRectBeginPoint = Vector3.zero;

    /// <summary>
    /// Remembers which input began the hold, so a release from the other input does not end it.
    /// </summary>
    enum InputType { None, Keyboard, Mouse }
    InputType inputType;

    void Start()
    {
        button = GetComponent<Button>();
        baseEvent = button.onClick;
        // With onClick replaced by an empty event, Button's own click invokes nothing; baseEvent
        // keeps the original listeners.
        button.onClick = new Button.ButtonClickedEvent();

        if (progressBar)
        {
            progressBar.fillAmount = 0f;
        }

        if (parentScrollRect != null)
        {
            parentScrollRect.onBeginDrag += OnScrollRectBeginDrag;
            parentScrollRect.onEndDrag += OnScrollRectEndDrag;
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
        {
            if (UIInputModule.currentModule.submit.action.WasPressedThisFrame())
            {
                inputType = InputType.Keyboard;
                OnDown();
            }
            else if (UIInputModule.currentModule.submit.action.WasReleasedThisFrame() && inputType == InputType.Keyboard)
            {
                OnUp();
                inputType = InputType.None;
            }
        }

        if (isScrollRectDrag)
        {
            Vector3 diff = scrollRectBeginPoint - transform.position;
            // While the parent scroll view is dragging, the hold lasts only until the button has
            // moved more than 30 units from where the drag began.
            if (clicking && diff.magnitude > 30f)
            {
                clicking = false;
            }
        }

        if (clicking)
        {
            // Unscaled time keeps the hold progressing while the game's time scale is zero.
            if (clickTimer.Update(Time.unscaledDeltaTime))
            {
                baseEvent.Invoke();
                clicking = false;
            }

            if (progressBar)
            {
                progressBar.fillAmount = clickTimer.Ratio;
            }

            if (EventSystem.current.currentSelectedGameObject != gameObject && inputType == InputType.Keyboard)
            {
                inputType = InputType.None;
                clicking = false;
            }
        }
        else
        {
            if (progressBar)
            {
                progressBar.fillAmount = 0f;
            }
        }
    }

    private void OnEnable()
    {
        OnUp();
    }

    private void OnDisable()
    {
        OnUp();
    }

    public void OnDown()
    {
        clickTimer.SetTimer(0);
        clicking = true;
    }

    public void OnUp()
    {
        // During a parent scroll drag a release is ignored, and OnScrollRectEndDrag ends the hold
        // instead.
        if (!isScrollRectDrag)
        {
            clicking = false;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        inputType = InputType.Mouse;
        OnDown();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (inputType == InputType.Mouse)
        {
            OnUp();
            inputType = InputType.None;
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (inputType == InputType.Mouse)
        {
            // Cancels the hold but keeps inputType as Mouse, so a later pointer-up still resets
            // it.
            clicking = false;
        }
    }

    public void OnScrollRectBeginDrag()
    {
        if (clicking)
        {
            isScrollRectDrag = true;
            scrollRectBeginPoint = transform.position;
        }
    }

    public void OnScrollRectEndDrag()
    {
        isScrollRectDrag = false;

        clicking = false;
    }

}
