using System;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Dev commands that lean on data of their own (the floors they move to, the credit prefabs), typed into
/// UI_DevCommandlinePanel on a hosted game, and the chapter 6 scenario props of the town's hidden rooms.
/// </summary>
public class DevCommandTests2 : GameTest
{
    static string FloorName => GameCamera.Instance.CurrentSeeingFloor.name.Replace("(Clone)", "");

    internal static void StartInTown(Action beforeRestart = null)
    {
        StartHost();
        beforeRestart?.Invoke();
        Type("CHAPTER");
        Button chapter1 = UIManager.Instance.GetElement<UI_MessageBox_List>().GetComponentsInChildren<Button>()
            .Single(b => b.GetComponentInChildren<TMPro.TMP_Text>().text == "6 : Race_6_Chapter1");
        ExecuteEvents.Execute(chapter1.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        TickUntil(() => Player && GameCamera.Instance.CurrentSeeingFloor && FloorName == "TheRabbittown", 600);
    }

    [Fact]
    public void MultiOpensTheMultiplayerPanelInThePrologueWithoutTheWayToTheMultiZone()
    {
        StartHost();

        Type("MULTI");

        UI_MultiplayerPanel panel = UIManager.Instance.GetElement<UI_MultiplayerPanel>();
        Assert.True(panel.IsOpened);
        // The prologue's run has no MultiZone floor to enter.
        Assert.False(panel.enterMultiZoneButton.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void SkipPrologueTakesThePlayerToTheProloguesTown()
    {
        StartHost();

        Type("SKIPPROLOGUE");
        TickUntil(() => FloorName == "TheRabbittownPrologue2", 600);

        Assert.Equal(DungeonManager.Instance.FindFloorByName("TheRabbittownPrologue2").guid, Player.currentFloorGuid);
        Assert.Empty(errors);
    }

    [Fact]
    public void PocketDimensionShopMovesEveryoneThereFromTheTownOfChapter1()
    {
        // The shop is a hidden room of the town, the lobby of chapter 1.
        StartInTown();

        Type("POCKETDIMENSIONSHOP");
        TickUntil(() => FloorName == "PocketDimensionShop", 600);

        Assert.Equal(DungeonManager.Instance.FindFloorByName("PocketDimensionShop").guid, Player.currentFloorGuid);
        Assert.Empty(errors);
    }

    [Fact]
    public void CreditNormalScrollsTheCreditsAndHoldingEscapeSkipsToTheThanksAndTheTitle()
    {
        StartHost();
        PlayerAvatar player = Player;

        Type("CREDIT_NORMAL");
        Scenario_Credit credit = Scenario_Credit.Current;
        Assert.NotNull(credit);
        RectTransform list = credit.creditList;
        float startY = list.anchoredPosition.y;
        // The ending waits for the died loading screen (10 s at most), then the intro, then the list scrolls.
        TickUntil(() => list.anchoredPosition.y > startY, 1200);
        Assert.Equal(1, player.blockMoveByInput);

        // Holding escape past the hold time skips to the thanks and the player's name.
        Keyboard.current.escapeKey.Press();
        TickUntil(() => credit.playerNameLabel.text == player.Name, 900);
        Keyboard.current.escapeKey.Release();
        Assert.Equal(Loc._("Scenario_ThanksForPlaying"), credit.thanksLabel.text);
        Assert.False(list.gameObject.activeSelf);

        // Then the ending is saved and everyone leaves for the title.
        TickUntil(() => !NetworkServer.active, 900);
        Assert.True(SwitchManager.GetDestinySwitch("Chapter6_Victory"));
        Assert.Empty(errors);
    }

    [Fact]
    public void CreditHardDarkensThanksThePlayerAndLeavesForTheTitle()
    {
        StartHost();
        PlayerAvatar player = Player;

        Type("CREDIT_HARD");
        Scenario_Thx thx = UnityEngine.Object.FindObjectOfType<Scenario_Thx>();
        TickUntil(() => thx.playerNameLabel.text == player.Name, 600);
        Assert.Equal(1f, thx.screenImage.color.a, 3);
        Assert.Equal(Loc._("Scenario_ThanksForPlaying"), thx.thanksLabel.text);
        Assert.True(SwitchManager.GetDestinySwitch("Chapter6_Victory"));

        TickUntil(() => !NetworkServer.active, 900);
        Assert.Empty(errors);
    }

    [Fact]
    public void TheTownsChapter6HeroIsHiddenOnceTheEscapeSwitchIsSet()
    {
        StartInTown();
        SocialAvatarSpawer spawner = UnityEngine.Object.FindObjectsOfType<SocialAvatarSpawer>().Single(s => s.name == "Chapter6Hero");
        UnitAI_NewBasic hero = spawner.SpawnedCharacter;
        Tick(30);
        Assert.True(hero.gameObject.activeSelf);

        Type("SETDESTINYSWITCH Chapter6_Escaped true");
        Tick(30);
        Assert.False(hero.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void TheLakePlaysItsFirstTalkLightsThePathAndItsBoatGoesBackToTown()
    {
        StartInTown();
        // The lake is a hidden room of the town; the escape of chapter 6 moves the player there.
        DungeonManager.Instance.MoveFloor(Player, DungeonManager.Instance.FindFloorByName("DeepCave_Lake").guid);
        TickUntil(() => FloorName == "DeepCave_Lake", 600);
        Scenario_PathLight light = UnityEngine.Object.FindObjectOfType<Scenario_PathLight>();
        Vector3 lightStart = light.transform.position;

        // The first talk plays once the floor is shown; the light near the player glides to the boat and fades.
        TickUntil(() => SwitchManager.GetSwitch("Chapter6_LakeFirstTalk"), 300);
        Tick(120);
        Transform boat = light.targetTransform;
        Assert.Equal(boat.position, light.transform.position);
        Assert.NotEqual(lightStart, light.transform.position);
        Assert.Equal(0f, light.bodySprite.color.a, 3);

        Player.ReqSetPosition(boat.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Player/Interactive");
        Tick();
        Button yes = UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.name == "YesButton" && b.IsInteractable());
        ExecuteEvents.Execute(yes.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        TickUntil(() => FloorName == "TheRabbittown", 600);

        Assert.True(SwitchManager.GetDestinySwitch("Chapter6_Escaped"));
        Assert.Equal(DungeonManager.Instance.FindFloorByName("TheRabbittown").guid, Player.currentFloorGuid);
        Assert.Empty(errors);
    }

    [Fact]
    public void TheEscapeCountsDownToTheGoalThenTheTempleFallsAndThePlayerReachesTheLake()
    {
        StartInTown();
        Type("SETDESTINYSWITCH Chapter6_Final_FoxTalk true");
        Type("SETDESTINYSWITCH Chapter6_Final_MouseTalk true");
        Type("SETDESTINYSWITCH Chapter6_Final_LionTalk true");
        DungeonManager.Instance.MoveFloor(Player, DungeonManager.Instance.FindFloorByName("QTemple_Final").guid);
        TickUntil(() => FloorName == "QTemple_Final", 600);
        Scenario_Escape escape = UnityEngine.Object.FindObjectOfType<Scenario_Escape>();

        // With the three talks done the countdown shows, the way on closes and the first talk plays.
        TickUntil(() => SwitchManager.GetSwitch("Chapter6_EscapeTalked"), 600);
        Assert.True(escape.baseCanvas.gameObject.activeSelf);
        Assert.False(escape.nextZoneObject.activeSelf);
        Assert.True(SwitchManager.GetDestinySwitch("Chapter6_EscapeTalk"));

        // Reaching the goal, then the move place: the player walks to its target, Tori speaks and leaves, the
        // temple falls and everyone is moved to the lake.
        Player.ReqSetPosition(escape.goalCollider.transform.position, true);
        Tick(60);
        Player.ReqSetPosition(escape.movePlaceCollider.transform.position, true);
        TickUntil(() => FloorName == "DeepCave_Lake", 1800);

        Assert.True(SwitchManager.GetSwitch("QTemple_Final_ToriGone"));
        Assert.Equal(DungeonManager.Instance.FindFloorByName("DeepCave_Lake").guid, Player.currentFloorGuid);
        Assert.Empty(errors);
    }
}
