using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using Mirror;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Xunit;

/// <summary>
/// The UI as the scene holds it (data/Scenes/Title: the roots with their panels and HUD, UIManager, the event
/// system): UIManager hands the scene's elements to their callers, panels open and close on its control stack and
/// Escape closes the top one, the dev command line runs a typed line, an item's icon and tooltip show the item.
/// </summary>
public class UITests : UITest
{
    [Fact]
    public void GetElementHandsTheElementTheSceneMade()
    {
        BuildUI();
        UIRoot panelRoot = Root("PanelRoot");
        UIRoot hudRoot = Root("HUDRoot");

        UI_DevCommandlinePanel dev = UIManager.Instance.GetElement<UI_DevCommandlinePanel>();
        Assert.Same(panelRoot.transform.Find("UI_DevCommandlinePanel").GetComponent<UI_DevCommandlinePanel>(), dev);
        Assert.Same(panelRoot, dev.ParentRoot);
        UI_SystemMessage message = UIManager.Instance.GetElement<UI_SystemMessage>();
        Assert.Same(hudRoot.transform.Find("UI_SystemMessage").GetComponent<UI_SystemMessage>(), message);
        Assert.Same(hudRoot, message.ParentRoot);
        // a plain component (not a panel) inside a HUD element, found and then kept
        UI_HPBar bar = UIManager.Instance.GetElement<UI_HPBar>();
        Assert.Same(hudRoot.transform.Find("UI_PlayerHP/HPBar").GetComponent<UI_HPBar>(), bar);
        Tick();
        Assert.Same(bar, UIManager.Instance.GetElement<UI_HPBar>());
        // the same element each time; an element the scene lacks is null
        Assert.Same(dev, UIManager.Instance.GetElement<UI_DevCommandlinePanel>());
        Assert.Null(UIManager.Instance.GetElement<UI_WorldMapPanel>());

        // a panel made under a root after UIManager woke is found too
        UI_ItemTooltip tooltip = UIManager.Instance.GetElement<UI_ItemTooltip>();
        UnityEngine.Object.Destroy(tooltip.gameObject);
        Tick();
        GameObject again = Make(SceneAsset("UI_ItemTooltip"), panelRoot.transform);
        Assert.Same(again.GetComponent<UI_ItemTooltip>(), UIManager.Instance.GetElement<UI_ItemTooltip>());
        Assert.Empty(errors);
    }

    [Fact]
    public void PanelsOpenAndCloseOnTheControlStackAndEscapeClosesTheTop()
    {
        BuildUI();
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
        BuildUI();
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
        PlayerAvatar player = StartHostWithPlayer();
        int money = player.Money;
        Submit(UIManager.Instance.GetElement<UI_DevCommandlinePanel>(), "ADDMONEY 150");
        Assert.Equal(money + 150, player.Money);
        Assert.Empty(errors);
    }

    [Fact]
    public void ItemIconAndTooltipShowTheItem()
    {
        BuildUI(typeof(GameDataLoader), typeof(OptionsBinding), typeof(InitializeLocalization));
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

    void PressEscape() => Press("UI/Cancel");
}

/// <summary>
/// Builds objects of the title scene from data/Scenes/Title as the start does (a file a root object, the folder
/// beside it the objects under it, in file order), with the input actions the scene's objects reference.
/// </summary>
public abstract class UITest : GameTest
{
    protected const string UIScene = "Scenes/Title";

    // The UI: its roots (with their panels and HUD), UIManager and the event system.
    static readonly Type[] UITypes = { typeof(UIRoot), typeof(UIManager), typeof(EventSystem) };

    protected InputActionAsset Actions { get; private set; }

    /// <summary>
    /// The scene's UI objects (not the title menu's), and those of its other objects that hold one of the given types.
    /// </summary>
    protected void BuildUI(params Type[] more)
    {
        BuildScene(prefab => !prefab.GetComponentInChildren<TitleSceneUIControlnitializer>(true)
            && UITypes.Concat(more).Any(t => prefab.GetComponentInChildren(t, true)));
    }

    const string Profile = "UITEST";
    bool madeProfile;

    /// <summary>
    /// Every object of the scene but the title menu, then what the title's start button does: a new profile
    /// with the player's name, and a host through the network manager its NetworkManagerSelector made; ticks
    /// until the host's player has spawned and arrived.
    /// </summary>
    protected PlayerAvatar StartHostWithPlayer()
    {
        BuildScene(prefab => !prefab.GetComponentInChildren<TitleSceneUIControlnitializer>(true));
        OptionsBinding.Instance.Options.SetString("SelectedProfile", Profile);
        SaveManager.CreateNew(Profile);
        SaveManager.CreateNewTMP(Profile);
        madeProfile = true;
        SaveManager.Current.SetString("PlayerName", "Tester");
        NetworkManager.singleton.StartHost();
        // the host's player is sent to the town; it is there when the travel ends
        for (int i = 0; i < 600 && (NetworkClient.localPlayer == null || DungeonManager.Instance == null || DungeonManager.Instance.IsHostTraveling); i++)
        {
            Tick();
        }
        Tick(5);
        Assert.True(NetworkClient.localPlayer != null, "no player");
        return NetworkClient.localPlayer.GetComponent<PlayerAvatar>();
    }

