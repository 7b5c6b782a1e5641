using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

/// <summary>
/// The run's stages laid out from their seeds, and their floors on a hosted game: made, entered, left, and what
/// stands on them (stairs, jars, traps, signs).
/// </summary>
public class DungeonTests : GameTest
{
    static DungeonManager Dungeon => DungeonManager.Instance;

    internal static FloorGenerator FloorOf(string floorName)
    {
        FloorData data = DungeonManager.Instance.FindFloorByName(floorName);
        return data == null ? null : FloorGenerator.FindByGuid(data.guid);
    }

    static StageEntity_Lobby PrologueStage()
    {
        return (StageEntity_Lobby)Resources.Load<RaceEntity>("Race/Race_0_Prologue").lobbyStage;
    }

    [Fact]
    public void StageLaysOutItsFloorsFromTheSeed()
    {
        StageEntity_Lobby stage = PrologueStage();

        FloorData[] a = stage.GenerateStage(null, 7, 0, true, true, false, "", 0);
        FloorData[] b = stage.GenerateStage(null, 7, 0, true, true, false, "", 0);
        FloorData[] c = stage.GenerateStage(null, 8, 2, true, true, false, "", 0);

        Assert.Equal(new[] { "Prologue_Start", "Prologue_Dungeon", "TheRabbittownPrologue2" }, a.Select(f => f.name));
        Assert.All(a, f => Assert.Equal(stage.name, f.stageName));
        Assert.Equal(a.Select(f => f.seed), b.Select(f => f.seed));
        Assert.NotEqual(a.Select(f => f.seed), c.Select(f => f.seed));
        Assert.Equal(a.Length * 2, a.Concat(b).Select(f => f.guid).Distinct().Count());
        // The first floor is the way in; the lobby's other floors are hidden, off the node map.
        Assert.False(a[0].isHidden);
        Assert.True(a[1].isHidden);
        Assert.Equal(-1, a[1].nodeProgress);
        Assert.Equal(new[] { 2, 2, 2 }, c.Select(f => f.globalY));
        Assert.Equal(stage.firstFloor.GetComponent<NetworkIdentity>().assetId, a[0].prefabAssetId);
    }

    // A race's lairs draw their boss among fights whose end opens the way on: chapter 5's QBossAdv, whose first clear wipes
    // the party and ends the run, is in none of them, nor the last boss QQBoss, whose defeat sets chapter 6's
    // Chapter6_DefeatBoss.
    [Fact]
    public void NoRacesLairDrawsTheBossWhoseClearEndsTheRunOrALaterChaptersStory()
    {
        foreach (RaceEntity race in Resources.LoadAll<RaceEntity>("Race"))
        {
            foreach (StageEntity_Choice stage in race.stages.OfType<StageEntity_Choice>())
            {
                Assert.DoesNotContain(stage.fixedEventFloorPrefabs, floor => floor.GetComponentInChildren<BossEnvironment_QBossAdv>(true)
                    || floor.GetComponentInChildren<BossEnvironment_QQBoss>(true));
            }
        }
    }

    [Fact]
    public void ChoiceStageLaysOutLinkedStepsFromTheSeed()
    {
        var stage = (StageEntity_Choice)Resources.Load<RaceEntity>("Race/Race_0_Prologue").stages[0];
        string Layout(FloorData[] floors) => string.Join(";", floors.Select(f =>
            f.name + f.nodeProgress + f.threatType + f.mainEventType + f.seed + f.difficulty + f.hasTraveler + f.generateMerchantType + f.hiddenRoomCount));

        FloorData[] a = stage.GenerateStage(null, 11, 1, true, true, false, "", 0);
        FloorData[] b = stage.GenerateStage(null, 11, 1, true, true, false, "", 0);
        FloorData[] c = stage.GenerateStage(null, 12, 1, true, true, false, "", 0);

        Assert.Equal(Layout(a), Layout(b));
        Assert.NotEqual(Layout(a), Layout(c));
        Assert.Equal("Depths_Entrance", a[0].name);
        FloorData[] step1 = a.Where(f => f.nodeProgress == 1).ToArray();
        FloorData[] step2 = a.Where(f => f.nodeProgress == 2).ToArray();
        Assert.InRange(step1.Length, 2, 3);
        Assert.InRange(step2.Length, 1, 2);
        // Every floor of a step leads to every floor of the next; the last step leads nowhere.
        Assert.Equal(step1.Select(f => f.guid), a[0].connectionToOtherFloors);
        Assert.All(step1, f => Assert.Equal(step2.Select(n => n.guid), f.connectionToOtherFloors));
        Assert.All(step2, f => Assert.Empty(f.connectionToOtherFloors));
        Assert.All(step1.Concat(step2), f => Assert.Equal(EFloorThreatType.Battle, f.threatType));
        Assert.DoesNotContain(a, f => f.mainEventType == EFloorMainEventType.Unknown);
        Assert.Single(a, f => f.hasTraveler);
        Assert.Single(step2, f => f.generateMerchantType == 1);
        // Difficulty climbs from the first step to the last.
        Assert.True(step1[0].difficulty < step2[0].difficulty);
    }

