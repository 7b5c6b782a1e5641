/*
 * Checks each HUD element that the host's player is bound to by reading its widgets after changing
 * game state. State is changed with typed dev commands, with input actions pressed or set, and
 * with direct calls on the player's components. Each test starts a host, fetches elements by type
 * through Hud, and ticks so the elements' update code runs. It then compares texts, alphas, fill
 * amounts, sizes and positions against the model values they mirror. Several tests tick past a
 * timer to confirm that a shown element hides again, and every test ends by asserting that no
 * errors were logged.
 */
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// The HUD elements of the run's scene (data/Scenes/Game/21_HUDRoot, 23_WorldRoot) on a hosted game: UIManager
/// hands them the host's player when it spawns, and each shows what the game's code then puts in it.
/// </summary>
public class HudElementTests : GameTest
{
    /// <summary>
    /// Looks up the HUD element of type T that UIManager holds, for example Hud&lt;UI_DashBar&gt;()
    /// for the dash bar.
    /// </summary>
    static T Hud<T>() where T : class => UIManager.Instance.GetElement<T>();

    [Fact]
    public void MoneyAndExperienceShowWhatTheDevCommandsGive()
    {
        StartHost();
        UI_MoneyIndicator money = Hud<UI_MoneyIndicator>();
        UI_ExpBar exp = Hud<UI_ExpBar>();
        LevelController level = Player.GetComponent<LevelController>();
        // no money yet: the counter is hidden
        Assert.Equal(0f, money.GetComponent<CanvasGroup>().alpha);

        // Both commands run before a single tick, so one update has to reflect both values.
        Type("ADDMONEY 150");
        Type("ADDEXP 300");
        Tick();

        // The value is shown as a bare integer, with no decimals or separators.
        Assert.Equal("150", money.valueText.text);
        Assert.Equal(1f, money.GetComponent<CanvasGroup>().alpha);
        // Checking that the ratio is strictly between 0 and 1 rules out an empty or full bar
        // matching by coincidence.
        Assert.True(level.Ratio > 0f && level.Ratio < 1f);
        Assert.Equal(level.Ratio, exp.currentExpImage.fillAmount, 3);
        Assert.Empty(errors);
    }

