using System;
using System.IO;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The dev command line's commands as a player types them into UI_DevCommandlinePanel (its input field
/// submitted, as the start does) on a hosted game: what each group changes on the player, what it spawns,
/// the panels it opens and what it keeps in the save.
/// </summary>
public class DevCommandTests : GameTest
{
    static void Click(string buttonName)
    {
        Button button = UnityEngine.Object.FindObjectsOfType<Button>().First(b => b.name == buttonName && b.IsInteractable());
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Tick();
    }

    [Fact]
    public void ProgressCommandsRaiseThePlayersLevelPointsAndPurse()
    {
        StartHost();
        LevelController level = Player.GetComponent<LevelController>();
        PlayerLocalDataStorage local = Player.GetComponent<PlayerLocalDataStorage>();

        Type("ADDEXP 900");
        Type("ADDSAPPHIRE 5");
        Type("ADDMAXDICE 2");
        Type("ADDPASSIVEPOINT 2");
        Type("SETCUSTOMSTAT TEST 3");

        // 800 experience makes level 2, whose reward waits as a sephirite in the level-up queue.
        Assert.Equal((2, 900), (level.currentLevel, level.currentExp));
        Assert.Single(level.levelUpQueue);
        Assert.Equal(5, local.sapphire);
        Assert.Equal(5, SaveManager.Current.GetInt("Sapphire", 0));
        Assert.Equal((2, 2), (Player.maxRerollDice, Player.rerollDice));
        Assert.Equal(2, Player.maxPassivePoint);
        Assert.Equal(3, Player.GetCustomStatUnsafe("TEST"));
        Assert.Empty(errors);
    }

    [Fact]
    public void InventoryCommandsAddItemsStorageAndKeys()
    {
        StartHost();
        GridInventory inventory = Player.Inventory;
        int storage = inventory.CurrentInventoryStorage;

        Type("ADDITEM 0 2");
        Type("ADDPOTIONSTORAGE");
        Type("ADDINVENTORYSTORAGE 2");
        Type("ADDKEY GateKey");

        Assert.Equal((0, 2), inventory.inventoryMatrix.Values.Select(i => (i.EntityID, (int)i.Quantity)).Single());
        Assert.Equal(1, inventory.numberOfPotionStorage);
        Assert.Equal(storage + 2, inventory.CurrentInventoryStorage);
        Assert.True(Player.GetComponent<KeyStorage>().HasKey("GateKey"));
        Assert.Empty(errors);
    }

    [Fact]
    public void CombatStateCommandsStunSnareBurnAndShieldThePlayer()
    {
        StartHost();

        Type("TGM");
        Assert.True(Player.IsLifeInvincibleApplied);
        Type("TGM");
        Assert.False(Player.IsLifeInvincibleApplied);
        Type("STUN");
        Assert.True(Player.isInStun);
        Type("SNARE_START");
        Assert.True(Player.isSnared);
        Assert.NotNull(Player.transform.Find("Snare(Clone)"));
        Type("SNARE_STOP");
        Assert.False(Player.isSnared);
        Assert.Null(Player.transform.Find("Snare(Clone)"));
        Type("DEBUFFTEST");
        Assert.Equal("BURN", Player.Debuffs.Single().ID);
        Assert.Empty(errors);
    }

    [Fact]
    public void SpawnCommandsPutUnitsAndPropsIntoTheFloor()
    {
        StartHost();

        Type("SUMMON Slime 2");
        Type("PROPSPAWN MoneyChest");
        Tick(10);

        Unit_Slime[] slimes = UnityEngine.Object.FindObjectsOfType<Unit_Slime>();
        Assert.Equal(2, slimes.Length);
        // Each finds a free spot on the ring two units around the player.
        Assert.All(slimes, s => Assert.InRange(Vector2.Distance(s.transform.position, Player.transform.position), 1.5f, 2.5f));
        Assert.Contains(NetworkServer.spawned.Values, i => i.name.StartsWith("MoneyChest"));
        Assert.Empty(errors);
    }

