/*
 * Sets up a host player next to a spawned merchant and its stocked safe, then trades by two
 * routes. One route is the avatar's BuyFromShop and SellToShop, which take the safe plus the
 * source and target grid cells. The other is the shop panel, driven by clicks and the yes/no box.
 * The constructor runs before every test, so each test starts with the player on 300, the merchant
 * on 500, and a stock of five gems, one charm and one tablet. Stock reads that stock back by
 * entity id, and each trade is checked through both sides' money and item positions.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>
/// Trading with a merchant as the shop panel does it: the merchant's stock lies in its safe (the
/// Mat_TravelerMerchant prop, stocked through Safe.GenerateItemInInventory) and the player buys and
/// sells through UnitAvatar.BuyFromShop / SellToShop. Gems cost 20, charms 120 and tablets 80; with equal
/// negotiation a shop sells at cost and buys at half.
/// </summary>
public class ShopTests : GameTest
{
    /// <summary>
    /// Entity ids of the three stocked item kinds, also used to look items up by EntityID.
    /// </summary>
    const int Gem = 200, Charm = 300, Tablet = 400;

    PlayerAvatar player;
    UnitAvatar merchant;
    GridInventory safe;

    public ShopTests()
    {
        player = StartHost(InventoryTests.PastTheFirstTutorials);

        // The merchant stands two units right of the player, with the safe on the merchant's spot.
        // Both are spawned through Mirror's NetworkServer, and two ticks pass before their
        // components are read and the safe is stocked.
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

    /// <summary>
    /// Returns null once an entity is sold out, and throws if that entity lies in two stacks.
    /// </summary>
    NewItemOwnInstance Stock(int entityID) => safe.inventoryMatrix.Values.SingleOrDefault(i => i.EntityID == entityID);

    [Fact]
    public void BuyingAndSellingMoveMoneyAndItems()
    {
        var gems = Stock(Gem);
        player.BuyFromShop(merchant, safe, gems.XIdx, gems.YIdx, 0, 0);
        // A gem costs 20: 300 − 20 = 280 for the player and 500 + 20 = 520 for the merchant, and
        // the stack of five drops to four.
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
        // A charm costs 120: 260 − 120 = 140 for the player, and the merchant now has 520 + 20 +
        // 120 = 660.
        Assert.Equal(140, player.Money);
        Assert.Equal(660, merchant.Money);
        Assert.Null(Stock(Charm));
        var bought = player.Inventory.FindItem(2, 0);
        Assert.Equal(72, bought.InstanceID);
        Assert.True(bought.Charm.IsEffectEnabled);

        // Selling pays half the price. One gem brings 10 (140 → 150, 660 → 650) and goes back into
        // the gem stack, 3 + 1 = 4.
        player.SellToShop(merchant, safe, 0, 0);
        Assert.Equal(150, player.Money);
        Assert.Equal(650, merchant.Money);
        Assert.Equal(1, player.Inventory.FindItem(0, 0).Quantity);
        Assert.Equal(4, Stock(Gem).Quantity);

        // The charm sells for 60 (150 → 210) and returns to the safe as the same instance, 72.
        player.SellToShop(merchant, safe, 2, 0);
        Assert.Equal(210, player.Money);
        Assert.Null(player.Inventory.FindItem(2, 0));
        Assert.Equal(72, Stock(Charm).InstanceID);
    }

    [Fact]
    public void AFullInventoryBuysOnlyWhatStacks()
    {
        // Removing 22 of the 24 slots leaves two, and the next two lines fill both.
        player.Inventory.AddStorage(-22);
        Assert.Equal(2, player.Inventory.CurrentInventoryStorage);
        player.Inventory.AddItemAtPosition(new ItemMetadata(81, Gem, (sbyte)1), new ItemPosition(0, 0));
        player.Inventory.AddItemAtPosition(new ItemMetadata(82, Charm, (sbyte)1), new ItemPosition(1, 0));

        var tablet = Stock(Tablet);
        // The tablet has nowhere to go, so the purchase is refused with one logged error, and
        // neither money nor stock moves.
        player.BuyFromShop(merchant, safe, tablet.XIdx, tablet.YIdx, 1, 1);
        Assert.Single(errors);
        Assert.Equal(300, player.Money);
        Assert.Equal(500, merchant.Money);
        Assert.NotNull(Stock(Tablet));
        Assert.Empty(player.Inventory.stoneTablets);

        var gems = Stock(Gem);
        // A gem still fits by stacking onto (0, 0), so it is bought for the usual 20.
        player.BuyFromShop(merchant, safe, gems.XIdx, gems.YIdx, 1, 1);
        Assert.Equal(280, player.Money);
        Assert.Equal(2, player.Inventory.FindItem(0, 0).Quantity);
    }

    // At the stall of a merchant who keeps the safe, the shop opens with the inventory beside it: a right click on
    // the shop's item and a yes buy it into the grid, a right click on the grid's item and a yes sell it; without
    // the money a purchase is refused.
    [Fact]
    public void TradingAtTheStallBuysIntoAndSellsFromTheInventoryBesideTheShop()
    {
        Type("SUMMONNPC TravelingMerchant");
        UnitAI_NewBasic trader = null;
        // The lambda assigns trader as it searches, so the summoned merchant is at hand once
        // found, within 60 ticks. The safe from the constructor is then expected to be connected
        // to it.
        TickUntil(() => trader = Object.FindObjectsOfType<UnitAI_NewBasic>().FirstOrDefault(ai => ai.socialID == "TravelingMerchant"), 60);
        Safe stall = safe.GetComponent<Safe>();
        Assert.Same(trader, stall.connectedMerchant);

        PropTests.InteractWith(stall);
        UI_ShopPanel shop = UIManager.Instance.GetElement<UI_ShopPanel>();
        UI_CharacterStatusPanel inventory = InventoryPanelTests.Panel();
        Assert.True(shop.IsOpened && inventory.IsOpened);
        Assert.True(shop.IsControlEnabled && inventory.IsControlEnabled);
        Assert.Equal(trader.Avatar.Name + "'s gold", shop.shopGoldNameText.text);
        Assert.Equal(player.Name + "'s gold", shop.buyerGoldNameText.text);
        int traderMoney = trader.Avatar.Money;

        UI_NewInventoryIcon ShopIcon(int entityID) => shop.shopInventoryIconList.First(i => i.gameObject.activeSelf && i.Item != null && i.Item.EntityID == entityID);
        // The gem's price is read from the price text at the same index as its icon, so the
        // asserts hold whatever the panel charges.
        int price = int.Parse(shop.shopPriceTextList[shop.shopInventoryIconList.IndexOf(ShopIcon(Gem))].text);
        InventoryPanelTests.Click(ShopIcon(Gem).gameObject, PointerEventData.InputButton.Right);
        Yes();
        Assert.Equal(300 - price, player.Money);
        Assert.Equal(traderMoney + price, trader.Avatar.Money);
        UI_NewInventoryIcon bought = InventoryPanelTests.IconOf(inventory, Gem);

        InventoryPanelTests.Click(bought.gameObject, PointerEventData.InputButton.Right);
        Yes();
        Assert.Null(player.Inventory.FindItem(bought.X, bought.Y));
        int sold = player.Money - (300 - price);
        // The sale price is only bounded between 1 and the buy price. The merchant's money is then
        // checked against the amount actually paid.
        Assert.InRange(sold, 1, price);
        Assert.Equal(traderMoney + price - sold, trader.Avatar.Money);

        // With no money, a right click on the charm opens no yes/no box and shows the message.
        // Both the stock and the inventory, empty since the sale, stay as they were.
        player.SetMoney(0);
        InventoryPanelTests.Click(ShopIcon(Charm).gameObject, PointerEventData.InputButton.Right);
        Assert.Empty(Object.FindObjectsOfType<UI_MessageBox_YesNo>());
        Assert.Equal("Not enough money.", UIManager.Instance.GetElement<UI_SystemMessage>().Message);
        Assert.NotNull(Stock(Charm));
        Assert.Empty(player.Inventory.inventoryMatrix);
        Assert.Empty(errors);
    }

    // One Escape at the stall closes the shop and the inventory opened beside it.
    [Fact]
    public void OneEscapeClosesTheShopAndTheInventoryBesideIt()
    {
        Type("SUMMONNPC TravelingMerchant");
        // Unity's bool conversion of connectedMerchant stays false until the safe has a merchant.
        TickUntil(() => safe.GetComponent<Safe>().connectedMerchant, 60);
        PropTests.InteractWith(safe.GetComponent<Safe>());
        UI_ShopPanel shop = UIManager.Instance.GetElement<UI_ShopPanel>();
        Assert.True(shop.IsOpened && InventoryPanelTests.Panel().IsOpened);

        UIManager.Instance.Escape();
        Assert.False(shop.IsOpened || InventoryPanelTests.Panel().IsOpened);
        Assert.Null(UIManager.Instance.CurrentControlStack);
        Assert.Empty(errors);
    }

    static void Yes()
    {
        // Single requires exactly one open yes/no box. The two ticks after the click let the trade
        // go through before callers assert.
        UI_MessageBox_YesNo box = Object.FindObjectsOfType<UI_MessageBox_YesNo>().Single();
        InventoryPanelTests.Click(box.yesButton.gameObject);
        Tick(2);
    }
}
