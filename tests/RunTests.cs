using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// A run from the title and back: the host plays the run in the network manager's online scene, going to the
/// title loads the title again and its start button starts a new run; a new run begins the chapter the story's
/// switches give (BratavexNetworkManager.NewGame), with the chapter's begin cutscene; a chapter's run ends at the
/// exit after its last stage's boss (DungeonStair_Chapter3End).
/// </summary>
public class RunTests : GameTest
{
    static BratavexNetworkManager Manager => (BratavexNetworkManager)NetworkManager.singleton;

    static string SceneName => SceneManager.GetActiveScene().name;

    [Fact]
    public void GoToTitleShowsTheTitleWhoseStartButtonStartsANewRun()
    {
        StartHost();
        Assert.Equal(Manager.onlineScene, SceneName);

        Press("UI/Cancel");
        Assert.True(GameStart.Click(GameStart.ButtonOf<UI_PausePanel>("TitleButton")));
        Assert.True(GameStart.Click(GameStart.ButtonOf<UI_MessageBox_YesNo>("YesButton")));
        TickUntil(() => SceneName == Manager.titleSceneName, 300);

        Assert.Equal(Manager.titleSceneName, SceneName);
        Assert.False(NetworkServer.active || NetworkClient.active);
        Assert.Null(Object.FindObjectOfType<UI_PausePanel>(true));
        Assert.NotNull(Object.FindObjectOfType<UI_TitleLobby>(true));

        Assert.True(GameStart.PressStart());
        PlayerAvatar player = GameStart.WaitForPlayer();
        Assert.True(player && !player.IsDead);
        Assert.Equal(Manager.onlineScene, SceneName);
        Assert.Equal(0, DungeonManager.Instance.raceId);
        Assert.Empty(errors);
    }

    // The prologue ends in the rabbits' town, where the library's stair down takes the player: the town's arrival
    // clears the prologue, saved so, and the new game after it is chapter 1's, the player free to walk its town.
    [Fact]
    public void PrologueEndsInTheRabbitTownAndTheNextNewGameIsChapter1()
    {
        StartHost();
        DungeonManager.Instance.LoadStageAndMove("Prologue_Library");
        FloorData library = DungeonManager.Instance.FindFloorByName("Library_Stacks");
        TickUntil(() => Player.currentFloorGuid == library.guid && ((TileFloorGenerator)FloorGenerator.FindByGuid(library.guid)).GenerateSuccess, 900);
        PropTests.InteractWith(FloorGenerator.FindByGuid(library.guid).GetComponentInChildren<DungeonStairCustom>());
        FloorData town = DungeonManager.Instance.FindFloorByName("TheRabbittownPrologue2");
        TickUntil(() => Player.currentFloorGuid == town.guid && GameCamera.Instance.CurrentSeeingFloor == FloorGenerator.FindByGuid(town.guid), 900);
        Assert.False(SwitchManager.GetDestinySwitch("PrologueClear"));

        DungeonRoomTests.Walk(Vector2.up, 60);
        TickUntil(() => DungeonManager.Instance.raceId == 6 && Player && DungeonManager.Instance.FindFloorByName("TheRabbittown") is FloorData home
            && Player.currentFloorGuid == home.guid, 1200);

        Assert.Equal(6, DungeonManager.Instance.raceId);
        Assert.True(SwitchManager.GetDestinySwitch("PrologueClear"));
        var saved = new SaveData(true, ".sav");
        Assert.True(saved.Load(SaveManager.Current.BindedFileName));
        Assert.True(saved.GetBool("DestinySwitch_PrologueClear", false));
        // The town's first tutorials closed, the player walks.
        for (int i = 0; i < 4 && UIManager.Instance.CurrentControlStack != null; i++)
        {
            TickUntil(() => GameStart.Click(GameStart.ButtonOf<UI_MessageBox_MultiImageYes>("ConfirmButton")), 300);
            Tick(30);
        }
        Vector3 at = Player.transform.position;
        DungeonRoomTests.Walk(Vector2.left, 30);
        Assert.NotEqual(at, Player.transform.position);
        Assert.Empty(errors);
    }

    [Fact]
    public void FirstDeathAfterThePrologueRestartsChapter1WithoutItsBoss()
    {
        // The prologue is cleared, and its player dies before leaving it.
        StartHost();
        SwitchManager.SetDestinySwitch("PrologueClear", true);

        Type("SUICIDE");
        TickUntil(() => DungeonManager.Instance.raceId == 7 && Player && !Player.IsDead, 900);

        Assert.Equal(7, DungeonManager.Instance.raceId);
        Assert.False(Player.IsDead);
        Assert.Equal(Player.MaxHp, Player.hp);

        // The town's first-death cutscene plays once; the run after the next death is chapter 1 from its start.
        CutScenePlayer cutScene = Object.FindObjectOfType<TownFirstDeathCutSceneTrigger>().cutSceneObject.GetComponent<CutScenePlayer>();
        TickUntil(() => CutScenePlayer.Current == cutScene, 300);
        Assert.Same(cutScene, CutScenePlayer.Current);
        Assert.False(SaveManager.Current.GetBool("FirstDeathCutScene", false));
        TickUntil(() => !cutScene.IsPlaying, 300);
        // The town's fountain and costume tutorials seen.
        SaveManager.Current.SetBool("StartingFountain", false);
        SaveManager.Current.SetBool("CostumeTutorial", false);
        Type("SUICIDE");
        UI_GameOverLabel label = UIManager.Instance.GetElement<UI_GameOverLabel>();
        TickUntil(() => GameStart.Click(label.button), 900);
        TickUntil(() => DungeonManager.Instance.raceId == 6 && Player && !Player.IsDead, 900);
        Assert.Equal(6, DungeonManager.Instance.raceId);
        Assert.Empty(errors);
    }

