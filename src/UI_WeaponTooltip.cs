/*
 * Fills a weapon tooltip from either a runtime WeaponSimple or a WeaponEntity asset: icon, name,
 * skill entries, addon effect texts, crossbow stats and, in test mode, a debug line. Open clears
 * the per-weapon elements, stops any keyword coroutine still running, and restarts it only when
 * the tooltip is not attached to a world target. It then rebuilds the list of visible tabs.
 * SetupTabs, ApplyTabSelection and Update all share activeTabIndices and currentTabIndex, and
 * Update cycles through that list with prev/next input while TooltipObject exists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;


public class UI_WeaponTooltip : UI_BaseTooltip, IUIPlayerSettable {
	[Header("Name")]
	public TextMeshProUGUI weaponNameText;
	public Image weaponIconImage;
	[Header("Upgrade")]
	public UI_SimpleTextBox[] upgradeTextBoxes;
	[Header("Unique")]
	public LocalizedString weaponUniqueEffect = new LocalizedString("UI_WeaponTooltip_UniqueEffect");
	public GameObject emptyUpgradeObject;

	[Header("Weapon Skill")]
	public UI_WeaponSkillTooltip[] actionElements;
	public GameObject emptyActionObject;

	[Header("Crossbow Info")]
	public GameObject crossbowInfoObject;
	public TextMeshProUGUI crossbowAmmoText;
	public TextMeshProUGUI crossbowMagazineText;
	public TextMeshProUGUI crossbowReloadText;
	public TextMeshProUGUI crossbowFireIntervalText;

	[Header("Tab")]
	public TabElement[] tabElements = new TabElement[0];
	public GameObject tabMovementGuideObject;
	public TextMeshProUGUI tabNameText;

	[Header("Debug")]
	public TextMeshProUGUI debugInfoText;

	//현재 사용중인 탭
	private int currentTabIndex = 0;
	/// <summary>
	/// Indices into tabElements that passed the SetupTabs filters, kept in array order; Update
	/// moves by position in this list, not by raw array index.
	/// </summary>
	private readonly List<int> activeTabIndices = new List<int>();

	[Header("Keyword")]
	public UI_CharmTooltipKeyword keywordViewer;

	/// <summary>
	/// Cached yield instructions reused by every coroutine run; the 0.3 s wait is in real time, so
	/// timeScale does not lengthen it.
	/// </summary>
	private WaitForEndOfFrame wff = new WaitForEndOfFrame();
	private WaitForSecondsRealtime wfs = new WaitForSecondsRealtime(0.3f);

	private Coroutine openKeywordsCoroutine = null;
	private UnitAvatar currentPlayerAvatar;

	public void Connect(GameObject playerObject) {
		currentPlayerAvatar = playerObject.GetComponent<UnitAvatar>();
	}

	public void Disconnect() {
		currentPlayerAvatar = null;
	}

	[Serializable]
	public class TabElement {
		/// <summary>
		/// None shows the tab whatever the addon count; the other two test numberOfAddons in
		/// SetupTabs.
		/// </summary>
		public enum EAddonCriteria {
			None,   
			Empty,  // 애드온이 없을 때만 표시
			NotEmpty // 애드온이 있을 때만 표시
		}

		public RectTransform tabContent;
		public LocalizedString tabName = new LocalizedString();
		/// <summary>
		/// When true, the tab is shown only if a weapon type was actually read and equals
		/// weaponType.
		/// </summary>
		public bool weaponTypeEnabled = false;
		public EWeaponType weaponType;
		public EAddonCriteria addonCriteria = EAddonCriteria.None;  // 기본값은 None
	}

	public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data) {
		base.Open(target, attached, offset, data);

		WeaponEntity entity = null;
		MicroActionInformation[] actions = null;
		WeaponAddon[] addons = null;
		// Placeholder only; hasWeaponType records whether a real type was read, and SetupTabs
		// hides type-bound tabs when it is false.
		EWeaponType weaponType = EWeaponType.SwordAndShield;
		bool hasWeaponType = false;

		// Hidden up front so that only the two crossbow branches can turn it back on for this
		// weapon.
		crossbowInfoObject.SetActive(false);

		if (data is WeaponSimple simpleWeapon) {
			entity = WeaponDatabase.FindWeaponById(simpleWeapon.entityId);
			actions = simpleWeapon.actions;
			addons = simpleWeapon.addons;
			weaponType = simpleWeapon.weaponType;
			hasWeaponType = true;

			if (simpleWeapon is WeaponSimple_Crossbow simpleCrossbow) {
				crossbowInfoObject.SetActive(true);
				// The runtime branch shows the current magazine capacity, while the asset branch
				// below shows the default capacity.
				crossbowAmmoText.text = simpleCrossbow.currentMagazineCapacity.ToString();
				crossbowMagazineText.text = simpleCrossbow.defaultMagazineCount.ToString();
				crossbowReloadText.text = simpleCrossbow.reloadTime.ToString("0.#");
				// Interval is inverted into shots per second, e.g. time 0.3 gives 3.333…, printed
				// as "3.3".
				crossbowFireIntervalText.text = (1f / simpleCrossbow.fireIntervalTimer.time).ToString("0.#");
			}
		}
		else if (data is WeaponEntity weaponEntity) {
			entity = weaponEntity;
			// An asset with no prefab, or a prefab without WeaponSimple, leaves actions and addons
			// null, so the empty-action and empty-upgrade objects are shown.
			if (entity.mainWeaponPrefab != null) {
				WeaponSimple simple = entity.mainWeaponPrefab.GetComponent<WeaponSimple>();
				if (simple != null) {
					actions = simple.actions;
					addons = simple.addons;
					weaponType = simple.weaponType;
					hasWeaponType = true;
				}

				if (simple is WeaponSimple_Crossbow simpleCrossbow) {
					crossbowInfoObject.SetActive(true);
					crossbowAmmoText.text = simpleCrossbow.defaultMagazineCapacity.ToString();
					crossbowMagazineText.text = simpleCrossbow.defaultMagazineCount.ToString();
					crossbowReloadText.text = simpleCrossbow.reloadTime.ToString("0.#");
					crossbowFireIntervalText.text = (1f / simpleCrossbow.fireIntervalTimer.time).ToString("0.#");
				}
			}
		}

		// Unknown data or an id missing from the database stops here, leaving every element as the
		// previous Open set it.
		if (entity == null) return;

		weaponIconImage.sprite = entity.icon;
		// Resizes the image to the new sprite's preferred size.
		weaponIconImage.rectTransform.sizeDelta = new Vector2(weaponIconImage.preferredWidth, weaponIconImage.preferredHeight);
		weaponNameText.text = entity.aName.ToString();

		bool hasAction = actions != null && actions.Length > 0;

		// All entries are hidden first so entries from a previously shown weapon do not remain
		// visible.
		foreach (var element in actionElements) {
			element.gameObject.SetActive(false);
		}

		if (hasAction) {
			// Actions beyond actionElements.Length are not shown.
			for (int i = 0; i < actions.Length && i < actionElements.Length; i++) {
				actionElements[i].gameObject.SetActive(true);
				actionElements[i].Open(actions[i]);
			}

			if (emptyActionObject) {
				emptyActionObject.SetActive(false);
			}
		}
		else {
			if (emptyActionObject) {
				emptyActionObject.SetActive(true);
			}
		}

		bool hasUpgrade = addons != null && addons.Length > 0;

		// 디버그 정보 표시 조건
		bool showDebugInfo = !attachedWorldTarget
							&& ScreenFader.Instance
							&& ScreenFader.Instance.IsTestMode
							&& DisplayManager.CurrentResolutionType != DisplayManager.ResolutionType.HD;

		if (hasUpgrade) {

			foreach (var textBox in upgradeTextBoxes) {
				textBox.gameObject.SetActive(false);
				textBox.SetText("");
			}

			// j is the next text box; the loop stops once the last box is filled, so extra addons
			// are not shown.
			int j = 0;
			foreach (var addon in addons) {
				upgradeTextBoxes[j].gameObject.SetActive(true);
				upgradeTextBoxes[j].SetText(addon.GetEffectText());

				j++;
				if (j >= upgradeTextBoxes.Length) {
					Debug.LogError("upgradeTextBoxes is not enough");
					break;
				}
			}

			if (emptyUpgradeObject) {
				emptyUpgradeObject.SetActive(false);
			}
		}
		else {
			foreach (var textBox in upgradeTextBoxes) {
				textBox.gameObject.SetActive(false);
				textBox.SetText("");
			}

			if (emptyUpgradeObject) {
				emptyUpgradeObject.SetActive(true);
			}
		}

		if (showDebugInfo) {
			// Uses the runtime instance's ID when data is a WeaponSimple, otherwise the asset's.
			int id = data is WeaponSimple simple ? simple.GetInstanceID() : entity.GetInstanceID();
			debugInfoText.text = "EntityName:" + entity.name + "\nInstanceID:" + id;
			debugInfoText.gameObject.SetActive(true);
		}
		else {
			debugInfoText.gameObject.SetActive(false);
		}


		// Clearing and stopping before restarting keeps keywords from an earlier weapon from being
		// appended to this one.
		keywordViewer.ClearKeyword();

		if (openKeywordsCoroutine != null) {
			StopCoroutine(openKeywordsCoroutine);
			openKeywordsCoroutine = null;
		}

		if (!attachedWorldTarget) {
			openKeywordsCoroutine = StartCoroutine(OpenKeywordsCoroutine());
		}

		// A positive argument places the keyword viewer on the right side.
		SetKeywordViewerPosition(1);

		// Configure tabs (including addon filter)
		SetupTabs(addons != null ? addons.Length : 0, weaponType, hasWeaponType);
	}

	/// <summary>
	/// A tab passes only if both the addon criterion and the optional weapon-type test allow it;
	/// null entries are skipped.
	/// </summary>
	private void SetupTabs(int numberOfAddons, EWeaponType weaponType, bool hasWeaponType) {
		// Determine which tabs should be visible and record their indices
		activeTabIndices.Clear();

		for (int i = 0; i < tabElements.Length; i++) {
			var tabElement = tabElements[i];
			if (tabElement == null) continue;

			bool shouldShowThisTab = true;

			if (tabElement.addonCriteria == TabElement.EAddonCriteria.NotEmpty) {
				shouldShowThisTab = (numberOfAddons > 0);
			}
			else if (tabElement.addonCriteria == TabElement.EAddonCriteria.Empty) {
				shouldShowThisTab = (numberOfAddons == 0);
			}

			if (tabElement.weaponTypeEnabled) {
				if (!hasWeaponType || tabElement.weaponType != weaponType) {
					shouldShowThisTab = false;
				}
			}

			if (shouldShowThisTab) {
				activeTabIndices.Add(i);
			}
		}

		// Hide movement guide when there is no choice between tabs
		if (tabMovementGuideObject) {
			tabMovementGuideObject.SetActive(activeTabIndices.Count > 1);
		}

		// Start with the first active tab
		currentTabIndex = activeTabIndices.Count > 0 ? activeTabIndices[0] : 0;

		ApplyTabSelection();
	}

	/// <summary>
	/// Shows only the content of currentTabIndex and writes its localized name through
	/// KeywordDatabase.Convert; if the index is no longer active, it resets to the first active
	/// tab.
	/// </summary>
	private void ApplyTabSelection() {
		// Disable all tabs when nothing is available
		if (activeTabIndices.Count == 0) {
			currentTabIndex = 0;

			for (int i = 0; i < tabElements.Length; i++) {
				var tabElement = tabElements[i];
				if (tabElement != null && tabElement.tabContent) {
					tabElement.tabContent.gameObject.SetActive(false);
				}
			}

			if (tabNameText) {
				tabNameText.text = "";
			}

			return;
		}

		// Guard against stale indices
		if (!activeTabIndices.Contains(currentTabIndex)) {
			currentTabIndex = activeTabIndices[0];
		}

		for (int i = 0; i < tabElements.Length; i++) {
			var tabElement = tabElements[i];
			if (tabElement == null || tabElement.tabContent == null) continue;

			bool shouldShow = (i == currentTabIndex);
			tabElement.tabContent.gameObject.SetActive(shouldShow);
		}

		if (tabNameText) {
			tabNameText.text = KeywordDatabase.Convert(tabElements[currentTabIndex].tabName.ToString(), false, false, true);
		}
	}

	private void Update() {
		if (TooltipObject == null) return;
		if (!UIInputModule.current) return;
		if (activeTabIndices.Count <= 1) return; // No switching needed when zero or one tabs exist

		// 기기에 따라 키 입력이 다르게 설정되므로 방향을 튜플로 표현
		(bool isPrev, bool isNext) dir;

		if (ControlsChangeHandler.Current.IsUsingKeyboardAndMouse) {
			dir.isPrev = UIInputModule.current.prevTabAction.action.WasPressedThisFrame();
			dir.isNext = UIInputModule.current.nextTabAction.action.WasPressedThisFrame();
		}
		else {
			dir.isPrev = UIInputModule.current.prevTabUIAction.action.WasPressedThisFrame();
			dir.isNext = UIInputModule.current.nextTabUIAction.action.WasPressedThisFrame();
		}

		// With Count 3 and position 0, prev gives (0 - 1 + 3) % 3 = 2 and next gives 1, so both
		// directions wrap.
		int currentPos = activeTabIndices.IndexOf(currentTabIndex);
		if (currentPos < 0) currentPos = 0;

		if (dir.isPrev) {
			currentPos = (currentPos - 1 + activeTabIndices.Count) % activeTabIndices.Count;
			currentTabIndex = activeTabIndices[currentPos];
			ApplyTabSelection();
		}
		// If prev and next are both pressed in one frame, both run and the selection ends on the
		// tab it started on.
		if (dir.isNext) {
			currentPos = (currentPos + 1) % activeTabIndices.Count;
			currentTabIndex = activeTabIndices[currentPos];
			ApplyTabSelection();
		}
	}

	public override void OnClosed() {
		base.OnClosed();

		keywordViewer.ClearKeyword();

		if (openKeywordsCoroutine != null) {
			StopCoroutine(openKeywordsCoroutine);
			openKeywordsCoroutine = null;
		}
	}

	/// <summary>
	/// Waits one frame plus 0.3 s before reading TextMeshPro link info from the active upgrade
	/// boxes. It then collects link IDs, adds keywords tagged inside linked detail entries, and
	/// adds each keyword's converted description to keywordViewer.
	/// </summary>
	private IEnumerator OpenKeywordsCoroutine() {
		yield return wff;
		yield return wfs;

		foreach (var textBox in upgradeTextBoxes) {
			if (!textBox.gameObject.activeSelf) continue;

			HashSet<string> linkInfos = new HashSet<string>();

			// The HashSet removes duplicate keyword IDs within one text box, so each is added once
			// per box.
			for (int i = 0; i < textBox.text.textInfo.linkCount; i++) {
				var linkInfo = textBox.text.textInfo.linkInfo[i];
				linkInfos.Add(linkInfo.GetLinkID());


				foreach (var entity in KeywordDatabase.GetConnecteDetailEntity(linkInfo.GetLinkID())) {
					// Captures X from every "<tag=X>" in the description; the lazy match stops at
					// the first ">".
					var matches = Regex.Matches(entity.description.ToString(), "<tag=(.*?)>");

					List<string> innerKeywords = new List<string>();

					foreach (Match match in matches) {
						if (match.Groups.Count > 1) {
							innerKeywords.Add(match.Groups[1].Value);
						}
					}

					foreach (var innerKeyword in innerKeywords) {
						var innerentity = KeywordDatabase.GetEntity(innerKeyword);
						// Inner keywords are added only when their entity exists and has
						// displayDetails set.
						if (innerentity != null && innerentity.displayDetails) {
							linkInfos.Add(innerentity.keyword);
						}
					}
				}
			}

			foreach (var linkInfo in linkInfos) {
				var entity = KeywordDatabase.GetEntity(linkInfo);

				if (entity != null) {
					string des = KeywordDatabase.Convert(entity.GetRawDescription(), false, false, true);

					// ReplaceJosa runs only when the description contains "(".
					if (des.Contains("(")) {
						des = Myevan.Korean.ReplaceJosa(des, null);
					}

					keywordViewer.AddKeyword(entity.Convert_Details(false, false), des);
				}
			}
		}

		// Clearing the handle when the coroutine finishes on its own means Open and OnClosed do
		// not try to stop it.
		openKeywordsCoroutine = null;
	}


	/// <summary>
	/// A negative dir anchors the viewer at the tooltip's top-left with a right pivot, 4 units to
	/// the left. Zero or positive dir anchors it top-right, 4 units to the right, since
	/// Mathf.Sign(0) returns 1.
	/// </summary>
	public void SetKeywordViewerPosition(int dir) {
		if (Mathf.Sign(dir) == -1) {
			keywordViewer.rectTransform.anchorMax = new Vector2(0, 1);
			keywordViewer.rectTransform.anchorMin = new Vector2(0, 1);
			keywordViewer.rectTransform.pivot = new Vector2(1, 1f);

			keywordViewer.rectTransform.anchoredPosition = new Vector2(-4, 0);
		}
		else {
			keywordViewer.rectTransform.anchorMax = new Vector2(1, 1);
			keywordViewer.rectTransform.anchorMin = new Vector2(1, 1);
			keywordViewer.rectTransform.pivot = new Vector2(0, 1);

			keywordViewer.rectTransform.anchoredPosition = new Vector2(4, 0);
		}
	}
}
