using System;
using System.IO;
using System.Text;
using UnityEngine;
using HeathenEngineering.SteamworksIntegration.API;

/// <summary>
/// Holds the game's settings: Options (Options.xml, shared through Steam Cloud) and DeviceOptions
/// (DeviceOptions.xml, this machine only: frame limit, fonts). Lives for the whole session; loads
/// both files on Awake, and Save writes them, applies the device settings and raises
/// OnOptionsChanged.
/// </summary>
public class OptionsBinding : MonoBehaviour
{
    public static OptionsBinding Instance { get; private set; }

    public const string OptionsFileName = "Options";
    public const string DeviceOptionsFileName = "DeviceOptions";
    private const string OptionsExtension = ".xml";

    public SaveData Options { get; private set; }
    public SaveData DeviceOptions { get; private set; }

    /// <summary>
    /// Raised after the options were loaded or saved, so listeners re-read the values they use.
    /// </summary>
    public event Action OnOptionsChanged;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        DisplayManager.Initialize();
        LoadOptions();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Reads both option files again (a missing or unreadable file starts empty and is written at
    /// the next Save).
    /// </summary>
    public void LoadOptions()
    {
        Options = new SaveData(false, OptionsExtension);
        if (!Options.Load(OptionsFileName))
        {
            Debug.Log("옵션 파일이 없거나 읽을 수 없어 기본값 사용");
        }

        DeviceOptions = new SaveData(false, OptionsExtension);
        DeviceOptions.Load(DeviceOptionsFileName);

        ApplyDeviceOptions();
        OnOptionsChanged?.Invoke();
    }

    /// <summary>
    /// Writes both files, puts Options.xml in Steam Cloud and tells listeners.
    /// </summary>
    public void Save()
    {
        Options.Save();
        DeviceOptions.Save();

        if (SingletonObject.Find("SteamManager") != null && App.Initialized && RemoteStorage.Client.IsEnabled)
        {
            string path = Path.Combine(SaveData.CommonPath, OptionsFileName + OptionsExtension);
            RemoteStorage.Client.FileWrite(OptionsFileName + OptionsExtension, File.ReadAllText(path, Encoding.UTF8), Encoding.UTF8);
        }

        ApplyDeviceOptions();
        OnOptionsChanged?.Invoke();
    }

    /// <summary>
    /// Records the player's answer to the data collection question and that it was asked.
    /// </summary>
    public void ChangeDataCollectionAgreementState(bool agree)
    {
        Options.SetBool("DataCollectionAgreement", agree);
        Options.SetBool("DataCollectionAgreementInitialized", true);
        Save();
    }

    private void ApplyDeviceOptions()
    {
        // LimitFPS holds the index of the frame limit in DisplayManager.limitFPSValues (the options
        // panel's frame-limit box stores it); 0 means unlimited.
        DisplayManager.SetVSyncAndLimitFPS(QualitySettings.vSyncCount, DeviceOptions.GetInt("LimitFPS", 0));
    }
}
