/*
 * A single-button message box. When isDelayButton is set, the yes button stays disabled for a
 * while after opening. Clicking runs the stored callback and closes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MessageBox_Yes : UI_MessageBox
{
    public TextMeshProUGUI text;
    public Button yesButton;
    /// <summary>
    /// Counts the wait before a delayed yes button is enabled; only Update advances it.
    /// </summary>
    public Timer delayTimer = new Timer(1);
    public bool isDelayButton;

    private System.Action yesAction;

    protected override void Awake()
    {
        base.Awake();
        yesButton.onClick.AddListener(ClickYes);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        yesAction = null;
    }    

    void Update()
    {
        if (!isDelayButton)
        {
            return;
        }

        // Once the button is interactable, the timer is no longer advanced.
        if (yesButton.interactable)
        {
            return;
        }

        // Time passes only while the box is updating, and the button is enabled on the frame
        // delayTimer.Update reports completion.
        if (delayTimer.Update(Time.deltaTime))
        {
            yesButton.interactable = true;
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        if (isDelayButton)
        {
            // Disabled on every opening, so each showing starts a new wait.
            yesButton.interactable = false;
        }
    }

    public void Open(string message, System.Action yes)
    {
        Open();
        if (text != null)
        {
            text.text = message;
        }
        yesAction = yes;
    }

    private void ClickYes()
    {
        yesAction?.Invoke();
        Close();
    }
}
