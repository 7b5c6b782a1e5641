/*
 * Keeps one save file's local and cloud versions side by side and applies the player's choice.
 * Cloud overwrites the local file under SaveData.CommonPath with the cloud text, and Local uploads
 * the local file's text through the Steam remote storage client.
 */
using HeathenEngineering.SteamworksIntegration.API;
using System.IO;
using System.Text;

public class CloudAndLocalSaveCompare
{
    public string file;
    public string ext;
    public string FileName => file + ext;

    public ECloudAndLocalSaveCompare selected;

    public int localRetryCount;
    public int cloudRetryCount;

    public string localSaveDate;
    public string cloudSaveDate;

    public string localPlayerName;
    public string cloudPlayerName;

    public string cloudSaveData;

    public void SelectCloud()
    {
        // Once selected leaves None, both Select methods return at once, so only the first choice
        // takes effect.
        if(selected != ECloudAndLocalSaveCompare.None)
            return;

        File.WriteAllText(Path.Combine(SaveData.CommonPath, file + ext), cloudSaveData, Encoding.UTF8);

        selected = ECloudAndLocalSaveCompare.Cloud;
    }

    public void SelectLocal()
    {
        if(selected != ECloudAndLocalSaveCompare.None)
            return;

        string sendData = File.ReadAllText(Path.Combine(SaveData.CommonPath, FileName), Encoding.UTF8);

        if(RemoteStorage.Client.FileWrite(FileName, sendData, Encoding.UTF8))
        {
            UnityEngine.Debug.Log(FileName + " 클라우드에 저장 성공");
        }
        else
        {
            UnityEngine.Debug.Log(FileName + " 클라우드에 저장 실패");
        }

        // Set to Local whether or not FileWrite succeeded; the result only reaches the log.
        selected = ECloudAndLocalSaveCompare.Local;
    }
}
