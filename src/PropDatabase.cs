/*
 * Indexes every PropEntity under the Prop resources folder by its string id, also groups the props
 * by PropType in load order, and then lets the mod API add its own props. Add is the only way into
 * both tables, so every prop in a type list can also be found by id. The four GetRandom helpers
 * draw from those type lists with a System.Random passed in by the caller. Floor generation can
 * therefore repeat the same picks from the same seed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Props (Resources/Prop) by id, and the reward breakables by kind for the seeded random draws of
/// floor generation.
/// </summary>
public static class PropDatabase
{
    private static Dictionary<string, PropEntity> propDictionary;
    private static Dictionary<PropEntity.PropType, List<PropEntity>> propsByType;

    public static void Initialize()
    {
        propDictionary = new Dictionary<string, PropEntity>();
        propsByType = new Dictionary<PropEntity.PropType, List<PropEntity>>();

        foreach (PropEntity prop in Resources.LoadAll<PropEntity>("Prop"))
        {
            Add(prop, false);
        }

        // 모드 프롭 데이터베이스 로드
        BratavexModAPI.LoadModPropDatabase();
    }

    public static void Destroy()
    {
        propDictionary = null;
        propsByType = null;
    }

    /// <summary>
    /// Both checks run before anything is stored, so a rejected prop is in neither table.
    /// </summary>
    private static bool Add(PropEntity prop, bool fromMod)
    {
        if (string.IsNullOrEmpty(prop.id) || !prop.propPrefab)
        {
            Debug.LogError($"{prop}에 아이디나 프리팹이 없음");
            return false;
        }
        if (propDictionary.ContainsKey(prop.id))
        {
            if (fromMod)
            {
                Debug.LogWarning($"[BratavexMod] Prop Register: id {prop.id} already exists, use Modify()");
            }
            else
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음 : {2}", prop, prop.id, propDictionary[prop.id]));
            }
            return false;
        }
        propDictionary.Add(prop.id, prop);
        // A type's list is created with its first prop, so a type with no props has no entry at
        // all, and GetRandom returns null for it.
        if (!propsByType.TryGetValue(prop.type, out var list))
        {
            list = new List<PropEntity>();
            propsByType.Add(prop.type, list);
        }
        list.Add(prop);
        return true;
    }

    public static PropEntity FindPropById(string id)
    {
        if (propDictionary != null && id != null && propDictionary.TryGetValue(id, out PropEntity prop))
        {
            return prop;
        }
        return null;
    }

    public static List<PropEntity> GetAll()
    {
        // Builds a new list on each call, so changing the result does not touch the database.
        return new List<PropEntity>(propDictionary.Values);
    }

    public static PropEntity GetRandomHPBreakable(System.Random rand) => GetRandom(PropEntity.PropType.HPBreakable, rand);

    public static PropEntity GetRandomGoldBreakable(System.Random rand) => GetRandom(PropEntity.PropType.GoldBreakable, rand);

    public static PropEntity GetRandomMPBreakable(System.Random rand) => GetRandom(PropEntity.PropType.MPBreakable, rand);

    public static PropEntity GetRandomC5CrackBreakable(System.Random rand) => GetRandom(PropEntity.PropType.C5CrackBreakable, rand);

    // One draw from rand when props of the kind exist; none (and null) otherwise. The list keeps
    // load order, so the same seed picks the same prop.
    private static PropEntity GetRandom(PropEntity.PropType type, System.Random rand)
    {
        if (propsByType.TryGetValue(type, out var list) && list.Count > 0)
        {
            // Next has an exclusive upper bound: with 3 props of the type it returns 0, 1 or 2.
            return list[rand.Next(0, list.Count)];
        }
        return null;
    }

}
