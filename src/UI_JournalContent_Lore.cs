/*
 * Builds the journal's lore tab from LoreDatabase. It creates category buttons, one icon per
 * viewed lore entry, and an extra tutorial category whose items open in an embedded viewer.
 * RefreshLore rebuilds everything after Clear and then selects the first lore category button, or
 * the tutorial button if there is none. A category click filters the lore icons; a lore icon click
 * fills the info panel and marks that entry read. Lore red dots are tracked in dictionaries, while
 * tutorial read state lives in SaveManager booleans. Initialize must run before RefreshLore,
 * because parentPanel is dereferenced there without a check.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class UI_JournalContent_Lore : MonoBehaviour
{
    [HideInInspector]
    public UI_JournalPanel parentPanel;

    /// <summary>
    /// Holds the selected category button's data, or TutorialCategoryKey while the tutorial
    /// category is active; Clear resets it to empty.
    /// </summary>
    private string selectedCategory = "";

    /// <summary>
    /// Owns the instantiated category and lore icon buttons; Clear destroys every one of them and
    /// empties both lists.
    /// </summary>
    private List<UI_JournalPanel_SearchOptionButton> categoryIcons = new List<UI_JournalPanel_SearchOptionButton>();
    private List<UI_JournalPanel_LoreIcon> loreIcons = new List<UI_JournalPanel_LoreIcon>();

    private Dictionary<string, GameObject> categoryIconRedDot = new Dictionary<string, GameObject>();
    /// <summary>
    /// Keyed by entity, so if GetAll yields the same entity twice, only the first icon's red dot is
    /// registered and updated.
    /// </summary>
    private Dictionary<LoreEntity, GameObject> loreIconRedDot = new Dictionary<LoreEntity, GameObject>();

    /// <summary>
    /// Used only to substitute the player avatar's name into lore descriptions.
    /// </summary>
    private PlayerSpawner playerSpawner;

    [Header("Location")]
    public RectTransform locationIconContainer;
    /// <summary>
    /// Default category button prefab; the MainQuest and Tree variants below replace it by the
    /// category's imageType, and the Tutorial variant is used only for the tutorial category.
    /// </summary>
    public UI_JournalPanel_SearchOptionButton locationIconOriginal;
    public UI_JournalPanel_SearchOptionButton locationIconTutorialOriginal;
    public UI_JournalPanel_SearchOptionButton locationIconMainQuestOriginal;
    public UI_JournalPanel_SearchOptionButton locationIconTreeOriginal;

    [Header("Lore")]
    public RectTransform loreIconContainer;
    public UI_JournalPanel_LoreIcon loreIconOriginal;
    /// <summary>
    /// Cloned for tutorial list items; the clone's UI_JournalPanel_LoreIcon component is destroyed
    /// so it acts as a plain button.
    /// </summary>
    public UI_JournalPanel_LoreIcon loreIconTutorialOriginal;

    [Header("Lore Info")]
    public GameObject loreInfo;
    public TextMeshProUGUI loreInfo_Title;
    public TextMeshProUGUI loreInfo_Description;
    /// <summary>
    /// Holds at most the current lore image; OnLoreIconSelect destroys old children before adding a
    /// new one.
    /// </summary>
    public GameObject loreImageSlot;

    // ── 튜토리얼 (기록 탭 내 대분류─소분류) ──
    [Header("Tutorial (기록 탭 내 '튜토리얼' 대분류)")]
    [Tooltip("모든 튜토리얼의 이미지/텍스트 프리팹을 담은 데이터. 비어있으면 튜토리얼 대분류가 표시되지 않음.")]
    public TutorialBrowserData tutorialBrowserData;
    [Tooltip("튜토리얼 대분류 버튼에 표시할 이름.")]
    public string tutorialCategoryLabel = "튜토리얼";
    [Tooltip("기록 탭 전용 튜토리얼 뷰어(임베디드, LoreInfo 자리). 항목 클릭 시 이 뷰어로 내용 표시.")]
    [SerializeField] private UI_TutorialViewer tutorialViewer;

    private class TutorialEntry
    {
        public string DisplayName;   // 항목 식별 및 읽음 저장용 이름
        public string RawTitle;      // 번역 해석 후 타이틀 -> 표시 직전 키워드 변환
        /// <summary>
        /// Never null once built: BuildTutorialEntries substitutes empty arrays.
        /// </summary>
        public RectTransform[] Images;
        public RectTransform[] Texts;
    }

    // 대분류 버튼 식별용 예약 키 (category 키와 충돌하지 않게 이중 언더바)
    private const string TutorialCategoryKey = "__TUTORIAL__";
    // 대분류 상단의 읽음 표시(레드닷)는 "안 열어본 항목이 하나라도 있으면" 계속 표시.
    // 개별 버튼 레드닷은 클릭 즉시(확인 여부 무관하게) 꺼지고,
    // 읽은 것/아닌 것은 SeenKey로 저장해 기록 탭을 다시 열어도 유지됨.
    private const string TutorialSeenPrefix = "TutorialSeen_";

    /// <summary>
    /// Filtered, de-duplicated tutorial entries in data order; rebuilt on every RefreshLore.
    /// </summary>
    private List<TutorialEntry> tutorialEntries = new List<TutorialEntry>();
    /// <summary>
    /// Stays null when there are no entries or the tutorial prefab or container is missing;
    /// RefreshLore then has no tutorial fallback to select.
    /// </summary>
    private UI_JournalPanel_SearchOptionButton tutorialCategoryButton;
    private GameObject tutorialCategoryRedDot;
    // 튜토리얼 항목별 개별 레드닷 ("어떤 항목이 안 열렸는지" 구분용)
    private Dictionary<string, GameObject> tutorialRedDotByName = new Dictionary<string, GameObject>();
    private List<GameObject> tutorialListButtons = new List<GameObject>();
    /// <summary>
    /// If Loc returns this key unchanged or empty, the inspector's tutorialCategoryLabel is shown
    /// instead.
    /// </summary>
    private const string TutorialCategoryLabelKey = "UI_JournalLore_TutorialCategory";

    /// <summary>
    /// May be a lore category button or the tutorial button, because both click handlers store
    /// their button here.
    /// </summary>
    private UI_JournalPanel_SearchOptionButton selectedLocationIcon;

    /// <summary>
    /// Clearing on disable means the tab holds no icons until RefreshLore runs again.
    /// </summary>
    private void OnDisable()
    {
        Clear();
    }

    public void Initialize(PlayerSpawner playerSpawner, UI_JournalPanel parentPanel)
    {
        this.parentPanel = parentPanel;
        this.playerSpawner = playerSpawner;
    }

    public void RefreshLore()
    {
        // Destroys the previous icons and red dots so repeated refreshes don't stack duplicates.
        Clear();

        IEnumerable<LoreEntity> entities = LoreDatabase.GetAll();
        List<string> categories = new List<string>();
        List<string> redDotCategories = new List<string>();
        foreach (LoreEntity entity in entities)
        {
            // Only entries with a key, marked for the journal and already viewed get an icon.
            if (string.IsNullOrEmpty(entity.key))
                continue;
            if (!entity.showJournalPanel)
                continue;
            if (!entity.IsViewed())
                continue;

            // category
            string category = "Etc";
            // Empty categories fall back to "Etc"; RedDotUpdate applies the same fallback, so both
            // look up the same dictionary key.
            if (!string.IsNullOrEmpty(entity.category))
                category = entity.category;

            if (!categories.Contains(category))
            {
                categories.Add(category);
            }
            // May be null; the Unity object conversion below then passes image type 0.
            LoreCategoryEntity loreCategoryEntity = LoreDatabase.GetLoreCategory(category);

            // instantitate
            var loreIconInstance = GameObject.Instantiate(loreIconOriginal, loreIconContainer);
            // Icons start hidden; CheckCategory in UpdateLoreIconList decides which ones show for
            // the selected category.
            loreIconInstance.gameObject.SetActive(false);
            loreIconInstance.Initialize(entity, OnLoreIconSelect, (loreCategoryEntity ? (int)loreCategoryEntity.imageType : 0));
            loreIcons.Add(loreIconInstance);

            // red dot
            if(loreIconRedDot.ContainsKey(entity) == false)
            {
                bool isRead = entity.IsRead();
                // The prefab must have a direct child named RedDot; Find returns null otherwise
                // and .gameObject throws.
                var reddot = loreIconInstance.transform.Find("RedDot").gameObject;
                reddot.SetActive(!isRead);
                loreIconRedDot[entity] = reddot;
                // May hold a category several times; it is only ever queried with Contains.
                if (!isRead)
                    redDotCategories.Add(category);
            }
        }

        // Always-shown categories get a button even when none of their lore has been viewed.
        foreach (LoreCategoryEntity entity in LoreDatabase.GetAlwaysShowLoreCategories())
        {
            string category = entity.key;
            if (!categories.Contains(category))
            {
                categories.Add(category);
            }
        }

        // category sort
        categories.Sort((a, b) => {
            // "Etc" always sorts last; the rest sort by their category order (0 if the category is
            // missing), and ties sort by name. Example: orders B=2, A=5, C=2 give B, C, A, Etc.
            if (a == "Etc") return 1;
            if (b == "Etc") return -1;

            LoreCategoryEntity entityA = LoreDatabase.GetLoreCategory(a);
            LoreCategoryEntity entityB = LoreDatabase.GetLoreCategory(b);

            int orderA = entityA != null ? entityA.order : 0;
            int orderB = entityB != null ? entityB.order : 0;

            if (orderA != orderB)
                return orderA.CompareTo(orderB);

            return string.Compare(a, b);
        });

        foreach (string category in categories)
        {
            var entity = LoreDatabase.GetLoreCategory(category);
            // Categories without a LoreCategoryEntity get no button and no red dot entry.
            if(entity == null)
                continue;
            UI_JournalPanel_SearchOptionButton original = locationIconOriginal;
            if (entity.imageType == ELoreCategoryImageType.MainQuest)
                original = locationIconMainQuestOriginal;
            else if (entity.imageType == ELoreCategoryImageType.Tree)
                original = locationIconTreeOriginal;
            var categoryIconInstance = GameObject.Instantiate(original, locationIconContainer);
            categoryIconInstance.gameObject.SetActive(true);
            // The category key is stored as the button's data and read back in OnLocationIconClick
            // as selectedCategory.
            categoryIconInstance.Initialize(entity.GetCategoryName(), category, OnLocationIconClick, new Color());
            categoryIcons.Add(categoryIconInstance);

            // red dot
            if (categoryIconRedDot.ContainsKey(category) == false)
            {
                // The category dot starts on if any viewed entry in it was unread when the icons
                // were built.
                bool isRedDot = redDotCategories.Contains(category);
                var reddot = categoryIconInstance.transform.Find("RedDot").gameObject;
                reddot.SetActive(isRedDot);
                categoryIconRedDot[category] = reddot;
            }
        }

        // ── 튜토리얼 카테고리(기록 탭 내 대분류) ──
        // 자기 목록은 초기 상태(비활성)로 미리 생성해두고,
        // 대분류 버튼을 클릭할 때 기존 레이아웃(Location 영역)은 그대로 두고 활성화만 토글한다.
        InjectTutorialCategory();

        // The tutorial button is not in categoryIcons, so a lore category is selected first even
        // though the tutorial button sits first visually.
        if (categoryIcons.Count > 0)
        {
            parentPanel.defaultSelectable = categoryIcons[0].gameObject;
            OnLocationIconClick(categoryIcons[0]);
        }
        else if (tutorialCategoryButton != null)
        {
            parentPanel.defaultSelectable = tutorialCategoryButton.gameObject;
            OnTutorialCategoryClicked(tutorialCategoryButton);
        }
    }

    public void Cleanup()
    {
        Clear();

        // Releases the spawner reference; Initialize must be called again before descriptions can
        // use the avatar name.
        playerSpawner = null;
    }

    public void Clear()
    {
        // Hides the info panel before its icons are destroyed; ClearTutorial at the end also hides
        // the tutorial viewer.
        CloseInfo();

        selectedCategory = "";
        selectedLocationIcon = null;

        foreach (var icon in categoryIcons)
        {
            Destroy(icon.gameObject);
        }
        categoryIcons.Clear();

        foreach (var icon in loreIcons)
        {
            Destroy(icon.gameObject);
        }
        loreIcons.Clear();

        // The red dot objects are children of the destroyed icons, so the maps are only emptied.
        categoryIconRedDot.Clear();
        loreIconRedDot.Clear();

        ClearTutorial();
    }

    void OnLocationIconClick(UI_JournalPanel_SearchOptionButton button)
    {
        // 튜토리얼 대분류를 벗어나면 튜토리얼 뷰어도 닫음
        HideTutorial();

        // The info panel closes only when switching categories; clicking the selected category
        // again keeps it open.
        if (selectedLocationIcon != null && selectedLocationIcon != button)
        {
            selectedLocationIcon.SetSelected(false);
            CloseInfo();
        }


        selectedCategory = button.data;
        selectedLocationIcon = button;
        selectedLocationIcon.SetSelected(true);

        // Filters the lore icons by the new selectedCategory and recomputes all red dots.
        UpdateLoreIconList();
    }

    void OnLoreIconSelect(LoreEntity lore)
    {
        loreInfo.SetActive(true);
        // Both the title and, when an avatar exists, the description get keyword or NAME
        // substitution; without an avatar the raw description is shown.
        loreInfo_Title.text = KeywordDatabase.Convert(lore.journalTitle.ToString(), true, true, true);
        if (playerSpawner != null && playerSpawner.PlayerAvatar)
        {
            loreInfo_Description.text = Loc.Convert(lore.GetJournalDescription(), new Loc.KeywordValue("NAME", playerSpawner.PlayerAvatar.Name.ToString()));
        }
        else
        {
            loreInfo_Description.text = lore.GetJournalDescription();
        }

        // Only the first view marks the entry read; RedDotUpdate then clears its dot and possibly
        // its category's, and isChanged tells the parent panel something changed.
        if (!lore.IsRead())
        {
            lore.MarkAsRead();
            RedDotUpdate();
            parentPanel.isChanged = true;
        }

        // show Image
        if (lore.journalImagePrefab != null)
        {
            if (loreImageSlot.transform.childCount > 0)
            {
                // Destroy is deferred to the end of the frame, so childCount and the indices stay
                // stable while this loop runs.
                for (int i = 0; i < loreImageSlot.transform.childCount; i++)
                {
                    GameObject.Destroy(loreImageSlot.transform.GetChild(i).gameObject);
                }
            }
            GameObject imageInstance = GameObject.Instantiate(lore.journalImagePrefab, loreImageSlot.transform);
            // The old children still exist this frame, so the new image is moved in front of them.
            imageInstance.transform.SetAsFirstSibling();
            loreImageSlot.SetActive(true);
        }
        else
        {
            loreImageSlot.SetActive(false);
        }
    }

    /// <summary>
    /// Hides only the lore info; the tutorial viewer is closed separately by
    /// CloseTutorialPopupIfOurs.
    /// </summary>
    void CloseInfo()
    {
        loreInfo.SetActive(false);
    }

    void UpdateLoreIconList()
    {
        foreach (var icon in loreIcons)
        {
            icon.CheckCategory(selectedCategory);
        }

        // Red dots are recomputed after filtering so the category dots reflect current read state.
        RedDotUpdate();
    }

    /// <summary>
    /// Turns every category dot off, then turns one back on for each category that still has an
    /// unread icon. Example: a category with one read and one unread entry keeps its dot.
    /// </summary>
    void RedDotUpdate()
    {
        // 모두 끄기
        foreach (var e in categoryIconRedDot)
        {
            e.Value.gameObject.SetActive(false);
        }

        // 필요있는 거 켜기
        foreach (var loreIcon in loreIcons)
        {
            var lore = loreIcon.GetLoreEntity();
            if (lore == null)
                continue;

            // lore
            bool isRead = lore.IsRead();
            // Guarded because a duplicate icon for the same entity has no registered dot.
            if (loreIconRedDot.ContainsKey(lore))
            {
                loreIconRedDot[lore].gameObject.SetActive(!isRead);
            }

            // category
            if (!isRead)
            {
                string category = "Etc";
                if (!string.IsNullOrEmpty(lore.category))
                {
                    category = lore.category;
                }
                // TryGetValue because categories without a LoreCategoryEntity have no button or
                // dot.
                if (categoryIconRedDot.TryGetValue(category, out GameObject categoryRedDot))
                {
                    categoryRedDot.gameObject.SetActive(true);
                }
            }
        }
    }

    // ───────────────────────── Tutorial category ─────────────────────────

    private void BuildTutorialEntries()
    {
        // Checks run in order: name, unlock, hidden, texts, then the duplicate check. A locked or
        // empty entry therefore doesn't block a later valid entry with the same name.
        tutorialEntries.Clear();

        if (tutorialBrowserData == null || tutorialBrowserData.entries == null)
            return;

        HashSet<string> seenNames = new HashSet<string>();
        foreach (TutorialBrowserData.Entry entry in tutorialBrowserData.entries)
        {
            if (entry == null || string.IsNullOrEmpty(entry.displayName))
                continue;

            // Trimmed, so names that differ only in surrounding spaces share one entry and one
            // seen key.
            string displayName = entry.displayName.Trim();

            if (!IsTutorialUnlocked(entry))
                continue;

            if (entry.hidden)
                continue;

            // 텍스트가 하나도 없으면 표시 자체를 하지 않는다(탭/튜토리얼 항목 모두).
            if (entry.texts == null || entry.texts.Length == 0)
                continue;

            // 같은 이름의 항목은 한 번만 표시
            if (!seenNames.Add(displayName))
                continue;

            tutorialEntries.Add(new TutorialEntry
            {
                DisplayName = displayName,
                RawTitle = ResolveTutorialTitle(entry, displayName),
                Images = entry.images ?? new RectTransform[0],
                Texts = entry.texts ?? new RectTransform[0],
            });
        }
    }

    // SaveManager.Current의 필드를 기준으로 해금 여부 판단
    // - bool 필드(<unlockKey>): 해금 = <unlockKey>이 unlockValue와 일치할 때
    // - int  필드(int:<int 이름>): 해금 = 그 int 필드 값이 1 이상일 때
    // unlockKey가 비어 있으면 항상 표시(조건 없음)
    private static bool IsTutorialUnlocked(TutorialBrowserData.Entry entry)
    {
        // Examples: "int:stage" is unlocked once GetInt("stage") is 1 or more; "int:" alone is
        // unlocked; for a bool key, unlockValue false with no stored value defaults to true, which
        // does not match, so it stays locked.
        string key = entry.unlockKey?.Trim();
        if (string.IsNullOrEmpty(key))
            return true;

        // Without a loaded save, every tutorial with an unlock key counts as locked.
        if (SaveManager.Current == null)
            return false;

        if (key.StartsWith("int:", StringComparison.Ordinal))
        {
            // Skips the four characters of "int:".
            string intName = key.Substring(4).Trim();
            if (string.IsNullOrEmpty(intName))
                return true;

            return SaveManager.Current.GetInt(intName, 0) >= 1;
        }
        else
        {
            // 저장값이 없으면 unlockValue의 반대로 간주(=미해금)
            return SaveManager.Current.GetBool(key, !entry.unlockValue) == entry.unlockValue;
        }
    }

    // 타이틀 해석 순서:
    // 1) titleKeys -> Loc에 등록된 문자열이면 모두 모아 " - " 로 합성
    // 2) popupTitle -> 그대로 사용
    // 3) titleKey -> 번역
    // 4) 그 외: fallback(폴더명) -> 번역, 실패 시 폴더명 그대로
    private string ResolveTutorialTitle(TutorialBrowserData.Entry entry, string fallback)
    {
        // Loc._ returning the key itself means no translation exists. Example: titleKeys A and B
        // where only A translates to "Move" gives "Move"; if both translate, the result is "Move -
        // Jump".
        if (entry.titleKeys != null && entry.titleKeys.Length > 0)
        {
            List<string> resolved = new List<string>();
            foreach (string key in entry.titleKeys)
            {
                if (string.IsNullOrEmpty(key))
                    continue;

                string text = Loc._(key);
                if (!string.IsNullOrEmpty(text) && text != key)
                    resolved.Add(text);
            }

            if (resolved.Count > 0)
                return string.Join(" - ", resolved);
        }

        if (string.IsNullOrEmpty(entry.popupTitle)== false)
        {
            return entry.popupTitle;
        }


        if (!string.IsNullOrEmpty(entry.titleKey))
        {
            string text = Loc._(entry.titleKey);
            if (!string.IsNullOrEmpty(text) && text != entry.titleKey)
                return text;
        }

        // The fallback is the trimmed display name, so an untranslated name is shown as it is.
        string localized = Loc._(fallback);
        if (!string.IsNullOrEmpty(localized) && localized != fallback)
            return localized;

        return fallback;
    }

    // 번역 해석 이후 표시 직전에 키워드(하이퍼링크)를 변환한다
    private string ConvertTutorialTitle(string raw)
    {
        // Used for the list labels only; the viewer receives RawTitle without keyword conversion.
        if (string.IsNullOrEmpty(raw)) return raw;
        return KeywordDatabase.Convert(raw, true, true, true);
    }

    // ── 읽음/안읽음(레드닷) 저장 ──
    private string SeenKey(string displayName)
    {
        // Example: "Basics" becomes "TutorialSeen_Basics"; renaming an entry's displayName
        // therefore resets its read state.
        return TutorialSeenPrefix + displayName;
    }

    private bool IsTutorialSeen(string displayName)
    {
        if (string.IsNullOrEmpty(displayName) || SaveManager.Current == null)
            return false;
        // Without a save, every entry counts as unseen, so all tutorial red dots stay on.
        return SaveManager.Current.GetBool(SeenKey(displayName), false);
    }

    private void MarkTutorialSeen(string displayName)
    {
        if (string.IsNullOrEmpty(displayName) || SaveManager.Current == null)
            return;
        // Writes and flags the parent panel only on the first open, so reopening does not mark the
        // journal changed.
        if (SaveManager.Current.GetBool(SeenKey(displayName), false))
            return;

        SaveManager.Current.SetBool(SeenKey(displayName), true);
        if (parentPanel != null)
            parentPanel.isChanged = true;
    }

    /// <summary>
    /// Returns false for an empty list, so the category dot is off when there are no entries.
    /// </summary>
    private bool AnyTutorialUnseen()
    {
        foreach (TutorialEntry entry in tutorialEntries)
        {
            if (!IsTutorialSeen(entry.DisplayName))
                return true;
        }
        return false;
    }

    private void InjectTutorialCategory()
    {
        // Entries are rebuilt first because the button is only created when at least one entry
        // survives filtering.
        BuildTutorialEntries();

        // 데이터가 비어있으면 표시하지 않음
        if (tutorialEntries.Count == 0)
            return;

        if (locationIconTutorialOriginal == null || locationIconContainer == null)
            return;

        // 시각적으로 가장 처음에 올 위치에 대분류 버튼 생성
        var button = GameObject.Instantiate(locationIconTutorialOriginal, locationIconContainer);
        button.gameObject.SetActive(true);
        // Moves the button to the front of the container so it appears before the lore category
        // buttons.
        button.transform.SetSiblingIndex(0);
        // 라벨 번역, 번역이 없으면 인스펙터에 지정한 이름 사용
        string label = Loc._(TutorialCategoryLabelKey);
        if (string.IsNullOrEmpty(label) || label == TutorialCategoryLabelKey)
            label = tutorialCategoryLabel;
        button.Initialize(
            label,
            TutorialCategoryKey,
            OnTutorialCategoryClicked,
            new Color()
        );

        // 대분류 레드닷: 안 열어본 항목이 하나라도 있으면 계속 표시
        var redDotTransform = button.transform.Find("RedDot");
        // Unlike the lore prefabs, a missing RedDot child is tolerated here.
        tutorialCategoryRedDot = redDotTransform != null ? redDotTransform.gameObject : null;
        if (tutorialCategoryRedDot != null)
        {
            tutorialCategoryRedDot.SetActive(AnyTutorialUnseen());
        }

        // 소분류 목록은 대분류 클릭 전까지 보이지 않도록 비활성 상태로 미리 생성
        tutorialCategoryButton = button;

        BuildTutorialList();
    }

    // 소분류 목록을 만들되, 최초 생성 시 전부 비활성화(숨김) 상태로 둔다.
    private void BuildTutorialList()
    {
        // If this prefab or container is missing, the category button still exists but its list
        // stays empty.
        if (loreIconTutorialOriginal == null || loreIconContainer == null)
            return;

        tutorialRedDotByName.Clear();

        for (int i = 0; i < tutorialEntries.Count; i++)
        {
            TutorialEntry entry = tutorialEntries[i];

            GameObject itemObject = GameObject.Instantiate(
                loreIconTutorialOriginal.gameObject, loreIconContainer);
            itemObject.name = "TutorialButton_" + i;

            // 복제된 UI_JournalPanel_LoreIcon은 라벨만 가져오고 제거해 로어 선택 로직을 타지 않게 한다
            UI_JournalPanel_LoreIcon loreIcon = itemObject.GetComponent<UI_JournalPanel_LoreIcon>();
            // Takes the label from the lore icon if present, else the first TextMeshProUGUI,
            // including inactive ones.
            TextMeshProUGUI label = loreIcon != null
                ? loreIcon.text
                : itemObject.GetComponentInChildren<TextMeshProUGUI>(true);

            if (label != null)
                label.text = ConvertTutorialTitle(entry.RawTitle);

            if (loreIcon != null)
            {
                // Removing the component keeps the clone from running lore selection logic when
                // clicked.
                Destroy(loreIcon);
            }

            // 튜토리얼 항목 개별 레드닷: 이 항목을 안 열어본 동안 계속 표시
            var itemRedDotTransform = itemObject.transform.Find("RedDot");
            if (itemRedDotTransform != null)
            {
                itemRedDotTransform.gameObject.SetActive(!IsTutorialSeen(entry.DisplayName));
                // Keyed by DisplayName, which BuildTutorialEntries has already made unique.
                tutorialRedDotByName[entry.DisplayName] = itemRedDotTransform.gameObject;
            }

            // 클릭 가능하도록 Button + 튜토리얼 팝업 오픈 핸들러 부여
            if (itemObject.GetComponent<UnityEngine.UI.Button>() == null)
            {
                itemObject.AddComponent<UnityEngine.UI.Button>();
            }

            TutorialEntry captured = entry;
            var handler = itemObject.AddComponent<UI_JournalPanel_TutorialIcon>();
            // The closure opens this item's own entry in the embedded viewer.
            handler.Initialize(() => OpenTutorialPopup(captured));

            // Items stay hidden until the tutorial category is clicked.
            itemObject.SetActive(false);
            tutorialListButtons.Add(itemObject);
        }
    }

    private void SetTutorialListActive(bool on)
    {
        foreach (GameObject item in tutorialListButtons)
        {
            // Skips items that were already destroyed.
            if (item != null)
                item.SetActive(on);
        }
    }

    // 대분류 클릭: 기존 레이아웃은 그대로 두고 소분류 목록만 표시(활성화)
    private void OnTutorialCategoryClicked(UI_JournalPanel_SearchOptionButton button)
    {
        // Lore icons are hidden directly here instead of through CheckCategory, so "__TUTORIAL__"
        // is never matched against lore categories.
        if (selectedLocationIcon != null && selectedLocationIcon != button)
        {
            selectedLocationIcon.SetSelected(false);
        }

        selectedLocationIcon = button;
        selectedCategory = TutorialCategoryKey;
        button.SetSelected(true);

        // 로어 아이콘 목록은 숨김
        foreach (var icon in loreIcons)
        {
            if (icon != null) icon.gameObject.SetActive(false);
        }

        CloseInfo();
        // Only the tutorial list is shown; the viewer stays hidden until an item is clicked.
        SetTutorialListActive(true);
    }

    // 다른 대분류를 클릭하면 튜토리얼 관련 부분(목록/뷰어)을 숨김
    private void HideTutorial()
    {
        // Called on every lore category click, even when the tutorial category was not active.
        SetTutorialListActive(false);
        if (tutorialCategoryButton != null)
        {
            tutorialCategoryButton.SetSelected(false);
        }
        CloseTutorialPopupIfOurs();
    }

    private void CloseTutorialPopupIfOurs()
    {
        if (tutorialViewer != null)
            tutorialViewer.Hide();
    }

    // 항목 클릭: LoreInfo 자리(임베디드) 뷰어에 제목 + 이미지 + 텍스트를 표시
    private void OpenTutorialPopup(TutorialEntry entry)
    {
        // Does nothing if no viewer is assigned, so items then cannot be opened or marked seen.
        if (entry == null || tutorialViewer == null)
            return;

        // 읽음 처리: 대분류/소분류 레드닷 즉시 끄고 다시 열어도 안켜지게 저장
        if (!IsTutorialSeen(entry.DisplayName))
        {
            // The entry is marked before AnyTutorialUnseen runs, so opening the last unseen entry
            // turns the category dot off. Example: three entries with two seen; opening the third
            // clears both dots.
            MarkTutorialSeen(entry.DisplayName);
            if (tutorialRedDotByName.TryGetValue(entry.DisplayName, out GameObject itemRedDot)
                && itemRedDot != null)
            {
                itemRedDot.SetActive(false);
            }
            if (tutorialCategoryRedDot != null && !AnyTutorialUnseen())
            {
                tutorialCategoryRedDot.SetActive(false);
            }
        }

        // Shows the raw title; only list labels get keyword conversion.
        tutorialViewer.Show(entry.RawTitle, entry.Images, entry.Texts);
    }

    private void ClearTutorial()
    {
        // Hides the viewer before its list items are destroyed.
        CloseTutorialPopupIfOurs();

        if (tutorialCategoryButton != null)
        {
            Destroy(tutorialCategoryButton.gameObject);
        }
        tutorialCategoryButton = null;
        tutorialCategoryRedDot = null;

        foreach (GameObject item in tutorialListButtons)
        {
            if (item != null) Destroy(item);
        }
        tutorialListButtons.Clear();
        tutorialRedDotByName.Clear();
    }
}
