using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static CombatTests;

/// <summary>
/// Skills from ActiveSkill.Pool, bullets from Bullet.Pool and melee swings from MeleeCollision.Pool, on the
/// host, against slimes (30 HP) of the Monster faction cast at by a slime of the Player faction.
/// </summary>
public class SkillTests : GameTest
{
    // Units this close would go for each other: they are held where they stand, as a root holds them.
    static void Root(params UnitAvatar[] units)
    {
        foreach (UnitAvatar unit in units)
        {
            unit.CanMove = false;
        }
    }

    // A magic of data/Magic, cast at level 1 by a Player slime at a Monster slime 8 units away, fires its bullets,
    // ends, and its bullets hit: the ice bolt (a bolt) three times for 12, the arrow rain's three fire balls for 16
    // each.
    [Theory]
    [InlineData("Magic_IceBolt", 3, 0f)]
    [InlineData("Magic_ArrowRain", 3, 0f)]
    public void MagicRunsToItsResult(string magic, int bullets, float targetHp)
    {
        StartHost(withPlayer: false);
        UnitAvatar caster = Summon("Slime", new Vector3(0, 0), "Player");
        UnitAvatar target = Summon("Slime", new Vector3(8, 0));
        Tick(2);

        ActiveSkill skill = ActiveSkill.Pool.Spawn(magic, caster.transform.position);
        List<ProjectileBase> fired = new List<ProjectileBase>();
        skill.OnCreateProjectile += fired.Add;
        skill.CreateMagic(null, null, 0, 0, 0, caster, caster.transform.position, target.transform.position, 0f, 0, 1f);
        skill.StartMagic();

        // Bullets that find nothing left to hit end on their timer.
        Tick(150);
        Assert.False(skill);
        Assert.Equal(bullets, fired.Count);
        Assert.All(fired, bullet => Assert.False(bullet));
        Assert.Equal(targetHp, target.hp);
        Assert.Equal(targetHp <= 0, target.IsDead);
        Assert.Empty(errors);
    }

    [Fact]
    public void BulletFliesHitsOnceAndPierces()
    {
        StartHost(withPlayer: false);
        UnitAvatar shooter = Summon("Slime", new Vector3(0, 0), "Player");
        UnitAvatar first = Summon("Slime", new Vector3(4, 0));
        UnitAvatar second = Summon("Slime", new Vector3(7, 0));
        UnitAvatar friend = Summon("Slime", new Vector3(2, 0), "Player");
        Root(shooter, first, second, friend);
        Tick(2);

        // The ice bolt pierces two units; the friend in its path is not one of them.
        Bullet bullet = Bullet.Pool.Spawn(Bullet.Pool.GetPrefab("Bullet_IceBolt").gameObject, shooter.transform.position, false, EDamageFromType.Magic,
            "Test", 5f, 1, 0f, shooter, shooter.GetHostileFactionLayers(EDamageFromType.Magic), 0f, shooter.transform.position, new Vector3(20, 0));
        Tick(10);
        Assert.True(bullet.transform.position.x > 2f, "the bullet flies toward its end point");
        Assert.Equal(30f, friend.hp);
        Tick(40);
        Assert.Equal(25f, first.hp);
        Assert.Equal(25f, second.hp);
        Assert.False(bullet);
        Assert.Empty(errors);
    }

    [Fact]
    public void BulletThatHitsNothingEndsOnTime()
    {
        StartHost(withPlayer: false);
        UnitAvatar shooter = Summon("Slime", new Vector3(0, 0), "Player");
        Tick(2);

        Bullet bullet = Bullet.Pool.Spawn(Bullet.Pool.GetPrefab("Bullet_FireBall").gameObject, shooter.transform.position, false, EDamageFromType.Magic,
            "Test", 5f, 1, 0f, shooter, shooter.GetHostileFactionLayers(EDamageFromType.Magic), 0f, shooter.transform.position, new Vector3(0, 20));
        Tick(80);
        Assert.True(bullet);
        Assert.InRange(bullet.transform.position.y, 15f, 17f);
        Tick(20);
        Assert.False(bullet);
        Assert.Empty(errors);
    }

    [Fact]
    public void MeleeSwingHitsWhatIsInReachOnce()
    {
        StartHost(withPlayer: false);
        UnitAvatar swinger = Summon("Slime", new Vector3(0, 0), "Player");
        UnitAvatar inReach = Summon("Slime", new Vector3(1, 0));
        UnitAvatar outOfReach = Summon("Slime", new Vector3(3, 0));
        UnitAvatar behind = Summon("Slime", new Vector3(-1, 0));
        Root(swinger, inReach, outOfReach, behind);
        Tick(2);

        MeleeCollision swing = MeleeCollision.Pool.Spawn(MeleeCollision.Pool.GetPrefab("Melee_Slash").gameObject, swinger.transform.position, false,
            EDamageFromType.DirectAttack, "Test", 8f, 1, 0f, swinger, swinger.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f,
            swinger.transform.position, swinger.transform.position + Vector3.right);
        Tick(5);
        Assert.Equal(22f, inReach.hp);
        Assert.Equal(30f, outOfReach.hp);
        Assert.Equal(30f, behind.hp);
        Assert.Equal(1, swing.HitCount);

        // A swing hits each unit once, and it ends after its 0.2 s.
        Tick(20);
        Assert.Equal(22f, inReach.hp);
        Assert.False(swing);
        Assert.Empty(errors);
    }

