/*
 * Runs a panel where the player builds a fruit skewer: a limited number of category fruits, each
 * with a positive or negative value, plus an optional adaptive item drop bonus that takes up one
 * slot. OnOpened creates one category icon for each category of the player's unlocked charms that
 * are not disabled or hidden. It then restores the saved selection through AddFruit with isForce
 * set, and refreshes the effect list and the button locks. AddFruit, RemoveFruit, the bonus
 * toggles and ResetFruitSkewer keep the selection dictionary and the per-category plus and minus
 * counters in step, and every path that changes the selection then calls
 * RefreshCategoryButtonLockState. OnClosed writes the selection back to the save and destroys
 * every spawned icon. The player spawner must be connected through Connect before the panel opens,
 * because OnOpened reads it directly.
 */
#pragma warning disable 649
using Cysharp.Threading.Tasks;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using FMODUnity;
using TMPro;
using System.Linq;
using UnityEngine.EventSystems;


public class UI_FruitSkewerPanel : UIBase, IUIPlayerSettable
{
	/// <summary>
	/// Category icons keyed by category name, filled in OnOpened and destroyed in OnClosed.
	/// </summary>
	private Dictionary<string, UI_FruitSkewerCategoryIcon> fruitIconList	= new Dictionary<string, UI_FruitSkewerCategoryIcon>	();
	private List<string> categoryList = new List<string>();
	/// <summary>
	/// Selected fruits mapped to their spawned icons. FruitData does not override equality, so keys
	/// compare by reference, and two fruits with the same category and value are separate entries.
	/// </summary>
	private Dictionary<FruitData, UI_FruitSkewerSelectedIcon> selectedFruitDataPairList = new Dictionary<FruitData, UI_FruitSkewerSelectedIcon>();
	/// <summary>
	/// Per-category counts of selected fruits with value &gt;= 0 (plus) and value &lt; 0 (minus).
	/// They are checked against the fruitSkewerPlusLimitCount and fruitSkewerMinusLimitCount
	/// constants.
	/// </summary>
	private Dictionary<string, int> categoryPlusSelectedCount = new Dictionary<string, int>();
	private Dictionary<string, int> categoryMinusSelectedCount = new Dictionary<string, int>();

	/// <summary>
	/// Spawned effect rows keyed by category, or by category + "_ERROR" for rows built from fruits
	/// past the slot limit.
	/// </summary>
	private Dictionary<string, UI_FruitSkewerEffectInfo> effectInfoList = new Dictionary<string, UI_FruitSkewerEffectInfo>();

	public override bool MarksPlayerAsPreparing => true;


	public Color errorFruitCountTextColor = Color.red;
	public Color defaultFruitCountTextColor = new Color(1.0f, 0.7411765f, 0.0f);


	private PlayerSpawner playerSpawner;

	/// <summary>
	/// Last count shown in fruitCountText, so Update rewrites the text only when the count changes.
	/// OnOpened sets it to -1 to force a redraw on the first frame.
	/// </summary>
	private int pevCurSelectedFruitCount = 0;

	public class FruitData
	{
		public string category;
		public int value;
	}

	public RectTransform tooltipPosition;


	public LocalizedString maxSelectedFruitCountMessage;
	public LocalizedString errorMaxSelectedFruitCountMessage;

	/// <summary>
	/// Recomputed on every read: the fruitSkewerDefaultCount constant plus the avatar's FRUITCOUNT
	/// stat. With no spawner or avatar, only the default is used.
	/// </summary>
	private int MaxSelectedFruitCount
	{
		get
		{
			int defCount = KeywordDatabase.GetConstValue("fruitSkewerDefaultCount");
			int addCount = 0;
			if (playerSpawner != null && playerSpawner.PlayerAvatar != null)
			{
				addCount = playerSpawner.PlayerAvatar.GetCustomStatUnsafe("FRUITCOUNT");
			}
			return defCount + addCount;
		}
	}

	//--Fruit Skewer Objects
	public TextMeshProUGUI fruitCountText;
	public GameObject resetButtonObj;
	//--Adaptive Item Drop Bonus
	[Header("Adaptive Item Drop Bonus")]
	public GameObject adaptiveItemDropBonusEnabledMessageObj;
	public GameObject adaptiveItemDropBonusSelectedButtonObj;
	public GameObject adaptiveItemDropBonusSelectLimitMessageObj;
	public UI_BratavexButton adaptiveItemDropBonusOnButton;
	public UI_BratavexButton adaptiveItemDropBonusOffButton;

