using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The notice shown over the title at start (photosensitivity warning, early access note): the
/// confirm button closes it, and "never show again" keeps it closed on later starts (an option).
/// </summary>
public class UI_EAScreen : UIBase
{
    public Button confirmButton;
    public Toggle neverShowAgainToggle;
    public string neverShowAgainKey = "Photosensitive_NeverShowAgain";

    protected override void Awake()
    {
        base.Awake();
        if (confirmButton)
        {
            confirmButton.onClick.AddListener(Confirm);
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        if (neverShowAgainToggle)
        {
            neverShowAgainToggle.isOn = OptionsBinding.Instance && OptionsBinding.Instance.Options.GetBool(neverShowAgainKey, false);
        }

        if (confirmButton)
        {
            defaultSelectable = confirmButton.gameObject;
        }
    }

    public void Confirm()
    {
        if (OptionsBinding.Instance && neverShowAgainToggle)
        {
            OptionsBinding.Instance.Options.SetBool(neverShowAgainKey, neverShowAgainToggle.isOn);
            OptionsBinding.Instance.Save();
        }

        Close();
    }
}
