/*
 * A dialog for choosing between a local save and a cloud save. Open(saveCompare) opens the panel,
 * keeps the comparison object and fills the labels with the file name, modification dates, player
 * names and retry counts, with each value in yellow rich text. Each button forwards the choice to
 * the stored comparison and then closes the panel. The buttons depend on Open(saveCompare) having
 * been called, because the plain Open() leaves saveCompare unset.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class UI_CloudSaveComparer : UIBase
{
    [Header("Last Modified")]
    public LocalizedString lastModified = new("UI_CloudSave_LastModified");
    public TextMeshProUGUI localSaveFileLastModifiedText;
    public TextMeshProUGUI cloudSaveFileLastModifiedText;

    [Header("Save File Content")]
    public LocalizedString playerName = new("UI_CloudSave_PlayerName");
    public LocalizedString retryCount = new("UI_CloudSave_RetryCount");
    public TextMeshProUGUI localSaveFileText;
    public TextMeshProUGUI cloudSaveFileText;

    [Header("Save File Name")]
    public LocalizedString fileName = new("UI_CloudSave_FileName");
    public TextMeshProUGUI fileNameText;

    private CloudAndLocalSaveCompare saveCompare;

    public void Open(CloudAndLocalSaveCompare saveCompare)
    {
        Open();
        this.saveCompare = saveCompare;
        // The LocalizedString fields are interpolated through their ToString conversion.
        fileNameText.text = $"{fileName} : <color=yellow>{saveCompare.FileName}</color>";
        localSaveFileLastModifiedText.text = $"{lastModified}\n<color=yellow>{saveCompare.localSaveDate}</color>";
        cloudSaveFileLastModifiedText.text = $"{lastModified}\n<color=yellow>{saveCompare.cloudSaveDate}</color>";
        localSaveFileText.text = $"{playerName} : <color=yellow>{saveCompare.localPlayerName}</color>\n" +
            $"{retryCount} : <color=yellow>{saveCompare.localRetryCount}</color>";
        cloudSaveFileText.text = $"{playerName} : <color=yellow>{saveCompare.cloudPlayerName}</color>\n" +
            $"{retryCount} : <color=yellow>{saveCompare.cloudRetryCount}</color>";
    }

    public void OnClickLocakButton()
    {
        // The choice is applied before Close, so the selection goes through even if closing
        // changes panel state.
        saveCompare.SelectLocal();
        Close();
    }

    public void OnClickCloudButton()
    {
        saveCompare.SelectCloud();
        Close();
    }
}
