using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>
/// The UI as the scene holds it (data/Scenes/Game: the roots with their panels and HUD, UIManager, the event
/// system): panels open and close on UIManager's control stack and Escape closes the top one, the dev command line
/// runs a typed line, an item's icon and tooltip show the item.
/// </summary>
public class UITests : GameTest
{
    [Fact]
    public void PanelsOpenAndCloseOnTheControlStackAndEscapeClosesTheTop()
    {
        // in the game, where no panel of the title holds control
        StartHost();
        UI_MessageBox_YesNo box = UIManager.Instance.GetElement<UI_MessageBox_YesNo>();
        UI_DevCommandlinePanel dev = UIManager.Instance.GetElement<UI_DevCommandlinePanel>();
        Assert.False(box.IsOpened);
        Assert.Null(UIManager.Instance.CurrentControlStack);

        box.Open();
        Assert.True(box.IsOpened && box.IsControlEnabled);
        Assert.Same(box, UIManager.Instance.CurrentControlStack.Single());
        dev.Open();
        Tick();
        // the panel below loses control (and input) while another is on top
        Assert.Same(dev, UIManager.Instance.CurrentControlStack.Single());
        Assert.Equal(2, UIManager.Instance.AllControlStack.Count);
        Assert.False(box.IsControlEnabled);
        Assert.False(box.CanvasGroup.interactable);
        Assert.True(dev.IsControlEnabled);

        // Escape closes the top panel and gives control back to the one below
        PressEscape();
        Assert.False(dev.IsOpened);
        Assert.True(box.IsOpened && box.IsControlEnabled && box.CanvasGroup.interactable);
        Assert.Same(box, UIManager.Instance.CurrentControlStack.Single());

        // a panel that does not close with Escape stays
        PressEscape();
        Assert.True(box.IsOpened);
        box.Close();
        Assert.Null(UIManager.Instance.CurrentControlStack);

        // opening twice registers once; CloseAllControl empties the stack
        box.Open();
        box.Open();
        dev.Open();
        Assert.Equal(2, UIManager.Instance.AllControlStack.Count);
        UIManager.Instance.CloseAllControl();
        Assert.False(box.IsOpened || dev.IsOpened);
        Assert.Empty(UIManager.Instance.AllControlStack);
        Assert.Empty(errors);
    }

