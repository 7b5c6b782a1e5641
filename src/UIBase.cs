/*
 * Base for UI panels. Open and Close toggle the GameObject's active state, play optional FMOD
 * sounds and call virtual hooks. For panels with hasControl, they also register or unregister the
 * panel with ParentRoot, so SetRoot must have run first. Enable and Disable switch input on the
 * canvas group and handle the EventSystem selection, keeping or clearing it depending on
 * ControlsChangeHandler. interactableCount is a counter that lets callers suspend interactivity in
 * nested pairs.
 */
using System;
using FMODUnity;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

[DisallowMultipleComponent]
public class UIBase : MonoBehaviour, IUIBase
{
    public bool canCloseControlWithESC = true;

    private RectTransform _rectTransform;
    public bool isPlayerUITHing;

    public RectTransform rectTransform
    {
        get
        {
            // Cached on first use; it stays null if the transform is not a RectTransform.
            if (!_rectTransform) _rectTransform = transform as RectTransform;
            return _rectTransform;
        }
    }
    
    public CanvasGroup CanvasGroup { get; private set; }
    public UIRoot ParentRoot { get; private set; }
    /// <summary>
    /// Uses activeSelf, so a panel active under an inactive parent still counts as opened.
    /// </summary>
    public bool IsOpened => gameObject.activeSelf;
    public bool IsControlEnabled { get; private set; } // If this UI was disabled by parent
    public virtual bool CanBeSearchedByTypeHash => true;

    public virtual bool MarksPlayerAsPreparing
    {
        get { return false; }
    }
    
    /// <summary>
    /// Snapshot of MarksPlayerAsPreparing taken whenever the panel registers with its root.
    /// </summary>
    private bool preparingUIThingStateAtOpen;
    
    public bool PreparingUIThingStateAtOpen
    {
        get { return preparingUIThingStateAtOpen; }
    }

    protected virtual bool EnableSaveLastSelectedSelectable
    {
        get { return false; }
    }
    
    public bool hasControl;
    public GameObject defaultSelectable;
    private GameObject lastSelectedSelectable;

    public StudioEventEmitter openSoundEvent;
    public StudioEventEmitter closeSoundEvent;

    public UIBase CombineTarget { get; private set; }
    public bool CombineAtLastArray { get; private set; }

    /// <summary>
    /// Starts at 0, which is interactable; one IncreaseInteractable(false) makes it -1 and blocks
    /// input until a matching true brings it back to 0.
    /// </summary>
    public int interactableCount;

    public bool IsInteractable
    {
        get { return interactableCount >= 0; }
    }

    /// <summary>
    /// Subscribers run at most once: the list is cleared after each Close.
    /// </summary>
    public event Action onClosed;

    public virtual void OnAnyUIControlUpdated()
    {
    }

    protected virtual void Awake()
    {
        // May be null; every use below checks it first.
        CanvasGroup = GetComponent<CanvasGroup>();
    }

    public void SetRoot(UIRoot parent)
    {
        ParentRoot = parent;
    }

    public void ControlCombine(UIBase attachTarget, bool lastArray = true)
    {
        CombineTarget = attachTarget;
        CombineAtLastArray = lastArray;
    }

    public void Open()
    {
        // A second Open on an active panel does nothing, including no sound.
        if (!IsOpened)
        {
            if (openSoundEvent)
            {
                openSoundEvent.Play();
            }

            gameObject.SetActive(true);
            // OnOpened runs before the panel registers with its root and OnOpenedLast after. A
            // ControlCombine target set before Open is in place during AddControl and cleared
            // right after.
            OnOpened();

            if (hasControl)
            {
                preparingUIThingStateAtOpen = MarksPlayerAsPreparing;
                ParentRoot.AddControl(this);
            }

            CombineTarget = null;
            
            OnOpenedLast();
        }
    }

    public virtual void OnOpened()
    {
    }

    public virtual void OnOpenedLast()
    {
  
    }

    /// <summary>
    /// Registers with the root regardless of hasControl or whether the panel is open.
    /// </summary>
    public void AddControlToParent()
    {
        preparingUIThingStateAtOpen = MarksPlayerAsPreparing;
        ParentRoot.AddControl(this);
    }

