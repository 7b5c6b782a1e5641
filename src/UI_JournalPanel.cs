using UnityEngine;

/// <summary>
/// The journal: tabs for items (charms, tablets, misc, combos), lore, miracles and weapons. Each
/// tab is a content object that builds its own list; the panel opens one tab at a time, keeps
/// whether it was opened inside a dungeon (favourites can only be changed outside) and saves on
/// close when something changed (favourites, read marks), unless the opener asked it not to.
/// </summary>
public class UI_JournalPanel : UIBase, IUIPlayerSettable
{
    public enum ETab
    {
        Item,
        Lore,
        Miracle,
        Weapon,
    }

    [Header("Contents")]
    public UI_JournalContent_Item itemContent;
    public UI_JournalContent_Lore loreContent;
    public UI_JournalContent_Miracle miracleContent;
    public UI_JournalContent_Weapon weaponContent;

    [Header("Tab")]
    public ETab defaultTab = ETab.Item;

    /// <summary>
    /// True while the journal is open inside a dungeon.
    /// </summary>
    [HideInInspector]
    public bool openedInDungeon;

    /// <summary>
    /// Set by the contents when the save has to be written on close.
    /// </summary>
    [HideInInspector]
    public bool isChanged;

    /// <summary>
    /// Set by an opener that saves by itself (the preset panel); cleared on close.
    /// </summary>
    [HideInInspector]
    public bool ignoreSave;

    public ETab CurrentTab { get; private set; }

    private PlayerSpawner playerSpawner;
    private bool initialized;

    public void Connect(GameObject playerObject)
    {
        playerSpawner = playerObject.GetComponent<PlayerSpawner>();
        initialized = false;
    }

    public void Disconnect()
    {
        if (itemContent)
        {
            itemContent.Cleanup();
        }

        if (loreContent)
        {
            loreContent.Cleanup();
        }

        if (miracleContent)
        {
            miracleContent.Cleanup();
        }

        if (weaponContent)
        {
            weaponContent.Cleanup();
        }

        playerSpawner = null;
        initialized = false;
    }

    public override void OnOpened()
    {
        base.OnOpened();

        openedInDungeon = DungeonManager.Instance
                          && DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out var value)
                          && value != 0;
        isChanged = false;

        // The contents are set up once per player; the item content builds its search buttons
        // there.
        if (!initialized)
        {
            if (itemContent)
            {
                itemContent.Initialize(playerSpawner, this);
            }

            if (loreContent)
            {
                loreContent.Initialize(playerSpawner, this);
            }

            if (miracleContent)
            {
                miracleContent.Initialize(this);
            }

            if (weaponContent)
            {
                weaponContent.Initialize(this);
            }

            initialized = true;
        }

        OpenTab(defaultTab);
    }

    public override void OnClosed()
    {
        base.OnClosed();

        if (isChanged && !ignoreSave)
        {
            SaveManager.Save(true, false);
        }

        isChanged = false;
        ignoreSave = false;
    }

    public void OpenItemTab()
    {
        OpenTab(ETab.Item);
    }

    public void OpenLoreTab()
    {
        OpenTab(ETab.Lore);
    }

    public void OpenMiracleTab()
    {
        OpenTab(ETab.Miracle);
    }

    public void OpenWeaponTab()
    {
        OpenTab(ETab.Weapon);
    }

    /// <summary>
    /// Shows one tab's content (the others are hidden, which clears their lists) and builds it.
    /// </summary>
    public void OpenTab(ETab tab)
    {
        CurrentTab = tab;

        SetContentActive(itemContent, tab == ETab.Item);
        SetContentActive(loreContent, tab == ETab.Lore);
        SetContentActive(miracleContent, tab == ETab.Miracle);
        SetContentActive(weaponContent, tab == ETab.Weapon);

        switch (tab)
        {
            case ETab.Item:
                // The item content refreshes itself on enable (charm tab first).
                if (itemContent)
                {
                    itemContent.UpdateButtonTexts();
                }
                break;
            case ETab.Lore:
                if (loreContent)
                {
                    loreContent.RefreshLore();
                }
                break;
            case ETab.Miracle:
                if (miracleContent)
                {
                    miracleContent.RefreshMiracles();
                }
                break;
            case ETab.Weapon:
                if (weaponContent)
                {
                    weaponContent.RefreshWeapons();
                }
                break;
        }

        DoControlSelection(defaultSelectable);
    }

    private static void SetContentActive(Component content, bool active)
    {
        if (content && content.gameObject.activeSelf != active)
        {
            content.gameObject.SetActive(active);
        }
    }
}
