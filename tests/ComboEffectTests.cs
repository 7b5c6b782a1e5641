using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Item categories' combo (set) effects in the host's player's bag: a category's effect object comes with its
/// first charm, its effects turn on when the category's charms reach the combo count and off when one goes.
/// </summary>
public class ComboEffectTests : GameTest
{
    // EMBER: the fury charm and the cinder charm; FLAMESWORD: the flame sword fall and the ember sheath.
    const int Fury = 300, Cinder = 312, FlameSwordFall = 301, EmberSheath = 317;

    PlayerAvatar player;
    GridInventory inventory;

    public ComboEffectTests()
    {
        player = StartHost(InventoryTests.PastTheFirstTutorials);
        inventory = player.Inventory;
    }

    void Place(int instanceID, int entityID, int x, int y)
    {
        inventory.AddItemAtPosition(new ItemMetadata(instanceID, entityID, (sbyte)1), new ItemPosition(x, y));
    }

    // ComboEffect_EMBER (a plain ComboEffectBase): FINAL_DAMAGE +5 from two ember charms.
    [Fact]
    public void ComboStatsComeOnAtTheComboCountAndGoWithACharm()
    {
        int before = player.GetCustomStat(ECustomStat.FinalWeaponDamage);
        Place(11, Fury, 1, 1);
        ComboEffectBase ember = inventory.FindComboEffect("EMBER");
        Assert.Equal((1, 0), (ember.comboCount, ember.lastAppliedComboEffectCount));
        Assert.Same(player, ember.Networkavatar);
        Assert.Equal(before, player.GetCustomStat(ECustomStat.FinalWeaponDamage));

        Place(12, Cinder, 3, 1);
        Assert.Same(ember, inventory.FindComboEffect("EMBER"));
        Assert.Equal((2, 2), (ember.comboCount, ember.lastAppliedComboEffectCount));
        Assert.Equal(2, inventory.GetSetEffectCount("EMBER"));
        Assert.Equal(before + 5, player.GetCustomStat(ECustomStat.FinalWeaponDamage));

        inventory.ThrowItem(3, 1, Vector3.zero);
        Assert.Equal((1, 0), (ember.comboCount, ember.lastAppliedComboEffectCount));
        Assert.Equal(before, player.GetCustomStat(ECustomStat.FinalWeaponDamage));

        inventory.ThrowItem(1, 1, Vector3.zero);
        Assert.Null(inventory.FindComboEffect("EMBER"));
        Tick();
        Assert.False(ember);
        Assert.Empty(errors);
    }

    // ComboEffect_FlameSword: with two flame sword charms the player carries four flame swords, and each direct hit
    // drops one on what it hit (150% of fire damage); with one charm left the swords are gone.
    [Fact]
    public void FlameSwordComboAnnouncesTheSwordsItGives()
    {
        Place(21, FlameSwordFall, 1, 1);
        Place(22, EmberSheath, 3, 1);
        Tick();
        Assert.Equal("Carry 4 flame swords.", UIManager.Instance.GetElement<UI_ComboEffectNoti>().GetComponentsInChildren<TMPro.TMP_Text>().First(t => t.name == "Effect").text);
        Assert.Empty(errors);
    }

    [Fact]
    public void FlameSwordComboDropsSwordsOnWhatThePlayerHits()
    {
        player.AddCustomStat(ECustomStat.FireDamage, 10);
        UnitAvatar slime = CombatTests.Summon("Slime", new Vector3(20, 0));
        slime.CanMove = false;
        Place(21, FlameSwordFall, 1, 1);
        var swords = Assert.IsType<ComboEffect_FlameSword>(inventory.FindComboEffect("FLAMESWORD"));
        Assert.Equal((false, 0), (swords.isFlameSwordEnabled, swords.currentSword));

        Place(22, EmberSheath, 3, 1);
        Assert.Equal((true, 4), (swords.isFlameSwordEnabled, swords.currentSword));
        Tick();
        Assert.Equal("4", swords.swordCountText.text);

        slime.ApplyDamage(CombatTests.Hit(player, 1));
        Assert.Equal(3, swords.currentSword);
        Tick(20);
        Assert.Equal(30f - 1 - 15, slime.hp);
        Assert.Equal("3", swords.swordCountText.text);
        Assert.Single(Object.FindObjectsOfType<FlameSwordPickLocal>());

        inventory.ThrowItem(3, 1, Vector3.zero);
        Assert.Equal((false, 0), (swords.isFlameSwordEnabled, swords.currentSword));
        Tick(20);
        slime.ApplyDamage(CombatTests.Hit(player, 1));
        Tick(20);
        Assert.Equal(30f - 2 - 15, slime.hp);
        Assert.Empty(errors);
    }
}
