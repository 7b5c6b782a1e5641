/*
 * Binds a horizontal selection box to the stored data-collection agreement, with index 1 meaning
 * agreed and 0 declined, and updates the description text on each change.
 */
using UnityEngine;

public class UI_DataCollectionAgreementBox : MonoBehaviour
{
    public UI_LocalizationStringText valueText;
    public LocalizedString[] valueDescriptions = new LocalizedString[0];
    public UI_HorizontalSelectionBox box;
    void OnEnable()
    {
        box.OnValueChanged += HandleValueChanged;

        bool dataCollectionAgreement = OptionsBinding.Instance.Options.GetBool("DataCollectionAgreement", false);
        // Setting the value without notify keeps the stored value from being written back through
        // HandleValueChanged.
        box.ChangeValueWithoutNotify(dataCollectionAgreement ? 1 : 0);

        valueText.UpdateKey(valueDescriptions[(dataCollectionAgreement ? 1 : 0)].key);
    }

    void OnDisable()
    {
        box.OnValueChanged -= HandleValueChanged;
    }

    private void HandleValueChanged(int idx)
    {
        valueText.UpdateKey(valueDescriptions[idx].key);
        OptionsBinding.Instance.ChangeDataCollectionAgreementState(idx == 1);
    }
    
}
