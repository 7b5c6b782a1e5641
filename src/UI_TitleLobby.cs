/*
 * Runs the title screen: picks which buttons to show, fades out the loading screen, starts the
 * music, and starts a host or client session from the selected save profile. Most handlers return
 * early while SteamInvitation.waitForExternalConnect is set. NetworkHost loads or creates the
 * profile's save, then CheckAndStart asks for a player name, and optionally whether to skip the
 * prologue, before saving and calling StartHost. Join loads the profile, makes a fresh temporary
 * run save and connects to the address in ipField.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.API;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class UI_TitleLobby : UIBase
{
	public EventReference bgmSoundEvent;
	
	public UI_OptionsPanel optionsPanel;

	public GameObject workshopButton;
	public GameObject fanKitButton;
	public UIBase steamWorkshopPanel;

	public TMP_InputField ipField;

	public GameObject gameStartButton;
	public GameObject changeProfileButton;

	public bool isBGMPlaying = false;
	public bool hasPrologueClearSave = false;
	public GameObject creditPrefab_Normal;

	GameObject creditInstance;

	public LocalizedString enterYourName = new LocalizedString("EnterYourName");
	public LocalizedString skipPrologue = new LocalizedString("SkipPrologue");
	public LocalizedString saveFileError = new LocalizedString("Title_SaveFileError");

	public List<LocalizedString> randomPlayerNamePool = new List<LocalizedString>();

	public string discordURL = "https://discord.gg/YOUR_INVITE_CODE";
	public string wishlistURL = "https://store.steampowered.com/app/YOUR_STEAM_APP_ID/Sephiria/";

	void Start()
	{
		SteamDeckKeyboard.Bind(ipField);
		
		// CommandLine args 조사
		bool fanKitVisible = false;
		// Set by a "-fan_kit" argument, compared case-insensitively; it drives only the fan kit
		// button.
		bool checkFanKitVisible = false;
		try
		{
			string[] args = Environment.GetCommandLineArgs();
			if (args != null)
			{
				foreach (string arg in args)
				{
					if (arg.ToLower() == "-fan_kit")
					{
						checkFanKitVisible = true;
					}
				}
			}
		}
		catch (Exception ex)
		{
			Debug.LogError("Failed to get command line args: " + ex.Message);
		}
		
		// With Steam running, a matching app id shows the profile button and, in test mode, the
		// workshop button; any other app id hides the fan kit button even when the argument was
		// given.
		if (SingletonObject.Find("SteamManager") && App.Initialized)
        {
			if ((AppData)2436940u == App.Id)
			{
		        changeProfileButton.SetActive(true);
				if (ScreenFader.Instance && ScreenFader.Instance.IsTestMode)
				{
					fanKitVisible = true;
				}
			}
			else
			{
				// Sephiria가 아닌 경우 FanKit 보지 않음
				checkFanKitVisible = false;
			}
        }

		// The start and profile buttons are exclusive; without Steam or a matching id only the
		// start button shows.
		gameStartButton.SetActive(!changeProfileButton.activeSelf);
		workshopButton.SetActive(fanKitVisible);
		fanKitButton.SetActive(checkFanKitVisible);
    }
    
	void Update()
    {
        float alpha = ScreenFader.Instance.loadingScreenImage.alpha;

		// While an external connect is pending, the loading screen keeps its alpha and no music
		// starts.
		if (!SteamInvitation.waitForExternalConnect)
		{
			if (!isBGMPlaying)
			{
				isBGMPlaying = true;
				if(!bgmSoundEvent.IsNull)
				{
                	SoundManager.Instance.PlayBGM(bgmSoundEvent);
				}
			}

            // 서서히 사라짐
            alpha -= Time.unscaledDeltaTime;
			if (alpha < 0)
			{
				alpha = 0;
			}
		}

        ScreenFader.Instance.loadingScreenImage.alpha = alpha;
    }

	public void QuitGame()
	{
		if (SteamInvitation.waitForExternalConnect) return;
        Debug.Log("게임 종료");
        Application.Quit();
    }

	public void OpenCredit()
	{
		// Only one credit instance at a time; further calls do nothing while it exists.
		if (creditInstance)
		{
			return;
		}
		
		// 크레딧 활성화
		// 일반 루트 우선
		if (creditPrefab_Normal)
		{
            creditInstance = Instantiate(creditPrefab_Normal, new Vector3(-1000, -1000), Quaternion.identity);
            creditInstance.GetComponent<Scenario_Credit>().isTitleCredit = true;
		}
	}

    public void NetworkHost()
    {
        if (ScreenFader.Instance.IsFading) return;
        if (SteamInvitation.waitForExternalConnect) return;

        // Does nothing if a server or client is already running, so repeated clicks cannot start a
        // second session.
        if (NetworkServer.active || NetworkClient.active) return;

        string profileName = OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName);

        // No save creates new main and temporary saves; a save that fails to load asks whether to
        // replace it, passing no action for No; a loaded save reuses its temporary save or creates
        // one, then applies the post-load fixes.
        if (!SaveData.Exists(profileName))
        {
            SaveManager.CreateNew(profileName);
            SaveManager.CreateNewTMP(profileName);
            CheckAndStart();
        }
        else if (!SaveManager.Load(profileName))
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(saveFileError.ToString(),() => 
            {
                SaveManager.CreateNew(profileName);
                SaveManager.CreateNewTMP(profileName);
                CheckAndStart();
            }, null);
        }
        else
        {
            if(!SaveManager.LoadTMP(profileName))
            {
                SaveManager.CreateNewTMP(profileName);
            }
            SaveManager.ApplyPostLoadSaveFixes();
            
            CheckAndStart();
        }
    }

    private void CheckAndStart()
	{
		// Empty, whitespace or zero-width-space-only names count as unset; e.g. a name of only
		// zero-width spaces trims to empty.
		if (string.IsNullOrWhiteSpace(SaveManager.Current.GetString("PlayerName", "").Trim().Trim('\u200B')))
		{
			string defaultValue = "";
			if (randomPlayerNamePool.Count > 0)
			{
				defaultValue = randomPlayerNamePool.GetRandom().ToString();
			}

			UI_MessageBox_InputYesNo inputBox = UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>();
			// Lets the input box roll another name from the same pool.
			inputBox.SetRandomGenerator(() => randomPlayerNamePool.GetRandom().ToString(), true);
			
			inputBox.Open(enterYourName.ToString(), (name) =>
			{
                SaveManager.Current.SetString("PlayerName", name);
                
                // The skip question appears only when hasPrologueClearSave is set; both answers
                // save and host, and Yes also marks the prologue cleared.
                if (hasPrologueClearSave)
                {
                    UIManager.Instance.GetElement<UI_MessageBox_YesNo>().Open(skipPrologue.ToString(), () =>
                    {
                        SaveManager.Current.SetBool("DestinySwitch_PrologueClear", true);
                        SaveManager.Save(true);
                        NetworkManager.singleton.StartHost();
                    }, () =>
                    {
                        // Do Nothing, Just Start
                        SaveManager.Save(true);
                        NetworkManager.singleton.StartHost();
                    });
                }
                else
                {
                    SaveManager.Save(true);
                    NetworkManager.singleton.StartHost();
                }
			}, null, defaultValue);
			// Returns here so the host starts only from the name callback, after a name is
			// entered.
			return;
		}

		NetworkManager.singleton.StartHost();
	}

	public void Join()
    {
        if (ScreenFader.Instance.IsFading) return;
        if (SteamInvitation.waitForExternalConnect) return;

        // A literal "localhost" entry is ignored.
        if (ipField.text == "localhost") return;

		string profileName = OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName);
        if (SaveManager.Load(profileName))
        {
            // Joining always makes a fresh temporary run save stamped with the current
            // SaveVersion; if the profile fails to load, nothing happens.
            SaveManager.CreateNewTMP(profileName);
            SaveManager.CurrentRun.SetInt("SaveVersion", SaveManager.SaveVersion);
            SaveManager.ApplyPostLoadSaveFixes();
		    
            NetworkManager.singleton.networkAddress = ipField.text;
            NetworkManager.singleton.StartClient();
        }
    }

	public void OpenOptionsPanel()
	{
		if (SteamInvitation.waitForExternalConnect) return;

		optionsPanel.Open();
	}

	public void OpenSteamWorkshopPanel()
	{
		if (SteamInvitation.waitForExternalConnect) return;

		steamWorkshopPanel.Open();
	}

	public void OpenDiscordPage()
	{
		if (SteamInvitation.waitForExternalConnect) return;
		
		Application.OpenURL(discordURL);
	}

	public void OpenSteamWishlistPage()
	{
		if (SteamInvitation.waitForExternalConnect) return;
		
		// Opens the page in the Steam overlay when Steam is running, otherwise in the system
		// browser.
		if (SingletonObject.Find("SteamManager") && App.Initialized)
        {
			Overlay.Client.ActivateWebPage(wishlistURL);
		}
		else
		{
			Application.OpenURL(wishlistURL);
		}
	}
}