    [Fact]
    public void CastSpendsMpOnTheBarsAndCastModeShowsOnTheSkillBar()
    {
        StartHost();
        PlayerAvatar player = Player;
        SaveManager.Current.SetBool("MagicTutorial_New", false);
        // The true argument makes FindAction throw if the action is missing, instead of returning
        // null.
        InputAction quickCast = Actions.FindAction("Magic_Keyboard/QuickCast1", true);
        quickCast.Enable();
        player.GetComponent<WeaponControllerSimple>().EquipWeapon(false, 1);
        // the fire ball charm takes cast slot 0 and charges over its cooldown
        player.Inventory.AddItem(new ItemMetadata(ItemDatabase.GenerateInstanceID(new System.Random(1)), 302, (sbyte)1));
        Tick(190);
        UI_MpBar bar = Hud<UI_PlayerMP>().mpBar;
        UI_MiniMPBar mini = Hud<UI_MiniMPBar>();
        UI_SkillQuickSlotBar slots = Hud<UI_SkillQuickSlotBar>();
        Assert.Equal($"{player.MaxMp}/{player.MaxMp}", bar.valueText.text);
        Assert.Equal(0f, mini.group.alpha);

        // The key is held for 10 ticks and then released, and the cast is read after both.
        quickCast.Press();
        Tick(10);
        quickCast.Release();
        Tick(10);

        // One cast costs 20 MP. For example, with MaxMp 100 this expects MP 80, the text "80/100"
        // and a fill of 0.8.
        Assert.Equal(player.MaxMp - 20, player.MP);
        Assert.Equal($"{player.MaxMp - 20}/{player.MaxMp}", bar.valueText.text);
        Assert.Equal((player.MaxMp - 20) / (float)player.MaxMp, bar.valueImage.fillAmount, 3);
        // the small bar shows on spending, then hides after its time
        Assert.Equal(1f, mini.group.alpha);
        // The mini bar mirrors the main bar's fill to three decimals.
        Assert.Equal(bar.valueImage.fillAmount, mini.valueImage.fillAmount, 3);
        Tick(60);
        Assert.Equal(0f, mini.group.alpha);

        // the cast mode key held shows the skill bar's cast mode, let go hides it
        InputAction castMode = Actions.FindAction("Player/ActivateCastMode", true);
        // Each state is read after two ticks, both while the key is held and after it is released.
        castMode.Press();
        Tick(2);
        Assert.True(slots.IsCastMode && slots.castModeObject.activeSelf);
        Assert.Equal(1f, slots.castModeCanvasGroup.alpha);
        castMode.Release();
        Tick(2);
        Assert.False(slots.IsCastMode || slots.castModeObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void DashUsesACellOfTheDashBarsAndItComesBack()
    {
        StartHost();
        CharacterDash dash = Player.GetComponent<CharacterDash>();
        UI_DashBar bar = Hud<UI_DashBar>();
        UI_DashBar_World world = Object.FindObjectOfType<UI_DashBar_World>();
        Tick();
        int max = dash.MaxDashCount;
        // At least one dash is required, because the arithmetic below uses max - 1.
        Assert.True(max >= 1);
        // The world bar is 11 units wide per dash charge. For example, three charges give 33.
        Assert.Equal(11f * max, world.rectTransform.sizeDelta.x);
        // The HUD bar is capped at countPerSplit cells. For example, max 5 with countPerSplit 4
        // gives 11 × 4 = 44.
        Assert.Equal(11f * Mathf.Min(max, bar.countPerSplit), bar.image.rectTransform.sizeDelta.x);

        // Movement is set before the dash so the player dashes in a direction, and it is cleared
        // straight afterwards so the player stops.
        Actions.FindAction("Player/Move", true).SetValue(new Vector2(1, 0));
        Tick(5);
        Press("Player/Dash");
        Actions.FindAction("Player/Move", true).SetValue(Vector2.zero);

        // currentDashCount counts dashes spent: 1 right after the dash and 0 once the charge
        // returns.
        Assert.Equal(1, dash.currentDashCount);
        Assert.Equal(11f * (max - 1), world.rectTransform.sizeDelta.x);
        // The filled width is 11 per remaining full cell within the split, plus 2, plus 7 scaled
        // by the cooldown ratio. For example, max 3 and countPerSplit 4 give 22 + 2 + 7 × ratio,
        // checked to two decimals.
        Assert.Equal(11f * ((max - 1) % bar.countPerSplit) + 2f + 7f * dash.cooldownTimer.Ratio, bar.valueImage.rectTransform.sizeDelta.x, 2);
        // the charge comes back after the cooldown
        Tick(70);
        Assert.Equal(0, dash.currentDashCount);
        Assert.Equal(11f * max, world.rectTransform.sizeDelta.x);
        // the world bar stays under the player
        Assert.True(Vector2.Distance((Vector2)Player.transform.position + new Vector2(0, -0.25f), world.transform.position) < 0.001f);
        Assert.Empty(errors);
    }

    [Fact]
    public void BuffsAndDebuffsShowTheirIconsUntilTheyEnd()
    {
        StartHost();
        UI_PlayerEffectHUD effects = Hud<UI_PlayerEffectHUD>();
        // Both zones are inactive while the player has no effects.
        Assert.False(effects.boonZone.gameObject.activeSelf || effects.conditionZone.gameObject.activeSelf);

        // the dev command's burn shows among the conditions with its stack and remaining time
        Type("DEBUFFTEST");
        Tick();
        // Single fails unless exactly one effect icon is in the condition zone.
        UI_EffectHUD_Basic burn = effects.conditionZone.GetComponentsInChildren<UI_EffectHUD_Basic>().Single();
        Assert.Equal("Buff_BURN", burn.name);
        Assert.True(effects.conditionZone.gameObject.activeSelf);
        Assert.Equal("1", burn.valueText.text);
        CharacterDebuff debuff = Player.Debuffs.Single();
        // The icon's fill follows the debuff's remaining-time ratio to two decimals.
        Assert.Equal(debuff.BuffTimerRatio, burn.fillImage.fillAmount, 2);

        // a buff goes among the boons
        CharacterBuff fortify = Resources.Load<GameObject>("Buff/Buff_Fortify").GetComponent<CharacterBuff>();
        Player.ApplyBuff(fortify);
        Tick();
        Assert.Equal("Buff_FORTIFY", effects.boonZone.GetComponentsInChildren<UI_EffectHUD_Basic>().Single().name);

        // each icon goes when its effect ends, and an empty zone hides
        Tick((int)(debuff.BuffDuration * 60) + 10);
        // Asserting on the object uses Unity's bool conversion, which is false once the icon has
        // been destroyed.
        Assert.False(burn);
        Assert.False(effects.conditionZone.gameObject.activeSelf);
        // The fortify buff outlasts the burn, so 300 more ticks pass before its zone is expected
        // to hide.
        Tick(300);
        Assert.False(effects.boonZone.gameObject.activeSelf);
        Assert.Empty(errors);
    }

    [Fact]
    public void IceBowAndManaShieldShowTheirIcons()
    {
        // Starts from the inventory state that InventoryTests.PastTheFirstTutorials provides.
        StartHost(InventoryTests.PastTheFirstTutorials);
        UI_PlayerEffectHUD effects = Hud<UI_PlayerEffectHUD>();
        Type("ADDITEM 412 1");
        Type("ADDITEM 428 1");
        Tick();
        // The bow took quick slot 1, the shield slot 2, which casts it.
        Press("Magic_Keyboard/QuickCast2");
        Tick();
        // Sprite names are sorted so the comparison does not depend on the order in which the
        // icons were created.
        Assert.Equal(new[] { "Effect_IceBow", "Effect_MPShield" },
            effects.boonZone.GetComponentsInChildren<UI_EffectHUD_Basic>().Select(h => h.iconImage.sprite.name).OrderBy(n => n));
        Assert.Empty(errors);
    }

    [Fact]
    public void KeysShowAsIconsUntilUsed()
    {
        StartHost();
        UI_EffectIconsZone zone = Hud<UI_EffectIconsZone>();

        Type("ADDKEY GoldKey");
        // There is no tick between the command and this read, so the icon has to exist as soon as
        // the key is added.
        UI_EffectIcon_Key icon = zone.contentsZone.GetComponentsInChildren<UI_EffectIcon_Key>().Single();
        Assert.Equal("GoldKey", icon.Key.id);
        // The icon has to show the key's own sprite instance, not merely an equal one.
        Assert.Same(icon.Key.keySprite, icon.iconImage.sprite);
        Assert.NotNull(icon.iconImage.sprite);

        Player.GetComponent<KeyStorage>().UseKey("GoldKey");
        Tick();
        // The icon object is destroyed once the key is used, so Unity's bool conversion is false.
        Assert.False(icon);
        Assert.Empty(errors);
    }

    [Fact]
    public void HitWarningFlashesOnAHitAndFades()
    {
        StartHost();
        UI_HitWarning warning = Hud<UI_HitWarning>();
        Assert.False(warning.IsOpened);

        Type("DAMAGE 0");
        // The warning opens during the damage command itself, before any tick.
        Assert.True(warning.IsOpened);
        // A hit to HP uses the warning's colorHP, and alpha starts above 0.8 before it fades.
        Assert.Equal(warning.colorHP, warning.hitWarningImage.color);
        Assert.True(warning.CanvasGroup.alpha > 0.8f);
        Tick(25);
        Assert.False(warning.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void AcceptedQuestIsAnnouncedThenListedWithItsObjective()
    {
        StartHost();
        QuestController quests = Player.GetComponent<QuestController>();
        // The quest is picked by id from those the named NPC offers; Single fails if the id does
        // not match exactly one.
        DestinyQuestEntity quest = QuestDatabase.FindDestinyQuestByNPC("Rylie").Single(q => q.id == "Destiny_Rylie_Jars");
        UI_QuestAcceptNotification banner = Hud<UI_QuestAcceptNotification>();
        UI_HUDQuestViewer viewer = Hud<UI_HUDQuestViewer>();
        // Neither the banner nor the viewer is open before the quest is accepted.
        Assert.False(banner.IsOpened || viewer.IsOpened);

        quests.AcceptQuest(quest);
        Tick(40);
        Assert.True(banner.IsOpened);
        Assert.Equal(1f, banner.canvasGroup.alpha);
        Assert.Contains(quest.QuestName.ToString(), banner.nameText.text);
        Assert.False(string.IsNullOrEmpty(banner.subNameText.text));

        // the viewer opens at once; the quest's entry shows after the banner's time
        Assert.True(viewer.IsOpened);
        // Passing true includes inactive children, so the element is found while it is still
        // hidden.
        UI_HUDQuestElement element = viewer.GetComponentsInChildren<UI_HUDQuestElement>(true).Single();
        Assert.False(element.gameObject.activeSelf);
        // At 260 ticks after acceptance the entry is shown and the banner has closed.
        Tick(220);
        Assert.True(element.gameObject.activeSelf);
        Assert.Contains(quest.QuestName.ToString(), element.nameText.text);
        QuestCheckMethod objective = quests.GetObjectiveInstances(quest).Single();
        Assert.Equal(objective.GetObjectiveString(), element.objectiveElements[0].objectiveName.text);
        // The quest has a single objective, so the second objective slot stays hidden.
        Assert.False(element.objectiveElements[1].gameObject.activeSelf);
        Assert.Equal(1f, viewer.canvasGroup.alpha);
        Assert.False(banner.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void DestinySwitchChangePopsUpItsTextOnce()
    {
        StartHost();
        UI_DestinyChangeHUD hud = Hud<UI_DestinyChangeHUD>();

        // The popup opens during the command, before any tick.
        Type("SETDESTINYSWITCH PrologueClear true");
        Assert.True(hud.IsOpened);
        Assert.Equal(Loc._("UI_DestinyChangeHUD_Title"), hud.titleLabel.text);
        Assert.Equal(Loc._("DestinySwitch_PrologueClear"), hud.contextLabel.text);
        Tick(150);
        // After 150 ticks the popup is fully visible with its context text showing, and 300 more
        // ticks close it.
        Assert.Equal(1f, hud.CanvasGroup.alpha);
        Assert.True(hud.contextLabel.color.a > 0f);
        // it plays out and closes
        Tick(300);
        Assert.False(hud.IsOpened);

        // a switch already on changes nothing
        Type("SETDESTINYSWITCH PrologueClear true");
        // Setting a switch to the value it already has produces no popup, so the HUD shows only on
        // an actual change.
        Assert.False(hud.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void MainQuestStepClearedIsAnnouncedAndTheNextShown()
    {
        StartHost();
        PlayerLocalDataStorage local = Player.GetComponent<PlayerLocalDataStorage>();
        UI_MainQuestClearNoti noti = Hud<UI_MainQuestClearNoti>();
        UI_HUDQuestViewer viewer = Hud<UI_HUDQuestViewer>();
        // Main quest progress starts at 0 on a fresh host.
        Assert.Equal(0, local.mainQuestProgress);

        // the prologue's end, as the next floor outside a dungeon reads it
        SwitchManager.SetDestinySwitch("PrologueClear", true, false);
        // The notice and the viewer's main quest entry come from this progress update, not from
        // the switch alone.
        local.UpdateMainQuestProgress();
        Tick(60);

        Assert.True(noti.IsOpened);
        Assert.Equal(Loc._("UI_MainQuestClear"), noti.titleText.text);
        Assert.True(viewer.IsOpened);
        Assert.True(viewer.mainQuestElement.gameObject.activeSelf);
        Assert.Equal(Loc._("UI_Quest_Main_Chapter1_Title"), viewer.mainQuestTitleText.text);
        Assert.Equal(Loc._("UI_Quest_Main_Chapter1_Description"), viewer.mainQuestDescriptionText.text);
        // The notice closes within 200 more ticks, while the viewer keeps the chapter entry.
        Tick(200);
        Assert.False(noti.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void RerollDiceShowTheirCountAndTheTutorialOnce()
    {
        StartHost();
        UI_DiceIndicator dice = Hud<UI_DiceIndicator>();
        CanvasGroup group = dice.GetComponent<CanvasGroup>();
        // The indicator is hidden while the player has no dice.
        Assert.Equal(0f, group.alpha);

        Type("ADDMAXDICE 2");
        // The count and visibility are read without a tick, so the command updates them
        // immediately.
        Assert.Equal("2", dice.valueText.text);
        Assert.Equal(1f, group.alpha);
        UI_MessageBoxHolder boxes = Hud<UI_MessageBoxHolder>();
        Assert.True(boxes.IsOpened);
        Assert.Contains(boxes.contentsZone.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == Loc._("TutorialMessageBoxTitle_RerollDice"));
        // The flag's default is true, so reading false shows the tutorial was recorded as seen
        // once it appeared.
        Assert.False(SaveManager.Current.GetBool("RerollDiceTutorial", true));
        Assert.Empty(errors);
    }

    [Fact]
    public void QuickSlotShowsTheSelectedItemAndItsCount()
    {
        StartHost();
        UI_CurrentQuickSlotHUD slot = Hud<UI_CurrentQuickSlotHUD>();
        // The icon stays hidden while the quick slot is empty.
        Assert.False(slot.iconImage.gameObject.activeSelf);

        Type("ADDITEM 0 2");
        Assert.True(slot.iconImage.gameObject.activeSelf);
        // The slot shows the icon of the item database's item 0 and the count of 2 just added.
        Assert.Same(ItemDatabase.FindItemById(0).Icon, slot.iconImage.sprite);
        Assert.Equal("2", slot.quantityText.text);

        // a potion drunk from the quick slot leaves one
        Type("DAMAGE 0");
        InputAction use = Actions.FindAction("Player/UseItem", true);
        // The use key is held for 120 ticks and released, leaving one of the two.
        use.Press();
        Tick(120);
        use.Release();
        Tick(10);
        Assert.Equal("1", slot.quantityText.text);
        Assert.Empty(errors);
    }

    [Fact]
    public void EnemyOffScreenGetsACursorAtTheScreenEdge()
    {
        StartHost();
        Vector3 at = Player.transform.position;

        // one beside the player, one beyond the screen's right edge
        Type($"SUMMON_POS Slime {at.x + 2} {at.y}");
        Type($"SUMMON_POS Slime {at.x + 11} {at.y}");
        Tick(60);

        // Single expects one cursor: the slime two units away is on screen and gets none.
        UI_EnemyViewerElement cursor = Hud<UI_EnemyViewer>().contentParent.GetComponentsInChildren<UI_EnemyViewerElement>().Single();
        Camera camera = GameCamera.Instance.Camera;
        // The screen's right edge in world units is the camera's x plus half the view width
        // (orthographicSize × aspect), less a 0.3125 inset. For example, a size of 5.625 at 16:9
        // puts the edge 9.6875 right of the camera.
        float edge = GameCamera.Instance.transform.position.x + camera.orthographicSize * camera.aspect - 0.3125f;
        Assert.InRange(cursor.transform.position.x, edge - 0.05f, edge + 0.05f);
        // The cursor keeps the enemy's height, to three decimals.
        Assert.Equal(at.y, cursor.transform.position.y, 3);
        // the dead one's cursor goes
        Unit_Slime far = Object.FindObjectsOfType<Unit_Slime>().Single(u => u.transform.position.x > at.x + 5);
        far.ApplyDamage(DamageInstance.GetDamage(Player, "HudTest", far.transform.position, -1L, 1000f));
        Tick(120);
        // The cursor counts as gone if it is destroyed, inactive, or parked at x of -999 or less.
        Assert.False(cursor && cursor.gameObject.activeInHierarchy && cursor.transform.position.x > -999f);
        Assert.Empty(errors);
    }

    [Fact]
    public void FollowerShowsItsHpBarWhileItFollows()
    {
        StartHost();
        UI_PlayerFollowersHUD followers = Hud<UI_PlayerFollowersHUD>();
        Type($"SUMMON_POS Slime {Player.transform.position.x + 2} {Player.transform.position.y}");
        Tick(10);
        UnitAvatar slime = Object.FindObjectOfType<Unit_Slime>();

        // a summon makes the player its leader
        slime.SetLeader(Player);
        Tick();
        // Single fails unless exactly one companion HUD entry is created for the new follower.
        UI_CompanionHUD companion = followers.GetComponentsInChildren<UI_CompanionHUD>().Single();
        Assert.Equal(1f, companion.hpBar.valueImage.fillAmount, 3);

        // Clearing the leader removes the entry, and Unity's bool conversion then reads false.
        slime.SetLeader(null);
        Tick();
        Assert.False(companion);
        Assert.Empty(errors);
    }

    [Fact]
    public void JoinedPlayerGetsItsBarOnTheMultiplayerHud()
    {
        StartHost();
        // The cast requires the active transport to be LocalTransport; any other transport throws
        // here.
        LocalTransport transport = (LocalTransport)Transport.active;
        int client = transport.ConnectClient();
        // The client first sends the authenticator's version message carrying the running
        // application version, then ticks once before readying.
        transport.SendFromClient(client, new BratavexNetworkAuthenticator.VersionMessage { version = Application.version, playerGuid = "" });
        Tick();
        // Mirror's ready and add-player messages make the server spawn a player object for this
        // connection.
        transport.SendFromClient(client, new ReadyMessage());
        transport.SendFromClient(client, new AddPlayerMessage());
        Tick(5);
        // The guest's spawner is read from the server-side identity of that connection.
        PlayerSpawner guest = NetworkServer.connections[client].identity.GetComponent<PlayerSpawner>();
        UI_MultiplayerHUD hud = Hud<UI_MultiplayerHUD>();

        // the HUD takes the other player's bar in at its next look (every four seconds)
        Tick(250);
        UI_MultiplayerHPBar bar = guest.HPBarObject;
        Assert.Same(hud.contentsZone, bar.transform.parent);
        Assert.True(bar.gameObject.activeInHierarchy);
        Assert.Equal(1f, bar.hpBar.fillAmount, 3);
        // and shows its name at the look after
        Tick(240);
        Assert.Equal(guest.PlayerAvatar.playerNameSource, bar.playerNameText.text);
        // its hits show on the bar
        Type("DAMAGE 1");
        Tick();
        Assert.True(bar.hpBar.fillAmount < 1f);
        // the host's own bar stays out of it
        Assert.Single(hud.contentsZone.GetComponentsInChildren<UI_MultiplayerHPBar>());
        Assert.Empty(errors);
    }

    // at low HP the quick slot takes a scroll in as it does a potion
    [Fact]
    public void QuickSlotTakesAScrollInAtLowHp()
    {
        StartHost();
        UI_CurrentQuickSlotHUD slot = Hud<UI_CurrentQuickSlotHUD>();
        // Drops the player to 20% of max HP before the item is added.
        Player.SetHp(Player.MaxHp * 0.2f);
        Tick();

        Type("ADDITEM 100 2");
        Assert.True(slot.iconImage.gameObject.activeSelf);
        // The quick slot shows the added item and its count of 2 without a tick.
        Assert.Equal("2", slot.quantityText.text);
        Assert.Empty(errors);
    }
}
