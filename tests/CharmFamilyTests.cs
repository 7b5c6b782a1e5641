using System.Linq;
using Mirror;
using UnityEngine.InputSystem;
using UnityEngine;
using Xunit;

/// <summary>
/// The charm families a player meets, each a charm item from data/Item placed in the host's player's bag and
/// doing its job when its trigger happens: a stat charm, a charm that bursts on critical hits, one that explodes
/// burning kills, a charging charm, a summon, one that counts MP spent across the run and one whose SyncVar hook
/// shows its bonus. (The magic charm, item 302, is cast in PlayerTests.)
/// </summary>
public class CharmFamilyTests : GameTest
{
    const int Tablet = 400, Vigor = 310, RedDew = 311, Cinder = 312, Frostwind = 313, Handbell = 314, WaterBag = 315, SwiftSpell = 316;

    PlayerAvatar player;
    GridInventory inventory;

    public CharmFamilyTests()
    {
        player = StartHost(InventoryTests.PastTheFirstTutorials);
        inventory = player.Inventory;
    }

    Charm_Basic Place(int instanceID, int entityID, int x, int y, int rotation = 0)
    {
        inventory.AddItemAtPosition(new ItemMetadata(instanceID, entityID, (sbyte)1), new ItemPosition(x, y), rotation);
        return inventory.FindItem((sbyte)x, (sbyte)y).Charm;
    }

    // Max HP +10/20/30/40 by level, the health kept at the same ratio.
    [Fact]
    public void StatCharmRaisesMaxHpByItsLevel()
    {
        float maxHp = player.MaxHp;
        Place(11, Vigor, 1, 1);
        Assert.Equal(maxHp + 10, player.MaxHp);
        Assert.Equal(player.MaxHp, player.hp);

        // a tablet on the left points at it: level 1
        Place(12, Tablet, 0, 1);
        Assert.Equal(maxHp + 20, player.MaxHp);
        Assert.Equal(player.MaxHp, player.hp);

        inventory.ThrowItem(1, 1, Vector3.zero);
        Assert.Equal(maxHp, player.MaxHp);
        Assert.Equal(maxHp, player.hp);
        Assert.Empty(errors);
    }
    // A slime far from the player (and from the other slimes), held where it stands.
    static UnitAvatar Slime(Vector3 position)
    {
        UnitAvatar slime = CombatTests.Summon("Slime", position);
        slime.CanMove = false;
        return slime;
    }

    // A critical hit bursts around its victim for 50% of the player's strongest damage stat (its physical damage)
    // on every foe in the radius, at most once in the cooldown; other hits and the burst's own hits don't burst.
    [Fact]
    public void OnHitCharmBurstsAroundCriticalHits()
    {
        player.GetComponent<WeaponControllerSimple>().EquipWeapon(false, 1);
        Place(21, RedDew, 1, 1);
        UnitAvatar victim = Slime(new Vector3(20, 0));
        UnitAvatar near = Slime(new Vector3(21, 0));
        UnitAvatar far = Slime(new Vector3(24, 0));
        Tick(2);
        float burst = player.GetCustomStat(ECustomStat.PhysicalDamage) * 0.5f;
        Assert.True(burst > 0);

        victim.ApplyDamage(CombatTests.Hit(player, 2));
        Assert.Equal((28f, 30f), (victim.hp, near.hp));

        player.AddCustomStat(ECustomStat.Critical, 10000);
        victim.ApplyDamage(CombatTests.Hit(player, 2));
        Assert.Equal((25f - burst, 30f - burst, 30f), (victim.hp, near.hp, far.hp));

        // within the cooldown a critical hit only hits
        victim.ApplyDamage(CombatTests.Hit(player, 2));
        Assert.Equal(30f - burst, near.hp);
        Tick(40);
        victim.ApplyDamage(CombatTests.Hit(player, 2));
        Assert.Equal(30f - 2 * burst, near.hp);
        Assert.Empty(errors);
    }
    // Killing a foe that burns with the player's fire explodes it: 10 damage (its level's) on the foes around it.
    // A foe killed without the player's burn, or a burning one that survives, doesn't explode.
    [Fact]
    public void OnKillCharmExplodesBurningFoes()
    {
        Place(31, Cinder, 1, 1);
        UnitAvatar plain = Slime(new Vector3(20, 0));
        UnitAvatar burning = Slime(new Vector3(20, 4));
        UnitAvatar near = Slime(new Vector3(21, 0.5f));
        UnitAvatar nearBurning = Slime(new Vector3(21, 4.5f));
        Tick(2);
        burning.ApplyDebuff(UnitDatabase.GetDebuff("BURN"), player);

        plain.ApplyDamage(CombatTests.Hit(player, 100));
        Assert.True(plain.IsDead);
        burning.ApplyDamage(CombatTests.Hit(player, 10));
        Assert.Equal((30f, 30f), (near.hp, nearBurning.hp));

        burning.ApplyDamage(CombatTests.Hit(player, 100));
        Assert.True(burning.IsDead);
        Assert.Equal((30f, 20f), (near.hp, nearBurning.hp));
        Assert.Empty(errors);
    }
    // The charging charm fills over its 5 s; the first swing after it is full fires an ice slash at the aim
    // (25 + 50% of ice damage) and it fills again. Swings before that fire nothing.
    [Fact]
    public void ChargingCharmFiresOnTheFirstSwingOnceCharged()
    {
        WeaponControllerSimple weapons = player.GetComponent<WeaponControllerSimple>();
        weapons.EquipWeapon(false, 1);
        var charm = (Charm_AirSlash)Place(41, Frostwind, 1, 1);
        UnitAvatar slime = Slime(player.transform.position + new Vector3(4f, 0));
        float slash = 25 + player.GetCustomStat(ECustomStat.IceDamage) * 0.5f;

        Swing(slime);
        Assert.Equal(30f, slime.hp);
        Tick(180);
        Assert.False(charm.chargingCharm.isAvailable);
        Tick(90);
        Assert.True(charm.chargingCharm.isAvailable);

        Swing(slime);
        Assert.Equal(30f - slash, slime.hp);
        Assert.False(charm.chargingCharm.isAvailable);
        Assert.Empty(errors);
    }

