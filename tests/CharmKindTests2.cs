using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// More charm kinds of data/Item 3xx/4xx: the ones with their own part prefabs, the random triggers (the engine's
/// random numbers start from a fixed seed, so a chance shows over enough tries) and the Golem's parts.
/// </summary>
public class CharmKindTests2 : GameTest
{
    const int KeenEye = 330, StunBell = 358, WindChime = 385, FrozenEgg = 390, SpareBuckler = 359, GreenGi = 408, IceGuillotine = 410, IceBat = 411, FireChakram = 403, FireBallMagic = 302, CloseSpark = 417, TuningForks = 421, GolemGun = 424, CrownOfPride = 363, IcicleVine = 402, WideSweep = 365, FlameRoot = 405, BoneHorn = 401, FlameWeapon = 387;

    PlayerAvatar player;
    GridInventory inventory;

    public CharmKindTests2()
    {
        player = StartHost(InventoryTests.PastTheFirstTutorials);
        inventory = player.Inventory;
    }

    Charm_Basic Place(int instanceID, int entityID, int x, int y, int rotation = 0)
    {
        inventory.AddItemAtPosition(new ItemMetadata(instanceID, entityID, (sbyte)1), new ItemPosition(x, y), rotation);
        return inventory.FindItem((sbyte)x, (sbyte)y).Charm;
    }

    static UnitAvatar Slime(Vector3 position)
    {
        UnitAvatar slime = CombatTests.Summon("Slime", position);
        slime.CanMove = false;
        return slime;
    }

    // Critical charms add their chance to the hits they cover before the hit is reckoned: the keen eye +2 to the
    // player's direct attacks, the frozen egg +5 to ice hits; other hits keep their chance.
    [Theory]
    [InlineData(KeenEye, EDamageFromType.DirectAttack, EDamageElementalType.Physical, EDamageFromType.Magic, EDamageElementalType.Physical, 2)]
    [InlineData(FrozenEgg, EDamageFromType.Magic, EDamageElementalType.Ice, EDamageFromType.Magic, EDamageElementalType.Fire, 5)]
    public void CriticalCharmsRaiseTheChanceOfTheHitsTheyCover(int id, EDamageFromType from, EDamageElementalType element,
        EDamageFromType otherFrom, EDamageElementalType otherElement, float bonus)
    {
        Place(11, id, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(3f, 0));
        DamageInstance Hit(EDamageFromType type, EDamageElementalType elemental)
        {
            DamageInstance hit = DamageInstance.GetDamage(player, "Test", player.transform.position,
                player.GetHostileFactionLayers(type), 1, EDamageType.Slice, type);
            hit.elementalType = elemental;
            return hit;
        }
        DamageInstance covered = Hit(from, element), other = Hit(otherFrom, otherElement);
        float chance = covered.criticalChancePercent, otherChance = other.criticalChancePercent;
        slime.ApplyDamage(covered);
        slime.ApplyDamage(other);
        Assert.Equal(chance + bonus, covered.criticalChancePercent, 3);
        Assert.Equal(otherChance, other.criticalChancePercent, 3);
        Assert.Empty(errors);
    }

    // The stun bell stuns a foe on some of the player's direct attacks (10% at level 1): over 100 foes a few are
    // stunned, most not; other hits never stun.
    [Fact]
    public void StunCharmStunsSomeDirectHits()
    {
        Place(11, StunBell, 1, 1);
        int stunned = 0, stunnedByOther = 0;
        for (int i = 0; i < 100; i++)
        {
            UnitAvatar slime = Slime(player.transform.position + new Vector3(3f, 0));
            slime.ApplyDamage(Blow(slime));
            stunnedByOther += slime.NetworkisInStun ? 1 : 0;
            slime.ApplyDamage(CombatTests.Hit(player, 1));
            stunned += slime.NetworkisInStun ? 1 : 0;
            NetworkServer.Destroy(slime.gameObject);
            Tick();
        }
        Assert.Equal(0, stunnedByOther);
        Assert.InRange(stunned, 4, 20);
        Assert.Empty(errors);
    }

