/*
 * Loads TreeShopItemEntity assets into a table keyed by int id. FindById returns null for an
 * unknown id and also before loading or after Destroy, while GetAll returns a new list of every
 * item.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Tree shop (destiny inscription) items (Resources/TreeShopItem) by id.
/// </summary>
public static class TreeShopItemDatabase
{
    private static Dictionary<int, TreeShopItemEntity> itemDictionary;

    public static void Initialize()
    {
        itemDictionary = new Dictionary<int, TreeShopItemEntity>();
        foreach (TreeShopItemEntity item in Resources.LoadAll<TreeShopItemEntity>("TreeShopItem"))
        {
            // The first item loaded with an id keeps it; later ones are logged and skipped.
            if (itemDictionary.ContainsKey(item.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음 : {2}", item, item.id, itemDictionary[item.id]));
                continue;
            }
            itemDictionary.Add(item.id, item);
        }
    }

    public static void Destroy()
    {
        itemDictionary = null;
    }

    public static TreeShopItemEntity FindById(int id)
    {
        if (itemDictionary != null && itemDictionary.TryGetValue(id, out TreeShopItemEntity item))
        {
            return item;
        }
        return null;
    }

    public static List<TreeShopItemEntity> GetAll()
    {
        return new List<TreeShopItemEntity>(itemDictionary.Values);
    }
}
