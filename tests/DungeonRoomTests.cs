/*
 * Drives a hosted game frame by frame and checks what the dungeon puts in the scene and what
 * happens when the player meets it. Each test starts the host, or the town through
 * DevCommandTests2.StartInTown. It then either moves the player to a generated floor and waits for
 * that floor to generate, or places a prop from PropDatabase on the Prologue_Start floor beside
 * the player. The player acts through input actions, typed commands, PropTests aiming and
 * interaction, or direct damage, with Tick and TickUntil letting frames pass between steps.
 * Assertions read the resulting scene objects, player stats and switches, and most tests end by
 * requiring errors to be empty.
 */
using Mirror;
using System.Linq;
using HeathenEngineering.SteamworksIntegration;
using UnityEngine;
using Xunit;

/// <summary>
/// What the dungeon's data sets out on a hosted game: generated floors with their hidden, combat and library
/// rooms, jars and chests with their drops, a jail key and its door, a portal and a door, and the town's
/// achievements.
/// </summary>
public class DungeonRoomTests : GameTest
{
    /// <summary>
    /// Read through DungeonManager.Instance on every use, so each test gets the manager of the game
    /// it started, not a reference kept from an earlier test.
    /// </summary>
    static DungeonManager Dungeon => DungeonManager.Instance;

    /// <summary>
    /// Looked up again through DungeonTests.FloorOf on each use. Props made by Place always belong
    /// to this floor, even after the player has moved to another one.
    /// </summary>
    static FloorGenerator Start => DungeonTests.FloorOf("Prologue_Start");

    /// <summary>
    /// Spawns the prop with the given id at unit scale through the start floor's CreateProp, at the
    /// player's position plus offset. With the player at (10, 5), Place("MoneyChest", new
    /// Vector3(2f, 0f)) puts the chest at (12, 5). A randomID of 1 is passed unless another is
    /// given.
    /// </summary>
    static GameObject Place(string id, Vector3 offset, int randomID = 1)
    {
        return Start.CreateProp(randomID, PropDatabase.FindPropById(id), Player.transform.position + offset, Vector3.one);
    }

    /// <summary>
    /// The player taken to the first floor of the stage that <paramref name="pick"/> takes, once it is generated.
    /// </summary>
    internal static TileFloorGenerator EnterFloorOfStage(string stage, System.Func<FloorData, bool> pick)
    {
        // The stage is loaded first so that its floors are in generatedFloors. First then throws
        // InvalidOperationException when no floor of that stage passes pick, which fails the test
        // at once.
        Dungeon.LoadStage(stage);
        FloorData data = Dungeon.generatedFloors.Values.First(f => f.stageName == stage && pick(f));
        Dungeon.MoveFloor(Player, data.guid);
        // Waits up to 3000 ticks for both the move and the floor's generation. The cast means the
        // chosen floor must be made by a TileFloorGenerator, or it throws InvalidCastException.
        TickUntil(() => Player.currentFloorGuid == data.guid && ((TileFloorGenerator)FloorGenerator.FindByGuid(data.guid)).GenerateSuccess, 3000);
        return (TileFloorGenerator)FloorGenerator.FindByGuid(data.guid);
    }

    static void SwingAt(Component target)
    {
        // Aims and fires at most four times, 40 ticks apart. It stops early once target is
        // destroyed, since a destroyed Unity object tests false.
        for (int swing = 0; swing < 4 && target; swing++)
        {
            PropTests.AimAt(target);
            Press("Player/Fire");
            Tick(40);
        }
    }

