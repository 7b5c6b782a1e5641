using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// More kinds of enemy, each made from its spawn entity (data/AvatarSpawn) as the spawners make them, on a hosted
/// game with the player in it: each finds the player, does what sets its kind apart and dies.
/// </summary>
public class EnemyKindTests2 : GameTest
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

    /// <summary>The kinds of warning shown while the game ran.</summary>
    sealed class WarningWatch
    {
        public readonly HashSet<Type> warnings = new HashSet<Type>();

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
            }
        }
    }

    /// <summary>The player's heavy smash on the unit.</summary>
    static void Smash(PlayerAvatar player, UnitAvatar unit, float damage = 1000f)
    {
        MeleeCollision.Pool.Spawn(MeleeCollision.Pool.GetPrefab("Melee_Smash").gameObject, unit.transform.position, false,
            EDamageFromType.DirectAttack, "Test", damage, 1, 0f, player, player.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f,
            unit.transform.position, unit.transform.position + Vector3.right);
        Tick(5);
    }

    /// <summary>The unit, spawned, finds the player.</summary>
    static UnitAvatar SummonAndFind(PlayerAvatar player, string id, Vector3 offset)
    {
        UnitAvatar unit = Summon(id, player.transform.position + offset);
        UnitAI_NewBasic ai = unit.GetComponent<UnitAI_NewBasic>();
        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);
        return unit;
    }

    /// <summary>Smashed, the unit is dead and lets the player be.</summary>
    static void AssertDies(PlayerAvatar player, UnitAvatar unit)
    {
        UnitAI_NewBasic ai = unit.GetComponent<UnitAI_NewBasic>();
        Smash(player, unit);
        Assert.True(unit.IsDead);
        Tick(5);
        Assert.Null(ai.CurrentTarget);
    }

    [Fact]
    public void KnightDemonWarnsThenSwingsItsSword()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var knight = (Unit_KnightDemon)SummonAndFind(player, "KnightDemon", new Vector3(5, 0));
        var watch = new WarningWatch();
        watch.TickUntil(() => log.From(knight) != null, 900);

        Assert.NotNull(log.From(knight));
        Assert.Contains(typeof(UI_AOEWarning_MeleeAttackLine), watch.warnings);
        Assert.InRange(Vector2.Distance(knight.transform.position, player.transform.position), 0f, 2.5f);
        // The swing ends: it stands idle and may move again.
        TickUntil(() => knight.state == Unit_KnightDemon.EState.Idle, 120);
        Assert.Equal(0, knight.blockMoveByInput);

        AssertDies(player, knight);
        Assert.Empty(errors);
    }

    [Fact]
    public void LanternDemonFollowsAHurtAllyAndHealsIt()
    {
        PlayerAvatar player = StartHost();
        player.AddCustomStat("ABSOLUTEEVASION", 100);
        UnitAvatar lantern = SummonAndFind(player, "LanternDemon", new Vector3(5, 0));
        UnitAvatar warrior = Summon("OinkWarrior", player.transform.position + new Vector3(-4, 0));
        Tick(2);
        Smash(player, warrior, 20f);
        Assert.True(warrior.hp < warrior.MaxHp);

        // It walks over to the ally it found and its lantern mends it; once it is dead, the mending stops.
        TickUntil(() => warrior.hp >= warrior.MaxHp, 60 * 30);
        Assert.Equal(warrior.MaxHp, warrior.hp);
        Assert.InRange(Vector2.Distance(lantern.transform.position, warrior.transform.position), 1f, 3f);

        AssertDies(player, lantern);
        Smash(player, warrior, 5f);
        float after = warrior.hp;
        Tick(60);
        Assert.Equal(after, warrior.hp);
        Assert.Empty(errors);
    }

    [Fact]
    public void SkelFlowerSurfacesToShootAndCannotBeHitWhileBuried()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var flower = (Unit_SkelFlower)Summon("SkelFlower", player.transform.position + new Vector3(5, 0));
        UnitAI_NewBasic ai = flower.GetComponent<UnitAI_NewBasic>();
        var watch = new WarningWatch();
        watch.TickUntil(() => log.From(flower) != null, 60 * 20);

        DamageInstance hit = log.From(flower);
        Assert.NotNull(hit);
        Assert.Same(player, ai.CurrentTarget);
        Assert.Contains(typeof(UI_AOEWarning_RangeAttackLine), watch.warnings);
        Assert.Equal("Bullet_MonsterShot", hit.damageObject.GetComponent<Bullet>().spawnedPrefabName);

        // Buried, the smash finds nothing to hit.
        TickUntil(() => flower.IsHide, 60 * 10);
        Assert.True(flower.IsHide);
        Smash(player, flower);
        Assert.False(flower.IsDead);
        Assert.Equal(flower.MaxHp, flower.hp);

        TickUntil(() => !flower.IsHide && flower.IsReadyToAttack, 60 * 10);
        AssertDies(player, flower);
        Assert.Empty(errors);
    }

    [Fact]
    public void HugeSkeletonStompsFromAfarAndSweepsUpClose()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var skeleton = (Unit_HugeSkeleton)SummonAndFind(player, "HugeSkeleton", new Vector3(8, 0));
        var watch = new WarningWatch();

        // Far off, it stomps: a blast where it stands and one where the player stood, each warned of.
        watch.TickUntil(() => log.From(skeleton) != null, 60 * 10);
        DamageInstance stomp = log.From(skeleton);
        Assert.NotNull(stomp);
        Assert.NotNull(stomp.damageObject.GetComponent<WideAreaExplosion>());
        Assert.Contains(typeof(UI_AOEWarning_Rectangle), watch.warnings);
        Assert.InRange(Vector2.Distance(skeleton.transform.position, player.transform.position), 7f, 9f);

        // Close by, it sweeps its arm after a long warning.
        TickUntil(() => skeleton.currentAction == Unit_HugeSkeleton.ECurrentAction.None, 120);
        skeleton.transform.position = player.transform.position + new Vector3(2, 0);
        log.hits.Clear();
        watch = new WarningWatch();
        watch.TickUntil(() => log.From(skeleton) != null, 60 * 10);
        Assert.NotNull(log.From(skeleton));
        Assert.Null(log.From(skeleton).damageObject?.GetComponent<WideAreaExplosion>());
        Assert.Contains(typeof(UI_AOEWarning_MeleeAttackLine), watch.warnings);

        AssertDies(player, skeleton);
        Assert.Empty(errors);
    }

    [Fact]
    public void DemonCubeShootsAroundAndLosesACubeALife()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var cube = (Unit_DemonCube)SummonAndFind(player, "DemonCube", new Vector3(4, 0));
        var watch = new WarningWatch();
        watch.TickUntil(() => log.From(cube) != null, 60 * 15);

        DamageInstance hit = log.From(cube);
        Assert.NotNull(hit);
        Assert.Equal("Bullet_MonsterShot", hit.damageObject.GetComponent<Bullet>().spawnedPrefabName);
        Assert.Contains(typeof(UI_AOEWarning_RangeAttackLine), watch.warnings);

        // Each deadly blow knocks a cube off the stack and it comes back whole, until the last cube.
        for (int cubesLeft = 2; cubesLeft > 0; cubesLeft--)
        {
            Smash(player, cube);
            Assert.False(cube.IsDead);
            Assert.Equal(cube.MaxHp, cube.hp);
            Assert.Equal(cubesLeft, cube.NetworkcurrentCubeCount);
            Assert.Equal(cubesLeft - 1, cube.cubeChildAnimators.Count(c => c.gameObject.activeSelf));
            Tick(90);
        }
        AssertDies(player, cube);
        Assert.False(cube.mainCubeAnimator.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void BombDemonStruckDownBlowsUpBesideThePlayer()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var bomb = (Unit_BombDemon)SummonAndFind(player, "BombDemon", new Vector3(5, 0));
        TickUntil(() => Vector2.Distance(bomb.transform.position, player.transform.position) < 1.2f, 600);
        Assert.InRange(Vector2.Distance(bomb.transform.position, player.transform.position), 0f, 1.2f);

        // A deadly blow does not kill it: it lights up, warns of the blast and cannot be hurt meanwhile.
        var watch = new WarningWatch();
        Smash(player, bomb);
        Assert.False(bomb.IsDead);
        Assert.True(bomb.IsExploding);
        watch.TickUntil(() => bomb.IsDead, 60 * 5);
        Assert.Contains(typeof(UI_AOEWarning_Circle), watch.warnings);

        // Then it blows up, taking the player with it, and is dead.
        Assert.True(bomb.IsDead);
        Assert.NotNull(log.From(bomb));
        Assert.Single(log.hits, d => d.origin == bomb);
        Tick(5);
        Assert.Null(bomb.GetComponent<UnitAI_NewBasic>().CurrentTarget);
        Assert.Empty(errors);
    }
}
