/*
 * Loads lore and lore category assets and serves them by key. Lore is kept twice, in a dictionary
 * for lookup and in a list that keeps load order for enumeration, while categories are kept only
 * by key. GetAll returns null and GetAlwaysShowLoreCategories throws until Initialize has run, and
 * again after Destroy. GetLoreCategory and MarkAsViewed fall back to null and false in that state.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lore (LoreEntity assets under Resources/Lore) by key and the lore categories
/// (Resources/Lore/Categories) by key.
/// </summary>
public static class LoreDatabase
{
    private static Dictionary<string, LoreEntity> loreDictionary;
    private static List<LoreEntity> loreList;
    private static Dictionary<string, LoreCategoryEntity> categoryDictionary;

    public static void Initialize()
    {
        loreDictionary = new Dictionary<string, LoreEntity>();
        loreList = new List<LoreEntity>();
        foreach (LoreEntity lore in Resources.LoadAll<LoreEntity>("Lore"))
        {
            // Lore with an empty or null key is rejected before the dictionary is touched, so no
            // lore entry is stored under an empty key.
            if (string.IsNullOrEmpty(lore.key))
            {
                Debug.LogError($"{lore}에 키가 비어있음");
                continue;
            }
            if (loreDictionary.ContainsKey(lore.key))
            {
                // The message names both the rejected asset and the one that already holds the
                // key, so the clash can be found from the log alone.
                Debug.LogError(string.Format("{0}에 설정된 키 '{1}'는 이미 쓰이고 있음 : {2}", lore, lore.key, loreDictionary[lore.key]));
                continue;
            }
            loreDictionary.Add(lore.key, lore);
            loreList.Add(lore);
        }

        categoryDictionary = new Dictionary<string, LoreCategoryEntity>();
        foreach (LoreCategoryEntity category in Resources.LoadAll<LoreCategoryEntity>("Lore/Categories"))
        {
            // Same rule as for lore: the first category loaded with a key wins and later
            // duplicates are skipped.
            if (categoryDictionary.ContainsKey(category.key))
            {
                Debug.LogError(string.Format("{0}에 설정된 카테고리 키 '{1}'는 이미 쓰이고 있음", category, category.key));
                continue;
            }
            categoryDictionary.Add(category.key, category);
        }
    }

    public static void Destroy()
    {
        loreDictionary = null;
        loreList = null;
        categoryDictionary = null;
    }

    public static IEnumerable<LoreEntity> GetAll()
    {
        // Unlike the hard mode lists, this hands out the stored list itself rather than a copy.
        return loreList;
    }

    public static LoreCategoryEntity GetLoreCategory(string key)
    {
        if (categoryDictionary != null && key != null && categoryDictionary.TryGetValue(key, out LoreCategoryEntity category))
        {
            return category;
        }
        return null;
    }

    public static IEnumerable<LoreCategoryEntity> GetAlwaysShowLoreCategories()
    {
        var result = new List<LoreCategoryEntity>();
        // The order follows the dictionary's enumeration, which is not a defined order, and a new
        // list is built on every call.
        foreach (LoreCategoryEntity category in categoryDictionary.Values)
        {
            if (category.showAlways)
            {
                result.Add(category);
            }
        }
        return result;
    }

    /// <summary>
    /// Marks the lore with this key as seen; false when it is unknown or already seen.
    /// </summary>
    public static bool MarkAsViewed(string key)
    {
        if (loreDictionary != null && key != null && loreDictionary.TryGetValue(key, out LoreEntity lore))
        {
            // The seen state and the return value both come from the entity, and this method only
            // finds it by key.
            return lore.MarkAsViewed();
        }
        return false;
    }
}
