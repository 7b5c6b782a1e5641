using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The inventory panel (UI_CharacterStatusPanel) and the item panels, on a host started as the start does it
/// (a profile past the first tutorials): keys pressed as the player presses them, panels opened by the key or the dev command line, their icons and buttons clicked.
/// </summary>
public class InventoryPanelTests : GameTest
{
    const int Potion = 0, Gem = 200, Charm = 300, Tablet = 400, UnknownCharm = 600;

    GridInventory Inventory => Player.Inventory;

    [Fact]
    public void TheInventoryKeyOpensThePanelShowingTheItemsThePlayerHolds()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDPOTIONSTORAGE");
        Type("ADDITEM 300 1");
        Type("ADDITEM 400 1");
        Type("ADDITEM 200 3");
        Type("ADDITEM 0 1");

        Press("Player/OpenCharacterStatusPanel");

        UI_CharacterStatusPanel panel = Panel();
        Assert.True(panel.IsOpened);
        Assert.Contains(panel, UIManager.Instance.CurrentControlStack);
        // One cell a slot of the grid, each showing what the inventory holds there.
        Assert.Equal(Inventory.CurrentInventoryStorage, GridIcons(panel).Count());
        foreach (UI_NewInventoryIcon icon in GridIcons(panel))
        {
            NewItemOwnInstance item = Inventory.FindItem(icon.X, icon.Y);
            Assert.Equal(item == null ? null : item.Entity.Icon, icon.iconImage.sprite);
        }
        Assert.Equal(new[] { Gem, Charm, Tablet }, GridIcons(panel).Where(i => i.Item != null).Select(i => i.Item.EntityID).OrderBy(id => id));
        Assert.Equal("3", IconOf(panel, Gem).quantityText.text);
        // The potion sits in the belt's one slot.
        Assert.True(panel.potionZone.gameObject.activeSelf);
        Assert.Equal(new[] { true, false }, panel.potionIcons.Take(2).Select(i => i.gameObject.activeSelf));
        Assert.Equal(ItemDatabase.FindItemById(Potion).Icon, panel.potionIcons[0].iconImage.sprite);

