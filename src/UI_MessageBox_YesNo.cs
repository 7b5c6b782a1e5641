/*
 * Shows a message with yes and no buttons and runs the callback given to Open for whichever button
 * is clicked, then closes. The callbacks are dropped on close, so they cannot fire for a later
 * message.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_MessageBox_YesNo : UI_MessageBox
{
    public TextMeshProUGUI text;
    public Button yesButton;
    public Button noButton;
    event Action YesAction;
    event Action NoAction;

    protected override void Awake()
    {
        base.Awake();
        yesButton.onClick.AddListener(ClickYes);
        noButton.onClick.AddListener(ClickNo);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        YesAction = null;
        NoAction = null;
    }

    public void Open(string message, System.Action yes, System.Action no)
    {
        Open();
        text.text = message;
        YesAction = yes;
        NoAction = no;
    }

    /// <summary>
    /// The callback runs before Close, so it executes while the box is still open.
    /// </summary>
    private void ClickYes() {
        YesAction?.Invoke();
        Close();
    }
    private void ClickNo() {
        NoAction?.Invoke();
        Close();
    }
}
