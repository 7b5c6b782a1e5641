/*
 * Binds a horizontal selection box to an integer option stored under optionKey, in the device or
 * the regular options as useDeviceOptions picks. The box index is stored as is and also selects
 * the description text.
 */
using UnityEngine;

public class UI_OptionBox_Common_Integer : MonoBehaviour
{
	public UI_LocalizationStringText valueText;

	public string optionKey = "PartyMemberFX";

	public LocalizedString[] valueDescriptions = new LocalizedString[0];

	public int defaultValue;

	public bool useDeviceOptions;

	public UI_HorizontalSelectionBox box;

	private SaveData Store
	{
		get
		{
			if (!useDeviceOptions)
			{
				return OptionsBinding.Instance.Options;
			}
			return OptionsBinding.Instance.DeviceOptions;
		}
	}

	private void OnEnable()
	{
		box.OnValueChanged += HandleValueChanged;
		// The stored value has to be a valid index into valueDescriptions, or the lookup below
		// throws.
		int @int = Store.GetInt(optionKey, defaultValue);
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
		Store[optionKey] = idx;
	}
}