	private bool adaptiveItemDropBonusSelected = false;

	// 사용자가 이 세션에서 과일 꼬치를 조작했는지
	private bool userAssembledThisSession = false;

	//--Category Fruit
	[Header("Category Fruit")]
	public Transform fruitIconContainer;
	public UI_FruitSkewerCategoryIcon fruitIconPrefab;
	//--Selected Fruit
	[Header("Selected Fruit")]
	public Transform selectedFruitContainer_Plus;
	public Transform selectedFruitContainer_Minus;
	public UI_FruitSkewerSelectedIcon selectedFruitPrefab;




	//--Quick Select Guide
	[Header("Quick Select Guide")]
	public GameObject quickSelectGuide;

	//--Effect Info
	[Header("Effect Info")]
	public Transform effectInfoContainer;
	public Transform effectInfoErrorContainer;
	public UI_FruitSkewerEffectInfo effectInfoPrefab;

	//--Sapphire Bonus
	public LocalizedString sapphireBonusEnabledMessage = new LocalizedString("UI_FruitSkewerPanel_SapphireBonusEnabledMessage");
	[Header("Sapphire Bonus")]
	public TextMeshProUGUI sapphireBonusEnabledMessageText;


	//--Tutorial
	[Header("Tutorial")]
	public LocalizedString fruitSkewerTutorialTitle = new LocalizedString("UI_FruitSkewerPanel_TutorialTitle");
	public RectTransform[] fruitSkewerTutorialImagePrefab = new RectTransform[0];
	public RectTransform[] fruitSkewerTutorialTextPrefab = new RectTransform[0];


	//--Sound
	[Header("Sound")]
	public StudioEventEmitter addFruitSound;
	public StudioEventEmitter removeFruitSound;

	/// <summary>
	/// Set from outside the panel. While true, changes still go into SaveManager.Current but are
	/// not written to disk, and the FruitSkewer_Made switch is not set. OnClosed resets it to
	/// false.
	/// </summary>
	[HideInInspector] public bool ignoreSave = false;

	/// <summary>
	/// Waits 0.4 seconds, opens the tutorial message box, then clears the FruitSkewerTutorial flag
	/// so OnOpened will not start it again.
	/// </summary>
	IEnumerator OpenFruitSkewerTutorial()
	{
		yield return new WaitForSeconds(0.4f);

		UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(
			fruitSkewerTutorialTitle.ToString(),
			fruitSkewerTutorialImagePrefab,
			fruitSkewerTutorialTextPrefab,
			null);


		SaveManager.Current.SetBool("FruitSkewerTutorial", false);
		if (ignoreSave == false)
		{
			SaveManager.Save();
		}
	}


	public void Connect(GameObject playerObject)
	{
		playerSpawner = playerObject.GetComponent<PlayerSpawner>();
	}
	public void Disconnect()
	{
		playerSpawner = null;
	}


	/// <summary>
	/// The used slot count is the number of selected fruits plus one while the bonus is on. For
	/// example, 4 fruits plus the bonus against a max of 5 shows "5 / 5". Going above the max turns
	/// the text the error color.
	/// </summary>
	private void Update()
	{
		int curSelectedFruitCount = selectedFruitDataPairList.Count;
		if (adaptiveItemDropBonusSelected == true)
		{
			curSelectedFruitCount += 1;
		}

		if (pevCurSelectedFruitCount != curSelectedFruitCount)
		{
			pevCurSelectedFruitCount = curSelectedFruitCount;

			fruitCountText.text = string.Format("{0} / {1}", curSelectedFruitCount, MaxSelectedFruitCount);
			if (curSelectedFruitCount > MaxSelectedFruitCount)
			{
				fruitCountText.color = errorFruitCountTextColor;
			}
			else
			{
				fruitCountText.color = defaultFruitCountTextColor;
			}
		}

		// Runs every frame, so the reset button stays hidden whenever nothing is selected,
		// including when the bonus is off.
		if (curSelectedFruitCount > 0)
		{
			resetButtonObj.SetActive(true);
		}
		else
		{
			resetButtonObj.SetActive(false);
		}
	}


