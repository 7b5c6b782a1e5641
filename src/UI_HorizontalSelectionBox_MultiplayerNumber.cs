/*
 * Configures a selection box for picking a player count and keeps its label in step with the
 * index.
 */
using UnityEngine;
using TMPro;

public class UI_HorizontalSelectionBox_MultiplayerNumber : MonoBehaviour
{
    public TextMeshProUGUI valueText;
    public UI_HorizontalSelectionBox box;

    private void OnEnable()
    {
        // The allowed member count defaults to 4, so there are 3 elements whose indices 0..2 are
        // shown as 2..4.
        box.numberOfElements = OptionsBinding.Instance.Options.GetInt("AllowedMultiplayerMember", 4) - 1;
         
        box.OnValueChanged += HandleValueChanged;
        box.ChangeValueWithoutNotify(0);

        // Set by hand because ChangeValueWithoutNotify raises no OnValueChanged.
        valueText.text = "2";
    }

    private void OnDisable()
    {
        box.OnValueChanged -= HandleValueChanged;
    }

    private void HandleValueChanged(int idx)
    {
        valueText.text = (idx + 2).ToString();
    }
}
