using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// The charm kinds of data/Item 320+, each placed in the host's player's bag as the inventory places items and
/// doing its job when its trigger happens.
/// </summary>
public class CharmKindTests : GameTest
{
    const int Tablet = 400, FireBallMagic = 302, Handbell = 314,
        ScholarsQuill = 328, SealedFlask = 329, WarmGlove = 333, GainMPByDamage = 343, GoldIsDamage = 344, HealthyHeart = 345,
        TooClose = 346, MinHPKill = 347, Chintamani = 348, MagicLetter = 350, ManaDrum = 351, EmberEdge = 352, ChampionBelt = 355,
        GuardBuff = 360, BlockingGauntlet = 361, SmiteShield = 362, FrozenMemory = 364, AutoMagic = 366, CharmPolish = 367,
        TriPrism = 381, BalanceScale = 382, WarDrum = 388, MerchantSeal = 398, MeteorSeed = 404, FrostiumRing = 407,
        IceBow = 412, IceHammer = 413, IceSpear = 414, IceSwords = 415, MiniBallista = 416, GreenBat = 418, RedPlanet = 419,
        TyphoonSheet = 420, VenomSpores = 422, FlagOfCheer = 426, ThunderousSteps = 427, MpShield = 428, MpHeal = 429,
        RockElephant = 430;

    PlayerAvatar player;
    GridInventory inventory;

    public CharmKindTests()
    {
        player = StartHost(InventoryTests.PastTheFirstTutorials);
        inventory = player.Inventory;
    }

    Charm_Basic Place(int instanceID, int entityID, int x, int y, int rotation = 0)
    {
        inventory.AddItemAtPosition(new ItemMetadata(instanceID, entityID, (sbyte)1), new ItemPosition(x, y), rotation);
        return inventory.FindItem((sbyte)x, (sbyte)y).Charm;
    }

    public static TheoryData<int> AllKinds()
    {
        var data = new TheoryData<int>();
        for (int id = 320; id < 600; id++)
        {
            if (id != Tablet && System.IO.Directory.GetFiles(DataDir("Item"), $"Item_{id}_*.json").Length > 0)
            {
                data.Add(id);
            }
        }
        return data;
    }

    static string DataDir(string sub)
    {
        var dir = new System.IO.DirectoryInfo(System.AppContext.BaseDirectory);
        while (dir != null && !System.IO.File.Exists(System.IO.Path.Combine(dir.FullName, "Game.sln")))
        {
            dir = dir.Parent;
        }
        return System.IO.Path.Combine(dir.FullName, "data", sub);
    }

    // Every kind goes into the bag, levels up beside a tablet, shows its effect text (every keyword filled) and comes
    // out again.
    [Theory]
    [MemberData(nameof(AllKinds))]
    public void EveryKindGoesInLevelsAndComesOut(int id)
    {
        Charm_Basic charm = Place(11, id, 1, 1);
        Assert.True(charm.IsEffectEnabled);
        Place(12, Tablet, 0, 1);
        Assert.Equal(1, charm.EffectEnabledLevel);
        Tick(30);
        string effect = charm.BuildEffectString(player, "", "", 1, 0, false, false);
        Assert.NotEmpty(effect);
        Assert.DoesNotContain("{", effect);
        inventory.ThrowItem(1, 1, Vector3.zero);
        Tick(2);
        Assert.False(charm.IsEffectEnabled);
        Assert.Empty(errors);
    }

    int Stat(ECustomStat stat) => player.GetCustomStat(stat);

    // A slime far from the player's other foes, held where it stands.
    static UnitAvatar Slime(Vector3 position)
    {
        UnitAvatar slime = CombatTests.Summon("Slime", position);
        slime.CanMove = false;
        return slime;
    }

    static DamageInstance Blow(UnitAvatar target, float damage) =>
        DamageInstance.GetDamage(null, "Test", target.transform.position, -1, damage, EDamageType.Slice, EDamageFromType.None);

