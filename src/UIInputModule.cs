using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

/// <summary>
/// The game's extra UI actions beside the Input System UI module: tab switching, item rotation and
/// throwing, tablet engraving, the detail tooltip and the right stick scroll. Panels read them
/// through UIInputModule.current; currentModule is the UI module of the same event system.
/// </summary>
public class UIInputModule : MonoBehaviour
{
    public static UIInputModule current { get; private set; }
    public static InputSystemUIInputModule currentModule { get; private set; }

    public InputSystemUIInputModule module;

    [Header("Tabs")]
    public InputActionReference prevTabAction;
    public InputActionReference nextTabAction;
    public InputActionReference prevTabUIAction;
    public InputActionReference nextTabUIAction;

    [Header("Items")]
    public InputActionReference rotateItemControlAction;
    public InputActionReference throwItemControlAction;
    public InputActionReference engraveTabletAction;

    [Header("Misc")]
    public InputActionReference showDetailTooltipAction;
    public InputActionReference rightStickScrollAction;

    private void Awake()
    {
        if (!module)
        {
            module = GetComponent<InputSystemUIInputModule>();
        }
        current = this;
        currentModule = module;
    }

    private void OnEnable()
    {
        current = this;
        currentModule = module;
    }

    private void OnDestroy()
    {
        if (current == this)
        {
            current = null;
            currentModule = null;
        }
    }
}