    public void RemoveControlFromParent()
    {
        ParentRoot.RemoveControl(this);
    }

    public virtual void Close()
    {
        if (IsOpened)
        {
            if (closeSoundEvent)
            {
                closeSoundEvent.Play();
            }

            gameObject.SetActive(false);
            OnClosed();
            // Runs after deactivation and OnClosed; clearing it afterward means handlers must be
            // added again for the next close.
            onClosed?.Invoke();
            onClosed = null;

            if (hasControl)
            {
                ParentRoot.RemoveControl(this);
            }

            CombineTarget = null;
            // Forgets the saved selection so the next Enable falls back to defaultSelectable.
            if (EnableSaveLastSelectedSelectable)
            {
                lastSelectedSelectable = null;
            }
        }
    }

    public virtual void CloseFromEsc()
    {
        Close();
    }

    public virtual void OnClosed()
    {
    }

    public void Enable()
    {
        IsControlEnabled = true;

        if (CanvasGroup)
        {
            // Follows the counter instead of forcing true, so an outstanding
            // IncreaseInteractable(false) still blocks input after the parent re-enables control.
            CanvasGroup.interactable = IsInteractable;
            CanvasGroup.blocksRaycasts = IsInteractable;
        }

        if (EventSystem.current)
        {
            // In default-selectable mode the saved selection wins over defaultSelectable.
            // Otherwise the current selection is kept unless it is a Selectable that is no longer
            // interactable, in which case it is cleared.
            if (ControlsChangeHandler.Current && ControlsChangeHandler.Current
                    .UseDefaultSelectable)
            {
                //바로 defaultSelectable를 선택해버린다.
                if (EnableSaveLastSelectedSelectable && lastSelectedSelectable != null)
                {
                    EventSystem.current.SetSelectedGameObject(lastSelectedSelectable);
                }
                else
                {
                    EventSystem.current.SetSelectedGameObject(defaultSelectable);
                }
            }
            else
            {
                //컨트롤러나 키보드는 currentSelectedGameObject를 보존한다
                GameObject currentSelectedGO = EventSystem.current.currentSelectedGameObject;

                if (currentSelectedGO && currentSelectedGO.TryGetComponent(out Selectable selectable) &&
                    !selectable.IsInteractable())
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }

        OnControlEnabled();
    }

    protected virtual void OnControlEnabled()
    {
    }

    public void Disable()
    {
        IsControlEnabled = false;

        if (CanvasGroup)
        {
            CanvasGroup.interactable = false;
            CanvasGroup.blocksRaycasts = false;
        }

        OnControlDisabled();
    }

    protected virtual void OnControlDisabled()
    {
        if (EnableSaveLastSelectedSelectable)
        {
            // Recorded here so Enable can restore it.
            lastSelectedSelectable = EventSystem.current.currentSelectedGameObject;
        }
    }

    public void IncreaseInteractable(bool active)
    {
        if (active)
        {
            interactableCount++;
        }
        else
        {
            interactableCount--;
        }

        UpdateInteractable();
    }

    public void UpdateInteractable()
    {
        if (CanvasGroup)
        {
            CanvasGroup.interactable = IsInteractable;
            CanvasGroup.blocksRaycasts = IsInteractable;
        }
    }

    /// <summary>
    /// Same selection policy as Enable, but with the given object, which also becomes the saved
    /// selection.
    /// </summary>
    public void DoControlSelection(GameObject selectable)
    {
        if (EventSystem.current)
        {
            if (ControlsChangeHandler.Current && ControlsChangeHandler.Current
                    .UseDefaultSelectable)
            {
                EventSystem.current.SetSelectedGameObject(selectable);

                if (EnableSaveLastSelectedSelectable)
                {
                    lastSelectedSelectable = selectable;
                }
            }
            else
            {
                //컨트롤러나 키보드는 currentSelectedGameObject를 보존한다
                GameObject currentSelectedGO = EventSystem.current.currentSelectedGameObject;

                if (currentSelectedGO && currentSelectedGO.TryGetComponent(out Selectable selectableComponent) &&
                    !selectableComponent.IsInteractable())
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
            }
        }
    }
}