    // One swing of the held weapon at the unit, the mouse on it, and the frames for a slash to reach it.
    void Swing(UnitAvatar unit)
    {
        InputAction fire = Actions.FindAction("Player/Fire", true);
        InputAction aim = Actions.FindAction("Player/Aim", true);
        for (int i = 0; i < 45; i++)
        {
            aim.SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(unit.transform.position));
            if (i == 2)
            {
                fire.Press();
            }
            if (i == 4)
            {
                fire.Release();
            }
            Tick();
        }
    }
    // The summon charm brings a follower beside the player, on the player's side and led by the player, with its
    // level's health bonus (+10%) and damage (8); a follower that dies comes back after the revive time (10 s), and
    // it goes when the charm is taken out.
    [Fact]
    public void SummonCharmKeepsAFollowerBesideThePlayer()
    {
        Place(51, Handbell, 1, 1);
        UnitAvatar follower = Followers().Single();
        Assert.InRange(Vector3.Distance(follower.transform.position, player.transform.position), 0.5f, 2.01f);
        Assert.Equal(player.faction, follower.faction);
        Assert.Same(player, follower.NetworkLeader);
        Assert.Equal((33f, 8), (follower.MaxHp, follower.attack));

        follower.ApplyDamage(DamageInstance.GetDamage(null, "Test", follower.transform.position, -1, 1000, EDamageType.Slice, EDamageFromType.None));
        Assert.True(follower.IsDead);
        Tick(300);
        Assert.Empty(Followers());
        Tick(360);
        UnitAvatar revived = Followers().Single();
        Assert.NotSame(follower, revived);
        Assert.Same(player, revived.NetworkLeader);

        inventory.ThrowItem(1, 1, Vector3.zero);
        Tick();
        Assert.Empty(Followers());
        Assert.Empty(errors);
    }

    // The units the player leads that are alive.
    UnitAvatar[] Followers() => Object.FindObjectsOfType<UnitAvatar>().Where(u => u != player && !u.IsDead && u.NetworkLeader == player).ToArray();
    // Spending MP adds a max MP stack at most once in the cooldown (5 s), up to its level's cap (10); the count is
    // kept in the run's save under the item, so the same charm made again (the next floor, a loaded run) has it.
    [Fact]
    public void CountingCharmKeepsItsCountInTheRun()
    {
        int maxMp = player.MaxMp;
        Place(61, WaterBag, 1, 1);
        player.UseMp(5);
        player.UseMp(5);
        Assert.Equal(maxMp + 1, player.MaxMp);
        for (int i = 0; i < 12; i++)
        {
            Tick(301);
            player.UseMp(1);
        }
        Assert.Equal(maxMp + 10, player.MaxMp);
        Assert.Equal(10, SaveManager.CurrentRun.GetInt("CharmSaveData_WaterBag_61_Stack", 0));

        inventory.ThrowItem(1, 1, Vector3.zero);
        Assert.Equal(maxMp, player.MaxMp);
        Place(61, WaterBag, 2, 2);
        Assert.Equal(maxMp + 10, player.MaxMp);
        Assert.Empty(errors);
    }
    // Each percent of move speed above normal, sampled each second, is a point of magic damage up to its level's cap
    // (10, then 20); the bonus is a SyncVar whose hook shows it on the player's effect HUD while it is not zero.
    [Fact]
    public void SyncVarHookShowsTheSpeedCharmsBonus()
    {
        int magic = player.GetCustomStat(ECustomStat.MagicDamageBonus);
        var charm = (Charm_MagicDamageBySpeed)Place(71, SwiftSpell, 1, 1);
        UI_PlayerEffectHUD hud = UIManager.Instance.GetElement<UI_PlayerEffectHUD>();
        UI_EffectHUD_Basic Shown() => hud.boonZone.GetComponentsInChildren<UI_EffectHUD_Basic>().SingleOrDefault(h => h.name == "Charm_71_Value");
        Assert.Null(Shown());

        player.NetworkmoveSpeedMultiplier = 1.25f;
        Tick(61);
        Assert.Equal(10, charm.addedDamage);
        Assert.Equal(magic + 10, player.GetCustomStat(ECustomStat.MagicDamageBonus));
        Tick();
        Assert.Equal("10", Shown().valueText.text);

        Place(72, Tablet, 0, 1);
        Assert.Equal(magic + 20, player.GetCustomStat(ECustomStat.MagicDamageBonus));
        Tick();
        Assert.Equal("20", Shown().valueText.text);

        player.NetworkmoveSpeedMultiplier = 1f;
        Tick(61);
        Assert.Equal(magic, player.GetCustomStat(ECustomStat.MagicDamageBonus));
        Tick();
        Assert.Null(Shown());
        Assert.Empty(errors);
    }
}
