using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// The chapters (RaceEntity assets under Resources/Race) by id.
/// </summary>
public static class RaceDatabase
{
    private static Dictionary<int, RaceEntity> raceDictionary;

    public static void Initialize()
    {
        raceDictionary = new Dictionary<int, RaceEntity>();

        RaceEntity[] races = Resources.LoadAll<RaceEntity>("Race");
        foreach (RaceEntity race in races)
        {
            if (raceDictionary.ContainsKey(race.id))
            {
                Debug.LogError(string.Format("{0}에 설정된 아이디 '{1}'는 이미 쓰이고 있음 : {2}", race, race.id, raceDictionary[race.id]));
                continue;
            }
            raceDictionary.Add(race.id, race);
        }
    }

    public static void Destroy()
    {
        raceDictionary = null;
    }

    public static RaceEntity FindById(int id)
    {
        if (raceDictionary != null && raceDictionary.TryGetValue(id, out RaceEntity race))
        {
            return race;
        }
        return null;
    }

    public static List<RaceEntity> GetAll()
    {
        return new List<RaceEntity>(raceDictionary.Values);
    }

    /// <summary>
    /// The floor generator prefab with this network asset id, among the prefabs registered for
    /// spawning; null when none is.
    /// </summary>
    public static GameObject FindFloorGeneratorPrefabObject(uint prefabAssetId)
    {
        if (NetworkClient.prefabs.TryGetValue(prefabAssetId, out GameObject prefab))
        {
            return prefab;
        }
        return null;
    }
}
