using UnityEngine;

public class UI_OptionBox_LimitFPS : MonoBehaviour
{
	public UI_LocalizationStringText valueText;

	public LocalizedString[] valueDescriptions = new LocalizedString[0];

	public int[] valueLimits = new int[0];

	public UI_HorizontalSelectionBox box;

	private void OnEnable()
	{
		box.OnValueChanged += HandleValueChanged;
		// LimitFPS is read back as a box index, and HandleValueChanged writes valueLimits[idx]: the
		// box's values are the indices of DisplayManager.limitFPSValues.
		int @int = OptionsBinding.Instance.DeviceOptions.GetInt("LimitFPS", 0);
		box.ChangeValueWithoutNotify(@int);
		valueText.UpdateKey(valueDescriptions[@int].key);
	}

	private void OnDisable()
	{
		box.OnValueChanged -= HandleValueChanged;
	}

	private void HandleValueChanged(int idx)
	{
		valueText.UpdateKey(valueDescriptions[idx].key);
		// The stored value is the frame limit's index in DisplayManager.limitFPSValues.
		OptionsBinding.Instance.DeviceOptions["LimitFPS"] = valueLimits[idx];
	}
}
