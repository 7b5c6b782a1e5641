/*
 * A static lookup from id to effect HUD entry, filled from every EffectHUDEntity under
 * Resources/EffectHUD. Initialize must run before lookups, and Destroy empties the table; without
 * it, FindHUDById returns null. For a duplicate id, the first loaded entry is kept and an error is
 * logged for the rest.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Effect HUD icons (Resources/EffectHUD) by id.
/// </summary>
public static class EffectHUDDatabase
{
    private static Dictionary<string, EffectHUDEntity> hudDictionary;

    /// <summary>
    /// Builds a new dictionary each time, so calling it again reloads from Resources instead of
    /// merging.
    /// </summary>
    public static void Initialize()
    {
        hudDictionary = new Dictionary<string, EffectHUDEntity>();
        foreach (EffectHUDEntity entity in Resources.LoadAll<EffectHUDEntity>("EffectHUD"))
        {
            if (hudDictionary.ContainsKey(entity.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음", entity, entity.id));
                continue;
            }
            hudDictionary.Add(entity.id, entity);
        }
    }

    public static void Destroy()
    {
        hudDictionary = null;
    }

    public static EffectHUDEntity FindHUDById(string id)
    {
        // Checks for a null id before the lookup, because a Dictionary lookup with a null key
        // throws; all misses return null.
        if (hudDictionary != null && id != null && hudDictionary.TryGetValue(id, out EffectHUDEntity entity))
        {
            return entity;
        }
        return null;
    }
}
