/*
 * Fills a fixed pool of category elements for one item's categories, and can later move the tail
 * of that list into a second column. Initialize sizes the panel and hides both pools. It then
 * takes each category's current combo count and active effect from the inventory, initializes the
 * main element, and records the arguments in appliedCategories. SetSplitIndex later replays those
 * recorded arguments into subPool for the entries moved to the side column, and GetElementHeight
 * reports the height of whichever copy is visible.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// 특정 아이템의 카테고리 정보를 표시하는 뷰어.
/// 풀에 미리 준비된 UI_ItemCategoryElement 들을 재사용하여,
/// 아이템이 속한 카테고리별로 효과 텍스트를 구성합니다.
/// </summary>
public class UI_ItemCategoryViewer : MonoBehaviour
{
    /// <summary>
    /// Snapshot of the arguments given to a main element, kept so the same category can be
    /// re-initialized in the side column without querying the inventory again.
    /// </summary>
    struct AppliedCategory {
        public string category;
        public UnitAvatar avatar;
        public ComboEffectBase instance;
        public int count;
        public bool expectAddition;
    }

    RectTransform _rectTransform;
    public RectTransform rectTransform {
        get {
            if (_rectTransform == null)
                _rectTransform = GetComponent<RectTransform>();
            return _rectTransform;
        }
    }

    public UI_ItemCategoryElement[] pool = new UI_ItemCategoryElement[0];
    public UnityEngine.UI.VerticalLayoutGroup verticalLayoutGroup;

    [Header("Sub (화면 넘침 시 옆 컬럼)")]
    public RectTransform subColumn;
    public UI_ItemCategoryElement[] subPool = new UI_ItemCategoryElement[0];

    List<AppliedCategory> appliedCategories = new List<AppliedCategory>();
    /// <summary>
    /// Number of leading entries shown in the main column; Initialize leaves it equal to the number
    /// of recorded categories, which means no split.
    /// </summary>
    int mainSplitIndex = 0;

    /// <summary> 현재 표시 중인 카테고리 수 </summary>
    public int AppliedCount => appliedCategories.Count;

    public void Initialize(ItemEntity targetItem, GridInventory inventory, bool expectAddition, bool uniquePair, HashSet<string> containedDetailKeywords)
    {
        // Width is 140 when the FontSizing device option is 1 and 120 otherwise; the side column
        // copies this width so both columns line up.
        if (OptionsBinding.Instance && OptionsBinding.Instance.DeviceOptions.GetInt("FontSizing", 0) == 1) {
            rectTransform.sizeDelta = new Vector2(140, rectTransform.sizeDelta.y);
        }
        else {
            rectTransform.sizeDelta = new Vector2(120, rectTransform.sizeDelta.y);
        }

        if (subColumn)
            subColumn.sizeDelta = new Vector2(rectTransform.sizeDelta.x, subColumn.sizeDelta.y);

        // 양쪽 풀 모두 숨김
        foreach (UI_ItemCategoryElement element in pool)
            element.gameObject.SetActive(false);
        foreach (UI_ItemCategoryElement element in subPool)
            element.gameObject.SetActive(false);

        appliedCategories.Clear();
        mainSplitIndex = 0;

        int comboEat = 0;
        if (DungeonManager.Instance)
            DungeonManager.Instance.hardModeEnvironment.TryGetValue("OVERLAPITEMCOMBO", out comboEat);

        HashSet<int> uniquePairIds = new HashSet<int>();

        List<string> categories = targetItem.categories;
        if (categories.Count <= 0)
            return;

        for (int i = 0; i < categories.Count; ++i)
        {
            // Categories past the pool size are skipped and get no entry in appliedCategories,
            // which keeps later pool[i] indexing in range.
            if (i < pool.Length)
            {
                int count = 0;

                // 가방이 있는 경우에 같은 유니크 아이템 존재 확인
                if (inventory)
                {
                    foreach (NewItemOwnInstance item in inventory.inventoryMatrix.Values)
                    {
                        if (item == null)
                            continue;

                        ItemEntity entity = ItemDatabase.FindItemById(item.EntityID);

                        // Any slot holding this same item as a charm that is unique or paired
                        // turns expectAddition off. The parameter itself is changed, so it stays
                        // off for all later categories in the loop.
                        if (entity && expectAddition && entity.type == EItemType.Charm &&
                            entity.resourcePrefab && entity.resourcePrefab.TryGetComponent(out Charm_Basic charm) && (charm.isUniqueEffect || uniquePair) && entity == targetItem)
                            expectAddition = false;
                    }
                }

                // Without an inventory the combo count is 0, the effect instance is null (so the
                // element falls back to the prefab) and the avatar is the default value.
                if (inventory && inventory.currentSetEffectCount.TryGetValue(categories[i], out int result))
                    count = result;

                if (expectAddition && uniquePairIds.Contains(targetItem.id))
                    expectAddition = false;

                // 현재 적용된 콤보 이펙트
                ComboEffectBase appliedPrefab = inventory && inventory.lastAppliedComboEffects.TryGetValue(categories[i], out ComboEffectBase effect) ?
                    (effect) : (null);

                // 첫 pass (메인 컬럼)
                pool[i].gameObject.SetActive(true);
                UnitAvatar avatar = inventory ? inventory.UnitAvatar : default(UnitAvatar);
                pool[i].Initialize(categories[i], avatar, appliedPrefab, count, expectAddition, containedDetailKeywords);

                appliedCategories.Add(new AppliedCategory {
                    category = categories[i],
                    avatar = avatar,
                    instance = appliedPrefab,
                    count = count,
                    expectAddition = expectAddition
                });
            }
        }

        mainSplitIndex = appliedCategories.Count;
    }

    /// <summary>
    /// 인덱스 [0..splitIndex-1] 는 메인 컬럼, [splitIndex..] 는 서브 컬럼.
    /// 같은 pool 을 재활용하진 않고, 서브는 subPool 을 별도 사용.
    /// </summary>
    public void SetSplitIndex(int splitIndex)
    {
        // For example, with 5 recorded categories and splitIndex 3, main elements 0–2 stay on and
        // 3–4 are hidden, while subPool[3] and subPool[4] are initialized and shown. Sub slots
        // share the category index, so subPool must be as long as the entries it should show. The
        // null keyword set avoids collecting the same links twice.
        splitIndex = Mathf.Clamp(splitIndex, 0, appliedCategories.Count);
        // An unchanged split returns early, so repeated calls do not re-initialize the sub
        // elements.
        if (mainSplitIndex == splitIndex)
            return;

        mainSplitIndex = splitIndex;

        for (int i = 0; i < appliedCategories.Count; ++i)
        {
            bool isMain = (i < splitIndex);
            pool[i].gameObject.SetActive(isMain);

            // subPool 범위를 넘는 서브 컬럼 항목은 표시하지 않는다.
            if (i < subPool.Length)
            {
                if (isMain)
                { 
                    subPool[i].gameObject.SetActive(false);
                }
                else
                {
                    var cat = appliedCategories[i];
                    subPool[i].Initialize(cat.category, cat.avatar, cat.instance, cat.count, cat.expectAddition, null);
                    subPool[i].gameObject.SetActive(true);
                }
            }
        }
    }

    public float GetElementHeight(int index)
    {
        // The visible copy decides the height: an active side-column element wins, otherwise the
        // main pool element is measured, and an index outside both pools yields 0.
        if (index < subPool.Length && subPool[index].gameObject.activeSelf)
            return ((RectTransform)subPool[index].transform).rect.height;
        if (index < pool.Length)
            return ((RectTransform)pool[index].transform).rect.height;
        return 0f;
    }

    /// <summary>
    /// 현재 표시 상태를 비운다.
    /// </summary>
    public void Clear() {
        foreach (UI_ItemCategoryElement element in pool)
            element.gameObject.SetActive(false);
        foreach (UI_ItemCategoryElement element in subPool)
            element.gameObject.SetActive(false);
        appliedCategories.Clear();
        mainSplitIndex = 0;
    }

    public void Open() {
        gameObject.SetActive(true);
    }

    public void Close() {
        gameObject.SetActive(false);
    }
}