        Press("Player/OpenCharacterStatusPanel");
        Assert.False(panel.IsOpened);
        Assert.Empty(errors);
    }

    // In a battle the key opens nothing and says why.
    [Fact]
    public void TheInventoryKeyInABattleSaysItCannotBeOpened()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Player.StartBattle();
        Press("Player/OpenCharacterStatusPanel");

        Assert.False(Panel().IsOpened);
        Assert.Equal("You can't do that during a battle.", UIManager.Instance.GetElement<UI_SystemMessage>().messageText.text);
    }

    [Fact]
    public void AnItemPickedUpIsPutDownWhereThePlayerClicksOrDropsIt()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDITEM 300 1");
        Type("ADDITEM 200 3");
        Inventory.ServerAddSubBagStorage(6);
        SaveManager.Current.SetBool("SubBagTutorial", false);
        Press("Player/OpenCharacterStatusPanel");
        UI_CharacterStatusPanel panel = Panel();
        UI_NewInventoryIcon charm = IconOf(panel, Charm);
        UI_NewInventoryIcon empty = GridIcons(panel).Last();

        // A click picks the charm up (the picker carries it), a click on the empty cell puts it down there.
        Click(charm.gameObject);
        Assert.Equal(charm, UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp);
        Click(empty.gameObject);
        Assert.Null(UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp);
        Assert.Equal(Charm, Inventory.FindItem(empty.X, empty.Y).EntityID);
        Assert.Null(Inventory.FindItem(charm.X, charm.Y));

        // Dragged with the mouse onto the gems, the two change places.
        UI_NewInventoryIcon gems = IconOf(panel, Gem);
        Drag(empty.gameObject, gems.gameObject);
        Assert.Equal(Charm, Inventory.FindItem(gems.X, gems.Y).EntityID);
        Assert.Equal(Gem, Inventory.FindItem(empty.X, empty.Y).EntityID);
        Assert.Null(UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentPickedUp);

        // Clicked onto a slot of the sub bag (six shown), the gems go there; dragged back, onto the grid.
        UI_SubBagIcon[] bag = panel.subBagZone.GetComponentsInChildren<UI_SubBagIcon>();
        Assert.Equal(6, bag.Length);
        Click(empty.gameObject);
        Click(bag[2].gameObject);
        Assert.Equal(Gem, Inventory.subBagMatrix[2].entityID);
        Assert.Null(Inventory.FindItem(empty.X, empty.Y));
        Assert.Equal(ItemDatabase.FindItemById(Gem).Icon, bag[2].iconImage.sprite);
        Drag(bag[2].gameObject, empty.gameObject);
        Assert.False(Inventory.subBagMatrix.ContainsKey(2));
        Assert.Equal(Gem, Inventory.FindItem(empty.X, empty.Y).EntityID);
        Assert.Empty(errors);
    }

    [Fact]
    public void TheRotateKeyTurnsTheSelectedTablet()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDITEM 400 1");
        Press("Player/OpenCharacterStatusPanel");
        UI_NewInventoryIcon tablet = IconOf(Panel(), Tablet);
        Select(tablet.gameObject);

        Press("UI/RotateItem");
        Assert.Equal(1, Inventory.FindItem(tablet.X, tablet.Y).StoneTablet.rotation);
        Press("UI/RotateItem");
        Assert.Equal(2, Inventory.FindItem(tablet.X, tablet.Y).StoneTablet.rotation);
        Assert.Equal(180f, tablet.iconImage.rectTransform.localEulerAngles.z, 1);
        Assert.Empty(errors);
    }

    [Fact]
    public void ThrownItemsWaitInTheTempStorageAndFallToTheGroundWhenThePanelCloses()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDITEM 300 1");
        Type("ADDITEM 200 3");
        Press("Player/OpenCharacterStatusPanel");
        UI_CharacterStatusPanel panel = Panel();
        UI_NewInventoryIcon charm = IconOf(panel, Charm);
        UI_NewInventoryIcon gems = IconOf(panel, Gem);

        // The throw key throws the selected charm out of the grid.
        Select(charm.gameObject);
        Press("UI/ThrowItem");
        Assert.Null(Inventory.FindItem(charm.X, charm.Y));
        Assert.Equal(Charm, Inventory.temporaryInventory.Single().entityID);

        // A stack picked up and put on the drop zone asks how many: one less than all, two.
        Click(gems.gameObject);
        ExecuteEvents.Execute(panel.itemDropZone.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerDownHandler);
        Tick();
        UI_MessageBox_Number number = UIManager.Instance.GetElement<UI_MessageBox_Number>();
        Assert.True(number.IsOpened);
        Click(number.transform.Find("MinusButton").gameObject);
        Click(number.yesButton.gameObject);
        Assert.Equal(1, Inventory.FindItem(gems.X, gems.Y).Quantity);
        Assert.Equal(new[] { (Charm, 1), (Gem, 2) }, Inventory.temporaryInventory.Select(i => (i.entityID, (int)i.quantity)));
        // They wait beside the grid, where they could still be put back.
        Assert.Equal(new[] { Charm, Gem }, panel.draggableItemZone.GetComponentsInChildren<UI_DraggableTempItemIcon>().Select(i => i.EntityID));

        Press("Player/OpenCharacterStatusPanel");
        Assert.False(panel.IsOpened);
        Assert.Empty(Inventory.temporaryInventory);
        Item[] dropped = UnityEngine.Object.FindObjectsOfType<Item>();
        Assert.Equal(new[] { Gem, Charm }, dropped.Select(i => i.itemEntityID).OrderByDescending(id => id == Gem));
        Assert.All(dropped, i => Assert.InRange(Vector2.Distance(i.transform.position, Player.transform.position), 0f, 1.01f));
        Assert.Empty(errors);
    }

    [Fact]
    public void TheItemBoxGivesItsItemsAndTakesTheTrainingItemsBack()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);

        Type("ITEMBOX");
        UI_ItemBoxPanel box = UIManager.Instance.GetElement<UI_ItemBoxPanel>();
        Assert.True(box.IsOpened);
        // The first tab holds every charm there is, as icons of the item box.
        UI_ItemIcon[] icons = box.GetComponentsInChildren<UI_ItemIcon>();
        Assert.Equal(ItemDatabase.GetAllCharm().Select(c => c.id).OrderBy(id => id), icons.Select(i => i.Item.entityID).OrderBy(id => id));

        // A right click takes the item into the inventory.
        Click(icons.First(i => i.Item.entityID == Charm).gameObject, PointerEventData.InputButton.Right);
        Assert.True(Inventory.HasItem(ItemDatabase.FindItemById(Charm), out _, out _, out _));

        // The clear button, once confirmed, takes the box's items back out of the inventory.
        Click(box.ClearInventoryButton.gameObject);
        Click(UIManager.Instance.GetElement<UI_MessageBoxHolder>().GetComponentsInChildren<Button>().First(b => b.name == "YesButton").gameObject);
        Assert.False(Inventory.HasItem(ItemDatabase.FindItemById(Charm), out _, out _, out _));
        Assert.Empty(errors);
    }

    [Fact]
    public void TheAltarOfIdentifyOpensTheIdentificationWhereTheClickedUnknownItemBecomesACharm()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDITEM 600 1");
        Type("PROPSPAWN AltarOfIdentify");
        Tick(10);

        Press("Player/Interactive");
        UI_CharacterStatusPanel panel = Panel();
        Assert.True(panel.IsOpened);
        Assert.Equal(UI_CharacterStatusPanel.EInventoryMode.Identification, panel.InventoryMode);
        Assert.True(panel.identificationScreen.gameObject.activeSelf);
        Assert.Equal(panel.identificationScreenMessage.ToString(), panel.selectItemScreenText.text);
        UI_NewInventoryIcon unknown = IconOf(panel, UnknownCharm);

        Click(unknown.gameObject);
        NewItemOwnInstance identified = Inventory.FindItem(unknown.X, unknown.Y);
        Assert.Equal(EItemType.Charm, identified.Entity.type);
        Assert.Equal(identified.Entity.Icon, unknown.iconImage.sprite);
        // Nothing is left to identify: the panel goes back to its plain mode.
        Assert.Equal(UI_CharacterStatusPanel.EInventoryMode.None, panel.InventoryMode);
        Assert.False(panel.identificationScreen.gameObject.activeSelf);
        Tick(30);
        Assert.Empty(errors);
    }

    // At the altar the selected unknown item shows its tooltip: its type and what identifying it costs.
    [Fact]
    public void TheAltarOfIdentifyShowsTheSelectedUnknownItemsTooltipWithItsCost()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDITEM 600 1");
        Type("PROPSPAWN AltarOfIdentify");
        Tick(10);
        Press("Player/Interactive");

        Select(IconOf(Panel(), UnknownCharm).gameObject);
        UI_ItemTooltip tooltip = UIManager.Instance.GetElement<UI_ItemTooltip>();
        Assert.True(tooltip.IsOpened);
        Assert.Equal("[Common Unidentified]", tooltip.typeText.text);
        Assert.True(tooltip.identifyCostWrapper.gameObject.activeSelf);
        Assert.Equal(ItemDatabase.GetIdentifyCost(ItemDatabase.FindItemById(UnknownCharm)).ToString(), tooltip.identifyCostText.text);
        Assert.Empty(errors);
    }

    [Fact]
    public void TheAltarOfEnchantRaisesTheConfirmedCharmOneLevelOnce()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDITEM 300 1");
        Type("PROPSPAWN AltarOfEnchant");
        Tick(10);

        Press("Player/Interactive");
        UI_CharacterStatusPanel panel = Panel();
        Assert.Equal(UI_CharacterStatusPanel.EInventoryMode.Enchant, panel.InventoryMode);
        Assert.Equal(panel.enchantScreenMessage.ToString(), panel.selectItemScreenText.text);
        UI_NewInventoryIcon charm = IconOf(panel, Charm);
        int instanceID = charm.Item.InstanceID;

        // The click asks first; yes enchants the charm one level and uses the altar up.
        Click(charm.gameObject);
        Assert.Equal(0, Inventory.FindItem(charm.X, charm.Y).Charm.DisplayedLevel);
        Click(UIManager.Instance.GetElement<UI_MessageBoxHolder>().GetComponentsInChildren<Button>().First(b => b.name == "YesButton").gameObject);
        Assert.Equal("1", DungeonManager.Instance.GetGlobalItemStatValue(instanceID, "Enchant"));
        Assert.Equal(1, Inventory.FindItem(charm.X, charm.Y).Charm.DisplayedLevel);
        Assert.Equal(UI_CharacterStatusPanel.EInventoryMode.None, panel.InventoryMode);
        AltarOfEnchant altar = UnityEngine.Object.FindObjectOfType<AltarOfEnchant>();
        Assert.True(altar.IsFullyUsed);
        Tick();
        Assert.False(altar.interactable.enabled);
        Assert.Empty(errors);
    }

    [Fact]
    public void TwoTabletsPutOnTheMixTableBecomeOneTabletWithBothEffects()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDITEM 400 1");
        Type("ADDITEM 400 1");

        Type("TABLETMIX");
        UI_TabletMixPanel mix = UIManager.Instance.GetElement<UI_TabletMixPanel>();
        UI_CharacterStatusPanel panel = Panel();
        Assert.True(mix.IsOpened && panel.IsOpened);
        Assert.Equal(UI_CharacterStatusPanel.EInventoryMode.TabletMix, panel.InventoryMode);
        UI_NewInventoryIcon[] tablets = GridIcons(panel).Where(i => i.Item != null && i.Item.EntityID == Tablet).ToArray();
        int first = tablets[0].Item.InstanceID, second = tablets[1].Item.InstanceID;

        // A click puts a tablet of the grid on the table; the second goes beside the first.
        Click(tablets[0].gameObject);
        Click(tablets[1].gameObject);
        Assert.Equal((first, second), (mix.itemIcon1.Item.instanceID, mix.itemIcon2.Item.instanceID));
        Assert.Equal(ItemDatabase.FindItemById(Tablet).Icon, mix.itemIcon1.iconImage.sprite);
        Click(mix.mixButton.gameObject);

        // Both tablets are gone; one custom tablet carries both of their effects.
        Assert.Null(Inventory.FindItemByInstanceID(first));
        Assert.Null(Inventory.FindItemByInstanceID(second));
        NewItemOwnInstance mixed = GridIcons(panel).Select(i => i.Item).Single(i => i != null);
        Assert.Equal(2101, mixed.EntityID);
        Assert.Equal("RIGHT 1\nRIGHT 1", DungeonManager.Instance.customTabletQuery[mixed.InstanceID]);
        Assert.Equal(mix.defaultTabletNameText.text, DungeonManager.GetItemName(mixed.InstanceID, ""));
        Assert.Equal(UI_CharacterStatusPanel.EInventoryMode.None, panel.InventoryMode);
        Tick(60);
        Assert.Empty(errors);
    }

    [Fact]
    public void CharmsPickedInTheDimensionPocketAreKeptInTheProfile()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        // The pocket's room (a tree shop upgrade): a charm costs 3 to 6 by rarity.
        Inventory.dimensionPocket = 5;

        Type("DIMENSIONPOCKET");
        UI_DimensionPocketPanel pocket = UIManager.Instance.GetElement<UI_DimensionPocketPanel>();
        Assert.True(pocket.IsOpened);
        UI_DimensionVaultItemIcon[] icons = pocket.contentsZone.GetComponentsInChildren<UI_DimensionVaultItemIcon>();
        Assert.Equal(Player.spawner.unlockedCharms.OrderBy(id => id), icons.Select(i => i.itemIcon.Item.entityID).OrderBy(id => id));

        // The uncommon charm (4) fits; the rare one (5) no longer does beside it.
        UI_DimensionVaultItemIcon charm = icons.Single(i => i.itemIcon.Item.entityID == Charm);
        Click(charm.gameObject);
        Assert.True(charm.selectionFrame.gameObject.activeSelf);
        UI_DimensionVaultItemIcon rare = icons.Single(i => i.itemIcon.Item.entityID == 301);
        Assert.False(rare.IsActiveMaterial);
        Click(rare.gameObject);
        Assert.False(rare.selectionFrame.gameObject.activeSelf);

        Click(pocket.skipButton);
        Assert.False(pocket.IsOpened);
        Assert.Equal(new[] { Charm }, Player.localDataStorage.dimensionPocketItem);
        Assert.Equal(1, SaveManager.Current.GetInt("DimensionPocketCount", 0));
        Assert.Equal(Charm, SaveManager.Current.GetInt("DimensionPocket0_EntityID", -1));
        Tick(60);
        Assert.Empty(errors);
    }

    [Fact]
    public void TheMultiplayerInventoryViewShowsAPlayersItems()
    {
        StartHost(InventoryTests.PastTheFirstTutorials);
        Type("ADDITEM 300 1");
        Type("ADDITEM 200 3");

        // The command line asks for a player id; the view shows the local player.
        Type("MULTIINVENTORY 0");
        UI_OtherCharacterPanel view = UIManager.Instance.GetElement<UI_OtherCharacterPanel>();
        Assert.True(view.IsOpened);
        UI_NewInventoryIcon[] icons = view.inventoryZone.GetComponentsInChildren<UI_NewInventoryIcon>();
        Assert.Equal(Inventory.CurrentInventoryStorage, icons.Length);
        Assert.Equal(new[] { Gem, Charm }, icons.Where(i => i.Item != null).Select(i => i.Item.EntityID).OrderBy(id => id));
        Assert.Equal(ItemDatabase.FindItemById(Gem).Icon, icons.Single(i => i.Item != null && i.Item.EntityID == Gem).iconImage.sprite);
        Assert.Equal(Player.Name, view.characterNameText.text);
        Assert.Equal("LV 1", view.levelText.text);
        Assert.Empty(errors);
    }

    #region Helpers

    internal static UI_CharacterStatusPanel Panel() => UIManager.Instance.GetElement<UI_CharacterStatusPanel>();

    // The cells of the grid (the potion belt's slots are in row 100).
    internal static IEnumerable<UI_NewInventoryIcon> GridIcons(UI_CharacterStatusPanel panel) =>
        panel.inventoryZone.GetComponentsInChildren<UI_NewInventoryIcon>();

    internal static UI_NewInventoryIcon IconOf(UI_CharacterStatusPanel panel, int entityID) =>
        GridIcons(panel).Single(i => i.Item != null && i.Item.EntityID == entityID);

    internal static void Select(GameObject target)
    {
        EventSystem.current.SetSelectedGameObject(target);
        Tick();
    }

    // A mouse drag from one object onto another: begin, drop on the target, end.
    static void Drag(GameObject from, GameObject to)
    {
        var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, dragging = true };
        ExecuteEvents.Execute(from, data, ExecuteEvents.beginDragHandler);
        Tick();
        ExecuteEvents.Execute(to, data, ExecuteEvents.dropHandler);
        ExecuteEvents.Execute(from, data, ExecuteEvents.endDragHandler);
        Tick();
    }

    internal static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        ExecuteEvents.Execute(target, new PointerEventData(EventSystem.current) { button = button }, ExecuteEvents.pointerClickHandler);
        Tick();
    }

    #endregion
}
