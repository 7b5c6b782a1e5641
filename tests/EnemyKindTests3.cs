using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// More kinds of enemy, each made from its spawn entity (data/AvatarSpawn) as the spawners make them, on a hosted
/// game with the player in it: each finds the player, attacks in its own way and dies.
/// </summary>
public class EnemyKindTests3 : GameTest
{
    /// <summary>The hits the player takes.</summary>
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
                    mostAtOnce[kind.Key] = Math.Max(mostAtOnce.GetValueOrDefault(kind.Key), kind.Count());
                }
            }
        }
    }

    /// <summary>Summons the kind beside the host's player and ticks until its AI has found the player.</summary>
    static UnitAvatar SummonNear(PlayerAvatar player, string id, float distance)
    {
        UnitAvatar unit = Summon(id, player.transform.position + new Vector3(distance, 0));
        UnitAI_NewBasic ai = unit.GetComponent<UnitAI_NewBasic>();
        TickUntil(() => ai.CurrentTarget == player, 60);
        Assert.Same(player, ai.CurrentTarget);
        return unit;
    }

    /// <summary>The player's heavy smash kills the unit, which then lets the player be.</summary>
    static void AssertDies(PlayerAvatar player, UnitAvatar unit)
    {
        UnitAI_NewBasic ai = unit.GetComponent<UnitAI_NewBasic>();
        MeleeCollision.Pool.Spawn(MeleeCollision.Pool.GetPrefab("Melee_Smash").gameObject, unit.transform.position, false,
            EDamageFromType.DirectAttack, "Test", 1000f, 1, 0f, player, player.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f,
            unit.transform.position, unit.transform.position + Vector3.right);
        Tick(5);
        Assert.True(unit.IsDead);
        Tick(5);
        Assert.Null(ai.CurrentTarget);
    }

    [Fact]
    public void SoldierWarnsThenThrustsFromUpClose()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var soldier = (Unit_Soldier)SummonNear(player, "Soldier", 5);
        var watch = new FieldWatch();
        bool readied = false;
        watch.TickUntil(() => (readied |= soldier.CurrentState == Unit_Soldier.EState.Ready) && log.From(soldier) != null, 900);

        DamageInstance hit = log.From(soldier);
        Assert.NotNull(hit);
        Assert.True(readied);
        Assert.Contains(typeof(UI_AOEWarning_Circle), watch.warnings);
        Assert.Equal(EDamageType.Slice, hit.damageType);
        Assert.InRange(Vector2.Distance(soldier.transform.position, player.transform.position), 0f, 2f);

        AssertDies(player, soldier);
        Assert.Empty(errors);
    }

    [Fact]
    public void StrikerStrikesSeveralTimesAWindUp()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var striker = (Unit_Striker)SummonNear(player, "Striker", 5);
        TickUntil(() => striker.IsAttacking, 900);
        Assert.True(striker.IsAttacking);
        TickUntil(() => !striker.IsAttacking, 120);

        // One wind-up, three strikes on the player in front of it.
        Assert.Equal(3, log.hits.Count(d => d.origin == striker));
        Assert.InRange(Vector2.Distance(striker.transform.position, player.transform.position), 0f, 2f);

        AssertDies(player, striker);
        Assert.Empty(errors);
    }

    [Fact]
    public void SpikeEyeStaysRootedAndShootsARing()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar eye = SummonNear(player, "SpikeEye", 4);
        Vector3 where = eye.transform.position;
        var watch = new FieldWatch();
        watch.TickUntil(() => log.From(eye) != null, 900);

        Assert.NotNull(log.From(eye));
        Assert.Equal(8, watch.mostAtOnce["Bullet_MonsterShot"]);
        Assert.Equal(where, eye.transform.position);

        AssertDies(player, eye);
        Assert.Empty(errors);
    }

    [Fact]
    public void HandBomberLobsABombThatBurstsOnThePlayer()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar bomber = SummonNear(player, "HandBomber", 5);
        var watch = new FieldWatch();
        watch.TickUntil(() => log.From(bomber) != null, 900);

        DamageInstance hit = log.From(bomber);
        Assert.NotNull(hit);
        Assert.Equal(1, watch.mostAtOnce["Bullet_HandBomb"]);
        // It threw from a distance, without walking up.
        Assert.InRange(Vector2.Distance(bomber.transform.position, player.transform.position), 3.5f, 6.5f);

        AssertDies(player, bomber);
        Assert.Empty(errors);
    }

    [Fact]
    public void HedgehogMercenaryFiresABurstOfQuills()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var hedgehog = (Unit_Hedgehog_Mercenary)SummonNear(player, "Hedgehog_Mercenary", 5);
        TickUntil(() => hedgehog.CurrentState == Unit_Hedgehog_Mercenary.EState.Attack, 900);
        Assert.Equal(Unit_Hedgehog_Mercenary.EState.Attack, hedgehog.CurrentState);
        TickUntil(() => hedgehog.CurrentState == Unit_Hedgehog_Mercenary.EState.None, 120);
        Tick(60);

        // It stood still and all four quills of the burst struck the player.
        Assert.Equal(4, log.hits.Count(d => d.origin == hedgehog));
        Assert.InRange(Vector2.Distance(hedgehog.transform.position, player.transform.position), 4.5f, 5.5f);

        AssertDies(player, hedgehog);
        Assert.Empty(errors);
    }

    [Fact]
    public void SoulWeaponArcherHoldsTheTriggerForASecond()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var archer = (Unit_SoulWeapon_Archer)SummonNear(player, "SoulWeapon_Archer", 5);
        TickUntil(() => archer.IsAttacking, 900);
        Assert.True(archer.IsAttacking);
        TickUntil(() => !archer.IsAttacking, 120);
        Assert.False(archer.IsAttacking);
        Tick(30);

        // An arrow every third of a second while the trigger is held.
        Assert.InRange(log.hits.Count(d => d.origin == archer), 3, 4);

        AssertDies(player, archer);
        Assert.Empty(errors);
    }

    [Fact]
    public void OinkTotemWarnsAlongFourLinesThenFiresACross()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var totem = (Unit_OinkTotem)SummonNear(player, "OinkTotem", 3);
        Vector3 where = totem.transform.position;
        TickUntil(() => totem.IsAttacking, 60 * 11);
        Assert.True(totem.IsAttacking);
        // The volley leaves once the half-second warning is over.
        var watch = new FieldWatch();
        watch.TickUntil(() => log.From(totem) != null, 60);

        Assert.NotNull(log.From(totem));
        Assert.Contains(typeof(UI_AOEWarning_RangeAttackLine), watch.warnings);
        Assert.Equal(4, watch.mostAtOnce["Bullet_MonsterShot"]);
        Assert.Equal(where, totem.transform.position);

        AssertDies(player, totem);
        Assert.Empty(errors);
    }

    [Fact]
    public void OinkChiefSlamsThenSpinsIntoThePlayer()
    {
        PlayerAvatar player = StartHost();
        var chief = (Unit_OinkChief)SummonNear(player, "OinkChief", 2);
        var states = new List<Unit_OinkChief.EActionState>();
        player.OnDamagedServerside += d => { if (d.origin == chief) states.Add(chief.actionState); };
        var watch = new FieldWatch();
        watch.TickUntil(() => states.Contains(Unit_OinkChief.EActionState.SpinAttack), 60 * 10);

        // First the warned slam, then a spin that hits around it again and again.
        Assert.Equal(Unit_OinkChief.EActionState.BasicAttack, states.First());
        Assert.Contains(typeof(UI_AOEWarning_Circle), watch.warnings);
        TickUntil(() => chief.actionState == Unit_OinkChief.EActionState.Idle, 180);
        Assert.True(states.Count(s => s == Unit_OinkChief.EActionState.SpinAttack) >= 2);

        AssertDies(player, chief);
        Assert.Empty(errors);
    }

    [Fact]
    public void OinkShamanCastsAStoningLineThroughThePlayer()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar shaman = SummonNear(player, "OinkShaman", 5);
        var watch = new FieldWatch();
        watch.TickUntil(() => log.From(shaman) != null, 900);

        // The stones rose in a line both ways from where it stood; the player took one of them.
        DamageInstance hit = log.From(shaman);
        Assert.NotNull(hit);
        Assert.Equal("Skill_OinkShamanStoning", hit.id);
        Assert.Equal(EDamageFromType.Magic, hit.fromType);
        Assert.True(watch.mostAtOnce["Bullet_OinkShamanStone"] >= 4);
        Assert.InRange(Vector2.Distance(shaman.transform.position, player.transform.position), 4.5f, 5.5f);
        Tick(60);
        Assert.Single(log.hits);

        AssertDies(player, shaman);
        Assert.Empty(errors);
    }

    [Fact]
    public void SwordSphereThrowerSendsABladeStormOntoThePlayer()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar thrower = SummonNear(player, "SwordSphereThrower", 6);
        var watch = new FieldWatch();
        watch.TickUntil(() => log.hits.Count(d => d.origin == thrower) >= 2, 900);

        // The sphere flew from it to where the player stood, warned there and cut the player over and over.
        SwordSphere sphere = UnityEngine.Object.FindFirstObjectByType<SwordSphere>();
        Assert.NotNull(sphere);
        Assert.Equal(1, sphere.lifePhase);
        Assert.Contains(typeof(UI_AOEWarning_Circle), watch.warnings);
        Assert.Equal(2, log.hits.Count(d => d.origin == thrower && d.damageType == EDamageType.Projectile));
        Assert.InRange(Vector2.Distance(thrower.transform.position, player.transform.position), 4f, 8f);

        // Its death takes the sphere with it.
        AssertDies(player, thrower);
        Assert.False(sphere);
        Assert.Empty(errors);
    }

    [Fact]
    public void GolemBallRollsThroughThePlayerAndBreaksIntoFragments()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var golem = (Unit_GolemBall)SummonNear(player, "GolemBall", 4);
        bool hitRolling = false;
        player.OnDamagedServerside += d => hitRolling |= d.origin == golem && golem.isCharging;
        var watch = new FieldWatch();
        watch.TickUntil(() => golem.isCharging, 900);
        Assert.True(golem.isCharging);
        Assert.Contains(typeof(UI_AOEWarning_MeleeAttackLine), watch.warnings);
        float farthest = golem.transform.position.x;
        TickUntil(() => golem.transform.position.x > (farthest = Math.Min(farthest, golem.transform.position.x)) + 1f, 300);

        // It rolled through where the player stood, struck it once on the way, and bounced off the wall behind.
        Assert.True(hitRolling);
        Assert.Single(log.hits);
        Assert.True(farthest < player.transform.position.x - 3f);
        Assert.True(golem.isCharging);
        // Its fifth bounce ends the roll.
        TickUntil(() => !golem.isCharging, 60 * 15);
        Assert.False(golem.isCharging);
        Assert.False(golem.IsAttacking);

        // It breaks into fragments that fly off on their own, land and fade away.
        List<Unit_LibraryLivingStatue_Fragment> fragments = golem.breakFxFragments.ToList();
        Assert.All(fragments, f => Assert.False(f.gameObject.activeSelf));
        AssertDies(player, golem);
        Assert.All(fragments, f => Assert.True(f && f.gameObject.activeInHierarchy && f.transform.parent != golem.transform));
        Tick(120);
        Assert.All(fragments, f => Assert.False(f));
        Assert.Empty(errors);
    }

    [Fact]
    public void GolemCowChargesIntoTheWallAndBringsDebrisDown()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var cow = (Unit_GolemCow)SummonNear(player, "GolemCow", 4);
        bool hitCharging = false;
        player.OnDamagedServerside += d => hitCharging |= d.origin == cow && cow.isCharging;
        var watch = new FieldWatch();
        watch.TickUntil(() => cow.isCharging, 900);
        Assert.True(cow.isCharging);
        Assert.Contains(typeof(UI_AOEWarning_MeleeAttackLine), watch.warnings);
        watch.TickUntil(() => !cow.isCharging, 180);
        Assert.True(hitCharging);

        // It crashed into the wall behind the player: debris falls around the player where the warnings showed.
        watch.TickUntil(() => log.hits.Count(d => d.origin == cow) > 1, 180);
        Assert.Contains(typeof(UI_AOEWarning_Ellipse), watch.warnings);
        Assert.True(watch.mostAtOnce["Bullet_Meteor"] >= 2);
        Assert.True(log.hits.Count(d => d.origin == cow) > 1);
        Assert.False(cow.IsAttacking);

        AssertDies(player, cow);
        Assert.Empty(errors);
    }

    [Fact]
    public void ScarecrowWatchesThePlayerButNeverStrikes()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        UnitAvatar scarecrow = SummonNear(player, "Scarecrow", 1);
        Vector3 where = scarecrow.transform.position;
        Tick(60 * 5);

        Assert.Empty(log.hits);
        Assert.Equal(where, scarecrow.transform.position);

        AssertDies(player, scarecrow);
        Assert.Empty(errors);
    }

    [Fact]
    public void LizardAxemanRagesIntoAWhirlwind()
    {
        PlayerAvatar player = StartHost();
        var log = new HitLog(player);
        var lizard = (Unit_LizardAxeman)SummonNear(player, "LizardAxeman", 1.5f);

        // Its rage fills on its own; full, it spins, striking all around until the rage is spent.
        TickUntil(() => lizard.IsRageMode, 60 * 11);
        Assert.True(lizard.IsRageMode);
        Assert.Empty(log.hits);
        TickUntil(() => !lizard.IsRageMode, 60 * 8);
        Assert.False(lizard.IsRageMode);
        Assert.False(lizard.IsAttacking);
        Assert.True(log.hits.Count(d => d.origin == lizard) >= 2);

        AssertDies(player, lizard);
        Assert.Empty(errors);
    }

    [Fact]
    public void MiniBallistaFromItsCharmShootsThePlayersFoe()
    {
        PlayerAvatar player = StartHost(InventoryTests.PastTheFirstTutorials);
        player.Inventory.AddItemAtPosition(new ItemMetadata(51, 416, (sbyte)1), new ItemPosition(1, 1), 0);
        Tick(2);
        Unit_MiniBallista ballista = UnityEngine.Object.FindFirstObjectByType<Unit_MiniBallista>();
        Assert.NotNull(ballista);
        Assert.Equal(player.faction, ballista.faction);
        Assert.Same(player, ballista.NetworkLeader);

        // A foe in sight: the turret takes it on and its bolts strike it.
        UnitAvatar slime = Summon("Slime", ballista.transform.position + new Vector3(3, 0));
        slime.CanMove = false;
        var struck = new List<DamageInstance>();
        slime.OnDamagedServerside += struck.Add;
        var watch = new FieldWatch();
        watch.TickUntil(() => struck.Any(d => d.origin == ballista), 300);
        Assert.Contains(struck, d => d.origin == ballista);
        Assert.True(ballista.IsInBattle);
        Assert.True(watch.mostAtOnce.ContainsKey("Bullet_Arrow"));

        // Killed, it is taken off the field until the charm summons it again.
        ballista.ApplyDamage(DamageInstance.GetDamage(null, "Test", ballista.transform.position, -1, 1000, EDamageType.Slice, EDamageFromType.None));
        Assert.True(ballista.IsDead);
        Tick(5);
        Assert.False(ballista);
        Assert.Empty(errors);
    }

    [Fact]
    public void HedgehogMercenaryFromAfarClosesInAndFires()
    {
        PlayerAvatar player = StartHost();
        var hedgehog = (Unit_Hedgehog_Mercenary)SummonNear(player, "Hedgehog_Mercenary", 8);
        TickUntil(() => hedgehog.CurrentState == Unit_Hedgehog_Mercenary.EState.Attack, 900);

        Assert.Equal(Unit_Hedgehog_Mercenary.EState.Attack, hedgehog.CurrentState);
        Assert.InRange(Vector2.Distance(hedgehog.transform.position, player.transform.position), 0f, 6.5f);
        Assert.Empty(errors);
    }

    // The library drone has no spawn entity: it is put together here, body and attack effect animated by the ranged
    // units' sets. As its attack plays, its effect plays along.
    [Fact]
    public void LibraryDroneAttackPlaysItsAttackEffect()
    {
        StartHost();
        GameObject go = new GameObject("LibraryDrone");
        go.SetActive(false);
        go.AddComponent<Mirror.NetworkIdentity>();
        go.AddComponent<TopdownRigidbody>();
        Animator2D_Basic Animated(string name, string set)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(go.transform);
            child.AddComponent<SpriteRenderer>();
            Animator2D_SpriteRenderer animator = child.AddComponent<Animator2D_SpriteRenderer>();
            animator.currentSet = Resources.Load<AnimationSet>("AnimationSet/" + set);
            return animator;
        }
        go.AddComponent<TopdownActorRenderingMetadata>().animator = Animated("Body", "Howitzer");
        var drone = go.AddComponent<Unit_LibraryDrone>();
        drone.attackFxAnimator = Animated("AttackFx", "Howitzer");
        go.SetActive(true);
        Mirror.NetworkServer.Spawn(go);
        Tick();

        drone.StartAttack();
        TickUntil(() => drone.attackFxAnimator.CurrentStateName == "ATTACK", 30);
        Assert.Equal("ATTACK", drone.attackFxAnimator.CurrentStateName);
        Assert.Empty(errors);
    }
}
