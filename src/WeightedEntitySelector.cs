using System;
using System.Collections.Generic;

/// <summary>
/// Picks entries at random with chances proportional to their weights.
/// </summary>
public class WeightedEntitySelector<T>
{
    public class WeightedObject
    {
        public T item;
        public int weight;

        public WeightedObject(T item, int weight)
        {
            this.item = item;
            this.weight = weight;
        }
    }

    private readonly List<WeightedObject> items = new List<WeightedObject>();

    public int Count => items.Count;

    public void AddItem(WeightedObject weightedObject)
    {
        items.Add(weightedObject);
    }

    /// <summary>
    /// Removes every entry whose item matches.
    /// </summary>
    public void RemoveItem(Predicate<T> match)
    {
        items.RemoveAll(w => match(w.item));
    }

    /// <summary>
    /// Draws one entry; entries with weight 0 or less are never drawn unless all are, in which
    /// case each is equally likely. Null when empty.
    /// </summary>
    public WeightedObject GetRandom(System.Random random)
    {
        return PickWeighted(items, w => w.weight, random);
    }

    /// <summary>
    /// The draw of GetRandom over any list of weighted entries (WeightedItemSelector's too).
    /// </summary>
    internal static TEntry PickWeighted<TEntry>(List<TEntry> entries, Func<TEntry, int> weightOf, System.Random random) where TEntry : class
    {
        if (entries.Count == 0)
        {
            return null;
        }

        long total = 0;
        foreach (TEntry w in entries)
        {
            total += Math.Max(0, weightOf(w));
        }
        if (total <= 0)
        {
            return entries[random.Next(0, entries.Count)];
        }

        long roll = (long)(random.NextDouble() * total);
        foreach (TEntry w in entries)
        {
            roll -= Math.Max(0, weightOf(w));
            if (roll < 0)
            {
                return w;
            }
        }
        return entries[entries.Count - 1];
    }
}