    // Conditional stat charms: the heart adds 10% to all damage while health is at 75% or more (and shows the blue
    // ring), the gilded fist 1% for each 1000 gold held; each follows its condition as it changes.
    [Fact]
    public void ConditionalStatCharmsFollowTheirCondition()
    {
        int damage = Stat(ECustomStat.AllDamageBonus);
        UI_BlueRingEffect ring = UIManager.Instance.GetElement<UI_BlueRingEffect>();
        Place(11, HealthyHeart, 1, 1);
        Assert.Equal(damage + 10, Stat(ECustomStat.AllDamageBonus));
        Assert.True(ring.gameObject.activeSelf);

        player.ApplyDamage(Blow(player, player.MaxHp * 0.5f));
        Tick();
        Assert.Equal(damage, Stat(ECustomStat.AllDamageBonus));
        Assert.False(ring.gameObject.activeSelf);

        Place(12, GoldIsDamage, 3, 1);
        player.AddMoney(2500 - player.Money);
        Assert.Equal(damage + 2, Stat(ECustomStat.AllDamageBonus));
        player.AddMoney(600);
        Assert.Equal(damage + 3, Stat(ECustomStat.AllDamageBonus));
        Assert.Empty(errors);
    }

    // On-hit charms change the player's hits: close quarters adds 10% to a hit on a foe within 1 unit (not one
    // farther), the executioner's mark kills a foe the hit would leave at 4% health or less.
    [Fact]
    public void OnHitCharmsChangeThePlayersHits()
    {
        Place(11, TooClose, 1, 1);
        UnitAvatar near = Slime(player.transform.position + new Vector3(0.5f, 0));
        UnitAvatar far = Slime(player.transform.position + new Vector3(3f, 0));
        Tick(2);
        near.ApplyDamage(CombatTests.Hit(player, 10));
        far.ApplyDamage(CombatTests.Hit(player, 10));
        Assert.Equal((19f, 20f), (near.hp, far.hp));

        inventory.ThrowItem(1, 1, Vector3.zero);
        Place(12, MinHPKill, 1, 1);
        far.ApplyDamage(CombatTests.Hit(player, 10));
        Assert.Equal(10f, far.hp);
        far.ApplyDamage(CombatTests.Hit(player, 9.5f));
        Assert.True(far.IsDead);
        Assert.Empty(errors);
    }

    // MP charms: each 200 damage the player deals gives back 1 MP (a frame later); spending 20 MP in battle gives
    // the mana drum's buff (AP +1, amplified x2), and none out of battle.
    [Fact]
    public void MpCharmsTurnDamageAndSpentMpIntoTheirGain()
    {
        Place(11, GainMPByDamage, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(3f, 0));
        player.UseMp(10);
        int mp = player.MP;
        slime.ApplyDamage(CombatTests.Hit(player, 250));
        Tick(2);
        Assert.Equal(mp + 1, player.MP);

        int ap = Stat(ECustomStat.AP);
        Place(12, ManaDrum, 3, 1);
        player.UseMp(20);
        Assert.Equal(ap, Stat(ECustomStat.AP));
        player.StartBattle();
        player.UseMp(20);
        Assert.Equal(ap + 2, Stat(ECustomStat.AP));
        Assert.NotNull(player.GetBuffInstanceByPrefab(UnitDatabase.GetBuff("MANA_DRUM")));
        Assert.Empty(errors);
    }

    // Guard charms: a blow the player's guard blocks gives the charm's buff at its level's amplification.
    [Theory]
    [InlineData(GuardBuff, "GUARD_BUFF", ECustomStat.FinalWeaponDamage, 4)]
    [InlineData(BlockingGauntlet, "BLOCKING_STRIKE", ECustomStat.BasicAttackDamageBonus, 10)]
    public void GuardCharmsBuffTheGuardOnABlock(int id, string buff, ECustomStat stat, int value)
    {
        int before = Stat(stat);
        Place(11, id, 1, 1);
        player.ApplyDamage(Blow(player, 5));
        Assert.Null(player.GetBuffInstanceByPrefab(UnitDatabase.GetBuff(buff)));
        Assert.Equal(before, Stat(stat));

        player.ActivateGuard();
        float hp = player.hp;
        player.ApplyDamage(Blow(player, 5));
        Assert.Equal(hp, player.hp);
        Assert.NotNull(player.GetBuffInstanceByPrefab(UnitDatabase.GetBuff(buff)));
        Assert.Equal(before + value, Stat(stat));
        Assert.Empty(errors);
    }

