/*
 * Gives the avatar a flat elemental damage bonus chosen by the charm's row. YIdx modulo the number
 * of line categories picks EMBER, GLACIER or MAGITECH, which map to fire, ice and lightning
 * damage. On each enable, disable, level change or pre-set refresh, the previously added bonus is
 * first subtracted, then the category is reassigned and, while the effect is enabled, the new
 * amount is added. assignedCategory is a SyncVar that also serves as the item's category. Its hook
 * asks the owner's client to redraw the icon, which GetCustomIcon picks by the same row rule.
 */
using UnityEngine;
using Mirror;
using System.Collections.Generic;

public class Charm_3Elemental_ByRow : Charm_StatusInstance
{
    #region variables

    public string[] lineCategory = new string[] { "EMBER", "GLACIER", "MAGITECH" };


    [SyncVar(hook = nameof(OnAssignedCategoryChanged))]
    public string assignedCategory = "";

    /// <summary>
    /// These fields remember exactly what SearchCategory added, so ClearCategory can subtract it.
    /// They must stay in step with the avatar's stats.
    /// </summary>
    private ECustomStat addedStat;
    private int addedStatValue;

    /// <summary>
    /// These are bonuses by level index. For example, row 4 gives 4 % 3 = 1, which is GLACIER, and
    /// level index 2 adds 6 IceDamage.
    /// </summary>
    public int[] addElementalStatByLevel = new int[] { 2, 4, 6, 8 };

    [Header("UI Icon")]
    public Sprite[] lineCategoryIcons = new Sprite[4];

    #endregion


    public override ECharmCalculationOrder Order => ECharmCalculationOrder.Pre;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus = false)
    {
        string value;
        if (!showAllLevel)
        {
            // The format "+0;-#" prefixes positive values with a plus sign, so 4 renders as "+4".
            value = addElementalStatByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        }
        else
        {
            // The show-all form gives the first entry with its sign, then an arrow, then the entry
            // at maxLevel without a sign.
            value = addElementalStatByLevel.SafeRandomAccess(0).ToString("+0;-#")
                    + "→" +
                    addElementalStatByLevel.SafeRandomAccess(maxLevel).ToString();
        }

        return new Loc.KeywordValue[] {
            new Loc.KeywordValue("VALUE",value,
                GetPositiveColor(virtualLevelOffset))
        };
    }

    public override IEnumerable<string> GetPossibleCategory(ItemEntity baseEntity)
    {
        // The HashSet makes this a union, so a category shared with the base entity appears only
        // once.
        HashSet<string> categories = new HashSet<string>();

        foreach (var category in lineCategory)
        {
            categories.Add(category);
        }

        if (baseEntity)
        {
            foreach (var category in baseEntity.categories)
            {
                categories.Add(category);
            }
        }


        return categories;
    }

    public override void OnPreSetEffectRefreshed()
    {
        base.OnPreSetEffectRefreshed();

        ClearCategory();
        SearchCategory(CurrentLevelToIdx(), this.IsEffectEnabled);
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        ClearCategory();
        SearchCategory(CurrentLevelToIdx(), this.IsEffectEnabled);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        ClearCategory();
        // Passing false still assigns the row's category but adds no stat.
        SearchCategory(CurrentLevelToIdx(), false);
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        ClearCategory();
        SearchCategory(LevelToIdx(newLevel), IsEffectEnabled);
    }

    public override IEnumerable<string> GetItemCategory()
    {
        return new string[] { this.assignedCategory };
    }

    public override Sprite GetCustomIcon(ItemPosition pos, bool isIsntance)
    {
        if (!IsEffectEnabled || !isIsntance)
        {
            return base.GetCustomIcon(pos, isIsntance);
        }

        int lineCategoryLength = lineCategory.Length;
        // This uses the same row rule as SearchCategory, so with three categories only the first
        // three icons are used.
        int reminder = pos.y % lineCategoryLength;
        return lineCategoryIcons[reminder];
    }

    private void SearchCategory(int idx, bool isEnabled)
    {
        int reminder = this.Item.YIdx % lineCategory.Length;

        var foundCategory = lineCategory[reminder];

        this.assignedCategory = foundCategory;

        if (isEnabled)
        {
            var targetIdx = idx;
            if (assignedCategory == "EMBER")
            {
                addedStat = ECustomStat.FireDamage;
                addedStatValue = addElementalStatByLevel.SafeRandomAccess(targetIdx);
            }
            else if (assignedCategory == "GLACIER")
            {
                addedStat = ECustomStat.IceDamage;
                addedStatValue = addElementalStatByLevel.SafeRandomAccess(targetIdx);
            }
            else if (assignedCategory == "MAGITECH")
            {
                addedStat = ECustomStat.LightningDamage;
                addedStatValue = addElementalStatByLevel.SafeRandomAccess(targetIdx);
            }
            else if (assignedCategory == "STURDY")
            {
                // STURDY is not in the default lineCategory, so this branch applies only if the
                // array includes it.
                addedStat = ECustomStat.PhysicalDamage;
                addedStatValue = addElementalStatByLevel.SafeRandomAccess(targetIdx);
            }
            else
            {
                Debug.LogError("Invalid assigned category: " + assignedCategory);
                // An unknown category adds nothing, and a value of 0 stops ClearCategory from
                // subtracting anything later.
                addedStatValue = 0;
            }

            if (this.addedStatValue != 0)
            {
                this.NetworkAvatar.AddCustomStat(this.addedStat, this.addedStatValue);
            }
        }
    }

    private void ClearCategory()
    {
        Debug.Log("ClearCategory: " + assignedCategory);
        this.assignedCategory = "";

        if (this.addedStatValue != 0)
        {
            this.NetworkAvatar.AddCustomStat(this.addedStat, -this.addedStatValue);
            addedStatValue = 0;
        }
    }

    private void OnAssignedCategoryChanged(string oldCategory, string newCategory)
    {
        // The targeted icon refresh is sent only on the server, and only when the avatar has a
        // client connection.
        if (this.isServer && this.NetworkAvatar
            && this.NetworkAvatar.connectionToClient != null)
        {
            TargetItemIconDirty(this.NetworkAvatar.connectionToClient);
        }
    }
}
