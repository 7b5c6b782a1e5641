using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// More bosses fought as the game runs them. A boss of the boss AI (UnitAI_BossBasic) on its floor in the lair
/// (BOSSALLGENERATE) reached through the TELEPORT panel and the world map: the spawner starts the fight, the boss hurts
/// the player with its own pattern and its death ends the fight with the reward. The minibosses of the plain AI
/// (UnitAI_NewBasic) made from their spawn entity as the spawners make them: each finds the player, does what sets
/// it apart and dies.
/// </summary>
public class BossTests2 : GameTest
{
    /// <summary>A hit the player took, noted when it landed (damage instances are pooled and reused).</summary>
    record Taken(CombatBehaviour origin, string projectile, EDamageType damageType, float damage);

    /// <summary>The hits the player takes: who dealt them and with what projectile (null: none).</summary>
    static List<Taken> LogHits(UnitAvatar player)
    {
        var hits = new List<Taken>();
        player.OnDamagedServerside += d => hits.Add(new Taken(d.origin,
            d.damageObject ? d.damageObject.GetComponent<ProjectileBase>()?.spawnedPrefabName : null, d.damageType, d.damage));
        return hits;
    }

    [Theory]
    [InlineData("Boss_OinkKing", "Bullet_MonsterShot")]
    public void BossFightStartsHurtsThePlayerWithItsPatternAndEndsWithTheReward(string floorName, string patternObject)
    {
        BossSpawner spawner = BossTests.EnterBossFloor(floorName);
        PlayerAvatar player = Player;
        UnitAvatar boss = spawner.bossObject;
        UnitAI_BossBasic ai = spawner.bossAI;
        List<Taken> hits = LogHits(player);
        Assert.True(boss.IsInvulnerable);

        // Walking in starts the entrance, then the fight.
        Player.ReqSetPosition(spawner.transform.position + Vector3.down * 3, true);
        Tick(5);
        Assert.True(spawner.IsBossBattleInProgress);
        TickUntil(() => ai.enabled, 1500);
        Tick();
        Assert.False(boss.IsInvulnerable);
        Assert.Same(boss, Object.FindObjectsOfType<UI_BossHPBar>().Single().Boss);

        // Its own pattern reaches the player.
        TickUntil(() => hits.Any(h => h.origin == boss), 1800);
        Assert.Equal(patternObject, hits.First(h => h.origin == boss).projectile);

        // Lethal damage ends the fight with the reward.
        boss.ApplyDamage(Hit(player, boss.MaxHp * 2));
        Tick(5);
        TickUntil(() => boss.IsDead, 600);
        Assert.True(boss.IsDead);
        Assert.True(ai.IsDramaticDying);
        Assert.False(spawner.IsBossBattleInProgress);
        Sephirite reward = Object.FindObjectsOfType<Sephirite>().Single();
        Assert.InRange(Vector2.Distance(reward.transform.position, spawner.transform.position + (Vector3)spawner.bossRewardPosition), 0f, 3f);
        Assert.Equal(1, SaveManager.Current.GetInt("BossCleared_" + spawner.bossSocialID.name, 0));
        Tick(120);
        Assert.Empty(Object.FindObjectsOfType<UI_BossHPBar>());
        Assert.Empty(errors);
    }

