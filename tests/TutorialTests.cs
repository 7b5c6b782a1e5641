using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// What a player is told about charms and stone tablets: the paged tutorial the first pick-up of a tablet or a
/// magic charm opens (UI_MessageBox_MultiImageYes, from PlayerSpawner.ShowItemAddition), the tutorial list of
/// TUTORIALSHOW, and the tooltips an item's icon opens (charm, tablet) and a weapon's icon opens.
/// </summary>
public class TutorialTests : GameTest
{
    static void Click(string buttonName)
    {
        Button button = Object.FindObjectsOfType<Button>().First(b => b.name == buttonName && b.IsInteractable());
        ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
        Tick();
    }

    UI_MessageBox_MultiImageYes Box => UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>();

    string Page => Box.GetComponentsInChildren<TMP_Text>().Single(t => t.name.StartsWith("TutorialText_")).text;

    // Turns to the last page, where the confirm button shows, and holds it down until it confirms.
    void ReadToTheEndAndConfirm()
    {
        InputAction navigate = Actions.FindAction("UI/Navigate", true);
        navigate.SetValue(new Vector2(1, 0));
        Tick();
        navigate.SetValue(Vector2.zero);
        Tick();
        Assert.Equal("2 / 2", Box.progressText.text);
        Assert.True(Box.confirmButton.gameObject.activeSelf);
        InputAction submit = Actions.FindAction("UI/Submit", true);
        submit.Press();
        Tick(70);
        submit.Release();
        Tick();
    }

    [Fact]
    public void FirstTabletAndMagicCharmShowTheirTutorialOnce()
    {
        StartHost();

        Type("ADDITEM 400 1");
        Assert.True(Box.IsOpened);
        Assert.Contains(Box, UIManager.Instance.CurrentControlStack);
        Assert.Equal("Stone Tablet", Box.titleText.text);
        Assert.Equal("A stone tablet changes the level of the items beside it.", Page);
        Assert.Equal("1 / 2", Box.progressText.text);
        // Confirming waits for the last page.
        Assert.False(Box.confirmButton.gameObject.activeSelf);
        Assert.False(SaveManager.Current.GetBool("StoneTableTutorial", true));
        Assert.Contains(Player.Inventory.inventoryMatrix.Values, i => i.EntityID == 400);

        ReadToTheEndAndConfirm();
        Assert.False(Box.IsOpened);
        Assert.Null(UIManager.Instance.CurrentControlStack);

        // A second tablet goes in without a word; the first magic charm has its own tutorial.
        Type("ADDITEM 400 1");
        Assert.False(Box.IsOpened);
        Type("ADDITEM 302 1");
        Assert.True(Box.IsOpened);
        Assert.Equal("Magic", Box.titleText.text);
        Assert.Equal("A magic charm in your bag grants you its spell.", Page);
        Assert.False(SaveManager.Current.GetBool("MagicTutorial_New", true));
        Assert.Empty(errors);
    }

    [Fact]
    public void TutorialListOpensTheChosenTutorialAndComesBackAfterIt()
    {
        StartHost();

        Type("TUTORIALSHOW");
        UI_MessageBox_List list = UIManager.Instance.GetElement<UI_MessageBox_List>();
        Assert.True(list.IsOpened);
        Assert.Equal(new[] { "Magic", "Stone Tablet" }, list.content.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<TMP_Text>().text));

        Click("ListButton(Clone)");
        Assert.True(Box.IsOpened);
        Assert.Equal("Magic", Box.titleText.text);

        ReadToTheEndAndConfirm();
        Assert.False(Box.IsOpened);
        Assert.True(UIManager.Instance.GetElement<UI_MessageBox_List>().IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void ItemIconsOpenTheCharmAndTabletTooltips()
    {
        StartHost();
        Transform panels = UIManager.Instance.GetElement<UI_DevCommandlinePanel>().transform.parent;
        UI_ItemIcon icon = Object.Instantiate(Resources.Load<UI_ItemIcon>("UI/ItemIcon"), panels);

        // A charm: name, rarity and type, its level row, and (once laid out) its category's combos.
        icon.showCategory = true;
        icon.SetItem(new ItemMetadata(11, 300, 1));
        EventSystem.current.SetSelectedGameObject(icon.gameObject);
        UI_CharmTooltip charm = UIManager.Instance.GetElement<UI_CharmTooltip>();
        string Text(Component root, string path) => root.transform.Find(path).GetComponent<TMP_Text>().text;
        Assert.True(charm.IsOpened);
        Assert.Same(ItemDatabase.FindItemById(300), charm.currentEntity);
        Assert.Equal(("Charm of Fury", "Uncommon Charm"), (Text(charm, "Name"), Text(charm, "Type")));
        Assert.Equal("Level <color=yellow>0</color><color=#707070> / 1 / 2 / 3</color>", Text(charm, "Level"));
        Tick(30);
        Assert.Equal("Ember (0 / 4)", Text(charm, "CategoryViewer/Category1/Name"));
        Assert.Equal("Ember charms burn brighter together.", Text(charm, "CategoryViewer/Category1/Default"));

        // A tablet: its effect drawn on the grid beside it (one level up to the right).
        UI_ItemIcon tabletIcon = Object.Instantiate(Resources.Load<UI_ItemIcon>("UI/ItemIcon"), panels);
        tabletIcon.SetItem(new ItemMetadata(12, 400, 1));
        EventSystem.current.SetSelectedGameObject(tabletIcon.gameObject);
        Tick();
        Assert.False(charm.IsOpened);
        UI_StoneTabletTooltip tablet = UIManager.Instance.GetElement<UI_StoneTabletTooltip>();
        Assert.True(tablet.IsOpened);
        Assert.Equal(ItemDatabase.FindItemById(400).Name, tablet.nameText.text);
        UI_StoneTabletTooltipSlotElement slot = tablet.GetComponentsInChildren<UI_StoneTabletTooltipSlotElement>().Single();
        Assert.Equal("+1", slot.levelText.text);
        Assert.True(slot.rectTransform.anchoredPosition.x > tablet.iconWrapperInElements.rectTransform.anchoredPosition.x);
        Assert.True(tablet.GetComponentsInChildren<Transform>().Any(t => t.name == "Effect_LvUp"));

        EventSystem.current.SetSelectedGameObject(null);
        Tick();
        Assert.False(tablet.IsOpened);
        Assert.Empty(errors);
    }
}
