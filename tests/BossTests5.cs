using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// The QQ boss fought as the game runs it: its temple floor laid out in the lair (BOSSALLGENERATE) and reached through
/// the TELEPORT panel and the world map, the rabbit's opening, the boss's own patterns and the tentacles it raises from
/// the cracks, and its sealing handing the fight over to the QQQ boss.
/// </summary>
public class BossTests5 : GameTest
{
    static readonly string[] QQBossAttacks = { "MeleeAttack", "BlinkAttack", "BulletHell", "SatelliteAttack", "AreaCrack", "LineGroundAreaAttack", "DiamondExplosion", "PowerCrystalSuccessAttack" };

    [Fact]
    public void QQBossRunsItsPatternsRaisesTentaclesAndItsSealingHandsTheFightToQQQBoss()
    {
        BossSpawner spawner = BossTests.EnterBossFloor("Boss_QQBoss");
        PlayerAvatar player = Player;
        var boss = (Unit_QQBoss)spawner.bossObject;
        Assert.True(boss.IsInvulnerable);

        // The player walks in: the rabbit's lines, the boss appears and shouts, then the fight starts.
        player.ReqSetPosition(spawner.transform.position + Vector3.down * 3, true);
        Tick(5);
        Assert.True(spawner.IsBossBattleInProgress);
        TickUntil(() => spawner.bossAI.enabled, 1800);
        Tick();
        Assert.True(boss.isAppeared);
        Assert.False(boss.IsInvulnerable);

        // Its patterns reach the player (healed after each hit, so the player lasts), and so do the tentacles it
        // raises from the cracks.
        var bossHits = new List<string>();
        var tentacleHits = new List<string>();
        player.OnDamagedServerside += damage =>
        {
            if (damage.origin == boss)
            {
                bossHits.Add(damage.id);
            }
            else if (damage.origin is Unit_QQBossTentacle)
            {
                tentacleHits.Add(damage.id);
            }
            player.HealPercent(100);
        };
        TickUntil(() => bossHits.Count > 0, 60 * 30);
        Assert.Contains(bossHits.First(), QQBossAttacks);

        // A tentacle rises from a crack; the player steps beside it, on its diagonal, and it strikes.
        TickUntil(() => Object.FindObjectsOfType<Unit_QQBossTentacle>().Any(t => t.IsAppeared), 60 * 60);
        Unit_QQBossTentacle tentacle = Object.FindObjectsOfType<Unit_QQBossTentacle>().First(t => t.IsAppeared);
        player.ReqSetPosition(tentacle.transform.position + new Vector3(1f, 1f), true);
        TickUntil(() => tentacleHits.Count > 0, 60 * 10);
        Assert.Equal("QQBossTentacleAttack", tentacleHits.First());

        // Lethal damage (between its patterns, when it can be hurt) holds the boss in its deadly state and kills its
        // tentacles; the lion, the mouse and the fox bring it down.
        TickUntil(() => boss.currentAction == Unit_QQBoss.EAnimation.None && !boss.IsInvulnerable, 600);
        boss.ApplyDamage(Hit(player, boss.MaxHp * 2));
        Tick(5);
        Assert.False(boss.IsDead);
        Assert.True(boss.IsInvulnerable);
        Assert.True(spawner.IsBossBattleInProgress);
        Assert.Empty(Object.FindObjectsOfType<Unit_QQBossTentacle>().Where(t => !t.IsDead));

        // The seal circle appears; the player works it, six times a second, until the boss is fully sealed.
        var environment = (BossEnvironment_QQBoss)spawner.BossEnvironment;
        QQBossSealCircle circle = environment.sealCircle;
        TickUntil(() => circle.gameObject.activeInHierarchy, 60 * 20);
        player.ReqSetPosition(circle.transform.position, true);
        Tick(10);
        for (int i = 0; i < 60 && !boss.IsFullySealed; i++)
        {
            Press("Player/Interactive");
            Tick(9);
        }
        Assert.True(boss.IsFullySealed);

        // Sealed, the boss gives way: its fight ends and the QQQ boss's fight starts in the same temple.
        BossSpawner qqqSpawner = environment.qqqBossSpawner;
        Assert.False(qqqSpawner.IsBossBattleInProgress);
        TickUntil(() => qqqSpawner.IsBossBattleInProgress, 60 * 40);
        Assert.False(spawner.IsBossBattleInProgress);
        Assert.Equal(1, SaveManager.Current.GetInt("BossCleared_" + spawner.bossSocialID.name, 0));
        Assert.True(qqqSpawner.IsBossBattleInProgress);
        Assert.True(qqqSpawner.playerPrevent);
        Assert.IsType<Unit_QQQBoss>(qqqSpawner.bossObject);
        Assert.Empty(errors);
    }

    // The diamond explosion's effects and warning tiles go out as remote calls (the player healed after each hit, so
    // it lasts until the pattern comes): a joined client is sent both, and the host's own client draws the tiles once
    // they reach it.
    [Fact]
    public void QQBossDiamondExplosionReachesEveryClient()
    {
        LocalTransport transport = null;
        int client = 0;
        BossTests.EnterBossFight("Boss_QQBoss", () => client = NetworkTests.Join(transport = (LocalTransport)Transport.active));
        Player.OnDamagedServerside += _ => Player.HealPercent(100);
        TickUntil(() => Object.FindObjectsByType<UI_AOEWarning_QTempleTile>(FindObjectsSortMode.None).Length > 0, 60 * 30);

        Assert.NotEmpty(Object.FindObjectsByType<UI_AOEWarning_QTempleTile>(FindObjectsSortMode.None));
        foreach (string call in new[] { "RpcCreateDiamondExplosionFx(UnityEngine.Vector3[])", "RpcCreateDiamondExplosionWarning(UnityEngine.Vector3[],System.Single)" })
        {
            ushort hash = (ushort)("System.Void Unit_QQBoss::" + call).GetStableHashCode();
            Assert.Contains(transport.ReceivedMessages<RpcMessage>(client), m => m.functionHash == hash);
        }
        Assert.Empty(errors);
    }
}
