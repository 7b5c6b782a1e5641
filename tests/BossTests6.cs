using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// The QQQ boss fought as the game runs it: handed over by the sealed QQ boss in its temple, its entrance, its patterns
/// reaching the player, the obelisk summoners it raises, its last pattern and its dramatic death ending the fight.
/// </summary>
public class BossTests6 : GameTest
{
    [Fact]
    public void QQQBossTakesOverFromQQBossRunsItsPatternsRaisesSummonersAndItsDeathEndsTheFight()
    {
        // The QQ boss's fight, cut short as BossTests5 plays it: it appears, takes a lethal blow and is sealed.
        BossSpawner qqSpawner = BossTests.EnterBossFloor("Boss_QQBoss");
        PlayerAvatar player = Player;
        var qqBoss = (Unit_QQBoss)qqSpawner.bossObject;
        player.ReqSetPosition(qqSpawner.transform.position + Vector3.down * 3, true);
        TickUntil(() => qqSpawner.bossAI.enabled, 1800);
        Tick();
        TickUntil(() => qqBoss.currentAction == Unit_QQBoss.EAnimation.None && !qqBoss.IsInvulnerable, 600);
        var hits = new List<DamageInstance>();
        player.OnDamagedServerside += damage =>
        {
            hits.Add(damage);
            player.HealPercent(100);
        };
        qqBoss.ApplyDamage(Hit(player, qqBoss.MaxHp * 2));
        QQBossSealCircle circle = ((BossEnvironment_QQBoss)qqSpawner.BossEnvironment).sealCircle;
        TickUntil(() => circle.gameObject.activeInHierarchy, 60 * 20);
        player.ReqSetPosition(circle.transform.position, true);
        Tick(10);
        for (int i = 0; i < 60 && !qqBoss.IsFullySealed; i++)
        {
            Press("Player/Interactive");
            Tick(9);
        }
        BossSpawner spawner = ((BossEnvironment_QQBoss)qqSpawner.BossEnvironment).qqqBossSpawner;
        var boss = (Unit_QQQBoss)spawner.bossObject;

        // Through the white screen of the QQ boss's fall, each of the QQQ boss's orbs shows; the screen clears with the
        // fight's start.
        TickUntil(() => Object.FindObjectsOfType<UI_QQQBossOrb>().Length >= 10, 60 * 40);
        Assert.Equal(10, QQQBossOrb.Orbs.Count);
        Assert.All(QQQBossOrb.Orbs, orb => Assert.Equal(boss.transform, orb.transform.parent.parent));
        TickUntil(() => spawner.IsBossBattleInProgress, 60 * 40);
        TickUntil(() => Object.FindObjectsOfType<UI_QQQBossOrb>().Length == 0, 600);
        var ai = (UnitAI_QQQBoss)spawner.bossAI;

        // Its entrance: it takes the red core, then opens with its laser and can be hurt.
        TickUntil(() => ai.enabled, 60 * 30);
        Tick();
        Assert.Equal(Unit_QQQBoss.EBodyType.Red, boss.bodyType);
        Assert.Equal(Unit_QQQBoss.EAnimation.LaserAttack, boss.currentAction);
        Assert.False(boss.IsInvulnerable);

        // Its patterns, each behind a core it takes, reach the player (healed after each hit, so the player lasts).
        hits.Clear();
        TickUntil(() => hits.Where(h => h.origin == boss).Select(h => h.id).Distinct().Count() >= 3, 60 * 240);
        Assert.Empty(errors);

        // It raises two obelisk summoners of its side, each with a thirtieth of its life; no more while both stand.
        TickUntil(() => boss.AliveObeliskSummonerCount == 2, 60 * 60);
        Unit_QQQBossObeliskSummoner[] summoners = Object.FindObjectsOfType<Unit_QQQBossObeliskSummoner>();
        Assert.Equal(2, summoners.Length);
        Assert.All(summoners, s => Assert.Equal(boss.faction, s.faction));
        Assert.All(summoners, s => Assert.Equal(boss.MaxHp * 0.033f, s.MaxHp, 0.01f));
        Assert.Equal(0, boss.ObeliskSummonerFreeSlotCount);
        summoners[0].ApplyDamage(Hit(player, summoners[0].MaxHp * 2));
        Tick(5);
        Assert.Equal(1, boss.ObeliskSummonerFreeSlotCount);

        // Brought down to its last ten hp, it kills its summoners, takes the black core and refills a fifth of its life.
        TickUntil(() => boss.currentAction == Unit_QQQBoss.EAnimation.None, 60 * 20);
        boss.ApplyDamage(Hit(player, boss.hp - 5));
        Assert.Equal(10f, boss.hp);
        Tick(5);
        Assert.Equal(0, boss.AliveObeliskSummonerCount);
        TickUntil(() => boss.currentAction == Unit_QQQBoss.EAnimation.LastPattern, 60 * 60);
        Assert.Equal(Unit_QQQBoss.EBodyType.Black, boss.bodyType);
        TickUntil(() => !boss.IsInvulnerable, 60 * 10);
        Assert.Equal(200f, boss.MaxHp);
        Assert.Equal(boss.MaxHp, boss.hp);

        // Its lasers then sweep the arena; a lethal blow holds it, and its dramatic death ends the fight.
        hits.Clear();
        TickUntil(() => hits.Any(h => h.origin == boss), 60 * 30);
        Assert.StartsWith("LastPattern", hits.First(h => h.origin == boss).id);
        boss.ApplyDamage(Hit(player, boss.MaxHp * 2));
        Tick(5);
        Assert.False(boss.IsDead);
        Assert.True(boss.IsInvulnerable);
        TickUntil(() => !spawner.IsBossBattleInProgress, 60 * 90);
        Assert.True(boss.IsDead);
        // the clear is recorded by an RPC, on the host's client the next frame
        Tick();
        Assert.Equal(1, SaveManager.Current.GetInt("BossCleared_" + spawner.bossSocialID.name, 0));
        Assert.Empty(errors);
    }
}
