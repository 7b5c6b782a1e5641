/*
 * Opens panels the way play reaches them and checks what each displays and what choices it writes
 * back to the save or the player. Panels are reached through another panel's buttons, input
 * actions, spawned props and dev commands. Click and Click(GameObject) drive buttons through the
 * event system, InteractWith moves the player beside a prop and presses the interaction action,
 * and OpenJournal chains clicks on the preset panel to reach the journal. Hold-to-confirm
 * tutorials are passed with a pointer down, 75 ticks, then a pointer up. Every test ends by
 * asserting that no errors were logged.
 */
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Panels and HUD parts a player opens that the title scene held no data for: opened the way the game opens them
/// (another panel's button, a key, a prop, a dev command) and what they show and do.
/// </summary>
public class PanelTests3 : GameTest
{
    static T Panel<T>() where T : class => UIManager.Instance.GetElement<T>();

    // Clicks the shown, pressable button of that name (under the given object, if any) as the pointer does.
    static void Click(string name, Component under = null)
    {
        // Searches under the given component when one is passed, or every Button in the scene when
        // it is null. First throws if no button matches the name, is active and is interactable.
        Button button = (under ? under.GetComponentsInChildren<Button>() : Object.FindObjectsOfType<Button>())
            .First(b => b.name == name && b.isActiveAndEnabled && b.IsInteractable());
        Click(button.gameObject);
    }