    [Fact]
    public void MiracleSelectorOffersMiraclesAndGrantsTheChosenOne()
    {
        StartHost();

        Type("MIRACLE");
        Tick(10);
        Press("Interactive");
        UI_MiraclePanel panel = UIManager.Instance.GetElement<UI_MiraclePanel>();
        Assert.True(panel.IsOpened);
        UI_MiracleElement[] offered = panel.GetComponentsInChildren<UI_MiracleElement>();
        Assert.Equal(3, offered.Length);
        // (Which three are offered is random.)
        UI_MiracleElement chosen = offered[0];
        ExecuteEvents.Execute(chosen.button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Tick();
        Click("YesButton");

        MiracleController miracles = Player.GetComponent<MiracleController>();
        Assert.Equal(chosen.titleText.text, MiracleDatabase.FindMiracle(miracles.miracles.Single().id).Name);
        Assert.False(panel.IsOpened);
        // The selector's fruit is taken; pressing again offers nothing.
        Assert.False(UnityEngine.Object.FindObjectOfType<MiracleSelector2>().fruitObj.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void PassiveCommandsGivePointsThatThePanelSpends()
    {
        StartHost();
        // The tutorial box listens to the submit of the scene's UI input module.
        InputAction submit = Actions.FindAction("UI/Submit", true);
        float maxHp = Player.MaxHp;

        Type("ADDPASSIVEPOINT 2");
        Type("PASSIVE");
        Tick(30);
        // The first time, a tutorial box comes up over the panel; holding submit confirms it.
        UI_MessageBoxHolder box = UIManager.Instance.GetElement<UI_MessageBoxHolder>();
        Assert.True(box.IsOpened);
        submit.Press();
        Tick(70);
        submit.Release();
        Tick();
        Assert.False(box.IsOpened);
        UI_PassivePanel panel = UIManager.Instance.GetElement<UI_PassivePanel>();
        Click("add1ButtonImage");
        Tick(2);

        Assert.True(panel.IsOpened);
        Assert.Equal(maxHp + 5, Player.MaxHp);
        Assert.Equal("1", panel.pointText.text);
        Assert.False(SaveManager.Current.GetBool("TalentTutorial2", true));
        // Closing the panel keeps the points in the profile.
        panel.Close();
        TickUntil(() => SaveManager.IsSaving == SaveManager.ESaveState.None, 600);
        Assert.Equal(1, SaveManager.Current.GetInt("PassivePoint_" + PassiveDatabase.GetAll().First(p => Player.GetPassiveStat(p.id) == 1).id, 0));

        // The panel's reset button gives the spent point back.
        Type("PASSIVE");
        Click("ResetButton");
        Tick(2);
        Assert.Equal(maxHp, Player.MaxHp);
        Assert.Equal("2", panel.pointText.text);
        Assert.Empty(errors);
    }

    [Theory]
    [InlineData("TELEPORT", typeof(UI_TeleportPanel))]
    [InlineData("COSTUME", typeof(UI_CostumePanel))]
    [InlineData("TREESHOP", typeof(UI_TreeShopPanel))]
    [InlineData("WEAPONENHANCEMENT", typeof(UI_WeaponEnhancementPanel))]
    [InlineData("DESTINYBOOK", typeof(UI_DestinyBookPanel))]
    [InlineData("RESETALLACHIEVEMENT", typeof(UI_MessageBoxHolder))]
    public void PanelCommandsOpenTheirPanel(string command, Type panelType)
    {
        StartHost();

        Type(command);
        Tick(30);

        UIBase panel = (UIBase)UnityEngine.Object.FindObjectsOfType(panelType, true).Single();
        Assert.True(panel.IsOpened);
        Assert.Contains(UIManager.Instance.AllControlStack, stack => stack.Contains(panel));
        Assert.Empty(errors);
    }

    [Fact]
    public void ChapterCommandListsTheChaptersAndRestartsInTheChosenOne()
    {
        StartHost();

        Type("CHAPTER");
        UI_MessageBox_List list = UIManager.Instance.GetElement<UI_MessageBox_List>();
        string[] shown = list.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<TMPro.TMP_Text>().text).ToArray();
        Assert.Equal(new[] { "0 : Race_0_Prologue", "6 : Race_6_Chapter1", "7 : Race_7_Chapter1_AfterFirstDeath", "9 : Race_9_Chapter2",
            "12 : Race_12_Chapter3_Ending", "13 : Race_13_Chapter3" }, shown);
        string firstRun = Player.currentFloorGuid;
        Click("ListButton(Clone)");
        TickUntil(() => Player && !string.IsNullOrEmpty(Player.currentFloorGuid) && Player.currentFloorGuid != firstRun, 600);

        // The run starts over with the same player, back on the first floor.
        Assert.NotNull(Player);
        Assert.Equal("Prologue_Start", GameCamera.Instance.CurrentSeeingFloor.name.Replace("(Clone)", ""));
        Assert.Empty(errors);
    }

    [Fact]
    public void SaveCommandsKeepSwitchesAndBackUpTheSave()
    {
        StartHost();

        Type("SETSWITCH DevSwitch true");
        Type("SETDESTINYSWITCH DevDestiny true");
        Type("UNLOCKALLWEAPON");
        Type("SAVE");
        TickUntil(() => SaveManager.IsSaving == SaveManager.ESaveState.None, 600);
        Type("SAVEBACKUP");

        Assert.True(SwitchManager.GetSwitch("DevSwitch", false));
        Assert.True(SwitchManager.GetDestinySwitch("DevDestiny", false));
        Assert.True(SwitchManager.GetDestinySwitch("KatanaUnlocked", false));
        string[] backups = Directory.GetFiles(SaveData.CommonPath, SaveManager.Binded + "*_DEVCOMMAND.sav");
        Array.ForEach(backups, File.Delete);
        Assert.Equal(2, backups.Length);
        Assert.Empty(errors);
    }

    // A Hangul syllable with a compound final consonant is four keys of a Korean keyboard; the command line reads
    // them for its suggestions as it does any other text.
    [Fact]
    public void HangulSyllableWithACompoundFinalIsTypedIntoTheCommandLine()
    {
        StartHost();
        Type("닭");
        Assert.Empty(errors);
    }
}
