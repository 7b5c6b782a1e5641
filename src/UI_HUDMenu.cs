/*
 * Drives the HUD menu buttons that toggle the character, stats, passive and preset panels for the
 * connected player's UnitAvatar. Connect subscribes to inventory, panel, quest and restart events
 * and decides which buttons to show from a destiny switch and saved values; Disconnect removes the
 * subscriptions that Connect made. Each Open*UI method closes its panel if it is already open.
 * Otherwise it refuses while a screen fade is running, while a UI control stack exists, or during
 * battle, and shows the localized battle message in that last case. Update also makes the menu
 * non-interactive during battle, and an inventory red dot follows item gains and clears.
 */
using UnityEngine;
public class UI_HUDMenu : UIBase, IUIPlayerSettable
{
	/// <summary>
	/// Shown through UI_SystemMessage for 3 seconds when a panel is refused during battle.
	/// </summary>
	[Header("Messages")]
	public LocalizedString cannotOpenInBattleState = new LocalizedString("");

	public CanvasGroup canvasGroup;

	/// <summary>
	/// Null until Connect runs; while it is null, every Open*UI method returns at once.
	/// </summary>
	private UnitAvatar avatar;

	/// <summary>
	/// Set only while the preset button is still locked, so Disconnect only unsubscribes a listener
	/// that was added.
	/// </summary>
	private PlayerSpawner playerSpawner;

	private QuestController questController;

	public GameObject inventoryReddot;

	public UI_CharacterStatusPanel characterPanel;

	public UI_StatsPanel statsPanel;

	public UI_PassivePanel passivePanel;

	public UI_PresetPanel presetPanel;

	public UI_BratavexButton inventoryButton;

	public UI_BratavexButton statsButton;

	public UI_BratavexButton passiveButton;

	public UI_BratavexButton presetButton;

	protected override void Awake()
	{
		base.Awake();
		// Each button is optional; submit input is turned off only on those that are assigned.
		if ((bool)inventoryButton)
		{
			inventoryButton.allowSubmitInput = false;
		}
		if ((bool)statsButton)
		{
			statsButton.allowSubmitInput = false;
		}
		if ((bool)passiveButton)
		{
			passiveButton.allowSubmitInput = false;
		}
		if ((bool)presetButton)
		{
			presetButton.allowSubmitInput = false;
		}
	}

	public void Connect(GameObject playerObject)
	{
		avatar = playerObject.GetComponent<UnitAvatar>();
		avatar.Inventory.OnItemAddedForClient += HandleItemAdded;
		avatar.Inventory.OnClear += HandleInventoryClear;
		if ((bool)characterPanel)
		{
			characterPanel.OnOpenUI += HandleOpenInventoryUI;
		}
		if (passiveButton != null)
		{
			// The passive button appears only once "RebuildHomeClear" is set; until then each
			// quest clear triggers a re-check.
			bool destinySwitch = SwitchManager.GetDestinySwitch("RebuildHomeClear", defaultIn: false);
			passiveButton.gameObject.SetActive(destinySwitch);
			if (!destinySwitch)
			{
				questController = playerObject.GetComponent<QuestController>();
				if ((bool)questController)
				{
					questController.OnQuestCleared += OnQuestClear;
				}
			}
		}
		if (presetButton != null)
		{
			bool presetUnlocked = false;
			bool homeRebuilt = SwitchManager.GetDestinySwitch("RebuildHomeClear", defaultIn: false);
			bool presetPurchased = SaveManager.Current.GetInt("TreeShopItem_14_PurchasedCount") > 0;
			bool deathChecked = SaveManager.Current.GetBool("PresetSelectorDeathCheck");
			// The preset button needs all three conditions: the switch, a purchase count above
			// zero, and the saved death-check flag. If any is missing, each client-side restart
			// triggers a re-check.
			presetUnlocked = homeRebuilt && presetPurchased && deathChecked;
			if (!presetUnlocked)
			{
				playerSpawner = playerObject.GetComponent<PlayerSpawner>();
				if ((bool)playerSpawner)
				{
					playerSpawner.OnGameRestartedClientSide += OnGameRestartedClientSide;
				}
			}
			presetButton.gameObject.SetActive(presetUnlocked);
		}
	}

