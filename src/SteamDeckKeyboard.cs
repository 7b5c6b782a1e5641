/*
 * Shows Steam's floating gamepad keyboard over a TMP_InputField and keeps the one field being
 * edited in static state. Bind attaches a SteamDeckKeyboardTrigger, whose per-frame focus check
 * calls Show when focus arrives and NotifyFieldDefocused when it leaves. Show records the field
 * and its callback, then asks the Steam utilities client to draw the keyboard over the field. A
 * listener added once sends Steam's keyboard-closed event to HandleKeyboardClosed, which clears
 * that state, tells ControlsChangeHandler and runs the callback.
 */
using System;
using HeathenEngineering.SteamworksIntegration;
using API = HeathenEngineering.SteamworksIntegration.API;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

/// <summary>
/// Steam 덱·빅픽처 환경에서 TMP_InputField 편집 시 Steam 가상 키보드를 띄우는 유틸.
/// Heathen.SteamworksIntegration의 Utilities/Client 기능을 사용합니다.
///
/// [끄는 시점 정책 — 빅픽처에서 수정]
/// • Steam 쪽 FloatingGamepadTextInputDismissed만 구독 (게임 Dismissed 델리게이트는 없음).
/// • 닫힘 원인(확인/Cancel/오버레이 밖 터치 등)을 Steam API가 구분해 주지 않으므로
///   「닫기」는 오직 FloatingGamepadTextInputDismissed에서만 처리한다.
/// • 텍스트가 바뀔 때마다(OnUpdateData) 키보드를 내리는 정책은 사용하지 않는다 — 타이핑 중 즉시 강제 종료.
/// • onClosed만 호출하는 경로는 두지 않는다 — 빌드폼 InputField 잠금 해제는 UI_BuildAssemble 쪽에서 처리.
/// </summary>
public static class SteamDeckKeyboard
{
    /// <summary>
    /// ToSteamMode maps these to Steam's input modes; an unmatched value falls back to single line.
    /// </summary>
    public enum Mode
    {
        SingleLine,
        MultiLine,
        Numeric,
        Email
    }

    /// <summary>
    /// Only one field is tracked: a later Show replaces an earlier field and callback without
    /// running that callback.
    /// </summary>
    static TMP_InputField activeField;
    static Action activeOnClosed;
    static bool keyboardClosedSubscribed;

    internal static void Log(string message)
    {
        // Messages appear only when ScreenFader reports test mode, and they are written at error
        // level.
        if (ScreenFader.Instance != null && ScreenFader.Instance.IsTestMode)
            Debug.LogError($"[SteamDeckKeyboard] {message}");
    }

    /// <summary>편집 트리거 컴포넌트를 붙인다.</summary>
    public static void Bind(TMP_InputField field, Mode mode = Mode.SingleLine, Action onClosed = null)
    {
        if (field == null) return;

        var trigger = field.GetComponent<SteamDeckKeyboardTrigger>();
        // Reuses an existing trigger, so binding the same field again only replaces its mode and
        // callback.
        if (trigger == null) trigger = field.gameObject.AddComponent<SteamDeckKeyboardTrigger>();
        trigger.Setup(field, mode, onClosed);
    }

    /// <summary>키보드·마우스 사용 중일 때만 선택 시 편집모드로 들어가게 한다.</summary>
    public static void UpdateSelectActivation(TMP_InputField field)
    {
        if (field == null) return;
        ControlsChangeHandler handler = ControlsChangeHandler.Current;
        if (handler == null) return;

        // With keyboard and mouse, selecting the field starts editing at once. With other input,
        // selection alone does not, and the Steam keyboard opens only once the field is focused.
        bool useActivateOnSelect = handler.IsUsingKeyboardAndMouse;
        if (field.shouldActivateOnSelect != useActivateOnSelect)
            field.shouldActivateOnSelect = useActivateOnSelect;
    }