    // Frostbite the player puts on a foe gives the player a frost touch stack, capped at the charm's level (5).
    [Fact]
    public void DebuffCharmGivesABuffForEachFrostbite()
    {
        Place(11, FrozenMemory, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(3f, 0));
        CharacterBuff touch = UnitDatabase.GetBuff("FROST_TOUCH");
        slime.ApplyDebuff(UnitDatabase.GetDebuff("BURN"), player);
        Assert.Null(player.GetBuffInstanceByPrefab(touch));

        for (int i = 0; i < 7; i++)
        {
            slime.ApplyDebuff(UnitDatabase.GetDebuff("FROSTBITE"), player);
            Tick(300);
        }
        Assert.Equal(5, player.GetBuffInstanceByPrefab(touch).CurrentStack);
        Assert.Empty(errors);
    }

    // The self-casting tome casts the bolt magic of the charm below it at the nearest foe every 5 s; without a
    // bolt below it casts nothing.
    [Fact]
    public void AutoMagicCharmCastsTheBoltBelowIt()
    {
        UnitAvatar slime = Slime(player.transform.position + new Vector3(4f, 0));
        Place(11, AutoMagic, 1, 1);
        Tick(400);
        Assert.Equal(30f, slime.hp);

        Place(12, FireBallMagic, 1, 2);
        TickUntil(() => slime.hp < 30f, 400);
        Assert.True(slime.hp < 30f);
        Assert.Empty(errors);
    }

    // The mana spring, an active charm, restores half the max MP when cast, then not again within its cooldown.
    [Fact]
    public void ActiveCharmRestoresMpOnceInItsCooldown()
    {
        var charm = (Charm_Active)Place(11, MpHeal, 1, 1);
        player.UseMp(player.MP);
        charm.FireCasting(player.transform.position, null);
        Assert.Equal(player.MaxMp / 2, player.MP);
        player.UseMp(player.MP);
        charm.FireCasting(player.transform.position, null);
        Assert.Equal(0, player.MP);
        Assert.Empty(errors);
    }

    // The chintamani takes a lethal blow for the player: back at half health, the charm gone from the bag.
    [Fact]
    public void DeathSavingCharmRevivesThePlayerAndIsUsedUp()
    {
        Place(11, Chintamani, 1, 1);
        player.ApplyDamage(Blow(player, player.MaxHp * 3));
        Assert.False(player.IsDead);
        Assert.Equal(player.MaxHp / 2, player.hp);
        Assert.Null(inventory.FindItem(1, 1));
        Assert.Empty(inventory.charms);
        Assert.Empty(errors);
    }

    // The balance scale adds AP +1 for each 1000 evasion, rechecked each second.
    [Fact]
    public void StatByStatCharmFollowsTheBaseStat()
    {
        int ap = Stat(ECustomStat.AP);
        Place(11, BalanceScale, 1, 1);
        Assert.Equal(ap, Stat(ECustomStat.AP));
        player.AddCustomStat(ECustomStat.Evasion, 2500);
        Tick(70);
        Assert.Equal(ap + 2, Stat(ECustomStat.AP));
        player.AddCustomStat(ECustomStat.Evasion, -1000);
        Tick(70);
        Assert.Equal(ap + 1, Stat(ECustomStat.AP));
        Assert.Empty(errors);
    }

