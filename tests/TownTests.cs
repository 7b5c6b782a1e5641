using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The first chapter's town (data/Floor/TheRabbittown): its training school door with the practice floors behind it, and its
/// time-control station, its starting fountain, costume and preset selectors, its multiplayer object (the MultiZone has one
/// too), its tree portal into the run and its edges (as the chapters' end floors have them).
/// </summary>
public class TownTests : GameTest
{
    static T Panel<T>() where T : class => UIManager.Instance.GetElement<T>();

    // The player walks up to the object and presses the interaction key.
    static void InteractWith(Component target)
    {
        Player.ReqSetPosition(target.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Player/Interactive");
    }

    static FloorGenerator Floor => FloorGenerator.FindByGuid(Player.currentFloorGuid);

    // The door offers no area until a weapon is unlocked; then the school and that weapon's practice floor. There the
    // dummy reports each hit's damage, and the leave door takes the player back beside the school's door.
    [Fact]
    public void TrainingSchoolDoorLeadsToAPracticeFloorWhoseDummyReportsDamage()
    {
        StartHost();
        NpcTests.StartChapterOne();
        FloorGenerator town = Floor;
        TrainingSchoolDoor door = town.GetComponentInChildren<TrainingSchoolDoor>();
        UI_MessageBox_List list = Panel<UI_MessageBox_List>();

        InteractWith(door);
        Assert.False(list.IsOpened);
        Assert.True(Panel<UI_SystemMessage>().IsOpened);

        Type("SETDESTINYSWITCH GreatswordUnlocked true");
        Tick(30);
        InteractWith(door);
        Assert.True(list.IsOpened);
        Button[] areas = list.content.GetComponentsInChildren<Button>();
        Assert.Equal(new[] { "<color=green>" + Loc._("Floor_TrainingSchool_Name") + "</color>", Loc._("Floor_TrainingSchool_GreatSword_Name"), Loc._("UI_MessageBox_Cancel") },
            areas.Select(b => b.GetComponentInChildren<TMPro.TMP_Text>().text));
        Assert.True(GameStart.Click(areas[1]));
        TickUntil(() => Floor && Floor.name.StartsWith("TrainingSchool_GreatSword") && GameCamera.Instance.CurrentSeeingFloor == Floor, 600);
        FloorGenerator practice = Floor;
        Assert.True(practice.isTrainingFloor);
        Assert.Equal(practice.FindSpawnPoint("FLOORSTARTING").SpawnPoint, Player.transform.position);

        DamageDummy dummy = practice.GetComponentInChildren<DamageDummy>();
        Player.ReqSetPosition(dummy.transform.position + Vector3.down * 1.2f, true);
        Tick(10);
        for (int i = 0; i < 30; i++)
        {
            Actions.FindAction("Player/Aim", true).SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(dummy.transform.position));
            Tick(1);
        }
        Press("Player/Fire");
        UI_DamageInfo info = null;
        TickUntil(() => (info = Object.FindObjectsByType<UI_DamageInfo>(FindObjectsSortMode.None).SingleOrDefault(i => i.IsSpawned)) != null, 60);
        Assert.NotNull(info);
        int hit = int.Parse(info.damageText.text);
        Assert.True(hit > 0);
        Assert.Equal(hit.ToString(), info.totalDamageText.text);
        // The dummy takes every hit and stays up.
        Assert.Equal(dummy.MaxHp, dummy.hp);

        InteractWith(practice.GetComponentInChildren<TrainingSchoolLeaveDoor>());
        TickUntil(() => Floor && Floor.name.StartsWith("TheRabbittown") && GameCamera.Instance.CurrentSeeingFloor == Floor, 600);
        Assert.Equal(Floor.FindSpawnPoint("TRAINING_SCHOOL").SpawnPoint, Player.transform.position);
        Assert.Empty(errors);
    }

