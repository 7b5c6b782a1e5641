/*
 * Loads every prefab under Resources/FarmAbility that has a FarmAbility component into a
 * dictionary keyed by its id, skipping prefabs without the component. FindAbilityPrefab returns
 * null until Initialize runs and again after Destroy.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Farm ability prefabs (Resources/FarmAbility) by id and by type.
/// </summary>
public static class FarmAbilityDatabase
{
    private static Dictionary<int, FarmAbility> abilityDictionary;

    public static void Initialize()
    {
        abilityDictionary = new Dictionary<int, FarmAbility>();
        foreach (GameObject prefab in Resources.LoadAll<GameObject>("FarmAbility"))
        {
            FarmAbility ability = prefab.GetComponent<FarmAbility>();
            if (!ability)
            {
                continue;
            }
            // On a repeated id the error is logged and the prefab loaded first keeps the id.
            if (abilityDictionary.ContainsKey(ability.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음", prefab, ability.id));
                continue;
            }
            abilityDictionary.Add(ability.id, ability);
        }
    }

    public static void Destroy()
    {
        abilityDictionary = null;
    }

    /// <summary>
    /// The ability prefab with this id, or null.
    /// </summary>
    public static FarmAbility FindAbilityPrefab(int id)
    {
        if (abilityDictionary != null && abilityDictionary.TryGetValue(id, out FarmAbility ability))
        {
            return ability;
        }
        return null;
    }

    /// <summary>
    /// Every ability prefab of this type, in id order.
    /// </summary>
    public static List<FarmAbility> FindAbilitiesByType(FarmAbility.Type type)
    {
        var result = new List<FarmAbility>();
        // This needs Initialize to have run, since the dictionary is read without the null check
        // FindAbilityPrefab makes.
        foreach (FarmAbility ability in abilityDictionary.Values)
        {
            if (ability.type == type)
            {
                result.Add(ability);
            }
        }
        // Dictionary order is not guaranteed, so the sort fixes it: ids 7, 2 and 5 come back as 2,
        // 5, 7.
        result.Sort((a, b) => a.id.CompareTo(b.id));
        return result;
    }
}