    // Charging charms that fire on their own trigger once charged (5 s): the ice spear by itself in battle, the
    // ice bow when cast, the ice hammer thrown on a dash; each hits the foe, and nothing fires before the charge is full.
    [Theory]
    [InlineData(IceSpear)]
    [InlineData(IceBow)]
    [InlineData(IceHammer)]
    public void ChargedCharmsFireAtTheNearestFoe(int id)
    {
        UnitAvatar slime = Slime(player.transform.position + new Vector3(3f, 0));
        Charm_Basic charm = Place(11, id, 1, 1);
        player.StartBattle();
        void Trigger()
        {
            if (charm is Charm_Active active)
            {
                active.FireCasting(slime.transform.position, slime);
            }
            if (charm is Charm_IceHammer)
            {
                Actions.FindAction("Player/Move", true).SetValue(new Vector2(1, 0));
                Press("Dash");
                Tick(2);
                Actions.FindAction("Player/Move", true).SetValue(Vector2.zero);
            }
            Tick(60);
        }

        Trigger();
        Assert.Equal(30f, slime.hp);
        Tick(300);
        Trigger();
        TickUntil(() => slime.hp < 30f, 120);
        Assert.True(slime.hp < 30f);
        Assert.Empty(errors);
    }

    // A blow parried by the player poisons its striker back for 20 + 30% of the player's best damage stat.
    [Fact]
    public void ParryCharmStrikesTheParriedFoeBack()
    {
        Place(11, VenomSpores, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(1f, 0));
        float reflect = 20 + player.GetCustomStat(ECustomStat.PhysicalDamage) * 0.3f;
        player.ApplyDamage(CombatTests.Hit(slime, 2));
        Assert.Equal(30f, slime.hp);

        player.StartDodgeInvincible(EDodgeInvincibleType.Parry);
        player.ApplyDamage(CombatTests.Hit(slime, 2));
        Assert.Equal(30f - reflect, slime.hp);
        Assert.Empty(errors);
    }

    // Summon charms make a helper beside the player that shoots the foes near it: the mini ballista (a follower
    // on the player's side), the green bat and red planet (orbiting the player).
    [Theory]
    [InlineData(MiniBallista)]
    [InlineData(GreenBat)]
    [InlineData(RedPlanet)]
    public void SummonCharmsMakeAHelperThatShootsFoes(int id)
    {
        player.StartBattle();
        Place(11, id, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(2.5f, 0));
        TickUntil(() => slime.hp < 30f, 600);
        Assert.True(slime.hp < 30f);
        Assert.Empty(errors);
    }

    // Active charms cast by the player, once in their cooldown: the mana shield takes blows on MP for 4 s; the flag
    // of cheer speeds up the players near it (+10%) for its 15 s; thunderous steps slow the foes on the aimed path;
    // the rock elephant throws stones at the nearest foe.
    [Fact]
    public void ActiveCharmsCastTheirEffect()
    {
        UnitAvatar below = Slime(player.transform.position + new Vector3(0, -2f));
        var rock = (Charm_Active)Place(14, RockElephant, 1, 3);
        rock.FireCasting(below.transform.position, below);
        TickUntil(() => below.hp < 30f, 120);
        Assert.True(below.hp < 30f);

        var shield = (Charm_Active)Place(11, MpShield, 1, 1);
        shield.FireCasting(player.transform.position, null);
        float hp = player.hp;
        int mp = player.MP;
        player.ApplyDamage(Blow(player, 5));
        Assert.Equal(hp, player.hp);
        Assert.True(player.MP < mp);
        Tick(250);
        player.ApplyDamage(Blow(player, 5));
        Assert.True(player.hp < hp);

        float speed = player.localMoveSpeedMultiplier;
        var flag = (Charm_Active)Place(12, FlagOfCheer, 3, 1);
        flag.FireCasting(player.transform.position, null);
        Tick(2);
        Assert.Equal(speed + 0.1f, player.localMoveSpeedMultiplier, 3);
        Tick(60 * 16);
        Assert.Equal(speed, player.localMoveSpeedMultiplier, 3);

        UnitAvatar slime = Slime(player.transform.position + new Vector3(1.2f, 0));
        var steps = (Charm_Active)Place(13, ThunderousSteps, 5, 1);
        steps.FireCasting(slime.transform.position, slime);
        TickUntil(() => slime.Debuffs.Any(d => d.CompareID("THUNDEROUS_STEPS")), 120);
        Assert.Contains(slime.Debuffs, d => d.CompareID("THUNDEROUS_STEPS"));

        Assert.Empty(errors);
    }

