using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// The kinds of enemy a player meets on the first floors, each made from its spawn entity (data/AvatarSpawn) as the
/// spawners make them, on a hosted game with the player in it: each finds the player, attacks in its own way and
/// dies.
/// </summary>
public class EnemyKindTests : GameTest
{
    /// <summary>The hits the player takes, with the objects that dealt them.</summary>
    sealed class HitLog
    {
        public readonly List<DamageInstance> hits = new List<DamageInstance>();

        public HitLog(UnitAvatar player)
        {
            player.OnDamagedServerside += hits.Add;
        }

        public DamageInstance From(UnitAvatar origin) => hits.FirstOrDefault(d => d.origin == origin);
    }

    /// <summary>What stood on the field while the game ran: the kinds of warning shown and the projectiles flown.</summary>
    sealed class FieldWatch
    {
        public readonly HashSet<Type> warnings = new HashSet<Type>();
        public readonly HashSet<string> projectiles = new HashSet<string>();
        /// <summary>The most projectiles of one kind in flight at once.</summary>
        public readonly Dictionary<string, int> mostAtOnce = new Dictionary<string, int>();

        public void TickUntil(Func<bool> done, int maxFrames)
        {
            for (int i = 0; i < maxFrames && !done(); i++)
            {
                Tick();
                foreach (UI_AOEWarning warning in UnityEngine.Object.FindObjectsByType<UI_AOEWarning>(FindObjectsSortMode.None))
                {
                    if (warning.IsSpawned)
                    {
                        warnings.Add(warning.GetType());
                    }
                }
                foreach (var kind in UnityEngine.Object.FindObjectsByType<ProjectileBase>(FindObjectsSortMode.None).GroupBy(p => p.spawnedPrefabName))
                {
                    projectiles.Add(kind.Key);
                    mostAtOnce[kind.Key] = Math.Max(mostAtOnce.GetValueOrDefault(kind.Key), kind.Count());
                }
            }
        }
    }

    /// <summary>The player's heavy smash on the unit, as the Slime test kills it.</summary>
    static void Smash(PlayerAvatar player, UnitAvatar unit)
    {
        MeleeCollision.Pool.Spawn(MeleeCollision.Pool.GetPrefab("Melee_Smash").gameObject, unit.transform.position, false,
            EDamageFromType.DirectAttack, "Test", 1000f, 1, 0f, player, player.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f,
            unit.transform.position, unit.transform.position + Vector3.right);
        Tick(5);
    }

    /// <summary>The unit found the player; after it was smashed it is dead and lets the player be.</summary>
    static void AssertFindsAndDies(PlayerAvatar player, UnitAvatar unit)
    {
        UnitAI_NewBasic ai = unit.GetComponent<UnitAI_NewBasic>();
        Smash(player, unit);
        Assert.True(unit.IsDead);
        Tick(5);
        Assert.Null(ai.CurrentTarget);
    }

