using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Localized texts by key from the tables under Resources/DestinySwitch: the description the destiny
/// change HUD shows for a destiny switch (keyed by switch name) and system messages.
/// </summary>
public static class SwitchDatabase
{
    private static Dictionary<string, LocalizationKeyValuePairEntity.Pair> destinyPairs;

    public static void Initialize()
    {
        destinyPairs = new Dictionary<string, LocalizationKeyValuePairEntity.Pair>();
        foreach (LocalizationKeyValuePairEntity table in Resources.LoadAll<LocalizationKeyValuePairEntity>("DestinySwitch"))
        {
            foreach (LocalizationKeyValuePairEntity.Pair pair in table.pairs)
            {
                if (destinyPairs.ContainsKey(pair.key))
                {
                    Debug.LogError(string.Format("{0}에 설정된 키 '{1}'는 이미 쓰이고 있음", table, pair.key));
                    continue;
                }
                destinyPairs.Add(pair.key, pair);
            }
        }
    }

    public static void Destroy()
    {
        destinyPairs = null;
    }

    /// <summary>
    /// The text pair of this key, or null.
    /// </summary>
    public static LocalizationKeyValuePairEntity.Pair GetDestinyPair(string key)
    {
        if (destinyPairs != null && key != null && destinyPairs.TryGetValue(key, out var pair))
        {
            return pair;
        }
        return null;
    }
}