    public static void Show(TMP_InputField field, Mode mode = Mode.SingleLine, string source = "", Action onClosed = null)
    {
        if (field == null) return;
        if (!API.App.Initialized)
        {
            Log($"'{field.name}' [{source}] 건너뜀: Steam 미초기화");
            return;
        }

        EnsureKeyboardClosedSubscription();
        activeField = field;
        activeOnClosed = onClosed;

        bool deck = API.Utilities.Client.IsSteamRunningOnSteamDeck;
        bool bigPicture = API.Utilities.Client.IsSteamInBigPictureMode;
        bool overlay = SteamUtils.IsOverlayEnabled();
        GameObject sel = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        Log($"'{field.name}' [{source}] deck={deck} bigPicture={bigPicture} overlay={overlay} selected={(sel != null ? sel.name : "null")}");

        // Show can be called without the trigger, so an unfocused field is activated here.
        if (!field.isFocused)
            field.ActivateInputField();

        Canvas canvas = field.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            Log("건너뜀: 상위 Canvas 없음");
            return;
        }

        // The field's RectTransform and Canvas are passed so Steam can place the keyboard relative
        // to the field on screen.
        bool shown = API.Utilities.Client.ShowVirtualKeyboard(ToSteamMode(mode), (RectTransform)field.transform, canvas);
        Log($"ShowFloatingGamepadTextInput 반환={shown}" + (shown ? "" : " (false면 Steam 오버레이가 게임에 주입되지 않았을 가능성)"));

        // If Steam refuses, the recorded field and callback are dropped, so no later close event
        // can run them.
        if (shown && ControlsChangeHandler.Current != null)
            ControlsChangeHandler.Current.SetVirtualKeyboardOpen(true);
        else if (!shown)
        {
            activeField = null;
            activeOnClosed = null;
        }
    }

    public static void NotifyFieldDefocused(TMP_InputField field)
    {
        // Fields other than the last one shown are ignored, so a stale trigger cannot clear a
        // newer field's state; onClosed is discarded without running.
        if (activeField != field) return;
        Log($"필드 편집모드 종료(보강 해제) field={(field != null ? field.name : "null")}");
        activeField = null;
        activeOnClosed = null;
        if (ControlsChangeHandler.Current != null)
            ControlsChangeHandler.Current.SetVirtualKeyboardOpen(false);
    }

    static void EnsureKeyboardClosedSubscription()
    {
        if (keyboardClosedSubscribed) return;
        keyboardClosedSubscribed = true;
        API.Utilities.Client.EventKeyboardClosed.AddListener(HandleKeyboardClosed);
    }

    /// <summary>
    /// Steam 네이티브 닫힘만 처리:
    /// - ControlsChangeHandler 보강 해제
    /// - TMP_InputField.DeactivateInputField(false)
    /// - Bind 시 등록한 onClosed (용사 이름 등 확정 처리)
    /// </summary>
    static void HandleKeyboardClosed()
    {
        // State is copied and cleared first, so a callback that calls Show again keeps its new
        // field.
        TMP_InputField field = activeField;
        Action onClosed = activeOnClosed;
        activeField = null;
        activeOnClosed = null;
        Log($"키보드 닫힘(FloatingGamepadTextInputDismissed) field={(field != null ? field.name : "null")}");

        if (ControlsChangeHandler.Current != null)
            ControlsChangeHandler.Current.SetVirtualKeyboardOpen(false);

        // After NotifyFieldDefocused, field is already null here and onClosed is not run.
        if (field != null && field.isFocused)
            field.DeactivateInputField();

        onClosed?.Invoke();
    }

    static EFloatingGamepadTextInputMode ToSteamMode(Mode mode)
    {
        switch (mode)
        {
            case Mode.MultiLine: return EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeMultipleLines;
            case Mode.Numeric: return EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeNumeric;
            case Mode.Email: return EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeEmail;
            default: return EFloatingGamepadTextInputMode.k_EFloatingGamepadTextInputModeModeSingleLine;
        }
    }
}