    [Fact]
    public void Chapter1ClearedBeginsChapter2WithItsCutSceneOnce()
    {
        StartHost(() =>
        {
            SwitchManager.SetDestinySwitch("PrologueClear", true);
            SwitchManager.SetDestinySwitch("Chapter1Clear", true);
        });

        Assert.Equal(9, DungeonManager.Instance.raceId);
        CutScenePlayer cutScene = GameObject.Find("Chapter2BeginCutScene(Clone)").GetComponent<CutScenePlayer>();
        TickUntil(() => !cutScene.IsPlayable, 120);
        Assert.Same(cutScene, CutScenePlayer.Current);
        TickUntil(() => !cutScene.IsPlaying, 300);

        // Seen, and saved so: the next run of chapter 2 begins without it.
        Assert.False(SaveManager.Current.GetBool("Chapter2BeginCutSceneEvent", true));
        // Chapter 2 has begun: the town's HUD shows its main quest.
        TickUntil(() => Player.localDataStorage.mainQuestProgress == 3, 300);
        Assert.Equal(Loc._("UI_Quest_Main_Chapter2_Title"), UIManager.Instance.GetElement<UI_HUDQuestViewer>().mainQuestTitleText.text);
        Assert.Empty(errors);
    }

    [Fact]
    public void Chapter2ClearedBeginsChapter3WithItsCutSceneOnceAndItsMainQuest()
    {
        StartHost(() =>
        {
            SwitchManager.SetDestinySwitch("PrologueClear", true);
            SwitchManager.SetDestinySwitch("Chapter1Clear", true);
            SwitchManager.SetDestinySwitch("Chapter1Complete", true);
            SwitchManager.SetDestinySwitch("Chapter2Clear", true);
        });

        Assert.Equal(13, DungeonManager.Instance.raceId);
        GameObject cutSceneObject = GameObject.Find("Chapter3BeginCutScene(Clone)").GetComponent<Chapter3BeginCutSceneTrigger>().cutSceneObject;
        TickUntil(() => cutSceneObject.activeSelf && !cutSceneObject.GetComponent<CutScenePlayer>().IsPlayable, 120);
        Assert.Same(cutSceneObject.GetComponent<CutScenePlayer>(), CutScenePlayer.Current);
        TickUntil(() => CutScenePlayer.Current == null, 300);

        // Seen, and saved so; chapter 3 has begun: the town's HUD shows its main quest.
        Assert.False(SaveManager.Current.GetBool("Chapter3BeginCutScene", true));
        TickUntil(() => Player.localDataStorage.mainQuestProgress == 5, 300);
        Assert.Equal(Loc._("UI_Quest_Main_Chapter3_Title"), UIManager.Instance.GetElement<UI_HUDQuestViewer>().mainQuestTitleText.text);
        Assert.Empty(errors);
    }

    [Fact]
    public void Chapter1EndsAtTheExitAfterItsLastStagesBossAndItsMainQuestIsCleared()
    {
        StartHost(() => SwitchManager.SetDestinySwitch("PrologueClear", true));
        Assert.Equal(6, DungeonManager.Instance.raceId);
        Type("TELEPORT");
        Object.FindObjectsOfType<UI_TeleportButton>().Single(b => b.stage.name == "Chapter1_Lair").OnClick();
        FloorData lair = DungeonManager.Instance.FindFloorByName("Lair_Entrance");
        TickUntil(() => Player.currentFloorGuid == lair.guid, 900);

        // The boss's floor leads on to the chapter's end.
        FloorData end = DungeonManager.Instance.FindFloorByName("Chapter1_End");
        FloorData boss = DungeonManager.Instance.generatedFloors[lair.connectionToOtherFloors.Single()];
        Assert.Equal(EFloorThreatType.Boss, boss.threatType);
        Assert.Contains(end.guid, boss.connectionToOtherFloors);
        Player.MoveFloorViaWorldmap(end.guid, false, "FLOORSTARTING");
        TickUntil(() => Player.currentFloorGuid == end.guid, 900);

        DungeonStair_Chapter3End exit = FloorGenerator.FindByGuid(end.guid).GetComponentInChildren<DungeonStair_Chapter3End>();
        Player.ReqSetPosition(exit.transform.position + Vector3.down, true);
        Tick(5);
        Press("Player/Interactive");
        Assert.True(GameStart.Click(GameStart.ButtonOf<UI_MessageBoxHolder>("YesButton")));
        Tick(5);

        Assert.Equal(1, SaveManager.Current.GetInt("Chapter1ClearCount", 0));
        Assert.True(SwitchManager.GetDestinySwitch("Chapter1Clear"));
        Assert.True(UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened);
        Assert.DoesNotContain(QuestDatabase.GetCurrentMainQuestNode(SaveManager.Current), n => n.nodeID == "Chapter1");
        Assert.Empty(errors);
    }
}