	public override void OnOpened()
	{
		base.OnOpened();

		userAssembledThisSession = false;

		// -1 never equals a real count, so the next Update redraws the counter text.
		pevCurSelectedFruitCount = -1;

		List<string> tempCategoryList = new List<string>();
		// Each category is added once, in first-seen order. Categories with no ItemCategoryEntity
		// are skipped, so they get no icon and no counters.
		foreach (int itemId in playerSpawner.unlockedCharms)
		{
			ItemEntity item = ItemDatabase.FindItemById(itemId);
			if (item.activeType != EItemActiveType.Disabled && item.activeType != EItemActiveType.Hidden)
			{
				foreach (string category in item.categories)
				{
					if (!tempCategoryList.Contains(category))
					{
						ItemCategoryEntity entity = ItemDatabase.FindItemCategory(category);
						if (entity == null)
						{
							continue;
						}
						tempCategoryList.Add(category);


						UI_FruitSkewerCategoryIcon categoryIcon = Instantiate(fruitIconPrefab, fruitIconContainer);
						categoryIcon.Initialize(this, entity);
						fruitIconList.Add(category, categoryIcon);

						// Both counters start at 0 here. AddFruit, RemoveFruit and
						// RefreshCategoryButtonLockState index them directly, so every category
						// that has an icon needs an entry.
						categoryPlusSelectedCount.Add(category, 0);
						categoryMinusSelectedCount.Add(category, 0);
					}
				}
			}
		}
		categoryList = tempCategoryList.ToList();

		// Indexes fruitIconList directly, so each sapphire bonus category is expected to be one of
		// the categories added above.
		foreach (string category in playerSpawner.sapphireBonusCategoryList)
		{
			fruitIconList[category].ActivateSapphireBonus();
		}



		//Adaptive Item Drop Bonus

		if (SaveManager.Current.GetInt("FruitSkewer_AdaptiveItemDropBonus", 1) > 0)
		{
			adaptiveItemDropBonusOnButton.interactable = false;
			adaptiveItemDropBonusOffButton.interactable = true;

			adaptiveItemDropBonusSelectLimitMessageObj.SetActive(true);
			adaptiveItemDropBonusEnabledMessageObj.SetActive(true);
			adaptiveItemDropBonusSelectedButtonObj.SetActive(true);

			adaptiveItemDropBonusSelected = true;
		}
		else
		{
			adaptiveItemDropBonusOnButton.interactable = true;
			adaptiveItemDropBonusOffButton.interactable = false;

			adaptiveItemDropBonusSelectLimitMessageObj.SetActive(false);
			adaptiveItemDropBonusEnabledMessageObj.SetActive(false);
			adaptiveItemDropBonusSelectedButtonObj.SetActive(false);

			adaptiveItemDropBonusSelected = false;
		}

		//--Fruit Skewer
		var fruitCount = SaveManager.Current.GetInt("FruitSkewer_FruitCount");
		// Saved fruits are stored as indexed category/value pairs up to FruitSkewer_FruitCount.
		// Entries whose category is no longer in the database are dropped.
		for (int i = 0; i < fruitCount; i++)
		{
			string category = SaveManager.Current.GetString(string.Format("FruitSkewer_Fruit{0}_Category", i));
			int value = SaveManager.Current.GetInt(string.Format("FruitSkewer_Fruit{0}_Value", i));

			ItemCategoryEntity entity = ItemDatabase.FindItemCategory(category);
			if (entity == null)
			{
				continue;
			}
			//--Thus, we assume that it is impossible for a properly stored category to be stored twice and thus replace it.
			AddFruit(category, value, true);
		}

		// Called after all forced adds, because AddFruit itself does not rebuild the effect rows.
		UpdateEffectInfo();

		if (SaveManager.Current.GetBool("FruitSkewerTutorial", true))
		{
			StartCoroutine(OpenFruitSkewerTutorial());
		}

		RefreshCategoryButtonLockState();
	}
	public override void OnClosed()
	{
		base.OnClosed();
		// Saving runs before the dictionaries are cleared below, otherwise an empty selection
		// would be written.
		SaveFruitSkewerData();

		int curSelectedFruitCount = selectedFruitDataPairList.Count;
		if (adaptiveItemDropBonusSelected == true)
		{
			curSelectedFruitCount += 1;
		}

		// The selection is still saved when it is over the limit. The player only gets a warning
		// message.
		if (curSelectedFruitCount > MaxSelectedFruitCount)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(errorMaxSelectedFruitCountMessage.ToString(), 3.0f);
		}


		foreach (var fruitPair in fruitIconList)
		{
			Destroy(fruitPair.Value.gameObject);
		}
		fruitIconList.Clear();

		foreach (var fruitPair in selectedFruitDataPairList)
		{
			Destroy(fruitPair.Value.gameObject);
		}
		selectedFruitDataPairList.Clear();

