using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>
/// Trading with a merchant as the shop panel does it: the merchant's stock lies in its safe (the
/// Mat_TravelerMerchant prop, stocked through Safe.GenerateItemInInventory) and the player buys and
/// sells through UnitAvatar.BuyFromShop / SellToShop. Gems cost 20, charms 120 and tablets 80; with equal
/// negotiation a shop sells at cost and buys at half.
/// </summary>
public class ShopTests : GameTest
{
    const int Gem = 200, Charm = 300, Tablet = 400;

    PlayerAvatar player;
    UnitAvatar merchant;
    GridInventory safe;

    public ShopTests()
    {
        player = StartHost(InventoryTests.PastTheFirstTutorials);

        GameObject merchantObject = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Unit/Merchant"), player.transform.position + Vector3.right * 2f, Quaternion.identity);
        NetworkServer.Spawn(merchantObject);
        GameObject safeObject = UnityEngine.Object.Instantiate(PropDatabase.FindPropById("Mat_TravelerMerchant").propPrefab, merchantObject.transform.position, Quaternion.identity);
        NetworkServer.Spawn(safeObject);
        Tick(2);
        merchant = merchantObject.GetComponent<UnitAvatar>();
        safe = safeObject.GetComponent<Safe>().Inventory;
        safeObject.GetComponent<Safe>().GenerateItemInInventory(new[]
        {
            new ItemMetadata(71, Gem, (sbyte)5),
            new ItemMetadata(72, Charm, (sbyte)1),
            new ItemMetadata(73, Tablet, (sbyte)1),
        });
        merchant.AddMoney(500);
        player.AddMoney(300 - player.Money);
    }

    NewItemOwnInstance Stock(int entityID) => safe.inventoryMatrix.Values.SingleOrDefault(i => i.EntityID == entityID);

    [Fact]
    public void BuyingAndSellingMoveMoneyAndItems()
    {
        var gems = Stock(Gem);
        player.BuyFromShop(merchant, safe, gems.XIdx, gems.YIdx, 0, 0);
        Assert.Equal(280, player.Money);
        Assert.Equal(520, merchant.Money);
        Assert.Equal(4, Stock(Gem).Quantity);
        Assert.Equal(Gem, player.Inventory.FindItem(0, 0).EntityID);

        // a second gem joins the stack the player has, wherever it was dropped
        player.BuyFromShop(merchant, safe, gems.XIdx, gems.YIdx, 3, 3);
        Assert.Equal(2, player.Inventory.FindItem(0, 0).Quantity);
        Assert.Null(player.Inventory.FindItem(3, 3));
        Assert.Equal(260, player.Money);

        var charm = Stock(Charm);
        player.BuyFromShop(merchant, safe, charm.XIdx, charm.YIdx, 2, 0);
        Assert.Equal(140, player.Money);
        Assert.Equal(660, merchant.Money);
        Assert.Null(Stock(Charm));
        var bought = player.Inventory.FindItem(2, 0);
        Assert.Equal(72, bought.InstanceID);
        Assert.True(bought.Charm.IsEffectEnabled);

        player.SellToShop(merchant, safe, 0, 0);
        Assert.Equal(150, player.Money);
        Assert.Equal(650, merchant.Money);
        Assert.Equal(1, player.Inventory.FindItem(0, 0).Quantity);
        Assert.Equal(4, Stock(Gem).Quantity);

        player.SellToShop(merchant, safe, 2, 0);
        Assert.Equal(210, player.Money);
        Assert.Null(player.Inventory.FindItem(2, 0));
        Assert.Equal(72, Stock(Charm).InstanceID);
    }

    [Fact]
    public void AFullInventoryBuysOnlyWhatStacks()
    {
        player.Inventory.AddStorage(-22);
        Assert.Equal(2, player.Inventory.CurrentInventoryStorage);
        player.Inventory.AddItemAtPosition(new ItemMetadata(81, Gem, (sbyte)1), new ItemPosition(0, 0));
        player.Inventory.AddItemAtPosition(new ItemMetadata(82, Charm, (sbyte)1), new ItemPosition(1, 0));

        var tablet = Stock(Tablet);
        player.BuyFromShop(merchant, safe, tablet.XIdx, tablet.YIdx, 1, 1);
        Assert.Single(errors);
        Assert.Equal(300, player.Money);
        Assert.Equal(500, merchant.Money);
        Assert.NotNull(Stock(Tablet));
        Assert.Empty(player.Inventory.stoneTablets);

        var gems = Stock(Gem);
        player.BuyFromShop(merchant, safe, gems.XIdx, gems.YIdx, 1, 1);
        Assert.Equal(280, player.Money);
        Assert.Equal(2, player.Inventory.FindItem(0, 0).Quantity);
    }
}