    // Extra-hit charms strike a foe again when the player's direct attack lands, for their own damage (the extra
    // hit itself never chains): the frostium ring once in its cooldown (0.33 s), the typhoon sheet music every hit.
    [Theory]
    [InlineData(FrostiumRing, false)]
    [InlineData(TyphoonSheet, true)]
    public void ExtraHitCharmsStrikeAgainOnThePlayersHits(int id, bool everyHit)
    {
        Charm_Basic charm = Place(11, id, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(2.5f, 0));
        float extra = Charm_Basic.CalculateDamage(charm);
        Assert.True(extra > 0);

        slime.ApplyDamage(CombatTests.Hit(player, 1));
        Assert.Equal(29f - extra, slime.hp);
        slime.ApplyDamage(CombatTests.Hit(player, 1));
        Assert.Equal(28f - extra - (everyHit ? extra : 0), slime.hp);
        Assert.Empty(errors);
    }

    // The charm polish raises the damage of the attacking charm it points at (the slot above) by 5%, and of no other.
    [Fact]
    public void CharmDamageCharmRaisesTheCharmItPointsAt()
    {
        Charm_Basic ring = Place(11, FrostiumRing, 1, 1);
        float damage = Charm_Basic.CalculateDamage(ring);
        Place(12, CharmPolish, 2, 2);
        Assert.Equal(damage, Charm_Basic.CalculateDamage(ring));
        inventory.ThrowItem(2, 2, Vector3.zero);
        Place(13, CharmPolish, 1, 2);
        Assert.Equal(damage * 1.05f, Charm_Basic.CalculateDamage(ring), 3);
        Assert.Empty(errors);
    }

    // Each debuff stack the player keeps on foes (a burn each here) adds 2 to weapon damage, counted every 0.2 s.
    [Fact]
    public void DebuffCountingCharmAddsWeaponDamageByStacks()
    {
        int damage = Stat(ECustomStat.FinalWeaponDamage);
        Place(11, EmberEdge, 1, 1);
        UnitAvatar one = Slime(player.transform.position + new Vector3(3f, 0));
        UnitAvatar two = Slime(player.transform.position + new Vector3(0, 3f));
        one.ApplyDebuff(UnitDatabase.GetDebuff("BURN"), player);
        Tick(15);
        Assert.Equal(damage + 2, Stat(ECustomStat.FinalWeaponDamage));
        two.ApplyDebuff(UnitDatabase.GetDebuff("BURN"), player);
        Tick(15);
        Assert.Equal(damage + 4, Stat(ECustomStat.FinalWeaponDamage));
        Assert.Empty(errors);
    }

    // The warm glove adds 10% to the player's ice hits on a frostbitten foe; other hits and foes are unchanged.
    [Fact]
    public void ElementCharmRaisesIceHitsOnFrostbittenFoes()
    {
        Place(11, WarmGlove, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(3f, 0));
        DamageInstance Ice(float damage)
        {
            DamageInstance hit = CombatTests.Hit(player, damage);
            hit.elementalType = EDamageElementalType.Ice;
            return hit;
        }

        slime.ApplyDamage(Ice(5));
        Assert.Equal(25f, slime.hp);
        slime.ApplyDebuff(UnitDatabase.GetDebuff("FROSTBITE"), player);
        slime.ApplyDamage(CombatTests.Hit(player, 5));
        Assert.Equal(20f, slime.hp);
        slime.ApplyDamage(Ice(10));
        Assert.Equal(9f, slime.hp);
        Assert.Empty(errors);
    }