    // The town's starting fountain, costume selector and preset selector (once the home is rebuilt, the preset item
    // bought and a death seen) open their panels when walked up to; the fountain's pocket offers the unlocked charms
    // that fit the pocket's capacity.
    [Fact]
    public void TownSelectorsOpenTheFountainsPocketTheCostumesAndThePresets()
    {
        StartHost();
        SwitchManager.SetDestinySwitch("RebuildHomeClear", true, false);
        SaveManager.Current.SetInt("TreeShopItem_14_PurchasedCount", 1);
        SaveManager.Current.SetBool("PresetSelectorDeathCheck", true);
        NpcTests.StartChapterOne();

        InteractWith(Floor.GetComponentInChildren<StartingFountain>());
        UI_DimensionPocketPanel pocket = Panel<UI_DimensionPocketPanel>();
        Assert.True(pocket.IsOpened);
        Assert.Equal(12, Player.Inventory.dimensionPocket);
        Assert.NotEmpty(pocket.contentsZone.GetComponentsInChildren<UI_DimensionVaultItemIcon>());
        pocket.Close();

        InteractWith(Floor.GetComponentInChildren<CostumeSelector>());
        Assert.True(Panel<UI_CostumePanel>().IsOpened);
        Panel<UI_CostumePanel>().Close();

        InteractWith(Floor.GetComponentInChildren<PresetSelector>());
        Assert.True(Panel<UI_PresetPanel>().IsOpened);
        Assert.Empty(errors);
    }

    // The town's multiplayer object opens the multiplayer panel, with its way into the MultiZone; a lobby made there
    // (create, confirm, yes) takes the host to the MultiZone, whose own object opens the panel without that way, and
    // its Leave takes the host back to the town.
    [Fact]
    public void MultiplayerObjectsOpenThePanelWhoseLobbyTakesTheHostToTheMultiZoneAndBack()
    {
        StartHost();
        NpcTests.StartChapterOne();
        UI_MultiplayerPanel panel = Panel<UI_MultiplayerPanel>();

        InteractWith(Floor.GetComponentInChildren<MultiplayerOpenObject>());
        Assert.True(panel.IsOpened);
        Assert.True(panel.enterMultiZoneButton.gameObject.activeSelf);
        foreach (string button in new[] { "CreateButton", "ConfirmCreateButton", "YesButton" })
        {
            Assert.True(GameStart.Click(GameStart.FindElement(button)));
            Tick(2);
        }
        TickUntil(() => Floor && Floor.name.StartsWith("MultiZone"), 600);
        Assert.Equal(DungeonManager.Instance.FindFloorByName("MultiZone").guid, Player.currentFloorGuid);

        InteractWith(Floor.GetComponentInChildren<MultiplayerOpenObject>());
        Assert.True(panel.IsOpened);
        Assert.False(panel.enterMultiZoneButton.gameObject.activeSelf);
        Assert.True(GameStart.Click(GameStart.FindElement("LeaveLobbyButton")));
        Assert.True(GameStart.Click(GameStart.FindElement("YesButton")));
        TickUntil(() => Floor && Floor.name.StartsWith("TheRabbittown"), 600);
        Assert.StartsWith("TheRabbittown", Floor.name);
        Assert.Empty(errors);
    }

    // The charms picked at the fountain, as many as fit the pocket, are in the bag when a run starts from the town.
    [Fact]
    public void FountainsPocketCharmsAreInTheBagWhenTheRunStarts()
    {
        StartHost();
        NpcTests.StartChapterOne();
        InteractWith(Floor.GetComponentInChildren<StartingFountain>());
        UI_DimensionPocketPanel pocket = Panel<UI_DimensionPocketPanel>();
        foreach (UI_DimensionVaultItemIcon icon in pocket.contentsZone.GetComponentsInChildren<UI_DimensionVaultItemIcon>().Take(5))
        {
            NpcTests.Click(icon.gameObject);
        }
        pocket.Close();
        int[] picked = Player.localDataStorage.dimensionPocketItem.OrderBy(id => id).ToArray();
        Assert.NotEmpty(picked);

        Type("TELEPORT");
        Object.FindObjectsOfType<UI_TeleportButton>().Single(b => b.stage.name == "Prologue_Depths").OnClick();
        TickUntil(() => Floor && Floor.name.StartsWith("Depths_Entrance"), 900);

        Assert.Equal(picked, Player.Inventory.inventoryMatrix.Values.Select(i => i.EntityID).Where(picked.Contains).OrderBy(id => id));
        Assert.Empty(errors);
    }

