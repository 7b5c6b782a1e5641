using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The factions (Faction assets under Resources/Faction) by asset name.
/// </summary>
public static class FactionDatabase
{
    private static Dictionary<string, Faction> factionDictionary;

    public static void Initialize()
    {
        factionDictionary = new Dictionary<string, Faction>();
        foreach (Faction faction in Resources.LoadAll<Faction>("Faction"))
        {
            if (factionDictionary.ContainsKey(faction.name))
            {
                Debug.LogError(string.Format("팩션 이름 '{0}'는 이미 쓰이고 있음", faction.name));
                continue;
            }
            factionDictionary.Add(faction.name, faction);
        }
    }

    public static void Destroy()
    {
        factionDictionary = null;
    }

    /// <summary>
    /// The faction with this exact name, or null.
    /// </summary>
    public static Faction FindFactionByName(string name)
    {
        if (factionDictionary != null && name != null && factionDictionary.TryGetValue(name, out Faction faction))
        {
            return faction;
        }
        return null;
    }
}