    [Fact]
    public void OinkWarriorClosesInWarnsAndSwings()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar warrior = Summon("OinkWarrior", player.transform.position + new Vector3(5, 0));
        UnitAI_NewBasic ai = warrior.GetComponent<UnitAI_NewBasic>();

        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);
        var watch = new FieldWatch();
        watch.TickUntil(() => log.From(warrior) != null, 900);

        Assert.NotNull(log.From(warrior));
        Assert.Contains(typeof(UI_AOEWarning_MeleeAttackLine), watch.warnings);
        Assert.Contains("Melee_Slash", watch.projectiles);
        Assert.InRange(Vector2.Distance(warrior.transform.position, player.transform.position), 0f, 2.5f);

        AssertFindsAndDies(player, warrior);
        Assert.Empty(errors);
    }

    [Fact]
    public void GrenadierStandsOffWarnsAndShoots()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar grenadier = Summon("Grenadier", player.transform.position + new Vector3(5, 0));
        UnitAI_NewBasic ai = grenadier.GetComponent<UnitAI_NewBasic>();

        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);
        var watch = new FieldWatch();
        watch.TickUntil(() => log.From(grenadier) != null, 900);

        DamageInstance hit = log.From(grenadier);
        Assert.NotNull(hit);
        Assert.Contains(typeof(UI_AOEWarning_RangeAttackLine), watch.warnings);
        Assert.Equal("Bullet_MonsterShot", hit.damageObject.GetComponent<Bullet>().spawnedPrefabName);
        // It shot from where it stood, in range, without walking up.
        Assert.InRange(Vector2.Distance(grenadier.transform.position, player.transform.position), 4f, 6f);

        AssertFindsAndDies(player, grenadier);
        Assert.Empty(errors);
    }

    [Fact]
    public void MouseFanaticBacksOffThenThrowsAFan()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar mouse = Summon("MouseFanatic", player.transform.position + new Vector3(1.5f, 0));
        UnitAI_NewBasic ai = mouse.GetComponent<UnitAI_NewBasic>();
        float Distance() => Vector2.Distance(mouse.transform.position, player.transform.position);

        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);
        // Too close: once its wait is over it backs away to 3.5 before it closes in again.
        TickUntil(() => Distance() >= 3.5f, 600);
        Assert.InRange(Distance(), 3.5f, 4f);
        var watch = new FieldWatch();
        watch.TickUntil(() => log.From(mouse) != null, 900);

        Assert.NotNull(log.From(mouse));
        Assert.Equal(3, watch.mostAtOnce["Bullet_MonsterShot"]);
        Assert.InRange(Distance(), 2f, 5f);

        AssertFindsAndDies(player, mouse);
        Assert.Empty(errors);
    }

    [Fact]
    public void HowitzerShellsWhereTheCircleWarns()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar howitzer = Summon("Howitzer", player.transform.position + new Vector3(5, 0));
        UnitAI_NewBasic ai = howitzer.GetComponent<UnitAI_NewBasic>();

        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);
        var watch = new FieldWatch();
        watch.TickUntil(() => log.From(howitzer) != null, 900);

        DamageInstance hit = log.From(howitzer);
        Assert.NotNull(hit);
        Assert.Contains(typeof(UI_AOEWarning_Circle), watch.warnings);
        // The shell burst where the player stood, far from the gun.
        Assert.Equal(EDamageType.Projectile, hit.damageType);
        Assert.InRange(Vector2.Distance(howitzer.transform.position, player.transform.position), 3f, 8f);
        Assert.Single(log.hits);

        AssertFindsAndDies(player, howitzer);
        Assert.Empty(errors);
    }

    [Fact]
    public void BigSlimeSplitsIntoSlimesThatWither()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar big = Summon("Slime_Big", player.transform.position + new Vector3(4, 0));
        UnitAI_NewBasic ai = big.GetComponent<UnitAI_NewBasic>();

        TickUntil(() => log.From(big) != null, 600);
        Assert.Same(player, ai.CurrentTarget);
        Assert.NotNull(log.From(big));

        AssertFindsAndDies(player, big);
        // Two slimes of a fifth of its HP and half its attack pop out of it, in its faction, and go on with the fight.
        UnitAvatar[] children = UnityEngine.Object.FindObjectsByType<Unit_Slime>(FindObjectsSortMode.None).Where(u => u != big).ToArray();
        Assert.Equal(2, children.Length);
        Assert.All(children, c =>
        {
            Assert.False(c.IsDead);
            Assert.Equal(12f, c.MaxHp);
            Assert.Equal(12f, c.hp);
            Assert.Equal(3, c.attack);
            Assert.Equal(big.faction, c.faction);
        });
        TickUntil(() => children.All(c => c.GetComponent<UnitAI_NewBasic>().CurrentTarget == player), 120);
        Assert.All(children, c => Assert.Same(player, c.GetComponent<UnitAI_NewBasic>().CurrentTarget));

        // They wither away on their own, ten seconds on (the player slips their touches meanwhile).
        player.AddCustomStat("ABSOLUTEEVASION", 100);
        TickUntil(() => children.All(c => c.IsDead), 60 * 15);
        Assert.All(children, c => Assert.True(c.IsDead));
        Assert.Empty(errors);
    }
}
