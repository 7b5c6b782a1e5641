/*
 * Drives quests end to end on a hosted game. A quest is accepted through the player's
 * QuestController, and then world events move its objective on or fail it: broken jars, time spent
 * on a floor, or a dungeon environment flag. The tests record the controller's accepted, cleared
 * and failed events and read the save flags. Quest picks entities from the NPC's single destiny
 * quest and its chain link, AllocDungeonFloor builds a floor with jars on it, and Hit breaks a
 * prop. Each test starts its own host first, because Player and the controller come from it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class QuestTests : GameTest
{
    static DungeonManager Dungeon => DungeonManager.Instance;

    // Rylie gives the jars quest; the one that follows it in the chain has no giver of its own.
    static DestinyQuestEntity Quest(string id)
    {
        // Single throws unless the NPC gives exactly one destiny quest. Any id other than that
        // quest's own returns its nextQuest, even an id that matches neither.
        DestinyQuestEntity jars = QuestDatabase.FindDestinyQuestByNPC("Rylie").Single();
        return id == jars.id ? jars : jars.nextQuest;
    }

    /// <summary>
    /// The Prologue dungeon floor, made on the server.
    /// </summary>
    FloorGenerator AllocDungeonFloor()
    {
        FloorData data = Dungeon.FindFloorByName("Prologue_Dungeon");
        // The floor is allocated by guid and then found by the same guid. The caller gets it back
        // once GenerateSuccess holds, or once TickUntil's limit of 3000 is reached.
        Dungeon.FloorAlloc(data.guid);
        FloorGenerator floor = FloorGenerator.FindByGuid(data.guid);
        TickUntil(() => floor.GenerateSuccess, 3000);
        return floor;
    }

    void Hit(BreakableProp prop)
    {
        // Deals 100 damage from the player at the prop's own position, which the tests expect to
        // break a jar in one hit.
        DamageInstance damage = DamageInstance.GetDamage(Player, "QuestTest", prop.transform.position, -1L, 100f);
        prop.ApplyDamage(damage);
    }

    [Fact]
    public void QuestIsClearedByBreakingJarsAndHandsOverToTheNext()
    {
        StartHost();
        QuestController quests = Player.GetComponent<QuestController>();
        var accepted = new List<(string, bool)>();
        var cleared = new List<string>();
        quests.OnQuestAccepted += (q, continued) => accepted.Add((q.ID, continued));
        quests.OnQuestCleared += q => cleared.Add(q.ID);
        AllocDungeonFloor();
        // Jars are gathered across the whole scene in no set order, so the test uses any two of
        // them and needs at least two.
        List<BreakableProp> jars = Object.FindObjectsByType<BreakableProp>(FindObjectsSortMode.None).Where(p => p.id == "Breakable_Jar").ToList();
        Assert.True(jars.Count >= 2);

        quests.AcceptQuest(Quest("Destiny_Rylie_Jars"));
        Assert.True(quests.IsDoingQuest("Destiny_Rylie_Jars"));
        QuestCheckMethod objective = quests.GetObjectiveInstances(Quest("Destiny_Rylie_Jars")).Single();
        Hit(jars[0]);
        Tick(2);

        // One broken jar leaves the objective unarchived and nothing cleared; the second hit is
        // what completes the objective.
        Assert.True(jars[0].IsBroken);
        Assert.False(objective.IsArchived);
        Assert.Empty(cleared);

        Hit(jars[1]);
        Tick(2);

        Assert.Equal(new[] { "Destiny_Rylie_Jars" }, cleared);
        Assert.False(quests.IsDoingQuest("Destiny_Rylie_Jars"));
        // Clearing is stored in the profile under "DestinyQuest_" + id + "_Cleared".
        Assert.True(SaveManager.Current.GetBool("DestinyQuest_Destiny_Rylie_Jars_Cleared"));
        // Unity's bool conversion is false for a destroyed object, so this checks that the
        // objective component is gone, not just archived.
        Assert.False(objective);
        // The next quest of the chain is taken on at once.
        Assert.Equal(new[] { ("Destiny_Rylie_Jars", false), ("Destiny_Rylie_GoDown", true) }, accepted);
        Assert.True(quests.IsDoingQuest("Destiny_Rylie_GoDown"));

        // The next one asks for a while spent on the depths' first floor, which every run from the town reaches.
        Type("TELEPORT");
        Object.FindObjectsOfType<UI_TeleportButton>().Single(b => b.stage.name == "Prologue_Depths").OnClick();
        TickUntil(() => Dungeon.FindFloorByName("Depths_Entrance")?.guid == Player.currentFloorGuid, 900);
        Tick(60);
        Assert.Single(cleared);
        // The quest is not cleared 60 ticks after arrival but is cleared after 130, so the
        // required stay ends somewhere between the two.
        Tick(70);
        Assert.Equal(new[] { "Destiny_Rylie_Jars", "Destiny_Rylie_GoDown" }, cleared);
        Assert.True(SaveManager.Current.GetBool("DestinyQuest_Destiny_Rylie_GoDown_Cleared"));
    }

    // Once Rylie's jars quest is cleared, talking to her while the next quest of her chain is open offers it no
    // more, and taking it on again does nothing: no second reward chest.
    [Fact]
    public void ClearedQuestIsNeitherOfferedNorTakenOnAgain()
    {
        StartHost();
        NpcTests.StartChapterOne();
        QuestController quests = Player.GetComponent<QuestController>();
        quests.AcceptQuest(Quest("Destiny_Rylie_Jars"));
        // Every jar on the current floor is broken, with two ticks after each, so the quest clears
        // however many jars there are. The single QuestChest checked below is its reward.
        foreach (BreakableProp jar in FloorGenerator.FindByGuid(Player.currentFloorGuid).GetComponentsInChildren<BreakableProp>().Where(p => p.id == "Breakable_Jar"))
        {
            Hit(jar);
            Tick(2);
        }
        Assert.True(quests.IsDoingQuest("Destiny_Rylie_GoDown"));
        Assert.Single(Object.FindObjectsOfType<QuestChest>());

        UI_QuestAcceptPanel offer = UIManager.Instance.GetElement<UI_QuestAcceptPanel>();
        // The player is placed one unit left of the NPC. The loop then presses Interactive up to
        // 20 times, five ticks apart, and stops early if the offer opens, so a closed panel
        // afterwards is not down to too few tries.
        Player.ReqSetPosition(UnitAI_NewBasic.FindByName("Rylie").transform.position + Vector3.left, true);
        Tick(10);
        for (int i = 0; i < 20 && !offer.IsOpened; i++)
        {
            Press("Interactive");
            Tick(5);
        }
        Assert.False(offer.IsOpened);

        quests.AcceptQuest(Quest("Destiny_Rylie_Jars"));
        Tick(2);
        Assert.False(quests.IsDoingQuest("Destiny_Rylie_Jars"));
        Assert.Single(Object.FindObjectsOfType<QuestChest>());
        Assert.Empty(errors);
    }

    [Fact]
    public void QuestFailsWhenAFailCriterionIsMet()
    {
        StartHost();
        QuestController quests = Player.GetComponent<QuestController>();
        var failed = new List<string>();
        quests.OnQuestFailed += q => failed.Add(q.ID);
        DestinyQuestEntity quest = Quest("Destiny_Rylie_GoDown");

        quests.AcceptQuest(quest);
        // Accepting the same quest twice still leaves a single objective instance.
        quests.AcceptQuest(quest);
        Assert.Single(quests.GetObjectiveInstances(quest));
        Tick(5);
        Assert.Empty(failed);

        // Setting this key to 1 meets the quest's fail criterion. The five ticks before it show
        // that time alone does not fail the quest.
        Dungeon.dungeonEnvironment["RedMerchant"] = 1;
        Tick(2);

        Assert.Equal(new[] { "Destiny_Rylie_GoDown" }, failed);
        Assert.False(quests.IsDoingQuest("Destiny_Rylie_GoDown"));
        Assert.False(SaveManager.Current.GetBool("DestinyQuest_Destiny_Rylie_GoDown_Cleared"));
        Assert.Empty(quests.GetComponentsInChildren<QuestCheckMethod>());
    }
}
