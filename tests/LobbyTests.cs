using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;
using Xunit;

/// <summary>
/// The game's Steam-facing code: the party lobby, achievements, the cloud-save comparison of the title, and the
/// purchase and DLC checks, against the Steam stand-in (one signed-in user, no purchases).
/// </summary>
public class LobbyTests : GameTest
{
    #region Lobby

    // The multiplayer panel's listen toggle opens the party: a Steam lobby made through the SteamManager's
    // LobbyManager, owned by the host, who is its member; the authenticator then admits players. Turning it
    // off leaves the lobby and closes the room.
    [Fact]
    public void ListenToggleMakesAndLeavesThePartyLobby()
    {
        StartHost();
        LobbyManager lobbyManager = SingletonObject.Find("SteamManager").GetComponent<LobbyManager>();
        UI_MultiplayerAllowListenToggle toggle = new GameObject("AllowListenToggle").AddComponent<UI_MultiplayerAllowListenToggle>();
        try
        {
            toggle.SetListenState(true);
            Tick();
            Assert.True(lobbyManager.HasLobby && lobbyManager.IsPlayerOwner);
            Assert.Equal(new[] { UserData.Me }, lobbyManager.Members.Select(m => m.user));
            Assert.True(BratavexNetworkAuthenticator.allowConnection);

            toggle.SetListenState(false);
            Tick();
            Assert.False(lobbyManager.HasLobby);
            Assert.False(BratavexNetworkAuthenticator.allowConnection);
        }
        finally
        {
            BratavexNetworkAuthenticator.allowConnection = true;
        }
    }

    // A lobby made in the multiplayer panel shows on the HUD: the room viewer names it, its host and its chapter,
    // and the in-game member list holds its member.
    [Fact]
    public void TheHudsRoomViewerShowsTheLobbyMadeInTheMultiplayerPanel()
    {
        StartHost();
        Type("MULTI");
        UI_MultiplayerPanel panel = UIManager.Instance.GetElement<UI_MultiplayerPanel>();
        panel.OnCreateButton();
        panel.lobbyNameInput.text = "Rabbit Hole";
        panel.OnConfirmCreateButton();
        InventoryPanelTests.Click(UIManager.Instance.GetElement<UI_MessageBoxHolder>().GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "YesButton").gameObject);
        Tick(2);