    [Fact]
    public void OinkKingWalksToItsSeatAlternatesBulletHellAndRockFallThenCallsChiefs()
    {
        BossSpawner spawner = BossTests.EnterBossFloor("Boss_OinkKing");
        UnitAvatar king = spawner.bossObject;
        List<Taken> hits = LogHits(Player);
        Player.ReqSetPosition(spawner.transform.position + Vector3.down * 3, true);
        TickUntil(() => spawner.bossAI.enabled, 1500);

        // The entrance walks it from where it was spawned to the arena's enter point.
        Vector3 seat = spawner.transform.Find("BossEnterTargetPoint").position;
        Assert.InRange(Vector2.Distance(king.transform.position, seat), 0f, 1f);

        // First the rings of bullets, then rocks falling where circles warn.
        TickUntil(() => hits.Any(h => h.origin == king), 1800);
        Assert.Equal("Bullet_MonsterShot", hits.First(h => h.origin == king).projectile);
        int before = hits.Count;
        bool warned = false;
        for (int i = 0; i < 900 && !hits.Skip(before).Any(h => h.origin == king && h.projectile == null); i++)
        {
            Tick();
            warned |= Object.FindObjectsOfType<UI_AOEWarning_Circle>().Any(w => w.IsSpawned);
        }
        Assert.True(warned);
        Assert.Contains(hits.Skip(before), h => h.origin == king && h.projectile == null && h.damageType == EDamageType.Projectile);

        // Under 90% HP and alone, it calls Oink Chiefs to its side, in its faction.
        king.ApplyDamage(Hit(Player, king.MaxHp * 0.2f));
        TickUntilHealed(Player, () => king.FollowersCount > 0, 1800);
        Unit_OinkChief[] chiefs = Object.FindObjectsOfType<Unit_OinkChief>();
        Assert.Equal(2, chiefs.Length);
        Assert.All(chiefs, c => Assert.Equal(king.faction, c.faction));
        Assert.All(chiefs, c => Assert.InRange(Vector2.Distance(c.transform.position, king.transform.position), 0f, 3f));
        Assert.Empty(errors);
    }

    /// <summary>Ticks until done, the player kept at full HP so a long fight does not end it.</summary>
    static void TickUntilHealed(PlayerAvatar player, System.Func<bool> done, int maxFrames)
    {
        for (int i = 0; i < maxFrames && !done(); i++)
        {
            Tick();
            player.HealPercent(100);
        }
    }

    [Fact]
    public void PantherRogueHidesThenStrikesFromBehindThePlayer()
    {
        PlayerAvatar player = StartHost();
        List<Taken> hits = LogHits(player);
        var panther = (Unit_PantherRogue)Summon("PantherRogue", player.transform.position + new Vector3(3, 0));
        UnitAI_NewBasic ai = panther.GetComponent<UnitAI_NewBasic>();
        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);

        // Among its patterns (a leap and slash, dagger volleys) it vanishes: untargetable, no hitbox.
        TickUntilHealed(player, () => panther.IsShadowAttack && panther.canBeTarget < 1, 3000);
        Assert.True(panther.canBeTarget < 1);
        Assert.False(panther.hitbox.gameObject.activeSelf);

        // It comes back a step behind where the player looks and slashes.
        int before = hits.Count;
        TickUntilHealed(player, () => hits.Skip(before).Any(h => h.origin == panther), 300);
        Assert.Contains(hits.Skip(before), h => h.origin == panther);
        Assert.Equal(1, panther.canBeTarget);
        Assert.True(panther.hitbox.gameObject.activeSelf);
        Vector2 fromPlayer = panther.transform.position - player.transform.position;
        Assert.InRange(fromPlayer.magnitude, 0.5f, 1.5f);
        Assert.True(Vector2.Dot(fromPlayer, player.AimedPosition - (Vector2)player.transform.position) < 0f);