    // A click of that button of the pointer: pressed and let go.
    static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        var data = new PointerEventData(EventSystem.current) { button = button };
        // Sends the click handler and then the up handler, with no pointer-down, so anything that
        // needs a held press is not triggered by this.
        ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
        ExecuteEvents.Execute(target, data, ExecuteEvents.pointerUpHandler);
        // One tick lets the UI react before the caller reads it.
        Tick();
    }

    // The journal as a player opens it out of the dungeon: a preset's favourites edited.
    static UI_PresetPanel OpenJournal()
    {
        Type("PRESET");
        UI_PresetPanel preset = Panel<UI_PresetPanel>();
        // Creates a preset from the current setup, switches on edit mode, and waits 15 ticks
        // before the favourites edit button is used.
        Click("CreateCurrentSetupButton", preset);
        Click("EditModeOnButton", preset);
        Tick(15);
        // The favourites button is clicked through its field rather than by name, using the
        // GameObject overload.
        Click(preset.favoriteEditButton.gameObject);
        return preset;
    }

    [Fact]
    public void JournalOpenedFromAPresetMarksAFavouriteCharmThatThePresetTakesOnClose()
    {
        StartHost();
        UI_PresetPanel preset = OpenJournal();
        UI_JournalPanel journal = Panel<UI_JournalPanel>();
        Assert.True(journal.IsOpened);
        // The charm tab lists every shown charm; a middle click marks one as a favourite.
        UI_ItemIcon[] icons = journal.itemContent.contentsContainer.GetComponentsInChildren<UI_ItemIcon>();
        Assert.NotEmpty(icons);
        // Every listed icon has to resolve to a charm in the item database.
        Assert.All(icons, i => Assert.Equal(EItemType.Charm, ItemDatabase.FindItemById(i.Item.entityID).type));
        int id = icons[0].Item.entityID;
        Click(icons[0].gameObject, PointerEventData.InputButton.Middle);
        // The favourite is saved under a key built from the item's entity id. For example, id 300
        // gives "Item_Favorite_300".
        Assert.True(SaveManager.Current.GetBool($"Item_Favorite_{id}"));

        // Its weapon tab shows the great sword unknown until it is unlocked.
        Click("WeaponTabButton", journal);
        UI_WeaponIcon[] weapons = journal.weaponContent.contentsContainer.GetComponentsInChildren<UI_WeaponIcon>();
        // Only weapons 0 and 1 have an entity, while three icons are listed, so the third one
        // stays without one.
        Assert.Equal(new[] { 0, 1 }, weapons.Where(w => w.Entity).Select(w => w.Entity.id));
        Assert.Equal(3, weapons.Length);

        // The combo tab lists the sets; a set selected shows its synergy's tiers.
        Click("ItemTabButton", journal);
        Click("ComboTab", journal);
        UI_JournalSetEffectIcon ember = journal.itemContent.contentsContainer_Combo.GetComponentsInChildren<UI_JournalSetEffectIcon>().Single(i => i.Category == "EMBER");
        // Selecting the icon through the event system, without a click, is what opens the synergy
        // tooltip.
        EventSystem.current.SetSelectedGameObject(ember.gameObject);
        UI_SynergyTooltip synergy = Panel<UI_SynergyTooltip>();
        Assert.True(synergy.IsOpened);
        Assert.Equal(ItemDatabase.FindItemCategory("EMBER").categoryName.ToString(), synergy.nameText.text);
        Assert.NotEqual("", synergy.effectText.text);

        Press("UI/Cancel");
        Assert.False(journal.IsOpened);
        // Closing the journal copies the favourite into preset 0's own key, and the preset then
        // lists one favourite icon.
        Assert.True(SaveManager.Current.GetBool($"Preset_0_Item_Favorite_{id}"));
        Assert.Single(preset.favoriteContentsZone.GetComponentsInChildren<UI_ItemIcon>());
        Assert.Empty(errors);
    }

    [Fact]
    public void EnemyHpBarShowsOverItOnceHitWithItsHpLeftAndGoesWithIt()
    {
        StartHost();
        Vector3 at = Player.transform.position;
        Type($"SUMMON_POS Slime {at.x + 1.2f} {at.y}");
        Tick(2);
        Unit_Slime slime = Object.FindObjectOfType<Unit_Slime>();
        // Stops the slime from moving so the sword swings stay aimed at it.
        slime.CanMove = false;
        UI_UnitHPBar bar = slime.HPBar;
        // The bar is hidden while the slime is at full HP.
        Assert.False(bar.gameObject.activeSelf);

        // The player's sword hits it.
        Player.GetComponent<WeaponControllerSimple>().EquipWeapon(false, 1);
        Tick(10);
        // Swings at most 20 times, stopping as soon as the slime's HP falls below its max.
        for (int i = 0; i < 20 && slime.hp >= slime.MaxHp; i++)
        {
            // Each swing aims at the slime's current screen position, taken from the game camera.
            Actions.FindAction("Player/Aim", true).SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(slime.transform.position));
            Actions.FindAction("Player/Fire", true).Press();
            Tick();
            Actions.FindAction("Player/Fire", true).Release();
        }
        Tick();
        Assert.True(slime.hp < slime.MaxHp);
        Assert.True(bar.gameObject.activeSelf);
        // The fill equals HP divided by max HP, to three decimals, and the bar sits at the slime's
        // position plus its offset.
        Assert.Equal(slime.hp / slime.MaxHp, bar.valueImage.fillAmount, 3);
        Assert.True(Vector3.Distance(slime.transform.position + bar.offset, bar.transform.position) < 0.01f);

        // Destroying the slime through Mirror's server takes its HP bar with it, so Unity's bool
        // conversion reads false.
        NetworkServer.Destroy(slime.gameObject);
        Tick(2);
        Assert.False(bar);
        Assert.Empty(errors);
    }

    // The player walks up to the object and presses the interaction key.
    static void InteractWith(Component target)
    {
        // Puts the player half a unit below the target and waits 10 ticks before pressing the
        // interaction action.
        Player.ReqSetPosition(target.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Player/Interactive");
    }

    [Fact]
    public void TimeStationAfterTheSixthChapterTeachesItselfOnceAndSetsTheHourThatIsSaved()
    {
        StartHost();
        Type("PROPSPAWN TimeControlStation");
        TimeControlProp station = Object.FindObjectOfType<TimeControlProp>();
        InteractWith(station);
        // Before the sixth chapter is won, interacting with the station opens no panel.
        Assert.False(Panel<UI_TimeControlPanel>().IsOpened);

        // Once the sixth chapter is won (and the early access's last word read) its tutorial comes up after three
        // free seconds.
        Type("SETDESTINYSWITCH Chapter6_Victory true");
        // A message box comes up first and has to be confirmed before the tutorial can open.
        TickUntil(() => Panel<UI_MessageBoxHolder>().IsOpened, 200);
        Click("ConfirmButton", Panel<UI_MessageBoxHolder>());
        UI_MessageBox_MultiImageYes tutorial = Panel<UI_MessageBox_MultiImageYes>();
        TickUntil(() => tutorial.IsOpened, 400);
        Assert.Equal(Loc._("TimeControl_TutorialTitle"), tutorial.titleText.text);
        // Its button is held until it fills.
        var hold = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        // Holds the confirm button down for 75 ticks, then releases it, so the hold completes.
        ExecuteEvents.Execute(tutorial.confirmButton.gameObject, hold, ExecuteEvents.pointerDownHandler);
        Tick(75);
        ExecuteEvents.Execute(tutorial.confirmButton.gameObject, hold, ExecuteEvents.pointerUpHandler);
        Tick();
        Assert.False(tutorial.IsOpened);
        // The flag's default is true, so false shows the tutorial was recorded as seen.
        Assert.False(SaveManager.Current.GetBool("TimeControlTutorial", true));

        InteractWith(station);
        UI_TimeControlPanel panel = Panel<UI_TimeControlPanel>();
        Assert.True(panel.IsOpened);
        // The slider opens at the world's current time.
        Assert.Equal(DungeonManager.Instance.timeInWorld, panel.timeSlider.value);
        // The dial turned to the evening sets the world's hour at once; closing keeps it in the save.
        panel.timeSlider.value = 0.25f;
        // Setting the slider value changes the world's time immediately, before the panel closes.
        Assert.Equal(0.25f, DungeonManager.Instance.timeInWorld);
        Press("UI/Cancel");
        Assert.False(panel.IsOpened);
        // 0.5 is used only if the key is missing, so reading 0.25 shows that closing saved the
        // value.
        Assert.Equal(0.25f, SaveManager.Current.GetFloat(UI_TimeControlPanel.SaveKey, 0.5f));
        Assert.Empty(errors);
    }

    [Fact]
    public void MirrorListsTheCostumesSkinsAndWearsABoughtOne()
    {
        StartHost();
        Type("PROPSPAWN CharacterMirror");
        InteractWith(Object.FindObjectOfType<ChatarcerCustomizer>());
        UI_CharacterCustomizationPanel panel = Panel<UI_CharacterCustomizationPanel>();
        Assert.True(panel.IsOpened);
        // The rabbit's free skin is worn; its blue one is not bought yet.
        Button Skin(string icon) => panel.listZone.GetComponentsInChildren<Button>().Single(b => b.transform.Find("Icon").GetComponent<Image>().sprite.name == icon);
        Assert.Equal(2, panel.listZone.childCount);
        Assert.True(Skin("Costume_PinkRabbit").transform.Find("Equipped").gameObject.activeSelf);
        // A skin that has not been bought is not interactable.
        Assert.False(Skin("Costume_PinkRabbit_Blue").IsInteractable());

        Press("UI/Cancel");
        Assert.False(panel.IsOpened);
        // After cancelling, UIManager holds no control stack.
        Assert.Null(UIManager.Instance.CurrentControlStack);
        Type("UNLOCKCOSTUMESKINALL");
        Tick(60);
        InteractWith(Object.FindObjectOfType<ChatarcerCustomizer>());
        Assert.True(panel.IsOpened);
        Click(Skin("Costume_PinkRabbit_Blue").gameObject);
        // The chosen skin is stored per costume, and the player's current skin updates with it.
        Assert.Equal("PinkRabbit_Blue", SaveManager.Current.GetString("PlayerCostume_CurrentSkin_PinkRabbit", ""));
        Assert.Equal("PinkRabbit_Blue", Player.currentCostumeSkin);
        Assert.True(Skin("Costume_PinkRabbit_Blue").transform.Find("Equipped").gameObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void ChatKeyOpensTheChatWhoseLineGoesToTheLogAndOverThePlayer()
    {
        StartHost();
        Press("Player/Chat");
        UI_ChatInput chat = Panel<UI_ChatInput>();
        Assert.True(chat.IsOpened);
        Assert.Equal(1f, chat.logViewer.backgroundGroup.alpha);

        // Padded text is submitted. The log is expected to show it trimmed after the player's name
        // and " : ", for example "Name : hello there".
        chat.inputField.text = "  hello there  ";
        ExecuteEvents.Execute(chat.inputField.gameObject, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler);
        Tick(2);
        Assert.False(chat.IsOpened);
        Assert.Equal(0f, chat.logViewer.backgroundGroup.alpha);
        Assert.Contains(chat.logViewer.logContent.GetComponentsInChildren<TMP_Text>(), t => t.text.Contains(PlayerName + " : hello there"));
        // A second text holding the trimmed line must exist outside the chat log, as the line
        // shown over the player.
        Assert.Contains(Object.FindObjectsOfType<TMP_Text>(), t => t.text == "hello there" && t.transform.parent != chat.logViewer.logContent);
        Assert.Empty(errors);
    }

    [Fact]
    public void JournalLoreTabListsTheLoreSeenUnderItsPlaceAndReadsIt()
    {
        StartHost();
        Type("PROPSPAWN TownMural");
        // Reads the mural once and closes the lore panel so the journal can list it.
        InteractWith(Object.FindObjectOfType<DialogProp>());
        Click("CloseButton", Panel<UI_LorePanel>());

        OpenJournal();
        UI_JournalPanel journal = Panel<UI_JournalPanel>();
        Click("LoreTabButton", journal);
        UI_JournalContent_Lore lore = journal.loreContent;
        // The places with lore seen (the town is always there), the town's chosen; its mural, not read yet.
        Assert.Equal(new[] { Loc._("LoreCategory_Town") },
            lore.locationIconContainer.GetComponentsInChildren<UI_JournalPanel_SearchOptionButton>().Select(b => b.text.text));
        UI_JournalPanel_LoreIcon mural = lore.loreIconContainer.GetComponentsInChildren<UI_JournalPanel_LoreIcon>().Single();
        Assert.Equal(Loc._("Lore_TownMural_Title"), mural.text.text);
        // The red dot marks lore that has not been read in the journal.
        Assert.True(mural.transform.Find("RedDot").gameObject.activeSelf);

        // Clicking the mural shows its description, clears the red dot and saves a read flag.
        Click(mural.gameObject);
        Assert.True(lore.loreInfo.activeSelf);
        Assert.Equal(Loc._("Lore_TownMural_Description"), lore.loreInfo_Description.text);
        Assert.False(mural.transform.Find("RedDot").gameObject.activeSelf);
        Assert.True(SaveManager.Current.GetBool("DialogProp_TownMural_Read"));
        Assert.Empty(errors);
    }

    [Fact]
    public void SignShowsItsMessageOverItWhileThePlayerStandsByIt()
    {
        StartHost();
        Type("PROPSPAWN TownSign");
        Sign sign = Object.FindObjectOfType<Sign>();
        UI_SignMessage message = Panel<UI_SignMessage>();
        // Only standing beside the sign is needed; no key is pressed before the message is
        // checked.
        Player.ReqSetPosition(sign.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Assert.True(message.IsOpened);
        // The {PLAYER_NAME} placeholder in the localized text is replaced with the player's name.
        Assert.Equal(Loc._("Sign_Town_Message").Replace("{PLAYER_NAME}", PlayerName), message.Message);
        Assert.True(message.transform.position.y > sign.transform.position.y + 1f);

        // Six units away from the sign closes the message.
        Player.ReqSetPosition(sign.transform.position + Vector3.down * 6f, true);
        Tick(10);
        Assert.False(message.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void CrossbowBarUnderThePlayerCountsItsAmmoAndFillsAsItReloads()
    {
        StartHost();
        WeaponControllerSimple weapons = Player.GetComponent<WeaponControllerSimple>();
        weapons.EquipWeapon(false, 4);
        Tick(10);
        // IsType fails unless the equipped weapon is a crossbow, and returns it cast.
        WeaponSimple_Crossbow crossbow = Assert.IsType<WeaponSimple_Crossbow>(weapons.currentWeapon);
        UI_ReloadBar bar = crossbow.GetComponentInChildren<UI_ReloadBar>();
        Assert.Equal(crossbow.ammoInCurrentMagazine.ToString(), bar.ammoText.text);
        Assert.False(bar.reloadRoot.activeSelf);

        // Fired empty, it reloads: the bar fills under the player.
        Actions.FindAction("Player/Fire", true).Press();
        TickUntil(() => crossbow.isReloading, 120);
        Actions.FindAction("Player/Fire", true).Release();
        Tick(30);
        Assert.Equal("0", bar.ammoText.text);
        Assert.True(bar.reloadRoot.activeSelf);
        // Thirty ticks into the reload the fill is strictly between 0.01 and 0.99, so it is
        // partial.
        Assert.InRange(bar.reloadImage.fillAmount, 0.01f, 0.99f);
        // The bar is expected 0.46875 units below the player, within 0.01.
        Assert.True(Vector3.Distance(Player.transform.position + new Vector3(0f, -0.46875f), bar.transform.position) < 0.01f);

        // Waits up to 240 ticks for the reload to finish, then one more tick for the bar to
        // refresh.
        TickUntil(() => !crossbow.isReloading, 240);
        Tick();
        Assert.Equal(crossbow.ammoInCurrentMagazine.ToString(), bar.ammoText.text);
        Assert.False(bar.reloadRoot.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void ShopRestockedWithSapphireOffersCharmsThePlayerBuysWithARightClick()
    {
        StartHost();
        // The run restarted in the first chapter begins in the town, where a merchant sets out a stall.
        Type("CHAPTER");
        // Picks the list entry whose label begins with "6 ", matching the race id checked below.
        Click(Panel<UI_MessageBox_List>().GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith("6 ")).gameObject);
        // Waits until the player exists, race 6 is running and the player is on the TheRabbittown
        // floor; ?. keeps a missing floor from throwing.
        TickUntil(() => Player && DungeonManager.Instance.raceId == 6 && DungeonManager.Instance.FindFloorByName("TheRabbittown")?.guid == Player.currentFloorGuid, 600);
        Type("SETCUSTOMSTAT REPLENISHMENT 1");
        Type("ADDSAPPHIRE 10");
        Type("UNLOCKALL");
        // Single requires exactly one merchant spawner; its spawned character is the merchant used
        // below.
        UnitAI_NewBasic merchant = Object.FindObjectsByType<MerchantSpawner>(FindObjectsSortMode.None).Single().spawner.SpawnedCharacter;
        // Adding the difference sets the player's money to exactly 2000.
        Player.AddMoney(2000 - Player.Money);
        InteractWith(merchant.MySafe);
        UI_ShopPanel shop = Panel<UI_ShopPanel>();
        Assert.True(shop.IsOpened);
        Assert.True(shop.replenishmentButton.activeSelf);

        // The first time, the restock is taught.
        UI_MessageBox_MultiImageYes tutorial = Panel<UI_MessageBox_MultiImageYes>();
        TickUntil(() => tutorial.IsOpened, 60);
        Assert.Equal(Loc._("TutorialMessageBoxTitle_Replenishment"), tutorial.titleText.text);
        var hold = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        ExecuteEvents.Execute(tutorial.confirmButton.gameObject, hold, ExecuteEvents.pointerDownHandler);
        Tick(75);
        ExecuteEvents.Execute(tutorial.confirmButton.gameObject, hold, ExecuteEvents.pointerUpHandler);
        Tick();

        // A restock costs 2 sapphires (the next 4) and lays out what the player has unlocked; a right click buys one.
        Click(shop.replenishmentButton);
        // The restock spends 2 of the 10 sapphires, leaving 8.
        Assert.Equal(8, Player.GetComponent<PlayerLocalDataStorage>().GetSapphire());
        UI_ReplenishmentIcon[] icons = shop.replenishmentZone.GetComponentsInChildren<UI_ReplenishmentIcon>();
        // There is one icon for each of the merchant's replenishment entries.
        Assert.Equal(merchant.replenishments.Count, icons.Length);
        Assert.NotEmpty(icons);
        Assert.Equal("4", shop.replenishmentCostText.text);
        int money = Player.Money;
        int bought = icons[0].Entity.id;
        // A right click asks for confirmation, and the Yes button in the message box completes the
        // purchase.
        Click(icons[0].gameObject, PointerEventData.InputButton.Right);
        Click("YesButton", Panel<UI_MessageBoxHolder>());
        Tick(2);
        Assert.True(merchant.replenishments[0].purchased);
        // The bought entry is marked purchased, and its first icon shows the sold-out mark.
        Assert.True(shop.replenishmentZone.GetComponentsInChildren<UI_ReplenishmentIcon>()[0].soldOutMark.activeSelf);
        Assert.True(Player.Money < money);
        Assert.Contains(Player.Inventory.inventoryMatrix.Values, i => i.EntityID == bought);
        Assert.Empty(errors);
    }

    [Fact]
    public void StatsPanelShowsTheCrossbowsOwnStatsWhileItIsHeld()
    {
        StartHost();
        Press("Player/OpenStatsPanel");
        UI_StatsPanel panel = Panel<UI_StatsPanel>();
        Assert.True(panel.IsOpened);
        // The stats panel has a single weapon category, hidden while no crossbow is held.
        UI_StatsWeaponCategory crossbowStats = panel.weaponCategories.Single();
        Assert.False(crossbowStats.gameObject.activeSelf);
        Press("UI/Cancel");

        Player.GetComponent<WeaponControllerSimple>().EquipWeapon(false, 4);
        Tick(10);
        // Adds 2 to the crossbow's ammo stat before the panel is reopened.
        Type("SETCUSTOMSTAT CROSSBOWAMMO 2");
        Press("Player/OpenStatsPanel");
        Assert.True(crossbowStats.gameObject.activeSelf);
        // Its magazine (6 and the 2 more), spare magazines, and shots a second (one each 0.08 s).
        Assert.Equal(new[] { "8", "1", "12.5", "100%" }, crossbowStats.childs.Select(c => c.statusValueText.text));
        Assert.Empty(errors);
    }

    [Fact]
    public void StatsPanelShowsASynergysStatsWhileItsComboIsOn()
    {
        StartHost();
        // Two ember charms (Fury, Cinder) picked up into the bag make the ember combo.
        Player.Inventory.AddItemAtPosition(new ItemMetadata(11, 300, (sbyte)1), new ItemPosition(1, 1));
        Player.Inventory.AddItemAtPosition(new ItemMetadata(12, 312, (sbyte)1), new ItemPosition(3, 1));
        Tick();
        Press("Player/OpenStatsPanel");
        UI_StatsCategory ember = Panel<UI_StatsPanel>().categories.Single();
        Assert.True(ember.gameObject.activeSelf);
        // Its +5 final damage.
        Assert.Equal("5", ember.childs.Single().statusValueText.text.TrimStart('+'));
        Press("UI/Cancel");

        // Throwing out the charm at (3, 1) leaves a single ember charm, which turns the combo off.
        Player.Inventory.ThrowItem(3, 1, Vector3.zero);
        Tick();
        Press("Player/OpenStatsPanel");
        Assert.False(ember.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void SecondChapterCompleteTeachesHardModeOnceOutsideTheDungeon()
    {
        StartHost();
        Type("SETDESTINYSWITCH Chapter2Complete true");
        UI_MessageBox_MultiImageYes tutorial = Panel<UI_MessageBox_MultiImageYes>();
        TickUntil(() => tutorial.IsOpened, 400);
        Assert.Equal(Loc._("TutorialMessageBoxTitle_HardMode"), tutorial.titleText.text);
        Assert.Contains(tutorial.panelZone.GetComponentsInChildren<TMP_Text>(), t => t.text == Loc._("Tutorial_HardMode_01"));
        var hold = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        ExecuteEvents.Execute(tutorial.confirmButton.gameObject, hold, ExecuteEvents.pointerDownHandler);
        Tick(75);
        ExecuteEvents.Execute(tutorial.confirmButton.gameObject, hold, ExecuteEvents.pointerUpHandler);
        Tick();
        Assert.False(tutorial.IsOpened);
        // Passing the tutorial sets its flag to true, and 400 more ticks pass without it
        // reopening.
        Assert.True(SaveManager.Current.GetBool("HardModeUnlockTutorial"));
        Tick(400);
        Assert.False(tutorial.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void BurnStacksTheAttackerLaidShowOverTheTargetUntilTheBurnEnds()
    {
        StartHost();
        Type($"SUMMON_POS Slime {Player.transform.position.x + 3} {Player.transform.position.y}");
        Tick(2);
        Unit_Slime slime = Object.FindObjectOfType<Unit_Slime>();
        slime.CanMove = false;
        // The player's fire sets it burning, twice (a burn stacks to two).
        slime.ApplyDebuff(UnitDatabase.GetDebuff("BURN"), Player);
        Tick();
        // Single fails unless exactly one stack display exists.
        UI_BuffStack stack = Object.FindObjectsOfType<UI_BuffStack>().Single();
        Assert.Equal("1", stack.stackText.text);
        slime.ApplyDebuff(UnitDatabase.GetDebuff("BURN"), Player);
        Tick();
        Assert.Equal("2", stack.stackText.text);
        // The stack display's parent stays at the slime's position, within 0.01.
        Assert.True(Vector2.Distance(slime.transform.position, stack.transform.parent.position) < 0.01f);

        // Waits up to 1200 ticks, 20 seconds at 60 per second, for the stack display to be
        // destroyed.
        TickUntil(() => !stack, 60 * 20);
        Assert.False(stack);
        Assert.Empty(errors);
    }

    [Fact]
    public void JournalLoreTabKeepsTheTutorialsSeenToReadAgainPageByPage()
    {
        StartHost();
        // The magic tutorial was seen (closing it records that).
        SaveManager.Current.SetBool("MagicTutorial_New", false);
        OpenJournal();
        UI_JournalPanel journal = Panel<UI_JournalPanel>();
        Click("LoreTabButton", journal);
        UI_JournalContent_Lore lore = journal.loreContent;
        // The tutorials come first among the places; chosen, they list the ones seen.
        UI_JournalPanel_SearchOptionButton tutorials = lore.locationIconContainer.GetComponentsInChildren<UI_JournalPanel_SearchOptionButton>().First();
        Assert.Equal(Loc._("UI_JournalLore_TutorialCategory"), tutorials.text.text);
        Click(tutorials.gameObject);
        UI_JournalPanel_TutorialIcon magic = lore.loreIconContainer.GetComponentsInChildren<UI_JournalPanel_TutorialIcon>().Single();
        // The red dot marks a tutorial not yet reread in the journal.
        Assert.True(magic.transform.Find("RedDot").gameObject.activeSelf);

        Click(magic.gameObject);
        UI_TutorialViewer viewer = lore.GetComponentInChildren<UI_TutorialViewer>();
        Assert.Equal(Loc._("TutorialMessageBoxTitle_Magic"), viewer.titleText.text);
        // The viewer opens on page one of two and clears the red dot.
        Assert.Equal("1/2", viewer.pageText.text);
        Assert.False(magic.transform.Find("RedDot").gameObject.activeSelf);
        // The next button moves the viewer to page two, which shows the second page's text.
        Click(viewer.nextButton.gameObject);
        Assert.Equal("2/2", viewer.pageText.text);
        Assert.Equal(Loc._("Tutorial_Magic_02"), viewer.textZone.GetComponentInChildren<TMP_Text>().text);
        Assert.Empty(errors);
    }
}