        UI_HUDMultiplayerRoomViewer viewer = UIManager.Instance.GetElement<UI_HUDMultiplayerRoomViewer>();
        Assert.True(viewer.IsOpened);
        Assert.Equal(new[] { "Room: Rabbit Hole", "Host: " + UserData.Me.Name, "Chapter: 0" }, viewer.infoText.text.Split('\n'));
        UI_SteamListInAppUI members = UnityEngine.Object.FindObjectOfType<UI_SteamListInAppUI>();
        Assert.Equal(UserData.Me, members.contentZone.GetComponentInChildren<HeathenEngineering.SteamworksIntegration.UI.FriendProfile>().UserData);
        Assert.Empty(errors);
    }

    // An accepted invite is checked against the invited lobby's data before joining: a lobby of another game
    // version is refused, and so is any lobby while this player is in the prologue, which blocks multiplayer;
    // the reason is shown as a system message and the player stays out of the lobby.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void InvitedLobbyIsCheckedByItsDataBeforeJoining(bool sameVersion)
    {
        StartHost();
        GameObject steamManager = SingletonObject.Find("SteamManager");
        LobbyManager lobbyManager = steamManager.GetComponent<LobbyManager>();
        // the inviting host's lobby, with the data its multiplayer panel writes
        LobbyManager inviter = new GameObject("InvitingHost").AddComponent<LobbyManager>();
        inviter.Create();
        Tick();
        LobbyData invited = inviter.Lobby;
        invited.GameVersion = sameVersion ? Application.version : Application.version + "-other";
        invited["Chapter"] = "0";

        steamManager.GetComponent<SteamInvitation>().HandleLobbyInviteAccepted(invited, UserData.Me);
        Tick(3);

        Assert.False(lobbyManager.HasLobby);
        UI_SystemMessage message = UIManager.Instance.GetElement<UI_SystemMessage>();
        Assert.True(message.IsOpened);
        Assert.Equal(sameVersion, message.messageText.text == "Multiplayer is not available during the prologue.");
    }

    #endregion

    #region Achievements

    // An achievement tied to a destiny switch unlocks on Start only once the save has that switch; one
    // without a switch unlocks whenever its scene starts.
    [Theory]
    [InlineData("", false, true)]
    [InlineData("Chapter1Clear", false, false)]
    [InlineData("Chapter1Clear", true, true)]
    public void AchievementOnStartFollowsItsDestinySwitch(string destinySwitch, bool switchSet, bool unlocked)
    {
        SaveManager.CreateNew(SaveManager.defaultSlotName);
        SwitchManager.SetDestinySwitch("Chapter1Clear", switchSet);
        GameObject scene = new GameObject("Ending");
        scene.SetActive(false);
        UnlockSteamAchievementOnStart achievement = scene.AddComponent<UnlockSteamAchievementOnStart>();
        SetSerialized(achievement, "relatedDestinySwitchId", destinySwitch);
        SetSerialized(achievement, "achievementId", "CHAPTER1_CLEAR");
        scene.SetActive(true);
        Tick();

        Assert.Equal(unlocked, AchievementData.Get("CHAPTER1_CLEAR").IsAchieved);
    }

    // Each Steam user (a cloud folder of its own) keeps its own achievements: one user's unlock is not another's,
    // though their cloud folders lie side by side.
    [Fact]
    public void AchievementsStayWithTheSteamUserWhoUnlockedThem()
    {
        string users = Path.Combine(SaveData.CommonPath, "users-" + Guid.NewGuid().ToString("N"));
        string previous = Environment.GetEnvironmentVariable("GAME_STEAM_CLOUD_DIR");
        try
        {
            Environment.SetEnvironmentVariable("GAME_STEAM_CLOUD_DIR", Path.Combine(users, "first"));
            AchievementOnStartFollowsItsDestinySwitch("", false, true);
            EngineLoop.Reset();
            Environment.SetEnvironmentVariable("GAME_STEAM_CLOUD_DIR", Path.Combine(users, "second"));
            Assert.False(AchievementData.Get("CHAPTER1_CLEAR").IsAchieved);
        }
        finally
        {
            Environment.SetEnvironmentVariable("GAME_STEAM_CLOUD_DIR", previous);
        }
    }

    // The hard mode achievements go by the best hard mode point over every costume (12 and 20 give 20): the
    // 1 and 15 tiers unlock, the 30 tier does not.
    [Fact]
    public void HardModeAchievementsUnlockByTheBestCostumePoint()
    {
        BuildScene();
        SaveManager.CreateNew(SaveManager.defaultSlotName);
        string[] costumes = CostumeDatabase.GetAll().Select(c => c.id).Take(2).ToArray();
        Assert.Equal(2, costumes.Length);
        SaveManager.Current.SetInt("HardModeClearedHighestPoint_Costume_" + costumes[0], 12);
        SaveManager.Current.SetInt("HardModeClearedHighestPoint_Costume_" + costumes[1], 20);

        new GameObject("HardModeAchievements").AddComponent<UnlockSteamAchievementOnStart_HardMode>();
        Tick();

        Assert.True(AchievementData.Get("HARD_MODE_1").IsAchieved);
        Assert.True(AchievementData.Get("HARD_MODE_15").IsAchieved);
        Assert.False(AchievementData.Get("HARD_MODE_30").IsAchieved);
    }

    static void SetSerialized(Component component, string field, object value)
    {
        component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(component, value);
    }

    #endregion

    #region Cloud saves

    // The title compares each save in Steam Cloud with the local one; when they differ it asks which to keep.
    // Keeping the cloud's writes it over the local file, keeping the local one uploads it; the run's TMP save
    // follows the same side.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TitleKeepsTheChosenSideOfADifferingCloudSave(bool keepCloud)
    {
        // a Steam Cloud folder holding only this test's files (inside the tests' save folder)
        string cloudFolder = Path.Combine(SaveData.CommonPath, "cloud-" + Guid.NewGuid().ToString("N"));
        string previous = Environment.GetEnvironmentVariable("GAME_STEAM_CLOUD_DIR");
        Environment.SetEnvironmentVariable("GAME_STEAM_CLOUD_DIR", cloudFolder);
        try
        {
            var (localMain, cloudMain) = DivergedSave("NETCLOUD");
            var (localTmp, cloudTmp) = DivergedSave("NETCLOUDTMP");

            BuildScene();
            UI_CloudSaveComparer comparer = null;
            for (int i = 0; i < 120 && (comparer == null || !comparer.IsOpened); i++)
            {
                Tick();
                comparer = UnityEngine.Object.FindObjectOfType<UI_CloudSaveComparer>(true);
            }
            Assert.True(comparer.IsOpened);
            if (keepCloud)
            {
                comparer.OnClickCloudButton();
            }
            else
            {
                comparer.OnClickLocakButton();
            }
            Tick(30);

            string main = keepCloud ? cloudMain : localMain, tmp = keepCloud ? cloudTmp : localTmp;
            Assert.Equal(main, File.ReadAllText(Path.Combine(SaveData.CommonPath, "NETCLOUD.sav")));
            Assert.Equal(main, File.ReadAllText(Path.Combine(cloudFolder, "NETCLOUD.sav")));
            Assert.Equal(tmp, File.ReadAllText(Path.Combine(SaveData.CommonPath, "NETCLOUDTMP.sav")));
            Assert.Equal(tmp, File.ReadAllText(Path.Combine(cloudFolder, "NETCLOUDTMP.sav")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("GAME_STEAM_CLOUD_DIR", previous);
        }
    }

    // A save written to Steam Cloud and then again on this machine only (no SteamManager yet): the two copies
    // differ in their date and player name.
    static (string local, string cloud) DivergedSave(string file)
    {
        SaveData save = new SaveData(true, ".sav");
        save.CreateNew(file);
        save.SetString("PlayerName", "CloudPlayer");
        save.Save();
        string cloud = File.ReadAllText(Path.Combine(SaveData.CommonPath, file + ".sav"));
        HeathenEngineering.SteamworksIntegration.API.RemoteStorage.Client.FileWrite(file + ".sav", cloud, System.Text.Encoding.UTF8);
        System.Threading.Thread.Sleep(5);
        save.SetString("PlayerName", "LocalPlayer");
        save.Save();
        return (File.ReadAllText(Path.Combine(SaveData.CommonPath, file + ".sav")), cloud);
    }

    #endregion

    #region Purchases

    // The stand-in account owns no purchase: the host's player is not marked as an early access buyer (its
    // earliest purchase time is 0), and a costume of the DLC type is not available even when the save marks it
    // unlocked.
    [Fact]
    public void PurchaseAndDlcChecksRefuseAnUnpaidAccount()
    {
        PlayerAvatar player = StartHost();
        CostumeEntity dlcCostume = ScriptableObject.CreateInstance<CostumeEntity>();
        dlcCostume.id = "NetTestDlcCostume";
        dlcCostume.costumeType = ECostumeUnlockType.Dungreed;
        dlcCostume.dlcAppId = 2500000;
        CostumeDatabase.UnlockCostume(dlcCostume.id);

        Assert.False(player.GetComponent<PlayerSpawner>().isEAPlayer);
        Assert.False(UI_CostumePanel.IsAvailable(dlcCostume));
    }

    #endregion
}
