using System.Collections.Generic;

/// <summary>
/// Index-safe and random access helpers for arrays and lists.
/// </summary>
public static class ArrayExtensions
{
    /// <summary>
    /// What SafeRandomAccess does with an index outside the collection: Clamp uses the nearest end,
    /// Repeat wraps around (index 5 of 3 items reads item 2).
    /// </summary>
    public enum ERandomAccessType
    {
        Clamp,
        Repeat
    }

    /// <summary>
    /// Reads list[index] without going out of range; an empty or null collection gives default(T).
    /// </summary>
    public static T SafeRandomAccess<T>(this IList<T> list, int index, ERandomAccessType type = ERandomAccessType.Clamp)
    {
        if (list == null || list.Count == 0)
        {
            return default(T);
        }

        if (type == ERandomAccessType.Repeat)
        {
            int wrapped = index % list.Count;
            if (wrapped < 0)
            {
                wrapped += list.Count;
            }
            return list[wrapped];
        }

        if (index < 0)
        {
            return list[0];
        }
        if (index >= list.Count)
        {
            return list[list.Count - 1];
        }
        return list[index];
    }

    /// <summary>
    /// A random element drawn with UnityEngine.Random; default(T) when empty.
    /// </summary>
    public static T GetRandom<T>(this IList<T> list)
    {
        if (list == null || list.Count == 0)
        {
            return default(T);
        }
        return list[UnityEngine.Random.Range(0, list.Count)];
    }

    /// <summary>
    /// A random element drawn from the given generator, so seeded callers get the same pick each
    /// time; default(T) when empty.
    /// </summary>
    public static T GetRandom<T>(this IList<T> list, System.Random random)
    {
        if (list == null || list.Count == 0)
        {
            return default(T);
        }
        return list[random.Next(0, list.Count)];
    }

    /// <summary>
    /// Shuffles in place (Fisher-Yates) with UnityEngine.Random.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>
    /// Shuffles in place (Fisher-Yates) with the given generator.
    /// </summary>
    public static void Shuffle<T>(this IList<T> list, System.Random random)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = random.Next(0, i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