    // Item 14 of the tree shop (the presets) is for sale; once it is bought with the home rebuilt, a death counts for
    // the preset selector.
    [Fact]
    public void PresetsBoughtAtTheTreeShopAndADeathMeetThePresetSelectorsConditions()
    {
        StartHost();
        SwitchManager.SetDestinySwitch("RebuildHomeClear", true, false);
        Type("ADDSAPPHIRE 100");
        Type("TREESHOP");
        UI_TreeShopPanel shop = Panel<UI_TreeShopPanel>();
        shop.Select(TreeShopItemDatabase.FindById(14));
        NpcTests.Click(shop.buyButton.gameObject);
        Assert.Equal(1, SaveManager.Current.GetInt("TreeShopItem_14_PurchasedCount", 0));
        shop.Close();

        Type("SUICIDE");

        Assert.True(SaveManager.Current.GetBool("PresetSelectorDeathCheck", false));
        Assert.Empty(errors);
    }

    // The town's time-control station opens its panel; while its dial is selected (as a pad selects it), left and
    // right turn the world's hour a step, which closing the panel keeps.
    [Fact]
    public void TimeStationsDialStepsTheHourWithLeftAndRight()
    {
        StartHost();
        NpcTests.StartChapterOne();
        SaveManager.Current.SetBool("TimeControlTutorial", false);
        SwitchManager.SetDestinySwitch("Chapter6_Victory", true, false);
        TimeControlProp station = Floor.GetComponentInChildren<TimeControlProp>();
        UI_TimeControlPanel panel = Panel<UI_TimeControlPanel>();

        InteractWith(station);
        Assert.True(panel.IsOpened);
        float hour = DungeonManager.Instance.timeInWorld;
        EventSystem.current.SetSelectedGameObject(panel.timeSlider.gameObject);
        var navigate = Actions.FindAction("UI/Navigate", true);
        navigate.SetValue(new Vector2(-1f, 0f));
        Tick(2);
        navigate.SetValue(Vector2.zero);
        Tick(2);

        Assert.Equal(hour - panel.timeSlider.step, DungeonManager.Instance.timeInWorld, 4);
        Assert.Equal(DungeonManager.Instance.timeInWorld, panel.timeSlider.value);
        Press("UI/Cancel");
        Assert.False(panel.IsOpened);
        Assert.Equal(hour - panel.timeSlider.step, SaveManager.Current.GetFloat(UI_TimeControlPanel.SaveKey, 0.5f), 4);
        Assert.Empty(errors);
    }

    static TreePortal TownPortal => Object.FindObjectsByType<TreePortal>(FindObjectsSortMode.None).Single();

    // The player walks up to the town's tree portal, which opens beside them, and enters it once it is lit.
    static void EnterTreePortal()
    {
        TreePortal portal = TownPortal;
        Player.ReqSetPosition(portal.transform.position + Vector3.down, true);
        TickUntil(() => portal.interactable.IsInteractable(Player.gameObject), 120);
        InteractWith(portal);
    }

    // The town's tree portal stands in a chapter race's town before the first death too (race 6, the town portal's switch
    // unset); it lets the player through once it has opened beside them, and takes the run into the race's first stage.
    [Fact]
    public void TreePortalTakesTheRunIntoTheRacesFirstStage()
    {
        StartHost(() => SwitchManager.SetDestinySwitch("PrologueClear", true, false));
        Assert.Equal(6, DungeonManager.Instance.raceId);
        Assert.False(SwitchManager.GetDestinySwitch("EnableTowntreePortal"));
        Assert.False(TownPortal.interactable.IsInteractable(Player.gameObject));

        // It opens as the player comes near, and lets them through once it is lit.
        EnterTreePortal();
        TickUntil(() => Floor && Floor.name.StartsWith("Depths_Entrance"), 900);

        Assert.StartsWith(DungeonManager.Instance.Race.stages[0].firstFloor.name, Floor.name);
        Assert.True(DungeonManager.Instance.isRunStarted);
        Assert.Empty(errors);
    }

