using System;
using System.Collections.Generic;

/// <summary>
/// Picks items at random with chances proportional to their drop weights.
/// </summary>
public class WeightedItemSelector
{
    private readonly List<WeightedItem> items = new List<WeightedItem>();

    public int Count => items.Count;

    public bool HasItems()
    {
        return items.Count > 0;
    }

    public void AddItem(WeightedItem weightedItem)
    {
        items.Add(weightedItem);
    }

    /// <summary>
    /// Removes every entry of the item with this id.
    /// </summary>
    public void RemoveItem(int itemId)
    {
        items.RemoveAll(w => w.item != null && w.item.id == itemId);
    }

    /// <summary>
    /// Draws one entry; entries with weight 0 or less are never drawn unless all are, in which
    /// case each is equally likely. Null when empty.
    /// </summary>
    public WeightedItem GetRandom(System.Random random)
    {
        return WeightedEntitySelector<ItemEntity>.PickWeighted(items, w => w.weight, random);
    }
}
