/*
 * A chat input panel. Opening it subscribes the submit handler and shows every log in the viewer
 * opaque; closing it unsubscribes and makes the viewer transparent again. Each time control is
 * enabled, the field is cleared, limited to 120 characters and focused.
 */
using UnityEngine;
using UnityEngine.Events;
using TMPro;

public class UI_ChatInput : UIBase, IUIPlayerSettable
{
    public UI_HUDLogViewer logViewer;
    public TMP_InputField inputField;
    PlayerAvatar playerAvatar;
    public override void OnOpened()
    {
        base.OnOpened();
        inputField.onSubmit.AddListener(OnSubmitCommand);
        if (logViewer)
        {
            logViewer.ShowAllLogs();
            logViewer.SetTransparency(false);
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
        inputField.onSubmit.RemoveListener(OnSubmitCommand);
        if (logViewer)
        {
            logViewer.SetTransparency(true);
        }
    }

    protected override void OnControlEnabled()
    {
        base.OnControlEnabled();
        inputField.characterLimit = 120;
        inputField.text = "";
        inputField.ActivateInputField();
    }

    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
    }

    public void Disconnect()
    {
        playerAvatar = null;
    }

    public void Chat()
    {
        // Opens only while closed, so repeated chat presses do not reopen the panel.
        if (IsOpened == false)
            Open();
    }

    void OnSubmitCommand(string command)
    {
        // Close runs before the blank check, so submitting empty text still dismisses the panel.
        Close();

        if (string.IsNullOrWhiteSpace(inputField.text))
            return;

        // Reads inputField.text rather than the submitted argument. Connect must have set
        // playerAvatar, because its Name is read here.
        DungeonManager.Instance.Chat(playerAvatar, playerAvatar.Name, inputField.text);
    }
}
