using System.Linq;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// A boss fight as the game runs it: the lair's boss floors (every boss laid out, as BOSSALLGENERATE asks) reached
/// through the TELEPORT panel and the world map, the spawner starting the fight when the player walks in, the boss
/// running its patterns, and its death handing out the reward and ending the fight.
/// </summary>
public class BossTests : GameTest
{
    internal static BossSpawner EnterBossFloor(string floorName, System.Action before = null)
    {
        StartHost();
        before?.Invoke();
        Type("BOSSALLGENERATE");
        Type("TELEPORT");
        // A floor in no race's lair (QBossAdv, QQBoss) is laid in the prologue's lair for its own fight.
        var stage = Resources.Load<StageEntity_Choice>("Stage/Prologue_Lair");
        GameObject[] pool = stage.fixedEventFloorPrefabs;
        stage.fixedEventFloorPrefabs = pool.Union(new[] { Resources.Load<GameObject>("Floor/" + floorName) }).ToArray();
        try
        {
            Object.FindObjectsOfType<UI_TeleportButton>().Single(b => b.stage.name == "Prologue_Lair").OnClick();
        }
        finally
        {
            stage.fixedEventFloorPrefabs = pool;
        }
        FloorData lair = DungeonManager.Instance.FindFloorByName("Lair_Entrance");
        TickUntil(() => Player.currentFloorGuid == lair.guid, 900);
        FloorData bossFloor = DungeonManager.Instance.FindFloorByName(floorName);
        Assert.Contains(bossFloor.guid, lair.connectionToOtherFloors);

        Player.MoveFloorViaWorldmap(bossFloor.guid, false, "FLOORSTARTING");
        TickUntil(() => Player.currentFloorGuid == bossFloor.guid, 900);
        Assert.Equal(bossFloor.guid, Player.currentFloorGuid);
        // The spawner leaves the fight alone while the loading screen still shows.
        TickUntil(() => ScreenFader.Instance.loadingScreenImage.alpha <= 0.01f, 600);
        return FloorGenerator.FindByGuid(bossFloor.guid).GetComponentInChildren<BossSpawner>();
    }

    // The boss floor entered, then the player walks in: the entrance plays and the fight starts.
    internal static BossSpawner EnterBossFight(string floorName, System.Action before = null)
    {
        BossSpawner spawner = EnterBossFloor(floorName, before);
        Player.ReqSetPosition(spawner.transform.position + Vector3.down * 3, true);
        Tick(5);
        Assert.True(spawner.IsBossBattleInProgress);
        TickUntil(() => spawner.bossAI.enabled, 1800);
        Tick();
        Assert.False(spawner.bossObject.IsInvulnerable);
        return spawner;
    }

    static void WalkIn(BossSpawner spawner)
    {
        Player.ReqSetPosition(spawner.transform.position + Vector3.down * 3, true);
        Tick(5);
    }

