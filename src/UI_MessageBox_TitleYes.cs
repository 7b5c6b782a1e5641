/*
 * A box with a title, a message and one button that runs the yes callback once and closes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MessageBox_TitleYes : UI_MessageBox
{
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI text;
    public Button yesButton;

    event System.Action YesAction;

    protected override void Awake()
    {
        base.Awake();
        yesButton.onClick.AddListener(ClickYes);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // Clearing the event means a callback from an earlier opening cannot fire on a later one.
        YesAction = null;
    }

    public void Open(string title, string message, System.Action yes)
    {
        Open();
        titleText.text = title;
        text.text = message;
        YesAction = yes;
    }

    private void ClickYes()
    {
        YesAction?.Invoke();
        Close();
    }
}
