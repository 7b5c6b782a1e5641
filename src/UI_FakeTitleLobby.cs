/*
 * Title-screen lobby whose start button asks for a player name and, on confirm, plays start
 * effects, saves the name and applies it to the observed player before closing. Its other buttons
 * open options, quit, or open community and store pages.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;

public class UI_FakeTitleLobby : UIBase
{
    public StudioEventEmitter gameStartSoundEvent;

    public LocalizedString confirm = new LocalizedString("");

    public void StartGame()
    {
        // A random entry from the pool prefills the input field; an empty pool leaves the field
        // blank.
        LocalizedString chosenName = null;
        if (randomPlayerNamePool.Count > 0)
        {
            chosenName = randomPlayerNamePool.GetRandom();
        }
        
        string inputFieldName = "";
        if (chosenName != null)
        {
            inputFieldName = chosenName.ToString();
        }
        
        UI_MessageBox_InputYesNo messageBox = UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>();
        // When the pool has entries, the message box also gets a generator that draws a new random
        // name.
        if (randomPlayerNamePool.Count > 0)
        {
            messageBox.SetRandomGenerator(() => { return randomPlayerNamePool.GetRandom().ToString(); }, true);
        }
        messageBox.Open(confirm.ToString(), name =>
        {
            if (gameStartSoundEvent)
            {
                gameStartSoundEvent.Play();
            }
            GameCamera.Instance.glitch.Play(2);
            Vector3 prevPos = GameCamera.Instance.Observer.transform.position;
            GameCamera.Instance.targetTracker.CreateCameraShaking(prevPos, EShakeCameraType.Impact, new Vector2(0.1f, 0f), 0.3f, 1f);
            UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 1f, 1f, 0.1f), 1f, EFlashScreenTImeType.SCALED);
            // The chosen name is stored in the current save and written to the player object the
            // camera observes.
            SaveManager.Current.SetString("PlayerName", name);
            
            GameCamera.Instance.Observer.GetComponent<PlayerAvatar>().NetworkplayerNameSource = name;
            
            Close();
        }, null, inputFieldName, "", false, 14);
    }
    
    public List<LocalizedString> randomPlayerNamePool = new List<LocalizedString>();

    public void OpenOptionPanel()
    {
        UIManager.Instance.GetElement<UI_OptionsPanel>().Open();
    }

    public void QuitGame()
    {
        Debug.Log("게임 종료");
        Application.Quit();
    }
    
    public string discordURL = "https://discord.gg/example-invite";

    public void OpenDiscordPage()
    {
        Application.OpenURL(discordURL);
    }
    
    public string wishlistURL = "https://store.steampowered.com/app/YOUR_APP_ID/Sephiria/";

    public void OpenSteamWishlistPage()
    {
        // Uses the Steam overlay when the Steamworks API is initialized, and the system browser
        // otherwise.
        if (HeathenEngineering.SteamworksIntegration.API.App.Initialized)
        {
            HeathenEngineering.SteamworksIntegration.API.Overlay.Client.ActivateWebPage(wishlistURL);
        }
        else
        {
            Application.OpenURL(wishlistURL);
        }
    }
}
