/*
 * Presents a grid of charm items from a cached list and lets the player pick a set whose
 * rarity-based costs fit within a storage limit; the picks go back through a callback when the
 * panel closes. Open stores the player, limit, earlier picks, candidate items and callback, and
 * OnOpened rebuilds the icons from them, restoring earlier picks that still fit and recording per
 * icon whether the charm suits the player's current weapon. Clicks go through HandleItemClick,
 * which toggles a pick and then refreshes the capacity bar, the selection frames and which icons
 * look selectable. Rarity, tag and favorite filter buttons built in Awake hide icons, and
 * SortingIcons reorders the rest and rewires gamepad navigation as a grid ten icons wide.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_DimensionPocketPanel : UIBase
{
	public RectTransform contentsZone;

	public UI_DimensionVaultItemIcon iconPrefab;

	private PlayerAvatar playerAvatar;

	private WeaponControllerSimple WeaponController;

	public LocalizedString skipString = new LocalizedString("UI_DimensionPocket_Skip");

	public LocalizedString noMoreItemString = new LocalizedString("UI_DimensionPocket_NoMoreItem");

	/// <summary>
	/// Rebuilt on every OnOpened; after SortingIcons its order matches sibling order and the
	/// navigation grid.
	/// </summary>
	private List<UI_DimensionVaultItemIcon> icons = new List<UI_DimensionVaultItemIcon>();

	/// <summary>
	/// Current picks in click order; their summed costs are checked against
	/// cachedDimensionPocketStorage, and their items are what OnClosed reports.
	/// </summary>
	private List<UI_DimensionVaultItemIcon> selectedVaultIcons = new List<UI_DimensionVaultItemIcon>();

	/// <summary>
	/// True when the charm can be used with the current weapon; icons whose prefab has no
	/// Charm_Basic get false. Read with the indexer, so each icon in icons needs an entry.
	/// </summary>
	private Dictionary<UI_DimensionVaultItemIcon, bool> iconCharmWeaponCheckList = new Dictionary<UI_DimensionVaultItemIcon, bool>();

	public RectTransform tooltipPosition;

	public LocalizedString dimensionPocketCannotString_StartingItem = new LocalizedString("UI_DimensionPocket_Cannot_StartingItem");

	public LocalizedString dimensionPocketCannotString_CannotAddable = new LocalizedString("UI_DimensionPocket_Cannot_CannotAddable");

	public LocalizedString dimensionPocketCannotString_CapacityError = new LocalizedString("UI_DimensionPocket_Cannot_CapacityError");

	public LocalizedString dimensionPocketCannotString_WeaponNotMatch = new LocalizedString("UI_DimensionPocket_Cannot_WeaponNotMatch");

	public EventReference selectionSound;

	public GameObject skipButton;

	/// <summary>
	/// Blocks clicks in HandleItemClick while true; OnClosed sets it back to false.
	/// </summary>
	private bool closeRequested;

	/// <summary>
	/// Counted per icon built in OnOpened and only written to the log.
	/// </summary>
	private int selectableItemCount;

	private int cachedDimensionPocketStorage;

	[Header("Cached Data")]
	private List<ItemMetadata> currentSelectedItem = new List<ItemMetadata>();

	private List<ItemMetadata> cachedDimensionPocketItem = new List<ItemMetadata>();

	[Header("Capacity")]
	public LayoutElement capacityImage;

	public Image currentCapacityImagePrefabs;

	public TextMeshProUGUI capacityText;

	public float borderSize = 4f;

	public Vector2 capacityIconSize = new Vector2(22f, 9f);

	public Vector2 currentCapacityIconSize = new Vector2(22f, 9f);

	private List<Image> currentCapacityImages = new List<Image>();

	[Header("Capacity Score")]
	public Color noItemColor = Color.red;

	public Color fullItemColor = Color.green;

	public Color midItemColor = Color.yellow;

	public LocalizedString dimensionPocketEndString_Cancel = new LocalizedString("UI_DimensionPocket_SkipButton");

	public LocalizedString dimensionPocketEndString_Complete = new LocalizedString("UI_DimensionPocket_CompleteButton");

	[Header("Search")]
	public UI_JournalPanel_SearchOptionButton searchOptionButtonPrefab;

	public Transform searchOptionButtonContainer;

	public GameObject searchOptionGuide;

	public Color tagButtonDefaultColor = Color.white;

	public Color commonRarityColor = Color.white;

	public Color uncommonRarityColor = Color.white;

	public Color rareRarityColor = Color.white;

	public Color legendRarityColor = Color.white;

	public Color favoriteColor = Color.white;

	private bool isFavoriteItemMode;

	public LocalizedString noneTagText = new LocalizedString();

	public LocalizedString favoriteText = new LocalizedString("ItemCategory_Favorites");

	/// <summary>
	/// Empty means no rarity filter; otherwise an EItemRarity name compared with rarity.ToString().
	/// </summary>
	private string selectedRarity = "";

	/// <summary>
	/// Empty means no tag filter, "NONE" keeps only items without categories, anything else is a
	/// category id to match.
	/// </summary>
	private string selectedTag = "";

	private List<string> availableCategories = new List<string>();

	private List<UI_JournalPanel_SearchOptionButton> rarityOptionButtons = new List<UI_JournalPanel_SearchOptionButton>();

	private List<UI_JournalPanel_SearchOptionButton> tagOptionButtons = new List<UI_JournalPanel_SearchOptionButton>();

	private UI_JournalPanel_SearchOptionButton favoriteButton;

	private UI_JournalPanel_SearchOptionButton selectedRarityButton;

	private UI_JournalPanel_SearchOptionButton selectedTagButton;

	private bool IsActivateRaritySearch => selectedRarity != "";

	private bool IsActivateTagSearch => selectedTag != "";

	[Header("Tutorial")]
	public LocalizedString dimensionPocketTutorialTitle = new LocalizedString("UI_PassivePanel_DimensionPocketTutorialTitle");

	public RectTransform[] dimensionPocketTutorialImagePrefab = new RectTransform[0];

	public RectTransform[] dimensionPocketTutorialTextPrefab = new RectTransform[0];

	/// <summary>
	/// Set by Open, invoked once in OnClosed with the picked items, then cleared.
	/// </summary>
	private event Action<PlayerAvatar, List<ItemMetadata>> OnSelectItem;

	/// <summary>
	/// Waits 0.4 seconds, opens the multi-image tutorial and clears the save flag so later openings
	/// skip it.
	/// </summary>
	private IEnumerator OpenDimensionPocketTutorial()
	{
		yield return new WaitForSeconds(0.4f);
		LocalizedString title = dimensionPocketTutorialTitle;
		UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(title.ToString(), dimensionPocketTutorialImagePrefab, dimensionPocketTutorialTextPrefab);
		SaveManager.Current.SetBool("StartingFountainTutorial3", value: false);
		SaveManager.Save();
	}

	protected override void Awake()
	{
		base.Awake();
		LocalizationManager.Instance.OnLanguageChanged += HandleLanguageChanged;
		// One rarity button per enum value except Eternal; the enum name is stored as button data
		// so HandleLanguageChanged can parse it back and ApplySearchOption can compare it.
		foreach (EItemRarity rarity in Enum.GetValues(typeof(EItemRarity)))
		{
			if (rarity != EItemRarity.Eternal)
			{
				UI_JournalPanel_SearchOptionButton rarityButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
				string showText = ItemDatabase.GetItemRarityName(rarity).ToString();
				string data = rarity.ToString();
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
				default:
					color = Color.white;
					break;
				}
				rarityButton.Initialize(showText, data, SelectRarity, color);
				rarityOptionButtons.Add(rarityButton);
			}
		}
		favoriteButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
		favoriteButton.Initialize($"{favoriteText}", "FAVORITE", SelectFavorite, favoriteColor);
		GameObject lineBreak = new GameObject("<lb>");
		lineBreak.AddComponent<RectTransform>();
		lineBreak.transform.SetParent(searchOptionButtonContainer);
		UI_JournalPanel_SearchOptionButton noneTagButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
		noneTagButton.Initialize(noneTagText.ToString(), "NONE", SelectTag, tagButtonDefaultColor);
		tagOptionButtons.Add(noneTagButton);
		// Builds one tag button per distinct category found on listed items; Disabled and Hidden
		// items are skipped, and TestOnly items count only while ScreenFader reports test mode.
		foreach (int allItemID in ItemDatabase.GetAllItemID())
		{
			ItemEntity itemEntity = ItemDatabase.FindItemById(allItemID);
			if (itemEntity.activeType == EItemActiveType.Disabled || itemEntity.activeType == EItemActiveType.Hidden || (itemEntity.activeType == EItemActiveType.TestOnly && (!ScreenFader.Instance || !ScreenFader.Instance.IsTestMode)))
			{
				continue;
			}
			foreach (string category in itemEntity.categories)
			{
				// availableCategories keeps a category shared by many items to a single button.
				if (!availableCategories.Contains(category))
				{
					availableCategories.Add(category);
					ItemCategoryEntity itemCategoryEntity = ItemDatabase.FindItemCategory(category);
					UI_JournalPanel_SearchOptionButton categoryButton = UnityEngine.Object.Instantiate(searchOptionButtonPrefab, searchOptionButtonContainer);
					categoryButton.Initialize(itemCategoryEntity.categoryName.ToString(), category, SelectTag, tagButtonDefaultColor, itemCategoryEntity.categoryIcon);
					tagOptionButtons.Add(categoryButton);
				}
			}
		}
	}

	private void Update()
	{
		// With a gamepad the search guide shows, and pressing the throw-item action while
		// something is selected moves focus to the first rarity button.
		if ((bool)ControlsChangeHandler.Current && !ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
		{
			if (!searchOptionGuide.activeSelf)
			{
				searchOptionGuide.SetActive(value: true);
			}
			if (rarityOptionButtons.Count > 0 && UIInputModule.current.throwItemControlAction.action.WasPressedThisFrame() && (bool)EventSystem.current.currentSelectedGameObject)
			{
				EventSystem.current.SetSelectedGameObject(rarityOptionButtons[0].gameObject);
			}
		}
		else if (searchOptionGuide.activeSelf)
		{
			searchOptionGuide.SetActive(value: false);
		}
	}

	private void OnDestroy()
	{
		LocalizationManager.Instance.OnLanguageChanged -= HandleLanguageChanged;
	}

	/// <summary>
	/// Rarity labels are rebuilt from the enum name stored in data; tag labels come from
	/// noneTagText for "NONE" or from the category looked up by its id.
	/// </summary>
	private void HandleLanguageChanged(string language)
	{
		foreach (UI_JournalPanel_SearchOptionButton rarityOptionButton in rarityOptionButtons)
		{
			rarityOptionButton.UpdateShowText(ItemDatabase.GetItemRarityName(Enum.Parse<EItemRarity>(rarityOptionButton.data)).ToString());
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
	}

	/// <summary>
	/// Single choice with toggle: clicking the selected button clears the filter, clicking another
	/// one moves the highlight and the filter to it.
	/// </summary>
	public void SelectRarity(UI_JournalPanel_SearchOptionButton button)
	{
		if (selectedRarityButton != null)
		{
			selectedRarityButton.SetSelected(value: false);
			if (selectedRarityButton == button)
			{
				selectedRarityButton = null;
				selectedRarity = "";
				ApplySearchOption();
				return;
			}
		}
		selectedRarity = button.data;
		selectedRarityButton = button;
		button.SetSelected(value: true);
		ApplySearchOption();
	}

	/// <summary>
	/// Same toggle rule as SelectRarity, for the tag filter.
	/// </summary>
	public void SelectTag(UI_JournalPanel_SearchOptionButton button)
	{
		if (selectedTagButton != null)
		{
			selectedTagButton.SetSelected(value: false);
			if (selectedTagButton == button)
			{
				selectedTagButton = null;
				selectedTag = "";
				ApplySearchOption();
				return;
			}
		}
		selectedTag = button.data;
		selectedTagButton = button;
		button.SetSelected(value: true);
		ApplySearchOption();
	}

	/// <summary>
	/// An independent on/off toggle that combines with the rarity and tag filters.
	/// </summary>
	public void SelectFavorite(UI_JournalPanel_SearchOptionButton button)
	{
		isFavoriteItemMode = !isFavoriteItemMode;
		button.SetSelected(isFavoriteItemMode);
		ApplySearchOption();
	}

	public override void OnOpened()
	{
		base.OnOpened();
		// Icons from the previous opening are destroyed and the lookup lists cleared before
		// rebuilding.
		selectableItemCount = 0;
		foreach (UI_DimensionVaultItemIcon icon in icons)
		{
			if ((bool)icon)
			{
				UnityEngine.Object.Destroy(icon.gameObject);
			}
		}
		icons.Clear();
		iconCharmWeaponCheckList.Clear();
		selectedVaultIcons.Clear();
		// Filter buttons are shown only if at least one listed charm is above Common.
		bool anyAboveCommon = false;
		// Running cost of restored picks. Example: storage 8 and earlier picks Rare (5) and
		// Uncommon (4); if the Rare icon is built first it restores to 5, and the Uncommon would
		// reach 9, so it is removed from currentSelectedItem.
		int restoredCapacity = 0;
		foreach (ItemMetadata item in cachedDimensionPocketItem)
		{
			ItemEntity itemEntity = ItemDatabase.FindItemById(item.entityID);
			if (!(itemEntity == null) && itemEntity.rarity != EItemRarity.Eternal && itemEntity.type == EItemType.Charm)
			{
				if (itemEntity.rarity > EItemRarity.Common)
				{
					anyAboveCommon = true;
				}
				UI_DimensionVaultItemIcon vaultIcon = UnityEngine.Object.Instantiate(iconPrefab, contentsZone);
				vaultIcon.SetCost(itemEntity.rarity);
				// The icon gets a new ItemMetadata copied from the item's ids and quantity; its
				// clicks go to HandleItemClick.
				vaultIcon.itemIcon.SetItem(new ItemMetadata(item.instanceID, item.entityID, item.quantity), HandleItemClick);
				vaultIcon.itemIcon.tooltipPosition = tooltipPosition;
				vaultIcon.itemIcon.SetFavorite(IsItemFavorite(item.entityID));
				// Matches an earlier pick by entity id; the break after a fit means each icon is
				// restored at most once.
				for (int selectedIndex = 0; selectedIndex < currentSelectedItem.Count; selectedIndex++)
				{
					if (currentSelectedItem[selectedIndex].entityID != item.entityID)
					{
						continue;
					}
					int capacity = GetCapacity(itemEntity.rarity);
					if (restoredCapacity + capacity > cachedDimensionPocketStorage)
					{
						currentSelectedItem.RemoveAt(selectedIndex);
						// Steps back so the element shifted into selectedIndex by RemoveAt is not skipped.
						selectedIndex--;
						continue;
					}
					restoredCapacity += capacity;
					selectedVaultIcons.Add(vaultIcon);
					break;
				}
				if (itemEntity.resourcePrefab.TryGetComponent<Charm_Basic>(out var charm))
				{
					// A weapon-related charm counts as usable only if the player has a current
					// weapon of the charm's related type; other charms always do.
					bool usableWithWeapon = !charm.isWeaponRelatedCharm || ((bool)WeaponController && (bool)WeaponController.currentWeapon && WeaponController.currentWeapon.weaponType == charm.relatedWeapon);
					iconCharmWeaponCheckList.Add(vaultIcon, usableWithWeapon);
				}
				else
				{
					iconCharmWeaponCheckList.Add(vaultIcon, value: false);
				}
				selectableItemCount++;
				icons.Add(vaultIcon);
			}
		}
		searchOptionButtonContainer.gameObject.SetActive(anyAboveCommon);
		SortingIcons();
		// Default focus is the first icon, or the skip button when no charm was listed.
		if (icons.Count > 0)
		{
			defaultSelectable = icons[0].gameObject;
		}
		else
		{
			defaultSelectable = skipButton;
		}
		UpdateCapacityText(selectedVaultIcons, cachedDimensionPocketStorage);
		Debug.Log((object)("selectableItemCount: " + selectableItemCount));
		if (SaveManager.Current.GetBool("StartingFountainTutorial3", fallback: true))
		{
			StartCoroutine(OpenDimensionPocketTutorial());
		}
	}

	/// <summary>
	/// Order: hidden (filtered) icons last, known items before unknown, picked before unpicked,
	/// weapon-usable before not, favorites before others, then ascending rarity value, then
	/// ascending entity id.
	/// </summary>
	private void SortingIcons()
	{
		icons.Sort(delegate(UI_DimensionVaultItemIcon a, UI_DimensionVaultItemIcon b)
		{
			if (!a.gameObject.activeSelf)
			{
				return 1;
			}
			if (!b.gameObject.activeSelf)
			{
				return -1;
			}
			int entityID = a.itemIcon.Item.entityID;
			int entityID2 = b.itemIcon.Item.entityID;
			ItemEntity itemEntity = ItemDatabase.FindItemById(entityID);
			ItemEntity itemEntity2 = ItemDatabase.FindItemById(entityID2);
			if (itemEntity != null && itemEntity2 == null)
			{
				return -1;
			}
			if (itemEntity == null && itemEntity2 != null)
			{
				return 1;
			}
			if (selectedVaultIcons.Contains(a) && !selectedVaultIcons.Contains(b))
			{
				return -1;
			}
			if (!selectedVaultIcons.Contains(a) && selectedVaultIcons.Contains(b))
			{
				return 1;
			}
			if (iconCharmWeaponCheckList[a] && !iconCharmWeaponCheckList[b])
			{
				return -1;
			}
			if (!iconCharmWeaponCheckList[a] && iconCharmWeaponCheckList[b])
			{
				return 1;
			}
			bool aIsFavorite = UI_DimensionPocketPanel.IsItemFavorite(entityID);
			bool bIsFavorite = UI_DimensionPocketPanel.IsItemFavorite(entityID2);
			if (aIsFavorite && !bIsFavorite)
			{
				return -1;
			}
			if (!aIsFavorite && bIsFavorite)
			{
				return 1;
			}
			if (itemEntity != null && itemEntity2 != null)
			{
				int rarityOrder = itemEntity.rarity.CompareTo(itemEntity2.rarity);
				if (rarityOrder != 0)
				{
					return rarityOrder;
				}
			}
			return entityID.CompareTo(entityID2);
		});
		// Sibling order follows the sorted list, and explicit navigation treats it as rows of 10.
		// Example with 23 icons: index 12 is row 1, column 2, with up 2, down 22, left 11, right
		// 13; index 15 goes down to min(25, 22) = 22; row 2 gets no down link and column 9 no
		// right link.
		for (int i = 0; i < icons.Count; i++)
		{
			icons[i].transform.SetSiblingIndex(i);
			int row = i / 10;
			int column = i % 10;
			icons[i].bratavexButton.SetForceNavUp((row > 0) ? icons[i - 10].bratavexButton : null);
			icons[i].bratavexButton.SetForceNavDown((row < (icons.Count - 1) / 10) ? icons[Mathf.Min(i + 10, icons.Count - 1)].bratavexButton : null);
			icons[i].bratavexButton.SetForceNavLeft((column > 0) ? icons[i - 1].bratavexButton : null);
			icons[i].bratavexButton.SetForceNavRight((column < 9 && i + 1 < icons.Count) ? icons[i + 1].bratavexButton : null);
		}
	}

	/// <summary>
	/// Favorites are stored per item id as a bool in the current save, under a key built from the
	/// id.
	/// </summary>
	public static bool IsItemFavorite(int itemId)
	{
		return SaveManager.Current.GetBool("Item_Favorite_" + itemId);
	}

	/// <summary>
	/// Filters combine: an icon stays visible only if it passes favorite mode, rarity and tag;
	/// re-sorting then moves hidden icons to the end and rebuilds navigation.
	/// </summary>
	private void ApplySearchOption()
	{
		foreach (UI_DimensionVaultItemIcon icon in icons)
		{
			ItemEntity itemEntity = ItemDatabase.FindItemById(icon.itemIcon.Item.entityID);
			if (isFavoriteItemMode && !IsItemFavorite(itemEntity.id))
			{
				icon.gameObject.SetActive(value: false);
			}
			else if (IsActivateRaritySearch && itemEntity.rarity.ToString() != selectedRarity)
			{
				icon.gameObject.SetActive(value: false);
			}
			else if (IsActivateTagSearch && selectedTag == "NONE" && itemEntity.categories.Count != 0)
			{
				icon.gameObject.SetActive(value: false);
			}
			else if (IsActivateTagSearch && selectedTag != "NONE" && !itemEntity.categories.Contains(selectedTag))
			{
				icon.gameObject.SetActive(value: false);
			}
			else
			{
				icon.gameObject.SetActive(value: true);
			}
		}
		SortingIcons();
	}

	/// <summary>
	/// The callback gets the picked items and is dropped so it fires once per Open; then the
	/// player, filters and button highlights are reset, while icons are left for OnOpened to
	/// rebuild.
	/// </summary>
	public override void OnClosed()
	{
		base.OnClosed();
		List<ItemMetadata> selectedItems = new List<ItemMetadata>();
		foreach (UI_DimensionVaultItemIcon selectedVaultIcon in selectedVaultIcons)
		{
			selectedItems.Add(selectedVaultIcon.itemIcon.Item);
		}
		this.OnSelectItem?.Invoke(playerAvatar, selectedItems);
		this.OnSelectItem = null;
		closeRequested = false;
		playerAvatar = null;
		selectedRarity = "";
		selectedTag = "";
		if (selectedRarityButton != null)
		{
			selectedRarityButton.SetSelected(value: false);
		}
		if (selectedTagButton != null)
		{
			selectedTagButton.SetSelected(value: false);
		}
		selectedRarityButton = null;
		selectedTagButton = null;
		isFavoriteItemMode = false;
		favoriteButton.SetSelected(value: false);
	}

	/// <summary>
	/// Stores everything OnOpened reads, then opens the panel; WeaponController is taken from the
	/// player for the charm weapon check.
	/// </summary>
	public void Open(PlayerAvatar playerAvatar, int cachedDimensionPocketStorage, List<ItemMetadata> currentSelectedItem, List<ItemMetadata> cachedDimensionPocketItem, Action<PlayerAvatar, List<ItemMetadata>> onSelectItem)
	{
		this.playerAvatar = playerAvatar;
		WeaponController = playerAvatar.GetComponent<WeaponControllerSimple>();
		this.currentSelectedItem = currentSelectedItem;
		this.cachedDimensionPocketStorage = cachedDimensionPocketStorage;
		this.cachedDimensionPocketItem = cachedDimensionPocketItem;
		this.OnSelectItem = onSelectItem;
		Open();
	}

	private void HandleItemClick(PointerEventData.InputButton button, UI_ItemIcon icon)
	{
		// Only left clicks on icons with a positive quantity are handled.
		if (closeRequested || button != PointerEventData.InputButton.Left || !icon || icon.Item.quantity <= 0)
		{
			return;
		}
		UI_DimensionVaultItemIcon vaultIcon = icon.GetComponent<UI_DimensionVaultItemIcon>();
		if (vaultIcon == null)
		{
			return;
		}
		// An item whose "OwnRestriction" stat parses as 1 is refused before the toggle, so it can
		// be neither added nor removed.
		if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(icon.Item.instanceID, "OwnRestriction"), out var ownRestriction) && ownRestriction == 1)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(dimensionPocketCannotString_StartingItem.ToString(), 3f);
			return;
		}
		// The weapon check blocks only adding; a picked icon that fails it can still be removed.
		if (!selectedVaultIcons.Contains(vaultIcon) && !iconCharmWeaponCheckList[vaultIcon])
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(dimensionPocketCannotString_WeaponNotMatch.ToString(), 3f);
			return;
		}
		// Clicking a picked icon removes it, hides its frame, plays the sound and refreshes,
		// skipping the adding checks.
		if (selectedVaultIcons.Count > 0)
		{
			bool deselected = false;
			for (int selectedIndex = selectedVaultIcons.Count - 1; selectedIndex >= 0; selectedIndex--)
			{
				if (!(selectedVaultIcons[selectedIndex] != vaultIcon))
				{
					if (icon.TryGetComponent<UI_DimensionVaultItemIcon>(out var deselectedIcon))
					{
						deselectedIcon.selectionFrame.gameObject.SetActive(value: false);
						deselectedIcon.selectionFrame.ResetAnimation();
					}
					selectedVaultIcons.RemoveAt(selectedIndex);
					deselected = true;
					break;
				}
			}
			if (deselected)
			{
				if (!selectionSound.IsNull)
				{
					RuntimeManager.PlayOneShot(selectionSound, base.transform.position);
				}
				UpdateCapacityText(selectedVaultIcons, cachedDimensionPocketStorage);
				return;
			}
		}
		ItemEntity itemEntity = ItemDatabase.FindItemById(icon.Item.entityID);
		// Hidden items and items marked cannotBeReward are refused.
		if (itemEntity.activeType == EItemActiveType.Hidden || itemEntity.cannotBeReward)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(dimensionPocketCannotString_CannotAddable.ToString(), 3f);
			return;
		}
		// Current picks plus the new cost must fit. Example: storage 10 with Common (3) and
		// Uncommon (4) picked is 7; another Common fits exactly at 10, a Rare (5) would make 12
		// and is refused.
		int capacity = GetCapacity(itemEntity.rarity);
		int selectedCapacity = 0;
		foreach (UI_DimensionVaultItemIcon selectedVaultIcon in selectedVaultIcons)
		{
			ItemEntity itemEntity2 = ItemDatabase.FindItemById(selectedVaultIcon.itemIcon.Item.entityID);
			selectedCapacity += GetCapacity(itemEntity2.rarity);
		}
		if (selectedCapacity + capacity > cachedDimensionPocketStorage)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(dimensionPocketCannotString_CapacityError.ToString(), 3f);
			return;
		}
		selectedVaultIcons.Add(vaultIcon);
		if (!selectionSound.IsNull)
		{
			RuntimeManager.PlayOneShot(selectionSound, base.transform.position);
		}
		UpdateCapacityText(selectedVaultIcons, cachedDimensionPocketStorage);
	}

	/// <summary>
	/// Rebuilds the bar: its width is maxCapacity units of capacityIconSize.x plus borderSize, and
	/// each pick adds a segment of cost times currentCapacityIconSize.x, laid left to right from
	/// half the border. Example with width 22, border 4, storage 10: bar 224 wide, Rare then Common
	/// give segments at x 2 (110 wide) and x 112 (66 wide).
	/// </summary>
	private void UpdateCapacityText(List<UI_DimensionVaultItemIcon> selected, int maxCapacity)
	{
		foreach (Image currentCapacityImage in currentCapacityImages)
		{
			UnityEngine.Object.Destroy(currentCapacityImage.gameObject);
		}
		currentCapacityImages.Clear();
		capacityImage.preferredWidth = (float)maxCapacity * capacityIconSize.x + borderSize;
		float segmentX = borderSize * 0.5f;
		int usedCapacity = 0;
		foreach (UI_DimensionVaultItemIcon selectedIcon in selected)
		{
			ItemEntity itemEntity = ItemDatabase.FindItemById(selectedIcon.itemIcon.Item.entityID);
			Image image = UnityEngine.Object.Instantiate(currentCapacityImagePrefabs, capacityImage.transform);
			((Component)image).gameObject.SetActive(true);
			image.rectTransform.anchoredPosition = new Vector2(segmentX, 0f);
			image.rectTransform.sizeDelta = new Vector2((float)GetCapacity(itemEntity.rarity) * currentCapacityIconSize.x, currentCapacityIconSize.y);
			((Graphic)image).color = ItemDatabase.GetColorViaItemRarity(itemEntity.rarity);
			segmentX += image.rectTransform.sizeDelta.x;
			usedCapacity += GetCapacity(itemEntity.rarity);
			currentCapacityImages.Add(image);
		}
		// No picks shows the cancel text in noItemColor; exactly full uses fullItemColor and
		// partial uses midItemColor, both with the complete text.
		if (selected.Count == 0)
		{
			((Graphic)capacityText).color = noItemColor;
			((TMP_Text)capacityText).text = dimensionPocketEndString_Cancel.ToString();
		}
		else if (usedCapacity == maxCapacity)
		{
			((Graphic)capacityText).color = fullItemColor;
			((TMP_Text)capacityText).text = dimensionPocketEndString_Complete.ToString();
		}
		else
		{
			((Graphic)capacityText).color = midItemColor;
			((TMP_Text)capacityText).text = dimensionPocketEndString_Complete.ToString();
		}
		UpdateItemSelectable(selected, maxCapacity);
	}

	/// <summary>
	/// Storage cost by rarity; any other rarity, Eternal included, costs 3 like Common.
	/// </summary>
	public static int GetCapacity(EItemRarity rarity)
	{
		return rarity switch
		{
			EItemRarity.Common => 3, 
			EItemRarity.Uncommon => 4, 
			EItemRarity.Rare => 5, 
			EItemRarity.Legend => 6, 
			_ => 3, 
		};
	}

	/// <summary>
	/// Frames show only on picks. Unpicked icons look unselectable when owned-restricted, too
	/// costly for what remains, or not weapon-usable; picked icons only when not weapon-usable.
	/// Example: storage 10 with 7 used leaves 3, so only Common-cost icons stay active.
	/// </summary>
	private void UpdateItemSelectable(List<UI_DimensionVaultItemIcon> selected, int maxCapacity)
	{
		foreach (UI_DimensionVaultItemIcon icon in icons)
		{
			icon.selectionFrame.gameObject.SetActive(value: false);
		}
		int usedCapacity = 0;
		foreach (UI_DimensionVaultItemIcon selectedIcon in selected)
		{
			selectedIcon.selectionFrame.gameObject.SetActive(value: true);
			ItemEntity itemEntity = ItemDatabase.FindItemById(selectedIcon.itemIcon.Item.entityID);
			usedCapacity += GetCapacity(itemEntity.rarity);
		}
		int remainingCapacity = maxCapacity - usedCapacity;
		foreach (UI_DimensionVaultItemIcon icon2 in icons)
		{
			bool activeMaterial = true;
			if (!selected.Contains(icon2))
			{
				if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(icon2.itemIcon.Item.instanceID, "OwnRestriction"), out var result) && result == 1)
				{
					activeMaterial = false;
				}
				if (activeMaterial && GetCapacity(ItemDatabase.FindItemById(icon2.itemIcon.Item.entityID).rarity) > remainingCapacity)
				{
					activeMaterial = false;
				}
				if (activeMaterial && !iconCharmWeaponCheckList[icon2])
				{
					activeMaterial = false;
				}
			}
			else if (!iconCharmWeaponCheckList[icon2])
			{
				activeMaterial = false;
			}
			icon2.SetActiveMaterial(activeMaterial);
		}
	}
}
