/*
 * Builds and filters the journal's item grid and its set-effect list. Initialize creates the
 * search buttons once: one per rarity, plus dual-charm, favorite, a line-break object, a "NONE"
 * tag and one tag per category found among usable items. It also creates one set-effect icon per
 * such category. The tab handlers call SetActiveInnerTab, which chooses which filter groups are
 * visible and then calls RefreshItems. The filter buttons change shared selection state and also
 * call RefreshItems. RefreshItems clears the old icons, creates one icon per matching item and
 * links them into a ten-column gamepad navigation grid. Discovery and favorite state come from
 * playerSpawner and SaveManager, so Initialize must run before the tab methods work.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_JournalContent_Item : MonoBehaviour
{
	/// <summary>
	/// Assigned by Initialize. RefreshItems reads openedInDungeon and writes defaultSelectable on
	/// it, and SetFavorite sets isChanged on it.
	/// </summary>
	[HideInInspector]
	public UI_JournalPanel parentPanel;

	public RectTransform tooltipAnchor;

	/// <summary>
	/// Null until Initialize and again after Cleanup. While it is null, OnEnable does nothing and
	/// every item reads as undiscovered and not favorite.
	/// </summary>
	private PlayerSpawner playerSpawner;

	[Header("Item")]
	public GameObject itemScrollViewObject;

	public RectTransform contentsContainer;

	public UI_ItemIcon iconPrefab_Artifact;

	public UI_ItemIcon iconPrefab_Tablet;

	public UI_ItemIcon iconPrefab_Ect;

	public Sprite unknownItemSprite;

	[Header("Combo")]
	public GameObject comboScrollViewObject;

	public RectTransform contentsContainer_Combo;

	public UI_JournalSetEffectIcon setEffectElementPrefab;

	/// <summary>
	/// Icons currently shown, in creation order. The navigation grid in RefreshItems uses each
	/// icon's index to find its row and column.
	/// </summary>
	private List<UI_ItemIcon> icons = new List<UI_ItemIcon>();

	[Header("Tab")]
	public Selectable charmTab;

	public GameObject charmTabActiveImage;

	public GameObject stoneTabletTabActiveImage;

	public GameObject miscTabActiveImage;

	public GameObject comboTabActiveImage;

	/// <summary>
	/// The tab the filter callbacks pass back to RefreshItems, so a filter change redraws the same
	/// tab.
	/// </summary>
	private EItemCategory currentCategory;

	[Header("Search")]
	public UI_JournalPanel_SearchOptionButton searchOptionButtonPrefab;

	public GameObject serchOptionGroup;

	public Transform searchOptionButtonContainer;

	public Transform sectorLineObject;

	/// <summary>
	/// An empty RectTransform created in Initialize, placed after the favorite button and before
	/// the tag buttons. It is active only while tag options are shown.
	/// </summary>
	private GameObject lineBreakObject;

	/// <summary>
	/// Set by SetActiveInnerTab to say whether the current tab uses rarity filtering. isTagOption
	/// does the same for tags.
	/// </summary>
	private bool isRarityOption;

	private bool isTagOption;

	public GameObject searchOptionGuide;

	public GameObject searchModeActiveImage;

	/// <summary>
	/// RefreshItems applies the rarity, tag, favorite and dual filters only while this is true.
	/// Turning it off through SetSearchOption resets all of them.
	/// </summary>
	private bool isSearchMode;

	private bool isFavoriteItemMode;

	private bool isDualCharmMode;

	public Color tagButtonDefaultColor = Color.white;

	public Color commonRarityColor = Color.white;

	public Color uncommonRarityColor = Color.white;

	public Color rareRarityColor = Color.white;

	public Color legendRarityColor = Color.white;

	public Color eternalRarityColor = new Color32(byte.MaxValue, 165, 202, byte.MaxValue);

	public Color favoriteColor = Color.green;

	public Color dualCharmColor = Color.green;

	public LocalizedString noneTagText = new LocalizedString();

	public LocalizedString favoriteText = new LocalizedString();

	public LocalizedString dualCharmText = new LocalizedString();

	private UI_JournalPanel_SearchOptionButton favoriteButton;

	private UI_JournalPanel_SearchOptionButton dualCharmButton;

	private UI_JournalPanel_SearchOptionButton eternalRarityButton;

	private UI_JournalPanel_SearchOptionButton selectedRarityButton;

	private UI_JournalPanel_SearchOptionButton selectedTagButton;

	/// <summary>
	/// An empty string means no filter. Otherwise it holds an EItemRarity name; selectedTag holds a
	/// category key or "NONE".
	/// </summary>
	private string selectedRarity = "";

	private string selectedTag = "";

	private List<string> availableCategories = new List<string>();

	/// <summary>
	/// A selection stays stored when the tab switches to one without that option. It simply stops
	/// filtering until a tab that uses the option is shown again.
	/// </summary>
	private bool IsActivateRaritySearch => selectedRarity != "" && isRarityOption;

	private bool IsActivateTagSearch => selectedTag != "" && isTagOption;

	private List<UI_JournalSetEffectIcon> setEffectElements = new List<UI_JournalSetEffectIcon>();

	/// <summary>
	/// Filled alongside icons and emptied by Clear, so the navigation grid only links icons that
	/// are currently shown.
	/// </summary>
	private Dictionary<UI_ItemIcon, UI_BratavexButton> iconBratavexButtonPairs = new Dictionary<UI_ItemIcon, UI_BratavexButton>();

	private List<UI_JournalPanel_SearchOptionButton> rarityOptionButtons = new List<UI_JournalPanel_SearchOptionButton>();

	private List<UI_JournalPanel_SearchOptionButton> tagOptionButtons = new List<UI_JournalPanel_SearchOptionButton>();

	/// <summary>
	/// Each enable returns to the Charm tab and rebuilds the grid. The method is skipped before
	/// Initialize, because SetActiveInnerTab uses dualCharmButton and lineBreakObject, which are
	/// created there.
	/// </summary>
	private void OnEnable()
	{
		if (!(playerSpawner == null))
		{
			currentCategory = EItemCategory.Charm;
			SetActiveInnerTab(EItemCategory.Charm);
		}
	}

	private void OnDisable()
	{
		Clear();
	}

	/// <summary>
	/// Shows the search guide only while a non-keyboard control scheme is active. If
	/// ControlsChangeHandler.Current is missing, the code falls through and the guide is hidden.
	/// </summary>
	private void Update()
	{
		if ((bool)ControlsChangeHandler.Current)
		{
			if (!ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
			{
				if (!searchOptionGuide.activeSelf)
				{
					searchOptionGuide.SetActive(value: true);
				}
				// Pressing the throw-item action moves focus to the first rarity button created.
				// This happens only if something is already selected and rarity buttons exist.
				if (rarityOptionButtons.Count > 0 && UIInputModule.current.throwItemControlAction.action.WasPressedThisFrame() && (bool)EventSystem.current.currentSelectedGameObject)
				{
					EventSystem.current.SetSelectedGameObject(rarityOptionButtons[0].gameObject);
				}
				return;
			}
		}
		if (searchOptionGuide.activeSelf)
		{
			searchOptionGuide.SetActive(value: false);
		}
	}

	/// <summary>
	/// Re-reads localized labels. Each rarity button's data is the enum name, which is parsed back
	/// to get the rarity name. The "NONE" tag uses noneTagText, and every other tag uses its
	/// category name.
	/// </summary>
	public void UpdateButtonTexts()
	{
		foreach (UI_JournalPanel_SearchOptionButton rarityOptionButton in rarityOptionButtons)
		{
			rarityOptionButton.UpdateShowText(ItemDatabase.GetItemRarityName((EItemRarity)Enum.Parse(typeof(EItemRarity), rarityOptionButton.data)).ToString());
		}
		foreach (UI_JournalPanel_SearchOptionButton tagOptionButton in tagOptionButtons)
		{
			if (tagOptionButton.data == "NONE")
			{
				tagOptionButton.UpdateShowText($"{noneTagText}");
			}
			else
			{
				tagOptionButton.UpdateShowText($"{ItemDatabase.FindItemCategory(tagOptionButton.data).categoryName}");
			}
		}
		favoriteButton.UpdateShowText($"{favoriteText}");
		dualCharmButton.UpdateShowText($"{dualCharmText}");
		foreach (UI_JournalSetEffectIcon setEffectElement in setEffectElements)
		{
			setEffectElement.UpdateCategoryNameText();
		}
	}

	public void Initialize(PlayerSpawner playerSpawner, UI_JournalPanel parentPanel)
	{
		this.parentPanel = parentPanel;
		this.playerSpawner = playerSpawner;
		currentCategory = EItemCategory.Charm;
		// Creates one button per EItemRarity value in enum order. Any value not listed in the
		// switch gets a white button.
		foreach (EItemRarity rarity in Enum.GetValues(typeof(EItemRarity)))
		{
			UI_JournalPanel_SearchOptionButton rarityButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
			string showText = ItemDatabase.GetItemRarityName(rarity).ToString();
			string data = rarity.ToString();
			Action<UI_JournalPanel_SearchOptionButton> action = SelectRarity;
			Color color;
			switch (rarity)
			{
			case EItemRarity.Common:
				color = commonRarityColor;
				break;
			case EItemRarity.Uncommon:
				color = uncommonRarityColor;
				break;
			case EItemRarity.Rare:
				color = rareRarityColor;
				break;
			case EItemRarity.Legend:
				color = legendRarityColor;
				break;
			case EItemRarity.Eternal:
				color = eternalRarityColor;
				break;
			default:
				color = Color.white;
				break;
			}
			rarityButton.Initialize(showText, data, action, color);
			rarityOptionButtons.Add(rarityButton);
			if (rarity == EItemRarity.Eternal)
			{
				eternalRarityButton = rarityButton;
			}
		}
		// The sibling order becomes: rarity buttons, sector line, dual, favorite, line break,
		// "NONE" tag, then the category tags.
		sectorLineObject.SetAsLastSibling();
		dualCharmButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
		dualCharmButton.Initialize(dualCharmText.ToString(), "DUAL", SelectDualCharm, dualCharmColor);
		favoriteButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
		favoriteButton.Initialize($"{favoriteText}", "FAVORITE", SelectFavorite, favoriteColor);
		lineBreakObject = new GameObject("<lb>");
		lineBreakObject.AddComponent<RectTransform>();
		lineBreakObject.transform.SetParent(searchOptionButtonContainer);
		charmTabActiveImage.SetActive(value: false);
		stoneTabletTabActiveImage.SetActive(value: false);
		miscTabActiveImage.SetActive(value: false);
		// This call runs before any tag button exists, so its tag visibility loop has nothing to
		// touch. It also triggers the first RefreshItems.
		SetActiveInnerTab(EItemCategory.Charm);
		UI_JournalPanel_SearchOptionButton noneTagButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
		noneTagButton.Initialize(noneTagText.ToString(), "NONE", SelectTag, tagButtonDefaultColor);
		tagOptionButtons.Add(noneTagButton);
		// Disabled and Hidden items are skipped, and TestOnly items count only in test mode. Each
		// new category gets exactly one tag button, in first-seen order. For example, items with
		// categories [A] and [A, B] produce buttons A then B.
		foreach (int item in ItemDatabase.GetAllItemID())
		{
			ItemEntity itemEntity = ItemDatabase.FindItemById(item);
			if (itemEntity.activeType == EItemActiveType.Disabled || itemEntity.activeType == EItemActiveType.Hidden || (itemEntity.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode)))
			{
				continue;
			}
			foreach (string category in itemEntity.categories)
			{
				if (!availableCategories.Contains(category))
				{
					availableCategories.Add(category);
					ItemCategoryEntity itemCategory = ItemDatabase.FindItemCategory(category);
					UI_JournalPanel_SearchOptionButton categoryTagButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
					categoryTagButton.Initialize(itemCategory.categoryName.ToString(), category, SelectTag, tagButtonDefaultColor, itemCategory.categoryIcon);
					tagOptionButtons.Add(categoryTagButton);
				}
			}
		}
		// Pressing up from any rarity button leads to the charm tab.
		foreach (UI_JournalPanel_SearchOptionButton rarityOptionButton in rarityOptionButtons)
		{
			if (rarityOptionButton.TryGetComponent<UI_BratavexButton>(out var rarityBratavexButton))
			{
				rarityBratavexButton.SetForceNavUp(charmTab, true);
			}
		}
		// One set-effect icon per collected category, in the same order as the tag buttons.
		foreach (string availableCategory in availableCategories)
		{
			UI_JournalSetEffectIcon setEffectIcon = UnityEngine.Object.Instantiate(setEffectElementPrefab, contentsContainer_Combo);
			setEffectIcon.Initialize(availableCategory);
			setEffectIcon.tooltipPosition = tooltipAnchor;
			setEffectElements.Add(setEffectIcon);
		}
		if ((bool)dualCharmButton && dualCharmButton.TryGetComponent<UI_BratavexButton>(out var dualCharmBratavexButton))
		{
			dualCharmBratavexButton.SetForceNavUp(charmTab, true);
		}
		if ((bool)favoriteButton && favoriteButton.TryGetComponent<UI_BratavexButton>(out var favoriteBratavexButton))
		{
			favoriteBratavexButton.SetForceNavUp(charmTab, true);
		}
	}

	/// <summary>
	/// Works as a radio group with deselect. Clicking the selected button clears the rarity filter,
	/// and clicking another button moves the selection to it.
	/// </summary>
	public void SelectRarity(UI_JournalPanel_SearchOptionButton button)
	{
		if ((bool)selectedRarityButton)
		{
			selectedRarityButton.SetSelected(value: false);
			if (selectedRarityButton == button)
			{
				selectedRarityButton = null;
				selectedRarity = "";
				RefreshItems(currentCategory);
				return;
			}
		}
		selectedRarity = button.data;
		selectedRarityButton = button;
		button.SetSelected(value: true);
		RefreshItems(currentCategory);
	}

	/// <summary>
	/// The same toggle rule as SelectRarity, applied to tags. Only one tag can filter at a time.
	/// </summary>
	public void SelectTag(UI_JournalPanel_SearchOptionButton button)
	{
		if ((bool)selectedTagButton)
		{
			selectedTagButton.SetSelected(value: false);
			if (selectedTagButton == button)
			{
				selectedTagButton = null;
				selectedTag = "";
				RefreshItems(currentCategory);
				return;
			}
		}
		selectedTag = button.data;
		selectedTagButton = button;
		button.SetSelected(value: true);
		RefreshItems(currentCategory);
	}

	/// <summary>
	/// Favorite and dual filters are independent on/off switches. Each one combines with the other
	/// filters.
	/// </summary>
	public void SelectFavorite(UI_JournalPanel_SearchOptionButton button)
	{
		isFavoriteItemMode = !isFavoriteItemMode;
		button.SetSelected(isFavoriteItemMode);
		RefreshItems(currentCategory);
	}

	public void SelectDualCharm(UI_JournalPanel_SearchOptionButton button)
	{
		isDualCharmMode = !isDualCharmMode;
		button.SetSelected(isDualCharmMode);
		RefreshItems(currentCategory);
	}

	public void Cleanup()
	{
		Clear();
		playerSpawner = null;
	}

	/// <summary>
	/// Always starts with Clear, so repeated calls never stack icons. The Combo tab only swaps the
	/// visible scroll view and builds no icons.
	/// </summary>
	public void RefreshItems(EItemCategory category = EItemCategory.Charm)
	{
		Clear();
		currentCategory = category;
		if (category == EItemCategory.Combo)
		{
			itemScrollViewObject.gameObject.SetActive(value: false);
			comboScrollViewObject.gameObject.SetActive(value: true);
			return;
		}
		itemScrollViewObject.gameObject.SetActive(value: true);
		comboScrollViewObject.gameObject.SetActive(value: false);
		foreach (int allItemID in ItemDatabase.GetAllItemID())
		{
			ItemEntity itemEntity = ItemDatabase.FindItemById(allItemID);
			// Eternal items appear only on the stone tablet tab, which matches SetActiveInnerTab
			// showing the eternal rarity button only there.
			if (itemEntity.rarity == EItemRarity.Eternal && category != EItemCategory.StoneTablet)
			{
				continue;
			}
			bool matchesTab = false;
			switch (category)
			{
			case EItemCategory.Charm:
				matchesTab = itemEntity.type == EItemType.Charm;
				break;
			case EItemCategory.StoneTablet:
				matchesTab = itemEntity.type == EItemType.StoneTablet;
				break;
			case EItemCategory.Misc:
				matchesTab = itemEntity.type == EItemType.Potion;
				break;
			}
			if (!matchesTab || itemEntity.activeType == EItemActiveType.Hidden || (itemEntity.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode)))
			{
				continue;
			}
			// All active filters must pass together. A "NONE" tag matches only items with an empty
			// category list.
			if (isSearchMode)
			{
				if (isFavoriteItemMode && !IsItemFavorite(allItemID) || isDualCharmMode && !itemEntity.isDual || (IsActivateRaritySearch && itemEntity.rarity.ToString() != selectedRarity))
				{
					continue;
				}
				if (IsActivateTagSearch)
				{
					if (selectedTag == "NONE")
					{
						if (itemEntity.categories.Count != 0)
						{
							continue;
						}
					}
					else if (!itemEntity.categories.Contains(selectedTag))
					{
						continue;
					}
				}
			}
			UI_ItemIcon original = iconPrefab_Artifact;
			if (itemEntity.type == EItemType.StoneTablet)
			{
				original = iconPrefab_Tablet;
			}
			else if (itemEntity.type == EItemType.Potion)
			{
				original = iconPrefab_Ect;
			}
			UI_ItemIcon itemIcon = UnityEngine.Object.Instantiate(original, contentsContainer);
			itemIcon.showCategory = false;
			// Only charms opened outside a dungeon show the favor guide and get the SetFavorite
			// click callback.
			if (parentPanel.openedInDungeon || itemEntity.type != EItemType.Charm)
			{
				itemIcon.showFavorGuide = false;
			}
			ItemMetadata data = new ItemMetadata(-1, allItemID, 1);
			if (!parentPanel.openedInDungeon && itemEntity.type == EItemType.Charm)
			{
				itemIcon.SetItem(data, SetFavorite);
			}
			else
			{
				itemIcon.SetItem(data, null);
			}
			// Undiscovered items show unknownItemSprite and skip the favorite mark.
			if (!IsItemDiscovered(allItemID))
			{
				itemIcon.SetItemToUnkown(unknownItemSprite);
			}
			else
			{
				itemIcon.SetFavorite(IsItemFavorite(allItemID));
			}
			itemIcon.tooltipPosition = tooltipAnchor;
			iconBratavexButtonPairs.Add(itemIcon, itemIcon.GetComponent<UI_BratavexButton>());
			icons.Add(itemIcon);
		}
		// Rows hold ten icons. For example, with 23 icons, index 15 is row 1, column 5. Up goes to
		// 5, and down clamps to index 22 because 25 is out of range. The last row, (23-1)/10 = 2,
		// has no down link. Right stops at column 9 or at the last icon.
		for (int i = 0; i < icons.Count; i++)
		{
			int row = i / 10;
			int column = i % 10;
			// The final false argument differs from the true passed when linking the search
			// buttons to charmTab; its meaning lives in UI_BratavexButton.
			iconBratavexButtonPairs[icons[i]].SetForceNavUp((row > 0) ? iconBratavexButtonPairs[icons[i - 10]] : null, false);
			iconBratavexButtonPairs[icons[i]].SetForceNavDown((row < (icons.Count - 1) / 10) ? iconBratavexButtonPairs[icons[Mathf.Min(i + 10, icons.Count - 1)]] : null, false);
			iconBratavexButtonPairs[icons[i]].SetForceNavLeft((column > 0) ? iconBratavexButtonPairs[icons[i - 1]] : null, false);
			iconBratavexButtonPairs[icons[i]].SetForceNavRight((column < 9 && i + 1 < icons.Count) ? iconBratavexButtonPairs[icons[i + 1]] : null, false);
		}
		// When the grid is empty, the panel keeps its previous defaultSelectable.
		if (icons.Count > 0)
		{
			parentPanel.defaultSelectable = icons[0].gameObject;
		}
		if (contentsContainer != null)
		{
			// Setting normalizedPosition to (1,1) puts the vertical scroll at the top after each
			// rebuild.
			ScrollRect componentInParent = contentsContainer.GetComponentInParent<ScrollRect>();
			if (componentInParent != null)
			{
				componentInParent.normalizedPosition = Vector2.one;
			}
		}
	}

	/// <summary>
	/// A right click first offers the item to UI_DevCommandlinePanel and stops if that succeeds.
	/// With keyboard and mouse, only a middle click toggles favorite; with other controls any
	/// button does. The favorite state is saved under "Item_Favorite_{id}" and the panel is marked
	/// changed.
	/// </summary>
	private void SetFavorite(PointerEventData.InputButton button, UI_ItemIcon icon)
	{
		if (button == PointerEventData.InputButton.Right && UI_DevCommandlinePanel.TryAcquireItemFromJournal(icon.Item.entityID))
		{
			return;
		}
		if (ControlsChangeHandler.Current.IsUsingKeyboardAndMouse && button != PointerEventData.InputButton.Middle)
		{
			return;
		}
		int entityID = icon.Item.entityID;
		ItemEntity itemEntity = ItemDatabase.FindItemById(entityID);
		if ((bool)itemEntity && itemEntity.type == EItemType.Charm)
		{
			bool wasFavorite = IsItemFavorite(entityID);
			SaveManager.Current.SetBool($"Item_Favorite_{entityID}", !wasFavorite);
			icon.SetFavorite(!wasFavorite, fromClick: true);
			parentPanel.isChanged = true;
		}
	}

	/// <summary>
	/// WitchHat items are checked by their save flag. Charms and stone tablets are checked against
	/// the spawner's unlock lists. Any other type counts as discovered.
	/// </summary>
	private bool IsItemDiscovered(int itemId)
	{
		if (playerSpawner == null)
		{
			return false;
		}
		ItemEntity itemEntity = ItemDatabase.FindItemById(itemId);
		if (itemEntity.activeType == EItemActiveType.WitchHat)
		{
			return SaveManager.Current.GetBool($"WitchHat_Item_{itemId}_Found");
		}
		if (itemEntity.type == EItemType.Charm)
		{
			return playerSpawner.unlockedCharms.Contains(itemId);
		}
		if (itemEntity.type == EItemType.StoneTablet)
		{
			return playerSpawner.unlockedStoneTablets.Contains(itemId);
		}
		return true;
	}

	private bool IsItemFavorite(int itemId)
	{
		if (playerSpawner == null)
		{
			return false;
		}
		return SaveManager.Current.GetBool($"Item_Favorite_{itemId}");
	}

	/// <summary>
	/// Destroys the icon objects but only hides the set-effect elements. Those are created once in
	/// Initialize and reused.
	/// </summary>
	private void Clear()
	{
		foreach (UI_ItemIcon icon in icons)
		{
			UnityEngine.Object.Destroy(icon.gameObject);
		}
		foreach (UI_JournalSetEffectIcon setEffectElement in setEffectElements)
		{
			setEffectElement.Showing = false;
		}
		icons.Clear();
		iconBratavexButtonPairs.Clear();
	}

	public void OnCharmTabSelected()
	{
		SetActiveInnerTab(EItemCategory.Charm);
	}

	public void OnStoneTabletTabSelected()
	{
		SetActiveInnerTab(EItemCategory.StoneTablet);
	}

	public void OnMiscTabSelected()
	{
		SetActiveInnerTab(EItemCategory.Misc);
	}

	public void OnComboTabSelected()
	{
		SetActiveInnerTab(EItemCategory.Combo);
	}

	/// <summary>
	/// Resets every tab highlight and option flag, then enables the options for the chosen tab.
	/// Charm gets rarity, tags and dual. StoneTablet gets rarity only and turns dual mode off. Misc
	/// and Combo get none. The favorite button is never hidden here.
	/// </summary>
	private void SetActiveInnerTab(EItemCategory category)
	{
		charmTabActiveImage.SetActive(value: false);
		stoneTabletTabActiveImage.SetActive(value: false);
		miscTabActiveImage.SetActive(value: false);
		comboTabActiveImage.SetActive(value: false);
		isRarityOption = false;
		isTagOption = false;
		switch (category)
		{
		case EItemCategory.Charm:
			charmTabActiveImage.SetActive(value: true);
			isRarityOption = true;
			isTagOption = true;
			dualCharmButton.gameObject.SetActive(value: true);
			break;
		case EItemCategory.StoneTablet:
			stoneTabletTabActiveImage.SetActive(value: true);
			isRarityOption = true;
			dualCharmButton.gameObject.SetActive(value: false);
			dualCharmButton.SetSelected(value: false);
			isDualCharmMode = false;
			break;
		case EItemCategory.Misc:
			miscTabActiveImage.SetActive(value: true);
			break;
		case EItemCategory.Combo:
			comboTabActiveImage.SetActive(value: true);
			break;
		}
		bool isStoneTablet = category == EItemCategory.StoneTablet;
		foreach (UI_JournalPanel_SearchOptionButton rarityOptionButton in rarityOptionButtons)
		{
			// The eternal rarity button is visible only on the stone tablet tab.
			rarityOptionButton.gameObject.SetActive(isRarityOption && (rarityOptionButton != eternalRarityButton || isStoneTablet));
		}
		foreach (UI_JournalPanel_SearchOptionButton tagOptionButton in tagOptionButtons)
		{
			tagOptionButton.gameObject.SetActive(isTagOption);
		}
		// An eternal rarity selection cannot survive leaving the tablet tab, so it is cleared
		// before refreshing. The bool check keeps two nulls from counting as a match.
		if (!isStoneTablet && selectedRarityButton == eternalRarityButton && (bool)selectedRarityButton)
		{
			selectedRarityButton.SetSelected(value: false);
			selectedRarityButton = null;
			selectedRarity = "";
		}
		lineBreakObject.SetActive(isTagOption);
		RefreshItems(category);
	}

	public void OnSearchOptionButtonClick()
	{
		SetSearchOption(!isSearchMode);
	}

	/// <summary>
	/// Turning search on changes no results, because every filter was already cleared when it was
	/// last turned off, so no refresh is needed. Turning it off clears all four filters and
	/// refreshes unless refresh is false.
	/// </summary>
	private void SetSearchOption(bool value, bool refresh = true)
	{
		isSearchMode = value;
		serchOptionGroup.SetActive(isSearchMode);
		searchModeActiveImage.SetActive(isSearchMode);
		if (!isSearchMode)
		{
			selectedRarity = "";
			selectedTag = "";
			if ((bool)selectedRarityButton)
			{
				selectedRarityButton.SetSelected(value: false);
			}
			if ((bool)selectedTagButton)
			{
				selectedTagButton.SetSelected(value: false);
			}
			selectedRarityButton = null;
			selectedTagButton = null;
			favoriteButton.SetSelected(value: false);
			isFavoriteItemMode = false;
			dualCharmButton.SetSelected(value: false);
			isDualCharmMode = false;
			if (refresh)
			{
				RefreshItems(currentCategory);
			}
		}
	}
}
