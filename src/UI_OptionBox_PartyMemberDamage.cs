/*
 * Shows the PartyMemberDamage bool option as a two-position selection box, where index 0 means
 * false and index 1 means true.
 */
using UnityEngine;

public class UI_OptionBox_PartyMemberDamage : MonoBehaviour
{
	public UI_LocalizationStringText valueText;

	public LocalizedString[] valueDescriptions = new LocalizedString[0];

	public UI_HorizontalSelectionBox box;

	private void OnEnable()
	{
		box.OnValueChanged += HandleValueChanged;
		bool @bool = OptionsBinding.Instance.Options.GetBool("PartyMemberDamage", false);
		box.ChangeValueWithoutNotify(@bool ? 1 : 0);
		valueText.UpdateKey(valueDescriptions[@bool ? 1 : 0].key);
	}

	private void OnDisable()
	{
		box.OnValueChanged -= HandleValueChanged;
	}

	private void HandleValueChanged(int idx)
	{
		valueText.UpdateKey(valueDescriptions[idx].key);
		// Any index other than 1 is saved as false.
		OptionsBinding.Instance.Options.SetBool("PartyMemberDamage", idx == 1);
	}
}
