using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Buff and debuff prefabs (Resources/Buff, Resources/Debuff) by their ID, and boss hard variants
/// (Resources/BossHard) by asset name.
/// </summary>
public static class UnitDatabase
{
    private static Dictionary<string, CharacterBuff> buffDictionary;
    private static Dictionary<string, CharacterDebuff> debuffDictionary;
    private static Dictionary<string, BossHardEntity> bossHardDictionary;

    public static void Initialize()
    {
        buffDictionary = new Dictionary<string, CharacterBuff>();
        foreach (GameObject prefab in Resources.LoadAll<GameObject>("Buff"))
        {
            CharacterBuff buff = prefab.GetComponent<CharacterBuff>();
            if (!buff)
            {
                continue;
            }
            if (buffDictionary.ContainsKey(buff.ID))
            {
                Debug.LogError(string.Format("{0}에 설정된 버프 아이디 '{1}'는 이미 쓰이고 있음", prefab, buff.ID));
                continue;
            }
            buffDictionary.Add(buff.ID, buff);
        }

        debuffDictionary = new Dictionary<string, CharacterDebuff>();
        foreach (GameObject prefab in Resources.LoadAll<GameObject>("Debuff"))
        {
            CharacterDebuff debuff = prefab.GetComponent<CharacterDebuff>();
            if (!debuff)
            {
                continue;
            }
            if (debuffDictionary.ContainsKey(debuff.ID))
            {
                Debug.LogError(string.Format("{0}에 설정된 디버프 아이디 '{1}'는 이미 쓰이고 있음", prefab, debuff.ID));
                continue;
            }
            debuffDictionary.Add(debuff.ID, debuff);
        }

        bossHardDictionary = new Dictionary<string, BossHardEntity>();
        foreach (BossHardEntity entity in Resources.LoadAll<BossHardEntity>("BossHard"))
        {
            bossHardDictionary[entity.name] = entity;
        }
    }

    public static void Destroy()
    {
        buffDictionary = null;
        debuffDictionary = null;
        bossHardDictionary = null;
    }

    /// <summary>
    /// The buff prefab with this ID, or null.
    /// </summary>
    public static CharacterBuff GetBuff(string id)
    {
        if (buffDictionary != null && id != null && buffDictionary.TryGetValue(id, out CharacterBuff buff))
        {
            return buff;
        }
        return null;
    }

    /// <summary>
    /// The debuff prefab with this ID, or null.
    /// </summary>
    public static CharacterDebuff GetDebuff(string id)
    {
        if (debuffDictionary != null && id != null && debuffDictionary.TryGetValue(id, out CharacterDebuff debuff))
        {
            return debuff;
        }
        return null;
    }

    /// <summary>
    /// The boss hard variant with this asset name; null for an empty key or an unknown one.
    /// </summary>
    public static BossHardEntity GetBossHardEntityByKey(string key)
    {
        if (bossHardDictionary != null && !string.IsNullOrEmpty(key) && bossHardDictionary.TryGetValue(key, out BossHardEntity entity))
        {
            return entity;
        }
        return null;
    }
}
