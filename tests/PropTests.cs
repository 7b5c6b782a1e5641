using System.Linq;
using System.Xml.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// Floor props on a hosted game as the player meets them: placed by the floor (FloorGenerator.CreateProp, with
/// the options a room's data gives) or by the PROPSPAWN dev command, then hit, used, walked into or turned by
/// their switch.
/// </summary>
public class PropTests : GameTest
{
    static FloorGenerator Floor => DungeonTests.FloorOf("Prologue_Start");

    internal static GameObject Place(string id, Vector3 offset, int randomID = 1, XElement options = null)
    {
        return Floor.CreateProp(randomID, PropDatabase.FindPropById(id), Floor.transform.position + offset, Vector3.one, options);
    }

    static DamageInstance Hit(Component target, float damage, EDamageElementalType element = EDamageElementalType.Physical)
    {
        DamageInstance hit = DamageInstance.GetDamage(Player, "Test", target.transform.position, -1L, damage);
        hit.elementalType = element;
        return hit;
    }

    [Fact]
    public void ElementalBarrierLaidOutFromItsRoomTakesOnlyItsElement()
    {
        StartHost();
        var options = new XElement("prop", new XElement("barrier", new XElement("length", 2), new XElement("direction", "Vertical")));
        var barrier = Place("Breakable_ElementalBarrier", new Vector3(3f, 0f), 7, options).GetComponent<BreakableProp_ElementalBarrier>();

        // Two of its segments stand in a column, one unit apart, and the colliders cover them.
        Assert.Equal(new[] { true, true, false }, barrier.barriers.Select(b => b.activeSelf));
        Assert.Equal(new Vector3(0f, -1f, 0f), barrier.barriers[0].transform.localPosition);
        Assert.Equal(new Vector3(0f, 0f, 0f), barrier.barriers[1].transform.localPosition);
        Assert.Equal(new Vector2(1f, 2f), barrier.barrierCollider.size);
        // Its element is drawn from the room's seed.
        Assert.Equal((EDamageElementalType)new System.Random(7).Next(0, 4), barrier.elementalType);
        EDamageElementalType other = barrier.elementalType == EDamageElementalType.Fire ? EDamageElementalType.Ice : EDamageElementalType.Fire;

        Assert.Equal(EApplyDamageResult.Fail_Block, barrier.ApplyDamage(Hit(barrier, 50f, other)));
        Assert.False(barrier.IsBroken);
        Assert.Equal(EApplyDamageResult.Success, barrier.ApplyDamage(Hit(barrier, 50f, barrier.elementalType)));
        Assert.True(barrier.IsBroken);
        Tick(150);
        Assert.False(barrier);
    }

    [Fact]
    public void HiddenPortalOpensWhenItsEntranceIsBrokenAndTakesThePlayerToItsExit()
    {
        StartHost();
        XElement Side(string side) => new XElement("prop", new XElement("hiddenPortal", new XElement("passageDir", side)));
        var entrance = Place("Breakable_HiddenPortal", new Vector3(3f, 0f), 1, Side("Entrance")).GetComponent<BreakableProp_HiddenPortal>();
        var exit = Place("Breakable_HiddenPortal", new Vector3(12f, 4f), 2, Side("Exit")).GetComponent<BreakableProp_HiddenPortal>();
        // The floor links each exit to its nearest entrance, the entrance carrying the opening.
        bool opened = false;
        exit.Connect(entrance);
        entrance.Connect(exit, () => opened = true);
        Tick();
        Assert.False(entrance.interactable.gameObject.activeSelf);
        Assert.True(exit.interactable.gameObject.activeSelf);
        Assert.False(exit.CanBeBroken);

        // One hit of the player's breaks the entrance open.
        Assert.Equal(EApplyDamageResult.Success, entrance.ApplyDamage(Hit(entrance, 0.5f)));
        Assert.True(entrance.IsBroken);
        // the break reaches the host's client as an RPC, on the next frame
        Tick();
        Assert.True(opened);
        Assert.True(entrance.interactable.gameObject.activeSelf);

        Player.ReqSetPosition(entrance.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Player/Interactive");
        TickUntil(() => Vector2.Distance(Player.transform.position, exit.GetExitPosition()) < 0.01f, 300);
        Assert.Equal((Vector3)exit.GetExitPosition(), Player.transform.position);
        Assert.Empty(errors);
    }

    // The mouse held on the target a few frames, so the weapon turns to it.
    internal static void AimAt(Component target)
    {
        for (int i = 0; i < 5; i++)
        {
            Actions.FindAction("Player/Aim", true).SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(target.transform.position));
            Tick();
        }
    }

