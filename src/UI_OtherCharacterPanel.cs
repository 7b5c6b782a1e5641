/*
 * Inspection panel for another character's inventory, potion storage, weapon, stats and miracles.
 * Open(UnitAvatar) refuses while the connected local player is in battle or a UI control stack is
 * active. OnOpened rebuilds the item grid, subscribes to the target's item and slot-level changes,
 * and fills the stat and miracle views. OnClosed unsubscribes and drops the target. Connect and
 * Disconnect only track the local PlayerAvatar. Selecting an icon opens a tooltip that depends on
 * the item type.
 */
using System;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

public class UI_OtherCharacterPanel : UIBase, IUIPlayerSettable
{
	/// <summary>
	/// The character being shown. Open sets it and OnClosed clears it, and HandleSlotLevelChanged
	/// needs it to be set.
	/// </summary>
	private UnitAvatar otherCharacter;

	private PlayerAvatar authority;

	[Header("Grid")]
	public Vector2 paddingBottomLeft = new Vector2(21f, 14f);

	public Vector2 paddingTopRight = new Vector2(21f, 23f);

	public Vector2 spacing = new Vector2(2f, 2f);

	public Vector2 cellSize = new Vector2(38f, 38f);

	[Header("Inventory")]
	public RectTransform inventoryZone;

	/// <summary>
	/// Grid icons keyed by slot position, so an update for a position finds its icon; the map is
	/// rebuilt on every open.
	/// </summary>
	private Dictionary<ItemPosition, UI_NewInventoryIcon> inventoryIcons = new Dictionary<ItemPosition, UI_NewInventoryIcon>();

	public UI_NewInventoryIcon inventoryIconPrefab;

	[Header("Inventory Potion Storage")]
	public RectTransform potionZone;

	public UI_NewInventoryIcon[] potionIcons = new UI_NewInventoryIcon[0];

	[Header("Local Tooltips")]
	public RectTransform tooltipsParent;

	/// <summary>
	/// Override parent for tooltips. While it is unset or destroyed, TooltipsParent falls back to
	/// tooltipsParent.
	/// </summary>
	private RectTransform currentTooltipsParent;

	[Header("Weapon")]
	public UI_WeaponIcon weaponIcon;

	[Header("Character Status")]
	public TextMeshProUGUI characterNameText;

	public TextMeshProUGUI levelText;

	public UI_Tab statTab;

	public UI_StatusTooltipOpener[] statElements = new UI_StatusTooltipOpener[0];

	public UI_StatsCategory[] categories = new UI_StatsCategory[0];

	public UI_StatsWeaponCategory[] weaponCategories = new UI_StatsWeaponCategory[0];

	[Header("Miracle")]
	public UI_MiracleButton miracleButtonPrefab;

	public Transform miracleContentsZone;

	/// <summary>
	/// Miracle buttons spawned on the last open; the next open destroys and rebuilds them.
	/// </summary>
	private List<UI_MiracleButton> generatedMiracleButtons = new List<UI_MiracleButton>();

	[Header("EA")]
	public GameObject eaButton;

	public RectTransform TooltipsParent
	{
		get
		{
			if ((bool)(UnityEngine.Object)currentTooltipsParent)
			{
				return currentTooltipsParent;
			}
			return tooltipsParent;
		}
		set
		{
			currentTooltipsParent = value;
		}
	}

	public void Connect(GameObject playerObject)
	{
		authority = playerObject.GetComponent<PlayerAvatar>();
	}

	public void Disconnect()
	{
		authority = null;
	}

	public void Open(UnitAvatar otherCharacter)
	{
		// With no connected authority, only the control stack check applies.
		if ((bool)(UnityEngine.Object)authority && authority.IsInBattle)
		{
			return;
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			return;
		}
		this.otherCharacter = otherCharacter;
		Open();
	}

