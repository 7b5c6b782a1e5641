/*
 * Shows controller or keyboard icons for the bound input action's controls and refreshes whenever
 * ControlsChangeHandler reports a change. UpdateGlyph collects each control's device layout and
 * readable path, then hides every image. For each control it picks an icon set, shows that icon
 * sized to its sprite, and toggles the whole GameObject by device type. With a single control, the
 * icon goes into the image at onlyOneImageIdx instead of image 0.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class UI_ControllerGlyphImage : MonoBehaviour
{
    [Header("Image Size")]
    public float autoFitScale = 1;

    [Header("ControllerSpecific")]
    public bool disableOnKeyboard;
    public bool disableOnJoystick;

    [Header("Input")]
    public InputActionReference input;

    [Header("UI Elements (Composite)")]
    public Image[] glyphImages = new Image[0];
    public Text[] alternativeTexts = new Text[0];
    public int onlyOneImageIdx;

    /// <summary>
    /// The subscription and the first update happen only if a handler exists at Awake; otherwise
    /// the glyph is never refreshed automatically.
    /// </summary>
    void Awake()
    {
        if (ControlsChangeHandler.Current)
        {
            ControlsChangeHandler.Current.OnControlsChanged += HandleChangedControl;
            UpdateGlyph();
        }
    }
    private void OnDestroy()
    {
        if (ControlsChangeHandler.Current)
        {
            ControlsChangeHandler.Current.OnControlsChanged -= HandleChangedControl;
        }
    }
    void HandleChangedControl(PlayerInput playerInput)
    {
        UpdateGlyph();
    }

    public void UpdateGlyph()
    {
        // This local shadows the field; the field is read through this.onlyOneImageIdx below.
        int onlyOneImageIdx;
        List<string> controlLayout = new List<string>();
        List<string> controlNames = new List<string>();

        InputAction targetAction = input.ToInputAction();
        if (targetAction != null)
        {
            var controls = targetAction.controls;
            // There is one entry per resolved control, so a composite binding yields several
            // names.
            for (int i = 0; i < controls.Count; i++)
            {
                controlLayout.Add(controls[i].device.layout);
                string normalizedName = InputControlPath.ToHumanReadableString(controls[i].path,
                    InputControlPath.HumanReadableStringOptions.OmitDevice);
                controlNames.Add(normalizedName);
            }
        }

        for (int i = 0; i < glyphImages.Length; i++)
        {
            if (glyphImages[i])
            {
                glyphImages[i].enabled = false;
            }
        }
        for (int i = 0; i < controlNames.Count; i++)
        {
            if (controlNames.Count == 1)
            {
                // The configured index is clamped into the glyphImages range, so a stale inspector
                // value cannot index out of bounds.
                onlyOneImageIdx = Mathf.Clamp(this.onlyOneImageIdx, 0, glyphImages.Length - 1);
            }
            else
            {
                onlyOneImageIdx = i;
            }

            // Controls beyond the number of glyph images are skipped.
            if (i < glyphImages.Length)
            {
                ControllerIconSet iconSet;
                // The layout-inheritance check lets layouts derived from these bases share the
                // family icon set before any exact-name lookup.
                if (InputSystem.IsFirstLayoutBasedOnSecond(controlLayout[i], "DualShockGamepad"))
                {
                    iconSet = ControllerManager.Instance.GetController("DualShock");
                }
                else if (InputSystem.IsFirstLayoutBasedOnSecond(controlLayout[i], "XboxOne"))
                {
                    iconSet = ControllerManager.Instance.GetController("XboxOne");
                }
                else
                {
                    iconSet = ControllerManager.Instance.GetController(controlLayout[i]);
                    if (!iconSet)
                    {
                        iconSet = ControllerManager.Instance.GetCommonController();
                    }
                }

                // Because this runs for every control, the last control processed decides whether
                // the object is active. The subscription stays live while the object is inactive,
                // so a later change can turn it back on.
                if (controlLayout[i] == "Keyboard" || controlLayout[i] == "Mouse")
                {
                    gameObject.SetActive(!disableOnKeyboard);
                }
                else
                {
                    gameObject.SetActive(!disableOnJoystick);
                }
                if (glyphImages[onlyOneImageIdx])
                {
                    glyphImages[onlyOneImageIdx].enabled = true;
                    // Example: a 32×32 sprite with autoFitScale 1.5 sizes the image to 48×48; a
                    // missing sprite leaves the image enabled but zero-sized.
                    glyphImages[onlyOneImageIdx].sprite = iconSet.FindButtonIcon(controlNames[i]);

                    // 아이콘이 있을 경우 원래 크기에 맞춰서
                    if (glyphImages[onlyOneImageIdx].sprite)
                        glyphImages[onlyOneImageIdx].rectTransform.sizeDelta = glyphImages[onlyOneImageIdx].sprite.rect.size * autoFitScale;
                    // 아이콘이 없으면 크기 0으로
                    else
                        glyphImages[onlyOneImageIdx].rectTransform.sizeDelta = new Vector2(0, 0);
                }
            }
        }
    }
}
