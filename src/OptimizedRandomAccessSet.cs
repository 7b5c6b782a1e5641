using System.Collections.Generic;

/// <summary>
/// A set with O(1) Add, Remove and access by position: elements sit in a list, and removal moves
/// the last element into the freed slot, so the order is not kept.
/// </summary>
public class OptimizedRandomAccessSet<T>
{
    private readonly List<T> elements = new List<T>();
    private readonly Dictionary<T, int> indexOf = new Dictionary<T, int>();

    public int Count => elements.Count;

    /// <summary>
    /// Returns false when the element is already in the set.
    /// </summary>
    public bool Add(T element)
    {
        if (indexOf.ContainsKey(element))
        {
            return false;
        }
        indexOf.Add(element, elements.Count);
        elements.Add(element);
        return true;
    }

    public bool Remove(T element)
    {
        if (!indexOf.TryGetValue(element, out int index))
        {
            return false;
        }
        int last = elements.Count - 1;
        T moved = elements[last];
        elements[index] = moved;
        indexOf[moved] = index;
        elements.RemoveAt(last);
        indexOf.Remove(element);
        return true;
    }

    public T GetElementAt(int index)
    {
        return elements[index];
    }

    /// <summary>
    /// A random element drawn from the given generator; default(T) when empty.
    /// </summary>
    public T GetRandom(System.Random random)
    {
        if (elements.Count == 0)
        {
            return default(T);
        }
        return elements[random.Next(0, elements.Count)];
    }
}
