using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// Askard's fights as the game runs them: its boss floors laid out in the lair (BOSSALLGENERATE) and reached through
/// the TELEPORT panel and the world map, the spawner starting the fight when the player walks in, its tentacle, bullet,
/// laser, stomp and darkness patterns, the chapter 2 change to the glitched second phase at half HP, and its dying
/// animation ending the fight with the reward.
/// </summary>
public class BossTests4 : GameTest
{
    [Fact]
    public void AskardChapter2HurtsThePlayerChangesPhaseAtHalfHpAndItsDeathEndsTheFight()
    {
        BossSpawner spawner = BossTests.EnterBossFight("Boss_Askard_Chapter2");
        PlayerAvatar player = Player;
        var boss = (Unit_Askard_Chapter2)spawner.bossObject;
        UnitAI_BossBasic ai = spawner.bossAI;
        Assert.True(boss.isBattlePhase);

        // Its patterns (tentacles, homing bullets, lasers, stomps) run one after another and reach the player.
        var actions = new HashSet<Unit_Askard.EAction>();
        var hits = new List<DamageInstance>();
        player.OnDamagedServerside += damage =>
        {
            if (damage.origin == boss)
            {
                hits.Add(damage);
            }
        };
        TickUntil(() =>
        {
            actions.Add(boss.CurrentAction);
            player.hp = player.MaxHp;
            return hits.Count > 0 && actions.Count > 3;
        }, 60 * 60);
        Assert.NotEmpty(hits);
        Assert.True(actions.Count > 3, string.Join(",", actions));

        // At half HP it stops, changes to its second phase, and fights on.
        boss.ApplyDamage(Hit(player, boss.hp - boss.MaxHp * 0.45f));
        Tick(2);
        Assert.True(ai.IsPhaseChanging);
        Assert.Equal(Unit_Askard.EAction.None, boss.CurrentAction);
        TickUntil(() => !ai.IsPhaseChanging, 60 * 3);
        Assert.Equal(1, boss.currentPhase);

        // Its second phase adds the darkness and the glitched tentacle, which stays until broken.
        bool darkened = false;
        TickUntil(() =>
        {
            darkened |= boss.isRuningDarknessAnimation;
            player.hp = player.MaxHp;
            return darkened && boss.HasGlitchTentacle && boss.CurrentAction == Unit_Askard.EAction.None;
        }, 60 * 180);
        Assert.True(darkened);
        Assert.True(boss.HasGlitchTentacle);

        // A hit on the glitched tentacle shows its hit effects on the host's own client and breaks it.
        var tentacle = Object.FindObjectsOfType<AskardTentacle_Glitch>().Single();
        Assert.Equal(EApplyDamageResult.Success, tentacle.ApplyDamage(Hit(player, tentacle.hp)));
        TickUntil(() => !boss.HasGlitchTentacle, 60 * 3);
        Assert.False(boss.HasGlitchTentacle);
        Assert.Empty(errors);

        // Lethal damage: its dying animation plays, then it dies and the fight ends with the reward.
        boss.ApplyDamage(Hit(player, boss.MaxHp));
        Tick(5);
        Assert.True(ai.IsDramaticDying);
        Assert.True(boss.isRuningDyingAnimation);
        TickUntil(() => !spawner.IsBossBattleInProgress, 60 * 10);
        Assert.True(boss.IsDead);
        Assert.False(spawner.playerPrevent);
        Sephirite reward = Object.FindObjectsOfType<Sephirite>().Single();
        Assert.InRange(Vector2.Distance(reward.transform.position, spawner.transform.position + (Vector3)spawner.bossRewardPosition), 0f, 3f);
        // the clear is recorded by an RPC, on the host's client the next frame
        Tick();
        Assert.Equal(1, SaveManager.Current.GetInt("BossCleared_" + spawner.bossSocialID.name, 0));
        Assert.Empty(errors);
    }

    [Fact]
    public void AskardChapter3RunsItsDarknessAmongItsPatternsAndItsDeathEndsTheFight()
    {
        BossSpawner spawner = BossTests.EnterBossFight("Boss_Askard_Chapter3");
        PlayerAvatar player = Player;
        var boss = (Unit_Askard_Chapter3)spawner.bossObject;
        UnitAI_BossBasic ai = spawner.bossAI;

        // Its patterns reach the player; in a round it also darkens the arena, locks the players in and fires its
        // darkness lines, then lights up again.
        var hits = new List<string>();
        player.OnDamagedServerside += damage =>
        {
            if (damage.origin == boss)
            {
                hits.Add(damage.id);
            }
        };
        bool darkened = false;
        TickUntil(() =>
        {
            darkened |= boss.isRuningDarknessAnimation;
            player.hp = player.MaxHp;
            return darkened && boss.CurrentAction == Unit_Askard.EAction.None && hits.Contains("BasicAttack");
        }, 60 * 120);
        Assert.True(darkened);
        Assert.Contains("DarknessLaser", hits);
        Assert.Contains("BasicAttack", hits);
        Assert.Equal(Unit_Askard.EAction.None, boss.CurrentAction);
        Assert.False(boss.IsInvulnerable);

        // Lethal damage: its dying animation plays, then it dies and the fight ends with the reward.
        boss.ApplyDamage(Hit(player, boss.MaxHp * 2));
        Tick(5);
        Assert.True(ai.IsDramaticDying);
        Assert.True(boss.isRuningDyingAnimation);
        TickUntil(() => !spawner.IsBossBattleInProgress, 60 * 10);
        Assert.True(boss.IsDead);
        Assert.Single(Object.FindObjectsOfType<Sephirite>());
        // the clear is recorded by an RPC, on the host's client the next frame
        Tick();
        Assert.Equal(1, SaveManager.Current.GetInt("BossCleared_" + spawner.bossSocialID.name, 0));
        Assert.Empty(errors);
    }
}