    // A wall of the Tile layer, as a floor's walls are.
    static GameObject Wall(Vector2 center, Vector2 size)
    {
        GameObject wall = new GameObject("Wall");
        wall.layer = LayerMask.NameToLayer("Tile");
        wall.transform.position = center;
        wall.AddComponent<BoxCollider2D>().size = size;
        return wall;
    }

    [Fact]
    public void WallStopsTheBullet()
    {
        StartHost(withPlayer: false);
        UnitAvatar shooter = Summon("Slime", new Vector3(0, 0), "Player");
        UnitAvatar target = Summon("Slime", new Vector3(8, 0));
        Wall(new Vector2(4, 0), new Vector2(1, 6));
        Tick(2);

        Bullet bullet = Bullet.Pool.Spawn(Bullet.Pool.GetPrefab("Bullet_FireBall").gameObject, shooter.transform.position, false, EDamageFromType.Magic,
            "Test", 5f, 1, 0f, shooter, shooter.GetHostileFactionLayers(EDamageFromType.Magic), 0f, shooter.transform.position, target.transform.position);
        Tick(20);
        Assert.False(bullet);
        Tick(40);
        Assert.Equal(30f, target.hp);
        Assert.Empty(errors);
    }

    // The smash pushes what it hits away from the swing: a light unit some way, only up to a wall standing
    // behind it, and not a unit heavier than 10.
    [Theory]
    [InlineData(1f, false, 0.3f, 1.2f)]
    [InlineData(1f, true, 0f, 0.25f)]
    [InlineData(20f, false, 0f, 0f)]
    public void SmashKnocksBack(float mass, bool wallBehind, float minPush, float maxPush)
    {
        StartHost(withPlayer: false);
        UnitAvatar swinger = Summon("Slime", new Vector3(0, 0), "Player");
        UnitAvatar victim = Summon("Slime", new Vector3(1, 0));
        Root(swinger, victim);
        victim.TopdownRigidbody.mass = mass;
        if (wallBehind)
        {
            Wall(new Vector2(1.8f, 0), new Vector2(0.5f, 6));
        }
        Tick(2);

        MeleeCollision.Pool.Spawn(MeleeCollision.Pool.GetPrefab("Melee_Smash").gameObject, swinger.transform.position, false,
            EDamageFromType.DirectAttack, "Test", 1f, 0, 4f, swinger, swinger.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f,
            swinger.transform.position, victim.transform.position);
        Tick(60);
        Assert.Equal(29f, victim.hp);
        Assert.InRange(victim.transform.position.x - 1f, minPush, maxPush);
        Assert.Equal(0f, victim.transform.position.y, 3);
        Assert.Empty(errors);
    }

    // The grenade explodes where it hits: every hostile unit inside its ellipse (1.5 wide, half as tall) takes
    // its damage once more; friends and units outside are spared.
    [Fact]
    public void GrenadeExplodesOnHit()
    {
        StartHost(withPlayer: false);
        UnitAvatar thrower = Summon("Slime", new Vector3(0, 0), "Player");
        UnitAvatar target = Summon("Slime", new Vector3(7, 0));
        UnitAvatar beside = Summon("Slime", new Vector3(8, 0));
        UnitAvatar above = Summon("Slime", new Vector3(7, 1));
        UnitAvatar friend = Summon("Slime", new Vector3(7.5f, -0.5f), "Player");
        Root(thrower, target, beside, above, friend);
        Tick(2);

        Bullet grenade = Bullet.Pool.Spawn(Bullet.Pool.GetPrefab("Bullet_Grenade").gameObject, thrower.transform.position, false, EDamageFromType.DirectAttack,
            "Test", 5f, 1, 0f, thrower, thrower.GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, thrower.transform.position, target.transform.position);
        Tick(60);
        Assert.False(grenade);
        Assert.Equal(20f, target.hp);
        Assert.Equal(25f, beside.hp);
        Assert.Equal(30f, above.hp);
        Assert.Equal(30f, friend.hp);
        Assert.Empty(errors);
    }

    // A homing bullet with no owner finds no target to turn to: it flies on and ends on time.
    [Fact]
    public void HomingBulletWithoutOwnerFliesOnAndEndsOnTime()
    {
        StartHost(withPlayer: false);
        UnitAvatar target = Summon("Slime", new Vector3(8, 0));
        Tick(2);

        Bullet bullet = Bullet.Pool.Spawn(Bullet.Pool.GetPrefab("Bullet_FireBall").gameObject, Vector3.zero, false, EDamageFromType.Magic,
            "Test", 5f, 1, 0f, null, target.GetHostileFactionLayers(EDamageFromType.Magic), 0f, Vector3.zero, new Vector3(0, 20));
        bullet.TurnOnHoming(true);
        Tick(80);
        Assert.InRange(bullet.transform.position.y, 15f, 17f);
        Tick(20);
        Assert.False(bullet);
        Assert.Empty(errors);
    }
}
