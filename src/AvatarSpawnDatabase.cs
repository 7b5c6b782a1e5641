/*
 * Loads every AvatarSpawnEntity asset under Resources/AvatarSpawn into a lookup by id when
 * Initialize runs. Find returns null before that, after Destroy, and for a null or unknown id.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Monster kinds (AvatarSpawnEntity assets under Resources/AvatarSpawn) by id.
/// </summary>
public static class AvatarSpawnDatabase
{
    private static Dictionary<string, AvatarSpawnEntity> spawnDictionary;

    public static void Initialize()
    {
        // Each call builds a new dictionary, so calling Initialize again reloads the assets
        // instead of adding to the old set.
        spawnDictionary = new Dictionary<string, AvatarSpawnEntity>();
        foreach (AvatarSpawnEntity entity in Resources.LoadAll<AvatarSpawnEntity>("AvatarSpawn"))
        {
            if (string.IsNullOrEmpty(entity.id))
            {
                Debug.LogError($"{entity}에 아이디가 비어있음");
                continue;
            }
            // Kinds whose unit prefabs are not there are left out, so Find never hands out one
            // that cannot spawn.
            if (entity.spawnTargets.Length == 0 || System.Array.Exists(entity.spawnTargets, t => !t))
            {
                Debug.LogWarning($"{entity}의 스폰 대상 프리팹이 없어 제외함");
                continue;
            }
            // When two assets share an id, the one Resources.LoadAll returns first keeps it, and
            // each later one is logged and skipped.
            if (spawnDictionary.ContainsKey(entity.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음", entity, entity.id));
                continue;
            }
            spawnDictionary.Add(entity.id, entity);
        }
    }

    public static void Destroy()
    {
        spawnDictionary = null;
    }

    public static AvatarSpawnEntity Find(string id)
    {
        if (spawnDictionary != null && id != null && spawnDictionary.TryGetValue(id, out AvatarSpawnEntity entity))
        {
            return entity;
        }
        return null;
    }
}