    [Fact]
    public void EnteringTheDungeonMakesItsStageAndTakesThePlayerToItsFirstFloor()
    {
        StartHost();
        Dungeon.LoadStageAndMove("Prologue_Depths");
        FloorData head = Dungeon.FindFloorByName("Depths_Entrance");
        TickUntil(() => Player.currentFloorGuid == head.guid, 900);

        Assert.Equal(new[] { "Prologue", "Prologue_Depths" }, Dungeon.sortedStages);
        Assert.Equal(head.guid, Player.currentFloorGuid);
        // Players entering together are spread within a unit around the starting point.
        Vector3 start = FloorGenerator.FindByGuid(head.guid).FindSpawnPoint("FLOORSTARTING").SpawnPoint;
        Assert.InRange(Vector3.Distance(start, Player.transform.position), 0f, 1f);
        Assert.Equal(1, Dungeon.dungeonEnvironment["IsInDungeon"]);
        Assert.True(Dungeon.isRunStarted);
        Assert.Equal(1, Dungeon.GetStageProgress("Prologue_Depths"));
        Assert.All(head.connectionToOtherFloors, guid => Assert.Equal("Depths_Battle", Dungeon.generatedFloors[guid].name));

        // The stage is made once.
        int floors = Dungeon.generatedFloors.Count;
        Dungeon.LoadStage("Prologue_Depths");
        Assert.Equal(floors, Dungeon.generatedFloors.Count);
    }

    [Fact]
    public void PlayerWalkingWestOnTheDepthsEntranceStopsAtItsWall()
    {
        StartHost();
        Dungeon.LoadStageAndMove("Prologue_Depths");
        FloorData head = Dungeon.FindFloorByName("Depths_Entrance");
        TickUntil(() => Player.currentFloorGuid == head.guid, 900);

        DungeonRoomTests.Walk(Vector2.left, 400);
        Assert.InRange(Player.transform.position.x - FloorGenerator.FindByGuid(head.guid).transform.position.x, -12f, -11f);
    }

    [Fact]
    public void PlayerWalkingNorthOnADepthsBattleFloorStopsAtItsWall()
    {
        StartHost();
        TileFloorGenerator floor = DungeonRoomTests.EnterFloorOfStage("Prologue_Depths", f => f.name == "Depths_Battle");

        DungeonRoomTests.Walk(Vector2.up, 240);
        Vector3 at = Player.transform.position;
        Assert.False(floor.wall.HasTile(floor.wall.WorldToCell(at)));
        Assert.True(floor.wall.HasTile(floor.wall.WorldToCell(at + Vector3.up * 0.5f)));
    }

    /// <summary>
    /// Tiles and props of a generated floor, relative to the floor's position.
    /// </summary>
    static string Snapshot(TileFloorGenerator floor)
    {
        var cells = new List<string>();
        foreach (Tilemap map in new[] { floor.ground, floor.wall, floor.roof })
        {
            map.CompressBounds();
            BoundsInt b = map.cellBounds;
            for (int x = b.min.x; x < b.max.x; x++)
            {
                for (int y = b.min.y; y < b.max.y; y++)
                {
                    TileBase tile = map.GetTile(new Vector3Int(x, y, 0));
                    if (tile)
                    {
                        cells.Add(map.name + x + "," + y + tile.name);
                    }
                }
            }
        }
        var props = new List<Component>();
        props.AddRange(UnityEngine.Object.FindObjectsByType<BreakableProp>(FindObjectsSortMode.None));
        props.AddRange(UnityEngine.Object.FindObjectsByType<AreaSpawnPointProp>(FindObjectsSortMode.None));
        props.AddRange(UnityEngine.Object.FindObjectsByType<RoomDoor>(FindObjectsSortMode.None));
        foreach (Component prop in props)
        {
            Vector3 at = prop.transform.position - floor.transform.position;
            if (Mathf.Abs(at.x) < 250 && Mathf.Abs(at.y) < 250)
            {
                cells.Add(prop.name + at);
            }
        }
        cells.Sort(StringComparer.Ordinal);
        return string.Join(";", cells);
    }

