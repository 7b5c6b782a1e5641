/*
 * Fills and places the charm item tooltip. Open resets guides and flags, picks a starting preview
 * level offset and calls UpdateData. UpdateData writes the name, type, flavor, level row, effect,
 * magic, companion, criteria and penalty sections from one of three sources: an owned instance
 * with its live charm, an owned instance falling back to its prefab charm, or an item entity.
 * Update lets the tab actions step that offset and redraw. Each draw restarts a delayed coroutine
 * that fills the category and keyword side column, which SetPositionToTarget splits and places
 * beside the tooltip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

/// <summary>
/// Connect and Disconnect from IUIPlayerSettable supply the player whose inventory, weapon and name
/// feed several sections.
/// </summary>
public class UI_CharmTooltip : UI_BaseTooltip, IUIPlayerSettable
{
    /// <summary>
    /// Sub icon slots. Each draw clears their sprites, fills one slot per sub icon the charm
    /// reports, and at the end resizes every slot to its sprite's preferred size. Sub icon indices
    /// past the array length are logged and skipped.
    /// </summary>
    [SerializeField] private Image[] subIconImages = new Image[0];

    /// <summary>
    /// Shown only while the tooltip is not attached to a world target; both UpdateData and
    /// AttachToWorldTarget toggle it.
    /// </summary>
    [Header("BG")] public RectTransform emptySpaceTransform;

    [Header("Info")] [SerializeField] private TMP_Text nameText;
    [SerializeField] private TMP_Text typeText;
    [SerializeField] private TMP_Text flavorText;
    [SerializeField] private TMP_Text levelText;
    [SerializeField] private Image iconImage;

    /// <summary>
    /// Template that every category row is cloned from into categoryContainer. Connect deactivates
    /// it and each clone is activated right after Instantiate, so the template itself stays hidden.
    /// </summary>
    [Header("Category Info")] [SerializeField]
    private UI_CharmTooltipCategoryElement categoryElementOrigin;

    [SerializeField] private RectTransform categoryContainer;
    /// <summary>
    /// Rows cloned for the item on screen. UpdateData destroys all of them and rebuilds the list on
    /// every call, so rows do not pile up across tab-driven redraws.
    /// </summary>
    private List<UI_CharmTooltipCategoryElement> categoryElements = new();

    /// <summary>
    /// Read only by the keyword coroutine after its delay, never by UpdateData. Open resets both to
    /// false, so ActivateCategorySet has to be called after Open to take effect.
    /// </summary>
    [Header("Show Category")] public bool showCategory;
    public bool showCategoryWithExpectAddition;
    [SerializeField] private UI_ItemCategoryViewer categoryViewer;

    [Header("Keyword")] public UI_BratavexButton keywordPrefab;
    public UI_CharmTooltipKeyword keywordViewer;
    /// <summary>
    /// Destroyed and emptied at the end of every UpdateData call.
    /// </summary>
    public List<UI_BratavexButton> instantiatedKeywords = new();
    /// <summary>
    /// Handle of the pending OpenKeywordsCoroutine run, or null. It lets UpdateData and Open stop a
    /// run that has not finished before starting another, and the coroutine clears it when it ends.
    /// </summary>
    private Coroutine openKeywordsCoroutine;

    /// <summary>
    /// Localized templates for the level row. Loc.Convert fills their LEVEL placeholder with the
    /// built level string and their OVERFLOW placeholder with the signed excess level.
    /// </summary>
    [SerializeField] private LocalizedString maxLevelString = new("UI_CharmTooltip_MaxLevel");
    [SerializeField] private LocalizedString overLevelString = new("UI_CharmTooltip_OverLevel");

    [Header("Level")] [SerializeField] private UI_CharmTierDisplay tierDisplay;

    [Header("Price")] [SerializeField] private RectTransform priceWrapper;
    [SerializeField] private TMP_Text priceText;

    /// <summary>
    /// Applied to the effect text when the charm's effect is disabled and to the penalty text when
    /// its penalty is disabled.
    /// </summary>
    [Header("Colors")] [SerializeField] private Color inactiveColor = new(0.5f, 0.5f, 0.5f);

    [SerializeField]
    private Color criteriaColor = (Color) new Color32(245, 228, 142, 255);

    [SerializeField]
    private Color effectTitleColor = (Color) new Color32(237, 177, 46, 255);

    [Header("Criteria")] [SerializeField]
    private RectTransform sephiriteDisableScreen;

    [SerializeField] private TMP_Text sephiriteCriteriaText;
    [SerializeField] private TMP_Text effectText;
    /// <summary>
    /// Shown in red inside angle brackets as the header of the criteria overlay text.
    /// </summary>
    [SerializeField] private LocalizedString criteriaString = new("UI_CharmTooltip_Effect");

    [SerializeField] private LocalizedString minusLevelCriteriaString =
        new("UI_CharmTooltip_Criteria_MinusLevel");

    [Header("Effect")] [SerializeField] private LocalizedString effectTextBoxTitleString =
        new("UI_CharmTooltip_Effect");

    [SerializeField] private LocalizedString uniqueEffectRestrictionTitleString =
        new("UI_CharmTooltip_UniqueEffectRestriction");

    /// <summary>
    /// Header above the effect list of unique-effect charms. The WithForce variant replaces it for
    /// other charms while the player's inventory has any unique pair.
    /// </summary>
    [SerializeField] private LocalizedString uniqudEffectString = new("UI_CharmTooltip_UniqueEffect");

    [SerializeField] private LocalizedString uniqudEffectStringWithForce =
        new("UI_CharmTooltip_UniqueEffectWithForce");

    [Header("Magic")] [SerializeField] private RectTransform magicZone;
    [SerializeField] private Image magicIconImage;
    [SerializeField] private TMP_Text magicNameText;
    [SerializeField] private TMP_Text magicCooldownValueText;
    [SerializeField] private TMP_Text magicMpCostText;
    [SerializeField] private TMP_Text magicParamHeaderText;
    [SerializeField] private TMP_Text magicDescriptionText;
    [SerializeField] private TMP_Text magicParamValueText;

    [Header("Companion")] [SerializeField] private RectTransform companionZone;
    [SerializeField] private Image companionIconImage;
    [SerializeField] private TMP_Text companionNameText;
    [SerializeField] private TMP_Text companionParamHeaderText;
    [SerializeField] private TMP_Text companionParamValueText;
    [SerializeField] private TMP_Text companionDescriptionText;

    /// <summary>
    /// Template whose WEAPON placeholder receives the related weapon type name in the
    /// weapon-related notice line.
    /// </summary>
    public LocalizedString weaponRelatedEffectString = new("UI_CharmTooltip_WeaponRelatedEffect");

    [Header("Penalty")] [SerializeField] private TMP_Text penaltyText;

    [SerializeField] private LocalizedString penaltyTextBoxTitleString =
        new("UI_CharmTooltip_Penalty");

    [Header("Sephirite Select Guide")] [SerializeField]
    private RectTransform sephiriteSelectGuide;

    [Header("Trade Guide")] [SerializeField]
    private RectTransform buyGuide;

    [SerializeField] private RectTransform sellGuide;

    [Header("Enchant Guide")] [SerializeField]
    private RectTransform enchantGuide;

    [SerializeField] private RectTransform enchantSelectGuide;

    [Header("SkillQuickSlot Guide")] [SerializeField]
    private RectTransform skillQuickSlotGuide;

    [SerializeField] private RectTransform skillQuickSlotGuideJoystick;

    [Header("Throw Guide")] [SerializeField]
    private RectTransform throwGuide;

    [Header("Favor Guide")] [SerializeField]
    private RectTransform favorGuide;

    [SerializeField] private RectTransform favorGuide_ItemBox;

    [Header("Dimension Pocket")] [SerializeField]
    private LocalizedString cannotBringToTownHiddenItemString =
        new("UI_CharmTooltip_CannotBringToTown_HiddenItem");

    [SerializeField] private LocalizedString cannotBringToTownStartingItemString =
        new("UI_CharmTooltip_CannotBringToTown_StartingItem");

    /// <summary>
    /// Cached yield instructions reused by every keyword coroutine run. wfs waits 0.3 seconds of
    /// real time, so the wait still ends while the game's time scale is zero.
    /// </summary>
    WaitForEndOfFrame wff = new();
    WaitForSecondsRealtime wfs = new(0.3f);

    /// <summary>
    /// Each frame, reads the previous and next tab actions and moves the preview offset `level` one
    /// step, wrapping at both ends, then redraws with UpdateData. The keyboard-and-mouse tab pair
    /// or the UI tab pair is used depending on the current control scheme. The method returns early
    /// while there is no current UI input module.
    /// </summary>
    private void Update()
    {
        if (!UIInputModule.current)
        {
            return;
        }

        bool tabLeft = false;
        bool tabRight = false;
        if (ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
        {
            tabLeft = UIInputModule.current.prevTabAction.action.WasPressedThisFrame();
            tabRight = UIInputModule.current.nextTabAction.action.WasPressedThisFrame();
        }
        else
        {
            tabLeft = UIInputModule.current.prevTabUIAction.action.WasPressedThisFrame();
            tabRight = UIInputModule.current.nextTabUIAction.action.WasPressedThisFrame();
        }

        if (tabLeft)
        {
            // availableUpLevel is how far the offset may drop below zero, down to effective level
            // 0. availableDownLevel is the offset to wrap to at the top. For a live charm with
            // maxLevel 3 and DisplayedLevel 1 these are 1 and 2, so offsets run 0, -1, then wrap
            // to 2, then 1. The shown levels are 1, 0, 3, 2.
            int availableDownLevel = 0;
            int availableUpLevel = 0;
            if (TooltipObject is NewItemOwnInstance i && i.Charm)
            {
                availableDownLevel = i.Charm.maxLevel - i.Charm.DisplayedLevel;
                availableUpLevel = i.Charm.DisplayedLevel;
            }
            else if (TooltipObject is ItemMetadata metadata)
            {
                // For item metadata the enchant stat stands in for the current level. It counts
                // only when it parses as an int above zero; a null or non-numeric stat fails
                // TryParse and leaves 0. The prefab's maxLevel minus that level gives the wrap
                // target.
                if (int.TryParse(
                        DungeonManager.Instance.GetGlobalItemStatValue(metadata.instanceID, "Enchant"),
                        out int enchantValue))
                {
                    if (enchantValue > 0)
                    {
                        availableUpLevel = enchantValue;
                    }
                }

                var entity = ItemDatabase.FindItemById(metadata.entityID);
                if (entity)
                {
                    availableDownLevel = entity.resourcePrefab.GetComponent<Charm_Basic>().maxLevel - availableUpLevel;
                }
            }

            // When the data matches neither case, for example a bare ItemEntity, both limits stay
            // 0. The offset then steps down to 0 and stays there.
            if (availableUpLevel + level > 0)
            {
                level--;
            }
            else
            {
                level = availableDownLevel;
            }

            UpdateData(TooltipObject, level);
        }

        if (tabRight)
        {
            // Here availableDownLevel is the current level and availableUpLevel is maxLevel. The
            // offset rises until current plus offset reaches maxLevel, then wraps to minus the
            // current level, i.e. effective level 0. With maxLevel 3 and current 1, offsets run 0,
            // 1, 2, then -1, showing levels 1, 2, 3, 0.
            int availableDownLevel = 0;
            int availableUpLevel = 0;
            if (TooltipObject is NewItemOwnInstance i && i.Charm)
            {
                if (i.Charm)
                {
                    availableDownLevel = i.Charm.DisplayedLevel;
                    availableUpLevel = i.Charm.maxLevel;
                }
                else
                {
                    availableUpLevel = i.Entity.resourcePrefab.GetComponent<Charm_Basic>().maxLevel;
                }
            }
            else if (TooltipObject is ItemEntity entity)
            {
                availableUpLevel = entity.resourcePrefab.GetComponent<Charm_Basic>().maxLevel;
            }
            else if (TooltipObject is ItemMetadata metadata)
            {
                var e = ItemDatabase.FindItemById(metadata.entityID);
                if (e)
                {
                    availableUpLevel = e.resourcePrefab.GetComponent<Charm_Basic>().maxLevel;
                }

                if (int.TryParse(
                        DungeonManager.Instance.GetGlobalItemStatValue(metadata.instanceID, "Enchant"),
                        out int enchantValue))
                {
                    if (enchantValue > 0)
                    {
                        availableDownLevel = enchantValue;
                    }
                }
            }

            // Example for metadata with enchant 2 and maxLevel 4: offsets 0, 1, 2, then -2. The
            // shown levels are 2, 3, 4, 0.
            if (availableDownLevel + level < availableUpLevel)
            {
                level++;
            }
            else
            {
                level = -availableDownLevel;
            }

            UpdateData(TooltipObject, level);
        }

        // Only writes a log line while the detail action is held; nothing else here reacts to it.
        if (UIInputModule.current.showDetailTooltipAction.action.IsPressed())
        {
            Debug.Log("showDetailTooltipAction");
        }
    }

    /// <summary>
    /// After the base placement, decides whether the category and keyword entries need a second
    /// column, and where the column sits vertically and on which side. Heights are read from
    /// entries that already exist, and the keyword coroutine fills them after its delay.
    /// </summary>
    protected override void SetPositionToTarget()
    {
        base.SetPositionToTarget();

        float y = 0f;
        // rightSideEmptySpaceHeight is the root's height minus the tooltip's anchored y. When the
        // tooltip is attached to a UI target, half the tooltip's own height is subtracted as well.
        float rightSideEmptySpaceHeight = tooltipRoot.sizeDelta.y - rectTransform.anchoredPosition.y;
        if (attachedUITarget)
        {
            rightSideEmptySpaceHeight -= rectTransform.sizeDelta.y * 0.5f;
        }

        float maxHeight = tooltipRoot.sizeDelta.y;
        float spacing = categoryViewer.verticalLayoutGroup.spacing;
        int tagCount = categoryViewer.AppliedCount;
        var keywords = keywordViewer.instantiated;
        // Entries are indexed as one sequence, category tags first and keywords after them.
        int count = tagCount + keywords.Count;

        // Sum of all entry heights with spacing between neighbours. With spacing 10 and three
        // entries of 400, the total is 400 + 10 + 400 + 10 + 400 = 1220.
        float totalHeight = 0f;
        for (int i = 0; i < count; i++)
        {
            if (i > 0)
            {
                totalHeight += spacing;
            }

            totalHeight += GetColumnElementHeight(i, tagCount);
        }

        int splitIndex = count;
        // 헤이그리드처럼 아예 월드 오브젝트에 직접 띄우는 형태일 때는 세로 공간이 없기 때문에 왼쪽 컬럼에 다 넣습니다.
        if (categoryViewer.subColumn && !attachedWorldTarget && totalHeight >= maxHeight)
        {
            // Finds the first entry, never index 0, whose end passes maxHeight; that entry and
            // every later one go to the sub column. With maxHeight 1000 and the heights above, the
            // running sums are 400, 810 and 1220, so splitIndex is 2. No split is tried unless a
            // sub column exists and the total reaches maxHeight.
            float heightTemp = 0f;
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    heightTemp += spacing;
                }

                heightTemp += GetColumnElementHeight(i, tagCount);
                if (i > 0 && heightTemp > maxHeight)
                {
                    splitIndex = i;
                    break;
                }
            }
        }

        // If splitIndex falls among the category tags, the category viewer splits there and the
        // keyword viewer gets 0. Otherwise all tags stay whole and the keyword viewer splits at
        // splitIndex minus tagCount. For example, 5 with 3 tags gives keyword split 2, and an
        // unsplit layout gives the keyword count.
        bool useSubColumn = splitIndex < count;
        if (splitIndex < tagCount)
        {
            categoryViewer.SetSplitIndex(splitIndex);
            keywordViewer.SetSplitIndex(0);
        }
        else
        {
            categoryViewer.SetSplitIndex(tagCount);
            keywordViewer.SetSplitIndex(splitIndex - tagCount);
        }

        // SetActive is called only when the active state actually differs.
        if (categoryViewer.subColumn && categoryViewer.subColumn.gameObject.activeSelf != useSubColumn)
        {
            categoryViewer.subColumn.gameObject.SetActive(useSubColumn);
        }

        // A split layout counts as filling maxHeight. y becomes rightSideEmptySpaceHeight when the
        // column fills the root. It becomes rightSideEmptySpaceHeight + height - maxHeight when
        // only the offset pushes it past, e.g. 300 + 800 - 1000 = 100. Otherwise it stays 0.
        float actualHeight = useSubColumn ? maxHeight : totalHeight;
        if (actualHeight >= maxHeight)
        {
            y = rightSideEmptySpaceHeight;
        }
        else if (rightSideEmptySpaceHeight + actualHeight >= maxHeight)
        {
            y = rightSideEmptySpaceHeight + actualHeight - maxHeight;
        }

        // A world-attached tooltip always uses y 0.
        if (attachedWorldTarget)
        {
            y = 0f;
        }

        // A side counts as available when the tooltip leaves 120 units of margin to that edge of
        // the root. The preferred side is right, or left when flipX is set. The xor picks
        // right-edge anchoring when the right side is preferred and fits, or when a flipped
        // tooltip cannot fit on the left; every other case hangs the column off the left edge.
        const float TEMP_SIDE_OFFSET = 120f;
        bool canPlaceRight = rectTransform.anchoredPosition.x + rectTransform.sizeDelta.x + TEMP_SIDE_OFFSET <=
                             tooltipRoot.sizeDelta.x;
        bool canPlaceLeft = rectTransform.anchoredPosition.x - TEMP_SIDE_OFFSET >= 0f;

        bool expectRightSide = flipX ? canPlaceLeft : canPlaceRight;

        RectTransform transform1 = categoryViewer.rectTransform;
        RectTransform transform2 = categoryViewer.subColumn;

        if (flipX ^ expectRightSide)
        {
            // The top-right anchor with a top-left pivot makes the column extend rightward from a
            // 2-unit gap. Only the main column takes y; the sub column stays at the top.
            transform1.anchorMin = new Vector2(1f, 1f);
            transform1.anchorMax = new Vector2(1f, 1f);
            transform1.pivot = new Vector2(0f, 1f);
            transform1.anchoredPosition = new Vector2(2f, y);

            if (transform2)
            {
                transform2.anchorMin = new Vector2(1f, 1f);
                transform2.anchorMax = new Vector2(1f, 1f);
                transform2.pivot = new Vector2(0f, 1f);
                transform2.anchoredPosition = new Vector2(2f, 0f);
            }
        }
        else
        {
            // Mirror of the case above: the top-left anchor with a top-right pivot makes the
            // column extend leftward from a 2-unit gap.
            transform1.anchorMin = new Vector2(0f, 1f);
            transform1.anchorMax = new Vector2(0f, 1f);
            transform1.pivot = new Vector2(1f, 1f);
            transform1.anchoredPosition = new Vector2(-2f, y);

            if (transform2)
            {
                transform2.anchorMin = new Vector2(0f, 1f);
                transform2.anchorMax = new Vector2(0f, 1f);
                transform2.pivot = new Vector2(1f, 1f);
                transform2.anchoredPosition = new Vector2(-2f, 0f);
            }
        }
    }

    /// <summary>
    /// Maps a combined index to an entry. Indices below tagCount ask the category viewer; the rest
    /// read the rect height of keyword index minus tagCount, so index 4 with 3 tags is keyword 1.
    /// </summary>
    private float GetColumnElementHeight(int index, int tagCount)
    {
        if (index < tagCount)
        {
            return categoryViewer.GetElementHeight(index);
        }

        return ((RectTransform)keywordViewer.instantiated[index - tagCount].transform).rect.height;
    }

    /// <summary>
    /// May be null. The combo-count lookups then throw inside their try blocks, are logged, and
    /// leave the count at 0.
    /// </summary>
    private PlayerAvatar playerAvatar;

    /// <summary>
    /// Also hides the category row template, so only its activated clones appear.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        this.playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        this.categoryElementOrigin.gameObject.SetActive(false);
    }

    public void Disconnect()
    {
        this.playerAvatar = null;
    }

    /// <summary>
    /// Redraws every section for `data` at preview offset virtualLevelOffset. Live charms use their
    /// DisplayedLevel plus the offset. Prefab and entity sources have no level of their own. For
    /// them the effect list uses the enchant level plus the offset, while the level highlight,
    /// magic and companion data use the offset alone. Ends by tearing down keyword UI and
    /// restarting the keyword coroutine.
    /// </summary>
    private void UpdateData(ITooltip data, int virtualLevelOffset)
    {
        var player = playerAvatar;
        // True while the player's inventory has any unique pair; it switches non-unique charms to
        // the forced header.
        var nonUniqueCharmMode = player != null && player.Inventory.uniquePairCount > 0;
        // Sprites are cleared first, so slots this item does not fill show nothing.
        foreach (var each in this.subIconImages)
        {
            each.sprite = null;
        }

        int enchantLevel = 0;
        int instanceId = -1;

        // Any item instance reads the enchant stat; a value that fails to parse, or is 0 or below,
        // leaves enchantLevel at 0. instanceId stays -1 for data that is not an instance, and the
        // entity branch then skips the combo lookup.
        if (data is IItemInstance i)
        {
            if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(i.IUID, "Enchant"),
                    out int enchantValue))
            {
                if (enchantValue > 0)
                {
                    enchantLevel = enchantValue;
                }
            }

            instanceId = i.IUID;
        }

        ItemEntity entity = null;
        // An IItemEntity is resolved by id through the database, and a plain ItemEntity is used as
        // is. Only the entity branch below uses this; the instance branch reads its own Entity.
        if (data is IItemEntity i2)
        {
            entity = ItemDatabase.FindItemById(i2.IEntityID);
        }
        else if (data is ItemEntity i3)
        {
            entity = i3;
        }

        string enchantMark = "";
        // A star after the name marks any item with a positive enchant level.
        if (enchantLevel > 0)
        {
            enchantMark = " ★";
        }


        // Owned-instance branch. Values come from the live Charm when there is one, otherwise from
        // the Charm_Basic on the entity's prefab.
        if (data is NewItemOwnInstance tooltipItem)
        {
            var currentItem = tooltipItem.Entity;
            currentEntity = currentItem;

            var charmTypeName = "";

            // Magic and weapon-skill charms get a parenthesized type suffix. The live charm is
            // checked first, and the prefab only when that gives nothing. Other charm kinds get no
            // suffix.
            if (tooltipItem.Charm)
            {
                if (tooltipItem.Charm is Charm_Magic)
                {
                    charmTypeName = "(" + Loc._("ItemType_Charm_Magic") + ")";
                }
                else if (tooltipItem.Charm is Charm_WeaponSkill)
                {
                    charmTypeName = "(" + Loc._("ItemType_Charm_WeaponSkill") + ")";
                }
            }

            if (string.IsNullOrEmpty(charmTypeName) && currentItem.resourcePrefab)
            {
                if (currentItem.resourcePrefab.TryGetComponent(out Charm_Magic _))
                {
                    charmTypeName = "(" + Loc._("ItemType_Charm_Magic") + ")";
                }
                else
                {
                    if (currentItem.resourcePrefab.TryGetComponent(out Charm_WeaponSkill _))
                    {
                        charmTypeName = "(" + Loc._("ItemType_Charm_WeaponSkill") + ")";
                    }
                }
            }

            // Hidden on world targets. In pt-BR the item type comes before the rarity, and other
            // languages show rarity first. Dual items put the dual keyword's text in the middle,
            // or the literal BOND when that keyword is missing, e.g. rarity, BOND, type and the
            // suffix, joined by the localized separator.
            if (!attachedWorldTarget)
            {
                string sep = Loc._("#SeparatorSpace");

                string dualStr = "BOND";
                typeText.gameObject.SetActive(true);
                string rarity = ItemDatabase.GetItemRarityName(currentItem.rarity).ToString();
                string type = ItemDatabase.GetItemTypeName(currentItem.type).ToString();

                bool preferNumber = LocalizationManager.Instance.CurrentLanguage == "pt-BR";
                if (currentItem.isDual)
                {
                    KeywordEntity dualEntity = KeywordDatabase.GetEntity("ItemRarity_Dual");
                    if (dualEntity != null)
                    {
                        dualStr = dualEntity.Convert(true, false, false);
                    }

                    if (preferNumber)
                    {
                        typeText.text = type + sep + dualStr + sep + rarity + charmTypeName;
                    }
                    else
                    {
                        typeText.text = rarity + sep + dualStr + sep + type + charmTypeName;
                    }
                }
                else
                {
                    if (preferNumber)
                    {
                        typeText.text = type + sep + rarity + charmTypeName;
                    }
                    else
                    {
                        typeText.text = rarity + sep + type + charmTypeName;
                    }
                }
            }
            else
            {
                typeText.gameObject.SetActive(false);
            }

            // Rows from the previous draw are destroyed before new ones are made. Destroy takes
            // effect at the end of the frame, but the list is emptied at once.
            foreach (UI_CharmTooltipCategoryElement e in categoryElements)
            {
                Destroy(e.gameObject);
            }

            categoryElements.Clear();
            if (tooltipItem.Charm != null)
            {
                // One row per category the live charm reports. The combo count is found by a
                // linear search of the inventory's per-instance map. Categories that are not among
                // the entity's own categories get 0, so only the base categories show an added
                // combo count.
                foreach (string item in tooltipItem.Charm.GetItemCategory())
                {
                    int comboCount = 0;
                    try
                    {
                        foreach (var kvp in player.Inventory.uniquePairAddedComboCount)
                        {
                            if (kvp.Key == tooltipItem.InstanceID)
                            {
                                comboCount = kvp.Value;
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("UI_CharmTooltip UpdateData : " + e.Message);
                    }

                    if (!currentItem.categories.Contains(item))
                    {
                        comboCount = 0;
                    }

                    var ui = Instantiate(categoryElementOrigin, categoryContainer);
                    ui.gameObject.SetActive(true);
                    ui.SetCategory(item, ignoreDropBonus, comboCount);
                    categoryElements.Add(ui);
                }
            }


            // Dual items whose dual keyword exists get a vertical gradient, the rarity color on
            // top and the keyword's text color at the bottom. Every other case sets the plain
            // rarity color with the gradient off, so a gradient from an earlier item does not stay
            // on.
            if (currentItem.isDual)
            {
                var bondEntity = KeywordDatabase.GetEntity("ItemRarity_Dual");
                if (bondEntity != null)
                {
                    var color = ItemDatabase.GetColorViaItemRarity(currentItem.rarity);
                    VertexGradient vertexGradient =
                        new VertexGradient(color, color, bondEntity.textColor, bondEntity.textColor);
                    this.nameText.color = Color.white; // 이 컬러가 덮어씌워지는 문제가 있다고 알려됨.
                    this.nameText.colorGradient = vertexGradient;
                    this.nameText.enableVertexGradient = true;
                }
                else
                {
                    this.nameText.color = ItemDatabase.GetColorViaItemRarity(currentItem.rarity);
                    this.nameText.enableVertexGradient = false;
                }
            }
            else
            {
                this.nameText.color = ItemDatabase.GetColorViaItemRarity(currentItem.rarity);
                this.nameText.enableVertexGradient = false;
            }

            // The icon rect is reset to its sprite's preferred size on each draw.
            this.nameText.text = currentItem.Name + enchantMark;
            this.iconImage.sprite = currentItem.Icon;
            this.iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);

            // Live charms compute sub icons from their own grid position. The prefab fallback has
            // no placement and passes a default ItemPosition.
            if (tooltipItem.Charm)
            {
                for (int k = 0; k < tooltipItem.Charm.GetSubIconCount(); k++)
                {
                    if (k >= this.subIconImages.Length)
                    {
                        Debug.LogError("UI_CharmTooltip UpdateData : Sub icon index out of range : " + k);
                        continue;
                    }

                    this.subIconImages[k].sprite =
                        tooltipItem.Charm.GetSubIconImage(tooltipItem.Position, tooltipItem.Charm, k);
                    this.subIconImages[k].rectTransform.anchoredPosition =
                        tooltipItem.Charm.GetSubIconImageOffset(k);
                }
            }
            else if (currentItem.resourcePrefab)
            {
                Charm_Basic component = currentItem.resourcePrefab.GetComponent<Charm_Basic>();
                if (component)
                {
                    for (int k = 0; k < component.GetSubIconCount(); k++)
                    {
                        if (k >= this.subIconImages.Length)
                        {
                            Debug.LogError("UI_CharmTooltip UpdateData : Sub icon index out of range : " + k);
                            continue;
                        }

                        this.subIconImages[k].sprite = component.GetSubIconImage(new ItemPosition(), false, k);
                        this.subIconImages[k].rectTransform.anchoredPosition = component.GetSubIconImageOffset(k);
                    }
                }
            }

            StringBuilder stringBuilder = new();

            // Weapon-related charms get a notice line. It is white when the player's current
            // weapon type equals the charm's relatedWeapon, and red otherwise, including when
            // there is no player or no weapon. The string ends in a newline and AppendLine adds
            // another, leaving an empty line before the flavor text.
            if (tooltipItem.Charm && tooltipItem.Charm.isWeaponRelatedCharm)
            {
                string colorTag;
                bool hasMatchingWeapon = false;
                var weaponControllerSimple =
                    player ? player.GetComponent<WeaponControllerSimple>() : null;
                if (weaponControllerSimple &&
                    weaponControllerSimple.currentWeapon &&
                    weaponControllerSimple.currentWeapon.weaponType == tooltipItem.Charm.relatedWeapon)
                {
                    hasMatchingWeapon = true;
                }

                var relatedWeaponName = tooltipItem.Charm.relatedWeapon;

                if (hasMatchingWeapon)
                {
                    colorTag =
                        $"<color=white>{Loc.Convert(this.weaponRelatedEffectString.ToString(), "WEAPON", WeaponDatabase.GetWeaponTypeName(relatedWeaponName))}</color>\n";
                }
                else
                {
                    colorTag =
                        $"<color=red>{Loc.Convert(this.weaponRelatedEffectString.ToString(), "WEAPON", WeaponDatabase.GetWeaponTypeName(relatedWeaponName))}</color>\n";
                }

                stringBuilder.AppendLine(colorTag);
            }

            // Flavor text is skipped on world targets. The item with id 5000 is handled separately
            // below. Magic charms fill MAGIC_NAME with the contained magic's name, and all flavor
            // text passes through KeywordDatabase.Convert.
            if (!attachedWorldTarget)
            {
                if (currentItem.id == 5000)
                {
                    // 캐릭터 이름이 들어가는 문구
                    string name = player ? player.Name : "...";
                    stringBuilder.AppendLine(KeywordDatabase.Convert(
                        currentItem.aFlavorText.ToString().Replace("{NAME}", $"<color=red>{name}</color>"),
                        false, false, true));
                }
                else if (tooltipItem.Charm)
                {
                    if (tooltipItem.Charm is Charm_Magic magic && magic.ContainedMagic != null)
                    {
                        stringBuilder.AppendLine(KeywordDatabase.Convert(
                            Loc.Convert(currentItem.aFlavorText.ToString(), "MAGIC_NAME",
                                magic.ContainedMagic.aName.ToString()), false, false, true));
                    }
                    else
                    {
                        stringBuilder.AppendLine(KeywordDatabase.Convert(currentItem.aFlavorText.ToString(),
                            false, false, true));
                    }
                }

                // Extra entity and instance id line while the fader's item debug flag is on.
                if (ScreenFader.Instance && ScreenFader.Instance.ShowItemDebugInfo)
                {
                    stringBuilder.AppendLine(
                        $"EntityName:{currentItem.name}\nInstanceID:{tooltipItem.InstanceID.ToString()}");
                }
            }

            // Trim drops the trailing newlines that AppendLine leaves. An empty builder hides the
            // flavor box entirely.
            if (stringBuilder.Length > 0)
            {
                flavorText.gameObject.SetActive(true);
                flavorText.text = stringBuilder.ToString().Trim();
            }
            else
            {
                flavorText.gameObject.SetActive(false);
            }


            if (tooltipItem.Charm != null)
            {
                string originalColor = "";
                int sequence = 0;
                StringBuilder levelTextBuilder = new StringBuilder();
                // Clamped so an over-level charm highlights the top entry. A negative displayed
                // level matches no entry, which leaves every number grey.
                int displayedLevelClamped = Mathf.Min(tooltipItem.Charm.DisplayedLevel, tooltipItem.Charm.maxLevel);
                // Builds "0 / 1 / … / max" with only the displayed level in yellow, and emits
                // color tags only when the color changes. For maxLevel 3 and level 1 the result is
                // <color=#707070>0 / </color><color=yellow>1</color><color=#707070> / 2 /
                // 3</color>.
                for (int l = 0; l <= tooltipItem.Charm.maxLevel; l++)
                {
                    if (sequence++ > 0)
                    {
                        levelTextBuilder.Append(" / ");
                    }

                    string targetColor = l == displayedLevelClamped ? "yellow" : "#707070";
                    if (targetColor != originalColor)
                    {
                        if (originalColor != "")
                        {
                            levelTextBuilder.Append("</color>");
                        }

                        levelTextBuilder.Append($"<color={targetColor}>");
                        originalColor = targetColor;
                    }

                    levelTextBuilder.Append(l);

                    if (originalColor != "#707070")
                    {
                        levelTextBuilder.Append("</color><color=#707070>");
                        originalColor = "#707070";
                    }
                }

                levelTextBuilder.Append("</color>");

                string overLevelString = "";
                int mulberryGrace = 0;
                // When the level exceeds maxLevel, a warning sprite and the OVERFLOW text are
                // appended. The format adds an explicit sign, so level 5 with max 3 shows +2. The
                // same excess is added to the offset passed to BuildEffectString.
                if (tooltipItem.Charm.DisplayedLevel > tooltipItem.Charm.maxLevel)
                {
                    int over = tooltipItem.Charm.DisplayedLevel - tooltipItem.Charm.maxLevel;
                    overLevelString = " <sprite=\"Keyword\" name=\"Warning\"> " +
                                      Loc.Convert(this.overLevelString.ToString(), "OVERFLOW",
                                          over.ToString("+0;-#"));

                    // 전용 사이퍼 타입 확인용 임시 카운트
                    mulberryGrace = tooltipItem.Charm.DisplayedLevel - tooltipItem.Charm.maxLevel;
                }

                // The tier display receives the unclamped displayed level, the preview offset and
                // the enchant level.
                this.tierDisplay.SetTier(tooltipItem.Charm.maxLevel, tooltipItem.Charm.DisplayedLevel,
                    virtualLevelOffset, enchantLevel);
                this.levelText.text = Loc.Convert(this.maxLevelString.ToString(), "LEVEL",
                    levelTextBuilder.ToString()) + overLevelString;

                // A disabled effect turns on overrideColorTags, so TMP ignores the rich-text color
                // tags and the whole text takes inactiveColor. The enabled case resets both
                // settings, because the same text component is reused across items.
                if (tooltipItem.Charm.IsEffectEnabled)
                {
                    this.effectText.color = Color.white;
                    this.effectText.overrideColorTags = false;
                }
                else
                {
                    this.effectText.overrideColorTags = true;
                    this.effectText.color = this.inactiveColor;
                }

                // The effect list is built at DisplayedLevel plus the offset, each line wrapped by
                // form and form2 as an indented bullet. Unique-effect charms get the unique
                // header. Other charms get the forced header while nonUniqueCharmMode is on, and
                // no header otherwise.
                string form = "- <indent=1em>";
                string form2 = "</indent>";
                this.effectText.text = tooltipItem.Charm.isUniqueEffect
                    ? ("<color=#ffb86dff>[" + this.uniqudEffectString + "]</color>\n" +
                       tooltipItem.Charm.BuildEffectString(player, form, form2,
                           tooltipItem.Charm.DisplayedLevel + virtualLevelOffset,
                           virtualLevelOffset + mulberryGrace, false, ignoreAvatarStatus))
                    : (nonUniqueCharmMode
                        ? "<color=#ffb86dff>[" + this.uniqudEffectStringWithForce + "]</color>\n" +
                          tooltipItem.Charm.BuildEffectString(player, form, form2,
                              tooltipItem.Charm.DisplayedLevel + virtualLevelOffset,
                              virtualLevelOffset + mulberryGrace, false, ignoreAvatarStatus)
                        : tooltipItem.Charm.BuildEffectString(player, form, form2,
                            tooltipItem.Charm.DisplayedLevel + virtualLevelOffset,
                            virtualLevelOffset + mulberryGrace, false, ignoreAvatarStatus));


                // Magic charms show the quick-slot guide for the current control scheme only while
                // their effect is enabled and the shop panel is closed. Only Open hides these
                // guides again.
                if (tooltipItem.Charm is IMagicCharm magicCharm)
                {
                    if (tooltipItem.Charm.IsEffectEnabled &&
                        !UIManager.Instance.GetElement<UI_ShopPanel>().IsOpened)
                    {
                        if (ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
                        {
                            skillQuickSlotGuide.gameObject.SetActive(true);
                        }
                        else
                        {
                            skillQuickSlotGuideJoystick.gameObject.SetActive(true);
                        }
                    }

                    this.magicZone.gameObject.SetActive(true);
                    var ability = magicCharm.ContainedMagic.magicPrefab.GetComponent<ActiveSkill>();
                    this.magicIconImage.sprite = magicCharm.ContainedMagic.icon;
                    int level = tooltipItem.Charm.DisplayedLevel + virtualLevelOffset;
                    {
                        // When originalCooldown is about 0, only the new cooldown shows, with up
                        // to two decimals, e.g. 2.5. Otherwise the old value appears in grey with
                        // an arrow, both to one decimal, e.g. 8→6.4.
                        float newCooldown =
                            magicCharm.CalculateCooldownTime(player, out float originalCooldown, out float oldCooldown);
                        if (Mathf.Approximately(originalCooldown, 0))
                        {
                            this.magicCooldownValueText.text = $"{newCooldown:0.##}";
                        }
                        else
                        {
                            this.magicCooldownValueText.text = $"<color=grey>{oldCooldown:0.#}→</color>{newCooldown:0.#}";
                        }
                    }
                    this.magicNameText.text = magicCharm.ContainedMagic.Name;
                    // The MP cost takes the index that LevelToIdx gives for the previewed level.
                    // The ability's description and specs take the level itself.
                    this.magicMpCostText.text =
                        magicCharm.GetCost(player, tooltipItem.Charm.LevelToIdx(level), ignoreAvatarStatus) + " MP";
                    this.magicDescriptionText.text = ability.GetEffectString(level, false);
                    this.magicParamHeaderText.text = ability.GetSpecsHeader(level);
                    this.magicParamValueText.text = ability.GetSpecsValue(level);
                }
                else
                {
                    this.magicZone.gameObject.SetActive(false);
                }

                if (tooltipItem.Charm is ICompanionCharm companionCharm)
                {
                    // Companion data is looked up by the stage index that LevelToIdx gives for the
                    // previewed level. The icon rect collapses to zero size when no sprite is
                    // returned.
                    int virtualStage = tooltipItem.Charm.LevelToIdx(tooltipItem.Charm.DisplayedLevel +
                                                                    virtualLevelOffset);
                    this.companionZone.gameObject.SetActive(true);
                    this.companionIconImage.sprite = companionCharm.GetCompanionIcon(virtualStage);
                    this.companionIconImage.rectTransform.sizeDelta = this.companionIconImage.sprite
                        ? new Vector2(this.companionIconImage.preferredWidth,
                            this.companionIconImage.preferredHeight)
                        : Vector2.zero;
                    this.companionNameText.text =
                        KeywordDatabase.Convert(companionCharm.GetCompanionName(virtualStage), true, true);
                    this.companionDescriptionText.text =
                        KeywordDatabase.Convert(companionCharm.GetCompanionDescription(virtualStage), true, true);
                    this.companionParamHeaderText.text =
                        KeywordDatabase.Convert(companionCharm.GetCompanionParamHeader(virtualStage), true, true);
                    this.companionParamValueText.text =
                        KeywordDatabase.Convert(companionCharm.GetCompanionParamValue(virtualStage), true,
                            true);
                }
                else
                {
                    this.companionZone.gameObject.SetActive(false);
                }

                // With the effect disabled, the overlay lists the reasons. The charm's criteria
                // are added when its current grid cell fails IsActivePosition, and the minus-level
                // notice is added when the displayed level is below 0. The overlay shows only if
                // at least one reason was added.
                if (tooltipItem.Charm.IsEffectEnabled)
                {
                    sephiriteDisableScreen.gameObject.SetActive(false);
                }
                else
                {
                    StringBuilder stringBuilder2 = new();
                    if (tooltipItem.Charm.criteria != null &&
                        !tooltipItem.Charm.criteria.IsActivePosition(tooltipItem, tooltipItem.Charm.Inventory,
                            new ItemPosition(tooltipItem.XIdx, tooltipItem.YIdx)))
                    {
                        stringBuilder2.AppendLine(tooltipItem.Charm.criteria.ToString());
                    }

                    if (tooltipItem.Charm.DisplayedLevel < 0)
                    {
                        stringBuilder2.AppendLine(this.minusLevelCriteriaString.ToString());
                    }

                    if (stringBuilder2.Length > 0)
                    {
                        this.sephiriteCriteriaText.text =
                            $"<color=red><{criteriaString}></color>\n" + stringBuilder2.ToString().Trim();
                    }
                    else
                    {
                        this.sephiriteCriteriaText.text = "";
                    }

                    sephiriteDisableScreen.gameObject.SetActive(stringBuilder2.Length > 0);
                }

                // The penalty box appears only when the charm reports penalty text. It is greyed
                // with inactiveColor when the penalty is not enabled.
                string penaltyString = tooltipItem.Charm.GetPenaltyString();
                if (!string.IsNullOrEmpty(penaltyString))
                {
                    penaltyText.gameObject.SetActive(true);
                    if (tooltipItem.Charm.IsPenaltyEnabled)
                    {
                        this.penaltyText.color = Color.white;
                    }
                    else
                    {
                        this.penaltyText.color = this.inactiveColor;
                    }

                    this.penaltyText.text =
                        $"<color=red>{this.penaltyTextBoxTitleString} :</color>" + penaltyString;
                }
                else
                {
                    penaltyText.gameObject.SetActive(false);
                }
            }
            else
            {
                // Instance without a live charm: all values come from the prefab's Charm_Basic. If
                // the prefab has none, the level, effect, magic, companion, criteria and penalty
                // sections are not touched by this call.
                Charm_Basic item = currentItem.resourcePrefab.GetComponent<Charm_Basic>();
                if (item)
                {
                    string originalColor = "";
                    int sequence = 0;
                    StringBuilder str = new StringBuilder();
                    // The highlight uses the offset alone, clamped to maxLevel. The tier display
                    // gets the enchant level as its current level, and the effects use enchant
                    // plus offset.
                    int displayedLevelClamped = Mathf.Min(virtualLevelOffset, item.maxLevel);
                    for (int k = 0; k <= item.maxLevel; k++)
                    {
                        if (sequence++ > 0)
                        {
                            str.Append(" / ");
                        }

                        string targetColor = k == displayedLevelClamped ? "yellow" : "#707070";
                        if (targetColor != originalColor)
                        {
                            if (originalColor != "")
                            {
                                str.Append("</color>");
                            }

                            str.Append($"<color={targetColor}>");
                            originalColor = targetColor;
                        }

                        str.Append(k);
                        if (originalColor != "#707070")
                        {
                            str.Append("</color><color=#707070>");
                            originalColor = "#707070";
                        }
                    }

                    str.Append("</color>");

                    tierDisplay.SetTier(item.maxLevel, enchantLevel, virtualLevelOffset, enchantLevel);
                    this.levelText.text =
                        Loc.Convert(this.maxLevelString.ToString(), "LEVEL", str.ToString());

                    string form = "- <indent=1em>";
                    string form2 = "</indent>";
                    this.effectText.text = item.isUniqueEffect
                        ? ("<color=#ffb86dff>[" + this.uniqudEffectString + "]</color>\n" +
                           item.BuildEffectString(player, form, form2, enchantLevel + virtualLevelOffset,
                               virtualLevelOffset, false, ignoreAvatarStatus))
                        : (nonUniqueCharmMode
                            ? "<color=#ffb86dff>[" + this.uniqudEffectStringWithForce + "]</color>\n" +
                              item.BuildEffectString(player, form, form2, enchantLevel + virtualLevelOffset,
                                  virtualLevelOffset, false, ignoreAvatarStatus)
                            : item.BuildEffectString(player, form, form2, enchantLevel + virtualLevelOffset,
                                virtualLevelOffset, false, ignoreAvatarStatus));
                    this.effectText.color = Color.white;
                    this.effectText.overrideColorTags = false;

                    if (item is IMagicCharm item0)
                    {
                        this.magicZone.gameObject.SetActive(true);
                        var ability = item0.ContainedMagic.magicPrefab.GetComponent<ActiveSkill>();
                        this.magicIconImage.sprite = item0.ContainedMagic.icon;
                        // With no own level, the previewed level is the offset itself, and GetCost
                        // receives that offset directly.
                        int level = virtualLevelOffset;
                        {
                            float newCooldown =
                                item0.CalculateCooldownTime(player, out float originalCooldown, out float oldCooldown);
                            if (Mathf.Approximately(originalCooldown, 0))
                            {
                                this.magicCooldownValueText.text = $"{newCooldown:0.##}";
                            }
                            else
                            {
                                this.magicCooldownValueText.text = $"<color=grey>{oldCooldown:0.#}→</color>{newCooldown:0.#}";
                            }
                        }
                        this.magicNameText.text = item0.ContainedMagic.Name;
                        this.magicMpCostText.text = item0.GetCost(player, virtualLevelOffset, ignoreAvatarStatus) + " MP";
                        this.magicDescriptionText.text = ability.GetEffectString(level, false);
                        this.magicParamHeaderText.text = ability.GetSpecsHeader(level);
                        this.magicParamValueText.text = ability.GetSpecsValue(level);
                    }
                    else
                    {
                        this.magicZone.gameObject.SetActive(false);
                    }

                    if (item is ICompanionCharm companionCharm)
                    {
                        int virtualStage = virtualLevelOffset;
                        this.companionZone.gameObject.SetActive(true);
                        this.companionIconImage.sprite = companionCharm.GetCompanionIcon(virtualStage);
                        this.companionIconImage.rectTransform.sizeDelta = this.companionIconImage.sprite
                            ? new Vector2(this.companionIconImage.preferredWidth,
                                this.companionIconImage.preferredHeight)
                            : Vector2.zero;
                        this.companionNameText.text =
                            KeywordDatabase.Convert(companionCharm.GetCompanionName(virtualStage), true, true);
                        this.companionDescriptionText.text =
                            KeywordDatabase.Convert(companionCharm.GetCompanionDescription(virtualStage), true, true);
                        this.companionParamHeaderText.text =
                            KeywordDatabase.Convert(companionCharm.GetCompanionParamHeader(virtualStage), true,
                                true);
                        this.companionParamValueText.text =
                            KeywordDatabase.Convert(companionCharm.GetCompanionParamValue(virtualStage), true,
                                true);
                    }
                    else
                    {
                        this.companionZone.gameObject.SetActive(false);
                    }

                    // There is no grid position to test here, so any criteria the prefab defines
                    // are shown together with the overlay.
                    if (item.criteria != null)
                    {
                        sephiriteDisableScreen.gameObject.SetActive(true);
                        this.sephiriteCriteriaText.text =
                            $"<color=red><{criteriaString}></color>\n" + item.criteria;
                    }
                    else
                    {
                        sephiriteDisableScreen.gameObject.SetActive(false);
                    }

                    string penaltyString = item.GetPenaltyString();
                    if (!string.IsNullOrEmpty(penaltyString))
                    {
                        penaltyText.gameObject.SetActive(true);
                        // There is no live penalty state, so the text is always drawn white.
                        this.penaltyText.color = Color.white;
                        this.penaltyText.text =
                            $"<color=red>{this.penaltyTextBoxTitleString} :</color>" + penaltyString;
                    }
                    else
                    {
                        penaltyText.gameObject.SetActive(false);
                    }
                }
            }
        }
        else if (entity)
        {
            // Item-definition branch. It also handles instances that are not NewItemOwnInstance
            // but expose an entity id. All charm values come from the entity prefab's Charm_Basic.
            ItemEntity currentItem = entity;
            currentEntity = currentItem;

            var charmTypeName = "";
            var charm = currentItem.resourcePrefab.GetComponent<Charm_Basic>();
            if (charm)
            {
                if (charm is Charm_Magic)
                {
                    charmTypeName = "(" + Loc._("ItemType_Charm_Magic") + ")";
                }
                else if (charm is Charm_WeaponSkill)
                {
                    charmTypeName = "(" + Loc._("ItemType_Charm_WeaponSkill") + ")";
                }
            }

            if (!attachedWorldTarget)
            {
                string sep = Loc._("#SeparatorSpace");
                string dualStr = "BOND";
                typeText.gameObject.SetActive(true);
                string rarity = ItemDatabase.GetItemRarityName(currentItem.rarity).ToString();
                string type = ItemDatabase.GetItemTypeName(currentItem.type).ToString();

                // Same ordering rule as the instance branch: type first in pt-BR, rarity first
                // otherwise.
                bool preferNumber = LocalizationManager.Instance.CurrentLanguage == "pt-BR";
                if (currentItem.isDual)
                {
                    KeywordEntity dualEntity = KeywordDatabase.GetEntity("ItemRarity_Dual");
                    if (dualEntity != null)
                    {
                        dualStr = dualEntity.Convert(true, false, false);
                    }

                    if (preferNumber)
                    {
                        typeText.text = type + sep + dualStr + sep + rarity + charmTypeName;
                    }
                    else
                    {
                        typeText.text = rarity + sep + dualStr + sep + type + charmTypeName;
                    }
                }
                else
                {
                    if (preferNumber)
                    {
                        typeText.text = type + sep + rarity + charmTypeName;
                    }
                    else
                    {
                        typeText.text = rarity + sep + type + charmTypeName;
                    }
                }
            }
            else
            {
                typeText.gameObject.SetActive(false);
            }

            foreach (UI_CharmTooltipCategoryElement e in categoryElements)
            {
                Destroy(e.gameObject);
            }

            categoryElements.Clear();
            {
                // A single combo count, looked up only when the data is an instance, is applied to
                // every row. The rows list the entity's own categories.
                int comboCount = 0;
                try
                {
                    if (instanceId != -1)
                    {
                        foreach (var kvp in player.Inventory.uniquePairAddedComboCount)
                        {
                            if (kvp.Key == instanceId)
                            {
                                comboCount = kvp.Value;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("UI_CharmTooltip UpdateData : " + e.Message);
                }

                foreach (string item in currentItem.categories)
                {
                    var ui = Instantiate(categoryElementOrigin, categoryContainer);
                    ui.gameObject.SetActive(true);
                    ui.SetCategory(item, ignoreDropBonus, comboCount);
                    categoryElements.Add(ui);
                }

                {
                    // The same prefab component as `charm` above, fetched again.
                    var generic = currentItem.resourcePrefab.GetComponent<Charm_Basic>();
                    if (currentItem.isDual)
                    {
                        var bondEntity = KeywordDatabase.GetEntity("ItemRarity_Dual");
                        if (bondEntity != null)
                        {
                            var color = ItemDatabase.GetColorViaItemRarity(currentItem.rarity);
                            VertexGradient vertexGradient =
                                new VertexGradient(color, color, bondEntity.textColor, bondEntity.textColor);
                            this.nameText.color = Color.white; // 이 컬러가 덮어씌워지는 문제가 있다고 알려됨.
                            this.nameText.colorGradient = vertexGradient;
                            this.nameText.enableVertexGradient = true;
                        }
                        else
                        {
                            this.nameText.color = ItemDatabase.GetColorViaItemRarity(currentItem.rarity);
                            this.nameText.enableVertexGradient = false;
                        }
                    }
                    else
                    {
                        this.nameText.color = ItemDatabase.GetColorViaItemRarity(currentItem.rarity);
                        this.nameText.enableVertexGradient = false;
                    }

                    this.nameText.text = currentItem.Name + enchantMark;
                    this.iconImage.sprite = currentItem.Icon;
                    this.iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth,
                        iconImage.preferredHeight);
                    // Sub icons use a default ItemPosition, since a definition has no placement.
                    for (int k = 0; k < charm.GetSubIconCount(); k++)
                    {
                        if (k >= this.subIconImages.Length)
                        {
                            Debug.LogError("UI_CharmTooltip UpdateData : Sub icon index out of range : " + k);
                            continue;
                        }

                        this.subIconImages[k].sprite = charm.GetSubIconImage(new ItemPosition(), false, k);
                        this.subIconImages[k].rectTransform.anchoredPosition = charm.GetSubIconImageOffset(k);
                    }

                    StringBuilder sb = new();
                    if (generic != null && generic.isWeaponRelatedCharm)
                    {
                        string colorTag;
                        bool hasMatchingWeapon = false;
                        var weaponControllerSimple =
                            player ? player.GetComponent<WeaponControllerSimple>() : null;
                        if (weaponControllerSimple &&
                            weaponControllerSimple.currentWeapon &&
                            weaponControllerSimple.currentWeapon.weaponType == generic.relatedWeapon)
                        {
                            hasMatchingWeapon = true;
                        }

                        var relatedWeaponName = generic.relatedWeapon;

                        if (hasMatchingWeapon)
                        {
                            colorTag =
                                $"<color=white>{Loc.Convert(this.weaponRelatedEffectString.ToString(), "WEAPON", WeaponDatabase.GetWeaponTypeName(relatedWeaponName))}</color>\n";
                        }
                        else
                        {
                            colorTag =
                                $"<color=red>{Loc.Convert(this.weaponRelatedEffectString.ToString(), "WEAPON", WeaponDatabase.GetWeaponTypeName(relatedWeaponName))}</color>\n";
                        }

                        sb.AppendLine(colorTag);
                    }

                    if (!attachedWorldTarget)
                    {
                        if (currentItem.id == 5000)
                        {
                            // 캐릭터 이름이 들어가는 문구
                            string name = player ? player.Name : "...";
                            sb.AppendLine(KeywordDatabase.Convert(
                                currentItem.aFlavorText.ToString().Replace("{NAME}", $"<color=red>{name}</color>"),
                                false, false, true));
                        }
                        else if (generic)
                        {
                            if (generic is Charm_Magic magic && magic.ContainedMagic != null)
                            {
                                sb.AppendLine(KeywordDatabase.Convert(
                                    Loc.Convert(currentItem.aFlavorText.ToString(), "MAGIC_NAME",
                                        magic.ContainedMagic.aName.ToString()), false, false, true));
                            }
                            else
                            {
                                sb.AppendLine(KeywordDatabase.Convert(currentItem.aFlavorText.ToString(), false,
                                    false, true));
                            }
                        }

                        // This branch checks the fader's test-mode flag and prints only the entity
                        // name.
                        if (ScreenFader.Instance && ScreenFader.Instance.IsTestMode)
                        {
                            sb.AppendLine($"EntityName:{currentItem.name}");
                        }
                    }

                    if (sb.Length > 0)
                    {
                        flavorText.gameObject.SetActive(true);
                        flavorText.text = sb.ToString().Trim();
                    }
                    else
                    {
                        flavorText.gameObject.SetActive(false);
                    }

                    if (generic)
                    {
                        string originalColor = "";
                        int sequence = 0;
                        StringBuilder levelTextBuilder = new StringBuilder();
                        // The highlight uses the offset alone, clamped to maxLevel, since a
                        // definition has no level of its own.
                        int displayedLevelClamped = Mathf.Min(virtualLevelOffset, generic.maxLevel);
                        for (int l = 0; l <= generic.maxLevel; l++)
                        {
                            if (sequence++ > 0)
                            {
                                levelTextBuilder.Append(" / ");
                            }

                            string targetColor = l == displayedLevelClamped ? "yellow" : "#707070";
                            if (targetColor != originalColor)
                            {
                                if (originalColor != "")
                                {
                                    levelTextBuilder.Append("</color>");
                                }

                                levelTextBuilder.Append($"<color={targetColor}>");
                                originalColor = targetColor;
                            }

                            levelTextBuilder.Append(l);

                            if (originalColor != "#707070")
                            {
                                levelTextBuilder.Append("</color><color=#707070>");
                                originalColor = "#707070";
                            }
                        }

                        levelTextBuilder.Append("</color>");

                        this.tierDisplay.SetTier(generic.maxLevel, enchantLevel, virtualLevelOffset,
                            enchantLevel);
                        this.levelText.text =
                            Loc.Convert(this.maxLevelString.ToString(), "LEVEL", levelTextBuilder.ToString());

                        string form =
                            "- <indent=1em>";
                        string form2 = "</indent>";
                        // Only this branch passes showAllLevel to BuildEffectString. OnClosed
                        // resets the flag.
                        this.effectText.text = generic.isUniqueEffect
                            ? ("<color=#ffb86dff>[" + this.uniqudEffectString + "]</color>\n" +
                               generic.BuildEffectString(player, form, form2, enchantLevel + virtualLevelOffset,
                                   virtualLevelOffset, showAllLevel, ignoreAvatarStatus))
                            : (nonUniqueCharmMode
                                ? "<color=#ffb86dff>[" + this.uniqudEffectStringWithForce + "]</color>\n" +
                                  generic.BuildEffectString(player, form, form2, enchantLevel + virtualLevelOffset,
                                      virtualLevelOffset, showAllLevel, ignoreAvatarStatus)
                                : generic.BuildEffectString(player, form, form2,
                                    enchantLevel + virtualLevelOffset, virtualLevelOffset, showAllLevel,
                                    ignoreAvatarStatus));
                        this.effectText.color = Color.white;
                        this.effectText.overrideColorTags = false;

                        if (generic is IMagicCharm item0)
                        {
                            this.magicZone.gameObject.SetActive(true);
                            var ability = item0.ContainedMagic.magicPrefab.GetComponent<ActiveSkill>();
                            this.magicIconImage.sprite = item0.ContainedMagic.icon;
                            // The ability texts take the offset as the level, and GetCost receives
                            // it unconverted.
                            int virtualStageLevelOffset = virtualLevelOffset;
                            {
                                float newCooldown =
                                    item0.CalculateCooldownTime(player, out float originalCooldown, out float oldCooldown);
                                if (Mathf.Approximately(originalCooldown, 0))
                                {
                                    this.magicCooldownValueText.text = $"{newCooldown:0.##}";
                                }
                                else
                                {
                                    this.magicCooldownValueText.text = $"<color=grey>{oldCooldown:0.#}→</color>{newCooldown:0.#}";
                                }
                            }
                            this.magicNameText.text = item0.ContainedMagic.Name;
                            this.magicMpCostText.text =
                                item0.GetCost(player, virtualLevelOffset, ignoreAvatarStatus) + " MP";
                            this.magicDescriptionText.text = ability.GetEffectString(virtualStageLevelOffset, false);
                            this.magicParamHeaderText.text = ability.GetSpecsHeader(virtualStageLevelOffset);
                            this.magicParamValueText.text = ability.GetSpecsValue(virtualStageLevelOffset);
                        }
                        else
                        {
                            this.magicZone.gameObject.SetActive(false);
                        }

                        if (generic is ICompanionCharm companionCharm)
                        {
                            int virtualStage = virtualLevelOffset;
                            this.companionZone.gameObject.SetActive(true);
                            this.companionIconImage.sprite = companionCharm.GetCompanionIcon(virtualStage);
                            this.companionIconImage.rectTransform.sizeDelta = this.companionIconImage.sprite
                                ? new Vector2(this.companionIconImage.preferredWidth,
                                    this.companionIconImage.preferredHeight)
                                : Vector2.zero;
                            this.companionNameText.text =
                                KeywordDatabase.Convert(companionCharm.GetCompanionName(virtualStage), true, true);
                            this.companionDescriptionText.text =
                                KeywordDatabase.Convert(companionCharm.GetCompanionDescription(virtualStage), true,
                                    true);
                            this.companionParamHeaderText.text =
                                KeywordDatabase.Convert(companionCharm.GetCompanionParamHeader(virtualStage), true,
                                    true);
                            this.companionParamValueText.text =
                                KeywordDatabase.Convert(companionCharm.GetCompanionParamValue(virtualStage), true,
                                    true);
                        }
                        else
                        {
                            this.companionZone.gameObject.SetActive(false);
                        }


                        // There is no placement to test, so any criteria the prefab defines are
                        // shown with the overlay.
                        if (generic.criteria != null)
                        {
                            sephiriteDisableScreen.gameObject.SetActive(true);
                            this.sephiriteCriteriaText.text =
                                $"<color=red><{criteriaString}></color>\n" + generic.criteria;
                        }
                        else
                        {
                            sephiriteDisableScreen.gameObject.SetActive(false);
                        }

                        string penaltyString = generic.GetPenaltyString();
                        if (!string.IsNullOrEmpty(penaltyString))
                        {
                            penaltyText.gameObject.SetActive(true);
                            this.penaltyText.color = Color.white;
                            this.penaltyText.text =
                                $"<color=red>{this.penaltyTextBoxTitleString} :</color>" + penaltyString;
                        }
                        else
                        {
                            penaltyText.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }
        else
        {
            // Data that is neither an owned instance nor resolvable to an entity is only logged.
            // The cleanup and keyword refresh below still run.
            Debug.LogError("Unknown tooltip data type: " + data.GetType().Name);
        }

        // Every slot is resized, so a slot cleared at the start and not refilled collapses to zero
        // size.
        foreach (var each in this.subIconImages)
        {
            each.rectTransform.sizeDelta = new Vector2(each.preferredWidth, each.preferredHeight);
        }

        // Keyword UI is torn down and any pending keyword run is stopped before a new one starts.
        // A quick series of tab presses therefore ends with one keyword list for the latest effect
        // text.
        foreach (var inst in instantiatedKeywords)
        {
            Destroy(inst.gameObject);
        }

        instantiatedKeywords.Clear();

        keywordViewer.ClearKeyword();

        if (openKeywordsCoroutine != null)
        {
            StopCoroutine(openKeywordsCoroutine);
            openKeywordsCoroutine = null;
        }

        if (!attachedWorldTarget)
        {
            openKeywordsCoroutine = StartCoroutine(OpenKeywordsCoroutine(player));
        }

        // The empty-space area is shown only when the tooltip is not attached to a world target.
        emptySpaceTransform.gameObject.SetActive(!attachedWorldTarget);
    }

    /// <summary>
    /// Waits for the end of the frame and then 0.3 real-time seconds, so effectText has regenerated
    /// and its link info belongs to the text set by UpdateData. It then checks the world-target
    /// flag again, because the tooltip may have been attached during the wait.
    /// </summary>
    private IEnumerator OpenKeywordsCoroutine(PlayerAvatar currentPlayerAvatar)
    {
        yield return wff;
        yield return wfs;

        if (attachedWorldTarget)
        {
            openKeywordsCoroutine = null;
            yield break;
        }

        // Keywords are collected in a set, so a keyword linked several times gets one entry. The
        // category viewer also receives the set.
        var usedKeywords = new HashSet<string>();

        if (showCategory)
        {
            bool useCount;
            // Category rows show counts only while the inventory has any unique pair. Without a
            // player, a null inventory is passed.
            if (currentPlayerAvatar && currentPlayerAvatar.Inventory.uniquePairCount > 0)
            {
                useCount = true;
            }
            else
            {
                useCount = false;
            }

            categoryViewer.Initialize(currentEntity, currentPlayerAvatar ? currentPlayerAvatar.Inventory : null,
                showCategoryWithExpectAddition, useCount, usedKeywords);
        }

        // Every link ID in the effect text is taken as a keyword. For each one, the descriptions
        // of its connected detail entities are scanned for <tag=ID> markers. Tagged keywords whose
        // entity has displayDetails are added as well, e.g. a description containing <tag=Burn>
        // adds Burn. Tags are followed only one level deep.
        var tmpLinkInfos = effectText.textInfo.linkInfo;
        int linkCount = effectText.textInfo.linkCount;
        for (int i = 0; i < linkCount; i++)
        {
            var linkInfo = tmpLinkInfos[i];
            usedKeywords.Add(linkInfo.GetLinkID());

            var connectedEntities = KeywordDatabase.GetConnecteDetailEntity(linkInfo.GetLinkID());
            foreach (var entity in connectedEntities)
            {
                string description = entity.description.ToString();
                var tmpTags = Regex.Matches(description, "<tag=(.*?)>"); // <tag=> 형태의 태그를 찾음

                List<string> linkIDs = new();
                foreach (Match match in tmpTags)
                {
                    if (match.Groups.Count > 1)
                    {
                        linkIDs.Add(match.Groups[1].Value);
                    }
                }

                foreach (string linkID in linkIDs)
                {
                    var newEntity = KeywordDatabase.GetEntity(linkID);
                    if (newEntity != null && newEntity.displayDetails)
                    {
                        usedKeywords.Add(newEntity.keyword);
                    }
                }
            }
        }


        // IDs with no keyword entity are skipped. Each remaining keyword gets its detail title and
        // its context text converted with keyword markup.
        foreach (var kw in usedKeywords)
        {
            var entity = KeywordDatabase.GetEntity(kw);
            if (entity == null)
            {
                continue;
            }

            keywordViewer.AddKeyword(entity.Convert_Details(newLine: false),
                KeywordDatabase.Convert(entity.Context, false, false, true));
        }

        // Clearing the handle tells UpdateData and Open there is no run left to stop.
        openKeywordsCoroutine = null;
    }

    /// <summary>
    /// A world-attached tooltip drops the type line, the flavor box and the empty-space area after
    /// the base attachment.
    /// </summary>
    public override void AttachToWorldTarget(Transform target, Vector2 pivot, Vector3 offset)
    {
        base.AttachToWorldTarget(target, pivot, offset);
        typeText.gameObject.SetActive(false);
        flavorText.gameObject.SetActive(false);
        emptySpaceTransform.gameObject.SetActive(false);
    }


    /// <summary>
    /// Resets the guides, the category flags and the preview offset, then draws. Guides and flags
    /// set by Activate* methods must come after Open, which clears them; the enchant, favor and
    /// throw guides are cleared only after the draw. The two ignore flags are cleared last, so
    /// setting one before Open affects only the first draw. Setting one after Open affects only
    /// later tab-driven redraws.
    /// </summary>
    public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        base.Open(target, attached, offset, data);

        if (openKeywordsCoroutine != null)
        {
            StopCoroutine(openKeywordsCoroutine);
            openKeywordsCoroutine = null;
        }

        currentEntity = null;
        skillQuickSlotGuide.gameObject.SetActive(false);
        skillQuickSlotGuideJoystick.gameObject.SetActive(false);
        this.sephiriteSelectGuide.gameObject.SetActive(false);
        this.sephiriteDisableScreen.gameObject.SetActive(false);
        this.sellGuide.gameObject.SetActive(false);
        this.buyGuide.gameObject.SetActive(false);
        keywordViewer.ClearKeyword();

        categoryViewer.Clear();
        showCategory = false;
        showCategoryWithExpectAddition = false;

        // Starts the preview at the nearest valid level. An over-level charm is offset back to
        // maxLevel, e.g. level 5 with max 3 gives -2. A negative level is offset up to 0, e.g. -1
        // gives +1. Any other level starts at offset 0.
        this.level = 0;

        if (TooltipObject is NewItemOwnInstance i && i.Charm)
        {
            if (i.Charm.DisplayedLevel > i.Charm.maxLevel)
            {
                this.level = i.Charm.maxLevel - i.Charm.DisplayedLevel;
            }
            else if (i.Charm.DisplayedLevel < 0)
            {
                this.level = -i.Charm.DisplayedLevel;
            }
        }

        UpdateData(data, level);


        this.enchantGuide.gameObject.SetActive(false);
        this.enchantSelectGuide.gameObject.SetActive(false);

        this.favorGuide.gameObject.SetActive(false);
        this.favorGuide_ItemBox.gameObject.SetActive(false);

        this.throwGuide.gameObject.SetActive(false);

        ignoreAvatarStatus = false;
        ignoreDropBonus = false;
    }

    public override void OnClosed()
    {
        // The price box is hidden only here, never in Open. A price set with ShowPrice therefore
        // stays visible until the tooltip closes.
        base.OnClosed();

        this.priceWrapper.gameObject.SetActive(false);
        this.showAllLevel = false;
    }


    public void ActivateSephiriteSelectGuide()
    {
        this.sephiriteSelectGuide.gameObject.SetActive(true);
    }

    public void ActivateBuyGuide()
    {
    }

    public void ActivateSellGuide()
    {
    }

    /// <summary>
    /// UpdateData never reads these flags. The keyword coroutine picks them up when it next
    /// resumes, so calling this after Open, before the delay ends, is enough.
    /// </summary>
    public void ActivateCategorySet(bool expectAddition)
    {
        this.showCategory = true;
        this.showCategoryWithExpectAddition = expectAddition;
    }

    public void ActivateEnchantGuide()
    {
        this.enchantGuide.gameObject.SetActive(true);
        this.enchantSelectGuide.gameObject.SetActive(true);
    }

    public void ActivateThrowGuide()
    {
        this.throwGuide.gameObject.SetActive(true);
    }

    public void ActivateFavorGuide()
    {
        this.favorGuide.gameObject.SetActive(true);
    }

    public void ActivateFavorGuide_ItemBox()
    {
        this.favorGuide_ItemBox.gameObject.SetActive(true);
    }

    public void ShowPrice(string price)
    {
        this.priceWrapper.gameObject.SetActive(true);
        this.priceText.text = price;
    }

    /// <summary>
    /// Passed to BuildEffectString and GetCost. Open clears it at the end, after its first draw.
    /// </summary>
    public bool ignoreAvatarStatus = false;

    public void ActivateIgnoreAvatarStatus()
    {
        ignoreAvatarStatus = true;
    }

    /// <summary>
    /// Passed to each category row. Open clears it at the end, after its first draw.
    /// </summary>
    public bool ignoreDropBonus = false;

    public void ActivateIgnoreDropBonus()
    {
        ignoreDropBonus = true;
    }

    /// <summary>
    /// Read only in the item-definition branch. OnClosed resets it.
    /// </summary>
    [Header("Level")] public bool showAllLevel = false;
    /// <summary>
    /// Preview offset added to the item's own level. Open sets it, the tab actions in Update move
    /// it, and UpdateData receives it.
    /// </summary>
    private int level;
    /// <summary>
    /// Entity of the item last drawn, set by UpdateData. The keyword coroutine hands it to the
    /// category viewer, and Open clears it first.
    /// </summary>
    public ItemEntity currentEntity;
}