    [Fact]
    public void HiddenRoomOfAGeneratedFloorIsBrokenOpenByAWeaponWithItsMessageAndReward()
    {
        StartHost();
        // Only a floor with at least one hidden room is picked, so the trigger and reward spawner
        // looked up next are expected to exist on it.
        TileFloorGenerator floor = EnterFloorOfStage("Prologue_Depths", f => f.hiddenRoomCount > 0);
        HiddenRoomTriggerCollider trigger = Object.FindObjectOfType<HiddenRoomTriggerCollider>();
        HiddenRoomRewardSpawner reward = Object.FindObjectOfType<HiddenRoomRewardSpawner>();
        Assert.NotNull(trigger);
        Assert.NotNull(reward);
        // The way in is walled where the dug corridor ends.
        Vector3Int cell = floor.wall.WorldToCell(trigger.transform.position) + Vector3Int.down;
        Assert.NotNull(floor.wall.GetTile(cell));

        Type("ADDWEAPON 2");
        Player.ReqSetPosition(trigger.transform.position + Vector3.up, true);
        Tick(2);
        SwingAt(trigger);

        // The trigger must now test false as destroyed, and the wall tile one cell below it must
        // be gone too, so the swings both remove the trigger and open the wall.
        Assert.False(trigger);
        Assert.Null(floor.wall.GetTile(cell));
        Assert.Equal("You found a hidden room!", UIManager.Instance.GetElement<UI_SystemMessage>().messageText.text);
        Assert.True(AchievementData.Get("FOUND_HIDDEN_ROOM").IsAchieved);
        // The room's reward stands where its spawner is.
        Assert.Contains(Object.FindObjectsOfType<NetworkIdentity>(), p => p.gameObject != reward.gameObject && p.gameObject != Player.gameObject
            && Vector3.Distance(p.transform.position, reward.transform.position) < 4f);
        Assert.Empty(errors);
    }

    [Fact]
    public void LibraryFloorIsGeneratedWhenThePlayerEntersItsStage()
    {
        StartHost();
        Dungeon.LoadStageAndMove("Prologue_Library");
        FloorData data = Dungeon.FindFloorByName("Library_Stacks");
        // LoadStageAndMove both loads and moves, so only the arrival on Library_Stacks is awaited
        // here, for up to 900 ticks. Generation then gets up to another 900.
        TickUntil(() => Player.currentFloorGuid == data.guid, 900);

        var floor = (LibraryFloorGenerator)FloorGenerator.FindByGuid(data.guid);
        TickUntil(() => floor.GenerateSuccess, 900);
        Assert.True(floor.GenerateSuccess);
        // Once generated, the player must stand within one unit of the FLOORSTARTING spawn point.
        Assert.InRange(Vector3.Distance(floor.FindSpawnPoint("FLOORSTARTING").SpawnPoint, Player.transform.position), 0f, 1f);
        // Its two combat rooms each hold a wave spawner.
        Assert.Equal(2, Object.FindObjectsOfType<RandomEnemyPhaseSpawner>().Length);
        // The hidden portal of a combat room leads to the one of the exit room.
        var portals = Object.FindObjectsOfType<BreakableProp_HiddenPortal>();
        // Single throws unless there is exactly one exit portal and exactly one entrance portal,
        // so this also checks their count. The entrance's target must then equal the exit's
        // GetExitPosition.
        var exit = portals.Single(p => p.PassageDir == HiddenPortalSide.Exit);
        var entrance = portals.Single(p => p.PassageDir == HiddenPortalSide.Entrance);
        Assert.True(entrance.isConnected);
        Assert.Equal(exit.GetExitPosition(), entrance.targetPosition);
        Assert.Empty(errors);
    }

    [Fact]
    public void DepthsFloorsHoldAJailAnIdentifyAltarTabletMixesAMerchantStallAndAnAnvil()
    {
        StartHost();
        // Picks a Prologue_Depths floor whose merchant type is above zero. The jail, altar,
        // tablet-mix and stall objects are all expected on that same floor.
        EnterFloorOfStage("Prologue_Depths", f => f.generateMerchantType > 0);
        Assert.NotNull(Object.FindObjectOfType<JailDoor>());
        Assert.NotNull(Object.FindObjectOfType<JailKey>());
        Assert.NotNull(Object.FindObjectOfType<AltarOfIdentify>());
        Assert.NotNull(Object.FindObjectOfType<TabletMix_Shared>());
        // The personal station is set out for the player, as its own.
        TabletMix_Personal personal = Object.FindObjectOfType<TabletMix_Personal>();
        Assert.Equal(Player.RandomID, personal.RandomID);
        Assert.True(personal.isOwned);
        Assert.NotNull(Object.FindObjectOfType<StallTable>());

        // The anvil floor is a second floor of the same generated set, found by its main event.
        // First throws if the stage produced no such floor.
        FloorData anvilFloor = Dungeon.generatedFloors.Values.First(f => f.mainEventType == EFloorMainEventType.Anvil);
        Dungeon.MoveFloor(Player, anvilFloor.guid);
        TickUntil(() => Player.currentFloorGuid == anvilFloor.guid && FloorGenerator.FindByGuid(anvilFloor.guid).GenerateSuccess, 3000);
        Assert.NotNull(Object.FindObjectOfType<Anvil>());
        Assert.Empty(errors);
    }

