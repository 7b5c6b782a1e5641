/*
 * Grants extra charm damage to another charm at a fixed grid offset, and lets chains of these
 * charms pass that link along. During RefreshCharm the charm registers itself with its inventory
 * as a dependency of the cell at (xIdx + xOffset, yIdx + yOffset). It removes that registration
 * when the cell or inventory changes or when it disconnects. When a valid root charm requests a
 * bonus, it returns the level-indexed amount, plus a second amount when the root item's rarity is
 * low enough. On effect refresh or disable it follows the offset chain to its end charm and copies
 * that charm's categories into a synced set, which switches the icon and marks the item for
 * refresh.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class Charm_UpCharmDamage : Charm_Basic, IDependencyConditionCharm
{
    /// <summary>
    /// Percent bonus for each level index, shown with a % sign in BuildKeywords.
    /// </summary>
    [Header("Damage Bonus")]
    public int[] damageBonusByLevel = { 5, 10, 15, 20, 30 };

    /// <summary>
    /// Highest rarity, by enum order, that still earns the dependency bonus; root items of this
    /// rarity or lower qualify.
    /// </summary>
    public EItemRarity maxRarity = EItemRarity.Uncommon;

    [Header("Dependency Condition")]
    public bool hasDependencyCondition = false;

    /// <summary>
    /// Extra amount added on top of damageBonusByLevel for qualifying low-rarity root items, looked
    /// up with the same level index.
    /// </summary>
    public int[] dependencyDamageBonusByLevel = { 5, 10, 15, 20, 30 };

    [Header("Dependency Management")]
    public sbyte xOffset = 0;

    public sbyte yOffset = -1;
    /// <summary>
    /// Cell and inventory the dependency is currently registered under; prevPositionValid guards
    /// both, and (-1,-1) with a null inventory marks nothing registered.
    /// </summary>
    private ItemPosition prevPosition = new ItemPosition(-1, -1);
    private bool prevPositionValid = false;
    private GridInventory registeredInventory = null;

    /// <summary>
    /// Categories borrowed from the charm at the end of the offset chain; synced by Mirror, and
    /// rebuilt from scratch by ClearCategory followed by SearchCategory.
    /// </summary>
    [Header("Category")]
    public readonly SyncHashSet<string> assignedCategory = new SyncHashSet<string>();

    [Header("UI")]
    public Sprite activeIcon;


    private void Awake()
    {
        // Paired with the removal in OnDestroy so a destroyed charm's handler does not stay
        // attached to the set.
        assignedCategory.OnChange += OnAssignedCategoryChanged;
    }

    private void OnDestroy()
    {
        assignedCategory.OnChange -= OnAssignedCategoryChanged;
    }

    protected override int OnRequestCharmDamageBonus(Charm_Basic rootCharm)
    {
        if (rootCharm == null)
            return 0;

        if (IsDependencyValid(rootCharm))
        {
            // Worked example: level index 2 gives 15; if the dependency condition is on and the
            // root item is Uncommon or lower, another 15 is added, for 30.
            int damageBonus = damageBonusByLevel.SafeRandomAccess(CurrentLevelToIdx());

            if (hasDependencyCondition)
            {
                if (rootCharm.Item != null)
                {
                    // Rarity is read from the database entry of the root's item; if the item or
                    // its entry is missing, only the base bonus is returned.
                    ItemEntity requestedItemEntity = ItemDatabase.FindItemById(rootCharm.Item.EntityID);

                    if (requestedItemEntity)
                    {
                        if (requestedItemEntity.rarity <= maxRarity)
                        {
                            damageBonus += dependencyDamageBonusByLevel.SafeRandomAccess(CurrentLevelToIdx());
                        }
                    }
                }
            }

            return damageBonus;
        }

        return 0;
    }

    public override void OnPreSetEffectRefreshed()
    {
        base.OnPreSetEffectRefreshed();

        // search category
        ClearCategory();
        SearchCategory();
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        // search category
        ClearCategory();
        SearchCategory();
    }

    public bool IsDependencyValid(Charm_Basic request)
    {
        // A charm never depends on itself, so an offset pointing back at its own cell cannot pass.
        if (request == this)
            return false;

        // Another charm of this type is always accepted, so the link can pass along a chain of
        // them.
        if (request is Charm_UpCharmDamage)
            return true;

        // Any other charm must implement IAttackableCharm and report true; a failed cast gives
        // null, which fails the check.
        if (!((request as IAttackableCharm)?.IsAttackableCharm() == true))
            return false;

        return true;
    }

    public override void RefreshCharm()
    {
        base.RefreshCharm();

        if (prevPositionValid)
        {
            // Re-registration is needed when the target cell differs or the charm now belongs to
            // another inventory; unregistering clears prevPositionValid so the block below
            // registers the new cell.
            if (registeredInventory != Inventory || prevPosition != new ItemPosition(xIdx + xOffset, yIdx + yOffset))
            {
                // registered position has changed
                UnregisterDependency();
            }
        }

        if (!prevPositionValid)
        {
            // The cached cell and inventory let UnregisterDependency later remove exactly this
            // entry.
            Inventory.AddCharmDependency(new ItemPosition(xIdx + xOffset, yIdx + yOffset), this);
            prevPosition = new ItemPosition(xIdx + xOffset, yIdx + yOffset);
            prevPositionValid = true;
            registeredInventory = Inventory;
        }
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();
        UnregisterDependency();
    }

    private void UnregisterDependency()
    {
        // Repeated calls are harmless, because after the first one this returns early.
        if (!prevPositionValid)
            return;

        if(registeredInventory) // registered position will be lost when inventory destroyed
        {
            registeredInventory.RemoveCharmDependency(prevPosition, this);
        }

        // State is reset even when the inventory was already destroyed, so the next RefreshCharm
        // registers anew.
        prevPositionValid = false;
        prevPosition = new ItemPosition(-1, -1);
        registeredInventory = null;
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string statusStr;
        // Format "+0;-#" gives positive values and zero a plus sign, so 15 becomes "+15%". The
        // all-levels form shows the first entry with its sign, an arrow, then the entry at
        // maxLevel without a sign.
        if (!showAllLevel)
            statusStr = damageBonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#") + "%";
        else
            statusStr = damageBonusByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + damageBonusByLevel.SafeRandomAccess(maxLevel).ToString() + "%";

        string dependencyStatusStr;
        if (!showAllLevel)
            dependencyStatusStr = dependencyDamageBonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#") + "%";
        else
            dependencyStatusStr = dependencyDamageBonusByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + dependencyDamageBonusByLevel.SafeRandomAccess(maxLevel).ToString() + "%";

        // RARITY becomes a rich-text tag naming maxRarity, such as <tag=ItemRarity_Uncommon>.
        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("RARITY", $"<tag=ItemRarity_{maxRarity}>"),
            new Loc.KeywordValue("VALUE", statusStr, GetPositiveColor(virtualLevelOffset)),
            new Loc.KeywordValue("DEPENDENCYVALUE", dependencyStatusStr, GetPositiveColor(virtualLevelOffset))
        };
    }

    public override IEnumerable<string> GetItemCategory()
    {
        return assignedCategory;
    }

    private void SearchCategory()
    {
        // Without an avatar or inventory no chain can be walked, so the set stays empty after
        // ClearCategory.
        if (!NetworkAvatar || !Inventory)
            return;

        Charm_Basic cur = this;
        HashSet<ItemPosition> positions = new HashSet<ItemPosition>();
        List<Charm_UpCharmDamage> charms = new List<Charm_UpCharmDamage>();

        // Walks from this charm through each charm's offset cell while the charm found there is of
        // this type; the first charm of another type ends the loop and becomes the category
        // source. Example: this charm at (2,3) with offset (0,-1) finds another at (2,2), which
        // points to (2,1) holding an attackable charm.
        while (true)
        {
            if (!(cur is Charm_UpCharmDamage asUpCharm))
                break;

            charms.Add(asUpCharm);

            ItemPosition itemPos = new ItemPosition((sbyte)(asUpCharm.xIdx + asUpCharm.xOffset), (sbyte)(asUpCharm.yIdx + asUpCharm.yOffset));
            // A cell reached twice means the chain loops back on itself, so the search ends with
            // no categories.
            if (!positions.Add(itemPos))
            {
                // preventing dead lock
                return;
            }
            NewItemOwnInstance foundItem = asUpCharm.Inventory.FindItem(itemPos);
            // An empty cell ends the search without assigning any category.
            if (foundItem == null)
                return;
            
            Charm_Basic foundCharm = foundItem.Charm;
            if (!foundCharm)
                return; // some non-categorizable charm object
            cur = foundCharm;
        }

        Charm_Basic foundCharmForCategory = cur;
        // Every charm in the chain, this one included, must accept the end charm; because the end
        // charm is not of this type, each one requires it to be an attackable charm.
        foreach (var charm in charms)
        {
            if (!charm.IsDependencyValid(foundCharmForCategory))
            {
                return;
            }
        }

        // Only this charm's own set is filled here.
        foreach (var category in foundCharmForCategory.GetItemCategory())
            assignedCategory.Add(category);
    }

    private void ClearCategory()
    {
        assignedCategory.Clear();
    }

    public override Sprite GetCustomIcon(ItemPosition pos, bool isIsntance)
    {
        // The active icon appears only for an enabled instance with at least one borrowed
        // category; every other case falls back to the base icon.
        if (!IsEffectEnabled || !isIsntance)
            return base.GetCustomIcon(pos, isIsntance);

        if (assignedCategory.Count > 0)
            return activeIcon;
        else
            return base.GetCustomIcon(pos, isIsntance);
    }

    private void OnAssignedCategoryChanged(SyncSet<string>.Operation op, string item)
    {
        itemUpdateDirtyBit = true; // ask the inventory to refresh the status
    }
}
