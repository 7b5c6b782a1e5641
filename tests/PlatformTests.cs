using System;
using System.IO;
using System.Linq;
using HeathenEngineering.SteamworksIntegration.API;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Settings and the platform around the game: the options panel, the title's other buttons, button glyphs
/// that follow the control scheme, Steam's floating keyboard, analytics consent, and quitting.
/// </summary>
public class PlatformTests : GameTest
{
    static void Click(string name, Component under)
    {
        Button button = under.GetComponentsInChildren<Button>().First(b => b.name == name);
        Assert.True(GameStart.Click(button), name + " could not be pressed");
    }

    static void Pointer(GameObject target, ExecuteEvents.EventFunction<IPointerDownHandler> down)
    {
        ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left }, down);
        Tick();
    }

    static GameObject Row(UI_OptionsPanel options, string row, string child) =>
        options.GetComponentsInChildren<Transform>(true).First(t => t.name == row).Find(child).gameObject;

    /// <summary>The title as a player meets it: its questions answered (data collection declined), the lobby shown.</summary>
    static UI_TitleLobby ShowTitle()
    {
        BuildScene();
        UI_TitleLobby lobby = UnityEngine.Object.FindObjectsOfType<UI_TitleLobby>(true).Single();
        Button options = lobby.GetComponentsInChildren<Button>(true).Single(b => b.name == "OptionsButton");
        for (int i = 0; i < 600 && !(options.isActiveAndEnabled && options.IsInteractable()); i++)
        {
            GameStart.Click(GameStart.ButtonOf<UI_CloudSaveComparer>("LocalButton"));
            GameStart.Click(GameStart.ButtonOf<UI_EAScreen>("CloseButton"));
            GameStart.Click(GameStart.ButtonOf<UI_DataAgreementPanel>("DeclineButton"));
            UI_LanguagePanel language = UnityEngine.Object.FindObjectOfType<UI_LanguagePanel>();
            if (language && language.defaultSelectable) GameStart.Click(language.defaultSelectable.GetComponent<Button>());
            Tick();
        }
        Assert.True(options.isActiveAndEnabled && options.IsInteractable(), "the title lobby did not show");
        return lobby;
    }

    [Fact]
    public void PauseOptionsTakeTheirOwnClicksArrowsAndKeysAndCloseIntoTheOptionFiles()
    {
        StartHost();
        Press("UI/Cancel");
        UI_PausePanel pause = UIManager.Instance.GetElement<UI_PausePanel>();
        Click("OptionsButton", pause);
        UI_OptionsPanel options = UIManager.Instance.GetElement<UI_OptionsPanel>();
        // The pause panel gives up control to the options inside it, whose buttons still take clicks.
        Assert.False(pause.IsControlEnabled);

        Click("ControlsTabButton", options);
        Assert.Equal(1, options.tab.CurrentSelectedTab);
        Actions.FindAction("Player/Dash").ApplyBindingOverride(0, "<Keyboard>/x");
        Click("ResetKeybindingsButton", options);
        GameStart.Click(GameStart.FindButton("YesButton"));
        Assert.Equal("/Keyboard/space", Actions.FindAction("Player/Dash").controls[0].path);
        Click("GameTabButton", options);
        Assert.Equal(0, options.tab.CurrentSelectedTab);

        // The mouse steps a box with its arrows; the keyboard steps the box the pointer is over.
        Pointer(Row(options, "CameraShake", "LeftArrow"), ExecuteEvents.pointerDownHandler);
        Assert.Equal(2, OptionsBinding.Instance.Options.GetInt("CameraShake", 3));
        GameObject damageBox = Row(options, "PartyMemberDamage", "Box");
        ExecuteEvents.Execute(damageBox, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
        Actions.FindAction("UI/Navigate").SetValue(new Vector2(1f, 0f));
        Tick();
        Actions.FindAction("UI/Navigate").SetValue(Vector2.zero);
        Tick();
        Assert.True(OptionsBinding.Instance.Options.GetBool("PartyMemberDamage", false));
        // The frame limit is the box's step in the display's limits: 60 frames a second.
        Pointer(Row(options, "LimitFPS", "RightArrow"), ExecuteEvents.pointerDownHandler);
        Row(options, "MuteBackgroundAudio", "Toggle").GetComponent<Toggle>().isOn = true;

        Click("CloseButton", options);
        Assert.False(options.IsOpened);
        Assert.Equal(60, Application.targetFrameRate);
        string saved = File.ReadAllText(Path.Combine(Application.persistentDataPath, "Options.xml"));
        Assert.Contains("k=\"CameraShake\">2<", saved);
        Assert.Contains("k=\"PartyMemberDamage\">True<", saved);
        Assert.Contains("k=\"Volume_MuteBackgroundAudio\">True<", saved);
        Assert.Contains("k=\"LimitFPS\">1<", File.ReadAllText(Path.Combine(Application.persistentDataPath, "DeviceOptions.xml")));

        // Open again, the boxes show what was chosen.
        Click("OptionsButton", pause);
        Assert.Equal(Loc._("UI_Options_FPS_60"), Row(options, "LimitFPS", "Value").GetComponent<TMP_Text>().text);
        Press("UI/Cancel");
        Assert.False(options.IsOpened);
        Assert.True(pause.IsControlEnabled);
        Assert.Empty(errors);
    }

    // The pad's stick pushed one way, then let go.
    static void Move(float x, float y)
    {
        InputAction navigate = Actions.FindAction("UI/Navigate");
        InputControl stick = GameStart.ControlOf(navigate, true);
        navigate.SetValue(new Vector2(x, y), stick);
        Tick();
        navigate.SetValue(Vector2.zero, stick);
        Tick();
    }

    [Fact]
    public void ThePadMovesDownThePauseMenuToTheOptionsAndBetweenTheirRows()
    {
        StartHost();
        GameStart.Press("UI/Cancel", true);
        Move(0f, -1f);
        GameStart.Press("UI/Submit", true);
        Assert.True(UIManager.Instance.GetElement<UI_OptionsPanel>().IsOpened);
        // Down to the camera shake, one step weaker; back up to the party damage, switched on.
        Move(0f, -1f);
        Move(-1f, 0f);
        Assert.Equal(2, OptionsBinding.Instance.Options.GetInt("CameraShake", 3));
        Move(0f, 1f);
        Move(1f, 0f);
        Assert.True(OptionsBinding.Instance.Options.GetBool("PartyMemberDamage", false));
        Assert.Empty(errors);
    }

    // The pad's first move on the title, after the keyboard and mouse, focuses the lobby's shown entry button and
    // steps on to the options, which its submit opens.
    [Fact]
    public void ThePadAloneMovesDownTheTitleToTheOptions()
    {
        ShowTitle();
        Move(0f, -1f);
        GameStart.Press("UI/Submit", true);
        Assert.True(UIManager.Instance.GetElement<UI_OptionsPanel>().IsOpened);
        Assert.Empty(errors);
    }

    // A first start with the pad alone: its stick goes down to the second language, left to Agree and up to the
    // notice's "never show again", and its Submit takes them, the notice's Close (down) and the lobby's entry button;
    // in the name box the stick goes from the random name's button up to the name field and down to Yes, which starts
    // the game under the name drawn. The options keep the panels' answers.
    [Fact]
    public void ThePadAloneAnswersAFirstStartAndTakesTheRandomName()
    {
        BuildScene();
        TickUntil(() => UnityEngine.Object.FindObjectOfType<UI_LanguagePanel>(), 600);
        foreach (Vector2 move in new[] { Vector2.down, Vector2.left, Vector2.up, Vector2.down })
        {
            Move(move.x, move.y);
            GameStart.Press("UI/Submit", true);
        }
        UI_MessageBox_InputYesNo nameBox = UnityEngine.Object.FindObjectsOfType<UI_MessageBox_InputYesNo>(true).Single();
        for (int i = 0; i < 60 && !nameBox.IsOpened; i++)
        {
            GameStart.Press("UI/Submit", true);
            Tick(10);
        }
        string drawn = nameBox.input.text;
        Move(0f, 1f);
        Assert.Same(nameBox.input.gameObject, EventSystem.current.currentSelectedGameObject);
        Move(0f, -1f);
        GameStart.Press("UI/Submit", true);
        TickUntil(() => NetworkServer.active, 60);
        Assert.True(NetworkServer.active);
        Assert.Equal(drawn, SaveManager.Current.GetString("PlayerName", ""));
        string options = File.ReadAllText(Path.Combine(Application.persistentDataPath, "Options.xml"));
        Assert.Contains("k=\"GamePlayLanguage\">ko-KR<", options);
        Assert.Contains("k=\"DataCollectionAgreement\">True<", options);
        Assert.Contains("k=\"Photosensitive_NeverShowAgain\">True<", options);
        Assert.Empty(errors);
    }

    // A pad press on the title leaves the shared actions bound to the pad; the run's own PlayerInput binds its
    // keyboard scheme again, so the bag's key opens the bag.
    [Fact]
    public void AfterAPadPressOnTheTitleTheRunsKeysWork()
    {
        StartHost(() => GameStart.Press("Player/Dash", true));
        Press("Player/OpenCharacterStatusPanel");
        Assert.True(UIManager.Instance.GetElement<UI_CharacterStatusPanel>().IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void TitleButtonsExportTheFanKitOpenTheWorkshopPlayTheCreditsAndOpenThePages()
    {
        UI_TitleLobby lobby = ShowTitle();
        System.Collections.Generic.List<string> logged = new System.Collections.Generic.List<string>();
        Application.LogCallback log = (m, s, t) => logged.Add(m);
        Application.logMessageReceived += log;

        // The fan-kit button is there with -fan_kit; its panel writes the items out.
        string fanKit = Path.Combine(Application.dataPath, "FanKit", "FanKit.json");
        if (File.Exists(fanKit)) File.Delete(fanKit);
        lobby.fanKitButton.GetComponent<Button>().onClick.Invoke();
        UI_FanKitPanel panel = UnityEngine.Object.FindObjectOfType<UI_FanKitPanel>();
        Assert.True(panel && panel.IsOpened);
        Click("ItemButton", panel);
        UI_FanKitPanel.FankitItem[] items = Newtonsoft.Json.JsonConvert.DeserializeObject<UI_FanKitPanel.FankitItem[]>(File.ReadAllText(fanKit));
        Assert.NotEmpty(items);
        Click("CloseButton", panel);
        Assert.True(lobby.IsControlEnabled);

        lobby.workshopButton.GetComponent<Button>().onClick.Invoke();
        Assert.True(lobby.steamWorkshopPanel.IsOpened);
        Click("CloseButton", lobby.steamWorkshopPanel);
        Assert.False(lobby.steamWorkshopPanel.IsOpened);

        Click("DiscordButton", lobby);
        Click("WishlistButton", lobby);
        Application.logMessageReceived -= log;
        Assert.Contains(logged, m => m.Contains(lobby.discordURL));
        Assert.Contains(logged, m => m.Contains(lobby.wishlistURL));

        // The credits play over the title and, skipped, leave it as it was.
        Click("CreditsButton", lobby);
        Scenario_Credit credit = Scenario_Credit.Current;
        Assert.True(credit && credit.isTitleCredit);
        float startY = credit.creditList.anchoredPosition.y;
        TickUntil(() => credit.creditList.anchoredPosition.y > startY, 1200);
        Keyboard.current.escapeKey.Press();
        TickUntil(() => !credit, 1800);
        Keyboard.current.escapeKey.Release();
        Tick();
        Assert.False(credit);
        Assert.False(NetworkServer.active);
        Assert.True(lobby.IsOpened);
        Assert.Empty(errors);
    }

    // Any key at the credits fast-forwards them: the list scrolls twice as fast.
    [Fact]
    public void AKeyFastForwardsTheCredits()
    {
        UI_TitleLobby lobby = ShowTitle();
        Click("CreditsButton", lobby);
        RectTransform list = Scenario_Credit.Current.creditList;
        float startY = list.anchoredPosition.y;
        TickUntil(() => list.anchoredPosition.y > startY, 1200);
        Tick(150);
        float y = list.anchoredPosition.y;
        Tick(30);
        float normal = list.anchoredPosition.y - y;
        Press("Player/Reload");
        y = list.anchoredPosition.y;
        Tick(30);
        Assert.InRange(list.anchoredPosition.y - y, normal * 1.9f, normal * 2.1f);
        Assert.Empty(errors);
    }

    [Fact]
    public void ButtonGlyphsFollowTheControlScheme()
    {
        StartHost();
        PlayerInput input = UnityEngine.Object.FindObjectOfType<PlayerInput>();
        UI_QuickSlotTutorialBox tutorial = UnityEngine.Object.FindObjectsOfType<UI_QuickSlotTutorialBox>(true).First(b => b.name == "TutorialBox");
        tutorial.Open(0);
        UI_ControllerGlyphImage useItem = tutorial.GetComponentInChildren<UI_ControllerGlyphImage>();
        Assert.Equal("Keyboard_q", useItem.glyphImages[0].sprite.name);
        Press("UI/Cancel");
        Click("OptionsButton", UIManager.Instance.GetElement<UI_PausePanel>());
        UI_OptionsPanel options = UIManager.Instance.GetElement<UI_OptionsPanel>();
        UI_PadGlyphImage pad = options.GetComponentsInChildren<UI_PadGlyphImage>(true).First();
        Assert.False(pad.gameObject.activeSelf);

        // A gamepad picked up: its buttons show, and the pad's directions beside the boxes.
        Gamepad gamepad = InputSystem.AddDevice<Gamepad>();
        input.SwitchCurrentControlScheme("Gamepad", gamepad);
        Assert.Equal("Gamepad_buttonEast", useItem.glyphImages[0].sprite.name);
        Assert.True(pad.gameObject.activeSelf);
        Assert.Equal("Gamepad_dpad_left", pad.glyphImage.sprite.name);
        Assert.Equal("Gamepad_buttonEast", options.GetComponentInChildren<UI_ControllerGlyphImage>().glyphImages[0].sprite.name);

        input.SwitchCurrentControlScheme("Keyboard&Mouse", Keyboard.current, Mouse.current);
        Assert.Equal("Keyboard_q", useItem.glyphImages[0].sprite.name);
        Assert.False(pad.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    // A glyph that wakes before any controls-change handler exists (no scene made yet) starts without one.
    [Fact]
    public void ButtonGlyphWakingBeforeTheControlsHandlerStartsWithoutIt()
    {
        GameObject glyph = new GameObject("Glyph", typeof(UI_ControllerGlyphImage));
        UnityEngine.Object.Destroy(glyph);
        Tick();
        Assert.Empty(errors);
    }

    [Fact]
    public void OnADeckFocusingAFieldShowsSteamsKeyboardAndItsDismissalEndsTheEdit()
    {
        Environment.SetEnvironmentVariable("SteamDeck", "1");
        try
        {
            UI_TitleLobby lobby = ShowTitle();
            EventSystem.current.SetSelectedGameObject(lobby.ipField.gameObject);
            Tick(2);
            Assert.True(lobby.ipField.isFocused);
            Assert.True(Utilities.Client.IsVirtualKeyboardShown);
            Assert.Same(lobby.ipField.transform, Utilities.Client.VirtualKeyboardTextField);
            Assert.True(ControlsChangeHandler.Current.IsVirtualKeyboardOpen);

            Utilities.Client.DismissVirtualKeyboard();
            Tick();
            Assert.False(lobby.ipField.isFocused);
            Assert.False(ControlsChangeHandler.Current.IsVirtualKeyboardOpen);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SteamDeck", null);
        }
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AGameOverIsRecordedForAnalyticsOnlyWithThePlayersConsent(bool agreed)
    {
        // The start declines data collection on the title; the options let the player agree later.
        StartHost();
        if (agreed)
        {
            Press("UI/Cancel");
            Click("OptionsButton", UIManager.Instance.GetElement<UI_PausePanel>());
            UI_OptionsPanel options = UIManager.Instance.GetElement<UI_OptionsPanel>();
            Pointer(Row(options, "DataCollection", "RightArrow"), ExecuteEvents.pointerDownHandler);
            Click("CloseButton", options);
            Press("UI/Cancel");
        }

        Type("SUICIDE");
        string file = PelvaRex.PelvaRexManager.FilePath;
        if (agreed)
        {
            Assert.Contains("\"log_type\":\"session_data\"", File.ReadAllLines(file).Single());
        }
        else
        {
            Assert.False(File.Exists(file));
        }
        Assert.Empty(errors);
    }

    /// <summary>An add-on whose unloading the test sees.</summary>
    public class QuitTestMod : BratavexModBase
    {
        public static int Unloaded;

        protected override void OnModUnloaded() => Unloaded++;
    }

    [Fact]
    public void QuittingDestroysEveryObjectSoTheModsUnload()
    {
        string folder = Path.Combine(AddOnLoader.AddOnsPath, "QuitTestMod-" + Environment.ProcessId);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "metadata.json"), JsonUtility.ToJson(new AddOnMetadata
        {
            modName = "QuitTestMod", dllFile = typeof(QuitTestMod).Assembly.Location, entryClass = typeof(QuitTestMod).FullName
        }));
        try
        {
            BuildScene();
            Tick();
            Assert.Contains(AddOnLoader.LoadedMods, m => m.Instance is QuitTestMod);
            QuitTestMod.Unloaded = 0;

            Application.Quit();
            Assert.Equal(1, QuitTestMod.Unloaded);
            Assert.Empty(AddOnLoader.LoadedMods);
            Assert.False(OptionsBinding.Instance);
        }
        finally
        {
            Directory.Delete(folder, true);
            if (!Directory.EnumerateFileSystemEntries(AddOnLoader.AddOnsPath).Any()) Directory.Delete(AddOnLoader.AddOnsPath);
        }
        Assert.Empty(errors);
    }

    // Steam keeps what the player unlocked with the account: a new start still has it.
    [Fact]
    public void AnUnlockedAchievementIsStillUnlockedAfterARestart()
    {
        BuildScene();
        AchievementManager.UnlockAchievement("FOUND_HIDDEN_ROOM");

        EngineLoop.Reset();
        BuildScene();
        Assert.True(HeathenEngineering.SteamworksIntegration.AchievementData.Get("FOUND_HIDDEN_ROOM").IsAchieved);
        Assert.False(HeathenEngineering.SteamworksIntegration.AchievementData.Get("SEAL").IsAchieved);
        Assert.Empty(errors);
    }
}