    [Fact]
    public void CombatRoomStartsItsWavesLocksItsDoorsAndArmsItsTrapUntilCleared()
    {
        StartHost();
        EnterFloorOfStage("Prologue_Depths", f => f.name == "Depths_Battle" && f.hiddenRoomCount == 0);
        Trap_Spike trap = Object.FindObjectOfType<Trap_Spike>();
        // The spawner used is the one whose detect area holds the trap. Single fails if no spawner
        // or more than one does.
        RandomEnemyPhaseSpawner spawner = Object.FindObjectsOfType<RandomEnemyPhaseSpawner>()
            .Single(s => Inside(s, trap.transform.position));
        RoomDoor[] doors = Object.FindObjectsOfType<RoomDoor>();
        Assert.False(spawner.isSpawned);
        Assert.All(doors, d => Assert.False(d.isClosed));
        // Before entry nothing has spawned and every door is open. The hp kept here measures the
        // trap's damage.
        float hp = Player.hp;

        // Stepping into the room onto its trap.
        Player.ReqSetPosition(trap.transform.position, true);
        // Standing on the trap starts the room: within 300 ticks the trap is armed, the waves
        // begin and at least one door closes. The player must then lose at least 30 hp, for
        // example going from 100 to 70 or below.
        TickUntil(() => trap.isAvailable, 300);
        Assert.True(spawner.isSpawned);
        Assert.Contains(doors, d => d.isClosed);
        Assert.True(trap.isAvailable);
        TickUntil(() => Player.hp <= hp - 30f, 300);
        Assert.True(Player.hp <= hp - 30f);

        // Each wave is slain until none is left.
        for (int i = 0; i < 20 && !spawner.isCleared; i++)
        {
            // Every live non-player unit takes 100000 damage each round, then 30 ticks pass so
            // that a next wave can appear. At most 20 rounds, or 600 ticks, are allowed before the
            // cleared check.
            foreach (UnitAvatar unit in Object.FindObjectsOfType<UnitAvatar>().Where(u => !(u is PlayerAvatar) && !u.IsDead))
            {
                unit.ApplyDamage(DamageInstance.GetDamage(Player, "Test", unit.transform.position, -1L, 100000f));
            }
            Tick(30);
        }
        // Five more ticks after clearing pass before the doors and the trap are checked.
        Tick(5);
        Assert.True(spawner.isCleared);
        Assert.All(doors, d => Assert.False(d.isClosed));
        Assert.False(trap.isAvailable);
    }

    [Fact]
    public void PlayerWalkingDownIntoACombatRoomMovesInItAndIsHeldThere()
    {
        StartHost();
        EnterFloorOfStage("Prologue_Depths", f => f.name == "Depths_Battle" && f.hiddenRoomCount == 0);
        // An ambush room's top door, on the room's top row of tiles.
        var (spawner, door) = Object.FindObjectsOfType<RandomEnemyPhaseSpawner>().Where(s => s.spawnPhases.ambush)
            .SelectMany(s => Object.FindObjectsOfType<RoomDoor>().Where(d => Inside(s, d.transform.position) && d.transform.position.y == s.detectArea_rt.y - 1f).Select(d => (s, d)))
            .First();
        // The chosen door lies on the room's top row, one below detectArea_rt.y. With
        // detectArea_rt.y at 20, the door stands at y 19 and the player starts three units above
        // it, at y 22. First throws when no ambush room has such a door.
        Player.ReqSetPosition(door.transform.position + Vector3.up * 3f, true);
        Tick(2);

        // The player steps onto the door's row and stops there as the battle begins.
        Walk(Vector2.down, 40);
        // Waits up to 300 ticks for the door to close after the 40 frames of walking.
        TickUntil(() => door.isClosed, 300);
        Assert.True(door.isClosed);
        // Clamped in at the door, it walks on into the room.
        Walk(Vector2.down, 60);
        // With detectArea_rt.y at 20, the player must now be below y 17, more than two units past
        // the door row.
        Assert.True(Player.transform.position.y < spawner.detectArea_rt.y - 3f);
        // Walking back up, it is held in the room.
        Walk(Vector2.up, 120);
        // After 120 frames of walking up, the player must stay between detectArea_rt.y - 2 and
        // detectArea_rt.y - 1. With 20, it ends between 18 and 19, on or just below the door row.
        Assert.InRange(Player.transform.position.y, spawner.detectArea_rt.y - 2f, spawner.detectArea_rt.y - 1f);
    }