    public override void Dispose()
    {
        base.Dispose();
        if (madeProfile)
        {
            SaveManager.Release();
            SaveManager.DeleteSavedFile(Profile, true);
        }
    }

    // As when Unity loads a scene, every object exists before the first Awake; then they wake in the scene's order.
    void BuildScene(Func<GameObject, bool> include)
    {
        Actions = BuildActions();
        List<(GameObject go, bool active)> made = new List<(GameObject, bool)>();
        string folder = Path.Combine(Application.dataPath, UIScene);
        foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            string asset = UIScene + "/" + Path.GetFileNameWithoutExtension(file);
            GameObject prefab = Resources.Load<GameObject>(asset);
            if (!include(prefab)) continue;
            // the scene's references into the input actions asset, as the editor keeps them
            foreach (PlayerInput input in prefab.GetComponentsInChildren<PlayerInput>(true))
            {
                input.actions = Actions;
            }
            foreach (InputSystemUIInputModule module in prefab.GetComponentsInChildren<InputSystemUIInputModule>(true))
            {
                module.move = Reference("UI/Navigate");
                module.submit = Reference("UI/Submit");
                module.cancel = Reference("UI/Cancel");
            }
            foreach (UIManager manager in prefab.GetComponentsInChildren<UIManager>(true))
            {
                manager.escapeAction = Reference("UI/Cancel");
            }
            Make(asset, null, made);
        }
        foreach (var (go, active) in made)
        {
            go.SetActive(active);
        }
        Tick();
    }

    InputActionReference Reference(string action) => InputActionReference.Create(Actions.FindAction(action, true));

    /// <summary>
    /// Makes the object of that file under the parent with the objects of the folder beside it; with a list,
    /// they are made inactive and listed with the active state they are to take.
    /// </summary>
    protected static GameObject Make(string asset, Transform parent, List<(GameObject go, bool active)> made = null)
    {
        GameObject prefab = Resources.Load<GameObject>(asset);
        Assert.True(prefab != null, asset);
        bool active = prefab.activeSelf;
        if (made != null) prefab.SetActive(false);
        GameObject go = UnityEngine.Object.Instantiate(prefab, parent);
        prefab.SetActive(active);
        go.name = prefab.name;
        made?.Add((go, active));
        string folder = Path.Combine(Application.dataPath, asset);
        if (Directory.Exists(folder))
        {
            foreach (string file in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                Make(asset + "/" + Path.GetFileNameWithoutExtension(file), go.transform, made);
            }
        }
        return go;
    }

    // The scene's file of that object, wherever it sits in the scene's folders.
    protected static string SceneAsset(string name)
    {
        string folder = Path.Combine(Application.dataPath, UIScene);
        string file = Directory.GetFiles(folder, name + ".json", SearchOption.AllDirectories).Single();
        return Path.ChangeExtension(Path.GetRelativePath(Application.dataPath, file), null).Replace('\\', '/');
    }

    protected static UIRoot Root(string name) => UIManager.Instance.roots.Single(r => r && r.name == name);

    /// <summary>
    /// Opens the dev command line, types the line into its field and presses Enter.
    /// </summary>
    protected void Submit(UI_DevCommandlinePanel dev, string line)
    {
        dev.Open();
        Tick();
        dev.command.text = line;
        Press("UI/Submit");
    }

    protected void Press(string action)
    {
        Actions.FindAction(action, true).Press();
        Tick();
        Actions.FindAction(action, true).Release();
        Tick();
    }

    // The maps and actions the scene's objects look up (the project's input actions asset).
    static InputActionAsset BuildActions()
    {
        InputActionAsset asset = ScriptableObject.CreateInstance<InputActionAsset>();
        InputActionMap player = asset.AddActionMap("Player");
        player.AddAction("Move", InputActionType.Value);
        player.AddAction("OpenDevCommandPanel", InputActionType.Button, "<Keyboard>/backquote");
        asset.AddActionMap("Magic_Keyboard");
        asset.AddActionMap("Magic_Joystick");
        InputActionMap ui = asset.AddActionMap("UI");
        ui.AddAction("Navigate", InputActionType.Value);
        ui.AddAction("Submit", InputActionType.Button, "<Keyboard>/enter");
        ui.AddAction("Cancel", InputActionType.Button, "<Keyboard>/escape");
        return asset;
    }
}