    static DamageInstance Blow(UnitAvatar target) =>
        DamageInstance.GetDamage(Player, "Test", target.transform.position, Player.GetHostileFactionLayers(EDamageFromType.Magic),
            1, EDamageType.Slice, EDamageFromType.Magic);

    // The wind chime spreads a debuff the player puts on a foe to the nearest other foe within 3 (20% at level 1),
    // at most once a second: over 40 burns some spread, most not; a foe out of reach never gets one.
    [Fact]
    public void ChimeCharmSpreadsSomeDebuffsToANearFoe()
    {
        Place(11, WindChime, 1, 1);
        UnitAvatar first = Slime(player.transform.position + new Vector3(3f, 0));
        UnitAvatar far = Slime(player.transform.position + new Vector3(3f, 6f));
        int spread = 0;
        for (int i = 0; i < 40; i++)
        {
            UnitAvatar near = Slime(player.transform.position + new Vector3(4.5f, 0));
            first.ApplyDebuff(UnitDatabase.GetDebuff("BURN"), player);
            spread += near.Debuffs.Any(d => d.CompareID("BURN")) ? 1 : 0;
            NetworkServer.Destroy(near.gameObject);
            Tick(70);
        }
        Assert.InRange(spread, 3, 16);
        Assert.DoesNotContain(far.Debuffs, d => d.CompareID("BURN"));
        Assert.Empty(errors);
    }

    // The spare buckler puts a side shield beside the player that blocks one blow from its side (not one from the
    // other side), is down for its restore time (10 s at level 1) and is gone when the charm comes out.
    [Fact]
    public void SubShieldCharmBlocksOneBlowFromItsSide()
    {
        Place(11, SpareBuckler, 1, 1);
        UnitSubShield shield = Object.FindObjectOfType<UnitSubShield>();
        Assert.NotNull(shield);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(6f, 0));
        float hp = player.hp;
        void Strike(bool fromShieldSide)
        {
            DamageInstance hit = CombatTests.Hit(slime, 2);
            hit.direction = fromShieldSide ? -shield.DefenseDirection : shield.DefenseDirection;
            player.ApplyDamage(hit);
        }

        Strike(false);
        Assert.Equal(hp -= 2, player.hp);
        Strike(true);
        Assert.Equal(hp, player.hp);
        Strike(true);
        Assert.Equal(hp -= 2, player.hp);
        Tick(60 * 11);
        Strike(true);
        Assert.Equal(hp, player.hp);