    [Fact]
    public void PrologueDungeonCombatRoomSpawnsItsWavesWhenEntered()
    {
        StartHost();
        FloorData data = Dungeon.FindFloorByName("Prologue_Dungeon");
        Dungeon.MoveFloor(Player, data.guid);
        // This floor is found by name and entered directly, with no stage load. The cast requires
        // a TileFloorGenerator.
        TickUntil(() => Player.currentFloorGuid == data.guid && ((TileFloorGenerator)FloorGenerator.FindByGuid(data.guid)).GenerateSuccess, 3000);
        RandomEnemyPhaseSpawner spawner = Object.FindObjectsOfType<RandomEnemyPhaseSpawner>().First(s => s.spawnPhases.ambush);
        Assert.False(spawner.isSpawned);

        // The player is put at the centre of the detect area, the mean of its two corners: lb (0,
        // 0) and rt (10, 6) give (5, 3).
        Player.ReqSetPosition((spawner.detectArea_lb + spawner.detectArea_rt) / 2f, true);
        // Waits up to 300 ticks until a non-player unit stands inside the detect area, not just
        // anywhere on the floor.
        TickUntil(() => Object.FindObjectsOfType<UnitAvatar>().Any(u => !(u is PlayerAvatar) && Inside(spawner, u.transform.position)), 300);
        Assert.True(spawner.isSpawned);
        Assert.Contains(Object.FindObjectsOfType<UnitAvatar>(), u => !(u is PlayerAvatar) && Inside(spawner, u.transform.position));
    }

    [Fact]
    public void EnemiesSlainInACombatRoomDropExperienceAndCoinsThePlayerPicksUp()
    {
        StartHost();
        EnterFloorOfStage("Prologue_Depths", f => f.name == "Depths_Battle" && f.hiddenRoomCount == 0);
        LevelController level = Player.GetComponent<LevelController>();
        // Standing on the spike trap starts the room's waves. The wait ends as soon as any
        // non-player unit exists.
        Player.ReqSetPosition(Object.FindObjectOfType<Trap_Spike>().transform.position, true);
        TickUntil(() => Object.FindObjectsOfType<UnitAvatar>().Any(u => !(u is PlayerAvatar)), 300);

        // The first wave is slain where it stands, the player beside each enemy.
        foreach (UnitAvatar unit in Object.FindObjectsOfType<UnitAvatar>().Where(u => !(u is PlayerAvatar) && !u.IsDead))
        {
            // Moving onto each enemy before the kill and then waiting 60 ticks lets the player
            // collect what that enemy drops without walking anywhere.
            Player.ReqSetPosition(unit.transform.position, true);
            unit.ApplyDamage(DamageInstance.GetDamage(Player, "Test", unit.transform.position, -1L, 100000f));
            Tick(60);
        }
        TickUntil(() => Player.Money > 0, 300);

        // Either a positive currentExp or a level above 1 passes, so the check holds whether or
        // not the gained experience raised the level.
        Assert.True(level.currentExp > 0 || level.currentLevel > 1, "the slain enemies' experience reached the player");
        Assert.True(Player.Money > 0, "their coins were picked up");
    }

    static bool Inside(RandomEnemyPhaseSpawner s, Vector3 p)
    {
        // Both corners are inclusive: with lb (0, 0) and rt (10, 6), the point (10, 6) is inside
        // and (10.1, 3) is not. Only x and y are compared, and z is ignored.
        return p.x >= s.detectArea_lb.x && p.y >= s.detectArea_lb.y && p.x <= s.detectArea_rt.x && p.y <= s.detectArea_rt.y;
    }

