/*
 * Spawns new networked instances of one prefab and tracks them so Clear can tear down any that are
 * still alive. Nothing is reused: each Despawn runs OnDespawn and destroys the object through
 * NetworkServer.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class NetworkSingleObjectPoolingFactory
{
    public NetworkObjectPoolable prefab;
    List<NetworkObjectPoolable> spawned = new List<NetworkObjectPoolable>();

    public void Initialize(Transform parent, GameObject poolablePrefab)
    {
        Clear();
        prefab = poolablePrefab.GetComponent<NetworkObjectPoolable>();
    }

    public NetworkObjectPoolable Spawn(Vector3 pos)
    {
        var instance = GameObject.Instantiate(prefab,pos,Quaternion.identity);
        // This back-reference lets instance.Despawn() come back here. It is set before OnSpawn, so
        // OnSpawn can already rely on it.
        instance.parent = this;
        instance.OnSpawn();
        NetworkServer.Spawn(instance.gameObject);
        spawned.Add(instance);
        return instance;
    }

    public void Despawn(NetworkObjectPoolable pooled)
    {
        pooled.OnDespawn();
        NetworkServer.Destroy(pooled.gameObject);
        spawned.Remove(pooled);
    }

    public void Clear()
    {
        foreach (var pooledGameObject in spawned)
        {
            // Skips entries that were already destroyed, which Unity's overloaded bool check
            // reports as false.
            if (pooledGameObject)
            {
                pooledGameObject.OnDespawn();
                NetworkServer.Destroy(pooledGameObject.gameObject);
            }
        }
        
        spawned.Clear();
    }
}
