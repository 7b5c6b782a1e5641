/*
 * Watches one bound input field every frame and turns its focus changes into SteamDeckKeyboard
 * calls. Gaining focus shows the keyboard with the stored mode and callback; losing focus or
 * disabling the component releases it. It also refreshes the field's activate-on-select setting
 * each frame.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class SteamDeckKeyboardTrigger : MonoBehaviour
{
    TMP_InputField field;
    SteamDeckKeyboard.Mode mode;
    Action onClosed;
    bool wasFocused;
    bool announced;

    public void Setup(TMP_InputField field, SteamDeckKeyboard.Mode mode, Action onClosed = null)
    {
        this.field = field;
        this.mode = mode;
        this.onClosed = onClosed;
    }

    void Update()
    {
        if (field == null) return;

        SteamDeckKeyboard.UpdateSelectActivation(field);

        if (!announced)
        {
            announced = true;
            SteamDeckKeyboard.Log($"trigger 활성: '{field.name}'");
        }

        bool focused = field.isFocused;
        if (focused && !wasFocused)
            SteamDeckKeyboard.Show(field, mode, "isFocused", onClosed);
        else if (!focused && wasFocused)
            SteamDeckKeyboard.NotifyFieldDefocused(field);

        wasFocused = focused;
    }

    void OnDisable()
    {
        // A field that is still focused when the component is re-enabled therefore counts as newly
        // focused and reopens the keyboard.
        wasFocused = false;
        SteamDeckKeyboard.NotifyFieldDefocused(field);
    }
}