    [Fact]
    public void GoldJarBrokenByAWeaponDropsExperienceThePlayerPicksUpAndItsLoot()
    {
        StartHost();
        LevelController level = Player.GetComponent<LevelController>();
        PlayerSpawner spawner = Player.spawner;
        // Experience and sapphire counts are read before the jar exists, so the checks below
        // measure only what the jar gave.
        int exp = level.currentExp;
        int sapphire = spawner.sapphireInRun;
        Type("ADDWEAPON 2");
        BreakableProp jar = Place("Breakable_GoldJar", new Vector3(1.2f, 0f)).GetComponent<BreakableProp>();

        SwingAt(jar);
        Assert.True(jar.IsBroken);
        Tick(180);

        // After 180 ticks, the jar must have raised currentExp by exactly 50 and sapphireInRun by
        // exactly 1. It must also have left exactly two items of id 200 on the ground.
        Assert.Equal(exp + 50, level.currentExp);
        Assert.Equal(sapphire + 1, spawner.sapphireInRun);
        Item[] gems = Object.FindObjectsOfType<Item>().Where(i => i.itemEntityID == 200).ToArray();
        Assert.Equal(2, gems.Length);

        // Loot on the ground is picked up by interacting with it.
        PropTests.InteractWith(gems[0]);
        Tick(2);
        // The picked-up item is destroyed, so it tests false, and an item of id 200 is now in the
        // inventory.
        Assert.False(gems[0]);
        Assert.True(Player.Inventory.HasItem(ItemDatabase.FindItemById(200), out _, out _, out _));
        Assert.Empty(errors);
    }

    [Fact]
    public void MoneyChestBrokenOpenSpillsItsLoot()
    {
        StartHost();
        BreakableProp chest = Place("MoneyChest", new Vector3(2f, 0f)).GetComponent<BreakableProp>();

        // A single hit of 50 damage breaks the chest. Its three items of id 200 and its experience
        // are checked with no tick in between, so they must exist in the same frame as the hit.
        chest.ApplyDamage(DamageInstance.GetDamage(Player, "Test", chest.transform.position, -1L, 50f));

        Assert.True(chest.IsBroken);
        Assert.Equal(3, Object.FindObjectsOfType<Item>().Count(i => i.itemEntityID == 200));
        Assert.NotEmpty(Object.FindObjectsOfType<Exp>());
    }