    [Fact]
    public void RebuildQuestGrassIsCutOnlyWithItsWeaponAndSetsTheRebuildSwitch()
    {
        PlayerAvatar player = StartHost();
        var grass = Place("Breakable_RebuildQuestGrass", Vector3.zero).GetComponent<BreakableProp_RebuildQuestGrass>();
        grass.transform.position = player.transform.position + new Vector3(1.2f, 0f);

        Assert.Equal(EApplyDamageResult.Fail_Absolute, grass.ApplyDamage(Hit(grass, 50f)));
        Assert.Equal(grass.MaxHP, grass.hp);
        Assert.InRange(grass.MaxHP, 20f, 30f);

        // With the great sword in hand, its swings cut the grass down.
        Type("ADDWEAPON 2");
        Tick(2);
        for (int swing = 0; swing < 3 && !grass.IsBroken; swing++)
        {
            AimAt(grass);
            Press("Player/Fire");
            Tick(40);
        }
        Assert.True(grass.IsBroken);
        Assert.True(SwitchManager.GetSwitch("RebuildDone"));
        Tick(60);
        Assert.False(grass);
    }

    // A prop shown one way or the other by a destiny switch: synced by the server, kept by the host's own
    // player, or read by each machine itself.
    [Theory]
    [InlineData("SwitchRelatedProp")]
    [InlineData("SwitchRelatedProp_Host")]
    [InlineData("SwitchRelatedProp_Local")]
    public void SwitchedPropShowsWhatItsDestinySwitchSays(string id)
    {
        StartHost();
        Transform prop = Place(id, new Vector3(3f, 0f)).transform;
        GameObject repaired = prop.Find("Repaired").gameObject, broken = prop.Find("Broken").gameObject;
        Tick();
        Assert.False(repaired.activeSelf);
        Assert.True(broken.activeSelf);

        Type("SETDESTINYSWITCH TownBridgeRepaired true");
        Tick(40);
        Assert.True(repaired.activeSelf);
        Assert.False(broken.activeSelf);

        Type("SETDESTINYSWITCH TownBridgeRepaired false");
        Tick(40);
        Assert.False(repaired.activeSelf);
        Assert.True(broken.activeSelf);
    }