    // The champion belt: the player takes 20% more from minibosses, and deals 5% more for each miniboss killed on
    // the run (counted each second from the dungeon's record).
    [Fact]
    public void MinibossCharmTradesDamageTakenForKills()
    {
        int damage = Stat(ECustomStat.AllDamageBonus);
        Place(11, ChampionBelt, 1, 1);
        UnitAvatar boss = Slime(player.transform.position + new Vector3(3f, 0));
        boss.monsterType = EMonsterType.Miniboss;
        UnitAvatar plain = Slime(player.transform.position + new Vector3(0, 3f));

        float hp = player.hp;
        player.ApplyDamage(CombatTests.Hit(plain, 5));
        Assert.Equal(hp - 5, player.hp);
        Tick(120);
        player.ApplyDamage(CombatTests.Hit(boss, 5));
        Assert.Equal(hp - 11, player.hp);

        DungeonManager.Instance.dungeonEnvironment["MiniBossKillCount"] = 2;
        Tick(70);
        Assert.Equal(damage + 10, Stat(ECustomStat.AllDamageBonus));
        Assert.Empty(errors);
    }

    // The merchant seal pays 100 gold the first time the player trades with each merchant.
    [Fact]
    public void TradeCharmPaysOnceAMerchant()
    {
        Place(11, MerchantSeal, 1, 1);
        int money = player.Money;
        player.CmdTradeBegin("Kenney");
        Assert.Equal(money + 100, player.Money);
        player.CmdTradeBegin("Kenney");
        Assert.Equal(money + 100, player.Money);
        player.CmdTradeBegin("Doctor");
        Assert.Equal(money + 200, player.Money);
        Assert.Empty(errors);
    }

    // The tri-element prism adds 2 to the element of its bag row (rows cycle fire, ice, lightning), and follows the
    // charm when it moves to another row.
    [Theory]
    [InlineData(0, ECustomStat.FireDamage, ECustomStat.IceDamage)]
    public void RowCharmAddsTheElementOfItsRow(int row, ECustomStat stat, ECustomStat nextRowStat)
    {
        int before = Stat(stat), nextBefore = Stat(nextRowStat);
        Place(11, TriPrism, 1, row);
        Assert.Equal((before + 2, nextBefore), (Stat(stat), Stat(nextRowStat)));
        inventory.Swap(1, (sbyte)row, 1, (sbyte)(row + 1));
        Assert.Equal((before, nextBefore + 2), (Stat(stat), Stat(nextRowStat)));
        Assert.Empty(errors);
    }

    // The magic letter: each 50 MP spent in battle gives a shield of 5 for 20 s, which takes the next blows.
    [Fact]
    public void MpSpendingCharmGivesAShield()
    {
        Place(11, MagicLetter, 1, 1);
        player.StartBattle();
        player.UseMp(30);
        Tick();
        float hp = player.hp;
        player.ApplyDamage(Blow(player, 3));
        Assert.Equal(hp - 3, player.hp);

        player.UseMp(20);
        Tick();
        hp = player.hp;
        player.ApplyDamage(Blow(player, 3));
        Assert.Equal(hp, player.hp);
        player.ApplyDamage(Blow(player, 3));
        Assert.Equal(hp - 1, player.hp);
        Assert.Empty(errors);
    }

    // The meteor seed: in battle, once its 7 s cooldown is over, a meteor falls on a foe within 8 of the aim, hurts
    // it (20% of fire damage) and sets it burning; out of battle none falls.
    [Fact]
    public void MeteorCharmDropsAMeteorOnAFoeInBattle()
    {
        player.AddCustomStat(ECustomStat.FireDamage, 50);
        Place(11, MeteorSeed, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(3f, 0));
        Tick(60 * 9);
        Assert.Empty(slime.Debuffs);

        player.StartBattle();
        TickUntil(() => slime.Debuffs.Any(), 60 * 9);
        Assert.True(slime.hp < 30f);
        Assert.Contains(slime.Debuffs, d => d.CompareID("BURN"));
        Assert.Empty(errors);
    }