    [Fact]
    public void ItemChestOpenedGivesACharmAndAStoneTabletTheOpenerHasUnlocked()
    {
        StartHost();
        ItemChest chest = Place("ItemChest", new Vector3(0f, 2f)).GetComponent<ItemChest>();
        Tick(2);

        PropTests.InteractWith(chest);
        Tick(5);

        // Item types are read from every inventory slot. The charm and the stone tablet must both
        // be among them, the chest's own inventory must be empty, and the chest must be marked
        // opened.
        var types = Player.Inventory.inventoryMatrix.Values.Select(i => ItemDatabase.FindItemById(i.EntityID).type).ToList();
        Assert.Contains(EItemType.Charm, types);
        Assert.Contains(EItemType.StoneTablet, types);
        // The Custom Tablet, made only by mixing, is never one of them.
        Assert.DoesNotContain(2101, Player.spawner.unlockedStoneTablets);
        Assert.True(chest.inventory.IsEmpty());
        Assert.True(chest.isOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void TreasureBoxOpenedSpillsItsLootOnce()
    {
        StartHost();
        TreasureBox box = Place("TreasureBox", new Vector3(0f, 2f)).GetComponent<TreasureBox>();
        Tick(2);

        PropTests.InteractWith(box);
        Tick(5);
        // The second interaction must add nothing. The box is broken after the first, and between
        // one and two items lie in the scene in all.
        PropTests.InteractWith(box);
        Tick(5);

        Assert.True(box.GetComponent<BreakableProp>().IsBroken);
        Assert.InRange(Object.FindObjectsOfType<Item>().Length, 1, 2);
        Assert.Empty(errors);
    }

    [Fact]
    public void DispensersHealOnceAndRaiseMaxHp()
    {
        StartHost();
        // The 50 damage from a null source takes the player from 100 to 50 hp, which the assertion
        // right after checks.
        Player.ApplyDamage(DamageInstance.GetDamage(null, null, Vector3.zero, uint.MaxValue, 50f, EDamageType.Slice, EDamageFromType.None));
        Assert.Equal(50f, Player.hp);
        HPDispenser heal = Place("HPDispenser", new Vector3(0f, 2f)).GetComponent<HPDispenser>();
        Tick(2);

        PropTests.InteractWith(heal);
        Tick(5);
        Assert.Equal(100f, Player.hp);
        // A second use heals nothing: after another 50 damage, the player stays at 50.
        Player.ApplyDamage(DamageInstance.GetDamage(null, null, Vector3.zero, uint.MaxValue, 50f, EDamageType.Slice, EDamageFromType.None));
        PropTests.InteractWith(heal);
        Tick(5);
        Assert.Equal(50f, Player.hp);

        MaxHPDispenser max = Place("MaxHPDispenser", new Vector3(3f, 2f)).GetComponent<MaxHPDispenser>();
        Tick(2);
        PropTests.InteractWith(max);
        Tick(5);
        // The max-hp dispenser raises MaxHp from 100 to 120 and hp by the same 20, from 50 to 70.
        Assert.Equal(120f, Player.MaxHp);
        Assert.Equal(70f, Player.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void MagicFountainRewardsADrinkAndSpillsHealingOrbsWhenBroken()
    {
        StartHost();
        MagicFountain fountain = Place("MagicFountain", new Vector3(0f, 3f)).GetComponent<MagicFountain>();
        Tick(2);

        PropTests.InteractWith(fountain);
        // After the drink, the fountain must reach rewardWaitPhase 2 within 120 ticks and stop
        // being interactable for the player.
        TickUntil(() => fountain.rewardWaitPhase == 2, 120);
        Assert.Equal(2, fountain.rewardWaitPhase);
        Assert.False(fountain.interactable.IsInteractable(Player.gameObject));

        // Broken before anyone drinks, a fountain spills an orb that heals each player.
        MagicFountain broken = Place("MagicFountain", new Vector3(-4f, 3f)).GetComponent<MagicFountain>();
        Tick(2);
        Player.ApplyDamage(DamageInstance.GetDamage(null, null, Vector3.zero, uint.MaxValue, 50f, EDamageType.Slice, EDamageFromType.None));
        broken.breakableProp.ApplyDamage(DamageInstance.GetDamage(Player, "Test", broken.transform.position, -1L, 100f));
        TickUntil(() => Player.hp > 50f, 300);
        // From 50 hp, the orb of the broken fountain heals by 15, to exactly 65.
        Assert.Equal(65f, Player.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void DiceSpawnerGivesItsDiceOnce()
    {
        StartHost();
        int dice = Player.rerollDice;
        DiceSpawner spawner = Place("DiceSpawner", new Vector3(0f, 2f)).GetComponent<DiceSpawner>();
        Tick(2);

        PropTests.InteractWith(spawner);
        // The wait ends on the first rise in rerollDice. The second interaction, and the 120 ticks
        // after it, must leave the total at exactly two more than before.
        TickUntil(() => Player.rerollDice > dice, 300);
        PropTests.InteractWith(spawner);
        Tick(120);

        Assert.Equal(dice + 2, Player.rerollDice);
        Assert.Empty(errors);
    }

    // The player holds a direction for a number of frames.
    internal static void Walk(Vector2 direction, int frames)
    {
        Actions.FindAction("Player/Move", true).SetValue(direction);
        Tick(frames);
        // The move action is set back to zero once the frames pass, so later ticks in the calling
        // test don't keep moving the player.
        Actions.FindAction("Player/Move", true).SetValue(Vector2.zero);
    }

    [Fact]
    public void ClosedRoomDoorStopsThePlayerUntilOpened()
    {
        StartHost();
        // The door is made from the Resources prefab three units to the right of the player. It is
        // spawned on the server before Close is called, then given two ticks.
        RoomDoor door = Object.Instantiate(Resources.Load<GameObject>("Prefabs/Doors/RoomDoor_V_Library"), Player.transform.position + new Vector3(3f, 0f), Quaternion.identity).GetComponent<RoomDoor>();
        Mirror.NetworkServer.Spawn(door.gameObject);
        door.Close();
        Tick(2);

        Walk(Vector2.right, 90);
        // Walking right for 90 frames must leave the player between 1 and 0.5 units left of the
        // closed door. With the door at x 13, that is between 12 and 12.5.
        Assert.InRange(Player.transform.position.x, door.transform.position.x - 1f, door.transform.position.x - 0.5f);

        door.Open();
        Tick(2);
        Walk(Vector2.right, 60);
        // Once the door is opened, 60 frames of walking must take the player more than half a unit
        // past it.
        Assert.True(Player.transform.position.x > door.transform.position.x + 0.5f);
    }

    [Fact]
    public void JailDoorStaysLockedUntilItsKeyIsTaken()
    {
        StartHost();
        // The gate is read through its GoatGate component. Gate and key stand four units on either
        // side of the player.
        GoatGate gate = Place("JailDoor", new Vector3(4f, 0f)).GetComponent<GoatGate>();
        JailKey key = Place("JailKey", new Vector3(-4f, 0f)).GetComponent<JailKey>();
        Tick(2);

        // Locked, it stops the player who walks into it.
        Walk(Vector2.right, 90);
        // The locked gate stops the player between two units and one unit before it.
        Assert.InRange(Player.transform.position.x, gate.transform.position.x - 2f, gate.transform.position.x - 1f);

        PropTests.InteractWith(gate);
        Tick(10);
        // Interacting while the gate is locked leaves it closed and shows the locked message.
        Assert.False(gate.isOpened);
        Assert.Equal("It is locked.", UIManager.Instance.GetElement<UI_SystemMessage>().messageText.text);

        PropTests.InteractWith(key);
        Tick(30);
        // Taking the key sets the JailKey_Acquired switch and turns the key's interactable off,
        // after which the same gate opens.
        Assert.True(SwitchManager.GetSwitch("JailKey_Acquired"));
        Assert.False(key.interactable.enabled);

        PropTests.InteractWith(gate);
        Tick(10);
        Assert.True(gate.isOpened);
        // Open, it lets the player through.
        Walk(Vector2.up, 60);
        Assert.True(Player.transform.position.y > gate.transform.position.y + 1f);
        Assert.Empty(errors);
    }

    [Fact]
    public void PortalAndDoorTakeThePlayerWhereTheyLead()
    {
        StartHost();
        TeleportTogether portal = Place("TeleportTogether", new Vector3(3f, 0f)).GetComponent<TeleportTogether>();
        Tick(2);
        PropTests.InteractWith(portal);
        Tick(5);
        // Within five ticks, the portal must put the player exactly at its position plus its
        // offset.
        Assert.Equal(portal.transform.position + portal.offset, Player.transform.position);

        DeepCaveRootDoor door = Place("DeepCaveRootDoor", new Vector3(0f, 2f)).GetComponent<DeepCaveRootDoor>();
        Tick(2);
        PropTests.InteractWith(door);
        Tick(2);
        Assert.True(door.isStartMoving);
        FloorData library = null;
        // The predicate looks the floor up again on each tick and stores it in library. The
        // assertion after the wait compares with the floor found by the last check.
        TickUntil(() => (library = Dungeon.FindFloorByName("Library_Stacks")) != null && Player.currentFloorGuid == library.guid, 900);
        Assert.Equal(library.guid, Player.currentFloorGuid);
        Assert.Empty(errors);
    }

    [Fact]
    public void TownUnlocksTheAchievementOfASetSwitchOnArrival()
    {
        // Inside the callback passed to StartInTown, the switch is set and the achievement is
        // still locked. After StartInTown returns, that achievement is unlocked, while
        // NO_DIMENSION_POCKET, whose switch is not set here, stays locked.
        DevCommandTests2.StartInTown(() =>
        {
            SwitchManager.SetDestinySwitch("AchievementCleared_NoFruitSkewer", true);
            Assert.False(AchievementData.Get("NO_FRUIT_SKEWER").IsAchieved);
        });

        Assert.True(AchievementData.Get("NO_FRUIT_SKEWER").IsAchieved);
        Assert.False(AchievementData.Get("NO_DIMENSION_POCKET").IsAchieved);
    }
}