    [Theory]
    [InlineData("Boss_MoleElite")]
    [InlineData("Boss_SimpleBoss")]
    public void BossFightStartsHurtsThePlayerAndEndsWithTheReward(string floorName)
    {
        BossSpawner spawner = EnterBossFloor(floorName);
        PlayerAvatar player = Player;
        UnitAvatar boss = spawner.bossObject;
        UnitAI_BossBasic ai = spawner.bossAI;
        UI_BossPanel panel = UIManager.Instance.GetElement<UI_BossPanel>();
        Assert.False(spawner.IsBossBattleInProgress);
        Assert.True(boss.IsInvulnerable);

        // The entrance plays (first met: it can't be skipped), then the fight starts with the HP bar on the HUD.
        WalkIn(spawner);
        Assert.True(spawner.IsBossBattleInProgress);
        Assert.True(panel.IsOpened);
        Assert.False(panel.IsSkippable);
        TickUntil(() => ai.enabled, 1200);
        Tick();
        Assert.False(panel.IsOpened);
        Assert.False(boss.IsInvulnerable);
        UI_BossHPBar hpBar = Object.FindObjectsOfType<UI_BossHPBar>().Single();
        Assert.Same(boss, hpBar.Boss);

        // Its patterns reach the player; the bar follows its HP.
        float playerHp = player.hp;
        TickUntil(() => player.hp < playerHp, 1800);
        Assert.True(player.hp < playerHp, "the boss hurt the player");
        boss.ApplyDamage(Hit(player, boss.hp * 0.5f));
        // (The player is healed as it goes, so it lives to deal the lethal blow.)
        for (int i = 0; i < 60; i++)
        {
            player.Networkhp = player.MaxHp;
            Tick();
        }
        Assert.InRange(hpBar.valueImage.fillAmount, 0.4f, 0.6f);

        // Lethal damage: the dramatic death, the reward before the reward position, and the fight is over.
        boss.ApplyDamage(Hit(player, boss.MaxHp));
        Tick(5);
        Assert.True(boss.IsDead);
        Assert.True(ai.IsDramaticDying);
        Assert.False(spawner.IsBossBattleInProgress);
        Assert.False(spawner.playerPrevent);
        Sephirite reward = Object.FindObjectsOfType<Sephirite>().Single();
        Assert.InRange(Vector2.Distance(reward.transform.position, spawner.transform.position + (Vector3)spawner.bossRewardPosition), 0f, 3f);
        Assert.Equal(1, SaveManager.Current.GetInt("BossCleared_" + spawner.bossSocialID.name, 0));
        Tick(120);
        Assert.Empty(Object.FindObjectsOfType<UI_BossHPBar>());
        Assert.False(panel.IsOpened);
        Assert.Empty(errors);
    }

    // A boss whose clear is a game clear shows, after the clear panels, what the worn costume's clear unlocks.
    [Fact]
    public void AGameClearShowsTheWornCostumesClearUnlocks()
    {
        BossSpawner spawner = EnterBossFight("Boss_MoleElite");
        spawner.gameClearType = 1;
        CostumeEntity costume = CostumeDatabase.FindCostumeByID(Player.currentCostume);
        ItemEntity[] unlocks = costume.clearUnlocks;
        costume.clearUnlocks = new[] { ItemDatabase.FindItemById(300) };
        try
        {
            spawner.bossObject.ApplyDamage(CombatTests.Hit(Player, spawner.bossObject.MaxHp));
            UI_UnlockItemPanel panel = UIManager.Instance.GetElement<UI_UnlockItemPanel>();
            TickUntil(() => panel.IsOpened, 600);

            Assert.True(panel.IsOpened);
            Assert.Equal(new[] { 300 }, panel.contentsZone.GetComponentsInChildren<UI_ItemIcon>().Select(i => i.Item.entityID));
            Assert.Empty(errors);
        }
        finally
        {
            costume.clearUnlocks = unlocks;
        }
    }

    // The boss spawns with the id its floor's seed gives the spawner, not a fallback one.
    [Fact]
    public void BossOfAWorldMapFloorTakesItsSpawnersSeededId()
    {
        BossSpawner spawner = EnterBossFloor("Boss_SimpleBoss");
        Assert.Equal(spawner.RandomID, spawner.bossObject.RandomID);
    }

    [Fact]
    public void BossMetBeforeLetsThePlayerSkipItsEntrance()
    {
        BossSpawner spawner = EnterBossFloor("Boss_MoleElite");
        SaveManager.Current.SetBool("BossMet_" + spawner.bossSocialID.name, true);
        UI_BossPanel panel = UIManager.Instance.GetElement<UI_BossPanel>();

        WalkIn(spawner);
        Assert.True(panel.IsSkippable);
        // The skip is taken once the entrance has begun, half a second in.
        Tick(40);
        Press("UI/Submit");
        Tick(2);

        Assert.False(panel.IsOpened);
        Assert.True(spawner.bossAI.enabled);
        Assert.False(spawner.bossObject.IsInvulnerable);
        Assert.Same(spawner.bossObject, Object.FindObjectsOfType<UI_BossHPBar>().Single().Boss);
        Assert.True(spawner.IsBossBattleInProgress);
        Assert.Empty(errors);
    }
}