    [Fact]
    public void DevCommandLineRunsTheSubmittedLine()
    {
        BuildOnlineScene();
        Tick();
        UI_DevCommandlinePanel dev = UIManager.Instance.GetElement<UI_DevCommandlinePanel>();

        Submit(dev, "hideui");
        Assert.False(dev.IsOpened);
        Assert.True(UIManager.Instance.IsHidden);
        Assert.All(UIManager.Instance.roots, r => Assert.Equal(0f, r.CanvasGroup.alpha));

        Submit(dev, "SHOWUI");
        Assert.False(UIManager.Instance.IsHidden);
        Assert.Equal(1f, Root("HUDRoot").CanvasGroup.alpha);
        Assert.Equal(0f, Root("AltWorldRoot").CanvasGroup.alpha);

        // a command that needs a value keeps the line open until one is typed
        Submit(dev, "ADDMONEY");
        Assert.True(dev.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void DevCommandLineAddsMoneyToThePlayer()
    {
        // the host's player as the title's start button makes it
        PlayerAvatar player = StartHost();
        int money = player.Money;
        Type("ADDMONEY 150");
        Assert.Equal(money + 150, player.Money);
        Assert.Empty(errors);
    }

    [Fact]
    public void ItemIconAndTooltipShowTheItem()
    {
        BuildOnlineScene();
        Tick();
        ItemEntity potion = ItemDatabase.FindItemById(0);
        ItemEntity gem = ItemDatabase.FindItemById(200);
        UI_ItemIcon icon = UnityEngine.Object.Instantiate(Resources.Load<UI_ItemIcon>("UI/ItemIcon"), Root("PanelRoot").transform);

        icon.SetItem(new ItemMetadata(1, potion.id, 3));
        Assert.Same(potion.Icon, icon.iconImage.sprite);
        Assert.True(icon.iconImage.enabled);
        Assert.Equal("3", icon.quantityText.text);

        // selecting the icon opens the item tooltip with the item's name and values
        EventSystem.current.SetSelectedGameObject(icon.gameObject);
        UI_ItemTooltip tooltip = UIManager.Instance.GetElement<UI_ItemTooltip>();
        Assert.True(tooltip.IsOpened);
        Assert.Same(potion, tooltip.CurrentEntity);
        Assert.Equal(potion.Name, tooltip.nameText.text);
        Assert.False(string.IsNullOrEmpty(potion.Name));
        Assert.Equal($"[{ItemDatabase.GetItemRarityName(potion.rarity)} {ItemDatabase.GetItemTypeName(potion.type)}]", tooltip.typeText.text);
        Assert.EndsWith("3", tooltip.quantityText.text);
        Assert.Contains("30", tooltip.effectText.text);
        Assert.Same(potion.Icon, tooltip.iconImage.sprite);

        // the shown tooltip follows the icon's item; one item alone shows no quantity
        icon.SetItem(new ItemMetadata(2, gem.id, 1));
        Assert.Same(gem, tooltip.CurrentEntity);
        Assert.Equal(gem.Name, tooltip.nameText.text);
        Assert.Equal("", icon.quantityText.text);
        Assert.False(tooltip.quantityText.gameObject.activeSelf);
        Assert.False(tooltip.effectText.gameObject.activeSelf);

        // deselected, the tooltip goes
        EventSystem.current.SetSelectedGameObject(null);
        Tick();
        Assert.False(tooltip.IsOpened);

        // an empty icon shows nothing and opens no tooltip
        icon.SetItem(new ItemMetadata(0, -1, 0));
        Assert.False(icon.iconImage.enabled);
        icon.OpenTooltip();
        Assert.False(tooltip.IsOpened);
        Assert.Empty(errors);
    }

    [Fact]
    public void CharmTooltipsShowTheirValuesNotTheirKeys()
    {
        StartHost();
        UI_ItemIcon icon = UnityEngine.Object.Instantiate(Resources.Load<UI_ItemIcon>("UI/ItemIcon"), Root("PanelRoot").transform);
        UI_CharmTooltip tooltip = UIManager.Instance.GetElement<UI_CharmTooltip>();
        string Shown(int id, string part)
        {
            icon.SetItem(new ItemMetadata(id, id, 1));
            EventSystem.current.SetSelectedGameObject(null);
            EventSystem.current.SetSelectedGameObject(icon.gameObject);
            Tick();
            return tooltip.GetComponentsInChildren<TMPro.TMP_Text>().First(t => t.name == part).text;
        }
        // A charm without flavour shows none; a magic charm names its magic; the guillotine and the
        // chintamani show their values.
        Assert.Equal("", Shown(320, "Flavor"));
        Assert.Contains("Fire Ball</color> Lv", Shown(302, "Effect"));
        Assert.Contains("4 blades for <color=#00FF00FF>150</color>% of Ice Damage, every 6 s", Shown(410, "Effect"));
        Assert.Contains("Heals <color=#00FF00FF>50%</color>, level", Shown(348, "Effect"));
        Assert.Empty(errors);
    }

    void PressEscape() => Press("UI/Cancel");

    static UIRoot Root(string name) => UIManager.Instance.roots.Single(r => r && r.name == name);

    /// <summary>Opens the dev command line, types the line into its field and presses Enter.</summary>
    void Submit(UI_DevCommandlinePanel dev, string line)
    {
        dev.Open();
        Tick();
        dev.command.text = line;
        Press("UI/Submit");
    }
}
