using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// More panels of the hosted game as a player meets them: opened by the game's own flow (a prop or an NPC the
/// player interacts with, a level-up, a boss, a key) or their dev command, their buttons clicked as the pointer
/// does, and what the game's code then does with the player, the save and the world.
/// </summary>
public class PanelTests2 : GameTest
{
    static T Panel<T>() where T : class => UIManager.Instance.GetElement<T>();

    // Clicks the shown, pressable button of that name (under the given object, if any) as the pointer does.
    static void Click(string name, Component under = null)
    {
        Button button = (under ? under.GetComponentsInChildren<Button>() : Object.FindObjectsOfType<Button>())
            .First(b => b.name == name && b.isActiveAndEnabled && b.IsInteractable());
        Click(button.gameObject);
    }

    // A click of that button of the pointer: pressed and let go.
    static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        var data = new PointerEventData(EventSystem.current) { button = button };
        ExecuteEvents.Execute(target, data, ExecuteEvents.pointerClickHandler);
        ExecuteEvents.Execute(target, data, ExecuteEvents.pointerUpHandler);
        Tick();
    }

    // The player walks up to the object and presses the interaction key.
    static void InteractWith(Component target)
    {
        Player.ReqSetPosition(target.transform.position + Vector3.down * 0.5f, true);
        Tick(10);
        Press("Player/Interactive");
    }

    // Restarts the run in the first chapter as its dev command does; the run begins in the town.
    static void StartChapterOne()
    {
        Type("CHAPTER");
        Click(Panel<UI_MessageBox_List>().GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>().text.StartsWith("6 ")).gameObject);
        TickUntil(() => Player && DungeonManager.Instance.raceId == 6 && DungeonManager.Instance.FindFloorByName("TheRabbittown")?.guid == Player.currentFloorGuid, 600);
        Assert.Equal(DungeonManager.Instance.FindFloorByName("TheRabbittown").guid, Player.currentFloorGuid);
    }

    // An extra life takes the lethal blow: the player lives on and the revive effect plays over the screen.
    [Fact]
    public void AnExtraLifeRevivesThePlayerWithItsEffect()
    {
        PlayerAvatar player = StartHost();
        player.NetworkadditionalLife = 1;

        player.ApplyDamage(DamageInstance.GetDamage(null, null, Vector3.zero, uint.MaxValue, player.MaxHp * 2, EDamageType.Slice, EDamageFromType.None));
        Tick(2);
        Assert.False(player.IsDead);
        Assert.Equal(1, player.additionalLifeUsed);
        Assert.True(Panel<UI_ReviveEffect>().IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void LoreMuralShowsItsPictureUntilClosedAndIsMarkedViewed()
    {
        StartHost();
        // "Lore updated" shows only once new lore is seen.
        UI_LoreUpdateIndicator updated = Panel<UI_LoreUpdateIndicator>();
        Tick(150);
        Assert.False(updated.IsOpened);
        Type("PROPSPAWN TownMural");
        DialogProp mural = Object.FindObjectsOfType<DialogProp>().Single(p => p.loreEntity.key == "TownMural");

        InteractWith(mural);
        UI_LorePanel panel = Panel<UI_LorePanel>();
        Assert.True(panel.IsOpened);
        Assert.Equal(Loc._("Lore_TownMural_Description"), panel.imageZone.GetComponentInChildren<TMP_Text>().text);

        Click("CloseButton", panel);
        Assert.False(panel.IsOpened);
        Assert.Empty(panel.imageZone.GetComponentsInChildren<Image>());
        Assert.Null(UIManager.Instance.CurrentControlStack);
        TickUntil(() => updated.IsOpened, 150);
        Assert.True(updated.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void NpcOffersAQuestWhoseRewardsTheAcceptPanelShowsAndAcceptingTakesIt()
    {
        StartHost();
        // Quests are offered from the first chapter on, once the prologue is cleared.
        StartChapterOne();
        Type("SETDESTINYSWITCH PrologueClear true");
        Type("SUMMONNPC Kenney");
        TickUntil(() => UnitAI_NewBasic.FindByName("Kenney"), 60);
        UnitAI_NewBasic kenney = UnitAI_NewBasic.FindByName("Kenney");

        InteractWith(kenney);
        UI_QuestAcceptPanel panel = Panel<UI_QuestAcceptPanel>();
        // The offer is said first; the quest panel follows it.
        for (int i = 0; i < 20 && !panel.IsOpened; i++)
        {
            Press("Player/Interactive");
            Tick(5);
        }
        Assert.True(panel.IsOpened);
        Assert.Equal((Loc._("DestinyQuest_GreatSword_1_Name"), Loc._("DestinyQuest_GreatSword_1_Description")),
            (panel.questNameText.text, panel.questDescriptionText.text));
        UI_QuestRewardIcon reward = panel.rewardIconContentZone.GetComponentInChildren<UI_QuestRewardIcon>();
        Assert.Equal(300, reward.itemIcon.Item.entityID);

        Click("AcceptButton", panel);
        Assert.False(panel.IsOpened);
        // It asks for nothing more: it is cleared at once.
        Assert.True(SaveManager.Current.GetBool("DestinyQuest_Destiny_GreatSword_1_Cleared", false));
        Assert.Empty(errors);
    }

    [Fact]
    public void TitleOptionsOpenOnTheirFirstTabSwitchTabsAndKeepTheChoice()
    {
        // The title as a player meets it: its questions answered, the lobby shown and its buttons pressable.
        BuildScene();
        UI_TitleLobby lobby = Object.FindObjectsOfType<UI_TitleLobby>(true).Single();
        Button optionsButton = lobby.GetComponentsInChildren<Button>(true).Single(b => b.name == "OptionsButton");
        for (int i = 0; i < 600 && !(optionsButton.isActiveAndEnabled && optionsButton.IsInteractable()); i++)
        {
            GameStart.Click(GameStart.ButtonOf<UI_CloudSaveComparer>("LocalButton"));
            GameStart.Click(GameStart.ButtonOf<UI_EAScreen>("CloseButton"));
            GameStart.Click(GameStart.ButtonOf<UI_DataAgreementPanel>("DeclineButton"));
            UI_LanguagePanel language = Object.FindObjectOfType<UI_LanguagePanel>();
            if (language && language.defaultSelectable) GameStart.Click(language.defaultSelectable.GetComponent<Button>());
            Tick();
        }

        Click("OptionsButton", lobby);
        UI_OptionsPanel options = lobby.optionsPanel;
        Assert.True(options.IsOpened);
        Assert.Equal(0, options.tab.CurrentSelectedTab);
        Assert.True(options.tab.tabContents[0].gameObject.activeSelf);
        Assert.Same(options.tab.tabContents[0].selectionOnOpened, options.defaultSelectable);

        // Camera shake from full down a step: the camera shakes less from now on.
        UI_OptionBox_Common_Integer shake = options.GetComponentsInChildren<UI_OptionBox_Common_Integer>().Single(b => b.optionKey == "CameraShake");
        Assert.Equal(Loc._("UI_Options_Strong"), shake.valueText.text.text);
        shake.box.ChangePrev();
        Assert.Equal(2, OptionsBinding.Instance.Options.GetInt("CameraShake", 3));
        Assert.Equal(Loc._("UI_Options_Normal"), shake.valueText.text.text);

        Click("ControlsTabButton", options);
        Assert.Equal(1, options.tab.CurrentSelectedTab);
        Assert.False(options.tab.tabContents[0].gameObject.activeSelf);
        Assert.True(options.tab.tabContents[1].gameObject.activeSelf);

        Click("CloseButton", options);
        Assert.False(options.IsOpened);
        Assert.True(lobby.IsControlEnabled);
        OptionsBinding.Instance.LoadOptions();
        Assert.Equal(2, OptionsBinding.Instance.Options.GetInt("CameraShake", 3));
        Assert.Empty(errors);
    }
}