    // The war drum gives each of the player's followers +20% attack speed, those there before it and those that come
    // after, and takes it back when it is taken out.
    [Fact]
    public void FollowerCharmSpeedsUpThePlayersFollowers()
    {
        Place(11, WarDrum, 1, 1);
        Place(12, Handbell, 3, 1);
        UnitAvatar follower = Object.FindObjectsOfType<UnitAvatar>().Single(u => u != player && u.NetworkLeader == player);
        Assert.Equal(20, follower.GetCustomStat(ECustomStat.AttackSpeed));

        inventory.ThrowItem(1, 1, Vector3.zero);
        Assert.Equal(0, follower.GetCustomStat(ECustomStat.AttackSpeed));
        Place(13, WarDrum, 1, 1);
        Assert.Equal(20, follower.GetCustomStat(ECustomStat.AttackSpeed));
        Assert.Empty(errors);
    }

    // The ice swords: when the player's charging charm (the ice spear, in battle) fires, 4 MP buys an ice sword that
    // circles the player.
    [Fact]
    public void FrostRelicCharmMakesASwordWhenAChargingCharmFires()
    {
        Place(11, IceSwords, 1, 1);
        player.StartBattle();
        Tick(60);
        Assert.Null(Object.FindObjectOfType<IceSword>());

        int mp = player.MP;
        Place(12, IceSpear, 3, 1);
        Slime(player.transform.position + new Vector3(3f, 0));
        TickUntil(() => Object.FindObjectOfType<IceSword>() != null, 400);
        Assert.NotNull(Object.FindObjectOfType<IceSword>());
        Assert.Equal(mp - 4, player.MP);
        Assert.Empty(errors);
    }

    // The smite shield: a blocked blow readies a smite (weapon damage +10) that the player's next hit spends.
    [Fact]
    public void GuardSmiteCharmEmpowersTheNextHitAfterABlock()
    {
        int damage = Stat(ECustomStat.WeaponDamageBonus);
        Place(11, SmiteShield, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(3f, 0));
        player.ActivateGuard();
        player.ApplyDamage(Blow(player, 5));
        Assert.Equal(damage + 10, Stat(ECustomStat.WeaponDamageBonus));

        slime.ApplyDamage(CombatTests.Hit(player, 1));
        Assert.Equal(damage, Stat(ECustomStat.WeaponDamageBonus));
        Assert.Empty(errors);
    }

    // Trading charms: the sealed flask reserves 20 MP for +5 magic damage; the scholar's quill moves 10 from weapon
    // damage to magic damage. Both give it all back when taken out.
    [Theory]
    [InlineData(SealedFlask, 20, 0, 5)]
    [InlineData(ScholarsQuill, 0, -10, 10)]
    public void TradingCharmsPayForTheirBonus(int id, int reserved, int weapon, int magic)
    {
        (int, int, int) Now() => (player.reservedMp, Stat(ECustomStat.WeaponDamageBonus), Stat(ECustomStat.MagicDamageBonus));
        var (r, w, m) = Now();
        Place(11, id, 1, 1);
        Assert.Equal((r + reserved, w + weapon, m + magic), Now());
        inventory.ThrowItem(1, 1, Vector3.zero);
        Assert.Equal((r, w, m), Now());
        Assert.Empty(errors);
    }

    // The typhoon sheet music raised to its top level (3, three tablets pointing at it) gives its last dark cloud
    // attack-speed bonus, 100, and takes it back out again.
    [Fact]
    public void TyphoonSheetAtItsTopLevelGivesItsLastCloudSpeedBonus()
    {
        int speed = player.GetCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS");
        Charm_Basic charm = Place(11, TyphoonSheet, 1, 1);
        Place(12, Tablet, 0, 1, 0);
        Place(13, Tablet, 2, 1, 2);
        Place(14, Tablet, 1, 0, 3);
        Assert.Equal(3, charm.limitedEffectEnabledLevel);
        Assert.Equal(speed + 100, player.GetCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS"));
        inventory.ThrowItem(1, 1, Vector3.zero);
        Assert.Equal(speed, player.GetCustomStatUnsafe("DARKCLOUDATKSPEEDBONUS"));
        Assert.Empty(errors);
    }
}
