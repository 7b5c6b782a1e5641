/*
 * Lets the player tune the in-world time value with an arc slider, applying each change to the
 * dungeon at once but saving only when the panel closes. OnOpened reads the current value and
 * subscribes to control-scheme changes so the gamepad-only object shows just for non-keyboard
 * input; OnClosed unsubscribes. valueChanged marks unsaved edits, which on close are written under
 * SaveKey with a sound and a camera glitch.
 */
using UnityEngine;
using FMODUnity;
using UnityEngine.InputSystem;

/// <summary>
/// 인게임 설정 - 시간 조절 패널 컨트롤러
/// </summary>
public class UI_TimeControlPanel : UIBase
{
    [Header("Time")]
	public UI_ArcSlider timeSlider;
    
	[Header("Apply FX")]
	public StudioEventEmitter applySoundEvent;

	[Header("Gamepad")]
	public GameObject gamepadOnlyObject;
    
    private float currentValue = DefaultTime;
    
    public const string SaveKey = "Chapter6TimeOverride";
    public const float DefaultTime = 0.5f;
    
    private bool valueChanged = false;

	public override void OnOpened()
	{
		base.OnOpened();

        // 현재 세션의 값으로 초기화 (메뉴 열 때마다 최신 상태 반영)
        currentValue = DungeonManager.Instance.timeInWorld;
        valueChanged = false;
        
		if (timeSlider)
		{
			// Sets the slider without raising its change event, so opening the panel does not
			// count as an edit.
			timeSlider.SetValueWithoutNotify(currentValue);
		}
		
        UpdateGamepadOnlyObject();
        if (ControlsChangeHandler.Current)
        {
            ControlsChangeHandler.Current.OnControlsChanged += HandleControlsChanged;
        }
	}

    private void HandleControlsChanged(PlayerInput input)
    {
        UpdateGamepadOnlyObject();
    }

    private void UpdateGamepadOnlyObject()
    {
        if (gamepadOnlyObject)
        {
            // Desktop UI에서는 키보드/마우스 활성화 상태이므로, Gamepad일 때만 보여줌
            gamepadOnlyObject.SetActive(ControlsChangeHandler.Current && !ControlsChangeHandler.Current.IsUsingKeyboardAndMouse);
        }
    }

    public void SetTimeValue(float value)
	{
        // Values outside 0 to 1 are clamped; e.g. 1.3 becomes 1.
        value = Mathf.Clamp01(value);
        if (!Mathf.Approximately(currentValue, value))
        {
            valueChanged = true;
        }
        currentValue = value;
        
        // 실시간 반영
        DungeonManager.Instance.SetTime(value);
    }

    public void ResetTimeValue()
    {
        SetTimeValue(DefaultTime);
        
        if (timeSlider)
        {
            timeSlider.SetValueWithoutNotify(DefaultTime);
        }
        
        if (applySoundEvent)
        {
            applySoundEvent.Play();
        }
        GameCamera.Instance.glitch.Play(2);
        // Cleared after the reset, so closing afterwards saves nothing unless the player edits
        // again.
        valueChanged = false;
    }

    public override void OnClosed()
    {
        base.OnClosed();
        
        if (ControlsChangeHandler.Current)
        {
            ControlsChangeHandler.Current.OnControlsChanged -= HandleControlsChanged;
        }

        if (valueChanged)
        {
            SaveManager.Current.SetFloat(SaveKey, currentValue);
            SaveManager.Save(true);
            
            if (applySoundEvent)
            {
                applySoundEvent.Play();
            }
            GameCamera.Instance.glitch.Play(2);
            valueChanged = false; // 초기화
        }
    }
}