    [Fact]
    public void ProceduralFloorIsMadeFromItsSeed()
    {
        StartHost();
        StageEntity stage = Dungeon.FindStage("Prologue");
        FloorData original = Dungeon.FindFloorByName("Prologue_Dungeon");
        // Two more layouts of the stage on rows of their own: one from the run's stage seed again
        // (LoadDungeon's first draw from the destiny seed), one from another seed.
        int stageSeed = new System.Random(Dungeon.DestinySeed).Next();
        FloorData again = stage.GenerateStage(Dungeon, stageSeed, 3, true, true, false, "", 0)[1];
        FloorData other = stage.GenerateStage(Dungeon, stageSeed + 1, 5, true, true, false, "", 0)[1];
        Assert.Equal(original.seed, again.seed);
        Dungeon.generatedFloors.Add(again.guid, again);
        Dungeon.generatedFloors.Add(other.guid, other);

        var floors = new List<TileFloorGenerator>();
        foreach (FloorData data in new[] { original, again, other })
        {
            Dungeon.FloorAlloc(data.guid);
            floors.Add((TileFloorGenerator)FloorGenerator.FindByGuid(data.guid));
        }
        TickUntil(() => floors.All(f => f.GenerateSuccess), 3000);

        Assert.All(floors, f => Assert.True(f.GenerateSuccess));
        Assert.Equal(new Vector3(original.globalX * 500f, original.globalY * 500f), floors[0].transform.position);
        string first = Snapshot(floors[0]);
        Assert.Contains("Wall", first);
        Assert.Equal(first, Snapshot(floors[1]));
        Assert.NotEqual(first, Snapshot(floors[2]));
        // The entrance room holds the floor's starting point; the entrance, the exit, every
        // combat preset and the two essential rooms were placed.
        Assert.NotNull(floors[0].FindSpawnPoint("FLOORSTARTING"));
        Assert.Equal(7, floors[0].CreateHUDMapUI().Count());
        Assert.Empty(errors);
    }

    [Fact]
    public void PlayerArrivesOnTheStartFloorAndMovesToAnother()
    {
        StartHost();
        FloorGenerator start = FloorOf("Prologue_Start");
        Assert.Equal(start.guid, Player.currentFloorGuid);
        Assert.Equal(start.FindSpawnPoint("FLOORSTARTING").SpawnPoint, Player.transform.position);

        FloorData next = Dungeon.FindFloorByName("Prologue_Dungeon");
        Dungeon.MoveFloor(Player, next.guid);
        TickUntil(() => Player.currentFloorGuid == next.guid, 600);

        FloorGenerator floor = FloorGenerator.FindByGuid(next.guid);
        Assert.Equal(next.guid, Player.currentFloorGuid);
        Assert.Equal(floor.FindSpawnPoint("FLOORSTARTING").SpawnPoint, Player.transform.position);
        Assert.Equal(next.guid, Dungeon.eachPlayersPosition[Player.netId]);
        Assert.Equal(next.guid, Player.floorTravelHistory[^1]);
        // Nobody is left on the start floor, so it was released.
        Tick(2);
        Assert.False(start);
    }

    [Fact]
    public void PlayerUsesTheStairWithinReachToGoDown()
    {
        StartHost();
        FloorGenerator start = FloorOf("Prologue_Start");
        Interactable stair = start.GetComponentInChildren<DungeonStairCustom>().GetComponent<Interactable>();
        string down = Dungeon.FindFloorByName("Prologue_Dungeon").guid;

        // Out of reach the key does nothing.
        Press("Interactive");
        Tick(30);
        Assert.False(stair.IsHighlighted);
        Assert.Equal(start.guid, Player.currentFloorGuid);

        Player.ReqSetPosition(stair.transform.position + Vector3.down, true);
        Tick(10);
        Assert.True(stair.IsHighlighted);
        Press("Interactive");
        TickUntil(() => Player.currentFloorGuid == down, 600);

        Assert.Equal(down, Player.currentFloorGuid);
        Assert.Equal(FloorGenerator.FindByGuid(down).FindSpawnPoint("FLOORSTARTING").SpawnPoint, Player.transform.position);
    }

    static IEnumerable<string> Choices() => UIManager.Instance.GetElement<UI_NewWorldMapPanel>().GetComponentsInChildren<UI_WorldMapStageElement>()
        .Where(n => n.buttonBase.IsInteractable()).Select(n => n.floor.guid).OrderBy(g => g);

