/*
 * Spawns active-skill prefabs, found by name or by prefab reference, as new networked instances
 * with no pooling. Each instance is created, gets OnSpawn, and is then spawned through Mirror's
 * NetworkServer. Despawn runs the skill's own Despawn and then destroys the object for every peer.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using static UnityEngine.Physics2D;

public class ActiveSkillSpawner<T> where T : ActiveSkill
{
    Dictionary<string, GameObject> prefabsByName = new Dictionary<string, GameObject>();

    public void Initialize(IEnumerable<GameObject> poolablePrefabs)
    {
        Clear();

        foreach (var prefab in poolablePrefabs)
        {
            // Prefab names must be unique, since Dictionary.Add throws ArgumentException on a
            // repeated name.
            prefabsByName.Add(prefab.name, prefab);
        }
    }

    public void Clear()
    {
        prefabsByName.Clear();
    }

    public T Spawn(string key, Vector3 pos)
    {
        // The name must be registered, or the indexer throws KeyNotFoundException.
        return Spawn(prefabsByName[key], pos);
    }

    public T Spawn(GameObject key, Vector3 pos)
    {
        if (key == null)
        {
            Debug.LogError("키는 Null이 될 수 없습니다.");
            return default;
        }

        var instance = GameObject.Instantiate(key,pos,Quaternion.identity);
        T tInstance = instance.GetComponent<T>();
        tInstance.OnSpawn();
        NetworkServer.Spawn(instance);

        return tInstance;
    }

    public void Despawn(T pooled)
    {
        pooled.Despawn();
        NetworkServer.Destroy(pooled.gameObject);
    }
}