    // The player walks up to the object and presses the interaction key.
    internal static void InteractWith(Component target)
    {
        Player.ReqSetPosition(target.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Player/Interactive");
    }

    [Fact]
    public void StoneOfStoriesTellsTheFirstStoryNotYetSeen()
    {
        StartHost();
        LoreEntity sign = Resources.Load<LoreEntity>("Lore/Lore_TownSign"), mural = Resources.Load<LoreEntity>("Lore/Lore_TownMural");
        var lorePanel = UIManager.Instance.GetElement<UI_LorePanel>();
        SequentialDialogProp Stone()
        {
            Type("PROPSPAWN SequentialDialogProp_TownStones");
            return Object.FindObjectsByType<SequentialDialogProp>(FindObjectsSortMode.None).Single();
        }

        SequentialDialogProp first = Stone();
        InteractWith(first);
        Assert.True(sign.IsViewed());
        Assert.False(mural.IsViewed());
        Assert.False(lorePanel.IsOpened);
        // Read again, the same stone keeps its story.
        Tick(60);
        InteractWith(first);
        Assert.False(mural.IsViewed());
        NetworkServer.Destroy(first.gameObject);
        Tick();

        // The next stone goes on to the story not seen yet: the mural's picture.
        InteractWith(Stone());
        Assert.True(mural.IsViewed());
        Assert.True(lorePanel.IsOpened);
        Assert.Empty(errors);
    }

    // The hard mode's props stand in the world only for a player who has unlocked hard mode and is far enough
    // in the main quest (the third chapter begun).
    [Fact]
    public void HardModePropsShowOnceHardModeIsUnlockedLateInTheStory()
    {
        StartHost();
        foreach (string done in new[] { "PrologueClear", "Chapter1Clear", "Chapter1Complete", "Chapter2Clear", "Chapter2Complete", "Chapter3Begin" })
        {
            Type("SETDESTINYSWITCH " + done + " true");
        }
        // As arriving on a floor outside the dungeon does.
        Player.GetComponent<PlayerLocalDataStorage>().UpdateMainQuestProgress();
        Type("PROPSPAWN HardModePropActivator");
        GameObject altar = Object.FindObjectOfType<HardModePropActivator>().props[0];
        Tick(70);
        Assert.False(altar.activeSelf);

        Player.AddCustomStatUnsafe("HARDMODEUNLOCK", 1);
        Tick(70);
        Assert.True(altar.activeSelf);
        Player.AddCustomStatUnsafe("HARDMODEUNLOCK", -1);
        Tick(70);
        Assert.False(altar.activeSelf);
    }

    // The player's damaged house: once two loads of wood are delivered it can be knocked down, with the great
    // sword only; each hit sets the hit switch, half its HP gone it shows the next step, and broken it sets the
    // rebuild switches.
    [Fact]
    public void DamagedHouseIsKnockedDownWithItsWeaponOnceTheWoodIsDelivered()
    {
        StartHost();
        var house = Place("Breakable_DamagedPlayerHouse", new Vector3(3f, 0f)).GetComponent<BreakableProp_DamagedPlayerHouse>();
        Type("ADDWEAPON 2");
        Tick(2);
        Assert.Equal(EApplyDamageResult.Fail_Absolute, house.ApplyDamage(Hit(house, 10f)));

        SaveManager.CurrentRun.SetInt("WOOD_DELIVERY_COUNT", 2);
        Tick(60);
        Assert.Equal(2, house.currentStep);
        Assert.Equal(EApplyDamageResult.Success, house.ApplyDamage(Hit(house, 25f)));
        Assert.True(SwitchManager.GetSwitch("Attack_PlayerHouse"));
        Tick();
        Assert.Equal(3, house.currentStep);

        Type("ADDWEAPON 1");
        Tick(2);
        Assert.Equal(EApplyDamageResult.Fail_Absolute, house.ApplyDamage(Hit(house, 25f)));
        Type("ADDWEAPON 2");
        Tick(2);
        house.ApplyDamage(Hit(house, 25f));
        Assert.True(house.IsBroken);
        Tick();
        Assert.True(SwitchManager.GetSwitch("RebuildDone"));
        Assert.True(SwitchManager.GetDestinySwitch("PlayerHouseRebuilt"));
        Tick(100);
        Assert.False(house);
    }

    // A town prop drawn as far as the town is rebuilt (the dungeon's environment), past the last stage as the last.
    [Theory]
    [InlineData(-1, "TownWell_0")]
    [InlineData(1, "TownWell_1")]
    [InlineData(5, "TownWell_2")]
    public void TownPropShowsHowFarTheTownIsRebuilt(int level, string sprite)
    {
        StartHost();
        if (level >= 0)
        {
            Type("MS setEnv \"TownRebuildLevel\", " + level);
        }
        Type("PROPSPAWN PropInRebuilding_TownWell");
        Assert.Equal(sprite, Object.FindObjectOfType<PropInRebuilding>().targetSpriteRenderer.sprite.name);
    }

    static bool[] Shown(GameObject prop, params string[] parts) => parts.Select(n => prop.transform.Find(n).gameObject.activeSelf).ToArray();

    // Scripted props of several parts, each part's script on the server following its own switch, and one that
    // each machine runs for itself.
    [Fact]
    public void ScriptedPropsOfManyPartsAndOfOneMachineFollowTheirSwitches()
    {
        StartHost();
        GameObject gates = Place("SwitchGates_Twin", new Vector3(3f, 0f));
        GameObject lamp = Place("SwitchLamp_Local", new Vector3(-3f, 0f));
        Tick(15);
        Assert.Equal(new[] { false, true, false, true }, Shown(gates, "LeftOpen", "LeftClosed", "RightOpen", "RightClosed"));
        Assert.Equal(new[] { false, true }, Shown(lamp, "Lit", "Unlit"));

        SwitchManager.SetSwitch("GateOpen_Right", true);
        SwitchManager.SetSwitch("LampLit", true);
        Tick(15);
        Assert.Equal(new[] { false, true, true, false }, Shown(gates, "LeftOpen", "LeftClosed", "RightOpen", "RightClosed"));
        Assert.Equal(new[] { true, false }, Shown(lamp, "Lit", "Unlit"));

        SwitchManager.SetSwitch("GateOpen_Right", false);
        SwitchManager.SetSwitch("GateOpen_Left", true);
        SwitchManager.SetSwitch("LampLit", false);
        Tick(15);
        Assert.Equal(new[] { true, false, false, true }, Shown(gates, "LeftOpen", "LeftClosed", "RightOpen", "RightClosed"));
        Assert.Equal(new[] { false, true }, Shown(lamp, "Lit", "Unlit"));
    }

    // A spot that puts a jar there from the first chapter on.
    [Fact]
    public void JarSpotPutsItsJarOnlyFromItsChapterOn()
    {
        StartHost();
        BreakableProp[] JarsAt(GameObject spot) => Object.FindObjectsByType<BreakableProp>(FindObjectsSortMode.None)
            .Where(p => p.id == "Breakable_Jar" && p.transform.position == spot.transform.position).ToArray();

        GameObject early = Place("BreakablePropSpawner_JarFromChapter1", new Vector3(3f, 0f));
        Type("MS setEnv \"ChapterNum\", 1");
        GameObject late = Place("BreakablePropSpawner_JarFromChapter1", new Vector3(5f, 0f));
        Tick();

        Assert.Empty(JarsAt(early));
        BreakableProp jar = Assert.Single(JarsAt(late));
        Assert.True(jar.isServer);
        // Taken off the floor, the spot takes its jar with it.
        NetworkServer.Destroy(late);
        Tick();
        Assert.False(jar);
    }

    // A cursed mole mutters at a player who comes near; freed by the player it thanks them and gives each player
    // two orbs of experience, once.
    [Fact]
    public void CursedMoleMuttersAndFreedGivesExperienceOnce()
    {
        StartHost();
        var mole = Place("MolePrisoner", new Vector3(4f, 0f)).GetComponent<MolePrisonerAsProp>();
        LevelController level = Player.GetComponent<LevelController>();
        Assert.Equal(0, level.currentExp);
        UI_SpeechBubble Saying() => Object.FindObjectsByType<UI_SpeechBubble>(FindObjectsSortMode.None).SingleOrDefault(b => b.IsSpawned && b.speaker == mole.transform);

        Player.ReqSetPosition(mole.transform.position + Vector3.left * 2f, true);
        TickUntil(() => Saying(), 60);
        Assert.Equal(Loc._("MolePrisoner_Say_0"), Saying().Context);

        InteractWith(mole);
        Assert.False(mole.isCursed);
        Exp[] orbs = Object.FindObjectsByType<Exp>(FindObjectsSortMode.None);
        Assert.Equal(2, orbs.Length);
        Assert.All(orbs, o => Assert.Same(Player, o.target));
        TickUntil(() => orbs.All(o => !o), 600);
        Assert.Equal(200, level.currentExp);
        TickUntil(() => Saying() && Saying().Context == Loc._("MolePrisoner_Thanks_0"), 300);
        Assert.Equal(Loc._("MolePrisoner_Thanks_0"), Saying().Context);

        // Freed, it can no longer be used.
        Assert.False(mole.interactable.IsInteractable(Player.gameObject));
        Assert.Empty(errors);
    }

    // A story prop plays its cutscene once its switch turns on, coming to the player's side if it stands far away;
    // only once.
    [Fact]
    public void StoryPropPlaysItsCutSceneOnceBesideThePlayer()
    {
        StartHost();
        var visitor = Place("ScenarioProp_Visitor", new Vector3(20f, 0f)).GetComponent<ScenarioProp>();
        CutScenePlayer arrival = visitor.switchMatchings[0].player;
        int played = 0;
        arrival.onEndCutscene += () => played++;
        Tick(30);
        Assert.False(arrival.IsPlaying);

        SwitchManager.SetSwitch("VisitorArrives", true);
        Tick(20);
        Assert.True(arrival.IsPlaying);
        Assert.Equal(1.125f, Vector3.Distance(visitor.transform.position, Player.transform.position), 3);
        TickUntil(() => !arrival.IsPlaying, 120);
        Assert.True(SwitchManager.GetSwitch("VisitorArrived"));

        Tick(30);
        Assert.False(arrival.IsPlaying);
        Assert.Equal(1, played);
        Assert.Empty(errors);
    }

    // The destiny ability's rising in a story scene: its clip flashes the screen, then takes it away.
    [Fact]
    public void DestinyAbilityRisesFlashesTheScreenAndGoes()
    {
        StartHost();
        GameObject ability = Place("DestinyAbilityProp_Scenario", new Vector3(2f, 0f));
        var flash = UIManager.Instance.GetElement<UI_FlashScreen>();
        Tick(20);
        Assert.False(flash.IsOpened);

        TickUntil(() => flash.IsOpened, 30);
        Assert.True(flash.IsOpened);
        Assert.True(ability);
        Tick(60);
        Assert.False(ability);
        Assert.Empty(errors);
    }

    // Kenney's later quest: jars count only when the great sword's own attacks break them.
    [Fact]
    public void JarsCountForTheQuestOnlyWhenTheGreatSwordBreaksThem()
    {
        PlayerAvatar player = StartHost();
        QuestController quests = player.GetComponent<QuestController>();
        quests.AcceptQuest(QuestDatabase.FindDestinyQuestByNPC("Kenney").Single(q => q.id == "Destiny_GreatSword_Jars"));
        Type("ADDWEAPON 2");
        Tick(2);
        BreakableProp JarBeside()
        {
            var jar = Place("Breakable_Jar", Vector3.zero).GetComponent<BreakableProp>();
            jar.transform.position = player.transform.position + new Vector3(1.2f, 0f);
            Tick();
            return jar;
        }
        void Swing(BreakableProp jar)
        {
            AimAt(jar);
            Press("Player/Fire");
            Tick(40);
            Assert.True(jar.IsBroken);
        }

        // Broken by anything else, a jar does not count.
        BreakableProp other = JarBeside();
        other.ApplyDamage(Hit(other, 50f));
        Tick(130);
        Swing(JarBeside());
        Tick(130);
        Assert.True(quests.IsDoingQuest("Destiny_GreatSword_Jars"));
        Swing(JarBeside());

        Assert.False(quests.IsDoingQuest("Destiny_GreatSword_Jars"));
        Assert.True(SaveManager.Current.GetBool("DestinyQuest_Destiny_GreatSword_Jars_Cleared"));
    }

    // A spot that gives each player their own prop (the room names it), unless its script says no; the props go
    // with the spot.
    [Fact]
    public void EachPlayerGetsTheirOwnPropFromTheSpot()
    {
        StartHost();
        XElement Spot(string condition) => new XElement("prop", new XElement("propSpawnerEachPlayer",
            new XElement("propID", "Breakable_GoldJar"), new XElement("miniscriptCondition", condition)));
        BreakableProp[] GoldJars() => Object.FindObjectsByType<BreakableProp>(FindObjectsSortMode.None).Where(p => p.id == "Breakable_GoldJar").ToArray();

        Place("PropSpawnerEachPlayer", new Vector3(3f, 0f), 1, Spot("mustSpawn = getSwitch(\"GoldForAll\")"));
        Assert.Empty(GoldJars());

        GameObject spot = Place("PropSpawnerEachPlayer", new Vector3(5f, 0f), 2, Spot(""));
        BreakableProp jar = Assert.Single(GoldJars());
        Assert.Same(Player.connectionToClient, jar.connectionToClient);
        Assert.Equal(Player.RandomID, jar.RandomID);
        Assert.Equal(spot.transform.position, jar.transform.position);

        NetworkServer.Destroy(spot);
        Tick();
        Assert.False(jar);
    }

    // Landmarks show on the map as their icon, greyed once used (the networked one through its synced flag), and
    // leave the map with the prop.
    [Fact]
    public void LandmarksShowOnTheMapGreyOnceUsedAndLeaveWithTheProp()
    {
        StartHost();
        var map = UIManager.Instance.GetElement<UI_MapPanel>();
        UI_MinimapElement[] Icons() => map.GetComponentsInChildren<UI_MinimapElement>(true).Where(i => i.name == "Landmark").ToArray();
        var local = Place("AreaProp_Landmark", new Vector3(3f, 0f)).GetComponent<AreaProp>();
        var networked = Place("NetworkAreaProp_Landmark", new Vector3(-3f, 0f)).GetComponent<NetworkAreaProp>();
        Tick();
        Assert.Equal(2, Icons().Length);
        Assert.All(Icons(), i => Assert.NotSame(i.grayscaleMaterial, i.animator2D.image.material));

        local.MapElementUse();
        networked.NetworkisMapElementUsed = true;
        Assert.All(Icons(), i => Assert.Same(i.grayscaleMaterial, i.animator2D.image.material));

        Floor.DestroyProp(local.gameObject);
        Floor.DestroyProp(networked.gameObject);
        Tick();
        Assert.Empty(Icons());
    }

    // A hidden marker a room places under the name its data gives, which cutscenes and bosses look up.
    [Fact]
    public void RoomMarkerIsFoundByItsNameWhileHiddenUntilTakenAway()
    {
        StartHost();
        var options = new XElement("prop", new XElement("searchablePosition", new XElement("searchID", "BossZoneCenter")));
        GameObject marker = Place("SearchablePosition", new Vector3(6f, 2f), 1, options);

        Assert.False(marker.activeSelf);
        Assert.Same(marker, SearchablePositionProp.FindByGuid("BossZoneCenter").gameObject);
        Assert.Same(marker.GetComponent<TopdownActorRenderingMetadata>(), SearchablePositionProp.FindActorByGuid("BossZoneCenter"));
        Assert.Null(SearchablePositionProp.FindByGuid("Elsewhere"));

        Floor.DestroyProp(marker);
        Tick();
        Assert.Null(SearchablePositionProp.FindByGuid("BossZoneCenter"));
    }

    // A prop shown one way while all of its destiny switches read as its expression wants ("A && !B").
    [Fact]
    public void PropFollowsItsDestinySwitchExpression()
    {
        StartHost();
        GameObject bridge = Place("SwitchObjectByDestiny", new Vector3(3f, 0f));
        Tick();
        Assert.Equal(new[] { false, true }, Shown(bridge, "Repaired", "Broken"));

        Type("SETDESTINYSWITCH TownBridgeRepaired true");
        Tick(40);
        Assert.Equal(new[] { true, false }, Shown(bridge, "Repaired", "Broken"));
        Type("SETDESTINYSWITCH TownBridgeFlooded true");
        Tick(40);
        Assert.Equal(new[] { false, true }, Shown(bridge, "Repaired", "Broken"));
    }

    // A sapphire chest opened by a player gives every player its sapphire for the run, once, and greys its map icon.
    [Fact]
    public void SapphireChestGivesEveryPlayerItsSapphireOnce()
    {
        StartHost();
        Type("PROPSPAWN SapphireChest");
        var chest = Object.FindObjectOfType<SapphireChest>();
        PlayerSpawner spawner = Player.GetComponent<PlayerSpawner>();
        int before = spawner.sapphireInRun;
        UI_MinimapElement icon = UIManager.Instance.GetElement<UI_MapPanel>().GetComponentsInChildren<UI_MinimapElement>(true).Single(i => i.name == "SapphireChest");

        InteractWith(chest);
        Assert.True(chest.isOpened);
        Assert.Equal(before + 1, spawner.sapphireInRun);
        Assert.False(chest.sapphireIcon.activeSelf);
        Assert.False(chest.interactable.enabled);
        Assert.Same(icon.grayscaleMaterial, icon.animator2D.image.material);

        InteractWith(chest);
        Assert.Equal(before + 1, spawner.sapphireInRun);
        Assert.Empty(errors);
    }

    // The town tree's portal stands there once its destiny switch is on, opens when a player comes near it, and
    // can be used once it is activated.
    [Fact]
    public void TreePortalAppearsWithItsSwitchOpensForANearPlayerAndWorksOnceActivated()
    {
        StartHost();
        GameObject towntree = Place("TowntreePortal", new Vector3(8f, 0f));
        // The town's own has no switch; this one is given the first-death switch, the activator's default.
        towntree.GetComponent<TowntreePortalActovator>().key = "EnableTowntreePortal";
        TreePortal portal = towntree.GetComponentInChildren<TreePortal>(true);
        Tick(40);
        Assert.False(portal.gameObject.activeSelf);

        Type("SETDESTINYSWITCH EnableTowntreePortal true");
        Tick(40);
        Assert.True(portal.gameObject.activeSelf);
        Assert.False(portal.isOpened);

        Player.ReqSetPosition(portal.transform.position + Vector3.left * 1.5f, true);
        Tick(20);
        Assert.True(portal.isOpened);
        Assert.False(portal.interactable.IsInteractable(Player.gameObject));
        portal.Activate();
        Assert.True(portal.interactable.IsInteractable(Player.gameObject));
        Assert.True(portal.lightObjs[0].activeSelf);
        Assert.True(portal.colliderObject.activeSelf);
    }

    // A room's prop keeps the id its data gives, by which the floor finds it, and faces the way the data says at
    // the size it is placed.
    [Fact]
    public void RoomPropIsFoundByItsIdAndFacesTheWayItsDataSays()
    {
        StartHost();
        var options = new XElement("prop",
            new XElement("propIdentification", new XElement("id", "FountainStatue")),
            new XElement("propFacing", new XElement("right", false)));
        GameObject statue = Floor.CreateProp(1, PropDatabase.FindPropById("Statue"), Floor.transform.position + new Vector3(4f, 0f), new Vector3(2f, 2f, 1f), options);

        Assert.Same(statue, Floor.SearchPropById("FountainStatue"));
        Assert.Null(Floor.SearchPropById(PropIdentification.NotInitialized));
        Assert.Equal(new Vector3(-2f, 2f, 1f), statue.transform.localScale);
    }

    // An altar spot sets out its altar, with the spot's own random id, and takes it away with it.
    [Fact]
    public void AltarSpotSetsOutItsAltarAndTakesItAway()
    {
        StartHost();
        GameObject spot = Place("AltarOfEnchant_Spawner", new Vector3(4f, 0f), 77);
        Assert.False(spot.GetComponent<SpriteRenderer>().enabled);
        AltarOfEnchant altar = Object.FindObjectsByType<AltarOfEnchant>(FindObjectsSortMode.None).Single();
        Assert.Equal(spot.transform.position, altar.transform.position);
        Assert.Equal(77, altar.RandomID);
        Assert.True(altar.isServer);

        NetworkServer.Destroy(spot);
        Tick();
        Assert.False(altar);
    }

    // The altar of luck offers more max HP or more defense; the player takes one, and then neither is offered.
    [Fact]
    public void AltarOfLuckGivesTheChosenBonusOnce()
    {
        StartHost();
        var altar = Place("AltarOfLuck", new Vector3(4f, 0f)).GetComponent<AltarOfLuck>();
        float maxHp = Player.MaxHp;
        int defense = Player.GetCustomStatUnsafe("DEFENSE");

        InteractWith(altar.maxHpInteractable);
        Tick();
        Assert.Equal(maxHp + 10f, Player.MaxHp);
        Assert.False(altar.maxHpSprite.enabled);
        Assert.False(altar.defenseInteractable.IsInteractable(Player.gameObject));

        altar.SelectDefense(Player.gameObject);
        Tick();
        Assert.Equal(defense, Player.GetCustomStatUnsafe("DEFENSE"));
        Assert.Empty(errors);
    }

    // A pile of resources on a floor is gathered by a player once: it empties and can no longer be used.
    [Fact]
    public void ResourcePileIsGatheredOnce()
    {
        StartHost();
        var pile = Place("QuestBoardProp_GatherResources", new Vector3(4f, 0f)).GetComponent<QuestBoardProp_GatherResources>();
        Tick();
        Assert.Same(Floor, pile.floorGenerator);
        Assert.True(pile.transform.Find("Resources").gameObject.activeSelf);

        InteractWith(pile);
        Assert.True(pile.isGathered);
        Assert.Equal("GatherPile_Empty", pile.GetComponent<SpriteRenderer>().sprite.name);
        Assert.False(pile.transform.Find("Resources").gameObject.activeSelf);
        Assert.False(pile.interactable.IsInteractable(Player.gameObject));
        Assert.False(pile.guideObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void JarLeverSpawnedFromTheDevCommandLineIsOnTheNetwork()
    {
        StartHost();
        Type("PROPSPAWN PropSpawner_JarLever");
        Tick(2);
        Assert.NotEqual(0u, Object.FindObjectsOfType<PropSpawner>().Single(p => p.name.StartsWith("PropSpawner_JarLever")).GetComponent<NetworkIdentity>().netId);
        Assert.Empty(errors);
    }

    // A lever that sets out jars: pulled again, it sets out a group anew only once all of that group is broken.
    [Fact]
    public void JarLeverSetsOutJarsAgainOnlyOnceTheyAreAllBroken()
    {
        StartHost();
        var lever = Place("PropSpawner_JarLever", new Vector3(4f, 0f)).GetComponent<PropSpawner>();
        void Pull()
        {
            InteractWith(lever);
            Tick();
        }

        Pull();
        Assert.Equal(2, lever.spawnedProps.Count);
        Assert.Equal(lever.transform.position + new Vector3(2f, 1f), lever.spawnedProps[0].transform.position);
        Assert.True(lever.spawnedProps[0].GetComponent<NetworkIdentity>().isServer);
        var first = lever.spawnedProps.ToList();

        // One jar still whole: the jars stay as they are.
        first[0].GetComponent<BreakableProp>().ApplyDamage(Hit(first[0].transform, 50f));
        Pull();
        Assert.Equal(first, lever.spawnedProps);

        first[1].GetComponent<BreakableProp>().ApplyDamage(Hit(first[1].transform, 50f));
        Pull();
        Assert.Equal(2, lever.spawnedProps.Count);
        Assert.Empty(lever.spawnedProps.Intersect(first));
        Tick();
        Assert.All(first, jar => Assert.False(jar));
    }
}