    static void Choose(FloorData floor)
    {
        UI_WorldMapStageElement node = UIManager.Instance.GetElement<UI_NewWorldMapPanel>().GetComponentsInChildren<UI_WorldMapStageElement>()
            .Single(n => n.floor.guid == floor.guid);
        Assert.True(GameStart.Click(node.buttonBase));
        TickUntil(() => Player.currentFloorGuid == floor.guid, 900);
    }

    // A generated floor's exit room holds the stair down (the room names the prop by its prefab's name): it opens
    // the world map with the next step's floors to choose from.
    [Fact]
    public void ExitRoomOfAGeneratedFloorHoldsTheStairDown()
    {
        StartHost();
        TileFloorGenerator floor = DungeonRoomTests.EnterFloorOfStage("Prologue_Depths", f => f.nodeProgress == 1);
        DungeonStair stair = floor.GetComponentInChildren<DungeonStair>();
        Assert.Equal(EStairDir.Down, stair.stairDir);

        PropTests.InteractWith(stair);

        Assert.True(UIManager.Instance.GetElement<UI_NewWorldMapPanel>().IsOpened);
        Assert.Equal(Dungeon.generatedFloors[floor.guid].connectionToOtherFloors.OrderBy(g => g), Choices());
        Assert.Empty(errors);
    }

    // A stair whose room sets its lock tells the player it is locked and opens no world map.
    [Fact]
    public void LockedStairSaysItIsLockedAndOpensNoWorldMap()
    {
        StartHost();
        TileFloorGenerator floor = DungeonRoomTests.EnterFloorOfStage("Prologue_Depths", f => f.nodeProgress == 1);
        DungeonStair stair = floor.GetComponentInChildren<DungeonStair>();
        stair.isLocked = true;

        PropTests.InteractWith(stair);

        Assert.False(UIManager.Instance.GetElement<UI_NewWorldMapPanel>().IsOpened);
        Assert.Equal(Loc._("SystemMessage_Locked"), UIManager.Instance.GetElement<UI_SystemMessage>().messageText.text);
        Assert.Empty(errors);
    }

    // Where a stage ends, its stair makes the race's next stage and the world map offers that stage's first floor:
    // the depths, which the prologue and the chapters share, lead a chapter's run into its own lair; the host's pick
    // takes the joined player along.
    [Fact]
    public void StairWhereAStageEndsLeadsIntoTheRacesNextStage()
    {
        StartHost(() => SwitchManager.SetDestinySwitch("PrologueClear", true));
        PlayerAvatar guest = NetworkServer.connections[NetworkTests.Join((LocalTransport)Transport.active)].identity.GetComponent<PlayerAvatar>();
        TileFloorGenerator floor = DungeonRoomTests.EnterFloorOfStage("Prologue_Depths", f => f.nodeProgress == 2);

        PropTests.InteractWith(floor.GetComponentInChildren<DungeonStair>());

        FloorData lair = Dungeon.FindFloorByName("Lair_Entrance");
        Assert.Equal(new[] { "Town", "Prologue_Depths", "Chapter1_Lair" }, Dungeon.sortedStages);
        Assert.Equal("Chapter1_Lair", lair.stageName);
        Assert.Equal(new[] { lair.guid }, Choices());
        Choose(lair);
        TickUntil(() => guest.currentFloorGuid == lair.guid, 900);
        Assert.Equal(lair.guid, Player.currentFloorGuid);
        Assert.Equal(lair.guid, guest.currentFloorGuid);
        Assert.Empty(errors);
    }

    // The prologue's dungeon floor, a floor of its lobby, leads by its stair into the race's first stage, which the
    // player enters as a stage: the run starts in the dungeon there.
    [Fact]
    public void PrologueDungeonLeadsIntoTheFirstStageWhereTheRunStarts()
    {
        StartHost();
        TileFloorGenerator floor = DungeonRoomTests.EnterFloorOfStage("Prologue", f => f.name == "Prologue_Dungeon");
        Assert.False(Dungeon.isRunStarted);

        PropTests.InteractWith(floor.GetComponentInChildren<DungeonStair>());

        FloorData head = Dungeon.FindFloorByName("Depths_Entrance");
        Assert.Equal(new[] { head.guid }, Choices());
        Choose(head);
        Assert.Equal(head.guid, Player.currentFloorGuid);
        Assert.True(Dungeon.isRunStarted);
        Assert.Equal(1, Dungeon.dungeonEnvironment["IsInDungeon"]);
        Assert.Empty(errors);
    }