	public void Disconnect()
	{
		avatar.Inventory.OnItemAddedForClient -= HandleItemAdded;
		avatar.Inventory.OnClear -= HandleInventoryClear;
		if ((bool)characterPanel)
		{
			characterPanel.OnOpenUI -= HandleOpenInventoryUI;
		}
		if ((bool)questController)
		{
			questController.OnQuestCleared -= OnQuestClear;
		}
		if ((bool)playerSpawner)
		{
			playerSpawner.OnGameRestartedClientSide -= OnGameRestartedClientSide;
			playerSpawner = null;
		}
		avatar = null;
	}

	public void Update()
	{
		// Runs every frame while connected, so clicks cannot reach the buttons during battle.
		if ((bool)avatar && (bool)canvasGroup)
		{
			canvasGroup.blocksRaycasts = !avatar.IsInBattle;
			canvasGroup.interactable = !avatar.IsInBattle;
		}
	}

	private void OnQuestClear(IQuest quest)
	{
		// Invoke looks the method up by name after 0.2 seconds; renaming UpdatePassiveButton would
		// stop the re-check.
		Invoke("UpdatePassiveButton", 0.2f);
	}

	private void UpdatePassiveButton()
	{
		bool destinySwitch = SwitchManager.GetDestinySwitch("RebuildHomeClear", defaultIn: false);
		passiveButton.gameObject.SetActive(destinySwitch);
	}

	private void OnGameRestartedClientSide()
	{
		Invoke("UpdatePresetButton", 0.2f);
	}

	/// <summary>
	/// Uses the same three conditions as Connect; keep the two in step.
	/// </summary>
	private void UpdatePresetButton()
	{
		bool destinySwitch = SwitchManager.GetDestinySwitch("RebuildHomeClear", defaultIn: false);
		bool presetPurchased = SaveManager.Current.GetInt("TreeShopItem_14_PurchasedCount") > 0;
		bool deathChecked = SaveManager.Current.GetBool("PresetSelectorDeathCheck");
		bool active = destinySwitch && presetPurchased && deathChecked;
		presetButton.gameObject.SetActive(active);
	}

	private void HandleItemAdded(NewItemOwnInstance item)
	{
		if ((bool)inventoryReddot)
		{
			// New items light the red dot; clearing the inventory or opening the character panel
			// turns it off.
			inventoryReddot.gameObject.SetActive(value: true);
		}
	}

	private void HandleInventoryClear()
	{
		if ((bool)inventoryReddot)
		{
			inventoryReddot.gameObject.SetActive(value: false);
		}
	}

	private void HandleOpenInventoryUI()
	{
		if ((bool)inventoryReddot)
		{
			inventoryReddot.gameObject.SetActive(value: false);
		}
	}

