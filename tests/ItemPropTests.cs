using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The props that work on the player's items, on a host started as the start does it (a profile past the first
/// tutorials), placed on the first floor and used with the interaction key: the anvil, the tablet altar, the
/// mystic pot and the tablet mix station; and what a costume gives the inventory (a sub bag, tablet engraving).
/// </summary>
public class ItemPropTests : GameTest
{
    const int Tablet = 400, CustomTablet = 2101, ShortSword = 1, SharpShortSword = 11;

    static GridInventory Inventory => Player.Inventory;

    static WeaponControllerSimple Weapons => Player.GetComponent<WeaponControllerSimple>();

    // The anvil offers the equipped weapon's enhancements; the one picked is equipped, and the anvil is spent.
    [Fact]
    public void AnvilTurnsTheEquippedWeaponIntoOneOfItsEnhancementsOnce()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDWEAPON " + ShortSword);
        Anvil anvil = PropTests.Place("Anvil", new Vector3(4f, 0f)).GetComponent<Anvil>();

        PropTests.InteractWith(anvil);
        UI_WeaponEnhancementPanel panel = UIManager.Instance.GetElement<UI_WeaponEnhancementPanel>();
        Assert.True(panel.IsOpened);
        Assert.Equal(WeaponDatabase.GetWeaponEnhancements(ShortSword), panel.Offered);
        UI_WeaponIcon choice = panel.listContainer.GetComponentsInChildren<UI_WeaponIcon>().Single();
        Assert.Equal(SharpShortSword, choice.Entity.id);

        InventoryPanelTests.Click(choice.gameObject);
        Tick(2);
        Assert.Equal(SharpShortSword, Weapons.currentWeapon.entityId);
        Assert.False(panel.IsOpened);
        Assert.False(anvil.GetComponent<Interactable>().IsInteractable(Player.gameObject));

