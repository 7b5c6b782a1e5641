/*
 * Shows a localized label for a selection box's index. On enable it resets the box to defaultValue
 * and displays that key, and each later change looks up valueDescriptions by index. The array
 * therefore needs an entry for every index the box can reach.
 */
using UnityEngine;
using TMPro;

public class UI_HorizontalSelectionBox_Text : MonoBehaviour
{
    public LocalizedString[] valueDescriptions = new LocalizedString[0];

    public UI_LocalizationStringText valueText;
    public UI_HorizontalSelectionBox box;

    public int defaultValue;

    private void OnEnable()
    {
        box.OnValueChanged += HandleValueChanged;
        box.ChangeValueWithoutNotify(defaultValue);
        valueText.UpdateKey(valueDescriptions[defaultValue].key);
    }

    private void OnDisable()
    {
        box.OnValueChanged -= HandleValueChanged;
    }

    private void HandleValueChanged(int idx)
    {
        valueText.UpdateKey(valueDescriptions[idx].key);
    }
}
