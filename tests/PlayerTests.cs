using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// The player's own jobs on the run's first floor, driven through the input actions the scene's PlayerInput
/// holds, as a player's keys and mouse drive them.
/// </summary>
public class PlayerTests : GameTest
{
    static InputAction Action(string name) => Actions.FindAction("Player/" + name, true);

    // Walking goes at the avatar's move speed, a dash tap carries it at the dash's speed for the dash's time,
    // held dash makes it run faster, and the floor's wall stops it.
    [Fact]
    public void PlayerWalksDashesRunsAndStopsAtTheWall()
    {
        StartHost();
        PlayerAvatar player = Player;
        CharacterDash dash = player.GetComponent<CharacterDash>();
        Vector3 start = player.transform.position;

        Action("Move").SetValue(new Vector2(1, 0));
        Tick(60);
        Assert.InRange(player.transform.position.x - start.x, player.moveSpeed * 0.95f, player.moveSpeed * 1.05f);
        Assert.Equal(start.y, player.transform.position.y, 3);

        float x = player.transform.position.x;
        Press("Dash");
        Tick(10);
        float dashed = dash.dashSpeed * dash.dashTime;
        Assert.InRange(player.transform.position.x - x, dashed * 0.9f, dashed * 1.1f);

        // Back the other way with dash held: after the run's countdown the avatar runs.
        Tick(60);
        Action("Move").SetValue(new Vector2(-1, 0));
        Action("Dash").Press();
        Tick(30);
        x = player.transform.position.x;
        Tick(30);
        float runSpeed = player.moveSpeed * player.runSpeedMultiplier;
        Assert.True(player.IsRunning);
        Assert.InRange((x - player.transform.position.x) * 2f, runSpeed * 0.95f, runSpeed * 1.05f);

        // Prologue_Start's left wall stands at x = -12; the body (radius 0.3) stops against it.
        Tick(240);
        Assert.InRange(player.transform.position.x, -12f + 0.25f, -12f + 0.35f);
        Action("Dash").Release();
        Action("Move").SetValue(Vector2.zero);
    }

    // Held, Fire swings again as each swing ends (the sword's controller plays a swing whose events begin it, strike
    // and end it): the avatar stands while it swings, and the slime (30 HP) takes a hit (20) from each and dies on the
    // second.
    [Fact]
    public void HeldFireSwingsAgainAsEachSwingEnds()
    {
        StartHost();
        PlayerAvatar player = Player;
        WeaponControllerSimple weapons = player.GetComponent<WeaponControllerSimple>();
        weapons.EquipWeapon(false, 1);
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(1.2f, 0));
        AimAt(slime, 10);

        Action("Fire").Press();
        AimAt(slime, 2);
        Assert.NotEqual(-1, weapons.currentWeaponSwing);
        float y = player.transform.position.y;
        Action("Move").SetValue(new Vector2(0, 1));
        AimAt(slime, 10);
        Assert.Equal(y, player.transform.position.y, 3);
        Assert.Equal(slime.MaxHp - player.GetCustomStatUnsafe("PHYSICALDAMAGE"), slime.hp);