        // Fully enhanced, the weapon has nothing more to offer.
        Type("WEAPONENHANCEMENT");
        Assert.Empty(panel.Offered);
        Assert.True(panel.emptyMessage.activeSelf);
        Assert.Empty(errors);
    }

    // A choice on the tablet altar gives the player a tablet stone of their own, from which they take a tablet;
    // the altar gives each player one.
    [Fact]
    public void TabletAltarGivesEachPlayerOneTablet()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        AltarOfTablet altar = PropTests.Place("AltarOfTablet", new Vector3(4f, 0f), 5).GetComponent<AltarOfTablet>();
        AltarOfTabletInteractable left = altar.selections[0], right = altar.selections[1];

        PropTests.InteractWith(left);
        Assert.True(left.selectedEffectObject.activeSelf);
        Assert.All(altar.selections, s => Assert.False(s.isEnabled));
        // The choice goes to the server as Mirror hands a command its sender; asked again, it gives nothing more.
        altar.CmdSpawnReward(left, Player.spawner, Player.connectionToClient);
        altar.CmdSpawnReward(right, Player.spawner, Player.connectionToClient);
        Tick(2);
        Sephirite stone = Object.FindObjectsOfType<Sephirite>().Single();
        Assert.Equal(Sephirite.Type.TABLET, stone.type);
        Assert.Same(Player.connectionToClient, stone.connectionToClient);

        PropTests.InteractWith(stone);
        UI_SephiriteRewardPanel rewards = UIManager.Instance.GetElement<UI_SephiriteRewardPanel>();
        Assert.True(rewards.IsOpened);
        Assert.All(stone.Rewards, r => Assert.Equal(EItemType.StoneTablet, ItemDatabase.FindItemById(r.entityID).type));
        // The stone opens over a moment and lays out its rewards.
        TickUntil(() => rewards.GetComponentsInChildren<UI_SephiriteRewardElement>().Any(), 300);
        rewards.AcquireSephiriteRewardByUIElement(rewards.GetComponentsInChildren<UI_SephiriteRewardElement>().First(), new ItemPosition(0, 0));
        Tick(2);
        Assert.Equal(EItemType.StoneTablet, Inventory.FindItem(0, 0).Entity.type);
        Assert.Empty(errors);
    }

    // The pot takes charms of one rarity picked in the inventory (a second legend is refused) and, for its cost,
    // mixes them into one charm a rarity higher.
    [Fact]
    public void MysticPotMixesTwoCharmsOfOneRarityIntoOneForItsCost()
    {
        const int Vigor = 310, SageBead = 320, Chintamani = 348, IceGuillotine = 410;
        StartHost(InventoryTests.PastTheFirstTutorials);
        foreach (int charm in new[] { Vigor, SageBead, Chintamani, IceGuillotine })
        {
            Type("ADDITEM " + charm + " 1");
        }
        Player.SetMoney(150);
        MysticPot pot = PropTests.Place("MysticPot", new Vector3(4f, 0f)).GetComponent<MysticPot>();

        PropTests.InteractWith(pot);
        UI_MysticPotPanel panel = UIManager.Instance.GetElement<UI_MysticPotPanel>();
        UI_CharacterStatusPanel inventory = InventoryPanelTests.Panel();
        Assert.True(panel.IsOpened && inventory.IsOpened);
        Assert.Equal(UI_CharacterStatusPanel.EInventoryMode.MysticPot, inventory.InventoryMode);
        Assert.Equal("100", panel.mixCostText.text);

        InventoryPanelTests.Click(InventoryPanelTests.IconOf(inventory, Chintamani).gameObject);
        InventoryPanelTests.Click(InventoryPanelTests.IconOf(inventory, IceGuillotine).gameObject);
        Assert.Equal(new[] { Chintamani }, pot.SelectedItems.Select(i => i.EntityID));
        // A pick shown on the pot is clicked to put it back.
        InventoryPanelTests.Click(panel.selectedSlotIconOrign.transform.parent.GetComponentsInChildren<UI_ItemIcon>().Single().gameObject);
        Assert.Empty(pot.SelectedItems);

        InventoryPanelTests.Click(InventoryPanelTests.IconOf(inventory, Vigor).gameObject);
        InventoryPanelTests.Click(InventoryPanelTests.IconOf(inventory, SageBead).gameObject);
        Assert.Equal(new[] { Vigor, SageBead }, pot.SelectedItems.Select(i => i.EntityID));
        Assert.Equal(EItemRarity.Uncommon, panel.targetRarity);
        InventoryPanelTests.Click(panel.mixButton.gameObject);
        Tick(2);

        Assert.Equal(50, Player.Money);
        Assert.False(Inventory.HasItem(ItemDatabase.FindItemById(Vigor), out _, out _, out _));
        Assert.False(Inventory.HasItem(ItemDatabase.FindItemById(SageBead), out _, out _, out _));
        NewItemOwnInstance mixed = Inventory.inventoryMatrix.Values.Single(i => i.EntityID != Chintamani && i.EntityID != IceGuillotine);
        Assert.Equal(EItemRarity.Uncommon, mixed.Entity.rarity);
        Assert.Equal(mixed.EntityID, panel.mixedResultIcon.Item.entityID);
        Assert.Equal(1, pot.usedCount);

        // Without the cost, nothing is mixed.
        InventoryPanelTests.Click(InventoryPanelTests.IconOf(inventory, mixed.EntityID).gameObject);
        InventoryPanelTests.Click(panel.mixButton.gameObject);
        Assert.Equal(50, Player.Money);
        Assert.NotNull(Inventory.FindItemByInstanceID(mixed.InstanceID));
        Assert.Equal(1, pot.usedCount);
        Assert.Empty(errors);
    }

    // A tablet mix station joins two tablets put on its table into one, for its cost, once for each player.
    [Fact]
    public void TabletMixStationMergesTwoTabletsOncePerPlayer()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        for (int i = 0; i < 4; i++)
        {
            Type("ADDITEM " + Tablet + " 1");
        }
        Player.SetMoney(500);
        TabletMix station = PropTests.Place("TabletMix_Shared", new Vector3(4f, 0f)).GetComponent<TabletMix>();

        PropTests.InteractWith(station);
        UI_TabletMixPanel mix = UIManager.Instance.GetElement<UI_TabletMixPanel>();
        UI_CharacterStatusPanel inventory = InventoryPanelTests.Panel();
        Assert.True(mix.IsOpened && inventory.IsOpened);
        UI_NewInventoryIcon[] tablets = InventoryPanelTests.GridIcons(inventory).Where(i => i.Item != null && i.Item.EntityID == Tablet).ToArray();
        InventoryPanelTests.Click(tablets[0].gameObject);
        InventoryPanelTests.Click(tablets[1].gameObject);
        InventoryPanelTests.Click(mix.mixButton.gameObject);
        Tick(2);

        Assert.Equal(2, Inventory.inventoryMatrix.Values.Count(i => i.EntityID == Tablet));
        Assert.Single(Inventory.inventoryMatrix.Values, i => i.EntityID == CustomTablet);
        Assert.Equal(500 - station.mixCost, Player.Money);
        Assert.True(station.LocalUsed);
        Assert.True(station.IsUsedByGuid(Player.spawner.playerGuid));
        Assert.False(station.interactable.IsInteractable(Player.gameObject));

        // Its table takes no second pair from the same player.
        Assert.False(Inventory.CanMixTablet(tablets[2].Item.InstanceID, 0, tablets[3].Item.InstanceID, 0, station, out _, out _));
        Assert.Equal(new[] { "TabletMix 사용 중복 (local)" }, errors);
    }

    // A costume that carries a sub bag gives its slots, which take items from the grid; one that lets tablets be
    // engraved lets the engrave key, held on a tablet, carve it into the inventory for good. Taken off, both go,
    // and the engraved tablet comes back as an item.
    [Fact]
    public void CostumeGivesASubBagAndTabletEngraving()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        SaveManager.Current.SetBool("SubBagTutorial", false);
        Type("ADDITEM 200 3");
        Type("ADDITEM " + Tablet + " 1");
        Assert.Equal((0, 0), (Inventory.numberOfSubBagStorage, Inventory.tabletEngravingCount));

        Type("EQUIPCOSTUME Muscle");
        Assert.Equal((3, 1), (Inventory.numberOfSubBagStorage, Inventory.tabletEngravingCount));
        NewItemOwnInstance gems = Inventory.inventoryMatrix.Values.Single(i => i.EntityID == 200);
        Type($"SWAPSUBBAGANDINVENTORY {gems.XIdx} {gems.YIdx} 2");
        Assert.Equal((200, 3), (Inventory.subBagMatrix[2].entityID, (int)Inventory.subBagMatrix[2].quantity));
        Assert.Null(Inventory.FindItemByInstanceID(gems.InstanceID));

        Press("Player/OpenCharacterStatusPanel");
        UI_NewInventoryIcon tablet = InventoryPanelTests.IconOf(InventoryPanelTests.Panel(), Tablet);
        int tabletID = tablet.Item.InstanceID;
        InventoryPanelTests.Select(tablet.gameObject);
        var engrave = Actions.FindAction("UI/EngraveTablet", true);
        engrave.Press();
        Tick(75);
        engrave.Release();
        Tick();
        Assert.Null(Inventory.FindItemByInstanceID(tabletID));
        Assert.Equal(tabletID, Inventory.fixedEngravingsOnServer.Single().instanceID);

        Type("EQUIPCOSTUME PinkRabbit");
        Assert.Equal((0, 0), (Inventory.numberOfSubBagStorage, Inventory.tabletEngravingCount));
        Assert.Empty(Inventory.fixedEngravingsOnServer);
        Assert.NotNull(Inventory.FindItemByInstanceID(tabletID));
        Assert.Empty(errors);
    }
}
