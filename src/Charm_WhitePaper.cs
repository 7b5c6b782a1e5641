/*
 * Copies item categories from the cells directly left and right of the charm when enough of those
 * neighbors share a category. SearchCategory counts each category reported by the neighbor charms
 * and assigns those that reach match. ClearCategory must run first, since the counts in
 * searchedCategory would otherwise add up across refreshes; both run on effect refresh and on
 * disable. The assigned set is synced, and on the server each change asks the owning client to
 * refresh the item icon. GetSubIconImage repeats the count locally to pick a category icon.
 */
using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Charm_WhitePaper : Charm_StatusInstance
{
    /// <summary>
    /// Category counts from the last search; kept as a field and emptied by ClearCategory.
    /// </summary>
    public Dictionary<string, int> searchedCategory = new Dictionary<string, int>();

    public readonly SyncHashSet<string> assignedCategory = new SyncHashSet<string>();
    /// <summary>
    /// How many times a category must be reported across the neighbors to be assigned. With two
    /// neighbor cells and the default of 2, the category has to be reported twice, e.g. once by
    /// each neighbor.
    /// </summary>
    public int match = 2;

    public override ECharmCalculationOrder Order => ECharmCalculationOrder.Post;

    /// <summary>
    /// Subclasses can turn off the category sub icon.
    /// </summary>
    public virtual bool ShowCategoryIcon => true;

    private void Awake()
    {
        assignedCategory.OnChange += OnAssignedCategoryChanged;
    }

    private void OnDestroy()
    {
        assignedCategory.OnChange -= OnAssignedCategoryChanged;
    }

    public override IEnumerable<string> GetItemCategory()
    {
        return assignedCategory;
    }

    public override int GetSubIconCount()
    {
        return 1;
    }

    public override Sprite GetSubIconImage(ItemPosition pos, bool isInstance, int idx)
    {
        if (!isInstance)
            return null;

        // Outside an inventory, or for a non-instance preview, no icon is shown.
        if (!NetworkAvatar || !NetworkAvatar.Inventory)
            return null;

        if (!ShowCategoryIcon)
            return null;

        // Uses local counts rather than searchedCategory, so the icon reflects the neighbors at
        // draw time.
        Dictionary<string, int> categoryCount = new Dictionary<string, int>();
        List<NewItemOwnInstance> foundItems = new List<NewItemOwnInstance>();

        foreach (var itemPos in AllPossiblePositions())
        {
            NewItemOwnInstance item = NetworkAvatar.Inventory.FindItem(itemPos);
            if (item != null)
                foundItems.Add(item);
        }

        foreach (var instance in foundItems)
        {
            Charm_Basic charm = instance.Charm;
            if (charm)
            {
                foreach (var category in charm.GetItemCategory())
                {
                    if (!categoryCount.ContainsKey(category))
                        categoryCount[category] = 1;
                    else
                        categoryCount[category]++;
                }
            }
        }

        // Returns the icon of the first qualifying category, in dictionary enumeration order, that
        // has a database entry; if none is found the result is null.
        foreach (var pair in categoryCount)
        {
            if (pair.Value >= match)
            {
                ItemCategoryEntity entity = ItemDatabase.FindItemCategory(pair.Key);
                if (entity)
                    return entity.categoryIcon;
            }
        }

        return null;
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

    public virtual ItemPosition[] AllPossiblePositions()
    {
        // Without an avatar and inventory the list is empty, which also keeps SearchCategory from
        // touching the inventory.
        NewItemOwnInstance myInstance = NetworkAvatar && NetworkAvatar.Inventory ? Item : null;
        if (myInstance == null)
            return new ItemPosition[] { };

        // Only the horizontal neighbors, x + 1 and x - 1 on the same row; subclasses may return
        // other cells.
        return new ItemPosition[] { new ItemPosition(myInstance.XIdx + 1, myInstance.YIdx), new ItemPosition(myInstance.XIdx - 1, myInstance.YIdx) };
    }

    private void SearchCategory()
    {
        List<NewItemOwnInstance> foundItems = new List<NewItemOwnInstance>();

        foreach (var itemPos in AllPossiblePositions())
        {
            NewItemOwnInstance item = NetworkAvatar.Inventory.FindItem(itemPos);
            if (item != null)
                foundItems.Add(item);
        }

        foreach (var instance in foundItems)
        {
            Charm_Basic charm = instance.Charm;
            if (charm)
            {
                foreach (var category in charm.GetItemCategory())
                {
                    if (!searchedCategory.ContainsKey(category))
                        searchedCategory[category] = 1;
                    else
                        searchedCategory[category]++;
                }
            }
        }

        foreach (var pair in searchedCategory)
        {
            // Only GetItemCategory is read, so categories that a neighbor itself copied are
            // counted too.
            if (pair.Value >= match)
                assignedCategory.Add(pair.Key);
        }
    }

    private void ClearCategory()
    {
        searchedCategory.Clear();
        assignedCategory.Clear();
    }

    private void OnAssignedCategoryChanged(SyncSet<string>.Operation op, string item)
    {
        // Only the server, with a connected owner, sends the targeted dirty notice; changes seen
        // on a client trigger nothing here.
        if (isServer && NetworkAvatar && NetworkAvatar.connectionToClient != null)
            TargetItemIconDirty(NetworkAvatar.connectionToClient);
    }
}
