using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// Bosses of the later chapters fought as the game runs them: their boss floors laid out in the lair (BOSSALLGENERATE)
/// and reached through the TELEPORT panel and the world map, the spawner starting the fight when the player walks in,
/// the boss's own patterns, and its staged death ending the fight with the reward.
/// </summary>
public class BossTests3 : GameTest
{
    static readonly string[] QBossAttacks = { "BasicAttack", "Crack", "Gunpowder", "TreeLaser", "RootExplosion", "GeometryProjectile", "GeometryExplosion" };

    /// <summary>The ids of the hits the boss lands on the player from now on.</summary>
    static List<string> HitsOn(PlayerAvatar player, UnitAvatar boss)
    {
        var hits = new List<string>();
        player.OnDamagedServerside += damage =>
        {
            if (damage.origin == boss)
            {
                hits.Add(damage.id);
            }
        };
        return hits;
    }

    static void AssertRewardHandedOut(BossSpawner spawner)
    {
        Assert.True(spawner.bossObject.IsDead);
        Assert.False(spawner.IsBossBattleInProgress);
        Assert.False(spawner.playerPrevent);
        Sephirite reward = Object.FindObjectsOfType<Sephirite>().Single();
        Assert.InRange(Vector2.Distance(reward.transform.position, spawner.transform.position + (Vector3)spawner.bossRewardPosition), 0f, 3f);
        // the clear is recorded by an RPC, on the host's client the next frame
        Tick();
        Assert.Equal(1, SaveManager.Current.GetInt("BossCleared_" + spawner.bossSocialID.name, 0));
    }

    [Fact]
    public void QBossRunsItsPatternsAndItsStagedDeathEndsWithTheReward()
    {
        BossSpawner spawner = BossTests.EnterBossFight("Boss_QBoss");
        PlayerAvatar player = Player;
        Unit_QBoss boss = (Unit_QBoss)spawner.bossObject;

        // Its patterns (melee, crack, stomp, roots, tree lasers, geometry shapes) reach the player.
        List<string> hits = HitsOn(player, boss);
        TickUntil(() => hits.Count > 0, 3600);
        Assert.Contains(hits.First(), QBossAttacks);

        // Lethal damage holds the boss in its staged death (phase 1 on): no reward yet, the fight goes on.
        boss.ApplyDamage(Hit(player, boss.MaxHp * 2));
        Tick(5);
        Assert.False(boss.IsDead);
        Assert.True(spawner.bossAI.IsDramaticDying);
        Assert.InRange(boss.trueDiePhase, 1, 3);
        Assert.True(spawner.IsBossBattleInProgress);
        Assert.Empty(Object.FindObjectsOfType<Sephirite>());

        // The farewell lines, the dark blinking, then it dies (phase 4) and the fight ends with the reward.
        TickUntil(() => !spawner.IsBossBattleInProgress, 60 * 40);
        Assert.Equal(4, boss.trueDiePhase);
        AssertRewardHandedOut(spawner);
        Assert.Empty(errors);
    }

    [Fact]
    public void QBossAdvCountsItsQuartersAndItsWipeSparesThePartyOnceTheHeroIsRescued()
    {
        // The heroes were rescued in an earlier fight: the short clear event, and the hero shields the party.
        BossSpawner spawner = BossTests.EnterBossFight("Boss_QBossAdv", () => SwitchManager.SetDestinySwitch("Chapter5_HeroRescued", true));
        PlayerAvatar player = Player;
        Unit_QBoss boss = (Unit_QBoss)spawner.bossObject;
        var environment = (BossEnvironment_QBossAdv)spawner.BossEnvironment;

        List<string> hits = HitsOn(player, boss);
        TickUntil(() => hits.Count > 0, 3600);
        Assert.Contains(hits.First(), QBossAttacks);

        // Every quarter of its HP lost raises the stage's counter, several at once for one big hit.
        boss.ApplyDamage(Hit(player, boss.hp * 0.6f));
        Assert.Equal(2, DungeonManager.Instance.dungeonEnvironment["QBossAdv_HPDownCounter"]);

        // Lethal damage: it does not die but turns groggy, hides, comes back and wipes the arena; the hero spares the
        // party, the way to the hard stage opens, and the fight ends with the reward.
        boss.ApplyDamage(Hit(player, boss.MaxHp));
        Tick(5);
        Assert.False(boss.IsDead);
        Assert.Equal(3, DungeonManager.Instance.dungeonEnvironment["QBossAdv_HPDownCounter"]);
        Assert.True(boss.groggyPhase > 0);
        TickUntil(() => !spawner.IsBossBattleInProgress, 60 * 40);
        Assert.True(boss.activeWipeAttack);
        Assert.True(environment.nextStage_hard.activeSelf);
        Assert.False(player.IsDead);
        Assert.False(spawner.IsBossBattleInProgress);
        Assert.Single(Object.FindObjectsOfType<Sephirite>());
        // the clear is recorded by an RPC, on the host's client the next frame
        Tick();
        Assert.Equal(1, SaveManager.Current.GetInt("BossCleared_" + spawner.bossSocialID.name, 0));
        Assert.Empty(errors);
    }

    [Fact]
    public void QBossTreeLaserFiresItsPointBulletsOnlyInTheHardPattern()
    {
        BossSpawner spawner = BossTests.EnterBossFight("Boss_QBoss");
        Unit_QBoss boss = (Unit_QBoss)spawner.bossObject;
        spawner.bossAI.enabled = false;

        // As it fades, a tree laser of the normal pattern leaves nothing behind; one of the hard pattern fires
        // bullets to both sides along its body.
        foreach (bool hard in new[] { false, true })
        {
            boss.HardPatternActivated = hard;
            boss.CreateTreeLaser(boss.transform.position, Vector3.down);
            int bullets = 0;
            TickUntil(() =>
            {
                bullets = Mathf.Max(bullets, Object.FindObjectsOfType<Bullet>().Count(b => b.IsSpawned && b.damageId == "TreeLaser"));
                return !Object.FindObjectOfType<QBossTreeLaser>();
            }, 60 * 12);
            Assert.Equal(hard, bullets > 0);
        }
        Assert.Empty(errors);
    }
}