    // While a player does a main quest that must be finished in town, the portal keeps everyone there and shows the
    // quest's message.
    [Fact]
    public void TreePortalKeepsTheRunInTownWhileAMainQuestMustBeFinishedThere()
    {
        StartHost(() =>
        {
            SwitchManager.SetDestinySwitch("PrologueClear", true, false);
            SwitchManager.SetDestinySwitch("DeepCave_Hero_Meet_3", true, false);
            SwitchManager.SetDestinySwitch("DeepCave_Hero_Meet_3_TreeTalk", true, false);
        });
        // The deep cave's last meeting puts the player on a main quest; no quest of the data must be finished in town, so
        // the current one is made one here, with a message.
        MainQuestNodeEntity quest = Player.localDataStorage.GetCurrentMainQuestNode()[0];
        quest.mustBeCompletedInTown = true;
        quest.incompleteMessageInTown = new LocalizedString("MainQuest_Chapter1_Objective0");
        try
        {
            EnterTreePortal();
            Tick(60);

            Assert.Equal(Loc._("MainQuest_Chapter1_Objective0"), Panel<UI_SystemMessage>().messageText.text);
            Assert.StartsWith("TheRabbittown", Floor.name);
            Assert.False(DungeonManager.Instance.isRunStarted);
        }
        finally
        {
            quest.mustBeCompletedInTown = false;
            quest.incompleteMessageInTown = new LocalizedString();
        }
        Assert.Empty(errors);
    }

    // The town's edges hold a player who walks west, south, east and north (the fountain's popup and Kenney's greeting
    // seen).
    [Fact]
    public void TownsEdgesHoldAWalkingPlayer()
    {
        StartHost(() =>
        {
            SwitchManager.SetDestinySwitch("PrologueClear", true, false);
            SaveManager.Current.SetBool("StartingFountain", false);
            SwitchManager.SetDestinySwitch("Grasstown_KenneyReward", true, false);
        });
        WalkToTheEdges();
        Assert.Empty(errors);
    }

    // The player walks west, south, east and north, and stops within a unit of the floor's edges (±12, ±9).
    static void WalkToTheEdges()
    {
        var move = Actions.FindAction("Player/Move", true);
        foreach (Vector2 direction in new[] { Vector2.left, Vector2.down, Vector2.right, Vector2.up })
        {
            move.SetValue(direction);
            Tick(400);
            move.SetValue(Vector2.zero);
            float edge = direction.x != 0 ? 12f : 9f;
            Assert.InRange(Vector2.Dot(Player.transform.position - Floor.transform.position, direction), edge - 1f, edge);
        }
    }

    // Each chapter's end floor, reached from its lair's entrance, holds the walking player at its edges too.
    [Fact]
    public void ChapterEndFloorsEdgesHoldAWalkingPlayer()
    {
        StartHost();
        foreach ((int race, int chapter) in new[] { (6, 1), (9, 2), (13, 3) })
        {
            ((BratavexNetworkManager)Mirror.NetworkManager.singleton).RestartGame(false, race);
            TickUntil(() => DungeonManager.Instance.raceId == race && Player && Floor && Floor.name.StartsWith("TheRabbittown") && GameCamera.Instance.CurrentSeeingFloor == Floor, 900);
            Tick(60); // a second in the town before leaving it, as the restart settles there
            DungeonManager.Instance.LoadStageAndMove($"Chapter{chapter}_Lair");
            TickUntil(() => Floor && Floor.name.StartsWith("Lair_Entrance"), 900);
            Player.MoveFloorViaWorldmap(DungeonManager.Instance.FindFloorByName($"Chapter{chapter}_End").guid, false, "FLOORSTARTING");
            TickUntil(() => Floor && Floor.name.StartsWith($"Chapter{chapter}_End"), 900);
            WalkToTheEdges();
        }
        Assert.Empty(errors);
    }
}