		foreach (var effectInfoPair in effectInfoList)
		{
			Destroy(effectInfoPair.Value.gameObject);
		}
		effectInfoList.Clear();


		categoryPlusSelectedCount.Clear();
		categoryMinusSelectedCount.Clear();

		ignoreSave = false;
	}

	/// <summary>
	/// Closing the panel runs OnClosed, which saves the skewer.
	/// </summary>
	public void EatFruitSkewer()
	{
		Close();
	}
	//Reset Fruit Skewer
	public void ResetFruitSkewer()
	{
		foreach (var fruitPair in selectedFruitDataPairList)
		{
			Destroy(fruitPair.Value.gameObject);
		}
		selectedFruitDataPairList.Clear();

		foreach (var category in categoryList)
		{
			if (categoryPlusSelectedCount.ContainsKey(category))
			{
				categoryPlusSelectedCount[category] = 0;
			}
			if (categoryMinusSelectedCount.ContainsKey(category))
			{
				categoryMinusSelectedCount[category] = 0;
			}
		}
		foreach (var iconPair in fruitIconList)
		{
			iconPair.Value.SetSelectedCount(0, 0);
		}


		// AdaptiveItemDropBonusDeactivate restores the bonus buttons and limit boxes and refreshes
		// the locks itself. The else branch does the same work by hand when the bonus was already
		// off.
		if (adaptiveItemDropBonusSelected == true)
		{
			AdaptiveItemDropBonusDeactivate();
		}
		else
		{
			adaptiveItemDropBonusOnButton.interactable = true;
			adaptiveItemDropBonusOffButton.interactable = false;

			adaptiveItemDropBonusSelectLimitMessageObj.SetActive(false);

			foreach (var entityPair in fruitIconList)
			{
				entityPair.Value.SetLimitMessageBox(false);
			}

			RefreshCategoryButtonLockState();
		}

		UpdateEffectInfo();
	}

	/// <summary>
	/// Writes the fruit count, then one category/value pair for each fruit in dictionary
	/// enumeration order, using indices 0..count-1. Entries from an earlier, longer save are left
	/// behind but are never read, because loading stops at the count.
	/// </summary>
	private void SaveFruitSkewerData()
	{
		int curSelectedFruitCount = selectedFruitDataPairList.Count;
		SaveManager.Current.SetInt("FruitSkewer_FruitCount", curSelectedFruitCount);


		// The FruitSkewer_Made switch is set only when the player added or removed a fruit during
		// this opening and at least one fruit remains.
		if (ignoreSave == false && userAssembledThisSession == true && curSelectedFruitCount > 0)
		{
			SwitchManager.SetSwitch("FruitSkewer_Made", true);
		}


		int count = 0;
		foreach (var data in selectedFruitDataPairList.Keys)
		{
			SaveManager.Current.SetString(string.Format("FruitSkewer_Fruit{0}_Category", count), data.category);
			SaveManager.Current.SetInt(string.Format("FruitSkewer_Fruit{0}_Value", count), data.value);
			count += 1;
		}

		SaveManager.Current.SetInt("FruitSkewer_AdaptiveItemDropBonus", adaptiveItemDropBonusSelected ? 1 : 0);


		if (ignoreSave == false)
		{
			SaveManager.Save();
		}

		// Runs even when ignoreSave is set, so the player's bonus is refreshed from the in-memory
		// save values either way.
		playerSpawner.LocalDataStorage.UpdateFruitSkewerBonus();
	}

	/// <summary>
	/// value &gt;= 0 counts as a plus fruit. The icon goes into the plus container only when value
	/// &gt; 0, otherwise into the minus container. isForce is used when restoring a save and
	/// bypasses every limit.
	/// </summary>
	public void AddFruit(string category, int value, bool isForce = false)
	{
		if (isForce == false)
		{
			userAssembledThisSession = true;

			//--Thus, it has pressed a fruit that exists in it and is regarded as deleting that fruit.
			bool isUnselect = false;

			// Clicking the opposite sign of a category that already has a fruit removes that fruit
			// instead of adding one. For example, clicking -1 on a category holding +1 removes the
			// +1 and adds nothing.
			int findValue = value * -1;
			foreach (var selectedData in selectedFruitDataPairList.Keys)
			{
				if (selectedData.category == category && selectedData.value == findValue)
				{
					RemoveFruit(selectedData, false);
					isUnselect = true;
					break;
				}
			}

			if (isUnselect)
			{
				return;
			}
		}



		bool isPlus = value >= 0;
		if (isForce == false)
		{
			// The per-category caps are checked before the total cap, so a category at its plus
			// limit rejects silently with no system message.
			if (isPlus && categoryPlusSelectedCount[category] >= KeywordDatabase.GetConstValue("fruitSkewerPlusLimitCount"))
			{
				return;
			}
			else if (isPlus == false && categoryMinusSelectedCount[category] >= KeywordDatabase.GetConstValue("fruitSkewerMinusLimitCount"))
			{
				return;
			}
		}



		int curSelectedFruitCount = selectedFruitDataPairList.Count;
		if (adaptiveItemDropBonusSelected == true)
		{
			curSelectedFruitCount += 1;
		}

		// curSelectedFruitCount includes the bonus slot. With a max of 5, the bonus on and 4
		// fruits selected, the count is 5 and the add is refused.
		if (curSelectedFruitCount >= MaxSelectedFruitCount && isForce == false)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(maxSelectedFruitCountMessage.ToString(), 3.0f);
			return;
		}


		FruitData data = new FruitData
		{
			category = category,
			value = value
		};


		// Only a forced add can reach here at or over the max. Its icon is then marked as an
		// error.
		bool isError = curSelectedFruitCount >= MaxSelectedFruitCount;
		UI_FruitSkewerSelectedIcon fruitIcon = Instantiate(selectedFruitPrefab, (value > 0 ? selectedFruitContainer_Plus : selectedFruitContainer_Minus));
		fruitIcon.Initialize(this, data, isError);
		if (playerSpawner.sapphireBonusCategoryList.Contains(category) && value > 0)
		{
			fruitIcon.ActivateSapphireBonus();
		}


		selectedFruitDataPairList.Add(data, fruitIcon);




		if (isPlus)
		{
			categoryPlusSelectedCount[category] += 1;

			if (categoryPlusSelectedCount[category] >= KeywordDatabase.GetConstValue("fruitSkewerPlusLimitCount"))
			{
				fruitIconList[category].SetLimitMessageBox(true);
			}
		}
		else
		{
			categoryMinusSelectedCount[category] += 1;

			if (categoryMinusSelectedCount[category] >= KeywordDatabase.GetConstValue("fruitSkewerMinusLimitCount"))
			{
				fruitIconList[category].SetLimitMessageBox(true);
			}
		}


		// The count now includes the new fruit. If that fills every slot, all category icons show
		// the limit box, and the bonus can no longer be switched on.
		curSelectedFruitCount += 1;
		if (curSelectedFruitCount >= MaxSelectedFruitCount)
		{
			//--SetDisableLimitMessageBox
			foreach (var entityPair in fruitIconList)
			{
				entityPair.Value.SetLimitMessageBox(true);
			}
			if (adaptiveItemDropBonusSelected == false)
			{
				adaptiveItemDropBonusOnButton.interactable = false;
				adaptiveItemDropBonusSelectLimitMessageObj.SetActive(true);
			}
		}


		if (addFruitSound)
		{
			addFruitSound.Play();
		}

		RefreshCategoryButtonLockState();
	}
	/// <summary>
	/// fromClickingFruit moves controller focus after the removal. It is false when AddFruit
	/// removes a fruit by the opposite-sign toggle.
	/// </summary>
	public void RemoveFruit(FruitData data, bool fromClickingFruit)
	{
		if (selectedFruitDataPairList.ContainsKey(data) == false)
		{
			return;
		}

		Destroy(selectedFruitDataPairList[data].gameObject);
		selectedFruitDataPairList.Remove(data);



		if (data.value >= 0)
		{
			categoryPlusSelectedCount[data.category] -= 1;
		}
		else
		{
			categoryMinusSelectedCount[data.category] -= 1;
		}


		int curSelectedFruitCount = selectedFruitDataPairList.Count;



		// With the bonus off, removing a fruit always frees a slot, so the bonus can be switched
		// on again.
		if (adaptiveItemDropBonusSelected == true)
		{
			curSelectedFruitCount += 1;
		}
		else
		{
			adaptiveItemDropBonusOnButton.interactable = true;
			adaptiveItemDropBonusOffButton.interactable = false;

			adaptiveItemDropBonusSelectLimitMessageObj.SetActive(false);
		}


		// A category's limit box is cleared only if the panel has room and that category is below
		// both its plus and minus caps.
		if (curSelectedFruitCount < MaxSelectedFruitCount)
		{
			foreach (var fruitIconPair in fruitIconList)
			{
				if (categoryPlusSelectedCount[fruitIconPair.Key] < KeywordDatabase.GetConstValue("fruitSkewerPlusLimitCount") &&
					categoryMinusSelectedCount[fruitIconPair.Key] < KeywordDatabase.GetConstValue("fruitSkewerMinusLimitCount"))
				{
					fruitIconPair.Value.SetLimitMessageBox(false);
				}
			}
		}


		// Error flags are reassigned by position in dictionary enumeration: a fruit is an error
		// once its index reaches max, or max - 1 with the bonus on. For example, with a max of 5
		// and the bonus on, the fifth fruit (index 4) is flagged.
		int count = 0;
		foreach (var fruitIcon in selectedFruitDataPairList.Values)
		{
			fruitIcon.SetError(count >= MaxSelectedFruitCount + (adaptiveItemDropBonusSelected == true ? -1 : 0));
			count += 1;
		}


		if (fromClickingFruit)
		{
			// Keyboard and mouse users keep their current selection. Otherwise focus moves to the
			// bonus button if the bonus is on, or to the selected fruit icon that comes first in
			// the hierarchy. With no fruits and no bonus, focus is left unchanged.
			if (ControlsChangeHandler.Current != null && ControlsChangeHandler.Current.IsUsingKeyboardAndMouse == false)
			{
				if (selectedFruitDataPairList.Count > 0)
				{
					if (adaptiveItemDropBonusSelected == true)
					{
						EventSystem.current.SetSelectedGameObject(adaptiveItemDropBonusSelectedButtonObj);
					}
					else
					{
						//--Select first one
						List<UI_FruitSkewerSelectedIcon> tempList = selectedFruitDataPairList.Values.ToList();
						tempList.Sort((UI_FruitSkewerSelectedIcon a, UI_FruitSkewerSelectedIcon b) =>
						{
							return a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex());
						});
						EventSystem.current.SetSelectedGameObject(tempList[0].gameObject);
					}
				}
				else if (adaptiveItemDropBonusSelected == true)
				{
					EventSystem.current.SetSelectedGameObject(adaptiveItemDropBonusSelectedButtonObj);
				}
			}
		}


		if (removeFruitSound)
		{
			removeFruitSound.Play();
		}

		RefreshCategoryButtonLockState();
	}

	/// <summary>
	/// Rebuilds every effect row from scratch. The first maxSelected fruits in enumeration order
	/// are summed per category into the normal container. Fruits after that are summed into the
	/// error container under category + "_ERROR" keys.
	/// </summary>
	public void UpdateEffectInfo()
	{
		foreach (var kvpair in effectInfoList)
		{
			Destroy(kvpair.Value.gameObject);
		}
		effectInfoList.Clear();



		var tempDictionary = new Dictionary<string, int>();
		var tempErrorDictionary = new Dictionary<string, int>();

		// The bonus uses one slot, so one fewer fruit counts toward the effects.
		int maxSelected = MaxSelectedFruitCount;
		if (adaptiveItemDropBonusSelected == true)
		{
			maxSelected -= 1;
		}

		int count = 0;
		foreach (var data in selectedFruitDataPairList.Keys)
		{
			if (count < maxSelected)
			{
				if (tempDictionary.ContainsKey(data.category) == false)
				{
					tempDictionary.Add(data.category, 0);
					UI_FruitSkewerEffectInfo effectInfo = Instantiate(effectInfoPrefab, effectInfoContainer);
					effectInfo.SetCategoryIcon(data.category);
					effectInfoList.Add(data.category, effectInfo);
				}
				tempDictionary[data.category] += data.value;
			}
			else
			{
				if (tempErrorDictionary.ContainsKey(data.category) == false)
				{
					tempErrorDictionary.Add(data.category, 0);
					UI_FruitSkewerEffectInfo effectInfo = Instantiate(effectInfoPrefab, effectInfoErrorContainer);
					effectInfo.SetCategoryIcon(data.category);
					effectInfoList.Add(data.category + "_ERROR", effectInfo);
				}
				tempErrorDictionary[data.category] += data.value;
			}
			count += 1;
		}

		// Keeps the error group below the normal rows, and shows it only when at least one fruit
		// overflowed.
		effectInfoErrorContainer.transform.SetAsLastSibling();
		effectInfoErrorContainer.gameObject.SetActive(tempErrorDictionary.Count > 0);


		foreach (var kvpair in effectInfoList)
		{
			// A row gets "ERROR!!" only when its key matches neither a normal sum nor an error
			// sum.
			bool isError = true;
			int value = 0;
			if (tempDictionary.ContainsKey(kvpair.Key))
			{
				isError = false;
				value = tempDictionary[kvpair.Key];
			}
			else if (kvpair.Key.EndsWith("_ERROR") && tempErrorDictionary.ContainsKey(kvpair.Key.Replace("_ERROR", "")))
			{
				isError = false;
				value = tempErrorDictionary[kvpair.Key.Replace("_ERROR", "")];
			}

			if (isError)
			{
				kvpair.Value.SetEffectText("ERROR!!");
				continue;
			}

			if (value != 0)
			{
				bool isPlus = value >= 0;
				string color = (isPlus ? "green" : "red");
				// percent = unit percent × net value × the plus or minus multiplier for the sign.
				// For example, with a unit of 10, a net value of -3 and a minus multiplier of 4,
				// the result is -120, which is shown as BANNED because it is -100 or below.
				int percent = KeywordDatabase.GetConstValue("adaptiveItemDropUnitPercent")
					* value * (isPlus ? KeywordDatabase.GetConstValue("fruitSkewerPlusValue") : KeywordDatabase.GetConstValue("fruitSkewerMinusValue"));

				if (percent <= -100)
				{
					kvpair.Value.SetEffectText("<color=" + color + ">BANNED</color>");
				}
				else
				{
					kvpair.Value.SetEffectText(string.Format("<color={0}>{1}%</color>", color, percent));
				}
			}
			else
			{
				kvpair.Value.SetEffectText("-%");
			}
		}



		bool isSapphireBonusCategoryExist = false;
		foreach (var data in selectedFruitDataPairList.Keys)
		{
			// The sapphire message appears only when a positive fruit in a sapphire category
			// exists and its category has at least one fruit inside the counted slots.
			if (tempDictionary.ContainsKey(data.category) && this.playerSpawner.sapphireBonusCategoryList.Contains(data.category) && data.value > 0)
			{
				isSapphireBonusCategoryExist = true;
				break;
			}
		}

		sapphireBonusEnabledMessageText.gameObject.SetActive(isSapphireBonusCategoryExist);
		if (isSapphireBonusCategoryExist)
		{
			sapphireBonusEnabledMessageText.text = KeywordDatabase.Convert(
				Loc.Convert(sapphireBonusEnabledMessage.ToString(), "VAL", playerSpawner.sapphireBonusValue.ToString()));
		}
	}


	/// <summary>
	/// The sound plays before the check, so it also plays when activation is refused because the
	/// fruits alone already fill every slot.
	/// </summary>
	public void AdaptiveItemDropBonusActivate()
	{
		if (addFruitSound)
		{
			addFruitSound.Play();
		}


		var fruitCount = selectedFruitDataPairList.Count;
		if (fruitCount >= MaxSelectedFruitCount)
		{
			UIManager.Instance.GetElement<UI_SystemMessage>().Open(maxSelectedFruitCountMessage.ToString(), 3.0f);
			return;
		}

		adaptiveItemDropBonusSelected = true;
		adaptiveItemDropBonusSelectLimitMessageObj.SetActive(true);

		adaptiveItemDropBonusOnButton.interactable = false;
		adaptiveItemDropBonusOffButton.interactable = true;

		adaptiveItemDropBonusEnabledMessageObj.SetActive(true);
		adaptiveItemDropBonusSelectedButtonObj.SetActive(true);

		// Keeps the bonus button after the other siblings in its parent.
		adaptiveItemDropBonusSelectedButtonObj.transform.SetAsLastSibling();

		// The bonus takes one slot. If fruits + 1 reaches the max, every category icon shows the
		// limit box.
		if (fruitCount + 1 >= MaxSelectedFruitCount)
		{
			foreach (var fruitIcon in fruitIconList.Values)
			{
				fruitIcon.SetLimitMessageBox(true);
			}
		}

		int count = 0;
		foreach (var fruitIcon in selectedFruitDataPairList.Values)
		{
			// adaptiveItemDropBonusSelected is already true here, so the error threshold is max -
			// 1 and the last fruit may become an error.
			fruitIcon.SetError(count >= MaxSelectedFruitCount + (adaptiveItemDropBonusSelected == true ? -1 : 0));
			count += 1;
		}

		UpdateEffectInfo();
		RefreshCategoryButtonLockState();
	}
	public void AdaptiveItemDropBonusDeactivate()
	{
		if (removeFruitSound)
		{
			removeFruitSound.Play();
		}


		adaptiveItemDropBonusSelected = false;
		adaptiveItemDropBonusSelectLimitMessageObj.SetActive(false);

		adaptiveItemDropBonusOnButton.interactable = true;
		adaptiveItemDropBonusOffButton.interactable = false;

		adaptiveItemDropBonusEnabledMessageObj.SetActive(false);
		adaptiveItemDropBonusSelectedButtonObj.SetActive(false);

		// Without the bonus, only the fruits count toward the max. Limit boxes are cleared for
		// categories under both caps when a slot is free.
		if (selectedFruitDataPairList.Count < MaxSelectedFruitCount)
		{
			foreach (var fruitIconPair in fruitIconList)
			{
				if (categoryPlusSelectedCount[fruitIconPair.Key] < KeywordDatabase.GetConstValue("fruitSkewerPlusLimitCount") &&
					categoryMinusSelectedCount[fruitIconPair.Key] < KeywordDatabase.GetConstValue("fruitSkewerMinusLimitCount"))
				{
					fruitIconPair.Value.SetLimitMessageBox(false);
				}
			}
		}

		int count = 0;
		foreach (var fruitIcon in selectedFruitDataPairList.Values)
		{
			fruitIcon.SetError(count >= MaxSelectedFruitCount + (adaptiveItemDropBonusSelected == true ? -1 : 0));
			count += 1;
		}

		UpdateEffectInfo();
		RefreshCategoryButtonLockState();
	}


	/// <summary>
	/// Sums each category's net value (plus values minus magnitudes of negatives), updates the icon
	/// counters, then chooses a lock state. When every slot is used, categories with no fruits are
	/// fully locked. Categories with fruits get an unlock at a net value of 0, or LockButton(1) or
	/// LockButton(-1) by the sign of the net value. The same net-based choice applies when a
	/// category is at its plus or minus cap but slots remain. All other categories are unlocked.
	/// </summary>
	public void RefreshCategoryButtonLockState()
	{
		Dictionary<string, int> tempDictionary = new Dictionary<string, int>();
		foreach (var data in selectedFruitDataPairList.Keys)
		{
			if (tempDictionary.ContainsKey(data.category) == false)
			{
				tempDictionary.Add(data.category, 0);
			}
			tempDictionary[data.category] += data.value;
		}

		int curSelectedFruitCount = selectedFruitDataPairList.Count;
		if (adaptiveItemDropBonusSelected == true)
		{
			curSelectedFruitCount += 1;
		}


		foreach (var kvpair in fruitIconList)
		{
			// A category with no selected fruits shows counts of 0, 0.
			if (tempDictionary.ContainsKey(kvpair.Key) &&
				categoryPlusSelectedCount.ContainsKey(kvpair.Key) && categoryMinusSelectedCount.ContainsKey(kvpair.Key))
			{
				kvpair.Value.SetSelectedCount(categoryPlusSelectedCount[kvpair.Key], categoryMinusSelectedCount[kvpair.Key]);
			}
			else
			{
				kvpair.Value.SetSelectedCount(0, 0);
			}

			if (MaxSelectedFruitCount <= curSelectedFruitCount)
			{
				// When a category has non-zero counters it also has fruits in tempDictionary, so
				// the indexing in the branches below finds its key. For example, +1 and -1 give a
				// net of 0 and leave the button unlocked, while +1 and +1 give 2 and call
				// LockButton(1).
				if (categoryPlusSelectedCount[kvpair.Key] == 0 && categoryMinusSelectedCount[kvpair.Key] == 0)
				{
					kvpair.Value.LockButton();
				}
				else if (tempDictionary[kvpair.Key] == 0)
				{
					kvpair.Value.UnlockButton();
				}
				else if (tempDictionary[kvpair.Key] > 0)
				{
					kvpair.Value.LockButton(1);
				}
				else
				{
					kvpair.Value.LockButton(-1);
				}
			}
			else if (categoryPlusSelectedCount[kvpair.Key] >= KeywordDatabase.GetConstValue("fruitSkewerPlusLimitCount") ||
				categoryMinusSelectedCount[kvpair.Key] >= KeywordDatabase.GetConstValue("fruitSkewerMinusLimitCount"))
			{
				if (tempDictionary[kvpair.Key] == 0)
				{
					kvpair.Value.UnlockButton();
				}
				else if (tempDictionary[kvpair.Key] > 0)
				{
					kvpair.Value.LockButton(1);
				}
				else
				{
					kvpair.Value.LockButton(-1);
				}
			}
			else
			{
				kvpair.Value.UnlockButton();
			}
		}
	}
}
