using System;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Follows the player's control scheme (keyboard and mouse or gamepad) and tells the UI when it
/// changes. With a gamepad the panels select their default selectable; with keyboard and mouse
/// they keep the current selection. While Steam's virtual keyboard is open, its key presses do
/// not switch the scheme to keyboard.
/// </summary>
public class ControlsChangeHandler : MonoBehaviour
{
    public const string KeyboardAndMouseScheme = "Keyboard&Mouse";

    public static ControlsChangeHandler Current { get; private set; }

    public PlayerInput playerInput;

    public event Action<PlayerInput> OnControlsChanged;

    public string CurrentControlScheme { get; private set; } = KeyboardAndMouseScheme;
    public bool IsUsingKeyboardAndMouse => CurrentControlScheme == KeyboardAndMouseScheme;

    /// <summary>
    /// Panels select their default selectable on gamepad only.
    /// </summary>
    public bool UseDefaultSelectable => !IsUsingKeyboardAndMouse;

    public bool IsVirtualKeyboardOpen { get; private set; }

    private void Awake()
    {
        Current = this;
        if (!playerInput)
        {
            playerInput = GetComponent<PlayerInput>();
        }
    }

    private void OnEnable()
    {
        if (playerInput)
        {
            playerInput.onControlsChanged += HandleControlsChanged;
            if (!string.IsNullOrEmpty(playerInput.currentControlScheme))
            {
                CurrentControlScheme = playerInput.currentControlScheme;
            }
        }
    }

    private void OnDisable()
    {
        if (playerInput)
        {
            playerInput.onControlsChanged -= HandleControlsChanged;
        }
    }

    private void OnDestroy()
    {
        if (Current == this)
        {
            Current = null;
        }
    }

    private void HandleControlsChanged(PlayerInput input)
    {
        string scheme = input.currentControlScheme;
        if (string.IsNullOrEmpty(scheme) || scheme == CurrentControlScheme)
        {
            return;
        }

        // The virtual keyboard types as a keyboard; the player is still on the gamepad.
        if (IsVirtualKeyboardOpen && scheme == KeyboardAndMouseScheme)
        {
            return;
        }

        CurrentControlScheme = scheme;
        // With the pad, the panels that hold control select their default selectable, as when they get control.
        if (UseDefaultSelectable && UIManager.Instance && UIManager.Instance.CurrentControlStack != null)
        {
            foreach (UIBase control in UIManager.Instance.CurrentControlStack)
            {
                control.DoControlSelection(control.defaultSelectable);
            }
        }
        OnControlsChanged?.Invoke(input);
    }

    public void SetVirtualKeyboardOpen(bool open)
    {
        IsVirtualKeyboardOpen = open;

        // Once the keyboard closes, a scheme change it held back takes effect.
        if (!open && playerInput && playerInput.currentControlScheme != CurrentControlScheme)
        {
            HandleControlsChanged(playerInput);
        }
    }
}
