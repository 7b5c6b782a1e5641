/*
 * Shows every item in the item database that the player may take, sorted into tabs, and sends the
 * items the player picks into the connected avatar's inventory through inventory command calls.
 * Connect must run first: it stores the avatar and spawner that visibility checks and acquisition
 * read. OnOpened rebuilds the tabs from scratch. BuildTabs filters items per tab definition,
 * CreateTab makes one button and one content object per tab, and PopulateTab fills only the
 * selected tab with icons, destroying the icons of any earlier tab. Icon clicks and the gamepad
 * favorite action lead to TryAcquireItem or SetToggleFavorite. Favorites are per-item bools in
 * SaveManager.Current, and a save is written on close only if one was toggled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Needs Connect to have run before it is opened; until then avatar and playerSpawner are null, so
/// locked items are hidden and every acquire attempt returns false.
/// </summary>
public class UI_ItemBoxPanel : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// Inspector-editable description of one tab; editorOnly tabs appear only in the editor or in
    /// test mode, and a non-null tabContentPrefab replaces the panel-wide default for that tab.
    /// </summary>
    [Serializable]
    public class ItemBoxTabDefinition
    {
        public EItemBoxTabType type;
        public Sprite icon;
        public bool editorOnly;
        public UI_TabContent tabContentPrefab;
    }

    /// <summary>
    /// Pairs a tab definition with the items BuildTabs kept for it, in display order; its index in
    /// itemTabs is the same as the index of its button in tabButtons and its content in
    /// tabContents.
    /// </summary>
    private sealed class ItemTabData
    {
        public ItemBoxTabDefinition definition;
        public List<ItemEntity> items = new List<ItemEntity>();
    }

    /// <summary>
    /// Misc matches every item type that is neither Charm nor StoneTablet, as decided in
    /// MatchesTab.
    /// </summary>
    public enum EItemBoxTabType
    {
        Charm,
        StoneTablet,
        Misc
    }

    public UI_Tab tabBase;
    public UI_TabButton tabButtonPrefab;
    public Transform tabButtonContainer;
    public UI_TabContent tabContentPrefab;
    public Transform tabContentContainer;
    public UI_ItemIcon iconPrefab;
    public UI_ItemBoxTabArtifacts artifactGroupPrefab;
    public UI_BratavexButton ClearInventoryButton;
    public UI_BratavexButton GetFavoriteItemsButton;
    public List<ItemBoxTabDefinition> tabDefinitions = new List<ItemBoxTabDefinition>();
    public LocalizedString hasSameUniqueText = new LocalizedString("SystemMessage_UniqueEffectOverlapped");
    public LocalizedString hasConnectedUniqueItemText = new LocalizedString("SystemMessage_HasConnectedUniqueItem");
    public LocalizedString inventoryFullText = new LocalizedString("SystemMessage_InventoryIsFull");
    public LocalizedString limitQuantityText = new LocalizedString("SystemMessage_ItemLimitQuantity");
    public LocalizedString uniquePairLevelOverText = new LocalizedString("SystemMessage_UniquePairLevelOver");
    public LocalizedString getFavoriteItemsText = new LocalizedString("UI_ItemBoxPanel_GetFavoriteItems");
    public LocalizedString noFavoriteItemsText = new LocalizedString("UI_ItemBoxPanel_NoFavoriteItems");
    public LocalizedString clearInventoryText = new LocalizedString("UI_ItemBoxPanel_ClearInventory");

    /// <summary>
    /// Holds every icon made by CreateItemIcon for the tab now shown; ClearPreviewIcons destroys
    /// them all before another tab is filled.
    /// </summary>
    private List<UI_ItemIcon> icons = new List<UI_ItemIcon>();
    /// <summary>
    /// Keyed by item id for charms that have more than one distinct category; such a charm gets one
    /// icon per category group, and the list collects all of them so a favorite toggle updates
    /// every copy. Only the grouped charm layout fills it.
    /// </summary>
    private Dictionary<int, List<UI_ItemIcon>> dualCategoryIcons = new Dictionary<int, List<UI_ItemIcon>>();
    /// <summary>
    /// tabButtons, tabContents and itemTabs are filled together in CreateTab and share the same
    /// index for each tab.
    /// </summary>
    private readonly List<UI_TabButton> tabButtons = new List<UI_TabButton>();
    private readonly List<UI_TabContent> tabContents = new List<UI_TabContent>();
    private readonly List<ItemTabData> itemTabs = new List<ItemTabData>();
    /// <summary>
    /// Category group containers made by PopulateCharmTabGrouped, destroyed together with the
    /// icons.
    /// </summary>
    private readonly List<UI_ItemBoxTabArtifacts> artifactGroups = new List<UI_ItemBoxTabArtifacts>();
    public LocalizedString nonCategoryItemText = new LocalizedString("ItemCategory_None");
    private PlayerAvatar avatar;
    private PlayerSpawner playerSpawner;
    /// <summary>
    /// Set when a favorite is toggled and cleared on open, so OnClosed saves only if favorites
    /// changed during this opening.
    /// </summary>
    private bool isChanged;

    public void Connect(GameObject playerObject)
    {
        // GetComponent can return null; every later use checks avatar or playerSpawner before
        // touching them.
        avatar = playerObject.GetComponent<PlayerAvatar>();
        playerSpawner = playerObject.GetComponent<PlayerSpawner>();
    }

    public void Disconnect()
    {
        avatar = null;
        playerSpawner = null;
    }

    public override void OnOpened()
    {
        base.OnOpened();

        // Without the required prefab and container references nothing is built and the panel
        // stays empty.
        if (!HasRequiredReferences())
            return;

        RebuildTabs();
        if (itemTabs.Count == 0)
            return;

        // Keeps the previously selected tab if it still exists after the rebuild; the tab count
        // can shrink when a tab has no visible items. Example: tab 2 was selected but only 2 tabs
        // remain, so index 0 is used.
        var tabIndex = tabBase.CurrentSelectedTab;
        if (tabIndex < 0 || tabIndex >= itemTabs.Count)
            tabIndex = 0;

        // The tab is filled before SelectTab so its content and selectionOnOpened point at real
        // icons when it is selected.
        PopulateTab(tabIndex);
        tabBase.SelectTab(tabIndex, out var selectedGameObject);
        if (selectedGameObject)
            defaultSelectable = selectedGameObject;

        isChanged = false;
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // Every button, content object and icon is destroyed on close; the next OnOpened rebuilds
        // them all.
        ClearRuntimeObjects();

        if (isChanged)
            SaveManager.Save(true, false);
    }

    protected override void Awake()
    {
        base.Awake();
        // Listeners are attached once here, so both buttons must be assigned in the inspector
        // before Awake runs.
        ClearInventoryButton.onClick.AddListener(OnClearInventoryButtonClicked);
        GetFavoriteItemsButton.onClick.AddListener(OnGetFavoriteItemsButtonClicked);
    }

    void OnClearInventoryButtonClicked()
    {
        // All the work happens inside the callback given to the yes/no box; opening the box alone
        // changes nothing.
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(clearInventoryText.ToString(), () =>
        {
            // Both pickers drop any held item box icon first, as ClearPreviewIcons does, so
            // neither keeps hold of an icon while the inventory changes.
            var picker1 = UIManager.Instance.GetElement<UI_NewItemPicker>();
            if (picker1.CurrentItemBoxIcon)
                picker1.PickItemBoxIcon(null);
            var picker2 = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
            if (picker2.CurrentItemBoxIcon)
                picker2.PickItemBoxIcon(null);
            avatar.Inventory.RemoveDestructibleItems();
        });
    }

    void OnGetFavoriteItemsButtonClicked()
    {
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(getFavoriteItemsText.ToString(), () =>
        {
            var picker1 = UIManager.Instance.GetElement<UI_NewItemPicker>();
            if (picker1.CurrentItemBoxIcon)
                picker1.PickItemBoxIcon(null);
            var picker2 = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
            if (picker2.CurrentItemBoxIcon)
                picker2.PickItemBoxIcon(null);

            // Favorites are read only from the items in the built Charm tab, so charms that
            // IsItemVisible filtered out are never requested.
            if (itemTabs.Count == 0)
                return;

            var charmTab = itemTabs.Find(tab => tab.definition.type == EItemBoxTabType.Charm);
            if (charmTab == null)
                return;

            var favoriteIds = new List<int>();
            foreach (var item in charmTab.items)
            {
                if (item.type != EItemType.Charm)
                    continue;
                // The key format must match the one written in SetToggleFavorite and read in
                // CreateItemIcon.
                if (!SaveManager.Current.GetBool($"Item_Favorite_{item.id}", false))
                    continue;
                favoriteIds.Add(item.id);
            }

            if (favoriteIds.Count == 0)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(noFavoriteItemsText.ToString(), 2f, false);
                return;
            }

            // TryAcquireFavoriteItems filters the ids again and decides whether anything is sent.
            TryAcquireFavoriteItems(favoriteIds);
        });
    }

    void OnDestroy()
    {
    }

    private void Update()
    {
        // Only non keyboard-and-mouse controls are handled here; with a mouse, the middle button
        // does the same through HandlePreviewIconClicked.
        if (!ControlsChangeHandler.Current || ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
            return;

        if (!avatar || !avatar.Inventory)
            return;

        // Any value other than -1 blocks input, the same guard used by every acquire path.
        if (avatar.loadingScreenType != -1)
            return;

        if (UIInputModule.current)
        {
            if (UIInputModule.current.rotateItemControlAction.action.WasPressedThisFrame())
            {
                var selectedObject = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
                if (selectedObject && selectedObject.TryGetComponent<UI_ItemIcon>(out var icon))
                {
                    var item = ItemDatabase.FindItemById(icon.Item.entityID);
                    // icons.Contains limits the toggle to icons this panel created, so a selected
                    // item icon belonging to other UI is ignored.
                    if (item && item.type == EItemType.Charm && icons.Contains(icon)) // 장신구는 즐겨찾기 등록 가능
                    {
                        SetToggleFavorite(icon);
                    }
                }
            }
        }
    }

    private bool HasRequiredReferences()
    {
        // artifactGroupPrefab is not required here; without it the charm tab falls back to the
        // flat layout in PopulateTab.
        if (!tabBase || !tabButtonPrefab || !tabButtonContainer || !tabContentPrefab || !tabContentContainer || !iconPrefab)
        {
            Debug.LogWarning("UI_ItemBoxPanel.Initialize : 프리팹 참조가 아직 연결되지 않았습니다.", this);
            return false;
        }

        return true;
    }

    private void RebuildTabs()
    {
        // Starting from nothing keeps buttons and contents from piling up across repeated
        // openings.
        ClearRuntimeObjects();

        var allTabs = BuildTabs();
        if (allTabs.Count == 0)
        {
            Debug.LogWarning("UI_ItemBoxPanel.Initialize : 표시할 아이템이 없습니다.", this);
            return;
        }

        for (int t = 0; t < allTabs.Count; t++)
            CreateTab(allTabs[t], t);

        // tabBase receives arrays in the same order as itemTabs, so its tab indices match
        // PopulateTab's.
        tabBase.tabButtons = tabButtons.Cast<UI_TabButton>().ToArray();
        tabBase.tabContents = tabContents.ToArray();
        // This default is later replaced by the first icon of the filled tab, or by the tab button
        // if that tab is empty.
        defaultSelectable = tabButtons.Count > 0 ? tabButtons[0].gameObject : null;
    }

    /// <summary>
    /// The pickers are cleared first so neither still refers to an icon destroyed below.
    /// </summary>
    private void ClearPreviewIcons()
    {
        var itemPicker = UIManager.Instance.GetElement<UI_NewItemPicker>();
        if (itemPicker.CurrentItemBoxIcon)
            itemPicker.PickItemBoxIcon(null);

        var itemPickerController = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
        if (itemPickerController.CurrentItemBoxIcon)
            itemPickerController.PickItemBoxIcon(null);

        foreach (UI_ItemIcon icon in icons)
        {
            if (icon)
                Destroy(icon.gameObject);
        }

        icons.Clear();
        // dualCategoryIcons is cleared together with the icons its lists point to; if it were
        // kept, refilling the charm tab would call Dictionary.Add with an existing key, which
        // throws.
        dualCategoryIcons.Clear();
        foreach (UI_ItemBoxTabArtifacts group in artifactGroups)
        {
            if (group)
                Destroy(group.gameObject);
        }

        artifactGroups.Clear();
    }

    private void ClearRuntimeObjects()
    {
        ClearPreviewIcons();

        foreach (UI_TabButton tabButton in tabButtons)
        {
            if (tabButton)
                Destroy(tabButton.gameObject);
        }

        tabButtons.Clear();

        foreach (UI_TabContent tabContent in tabContents)
        {
            if (tabContent)
                Destroy(tabContent.gameObject);
        }

        tabContents.Clear();
        itemTabs.Clear();
        // Empty arrays leave tabBase with no references to the destroyed buttons and contents.
        tabBase.tabButtons = Array.Empty<UI_TabButton>();
        tabBase.tabContents = Array.Empty<UI_TabContent>();
    }

    /// <summary>
    /// For each definition in turn, scans all item ids in ascending order and keeps items that
    /// exist, pass IsItemVisible and match the tab type; tabs that end up with no items are
    /// dropped, so tab indices count only non-empty tabs.
    /// </summary>
    private List<ItemTabData> BuildTabs()
    {
        var result = new List<ItemTabData>();
        var definitions = GetTabDefinitions();

        foreach (var definition in definitions)
        {
            // Skipped editor-only definitions take up no index, so the tab indices shift down past
            // them.
            if (definition.editorOnly && !IsEditorOnlyTabVisible())
                continue;

            var tabData = new ItemTabData { definition = definition };
            var rawItemID = ItemDatabase.GetAllItemID().OrderBy(id => id);

            foreach (var rawID in rawItemID)
            {
                var item = ItemDatabase.FindItemById(rawID);
                if (!item)
                    continue;
                if (!IsItemVisible(item))
                    continue;
                if (!MatchesTab(item, definition.type))
                    continue;
                // Eternal 케른카드 숨김(이스터 에그 동작)
                if (definition.type == EItemBoxTabType.StoneTablet && item.rarity == EItemRarity.Eternal && !IsEditorOnlyTabVisible())
                    continue;

                tabData.items.Add(item);
            }

            // StoneTablet items are then reordered by the rarity enum's order, lowest first; the
            // other tabs stay in id order.
            if (definition.type == EItemBoxTabType.StoneTablet)
                tabData.items.Sort((a, b) => a.rarity.CompareTo(b.rarity));

            if (tabData.items.Count > 0)
                result.Add(tabData);
        }

        return result;
    }

    private void CreateTab(ItemTabData data, int tabIndex)
    {
        // The tab's place in itemTabs must equal tabIndex, because the click handler and
        // PopulateTab look tabs up by index.
        itemTabs.Add(data);

        var tabButton = Instantiate(tabButtonPrefab, tabButtonContainer);
        tabButton.gameObject.SetActive(true);
        tabButton.SetTabIcon(data.definition.icon);
        if (tabButton.TryGetComponent(out Button btn))
        {
            // The lambda captures this call's tabIndex, so each button fills and selects its own
            // tab, and every click rebuilds that tab's icons.
            btn.onClick.AddListener(() =>
            {
                PopulateTab(tabIndex);
                tabBase.SelectTab(tabIndex, out var selectedGameObject);
                if (selectedGameObject)
                    DoControlSelection(selectedGameObject);
            });
        }

        // The local name hides the field, so the panel-wide default has to be reached through
        // this.
        var tabContentPrefab = data.definition.tabContentPrefab ?
            data.definition.tabContentPrefab : this.tabContentPrefab;

        var tabContent = Instantiate(tabContentPrefab, tabContentContainer);
        tabContent.gameObject.SetActive(false);
        tabContent.parent = this;
        // Starts at the tab button; PopulateTab moves it to the tab's first icon once icons exist.
        tabContent.selectionOnOpened = tabButton.gameObject;

        tabButtons.Add(tabButton);
        tabContents.Add(tabContent);
    }

    private void PopulateTab(int tabIndex)
    {
        // Guards against indices that fit neither itemTabs nor tabContents, for example a click on
        // a stale button after a rebuild.
        if (tabIndex < 0 || tabIndex >= itemTabs.Count || tabIndex >= tabContents.Count)
            return;

        // Only one tab's icons exist at any time; filling a tab destroys those of the previous
        // one.
        ClearPreviewIcons();

        var data = itemTabs[tabIndex];
        var tabContent = tabContents[tabIndex];
        // Content without a UI_ItemBoxTab component gets no icons, and the old icons are already
        // gone, so that tab shows empty.
        if (!tabContent.TryGetComponent(out UI_ItemBoxTab itemTab))
            return;

        RectTransform tooltipPosition = null;
        var charStatusPanel = UIManager.Instance.GetElement<UI_CharacterStatusPanel>();
        // Tooltips go under the character status panel's reversed tooltip parent only while that
        // panel is open; otherwise tooltipPosition stays null.
        if (charStatusPanel && charStatusPanel.IsOpened)
            tooltipPosition = charStatusPanel.tooltipsParentReversed;

        UI_ItemIcon firstIcon = null;

        // The grouped layout needs artifactGroupPrefab; other tabs, and charms without that
        // prefab, are laid out as one flat list.
        if (data.definition.type == EItemBoxTabType.Charm && artifactGroupPrefab)
        {
            firstIcon = PopulateCharmTabGrouped(data, itemTab, tooltipPosition);
        }
        else
        {
            firstIcon = PopulateTabFlat(data, itemTab, tooltipPosition);
        }

        // An empty tab falls back to its own button as the selection target.
        tabContent.selectionOnOpened = firstIcon ? firstIcon.gameObject : tabButtons[tabIndex].gameObject;
        defaultSelectable = tabContent.selectionOnOpened;
    }

    private UI_ItemIcon PopulateTabFlat(
        ItemTabData data,
        UI_ItemBoxTab itemTab,
        RectTransform tooltipPosition)
    {
        // Icons are created in the order of data.items, so the first item becomes the default
        // selection.
        UI_ItemIcon firstIcon = null;
        for (int i = 0; i < data.items.Count; i++)
        {
            UI_ItemIcon icon = CreateItemIcon(data.items[i], itemTab.ContentRoot, tooltipPosition);
            if (firstIcon == null)
                firstIcon = icon;
        }
        return firstIcon;
    }

    /// <summary>
    /// Groups charms by category, listing an item once under each of its distinct categories and
    /// putting items with no categories under the empty-string key. Example: categories [A, B, A]
    /// become [A, B], so the item appears in groups A and B and is recorded in dualCategoryIcons;
    /// an item with no categories goes to the "" group. Named groups are sorted by display name,
    /// ignoring case in the current culture, and the "" group comes last.
    /// </summary>
    private UI_ItemIcon PopulateCharmTabGrouped(
        ItemTabData data,
        UI_ItemBoxTab itemTab,
        RectTransform tooltipPosition)
    {
        var groups = new Dictionary<string, List<ItemEntity>>();
        var comboNames = new List<string>();
        var normalizedCategories = new List<string>();

        foreach (var item in data.items)
        {
            // The buffer is reused for every item, so it is cleared first.
            normalizedCategories.Clear();
            if (item.categories.Count > 0)
            {
                for (int i = 0; i < item.categories.Count; i++)
                {
                    if (!normalizedCategories.Contains(item.categories[i]))
                        normalizedCategories.Add(item.categories[i]);
                }

                if (normalizedCategories.Count > 1)
                {
                    // Safe only because ClearPreviewIcons emptied dualCategoryIcons earlier in
                    // PopulateTab.
                    dualCategoryIcons.Add(item.id, new List<UI_ItemIcon>());
                }
            }
            else
            {
                normalizedCategories.Add(string.Empty);
            }

            for (int i = 0; i < normalizedCategories.Count; i++)
            {
                var categoryKey = normalizedCategories[i];

                if (!groups.ContainsKey(categoryKey))
                {
                    groups[categoryKey] = new List<ItemEntity>();
                    // Records the order in which groups were first seen; it is replaced by the
                    // sorted list below.
                    comboNames.Add(categoryKey);
                }

                groups[categoryKey].Add(item);
            }
        }

        // 카테고리가 있는 그룹은 이름순 정렬
        comboNames = comboNames
            .Where(c => !string.IsNullOrEmpty(c))
            .OrderBy(c =>
            {
                // A category key missing from the database sorts by the raw key itself.
                ItemCategoryEntity entity = ItemDatabase.FindItemCategory(c);
                return entity ? entity.Name : c;
            }, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // "NonCategory" 그룹이 있으면 마지막에 추가
        if (groups.ContainsKey(string.Empty))
            comboNames.Add(string.Empty);

        UI_ItemIcon firstIcon = null;

        foreach (var comboName in comboNames)
        {
            var items = groups[comboName];
            var artifactGroup = Instantiate(artifactGroupPrefab, itemTab.ContentRoot);
            artifactGroup.gameObject.SetActive(true);
            artifactGroups.Add(artifactGroup);

            // A non-empty key that the database cannot resolve also takes the else branch and
            // shows the non-category label.
            ItemCategoryEntity category = !string.IsNullOrEmpty(comboName) ?
                ItemDatabase.FindItemCategory(comboName) : null;
            if (category)
            {
                if (artifactGroup.comboImage)
                    artifactGroup.comboImage.sprite = category.categoryIcon;

                if (artifactGroup.comboText)
                    artifactGroup.comboText.text = category.Name;
            }
            else
            {
                // The group image is hidden rather than cleared, because there is no category icon
                // to show.
                if (artifactGroup.comboImage)
                    artifactGroup.comboImage.gameObject.SetActive(false);

                if (artifactGroup.comboText)
                    artifactGroup.comboText.text = nonCategoryItemText.ToString();
            }

            // Groups whose prefab has no contentsContainer take their icons as direct children.
            Transform container = artifactGroup.contentsContainer ?
                artifactGroup.contentsContainer : artifactGroup.transform;

            foreach (var item in items)
            {
                var icon = CreateItemIcon(item, container, tooltipPosition);

                // Every copy of a multi-category charm is recorded, so SetToggleFavorite can
                // update all of them.
                if (dualCategoryIcons.ContainsKey(item.id))
                    dualCategoryIcons[item.id].Add(icon);

                if (firstIcon == null)
                    firstIcon = icon;
            }
        }

        return firstIcon;
    }

    /// <summary>
    /// Builds one clickable icon for an entity and routes every click to HandlePreviewIconClicked.
    /// Only charms get favorite guides and a favorite mark, read from the same save key that
    /// SetToggleFavorite writes.
    /// </summary>
    private UI_ItemIcon CreateItemIcon(ItemEntity entity, Transform parent, RectTransform tooltipPosition)
    {
        var icon = Instantiate(iconPrefab, parent);
        icon.gameObject.SetActive(true);
        icon.SetItem(new ItemMetadata(-1, entity.id, 1), HandlePreviewIconClicked);
        icon.showTooltip = true;
        icon.showCategory = true;
        icon.tooltipPosition = tooltipPosition;
        icon.SetIgnoreOnClick(false);

        if (entity.type == EItemType.Charm)
        {
            icon.showFavorGuide = true;
            icon.showFavorGuide_ItemBox = true;

            var isAdded = SaveManager.Current.GetBool($"Item_Favorite_{entity.id}");
            icon.SetFavorite(isAdded, false);
        }

        // Registering the icon here lets ClearPreviewIcons destroy it and lets Update accept it
        // for favorite toggling.
        icons.Add(icon);
        return icon;
    }

    /// <summary>
    /// A non-empty inspector list wins. The fallback list sets neither icons nor content prefabs,
    /// so CreateTab uses the panel-wide content prefab and tabs get a null icon.
    /// </summary>
    private List<ItemBoxTabDefinition> GetTabDefinitions()
    {
        if (tabDefinitions != null && tabDefinitions.Count > 0)
            return tabDefinitions;

        return new List<ItemBoxTabDefinition>
        {
            new() { type = EItemBoxTabType.Charm },
            new() { type = EItemBoxTabType.StoneTablet },
            new() { type = EItemBoxTabType.Misc, editorOnly = true }
        };
    }

    /// <summary>
    /// True in the Unity editor, or when ScreenFader reports test mode; it unlocks editor-only
    /// tabs, hidden Eternal stone tablets and every item that IsItemVisible would filter.
    /// </summary>
    private bool IsEditorOnlyTabVisible()
    {
        if (Application.isEditor == true)
            return true;

        if (ScreenFader.Instance && ScreenFader.Instance.IsTestMode)
            return true;

        return false;
    }

    private bool MatchesTab(ItemEntity entity, EItemBoxTabType type)
    {
        return type switch
        {
            EItemBoxTabType.Charm => entity.type == EItemType.Charm,
            EItemBoxTabType.StoneTablet => entity.type == EItemType.StoneTablet,
            _ => entity.type != EItemType.Charm && entity.type != EItemType.StoneTablet,
        };
    }

    /// <summary>
    /// In editor or test mode every item passes. Otherwise it rejects Disabled, Hidden and TestOnly
    /// items and cannotBeReward items; Locked and PocketDimensionShop items pass only if the
    /// spawner's unlock list for their type holds the id. Example: a Locked potion whose id is in
    /// unlockedPotions is visible, while a Locked item of any other type beyond the three listed
    /// never is.
    /// </summary>
    private bool IsItemVisible(ItemEntity entity)
    {
        if (IsEditorOnlyTabVisible())
            return true;

        if (entity.activeType == EItemActiveType.Disabled
            || entity.activeType == EItemActiveType.Hidden
            || entity.activeType == EItemActiveType.TestOnly)
        {
            return false;
        }

        if (entity.cannotBeReward)
            return false;

        if (entity.activeType == EItemActiveType.Locked || entity.activeType == EItemActiveType.PocketDimensionShop)
        {
            // Without a connected spawner, no locked item can be shown as unlocked.
            if (!playerSpawner)
                return false;

            var unlocked = entity.type switch
            {
                EItemType.Charm => playerSpawner.unlockedCharms.Contains(entity.id),
                EItemType.StoneTablet => playerSpawner.unlockedStoneTablets.Contains(entity.id),
                EItemType.Potion => playerSpawner.unlockedPotions.Contains(entity.id),
                _ => false
            };

            if (!unlocked)
                return false;
        }

        return true;
    }

    /// <summary>
    /// With keyboard and mouse on a draggable icon: left click picks the icon into
    /// UI_NewItemPicker_Controller or drops it if it is already held, right click acquires the
    /// item, and middle click toggles a charm's favorite. In every other case, left or right click
    /// acquires the item.
    /// </summary>
    private void HandlePreviewIconClicked(PointerEventData.InputButton button, UI_ItemIcon icon)
    {
        if (!avatar || !avatar.Inventory)
            return;

        if (avatar.loadingScreenType != -1)
            return;

        if (icon is UI_ItemIconDraggable)
        {
            if (ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
            {
                if (button == PointerEventData.InputButton.Left)
                {
                    var itemPicker = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
                    if (itemPicker.CurrentItemBoxIcon == icon)
                        itemPicker.PickItemBoxIcon(null);
                    else
                        itemPicker.PickItemBoxIcon(icon as UI_ItemIconDraggable, true);
                    return;
                }

                if (button == PointerEventData.InputButton.Right)
                {
                    TryAcquireItem(icon.Item.entityID);
                    return;
                }

                if (button == PointerEventData.InputButton.Middle)
                {
                    var item = ItemDatabase.FindItemById(icon.Item.entityID);
                    if (item && item.type == EItemType.Charm) // 장신구는 즐겨찾기 등록 가능
                    {
                        SetToggleFavorite(icon);
                    }
                    return;
                }
            }
            else
            {
                if (button == PointerEventData.InputButton.Left || button == PointerEventData.InputButton.Right)
                {
                    TryAcquireItem(icon.Item.entityID);
                    return;
                }
            }
        }
        else
        {
            if (button == PointerEventData.InputButton.Left || button == PointerEventData.InputButton.Right)
            {
                TryAcquireItem(icon.Item.entityID);
                return;
            }
        }
    }

    /// <summary>
    /// Checks run in order: connected unique items already owned, the unique rules, then a full
    /// inventory and quantity limits. True means only that the add command was sent. showMessage
    /// silences the unique-related messages, but the Full and LimitQuantity messages are always
    /// shown.
    /// </summary>
    public bool TryAcquireItem(int itemId, ItemPosition targetPosition = default, bool showMessage = true)
    {
        if (!avatar || !avatar.Inventory)
            return false;
        if (avatar.loadingScreenType != -1)
            return false;
        var item = ItemDatabase.FindItemById(itemId);
        if (!item)
            return false;
        var inventory = avatar.Inventory;
        var addResult = inventory.CanAddItem(item);

        // A charm is refused if the inventory already holds any item listed in its
        // connectedUniqueItems.
        if (item.resourcePrefab && item.resourcePrefab.TryGetComponent(out Charm_Basic charm))
        {
            foreach (var connected in charm.connectedUniqueItems)
            {
                if (inventory.HasItem(connected, out _, out _, out _))
                {
                    if (showMessage)
                        UIManager.Instance.GetElement<UI_SystemMessage>().Open(
                            Loc.Convert(hasConnectedUniqueItemText.ToString(), "ITEMNAME", connected.Name), 2f, false);
                    return false;
                }
            }
        }

        // When uniquePairCount is zero or less, a HasSameUnique result blocks the add. Otherwise a
        // duplicate is allowed unless the owned copy's maxLevel is zero or less, or its Enchant
        // stat has reached maxLevel. Example: maxLevel 3 with Enchant "3" is refused, with "2" it
        // is allowed, and a value that does not parse skips the check.
        if (inventory.uniquePairCount <= 0)
        {
            if (addResult == ItemAdditionCheckResult.HasSameUnique)
            {
                if (showMessage)
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(hasSameUniqueText.ToString(), "ITEMNAME", item.Name), 2f, false);
                return false;
            }
        }
        else
        {
            if (inventory.HasItem(item, out var page, out var y, out _))
            {
                var ownItem = inventory.FindItem(page, y);
                if (ownItem?.Charm != null)
                {
                    if (ownItem.Charm.maxLevel <= 0)
                    {
                        if (showMessage)
                            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(uniquePairLevelOverText.ToString(),
                                "ITEMNAME", item.Name), 3f, false);
                        return false;
                    }

                    if (DungeonManager.Instance && int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(ownItem.InstanceID, "Enchant"), out var enchantLevel) &&
                        enchantLevel >= ownItem.Charm.maxLevel)
                    {
                        if (showMessage)
                            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(uniquePairLevelOverText.ToString(),
                                "ITEMNAME", item.Name), 3f, false);
                        return false;
                    }
                }
            }
        }

        if (addResult == ItemAdditionCheckResult.Full)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullText.ToString(), 2f, false);
            return false;
        }
        if (addResult == ItemAdditionCheckResult.LimitQuantity)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(limitQuantityText.ToString(), "ITEMNAME", item.Name), 2f, false);
            return false;
        }

        // Only a slot with non-negative coordinates is requested; if that slot is already
        // occupied, the request falls back to -1, -1, like the no-target case.
        if (targetPosition.x >= 0 && targetPosition.y >= 0)
        {
            if (inventory.inventoryMatrix.TryGetValue(new ItemPosition(targetPosition.x, targetPosition.y), out var targetItem) && targetItem != null)
                inventory.CmdAddItemInTrainingSchool(itemId, -1, -1);
            else
                inventory.CmdAddItemInTrainingSchool(itemId, targetPosition.x, targetPosition.y);
        }
        else
        {
            inventory.CmdAddItemInTrainingSchool(itemId, -1, -1);
        }

        return true;
    }

    /// <summary>
    /// Keeps the ids that exist and pass IsItemVisible, then refuses outright if none remain or the
    /// inventory has no empty slot. The loop counts candidates that would take a slot, silently
    /// skipping those the unique or quantity rules refuse, and returns false on a Full result. All
    /// candidate ids, skipped ones included, are then sent in one command.
    /// </summary>
    public bool TryAcquireFavoriteItems(List<int> itemIds)
    {
        if (!avatar || !avatar.Inventory)
            return false;
        if (avatar.loadingScreenType != -1)
            return false;

        var candidateIds = new List<int>();
        var candidateItems = new List<ItemEntity>();
        foreach (var itemId in itemIds)
        {
            var item = ItemDatabase.FindItemById(itemId);
            if (!item)
                continue;

            if (!IsItemVisible(item))
                continue;

            candidateIds.Add(itemId);
            candidateItems.Add(item);
        }

        if (candidateIds.Count == 0)
            return false;

        var inventory = avatar.Inventory;
        // usedSlots counts slot-taking candidates; it is compared only with the empty-slot count
        // taken before the loop.
        var usedSlots = 0;

        var emptySlots = inventory.GetEmptySlotCount();
        if (emptySlots == 0)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullText.ToString(), 2f, false);
            return false;
        }

        foreach (var item in candidateItems)
        {
            var addResult = inventory.CanAddItem(item);

            if (item.resourcePrefab && item.resourcePrefab.TryGetComponent(out Charm_Basic charm))
            {
                foreach (var connected in charm.connectedUniqueItems)
                    inventory.HasItem(connected, out _, out _, out _);
            }

            // Same unique and level rules as TryAcquireItem, but a failing item is skipped without
            // a message.
            if (inventory.uniquePairCount <= 0)
            {
                if (addResult == ItemAdditionCheckResult.HasSameUnique)
                    continue;
            }
            else
            {
                if (inventory.HasItem(item, out var page, out var y, out _))
                {
                    var ownItem = inventory.FindItem(page, y);
                    if (ownItem?.Charm != null)
                    {
                        if (ownItem.Charm.maxLevel <= 0)
                            continue;

                        if (DungeonManager.Instance && int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(ownItem.InstanceID, "Enchant"), out var enchantLevel) &&
                            enchantLevel >= ownItem.Charm.maxLevel)
                        {
                            continue;
                        }
                    }
                }
            }

            if (addResult == ItemAdditionCheckResult.LimitQuantity)
                continue;
            if (addResult == ItemAdditionCheckResult.Full)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullText.ToString(), 2f, false);
                return false;
            }

            // 실제 슬롯 소비는 서버에서 처리하므로 클라이언트는 무리하게 위치 계산하지 않음.
            // 다만 UI에서 최소한의 선차단을 위해 1차 소비만 체크.
            usedSlots++;
            if (usedSlots > emptySlots)
            {
                // 모두 같은 희귀 아이템일 가능성까지 배제할 수 없으니 일단 끝까지 전송
                break;
            }
        }

        // Example: 2 empty slots and 3 passing candidates make usedSlots 3, so the loop stops, the
        // full message is shown, and the command is still sent with every candidate id.
        if (usedSlots > emptySlots)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullText.ToString(), 2f, false);
        }

        inventory.CmdAddItemsInTrainingSchool(candidateIds.ToArray());
        return true;
    }

    /// <summary>
    /// Flips the saved favorite flag for the icon's item and updates the marks to match. The value
    /// in SaveManager.Current changes at once; the save itself is written in OnClosed through
    /// isChanged.
    /// </summary>
    public void SetToggleFavorite(UI_ItemIcon icon)
    {
        int itemId = icon.Item.entityID;
        var key = $"Item_Favorite_{itemId}";
        var currValue = SaveManager.Current.GetBool(key);
        SaveManager.Current.SetBool(key, !currValue);

        // A multi-category charm has one icon per group, and all of them, including the clicked
        // one, are in its list.
        if (dualCategoryIcons.ContainsKey(itemId))
        {
            foreach (var item in dualCategoryIcons[itemId])
            {
                item.SetFavorite(!currValue);
            }
        }
        else
        {
            icon.SetFavorite(!currValue);
        }
        isChanged = true;
    }
}
