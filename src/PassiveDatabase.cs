/*
 * Loads every PassiveEntity under the Passive resources folder into an id table and a list that
 * keeps load order, then lets the mod API load its own passives. Add is the only way into both
 * tables, so the two always hold the same passives. Find returns null for an unknown id and before
 * Initialize or after Destroy, and GetAll hands out a copy of the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Passives (Resources/Passive) by id, in load order.
/// </summary>
public static class PassiveDatabase
{
    private static Dictionary<ulong, PassiveEntity> passiveDictionary;
    /// <summary>
    /// Holds the same passives as the dictionary, in the order Add accepted them.
    /// </summary>
    private static List<PassiveEntity> passiveList;

    public static void Initialize()
    {
        passiveDictionary = new Dictionary<ulong, PassiveEntity>();
        passiveList = new List<PassiveEntity>();
        foreach (PassiveEntity passive in Resources.LoadAll<PassiveEntity>("Passive"))
        {
            // fromMod is false here, so a duplicate id among the shipped assets is logged as an
            // error rather than as a mod warning.
            Add(passive, false);
        }

        // 모드 패시브 데이터베이스 로드
        BratavexModAPI.LoadModPassiveDatabase();
    }

    /// <summary>
    /// On a duplicate id it returns false and leaves both tables untouched, so the first passive
    /// registered with an id keeps it.
    /// </summary>
    private static bool Add(PassiveEntity passive, bool fromMod)
    {
        if (passiveDictionary.ContainsKey(passive.id))
        {
            if (fromMod)
            {
                Debug.LogWarning($"[BratavexMod] Passive Register: id {passive.id} already exists, use Modify()");
            }
            else
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음 : {2}", passive, passive.id, passiveDictionary[passive.id]));
            }
            return false;
        }
        passiveDictionary.Add(passive.id, passive);
        passiveList.Add(passive);
        return true;
    }

    public static void Destroy()
    {
        passiveDictionary = null;
        passiveList = null;
    }

    public static PassiveEntity Find(ulong id)
    {
        if (passiveDictionary != null && passiveDictionary.TryGetValue(id, out PassiveEntity passive))
        {
            return passive;
        }
        return null;
    }

    public static List<PassiveEntity> GetAll()
    {
        // A new list on each call, so callers can sort or trim it without changing the database.
        return new List<PassiveEntity>(passiveList);
    }

}