	public void OpenInventoryUI()
	{
		// ValidateScreenFader_UI passes only when no fade is in progress.
		if (!avatar || !ValidateScreenFader_UI())
		{
			return;
		}
		if (!characterPanel.IsOpened)
		{
			if (UIManager.Instance.CurrentControlStack != null)
			{
				return;
			}
			if (avatar.IsInBattle)
			{
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f);
				return;
			}
			// The reward panel is checked before the stats panel; the character panel is combined
			// with it using lastArray: false before opening.
			if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened)
			{
				characterPanel.ControlCombine(UIManager.Instance.GetElement<UI_SephiriteRewardPanel>(), lastArray: false);
				characterPanel.Open();
				return;
			}
			if (UIManager.Instance.GetElement<UI_StatsPanel>().IsOpened)
			{
				// When the stats panel is open, the character panel is combined with it;
				// OpenStatsUI mirrors this, so either panel can open alongside the other.
				characterPanel.ControlCombine(UIManager.Instance.GetElement<UI_StatsPanel>());
				characterPanel.Open();
				return;
			}
			if (UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_LevelUpPanel>()))
			{
				characterPanel.Open();
				return;
			}
			if (UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_NewWorldMapPanel>()))
			{
				characterPanel.Open();
				return;
			}
			// The game-over route also requires IsReadyStatsPanel.
			if ((UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_GameOverLabel>())) && UIManager.Instance.GetElement<UI_GameOverLabel>().IsReadyStatsPanel)
			{
				characterPanel.ControlCombine(UIManager.Instance.GetElement<UI_GameOverLabel>(), lastArray: false);
				characterPanel.Open();
				return;
			}
		}
		else
		{
			// Closing skips every check after the avatar and fader tests.
			characterPanel.Close();
		}
	}

	/// <summary>
	/// Mirrors OpenInventoryUI, with the stats and character panels swapped.
	/// </summary>
	public void OpenStatsUI()
	{
		if (!avatar || !ValidateScreenFader_UI())
		{
			return;
		}
		if (!statsPanel.IsOpened)
		{
			if (UIManager.Instance.CurrentControlStack != null)
			{
				return;
			}
			if (avatar.IsInBattle)
			{
				UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f);
				return;
			}
			if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened)
			{
				statsPanel.ControlCombine(UIManager.Instance.GetElement<UI_SephiriteRewardPanel>(), lastArray: false);
				statsPanel.Open();
				return;
			}
			if (UIManager.Instance.GetElement<UI_CharacterStatusPanel>().IsOpened)
			{
				statsPanel.ControlCombine(UIManager.Instance.GetElement<UI_CharacterStatusPanel>());
				statsPanel.Open();
				return;
			}
			if (UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_LevelUpPanel>()))
			{
				statsPanel.Open();
				return;
			}
			if (UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_NewWorldMapPanel>()))
			{
				statsPanel.Open();
				return;
			}
			if ((UIManager.Instance.CurrentControlStack == null || UIManager.Instance.CurrentControlStack.Contains(UIManager.Instance.GetElement<UI_GameOverLabel>())) && UIManager.Instance.GetElement<UI_GameOverLabel>().IsReadyStatsPanel)
			{
				statsPanel.ControlCombine(UIManager.Instance.GetElement<UI_GameOverLabel>(), lastArray: false);
				statsPanel.Open();
				return;
			}
		}
		else
		{
			statsPanel.Close();
		}
	}

	public void OpenPassiveUI()
	{
		if (!avatar || !ValidateScreenFader_UI())
		{
			return;
		}
		// The passive panel is never combined with other panels; it simply toggles.
		if (passivePanel.IsOpened)
		{
			passivePanel.Close();
			return;
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			return;
		}
		if (avatar.IsInBattle)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f);
		}
		else
		{
			passivePanel.Open();
		}
	}

	public void OpenPresetUI()
	{
		if (!avatar || !ValidateScreenFader_UI())
		{
			return;
		}
		if (presetPanel.IsOpened)
		{
			presetPanel.Close();
			return;
		}
		if (UIManager.Instance.CurrentControlStack != null)
		{
			return;
		}
		// Battle blocks the preset panel only when DungeonManager reports a nonzero "IsInDungeon".
		// With no DungeonManager or outside a dungeon, it opens even during battle.
		if ((bool)DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.TryGetValue("IsInDungeon", out var value) && value != 0 && avatar.IsInBattle)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotOpenInBattleState.ToString(), 3f);
		}
		else
		{
			presetPanel.Open();
		}
	}

	/// <summary>
	/// Passes when no ScreenFader exists, when no fade is running, or when the fade has reached
	/// FadeEnd.
	/// </summary>
	private bool ValidateScreenFader_PlayerMove()
	{
		if ((bool)ScreenFader.Instance)
		{
			if (ScreenFader.Instance.FadingState != ScreenFader.EFadingState.None)
			{
				return ScreenFader.Instance.FadingState == ScreenFader.EFadingState.FadeEnd;
			}
			return true;
		}
		return true;
	}

	/// <summary>
	/// Stricter than the player-move check: FadeEnd also fails.
	/// </summary>
	private bool ValidateScreenFader_UI()
	{
		if ((bool)ScreenFader.Instance)
		{
			return ScreenFader.Instance.FadingState == ScreenFader.EFadingState.None;
		}
		return true;
	}
}
