/*
 * Loads the prefabs under the StatusEffect resources folder into a table keyed by prefab name, and
 * Destroy drops that table.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Status effect prefabs (Resources/StatusEffect) by name, the ids StatusEffectOptions refer to.
/// </summary>
public static class StatusEffectDatabase
{
    private static Dictionary<string, GameObject> statusEffects;

    public static void Initialize()
    {
        statusEffects = new Dictionary<string, GameObject>();
        foreach (GameObject prefab in Resources.LoadAll<GameObject>("StatusEffect"))
        {
            // The first prefab loaded with a name keeps it; later ones with the same name are
            // logged and skipped.
            if (statusEffects.ContainsKey(prefab.name))
            {
                Debug.LogError(string.Format("상태 효과 이름 '{0}'는 이미 쓰이고 있음", prefab.name));
                continue;
            }
            statusEffects.Add(prefab.name, prefab);
        }
    }

    public static void Destroy()
    {
        statusEffects = null;
    }
}