    [Fact]
    public void JarBreaksOnceItsHPIsGoneAndIsTakenAway()
    {
        StartHost();
        FloorGenerator start = FloorOf("Prologue_Start");
        GameObject made = start.CreateProp(77, PropDatabase.FindPropById("Breakable_Jar"), start.transform.position, Vector3.one);
        BreakableProp jar = made.GetComponent<BreakableProp>();
        int broken = 0;
        jar.OnBreak += p => broken++;
        DamageInstance Hit(float damage) => DamageInstance.GetDamage(Player, "Test", jar.transform.position, -1L, damage);

        Assert.Equal(EApplyDamageResult.Success, jar.ApplyDamage(Hit(0f)));
        Assert.Equal(9f, jar.hp);
        jar.SetCanBeBroken(false);
        Assert.Equal(EApplyDamageResult.Fail_Absolute, jar.ApplyDamage(Hit(50f)));
        Assert.False(jar.IsBroken);
        jar.SetCanBeBroken(true);
        jar.ApplyDamage(Hit(50f));

        Assert.True(jar.IsBroken);
        Assert.Equal(EApplyDamageResult.Fail_Absolute, jar.ApplyDamage(Hit(50f)));
        Assert.Equal(1, broken);
        Assert.Equal(1, SaveManager.CurrentRun.GetInt("Breakable_Jar_BROKEN", 0));
        Tick(60);
        Assert.True(jar);
        Tick(70);
        Assert.False(jar);
    }

    [Fact]
    public void SpikeTrapHitsThePlayerStandingOnItOnce()
    {
        StartHost();
        Trap_Spike trap = TrapTests.Place<Trap_Spike>("Trap_Spike", new Vector3(5f, 0f), out Vector3 at);
        float hp = Player.hp;

        // Not yet set off: stepping on it does nothing.
        Player.ReqSetPosition(at, true);
        Tick(90);
        Assert.Equal(hp, Player.hp);

        // A battle in the room makes it available.
        trap.SetAvailable(true);
        Tick(90);

        Assert.Equal(hp - 30f, Player.hp);
        // The spikes stay up a while longer but hit each body once a firing.
        Tick(30);
        Assert.Equal(hp - 30f, Player.hp);
    }

    [Fact]
    public void SignSaysItsLinesOneAfterAnotherWhenRead()
    {
        StartHost();
        SImpleConversationProp sign = FloorOf("Prologue_Start").GetComponentInChildren<SImpleConversationProp>();
        UI_SpeechBubble Bubble() => UnityEngine.Object.FindObjectsByType<UI_SpeechBubble>(FindObjectsSortMode.None)
            .SingleOrDefault(b => b.IsSpawned && b.speaker == sign.transform);
        Player.ReqSetPosition(sign.transform.position + Vector3.down, true);
        Tick(10);

        Press("Interactive");

        Assert.Same(sign, SImpleConversationProp.CurrentConversationProp);
        UI_SpeechBubble first = Bubble();
        Assert.Equal(sign.lines[0].ToString(), first.Context);
        // Reading it again while it talks starts nothing new.
        Press("Interactive");
        Assert.Same(first, Bubble());

        TickUntil(() => Bubble() && Bubble().Context == sign.lines[1].ToString(), 300);
        Assert.Equal(sign.lines[1].ToString(), Bubble().Context);
        TickUntil(() => !SImpleConversationProp.CurrentConversationProp, 300);
        Assert.Null(Bubble());
        Assert.Null(SImpleConversationProp.CurrentConversationProp);
    }

    [Fact]
    public void SpikeTrapSteppedOnAgainWaitsItsWholeDelayBeforeRising()
    {
        StartHost();
        Trap_Spike trap = TrapTests.Place<Trap_Spike>("Trap_Spike", new Vector3(5f, 0f), out Vector3 at);
        Player.ReqSetPosition(at, true);
        float hp = Player.hp;
        trap.SetAvailable(true);

        // The first firing hits at 1.2 s, its spikes go down 1.2 s later and it is set again 0.4 s after that (2.8 s).
        // Still stood on, it is set off 0.2 s on, and its spikes rise 0.6 s + 0.4 s later, at 4 s.
        Tick(90);
        Assert.Equal(hp - 30f, Player.hp);
        Tick(140);
        Assert.Equal(hp - 30f, Player.hp);
        Tick(20);
        Assert.Equal(hp - 60f, Player.hp);
        Assert.Empty(errors);
    }
}
