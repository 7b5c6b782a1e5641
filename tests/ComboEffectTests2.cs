using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// More item categories' combo effects in the host's player's bag (see ComboEffectTests).
/// </summary>
public class ComboEffectTests2 : GameTest
{
    // DEBUFF: the chill cinder and the frost brand.
    const int ChillCinder = 520, FrostBrand = 521;

    PlayerAvatar player;
    GridInventory inventory;

    public ComboEffectTests2()
    {
        player = StartHost(InventoryTests.PastTheFirstTutorials);
        inventory = player.Inventory;
    }

    void Place(int instanceID, int entityID, int x, int y)
    {
        inventory.AddItemAtPosition(new ItemMetadata(instanceID, entityID, (sbyte)1), new ItemPosition(x, y));
    }

    DamageInstance Hit(EDamageElementalType element)
    {
        DamageInstance damage = CombatTests.Hit(player, 1);
        damage.elementalType = element;
        return damage;
    }

    // ComboEffect_Debuff: with two DEBUFF charms the player's fire hits give frostbite, once in 2 s a target; other
    // hits and a single charm give none.
    [Fact]
    public void DebuffComboFrostbitesWhatThePlayersFireHits()
    {
        UnitAvatar slime = CombatTests.Summon("Slime", new Vector3(20, 0));
        slime.CanMove = false;
        Place(11, ChillCinder, 1, 1);
        Assert.IsType<ComboEffect_Debuff>(inventory.FindComboEffect("DEBUFF"));
        slime.ApplyDamage(Hit(EDamageElementalType.Fire));
        Assert.Empty(slime.Debuffs);

        Place(12, FrostBrand, 3, 1);
        int given = 0;
        player.OnAddedDebuffOnTarget += (d, id) => given++;
        slime.ApplyDamage(Hit(EDamageElementalType.Physical));
        Assert.Empty(slime.Debuffs);
        slime.ApplyDamage(Hit(EDamageElementalType.Fire));
        Assert.Equal("FROSTBITE", slime.Debuffs.Single().ID);
        Assert.Equal(1, given);

        slime.ApplyDamage(Hit(EDamageElementalType.Fire));
        Tick(110);
        slime.ApplyDamage(Hit(EDamageElementalType.Fire));
        Assert.Equal(1, given);
        Tick(15);
        slime.ApplyDamage(Hit(EDamageElementalType.Fire));
        Assert.Equal(2, given);
        Assert.Empty(errors);
    }
}
