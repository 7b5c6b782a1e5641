using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Quest objectives of other kinds, taken on through the player's QuestController.
/// </summary>
public class QuestTests2 : GameTest
{
    static InputAction Action(string name) => Actions.FindAction("Player/" + name, true);

    static QuestController Accept(string npc, string id, List<string> cleared)
    {
        QuestController quests = Player.GetComponent<QuestController>();
        quests.OnQuestCleared += q => cleared.Add(q.ID);
        quests.AcceptQuest(QuestDatabase.FindDestinyQuestByNPC(npc).Single(q => q.id == id));
        Assert.True(quests.IsDoingQuest(id));
        return quests;
    }

    [Fact]
    public void CharmQuestIsClearedByTheFirstCharmGained()
    {
        StartHost();
        var cleared = new List<string>();
        Accept("Kenney", "Destiny_Kenney_Charm", cleared);

        Type("ADDITEM 0 1");
        Tick(2);
        Assert.Empty(cleared);

        Type("ADDITEM 300 1");
        Tick(2);
        Assert.Equal(new[] { "Destiny_Kenney_Charm" }, cleared);
    }

    // The short sword's shield (held sub fire) takes the slime's touches: the first one right after it goes up is a
    // perfect guard, which a plain-guard objective does not count; the next one clears it.
    [Fact]
    public void GuardQuestCountsOnlyPlainGuards()
    {
        StartHost();
        Type("ADDWEAPON 1");
        Tick(2);
        var cleared = new List<string>();
        QuestController quests = Accept("Kenney", "Destiny_Kenney_Guard", cleared);
        UnitAvatar slime = AvatarSpawnDatabase.Find("Slime").Spawn(0, Player.transform.position + new Vector3(1f, 0), null);
        NetworkServer.Spawn(slime.gameObject);
        TickUntil(() => Player.hp < Player.MaxHp, 120);
        AimAt(slime, 14);

        Action("SubFire").Press();
        AimAt(slime, 2);
        Assert.True(Player.isGuardEnabled);
        for (int i = 0; i < 120 && Player.MP == Player.MaxMp; i++)
        {
            AimAt(slime, 1);
        }
        Assert.Equal(Player.MaxMp - 5, Player.MP);
        Assert.Empty(cleared);
        for (int i = 0; i < 120 && cleared.Count == 0; i++)
        {
            AimAt(slime, 1);
        }
        Assert.Equal(new[] { "Destiny_Kenney_Guard" }, cleared);
        Assert.False(quests.IsDoingQuest("Destiny_Kenney_Guard"));
    }

    // Rylie, in the first chapter's town, offers her quest when talked to; once taken on, breaking her jars clears it
    // and leaves a chest with its reward, which the player opens and takes.
    [Fact]
    public void NpcOffersAQuestThatItsEventClearsWithARewardChest()
    {
        StartHost();
        NpcTests.StartChapterOne();
        UnitAI_NewBasic rylie = UnitAI_NewBasic.FindByName("Rylie");
        UI_QuestAcceptPanel offer = UIManager.Instance.GetElement<UI_QuestAcceptPanel>();
        QuestController quests = Player.GetComponent<QuestController>();
        var cleared = new List<string>();
        quests.OnQuestCleared += q => cleared.Add(q.ID);

        Player.ReqSetPosition(rylie.transform.position + Vector3.left, true);
        Tick(10);
        Press("Interactive");
        for (int i = 0; i < 20 && !offer.IsOpened; i++)
        {
            Press("Interactive");
            Tick(5);
        }
        Assert.True(offer.IsOpened);
        Assert.Equal(Loc._("DestinyQuest_Rylie_Jars_Name"), offer.questNameText.text);
        Assert.NotEqual("DestinyQuest_Rylie_Jars_Name", offer.questNameText.text);
        Assert.True(GameStart.Click(offer.GetComponentsInChildren<Button>().Single(b => b.name == "AcceptButton")));
        Assert.True(quests.IsDoingQuest("Destiny_Rylie_Jars"));

        FloorGenerator town = FloorGenerator.FindByGuid(Player.currentFloorGuid);
        foreach (BreakableProp jar in town.GetComponentsInChildren<BreakableProp>().Where(p => p.id == "Breakable_Jar"))
        {
            jar.ApplyDamage(DamageInstance.GetDamage(Player, "QuestTest", jar.transform.position, -1L, 100f));
            Tick(2);
        }

        Assert.Equal(new[] { "Destiny_Rylie_Jars" }, cleared);
        QuestChest chest = Object.FindObjectOfType<QuestChest>();
        Assert.NotNull(chest);
        Assert.Equal(310, chest.inventory.inventoryMatrix.Values.Single().EntityID);
        Player.ReqSetPosition(chest.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Interactive");
        Tick(90);
        Assert.False(chest);
        Assert.Contains(Player.Inventory.inventoryMatrix.Values, item => item.EntityID == 310);
        Assert.Empty(errors);
    }

    // The quest viewer shows the current main quest node's objective once the story is past the fourth chapter's
    // start; a node is cleared by its criteria (typed comparisons included) and the next one shows.
    [Fact]
    public void MainQuestObjectiveShowsOnTheHudUntilItsCriteriaClearIt()
    {
        StartHost();
        PlayerLocalDataStorage local = Player.GetComponent<PlayerLocalDataStorage>();
        UI_HUDQuestViewer viewer = UIManager.Instance.GetElement<UI_HUDQuestViewer>();
        foreach (string destiny in new[] { "PrologueClear", "DeepCave_Hero_Meet_3", "DeepCave_Hero_Meet_3_TreeTalk" })
        {
            SwitchManager.SetDestinySwitch(destiny, true, false);
        }

        local.UpdateMainQuestProgress();
        Tick(2);
        Assert.Equal(11, local.mainQuestProgress);
        Assert.True(viewer.mainQuestElement.gameObject.activeSelf);
        Assert.Equal(Loc._("MainQuest_Chapter1_Title"), viewer.mainQuestTitleText.text);
        Assert.Equal(Loc._("MainQuest_Chapter1_Objective0"), viewer.mainQuestDescriptionText.text);

        // The first chapter's node wants its clear counted too.
        SwitchManager.SetDestinySwitch("Chapter1Clear", true, false);
        local.UpdateMainQuestProgress();
        Assert.Equal(Loc._("MainQuest_Chapter1_Objective0"), viewer.mainQuestDescriptionText.text);
        SaveManager.Current.SetInt("Chapter1ClearCount", 1);
        local.UpdateMainQuestProgress();
        Assert.Equal(Loc._("MainQuest_Chapter4_Title"), viewer.mainQuestTitleText.text);
        Assert.Equal(Loc._("MainQuest_Chapter4_Objective0"), viewer.mainQuestDescriptionText.text);
        Assert.Empty(errors);
    }

    void AimAt(UnitAvatar unit, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Action("Aim").SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(unit.transform.position));
            Tick(1);
        }
    }

    // A negated first term is negated alone: the rest of the criteria still has to hold.
    [Fact]
    public void MainQuestCriteriaNegateOnlyTheirFirstTerm()
    {
        StartHost();
        SaveData save = SaveManager.Current;

        Assert.False(MainQuestCriteriaEvaluator.Evaluate("!DestinySwitch_Chapter1Clear && [INT/Chapter1ClearCount>=1]", save));
        save.SetInt("Chapter1ClearCount", 1);
        Assert.True(MainQuestCriteriaEvaluator.Evaluate("!DestinySwitch_Chapter1Clear && [INT/Chapter1ClearCount>=1]", save));
        Assert.Empty(errors);
    }
}