        inventory.ThrowItem(1, 1, Vector3.zero);
        Tick(2);
        Assert.Null(Object.FindObjectOfType<UnitSubShield>());
        Assert.Empty(player.subShieldList);
        Assert.Empty(errors);
    }

    // The green gi strikes back at the foe whose blow the player evades (toward it, in any of its eight
    // directions: here below left); a blow that lands gets no strike.
    [Fact]
    public void EvadeCharmStrikesTheEvadedFoe()
    {
        Place(11, GreenGi, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(-0.8f, -0.8f));
        player.ApplyDamage(CombatTests.Hit(slime, 2));
        Tick(10);
        Assert.Equal(30f, slime.hp);

        float hp = player.hp;
        DamageInstance blow = CombatTests.Hit(slime, 2);
        blow.absoluteEvasionPercent = 100;
        player.ApplyDamage(blow);
        TickUntil(() => slime.hp < 30f, 30);
        Assert.Equal(hp, player.hp);
        Assert.True(slime.hp < 30f);
        Assert.Empty(errors);
    }

    // The ice guillotine drops a blade on each foe within 9 every 6 s (ice and lightning damage, 150% at level 1),
    // none on a foe farther; each shocking hit of the player brings the next wave 1 s nearer.
    [Fact]
    public void GuillotineCharmDropsBladesOnNearFoesInTime()
    {
        player.AddCustomStat(ECustomStat.IceDamage, 4);
        Place(11, IceGuillotine, 1, 1);
        UnitAvatar near = Slime(player.transform.position + new Vector3(3f, 0));
        UnitAvatar other = Slime(player.transform.position + new Vector3(0, -5f));
        UnitAvatar far = Slime(player.transform.position + new Vector3(12f, 0));
        Tick(60 * 5);
        Assert.Equal((30f, 30f), (near.hp, other.hp));
        Tick(90);
        Assert.True(near.hp < 30f && other.hp < 30f);
        Assert.Equal(30f, far.hp);

        float hp = near.hp;
        for (int i = 0; i < 3; i++)
        {
            DamageInstance shock = CombatTests.Hit(player, 0.1f);
            shock.flag = "DEBUFF_ELECTRIC";
            other.ApplyDamage(shock);
        }
        Tick(60 * 3 + 30);
        Assert.True(near.hp < hp);
        Assert.Empty(errors);
    }

    // The ice bat, in battle, shoots two bolts a second (each half of 10% of ice damage) at each foe within 12 that
    // the player has frostbitten, and none at others.
    [Fact]
    public void IceBatCharmShootsThePlayersFrostbittenFoes()
    {
        player.AddCustomStat(ECustomStat.IceDamage, 40 - player.GetCustomStat(ECustomStat.IceDamage));
        Place(11, IceBat, 1, 1);
        UnitAvatar bitten = Slime(player.transform.position + new Vector3(3f, 0));
        UnitAvatar other = Slime(player.transform.position + new Vector3(0, 3f));
        bitten.ApplyDebuff(UnitDatabase.GetDebuff("FROSTBITE"), player);
        Tick(90);
        Assert.Equal(30f, bitten.hp);

        player.StartBattle();
        Tick(80);
        Assert.Equal((26f, 30f), (bitten.hp, other.hp));
        Assert.Empty(errors);
    }

    // The fire chakram keeps two blades circling the player (radius 0.5 to 2); they cut a foe they pass for 50% of
    // lightning damage, and not a foe beyond their reach.
    [Fact]
    public void ChakramCharmCutsTheFoesItsBladesPass()
    {
        player.AddCustomStat(ECustomStat.LightningDamage, 10 - player.GetCustomStat(ECustomStat.LightningDamage));
        var charm = (Charm_FireChakram)Place(11, FireChakram, 1, 1);
        Assert.Equal(2, charm.currentChakramCount);
        UnitAvatar near = Slime(player.transform.position + new Vector3(1.2f, 0));
        UnitAvatar far = Slime(player.transform.position + new Vector3(4f, 0));
        TickUntil(() => near.hp < 30f, 60 * 5);
        Assert.Equal(25f, near.hp);
        Tick(60 * 3);
        Assert.Equal(30f, far.hp);
        Assert.Empty(errors);
    }

    // The close spark: when a projectile of a magic charm in its column hits a foe, a spark flies from the player to
    // that foe for 20% of the magic's element damage (fire here); a magic in another column gets no spark.
    [Fact]
    public void SparkCharmAddsASparkToTheHitsOfMagicInItsColumn()
    {
        player.AddCustomStat(ECustomStat.FireDamage, 50 - player.GetCustomStat(ECustomStat.FireDamage));
        var magic = (Charm_Magic)Place(11, FireBallMagic, 1, 1);
        Place(12, CloseSpark, 3, 3);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(2f, 0));
        slime.NetworkmaxHp = 300;
        slime.Networkhp = 300;
        float Cast()
        {
            float hp = slime.hp;
            magic.FireCasting(player.transform.position, slime.transform.position, 0, 0, false, false, null);
            Tick(120);
            return hp - slime.hp;
        }

        float fireBall = Cast();
        Assert.True(fireBall > 0);
        inventory.ThrowItem(3, 3, Vector3.zero);
        Place(13, CloseSpark, 1, 3);
        Assert.Equal(fireBall + 10, Cast(), 3);
        Assert.Empty(errors);
    }

    // The tuning forks: a magic cast (as the skill controller fires it; once in 3 s) charges a stack; the player's next direct hit then rings out round
    // the foe (radius 2) for the charm's damage times the stacks, and the hit after it rings nothing.
    [Fact]
    public void TuningForkCharmRingsOutOnTheHitAfterACast()
    {
        player.AddCustomStat(ECustomStat.PhysicalDamage, 30);
        Charm_Basic forks = Place(11, TuningForks, 1, 1);
        var magic = (Charm_Magic)Place(12, FireBallMagic, 3, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(0, 6f));
        UnitAvatar beside = Slime(slime.transform.position + new Vector3(1.5f, 0));
        slime.NetworkmaxHp = beside.NetworkmaxHp = 300;
        slime.Networkhp = beside.Networkhp = 300;
        float ring = Charm_Basic.CalculateDamage(forks);
        SkillController skills = player.GetComponent<SkillController>();
        Assert.True(ring > 0);
        slime.ApplyDamage(CombatTests.Hit(player, 1));
        Assert.Equal(300f, beside.hp);

        magic.FireCasting(player.transform.position, player.transform.position + new Vector3(-5f, 0), 0, 0, false, false, skills);
        Tick(60 * 3 + 10);
        magic.FireCasting(player.transform.position, player.transform.position + new Vector3(-5f, 0), 0, 0, false, false, skills);
        Tick(2);
        slime.ApplyDamage(CombatTests.Hit(player, 1));
        Assert.Equal(300f - 2 * ring, beside.hp, 3);
        slime.ApplyDamage(CombatTests.Hit(player, 1));
        Assert.Equal(300f - 2 * ring, beside.hp, 3);
        Assert.Empty(errors);
    }

    // The golem gun fires at the aim (sword in hand, so the mouse steers it) while the player holds the attack button
    // (its interval 0.5 s), and stops when it is let go.
    [Fact]
    public void GolemGunFiresWhileTheAttackIsHeld()
    {
        player.GetComponent<WeaponControllerSimple>().EquipWeapon(false, 1);
        player.AddCustomStat(ECustomStat.PhysicalDamage, 10);
        var gun = (Charm_Golem)Place(11, GolemGun, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(4f, 0));
        slime.NetworkmaxHp = 300;
        slime.Networkhp = 300;
        void Aim(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Actions.FindAction("Player/Aim", true).SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(slime.transform.position));
                Tick();
            }
        }
        Aim(60);
        Assert.Equal(300f, slime.hp);

        Actions.FindAction("Player/Fire", true).Press();
        Aim(2);
        Assert.True(gun.IsAttackingOnServer);
        TickUntil(() => slime.hp < 300f, 90);
        Assert.True(slime.hp < 300f);
        Actions.FindAction("Player/Fire", true).Release();
        Aim(30);
        float hp = slime.hp;
        Aim(90);
        Assert.False(gun.IsAttackingOnServer);
        Assert.Equal(hp, slime.hp);
        Assert.Empty(errors);
    }

    // The weapon given by id through the dev command line.
    WeaponControllerSimple Equip(int weaponId)
    {
        WeaponControllerSimple weapons = player.GetComponent<WeaponControllerSimple>();
        Type("ADDWEAPON " + weaponId);
        Tick(2);
        Assert.Equal(weaponId, weapons.currentWeapon.entityId);
        return weapons;
    }

    // The mouse stays on the unit for the frames given, as the avatar and the camera move.
    static void AimAt(UnitAvatar unit, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Actions.FindAction("Player/Aim", true).SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(unit.transform.position));
            Tick();
        }
    }

    // A fire press: one swing of the weapon at the unit, played out.
    static void Swing(UnitAvatar unit)
    {
        Actions.FindAction("Player/Fire", true).Press();
        AimAt(unit, 5);
        Actions.FindAction("Player/Fire", true).Release();
        AimAt(unit, 40);
    }

    // The great sword's whirlwind at the unit: sub fire held until the charge is full, then let go, played out.
    static void Whirl(UnitAvatar unit)
    {
        Actions.FindAction("Player/SubFire", true).Press();
        AimAt(unit, 50);
        Actions.FindAction("Player/SubFire", true).Release();
        AimAt(unit, 42);
    }

    UnitAvatar Sturdy(Vector3 offset)
    {
        UnitAvatar slime = Slime(player.transform.position + offset);
        slime.NetworkmaxHp = 300;
        slime.Networkhp = 300;
        Tick(2);
        return slime;
    }

    // The crown of pride adds 20% to the short sword's final combo swing (its only one).
    [Fact]
    public void CrownCharmRaisesTheFinalComboSwing()
    {
        Equip(1);
        UnitAvatar slime = Sturdy(new Vector3(1.2f, 0));
        AimAt(slime, 5);
        Swing(slime);
        float swing = 300f - slime.hp;
        Assert.True(swing > 0);

        Place(11, CrownOfPride, 1, 1);
        Tick(2);
        Swing(slime);
        Assert.Equal(300f - swing - swing * 1.2f, slime.hp, 3);
        Assert.Empty(errors);
    }

    // The icicle vine: the great sword's whirlwind also shoots an ice bolt at the aim (10 + 50% of ice damage),
    // which hits a foe beyond the whirlwind's reach.
    [Fact]
    public void SweepBulletCharmShootsABoltWithTheWhirlwind()
    {
        Equip(2);
        var vine = (Charm_Basic)Place(11, IcicleVine, 1, 1);
        UnitAvatar slime = Sturdy(new Vector3(4f, 0));
        float bolt = Charm_Basic.CalculateDamage(vine);
        Assert.True(bolt >= 10f);
        AimAt(slime, 5);
        Swing(slime);
        Assert.Equal(300f, slime.hp);

        Whirl(slime);
        Assert.Equal(300f - bolt, slime.hp, 3);
        Assert.Empty(errors);
    }

    // The wide sweep widens the great sword's whirlwind (special attack range +10%, its mark on the hilt): a foe just
    // beyond the whirlwind's reach is caught with it.
    [Fact]
    public void SweepRangeCharmWidensTheWhirlwind()
    {
        WeaponControllerSimple weapons = Equip(2);
        UnitAvatar slime = Sturdy(new Vector3(2.45f, 0));
        AimAt(slime, 5);
        Whirl(slime);
        Assert.Equal(300f, slime.hp);

        int range = player.GetCustomStat(ECustomStat.SpecialAttackRange);
        Place(11, WideSweep, 1, 1);
        Assert.Equal(range + 10, player.GetCustomStat(ECustomStat.SpecialAttackRange));
        Assert.Single(weapons.currentWeapon.mainWeaponBody.hiltArea.transform.Cast<Transform>());
        Tick(60 * 3);
        Whirl(slime);
        Assert.True(slime.hp < 300f);
        Assert.Empty(errors);
    }

    // The flame root: the dagger's fury strike (sub fire with the fury a parry of the slime's touch gave) also sets
    // off a flame at the foe it hits, for 50% of fire damage.
    [Fact]
    public void FlameRootCharmAddsAFlameToTheFuryStrike()
    {
        player.AddCustomStat(ECustomStat.FireDamage, 20 - player.GetCustomStat(ECustomStat.FireDamage));
        Equip(3);
        var root = Place(11, FlameRoot, 1, 1);
        float flame = Charm_Basic.CalculateDamage(root);
        Assert.Equal(10f, flame);
        UnitAvatar slime = CombatTests.Summon("Slime", player.transform.position + new Vector3(1f, 0));
        TickUntil(() => player.hp < player.MaxHp, 120);
        Actions.FindAction("Player/SubFire", true).Press();
        AimAt(slime, 24);
        Actions.FindAction("Player/SubFire", true).Release();
        AimAt(slime, 10);
        Assert.Equal(slime.MaxHp, slime.hp);

        Press("SubFire");
        AimAt(slime, 30);
        Assert.Equal(slime.MaxHp - 16f - flame, slime.hp);
        Assert.Empty(errors);
    }

    // The bone horn: each 400 damage of the player's basic attacks on foes gives a bone circling the player, and the
    // third bone raises a follower on the player's side.
    [Fact]
    public void BoneCharmRaisesAFollowerFromTheBasicAttacksDamage()
    {
        player.AddCustomStat(ECustomStat.PhysicalDamage, 400);
        Equip(1);
        Place(11, BoneHorn, 1, 1);
        UnitAvatar slime = Sturdy(new Vector3(1.2f, 0));
        slime.NetworkmaxHp = slime.Networkhp = 5000;
        AimAt(slime, 5);
        UnitAvatar Follower() => Object.FindObjectsOfType<UnitAvatar>().SingleOrDefault(u => u != player && u.NetworkLeader == player);

        Swing(slime);
        Swing(slime);
        Assert.Equal(2, Object.FindObjectsOfType<AttackSummonBone>().Length);
        Assert.Null(Follower());
        Swing(slime);
        Tick(2);
        Assert.NotNull(Follower());
        Assert.Empty(Object.FindObjectsOfType<AttackSummonBone>());
        Assert.Empty(errors);
    }

    // The flame weapon puts flames on the blade of the weapon in hand, and each whirlwind of the great sword leaves
    // flame ground under the player that burns the foes on it (2 + 50% of fire damage a tick) beside the blow.
    [Fact]
    public void FlameWeaponCharmLeavesFlameGroundOnTheWhirlwind()
    {
        WeaponControllerSimple weapons = Equip(2);
        UnitAvatar slime = Sturdy(new Vector3(0.4f, 0));
        AimAt(slime, 5);
        Whirl(slime);
        AimAt(slime, 60);
        float whirl = 300f - slime.hp;

        Place(11, FlameWeapon, 1, 1);
        Assert.NotNull(weapons.currentWeapon.mainWeaponBody.bladeArea.GetComponentInChildren<ParticleSystem>());
        slime.transform.position = player.transform.position + new Vector3(0.4f, 0);
        AimAt(slime, 60 * 3);
        float hp = slime.hp;
        Whirl(slime);
        AimAt(slime, 60);
        Assert.True(hp - slime.hp > whirl + 1.9f, "at least one tick of the flame ground");
        Assert.Empty(errors);
    }

    // The golem gun and laser deal a share of physical damage that rises with their level: 80% at level 0, 90% at
    // level 1 (a tablet pointing at them).
    [Theory]
    [InlineData(GolemGun)]
    [InlineData(425)]
    public void GolemWeaponDamageRisesWithTheLevel(int id)
    {
        const int Tablet = 400;
        player.AddCustomStat(ECustomStat.PhysicalDamage, 50 - player.GetCustomStat(ECustomStat.PhysicalDamage));
        Charm_Basic weapon = Place(11, id, 1, 1);
        Assert.Equal(40f, Charm_Basic.CalculateDamage(weapon), 3);
        Place(12, Tablet, 0, 1);
        Assert.Equal(1, weapon.EffectEnabledLevel);
        Assert.Equal(45f, Charm_Basic.CalculateDamage(weapon), 3);
        Assert.Empty(errors);
    }

    // The fire chakram's text over all levels shows the damage its blades deal, 50% to 80% of lightning damage (20
    // here): 10→16 for three blades at the top level, as the one level's text shows 10; with no player it assumes 20.
    [Fact]
    public void ChakramTextShowsTheDamageOfAllLevels()
    {
        player.AddCustomStat(ECustomStat.LightningDamage, 20 - player.GetCustomStat(ECustomStat.LightningDamage));
        Charm_Basic charm = Place(11, FireChakram, 1, 1);
        string Damage(UnitAvatar avatar, bool allLevels) =>
            charm.BuildKeywords(avatar, 0, 0, allLevels, false).Single(k => k.keyword == "DAMAGE").value;
        Assert.Equal("10x2", Damage(player, false));
        Assert.Equal("10→16x3", Damage(player, true));
        Assert.Equal("10→16x3", Damage(null, true));
        Assert.Empty(errors);
    }
}
