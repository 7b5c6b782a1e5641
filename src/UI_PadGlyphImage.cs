/*
 * Shows the button glyph sprite that matches the active input device, and hides its own GameObject
 * when the current scheme is set to hide it. Awake subscribes to the controls-changed event of
 * ControlsChangeHandler.Current and OnDestroy unsubscribes. OnEnable and each event both call
 * UpdateGlyph. UpdateGlyph chooses keyboard or gamepad, reads that device's layout name, maps it
 * to an icon set through ResolveIconSet, looks up iconName there and sizes the Image to the
 * sprite.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

/// <summary>
/// 입력 장치에 맞는 버튼 원형 안 방향 글리프를 표시한다.
/// </summary>
public class UI_PadGlyphImage : MonoBehaviour
{
    /// <summary>
    /// When true, the object is deactivated while a gamepad scheme is active; it pairs with
    /// disableOnKeyboard.
    /// </summary>
    public bool disableOnJoystick;

    [Header("Icon")]
    [Tooltip("아이콘셋의 키 이름. 예: dpad/left, dpad/right, dpad/up, buttonSouth, leftShoulder, leftStick")]
    public string iconName = "dpad/left";

    [Header("ControllerSpecific")]
    public bool disableOnKeyboard = true;
    /// <summary>
    /// Multiplier on the sprite's pixel rect size in SetSprite; a 32x32 sprite at 1.5 gives a 48x48
    /// image.
    /// </summary>
    public float autoFitScale = 1f;

    [Header("Image")]
    public Image glyphImage;


    private void Awake()
    {
        // With no handler at Awake, no subscription is made, so the glyph refreshes only through
        // OnEnable or direct UpdateGlyph calls.
        if (ControlsChangeHandler.Current != null)
        {
            ControlsChangeHandler.Current.OnControlsChanged += HandleChangedControl;
            UpdateGlyph();
        }
    }


    private void OnEnable()
    {
        UpdateGlyph();
    }


    private void OnDestroy()
    {
        if (ControlsChangeHandler.Current != null)
        {
            ControlsChangeHandler.Current.OnControlsChanged -= HandleChangedControl;
        }
    }


    private void HandleChangedControl(PlayerInput playerInput)
    {
        UpdateGlyph();
    }


    public void UpdateGlyph()
    {
        // With no handler present the keyboard branch is never taken, so the gamepad path is used.
        bool useKeyboard = ControlsChangeHandler.Current != null && ControlsChangeHandler.Current.IsUsingKeyboardAndMouse;
        bool visible = useKeyboard ? !disableOnKeyboard : !disableOnJoystick;

        // Once deactivated here, OnEnable no longer refreshes the glyph until something
        // reactivates the object; the event subscription remains because only OnDestroy removes
        // it.
        if (gameObject.activeSelf != visible)
        {
            gameObject.SetActive(visible);
        }

        if (!visible)
        {
            return;
        }

        // The fallback names are used when no device of that kind is connected, and they go
        // through the same resolution.
        string layout = useKeyboard
            ? (Keyboard.current != null ? Keyboard.current.layout : "Keyboard")
            : (Gamepad.current != null ? Gamepad.current.layout : "Gamepad");

        ControllerIconSet iconSet = ResolveIconSet(layout);
        SetSprite(iconSet != null ? iconSet.FindButtonIcon(iconName) : null);
    }


    /// <summary>
    /// 입력 장치 이름으로 적절한 컨트롤러 아이콘셋을 돌려준다.
    /// </summary>
    private static ControllerIconSet ResolveIconSet(string layout)
    {
        if (string.IsNullOrEmpty(layout) || ControllerManager.Instance == null)
        {
            return null;
        }

        // Layouts derived from DualShockGamepad also match here, so every such variant shares one
        // icon set.
        if (InputSystem.IsFirstLayoutBasedOnSecond(layout, "DualShockGamepad"))
        {
            return ControllerManager.Instance.GetController("DualShock");
        }

        if (InputSystem.IsFirstLayoutBasedOnSecond(layout, "XboxOne"))
        {
            return ControllerManager.Instance.GetController("XboxOne");
        }

        ControllerIconSet exact = ControllerManager.Instance.GetController(layout);
        // Layouts with no set of their own fall back to the common icon set.
        return exact != null ? exact : ControllerManager.Instance.GetCommonController();
    }


    private void SetSprite(Sprite sprite)
    {
        if (glyphImage == null)
        {
            return;
        }

        glyphImage.sprite = sprite;
        // A null sprite collapses the image to zero size.
        glyphImage.rectTransform.sizeDelta = sprite != null ? sprite.rect.size * autoFitScale : Vector2.zero;
    }
}