        // Once the strike is over it can be hit again, and dies.
        TickUntilHealed(player, () => !panther.IsShadowAttack, 120);
        Smash(player, panther);
        Assert.True(panther.IsDead);
        Tick(5);
        Assert.Null(ai.CurrentTarget);
        Assert.Empty(errors);
    }

    /// <summary>The player's heavy smash on the unit, as the enemy tests kill them.</summary>
    static void Smash(PlayerAvatar player, UnitAvatar unit)
    {
        MeleeCollision.Pool.Spawn(MeleeCollision.Pool.GetPrefab("Melee_Smash").gameObject, unit.transform.position, false,
            EDamageFromType.DirectAttack, "Test", 1000f, 1, 0f, player, player.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f,
            unit.transform.position, unit.transform.position + Vector3.right);
        Tick(5);
    }

    [Fact]
    public void MoleChieftainQliphothLeapsInThenSwingsTwice()
    {
        PlayerAvatar player = StartHost();
        List<Taken> hits = LogHits(player);
        var mole = (Unit_MoleChieftain)Summon("MoleChieftain_Qliphoth", player.transform.position + new Vector3(5, 0));
        UnitAI_NewBasic ai = mole.GetComponent<UnitAI_NewBasic>();
        var animator = mole.GetComponentInChildren<Animator2D_SpriteRenderer>();
        float Distance() => Vector2.Distance(mole.transform.position, player.transform.position);
        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);

        // From afar it sometimes leaps at the player and lands close.
        TickUntilHealed(player, () => animator.CurrentStateName == "DASHATTACK", 1800);
        Assert.Equal("DASHATTACK", animator.CurrentStateName);
        Assert.True(Distance() > 3f);
        TickUntilHealed(player, () => !mole.IsAttackingServerside, 300);
        Assert.InRange(Distance(), 0f, 2f);

        // Close in, it swings twice in one attack, the second swing at 60% of the first.
        List<Taken> swings = null;
        for (int tries = 0; tries < 10 && swings == null; tries++)
        {
            TickUntilHealed(player, () => animator.CurrentStateName == "BASICDOUBLEATTACK", 600);
            int before = hits.Count;
            TickUntilHealed(player, () => !mole.IsAttackingServerside, 300);
            List<Taken> these = hits.Skip(before).Where(h => h.origin == mole).ToList();
            if (these.Count == 2)
            {
                swings = these;
            }
            TickUntilHealed(player, () => animator.CurrentStateName != "BASICDOUBLEATTACK", 30);
        }
        Assert.NotNull(swings);
        Assert.Equal(0.6f, swings[1].damage / swings[0].damage, 2);

        Smash(player, mole);
        Assert.True(mole.IsDead);
        Tick(5);
        Assert.Null(ai.CurrentTarget);
        Assert.Empty(errors);
    }

    [Fact]
    public void SamuraiDemonPullsBackAPlayerWhoStepsOutOfItsCombo()
    {
        PlayerAvatar player = StartHost();
        List<Taken> hits = LogHits(player);
        var demon = (Unit_SamuraiDemon)Summon("SamuraiDemon", player.transform.position + new Vector3(3, 0));
        UnitAI_NewBasic ai = demon.GetComponent<UnitAI_NewBasic>();
        var body = demon.GetComponentInChildren<Animator2D_SpriteRenderer>();
        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);

        // Among its patterns (lightning fields, a stinger, a leaping swing) it closes in for a combo.
        TickUntilHealed(player, () => body.CurrentStateName == "COMBOATTACK", 5000);
        Assert.Equal("COMBOATTACK", body.CurrentStateName);

        // The player steps away; the demon drags them back in before its last swing, which hits.
        Vector3 away = (player.transform.position - demon.transform.position).normalized;
        player.ReqSetPosition(demon.transform.position + away * 4.5f, true);
        Tick();
        float stepped = Vector2.Distance(player.transform.position, demon.transform.position);
        TickUntilHealed(player, () => body.CurrentStateName == "COMBOATTACKLAST", 300);
        Assert.Equal("COMBOATTACKLAST", body.CurrentStateName);
        Assert.True(Vector2.Distance(player.transform.position, demon.transform.position) < stepped - 1f);
        int before = hits.Count;
        TickUntilHealed(player, () => !demon.IsAttacking, 120);
        Assert.Contains(hits.Skip(before), h => h.origin == demon);

        Smash(player, demon);
        Assert.True(demon.IsDead);
        Tick(5);
        Assert.Null(ai.CurrentTarget);
        Assert.Empty(errors);
    }
}