        Action("Move").SetValue(Vector2.zero);
        AimAt(slime, 30);
        Assert.True(slime.IsDead);
        Action("Fire").Release();
        Tick(30);
        Assert.Equal(-1, weapons.currentWeaponSwing);
        Assert.Equal(0, player.blockMoveByInput);
        Assert.Empty(errors);
    }

    // A magic charm in the inventory takes a cast slot and charges over its magic's cooldown (the fire ball's 3 s);
    // its key then casts it at what the mouse aims at through the controller's cast and fire states: the avatar
    // stands while casting, the fire ball costs its 20 MP and hits the slime for 16, and the cast ends.
    [Fact]
    public void QuickCastKeyCastsTheMagicCharmAtTheSlimeAimedAt()
    {
        StartHost();
        PlayerAvatar player = Player;
        // A player who has seen the magic tutorial (its message box would take the keys).
        SaveManager.Current.SetBool("MagicTutorial_New", false);
        // The project's quick cast key 1.
        InputAction quickCast = Actions.FindAction("Magic_Keyboard/QuickCast1", true);
        WeaponControllerSimple weapons = player.GetComponent<WeaponControllerSimple>();
        weapons.EquipWeapon(false, 1);
        player.Inventory.AddItem(new ItemMetadata(ItemDatabase.GenerateInstanceID(new System.Random(1)), 302, (sbyte)1));
        UnitAvatar slime = RootedSlime(player.transform.position + new Vector3(3f, 0));
        Tick(190);
        Assert.Equal(QuickSlotType.Magic, player.GetComponent<IntegratedActionController>().quickSlots[0].Type);
        AimAt(slime, 10);

        quickCast.Press();
        Tick(10);
        Assert.True(weapons.IsCastAnimationRunning);
        Assert.Equal(1, player.blockMoveByInput);
        Assert.Equal(player.MaxMp, player.MP);
        quickCast.Release();
        Tick(10);
        Assert.Equal(player.MaxMp - 20, player.MP);
        Tick(20);
        Assert.Equal(slime.MaxHp - 16f, slime.hp);
        Assert.False(weapons.IsCastAnimationRunning);
        Assert.Equal(0, player.blockMoveByInput);
        Assert.Empty(errors);
    }

    // A level-up (ADDEXP) heals 5% and, with the shrine orb's status (a row every second level), adds an inventory
    // row; the level-up panel's button opens the level's sephirite. A reroll spends a die and changes the offer;
    // a right-click takes a reward into the inventory, which uses the level's reward up and closes the panel.
    [Fact]
    public void LevelUpRewardIsRerolledAndTakenIntoTheInventory()
    {
        StartHost(SeenRewardTutorials);
        PlayerAvatar player = Player;
        LevelController level = player.GetComponent<LevelController>();
        StatusInstance shrineOrb = StatusDatabase.CreateStatusEntity("LEVEL_UP_INVENTORY_SLOT/3");
        shrineOrb.SetTarget(player);
        shrineOrb.ApplyStatus(true);
        int storage = player.Inventory.CurrentInventoryStorage;
        player.Networkhp = 50;

        Type("ADDEXP 900");
        Assert.Equal(55f, player.hp);
        Assert.Equal(storage + 1, player.Inventory.CurrentInventoryStorage);
        UI_LevelUpPanel levelUp = UIManager.Instance.GetElement<UI_LevelUpPanel>();
        Assert.True(GameStart.Click(levelUp.openRewardButton));
        UI_SephiriteRewardPanel panel = OpenedRewards();

        Type("ADDDICE 1");
        int[] offer = panel.sephirite.Rewards.Select(r => r.entityID).ToArray();
        Assert.True(GameStart.Click(GameStart.ButtonOf<UI_SephiriteRewardPanel>("RerollButton")));
        Tick(2);
        Assert.Equal(0, player.rerollDice);
        Assert.NotEqual(offer, panel.sephirite.Rewards.Select(r => r.entityID).ToArray());
        Assert.Equal(panel.sephirite.Rewards.Count, panel.GetComponentsInChildren<UI_SephiriteRewardElement>().Length);

        ItemEntity taken = ItemDatabase.FindItemById(panel.sephirite.Rewards[0].entityID);
        ExecuteEvents.Execute(panel.GetComponentsInChildren<UI_SephiriteRewardElement>()[0].gameObject,
            new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right }, ExecuteEvents.pointerClickHandler);
        Tick(2);
        Assert.False(panel.IsOpened);
        Assert.Empty(level.levelUpQueue);
        Assert.True(player.Inventory.HasItem(taken, out _, out _, out _));
        Assert.Empty(errors);
    }

    // Once the level-up panel has gone, the use-item key opens the waiting reward out of battle; skipping it (and
    // saying yes) takes nothing and closes the panel.
    [Fact]
    public void UseItemKeyOpensTheWaitingRewardWhichCanBeSkipped()
    {
        StartHost(SeenRewardTutorials);
        LevelController level = Player.GetComponent<LevelController>();
        Type("ADDEXP 900");
        TickUntil(() => !UIManager.Instance.GetElement<UI_LevelUpPanel>().IsOpened, 300);

        Press("Player/UseItem");
        UI_SephiriteRewardPanel panel = OpenedRewards();
        Assert.True(GameStart.Click(GameStart.ButtonOf<UI_SephiriteRewardPanel>("SkipSelectButton")));
        Assert.True(GameStart.Click(GameStart.ButtonOf<UI_MessageBoxHolder>("YesButton")));
        Tick(2);
        Assert.False(panel.IsOpened);
        Assert.Empty(level.levelUpQueue);
        Assert.Empty(Player.Inventory.inventoryMatrix.Values.Where(item => item != null));
        Assert.Empty(errors);
    }

    // A profile that has seen the first sephirite's and the first die's tutorials (their message boxes would take
    // the keys).
    static void SeenRewardTutorials()
    {
        SaveManager.Current.SetBool("SephiriteOpenVeryFirst", false);
        SaveManager.Current.SetBool("RerollDiceTutorial", false);
    }

    // The sephirite reward panel once its opening has played and its rewards can be taken.
    static UI_SephiriteRewardPanel OpenedRewards()
    {
        UI_SephiriteRewardPanel panel = UIManager.Instance.GetElement<UI_SephiriteRewardPanel>();
        Assert.True(panel.IsOpened);
        TickUntil(() => panel.rewardsGroupInteractable, 600);
        Assert.True(panel.rewardsGroupInteractable);
        Assert.Equal(panel.sephirite.Rewards.Count, panel.GetComponentsInChildren<UI_SephiriteRewardElement>().Length);
        return panel;
    }

    // A slime held where it stands, as a root holds it, so it does not walk into the player.
    UnitAvatar RootedSlime(Vector3 position)
    {
        UnitAvatar slime = AvatarSpawnDatabase.Find("Slime").Spawn(0, position, null);
        NetworkServer.Spawn(slime.gameObject);
        slime.CanMove = false;
        Tick(2);
        return slime;
    }

    // The mouse stays on the unit for the frames given, as the avatar and the camera move.
    void AimAt(UnitAvatar unit, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            Action("Aim").SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(unit.transform.position));
            Tick(1);
        }
    }

    // A scroll in the quick slot is read with the use key: the player's scroll clip reads it out and one is used up;
    // the scroll of insight sets a jar where the player aims, whose breaking gives experience.
    [Fact]
    public void ScrollInTheQuickSlotIsReadOutAndUsedUp()
    {
        StartHost();
        // Armed, the player aims where the pointer is.
        Type("ADDWEAPON 1");
        Type("ADDITEM 100 2");
        LevelController level = Player.GetComponent<LevelController>();
        int exp = level.currentExp;
        UI_CurrentQuickSlotHUD slot = UIManager.Instance.GetElement<UI_CurrentQuickSlotHUD>();
        Assert.Equal("2", slot.quantityText.text);
        Vector3 aimed = Player.transform.position + new Vector3(2f, 0f);
        for (int i = 0; i < 10; i++)
        {
            Action("Aim").SetValue((Vector2)GameCamera.Instance.Camera.WorldToScreenPoint(aimed));
            Tick(1);
        }

        Press("UseItem");
        Tick(60);

        Assert.Equal("1", slot.quantityText.text);
        Assert.Null(Player.GetComponentInChildren<WieldingScroll>());
        BreakableProp jar = Object.FindObjectsByType<BreakableProp>(FindObjectsSortMode.None).Single(p => p.name.StartsWith("InsightJar"));
        // Where the pointer is (the camera still settling a little).
        Assert.InRange(Vector3.Distance(aimed, jar.transform.position), 0f, 0.5f);
        jar.ApplyDamage(DamageInstance.GetDamage(Player, "PlayerTest", jar.transform.position, -1L, 100f));
        TickUntil(() => level.currentExp > exp, 600);
        Assert.Equal(exp + 100, level.currentExp);
        Assert.Empty(errors);
    }

    // The pad drives the player again after the keyboard did: each device's use switches to its own scheme.
    [Fact]
    public void PadDrivesThePlayerAgainAfterTheKeyboard()
    {
        StartHost();
        Assert.True(GameStart.Press("Player/Dash", true));
        Press("Player/Reload");
        Assert.True(ControlsChangeHandler.Current.IsUsingKeyboardAndMouse);
        // The pad's next-tab button, the first pad input since the key, steps a charm tooltip's level preview.
        UI_ItemIcon icon = Object.Instantiate(Resources.Load<UI_ItemIcon>("UI/ItemIcon"), UIManager.Instance.roots.Single(r => r && r.name == "PanelRoot").transform);
        icon.SetItem(new ItemMetadata(302, 302, 1));
        EventSystem.current.SetSelectedGameObject(icon.gameObject);
        Tick();
        TMPro.TMP_Text cost = UIManager.Instance.GetElement<UI_CharmTooltip>().GetComponentsInChildren<TMPro.TMP_Text>().First(t => t.name == "MpCost");
        string before = cost.text;
        Assert.True(GameStart.Press("UI/NextTab", true));
        Assert.Equal("Gamepad", ControlsChangeHandler.Current.CurrentControlScheme);
        Assert.NotEqual(before, cost.text);
        Assert.Empty(errors);
    }

    // One press of the next-quick-slot key steps one slot, from the potion to the scroll, which the use key reads.
    [Fact]
    public void NextQuickSlotKeyStepsToTheScrollThatTheUseKeyReads()
    {
        StartHost();
        Type("ADDITEM 0 1");
        Type("ADDITEM 100 1");
        Press("Player/SelectNextQuickSlotItem");
        Press("Player/UseItem");
        Tick(60);
        Assert.Single(Object.FindObjectsByType<BreakableProp>(FindObjectsSortMode.None), p => p.name.StartsWith("InsightJar"));
        Assert.Empty(errors);
    }
}
