/*
 * Static registry of miracle prefabs, indexed both by id and by tier. Initialize must run before
 * any lookup: it loads every GameObject under the Resources folder "Miracle", registers the
 * enabled ones, then calls LoadModMiracleDatabase, which can add miracles through Register or
 * adjust them through Modify. Destroy drops both indexes, after which lookups fail until
 * Initialize runs again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MiracleDatabase
{
    private static Dictionary<Miracle.ETier, List<Miracle>> miracles;
    private static Dictionary<string, Miracle> miracleDictionary;

    public static void Initialize()
    {
        miracles = new Dictionary<Miracle.ETier, List<Miracle>>();
        miracleDictionary = new Dictionary<string, Miracle>();

        GameObject[] allPrefabs = Resources.LoadAll<GameObject>("Miracle");
        foreach (GameObject prefab in allPrefabs)
        {
            var miracle = prefab.GetComponent<Miracle>();
            if (miracle && miracle.isEnabled)
                RegisterInternal(miracle);
        }

        BratavexModAPI.LoadModMiracleDatabase();
    }
    /// <summary>
    /// Creates the tier list on first use; the id entry replaces any earlier one with the same id,
    /// while the tier list keeps appending.
    /// </summary>
    private static void RegisterInternal(Miracle miracle)
    {
        if (!miracles.ContainsKey(miracle.tier))
            miracles[miracle.tier] = new List<Miracle>();
        miracleDictionary[miracle.id] = miracle;
        miracles[miracle.tier].Add(miracle);
    }
    public static void Register(GameObject prefab)
    {
        if (prefab == null) { Debug.LogWarning("[BratavexMod] Miracle Register: prefab is null"); return; }
        var miracle = prefab.GetComponent<Miracle>();
        if (miracle == null) { Debug.LogWarning($"[BratavexMod] Miracle Register: '{prefab.name}' has no Miracle component"); return; }
        // Register refuses ids that are already present, which leaves changes to existing miracles
        // to Modify.
        if (miracleDictionary.ContainsKey(miracle.id)) { Debug.LogWarning($"[BratavexMod] Miracle Register: '{miracle.id}' already exists, use Modify() instead"); return; }
        RegisterInternal(miracle);
        Debug.Log($"[BratavexMod] Miracle registered: {miracle.id}");
    }

    public static void Modify(string id, System.Action<Miracle> modifier)
    {
        if (miracleDictionary.TryGetValue(id, out Miracle miracle))
        {
            // An exception from the modifier is logged and not rethrown, so it never reaches the
            // caller.
            try { modifier(miracle); }
            catch (System.Exception e) { Debug.LogError($"[BratavexMod] Miracle Modify '{id}' failed: {e}"); }
        }
        else Debug.LogWarning($"[BratavexMod] Miracle Modify: '{id}' not found");
    }

    public static void Destroy()
    {
        miracles = null;
        miracleDictionary = null;
    }

    public static IEnumerable<Miracle> GetAll()
    {
        // Returns the dictionary's live value view, not a copy.
        return miracleDictionary.Values;
    }

    public static List<Miracle> FindMireclesByTier(Miracle.ETier tier)
    {
        if (miracles.ContainsKey(tier))
        {
            // Returns a copy, so callers can change the list without touching the registry; the
            // method returns null when no miracle has that tier.
            return new List<Miracle>(miracles[tier]);
        }
        return null;
    }

    public static Miracle FindMiracle(string id)
    {
        if (miracleDictionary.TryGetValue(id, out Miracle miracle))
        {
            return miracle;
        }
        return null;
    }
}
