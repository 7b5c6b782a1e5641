using UnityEngine;
using Xunit;

/// <summary>
/// A charm in the player's inventory (Charm_IncreaseAllDamage, a Charm_StatusInstance: FINAL_DAMAGE
/// 0/5/10/15 by level, max level 3) levelled by stone tablets ("RIGHT 1") placed around it.
/// </summary>
public class CharmTests : GameTest
{
    const int Charm = 300, Tablet = 400, CrackTablet = 2106, SealTablet = 2107, EchoTablet = 2108, Vigor = 310, FlameSwordFall = 301;

    PlayerAvatar player;
    GridInventory inventory;

    public CharmTests()
    {
        player = StartHost(InventoryTests.PastTheFirstTutorials);
        inventory = player.Inventory;
    }

    int FinalDamage => player.GetCustomStat(ECustomStat.FinalWeaponDamage);

    void Place(int instanceID, int entityID, int x, int y, int rotation = 0)
    {
        inventory.AddItemAtPosition(new ItemMetadata(instanceID, entityID, (sbyte)1), new ItemPosition(x, y), rotation);
    }

    [Fact]
    public void CharmEffectFollowsItsLevelAndComesOffWhenRemoved()
    {
        int before = FinalDamage;
        Place(11, Charm, 1, 1);
        var charm = inventory.FindItem(1, 1).Charm;
        Assert.True(charm.IsEffectEnabled);
        Assert.Equal(0, charm.DisplayedLevel);
        Assert.Equal(before, FinalDamage);

        // a tablet on the left points right at the charm: level 1
        Place(12, Tablet, 0, 1);
        Assert.Equal(1, charm.DisplayedLevel);
        Assert.Equal(before + 5, FinalDamage);

        // a second one on the right, turned to point left: level 2
        Place(13, Tablet, 2, 1, 2);
        Assert.Equal(2, charm.DisplayedLevel);
        Assert.Equal(before + 10, FinalDamage);

        // turning the first away: back to level 1
        inventory.DoClickAction(new ItemPosition(0, 1));
        Assert.Equal(1, charm.DisplayedLevel);
        Assert.Equal(before + 5, FinalDamage);

        // moving the charm out of reach: level 0
        inventory.Swap(1, 1, 5, 3);
        Assert.Equal(0, charm.DisplayedLevel);
        Assert.Equal(before, FinalDamage);
        inventory.Swap(5, 3, 1, 1);
        Assert.Equal(before + 5, FinalDamage);

        inventory.ThrowItem(1, 1, Vector3.zero);
        Assert.False(charm.IsEffectEnabled);
        Assert.Null(charm.NetworkAvatar);
        Assert.Equal(before, FinalDamage);
        Assert.Empty(inventory.charms);
    }

    [Fact]
    public void LevelAboveMaxGivesTheMaxLevelsValue()
    {
        int before = FinalDamage;
        Place(21, Charm, 1, 1);
        Place(22, Tablet, 0, 1, 0);   // right
        Place(23, Tablet, 2, 1, 2);   // left
        Place(24, Tablet, 1, 0, 3);   // down
        Place(25, Tablet, 1, 2, 1);   // up
        var charm = inventory.FindItem(1, 1).Charm;

        Assert.Equal(4, charm.DisplayedLevel);
        Assert.Equal(4, charm.EffectEnabledLevel);
        Assert.Equal(3, charm.limitedEffectEnabledLevel);
        Assert.Equal(before + 15, FinalDamage);
    }

    [Fact]
    public void TabletsLowerAndDisableTheCharmTheyPointAtAndAConditionalOneActsOnlyUnderItsCondition()
    {
        int before = FinalDamage;
        Place(41, Charm, 1, 1);
        Place(42, Tablet, 1, 0, 3);   // down
        Place(43, Tablet, 1, 2, 1);   // up
        var charm = inventory.FindItem(1, 1).Charm;
        Assert.Equal(2, charm.DisplayedLevel);

        // LEFT -1 from the right lowers it a level; RIGHT X from the left disables it.
        Place(44, CrackTablet, 2, 1);
        Assert.Equal(1, charm.DisplayedLevel);
        Assert.Equal(before + 5, FinalDamage);
        Place(45, SealTablet, 0, 1);
        Assert.False(charm.IsEffectEnabled);
        Assert.Equal(before, FinalDamage);

        // DOWN CHARM: the echo tablet acts once a charm lies below it.
        Place(46, EchoTablet, 5, 1);
        StoneTablet echo = inventory.FindItem(5, 1).StoneTablet;
        Assert.False(echo.IsApplied);
        Place(47, Vigor, 5, 2);
        Assert.True(echo.IsApplied);
    }

    [Fact]
    public void GloballyDisabledCharmsLoseTheirEffectUntilEnabledAgain()
    {
        int before = FinalDamage;
        Place(31, Tablet, 0, 0);
        Place(32, Charm, 1, 0);
        var charm = inventory.FindItem(1, 0).Charm;
        Assert.Equal(before + 5, FinalDamage);

        inventory.GlobalDisable();
        Assert.False(charm.IsEffectEnabled);
        Assert.True(charm.IsPenaltyEnabled);
        Assert.Equal(before, FinalDamage);

        inventory.GlobalEnable();
        Assert.True(charm.IsEffectEnabled);
        Assert.False(charm.IsPenaltyEnabled);
        Assert.Equal(before + 5, FinalDamage);
    }

    // Flame Sword Fall's effect line (the tooltip's and the fan kit's) is its own text at every level.
    [Fact]
    public void FlameSwordFallShowsItsEffectText()
    {
        Place(51, FlameSwordFall, 1, 1);
        var charm = inventory.FindItem(1, 1).Charm;
        for (int level = 0; level <= charm.maxLevel; level++)
        {
            Assert.Equal(Loc._("Charm_FlameSwordFall_Effect"), charm.GetEffectString(0, level, 0));
        }
        Assert.NotEqual("Charm_FlameSwordFall_Effect", Loc._("Charm_FlameSwordFall_Effect"));
    }

    [Fact]
    public void ASecondCopyOfACharmEnchantsTheFirst()
    {
        int before = FinalDamage;
        Place(41, Charm, 2, 2);
        var charm = inventory.FindItem(2, 2).Charm;

        inventory.AddItem(new ItemMetadata(42, Charm, (sbyte)1));
        Assert.Single(inventory.charms);
        Assert.Null(inventory.FindItemByInstanceID(42));
        Assert.Equal(1, charm.DisplayedLevel);
        Assert.Equal(before + 5, FinalDamage);
    }
}
