using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Dungeon key icons by name, from the sprite tables under Resources/Key.
/// </summary>
public static class KeyDatabase
{
    private static Dictionary<string, SpriteKeyValuePairEntity.Pair> keyPairs;

    public static void Initialize()
    {
        keyPairs = new Dictionary<string, SpriteKeyValuePairEntity.Pair>();
        foreach (SpriteKeyValuePairEntity table in Resources.LoadAll<SpriteKeyValuePairEntity>("Key"))
        {
            foreach (SpriteKeyValuePairEntity.Pair pair in table.pairs)
            {
                if (keyPairs.ContainsKey(pair.key))
                {
                    Debug.LogError(string.Format("{0}에 설정된 키 '{1}'는 이미 쓰이고 있음", table, pair.key));
                    continue;
                }
                keyPairs.Add(pair.key, pair);
            }
        }
    }

    public static void Destroy()
    {
        keyPairs = null;
    }

    /// <summary>
    /// The icon pair of this key name; an unknown name gives a pair without a sprite (logged).
    /// </summary>
    public static SpriteKeyValuePairEntity.Pair GetKeyPair(string key)
    {
        if (keyPairs != null && key != null && keyPairs.TryGetValue(key, out var pair))
        {
            return pair;
        }
        Debug.LogWarning($"열쇠 아이콘을 찾을 수 없음 : {key}");
        return new SpriteKeyValuePairEntity.Pair { key = key ?? "" };
    }
}