	public override void OnOpened()
	{
		base.OnOpened();
		// Clears leftover icons first. With a null or destroyed target, the panel stays open with
		// an empty grid and nothing subscribed.
		ClearInventoryIcons();
		if (!(bool)(UnityEngine.Object)otherCharacter)
		{
			return;
		}
		otherCharacter.Inventory.OnItemUpdatedForClient += OnItemUpdated;
		otherCharacter.Inventory.levelMatrix.OnChange += HandleSlotLevelChanged;
		GameObject gameObject = null;
		// One icon per storage slot; IdxToPos maps the linear index to a grid position.
		for (int i = 0; i < otherCharacter.Inventory.CurrentInventoryStorage; i++)
		{
			UI_NewInventoryIcon uI_NewInventoryIcon = UnityEngine.Object.Instantiate(inventoryIconPrefab, inventoryZone);
			ItemPosition key = otherCharacter.Inventory.IdxToPos(i);
			inventoryIcons[key] = uI_NewInventoryIcon;
			uI_NewInventoryIcon.SetItemReference(otherCharacter.Inventory, key.x, key.y);
			uI_NewInventoryIcon.UpdateIcon();
			uI_NewInventoryIcon.rectTransform.sizeDelta = cellSize;
			// Places the icon from the top-left, with y going downward. x uses paddingBottomLeft
			// and y uses paddingTopRight. Example with the defaults, slot (2,1): x = 2*38 + 21 +
			// 2*2 = 101 and y = -(1*38 + 23 + 2*1) = -63.
			uI_NewInventoryIcon.rectTransform.anchoredPosition = new Vector2((float)key.x * cellSize.x + paddingBottomLeft.x + spacing.x * (float)key.x, 0f - ((float)key.y * cellSize.y + paddingTopRight.y + spacing.y * (float)key.y));
			uI_NewInventoryIcon.OnSelected += OnItemSelected;
			((Component)uI_NewInventoryIcon).gameObject.SetActive(true);
			// Applies the slot's current level right away. OP_CLEAR and the value passed are not
			// used, because the handler reads the level itself.
			HandleSlotLevelChanged(SyncIDictionary<ItemPosition, int>.Operation.OP_CLEAR, key, otherCharacter.Inventory.levelMatrix.GetValueOrDefault(key, 0));
		}
		// Potion slots use row 100 as their position. OnItemUpdated relies on that to send updates
		// to potionIcons by x.
		for (sbyte b = 0; b < potionIcons.Length; b = (sbyte)(b + 1))
		{
			potionIcons[b].SetItemReference(otherCharacter.Inventory, b, 100);
			potionIcons[b].OnSelected += OnItemSelected;
		}
		UpdateInventorySize(otherCharacter.Inventory.Width, otherCharacter.Inventory.Height, otherCharacter.Inventory.numberOfPotionStorage);
		WeaponControllerSimple weaponController = ((Component)otherCharacter).GetComponent<WeaponControllerSimple>();
		if ((bool)(UnityEngine.Object)weaponController)
		{
			weaponIcon.SetWeapon(weaponController.currentWeapon);
		}
		AvatarStatsHooker statsHooker = ((Component)otherCharacter).GetComponent<AvatarStatsHooker>();
		LevelController levelController = ((Component)otherCharacter).GetComponent<LevelController>();
		foreach (UI_StatusTooltipOpener statElement in statElements)
		{
			statElement.SetAvatar(statsHooker);
		}
		((TMP_Text)levelText).text = $"LV {levelController.currentLevel}";
		((TMP_Text)characterNameText).text = otherCharacter.Name;
		// Only the stat categories that the stats hooker reports are shown and refreshed.
		foreach (UI_StatsCategory category in categories)
		{
			if (statsHooker.HasCategory(category.categoryName))
			{
				((Component)category).gameObject.SetActive(true);
				category.UpdateStats(statsHooker);
			}
			else
			{
				((Component)category).gameObject.SetActive(false);
			}
		}
		foreach (UI_StatsWeaponCategory weaponCategory in weaponCategories)
		{
			// A weapon category is shown only when a current weapon exists and its type matches
			// the category.
			if ((bool)(UnityEngine.Object)weaponController && (bool)(UnityEngine.Object)weaponController.currentWeapon && weaponController.currentWeapon.weaponType == weaponCategory.relatedWeapon)
			{
				((Component)weaponCategory).gameObject.SetActive(true);
				weaponCategory.UpdateStats(statsHooker, weaponController);
			}
			else
			{
				((Component)weaponCategory).gameObject.SetActive(false);
			}
		}
		statTab.SelectTab(0, out var tabObject);
		// Earlier miracle buttons are destroyed before new ones are built; null miracles get no
		// button.
		foreach (UI_MiracleButton generatedMiracleButton in generatedMiracleButtons)
		{
			UnityEngine.Object.Destroy(((Component)generatedMiracleButton).gameObject);
		}
		generatedMiracleButtons.Clear();
		MiracleController miracleController = ((Component)otherCharacter).GetComponent<MiracleController>();
		if ((bool)(UnityEngine.Object)miracleController)
		{
			foreach (Miracle miracle in miracleController.miracles)
			{
				if ((bool)(UnityEngine.Object)miracle)
				{
					UI_MiracleButton miracleButton = UnityEngine.Object.Instantiate(miracleButtonPrefab, miracleContentsZone);
					miracleButton.Initialize(miracle);
					generatedMiracleButtons.Add(miracleButton);
				}
			}
		}
		if ((bool)(UnityEngine.Object)eaButton)
		{
			PlayerSpawner spawner = ((Component)otherCharacter).GetComponent<PlayerSpawner>();
			// The EA button shows only when the target has a PlayerSpawner with isEAPlayer set.
			eaButton.SetActive((bool)(UnityEngine.Object)spawner && spawner.isEAPlayer);
		}
		if ((bool)(UnityEngine.Object)gameObject)
		{
			defaultSelectable = gameObject;
		}
		else
		{
			defaultSelectable = tabObject;
		}
	}

