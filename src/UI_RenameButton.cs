using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The stats panel's rename button: asks for a new character name, keeps it in the save and on
/// the local player, then tells the panel through renameCallback.
/// </summary>
public class UI_RenameButton : MonoBehaviour
{
    public Button button;
    public LocalizedString renameMessage = new LocalizedString("UI_StatsPanel_Rename");
    public int maxLength = 14;

    public event Action<string> renameCallback;

    private void Awake()
    {
        if (!button)
        {
            button = GetComponent<Button>();
        }

        if (button)
        {
            button.onClick.AddListener(OpenRename);
        }
    }

    public void OpenRename()
    {
        PlayerAvatar avatar = GameCamera.Instance ? GameCamera.Instance.Observer : null;
        string current = avatar ? avatar.Name : SaveManager.Current.GetString("PlayerName", "");

        UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().Open(renameMessage.ToString(), Rename, null, current, "", false, maxLength);
    }

    /// <summary>
    /// Blank names (spaces and zero-width spaces only) are refused.
    /// </summary>
    public void Rename(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(name.Trim().Trim('\u200B')))
        {
            return;
        }

        SaveManager.Current.SetString("PlayerName", name);

        PlayerAvatar avatar = GameCamera.Instance ? GameCamera.Instance.Observer : null;
        if (avatar)
        {
            avatar.NetworkplayerNameSource = name;
        }

        renameCallback?.Invoke(name);
    }
}
