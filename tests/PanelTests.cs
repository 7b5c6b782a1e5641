using System.Linq;
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Panels of the hosted game as a player uses them: opened by their dev command or the game's own
/// flow (Escape for the pause panel), their buttons clicked as the pointer does, and what the game's
/// code then does with the player, the save, the dungeon and the Steam lobby.
/// </summary>
public class PanelTests : GameTest
{
    PlayerAvatar player;

    void Host()
    {
        player = StartHost();
    }

    static T Panel<T>() where T : class => UIManager.Instance.GetElement<T>();

    // Clicks the shown, pressable button of that name (under the given object, if any) as the pointer does.
    static void Click(string name, Component under = null)
    {
        Button button = (under ? under.GetComponentsInChildren<Button>() : Object.FindObjectsOfType<Button>())
            .First(b => b.name == name && b.isActiveAndEnabled && b.IsInteractable());
        Click(button.gameObject);
    }

    // A left click: pressed and let go.
    static void Click(GameObject target)
    {
        var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
        ExecuteEvents.Execute(target, data, ExecuteEvents.pointerUpHandler);
        Tick();
    }

    static string Text(Component under, string name) => under.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == name).text;

    [Fact]
    public void HardModeShardRaisedByAClickGoesIntoTheRun()
    {
        Host();
        Type("HARDMODE");
        UI_HardModePanel panel = Panel<UI_HardModePanel>();
        Assert.True(panel.IsOpened);
        // The first open explains hard mode once.
        Click("YesButton");
        Assert.Same(panel, UIManager.Instance.CurrentControlStack.Single());

        UI_HardModeShardIcon icon = panel.GetComponentsInChildren<UI_HardModeShardIcon>()
            .First(i => i.shardNameText.text == HardModeDatebase.Find("TENACIOUSBODY").aName.ToString());
        // A left click picks the shard and raises it a level.
        Click(icon.gameObject);

        Assert.Equal(1, SaveManager.Current.GetInt("HardModeShard_TENACIOUSBODY_Level", 0));
        int step = HardModeDatebase.Find("TENACIOUSBODY").stepIncreasePerLevel[0];
        Assert.Equal(step.ToString(), panel.stageValueText.text);
        Assert.True(panel.tooltip.activeSelf);
        Press("UI/Cancel");
        Assert.False(panel.IsOpened);
        Assert.Equal(1, DungeonManager.Instance.hardModeShardLevels["TENACIOUSBODY"]);
        Assert.Equal(step, DungeonManager.Instance.CalculateCurrentHardModePoints());
        Assert.Empty(errors);
    }

    // Restarts the run in the first chapter as its dev command does; the run begins in the town.
    void StartChapterOne()
    {
        Type("CHAPTER");
        Click(Panel<UI_MessageBox_List>().GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith("6 ")).gameObject);
        for (int i = 0; i < 600 && (!player || DungeonManager.Instance.raceId != 6 || DungeonManager.Instance.FindFloorByName("TheRabbittown")?.guid != player.currentFloorGuid); i++)
        {
            Tick();
            player = NetworkClient.localPlayer ? NetworkClient.localPlayer.GetComponent<PlayerAvatar>() : null;
        }
        Assert.Equal(DungeonManager.Instance.FindFloorByName("TheRabbittown").guid, player.currentFloorGuid);
    }

    [Fact]
    public void MultiplayerPanelMakesALobbyWithItsSettingsAndLeavesIt()
    {
        Host();
        StartChapterOne();
        Type("MULTI");
        UI_MultiplayerPanel panel = Panel<UI_MultiplayerPanel>();
        Assert.True(panel.searchLobbyGroup.activeSelf);
        Tick();
        // Nobody else hosts a lobby: the search lists none.
        Assert.Empty(panel.lobbyElements);

        Click("CreateButton", panel);
        Assert.True(panel.createLobbyGroup.activeSelf);
        Assert.Equal(UserData.Me.Name + "'s World", panel.lobbyNameInput.text);
        panel.lobbyNameInput.text = "Rabbit Hole";
        // Public, for three players: the arrows step the boxes.
        ExecuteEvents.Execute(panel.privacyBox.transform.Find("Left").gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
        ExecuteEvents.Execute(panel.memberBox.transform.Find("Right").gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
        Assert.Equal("3", Text(panel.memberBox, "Value"));
        Click("ConfirmCreateButton", panel);
        Click("YesButton");
        Tick(2);

        LobbyManager lobbies = SingletonObject.Find("SteamManager").GetComponent<LobbyManager>();
        LobbyData lobby = lobbies.Lobby;
        Assert.True(panel.enteredLobbyGroup.activeSelf);
        Assert.Equal(("Rabbit Hole", Steamworks.ELobbyType.k_ELobbyTypePublic, 3, "open", "1"), (lobby.Name, lobby.Type, lobby.MaxMembers, lobby["pw"], lobby["Chapter"]));
        Assert.Equal("Rabbit Hole", panel.roomNameText.text);
        UI_MultiplayerUserIcon me = panel.contentRoot.GetComponentInChildren<UI_MultiplayerUserIcon>();
        Assert.Equal((UserData.Me.Name, true, false), (me.userNameText.text, me.hostImage.gameObject.activeSelf, me.kickButton.activeSelf));
        // The room code is shown only on asking.
        Assert.Equal("(*******)", panel.roomCodeText.text);
        Click("ToggleRoomCodeButton", panel);
        Assert.Equal("(" + lobby + ")", panel.roomCodeText.text);
        // The host who made the room is taken to the multiplayer zone.
        FloorData zone = DungeonManager.Instance.FindFloorByName("MultiZone");
        for (int i = 0; i < 600 && player.currentFloorGuid != zone.guid; i++)
        {
            Tick();
        }
        Assert.Equal(zone.guid, player.currentFloorGuid);

        // Back in the panel (the move closed it), the room is still there; the zone is where the player stands.
        Type("MULTI");
        Assert.True(panel.enteredLobbyGroup.activeSelf);
        Assert.False(panel.enterMultiZoneButton.gameObject.activeSelf);
        Click("LeaveLobbyButton", panel);
        Click("YesButton");
        Assert.False(lobbies.HasLobby);
        Assert.True(panel.searchLobbyGroup.activeSelf);
        Assert.Empty(panel.contentRoot.GetComponentsInChildren<UI_MultiplayerUserIcon>());
        // Leaving takes the host back to the town.
        FloorData town = DungeonManager.Instance.FindFloorByName("TheRabbittown");
        for (int i = 0; i < 600 && player.currentFloorGuid != town.guid; i++)
        {
            Tick();
        }
        Assert.Equal(town.guid, player.currentFloorGuid);
        Assert.Empty(errors);
    }

    // Joining by a well-formed code of no lobby: Steam answers the data request with a failed update, so the join
    // goes on to the version check, which shows the game's message; the panel then takes another code.
    [Fact]
    public void JoiningByTheCodeOfNoLobbyShowsTheMessageAndCanJoinAgain()
    {
        Host();
        StartChapterOne();
        Type("MULTI");
        UI_MultiplayerPanel panel = Panel<UI_MultiplayerPanel>();
        UI_MessageBox_InputYesNo box = Panel<UI_MessageBox_InputYesNo>();
        Click("JoinByCodeButton", panel);
        box.input.text = "ABC123";
        Click("YesButton", box);
        Tick(2);

        Assert.StartsWith("The room runs another version", Panel<UI_SystemMessage>().messageText.text);
        Click("JoinByCodeButton", panel);
        Assert.True(box.IsOpened);
    }

    // Holds a hold-to-confirm button down until it acts.
    static void Hold(GameObject button)
    {
        var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        ExecuteEvents.Execute(button, data, ExecuteEvents.pointerDownHandler);
        Tick(75);
        ExecuteEvents.Execute(button, data, ExecuteEvents.pointerUpHandler);
        Tick();
    }

    [Fact]
    public void FruitSkewerPicksCategoryFruitsAndKeepsThemForTheNextRun()
    {
        Host();
        Type("TAGBAN");
        UI_FruitSkewerPanel panel = Panel<UI_FruitSkewerPanel>();
        Assert.True(panel.IsOpened);
        // The first open shows how the skewer works; its button is held to confirm.
        Tick(30);
        UI_MessageBox_MultiImageYes tutorial = Panel<UI_MessageBox_MultiImageYes>();
        Assert.True(tutorial.IsOpened);
        Hold(tutorial.confirmButton.gameObject);
        Assert.False(tutorial.IsOpened);

        // One fruit a category of the unlocked charms; the drop bonus takes a place on the skewer.
        UI_FruitSkewerCategoryIcon ember = panel.fruitIconContainer.GetComponentsInChildren<UI_FruitSkewerCategoryIcon>().Single(i => i.Category == "EMBER");
        Assert.Equal(("EMBER", "Ember Fruit"), (ember.Category, ember.nameText.text));
        Click(ember.plusButton.gameObject);
        Assert.Equal("2 / 5", panel.fruitCountText.text);
        Assert.Equal("<color=green>50%</color>", panel.effectInfoContainer.GetComponentInChildren<UI_FruitSkewerEffectInfo>().effectText.text);
        // The ice fruit takes the fruit back first, then goes on the skewer itself.
        Click(ember.minusButton.gameObject);
        Assert.Empty(panel.selectedFruitContainer_Plus.GetComponentsInChildren<UI_FruitSkewerSelectedIcon>());
        Click(ember.minusButton.gameObject);
        Assert.Single(panel.selectedFruitContainer_Minus.GetComponentsInChildren<UI_FruitSkewerSelectedIcon>());
        Assert.Equal("<color=red>-50%</color>", panel.effectInfoContainer.GetComponentInChildren<UI_FruitSkewerEffectInfo>().effectText.text);

        Click("EatButton", panel);
        Assert.False(panel.IsOpened);
        Assert.Equal((1, "EMBER", -1), (SaveManager.Current.GetInt("FruitSkewer_FruitCount", 0),
            SaveManager.Current.GetString("FruitSkewer_Fruit0_Category", ""), SaveManager.Current.GetInt("FruitSkewer_Fruit0_Value", 0)));
        GridInventory.ItemDropBonusData bonus = player.localDataStorage.fruitSkewerBonus.Single();
        Assert.Equal(("EMBER", -1), (bonus.categoryName, bonus.weight));
        Assert.Empty(errors);
    }

    [Fact]
    public void PresetSlotTakesTheEditedWeaponAndCostumeAndAppliesThemToThePlayer()
    {
        Host();
        // Past the tutorial that Muscle's tablet engraving shows when it is put on in the costume panel.
        SaveManager.Current.SetBool("TabletEngravingTutorial", false);
        Type("UNLOCKCOSTUME Muscle");
        Type("PRESET");
        UI_PresetPanel panel = Panel<UI_PresetPanel>();
        // An empty slot is made from what the player wears now.
        Assert.True(panel.disabledPresetSlotCover.activeSelf);
        Click("CreateCurrentSetupButton", panel);
        Assert.False(panel.disabledPresetSlotCover.activeSelf);
        Assert.Equal(1, SaveManager.Current.GetInt("Preset_0_PresetEnabled", 0));

        Click("EditModeOnButton", panel);
        Tick(15);
        Click("WeaponIcon", panel);
        Assert.True(panel.IsWeaponSelectBoxOpened);
        UI_WeaponIcon shortSword = panel.weaponSelectBox.GetComponentsInChildren<UI_WeaponIcon>().Single(i => i.isActiveAndEnabled && i.Entity && i.Entity.id == 1);
        Click(shortSword.gameObject);
        Assert.Equal((1, 1), (SaveManager.Current.GetInt("StartingWeaponID", 0), SaveManager.Current.GetInt("Preset_0_StartingWeaponID", 0)));

        // The costume is picked in the costume panel, which gives it back to the slot as it closes.
        Click("Button", panel.costumeButton.transform.parent);
        UI_CostumePanel costumes = Panel<UI_CostumePanel>();
        Assert.True(costumes.IsOpened);
        Click(costumes.GetComponentsInChildren<UI_CostumeListElement>().Single(e => e.Costume.id == "Muscle").gameObject);
        Press("UI/Cancel");
        Assert.Equal("Muscle", SaveManager.Current.GetString("Preset_0_PlayerCostume", ""));
        Assert.Equal(CostumeDatabase.FindCostumeByID("Muscle").aName.ToString(), panel.costumeNameText.text);

        // Leaving edit mode gives the player back what they wore; applying the slot puts its setup on.
        Click("EditModeOffButton", panel);
        Tick(15);
        Assert.Equal((0, "PinkRabbit"), (SaveManager.Current.GetInt("StartingWeaponID", 0), SaveManager.Current.GetString("PlayerCostume", "")));
        Click("ApplyButton", panel);
        Tick(15);
        Assert.Equal((1, "Muscle"), (SaveManager.Current.GetInt("StartingWeaponID", 0), SaveManager.Current.GetString("PlayerCostume", "")));
        Assert.Equal((1, "Muscle"), (player.localDataStorage.defaultWeapon, player.localDataStorage.defaultCostume));
        Assert.Equal(0, SaveManager.Current.GetInt("Preset_SelectedSlot", -1));
        Assert.Empty(errors);
    }

    [Fact]
    public void EscapePausesTheGameWhoseMenuResumesSetsOptionsAndLeaves()
    {
        Host();
        Press("UI/Cancel");
        UI_PausePanel pause = Panel<UI_PausePanel>();
        Assert.True(pause.IsOpened);
        Assert.Equal(0f, Time.timeScale);
        // The give-up button is for a run in the dungeon; the hard mode summary for a hard run.
        Assert.False(pause.giveupButton.activeSelf || pause.hardModeInfoButton.activeSelf);

        Click("OptionsButton", pause);
        UI_OptionsPanel options = Panel<UI_OptionsPanel>();
        Assert.True(options.IsOpened);
        UI_OptionBox_PartyMemberDamage damage = options.GetComponentInChildren<UI_OptionBox_PartyMemberDamage>();
        damage.box.ChangeNext();
        Assert.True(OptionsBinding.Instance.Options.GetBool("PartyMemberDamage", false));
        Press("UI/Cancel");
        Assert.False(options.IsOpened);
        Assert.True(pause.IsOpened);

        Click("ResumeButton", pause);
        Assert.False(pause.IsOpened);
        Assert.Equal(1f, Time.timeScale);

        // Leaving asks first, then stops the host.
        Press("UI/Cancel");
        Click("TitleButton", pause);
        Assert.True(NetworkServer.active);
        Click("YesButton");
        Assert.False(NetworkServer.active);
        Assert.True(((BratavexNetworkManager)NetworkManager.singleton).requestSelfLeave);
        Assert.Empty(errors);
    }

    [Fact]
    public void AbilityPanelShowsTheEquippedFarmAbilityWithItsTierAndExperience()
    {
        Host();
        // The profile has Strength equipped, with experience past its first tier, as the player's join loads it.
        SaveManager.Current.SetInt("FarmAbility1Exp", 150);
        player.GetComponent<FarmAbilityController>().Load(new[] { new FarmAbilityExpData { id = 1, exp = 150 } }, new[] { 1 });
        Tick();

        Type("ABILITY");
        UI_AbilityPanel panel = Panel<UI_AbilityPanel>();
        Assert.True(panel.IsOpened && Panel<UI_StatsPanel>().IsOpened);
        Assert.False(panel.emptyText.gameObject.activeSelf);
        // Its second tier adds two attack power, which the stats beside it show.
        Assert.Equal("2", Panel<UI_StatsPanel>().statElements.Single(e => e.statHookID == "AP").statusValueText.text);
        UI_FarmElement strength = panel.contentsZone.GetComponentsInChildren<UI_FarmElement>().Single();
        Assert.Equal(1, strength.prefab.id);

        Click(strength.gameObject);
        Assert.Same(strength, panel.SelectedElement);
        Assert.True(strength.selectedCursor.gameObject.activeSelf);
        UI_FarmAbilityTooltip tooltip = Panel<UI_FarmAbilityTooltip>();
        Assert.True(tooltip.IsOpened);
        Assert.Equal(("Attack power +2", "(150 / 300)"), (tooltip.effectText.text, tooltip.expTargetText.text));
        Assert.Equal(2, tooltip.tiers.Count(t => t.gameObject.activeSelf));
        Assert.Empty(errors);
    }
}

/// <summary>
/// The world map as the dungeon's stair opens it (the player's interaction key, wired as the scene wires it):
/// the next floors of the stage to choose from, and the move to the one clicked.
/// </summary>
public class WorldMapPanelTests : GameTest
{
    [Fact]
    public void StairOpensTheWorldMapAndTheChosenFloorIsWhereThePlayerGoes()
    {
        StartHost();
        DungeonManager dungeon = DungeonManager.Instance;
        dungeon.LoadStageAndMove("Prologue_Depths");
        FloorData entrance = dungeon.FindFloorByName("Depths_Entrance");
        TickUntil(() => Player.currentFloorGuid == entrance.guid, 900);

        DungeonStair stair = DungeonTests.FloorOf("Depths_Entrance").GetComponentInChildren<DungeonStair>();
        Player.ReqSetPosition(stair.transform.position + Vector3.down, true);
        Tick(10);
        Press("Interactive");
        UI_NewWorldMapPanel panel = UIManager.Instance.GetElement<UI_NewWorldMapPanel>();
        Assert.True(panel.IsOpened);

        // Every floor the stage shows has its node; only the floors the entrance leads to can be chosen.
        UI_WorldMapStageElement[] nodes = panel.GetComponentsInChildren<UI_WorldMapStageElement>();
        Assert.Equal(dungeon.generatedFloors.Values.Count(f => !f.isHidden), nodes.Length);
        UI_WorldMapStageElement here = nodes.Single(n => n.floor.guid == entrance.guid);
        Assert.True(here.currentMark.activeSelf);
        Assert.Equal(entrance.connectionToOtherFloors.OrderBy(g => g),
            nodes.Where(n => n.buttonBase.IsInteractable()).Select(n => n.floor.guid).OrderBy(g => g));

        UI_WorldMapStageElement next = nodes.First(n => n.buttonBase.IsInteractable());
        ExecuteEvents.Execute(next.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        TickUntil(() => Player.currentFloorGuid == next.floor.guid, 900);

        Assert.Equal(next.floor.guid, Player.currentFloorGuid);
        Assert.Equal(new[] { entrance.guid, next.floor.guid }, Player.floorTravelHistory.Skip(Player.floorTravelHistory.Count - 2));
        Assert.False(panel.IsOpened);
        Assert.Empty(errors);
    }
}