	public override void OnClosed()
	{
		base.OnClosed();
		ClearInventoryIcons();
		// Handlers are removed only while the target still exists.
		if ((bool)(UnityEngine.Object)otherCharacter)
		{
			otherCharacter.Inventory.OnItemUpdatedForClient -= OnItemUpdated;
			otherCharacter.Inventory.levelMatrix.OnChange -= HandleSlotLevelChanged;
			otherCharacter = null;
		}
		for (sbyte b = 0; b < potionIcons.Length; b = (sbyte)(b + 1))
		{
			potionIcons[b].OnSelected -= OnItemSelected;
		}
	}

	/// <summary>
	/// Unhooks and destroys each icon that still exists, then empties the map, including entries
	/// for icons already destroyed.
	/// </summary>
	private void ClearInventoryIcons()
	{
		foreach (UI_NewInventoryIcon icon in inventoryIcons.Values)
		{
			if ((bool)(UnityEngine.Object)icon)
			{
				icon.OnSelected -= OnItemSelected;
				UnityEngine.Object.Destroy(((Component)icon).gameObject);
			}
		}
		inventoryIcons.Clear();
	}

	/// <summary>
	/// Shows the first potionStorage potion icons, so potionStorage must not exceed
	/// potionIcons.Length. It sizes the zone as padding on both sides, plus the cells, plus the
	/// gaps between them. Example with the defaults at 5 by 4: width = 21+21+5*38+2*4 = 240 and
	/// height = 14+23+4*38+2*3 = 195.
	/// </summary>
	private void UpdateInventorySize(int inventoryWidth, int inventoryHeight, int potionStorage)
	{
		float zoneWidth;
		float zoneHeight;
		for (int i = 0; i < potionIcons.Length; i++)
		{
			((Component)potionIcons[i]).gameObject.SetActive(false);
		}
		for (int j = 0; j < potionStorage; j++)
		{
			((Component)potionIcons[j]).gameObject.SetActive(true);
		}
		((Component)potionZone).gameObject.SetActive(potionStorage > 0);
		zoneWidth = paddingBottomLeft.x + paddingTopRight.x + (float)inventoryWidth * cellSize.x + spacing.x * (float)(inventoryWidth - 1);
		zoneHeight = paddingBottomLeft.y + paddingTopRight.y + (float)inventoryHeight * cellSize.y + spacing.y * (float)(inventoryHeight - 1);
		inventoryZone.sizeDelta = new Vector2(zoneWidth, zoneHeight);
		// While potion storage is shown, the grid is moved down 18.5 units; otherwise it sits at
		// the origin.
		if (potionStorage > 0)
		{
			inventoryZone.anchoredPosition = new Vector2(0f, -18.5f);
		}
		else
		{
			inventoryZone.anchoredPosition = new Vector2(0f, 0f);
		}
	}

	private void OnItemUpdated(NewItemOwnInstance item, ItemPosition pos)
	{
		// Rows below 100 are grid slots looked up by position. Row 100 and above are potion slots
		// indexed by x.
		if (pos.y < 100)
		{
			if (inventoryIcons.TryGetValue(pos, out var icon))
			{
				icon.UpdateIcon();
			}
		}
		else
		{
			potionIcons[pos.x].UpdateIcon();
		}
	}

	private void HandleSlotLevelChanged(SyncIDictionary<ItemPosition, int>.Operation op, ItemPosition key, int item)
	{
		// Reads the level from levelMatrix rather than from the callback value, falling back to 0
		// when the key is gone, so a removal resets the icon. Slots that have no icon are ignored.
		int level = 0;
		if (otherCharacter.Inventory.levelMatrix.TryGetValue(key, out var storedLevel))
		{
			level = storedLevel;
		}
		if (inventoryIcons.TryGetValue(key, out var icon))
		{
			icon.SetLevel(level);
		}
	}

	/// <summary>
	/// Empty slots open nothing. Charms and stone tablets get their own tooltip types, and the
	/// tablet tooltip takes the icon's rotation before it opens. Every other item uses the generic
	/// item tooltip. Each tooltip opens at half the icon's size and is then attached under
	/// TooltipsParent.
	/// </summary>
	private void OnItemSelected(UI_NewInventoryIcon icon)
	{
		if (icon.Item != null)
		{
			ItemEntity entity = icon.Item.Entity;
			if (entity.type == EItemType.Charm)
			{
				UIManager.Instance.GetElement<UI_CharmTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, icon.Item);
				UIManager.Instance.GetElement<UI_CharmTooltip>().AttachToUITarget(TooltipsParent);
			}
			else if (entity.type == EItemType.StoneTablet)
			{
				UIManager.Instance.GetElement<UI_StoneTabletTooltip>().SetCustomRotation(icon.rotation);
				UIManager.Instance.GetElement<UI_StoneTabletTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, icon.Item);
				UIManager.Instance.GetElement<UI_StoneTabletTooltip>().AttachToUITarget(TooltipsParent);
			}
			else
			{
				UIManager.Instance.GetElement<UI_ItemTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, icon.Item);
				UIManager.Instance.GetElement<UI_ItemTooltip>().AttachToUITarget(TooltipsParent);
			}
		}
	}
}
