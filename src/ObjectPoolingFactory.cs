/*
 * Keeps one pool per registered prefab and hands out inactive instances. Initialize builds and
 * prewarms every pool. Spawn searches from a per-prefab rotating cursor, grows the pool up to the
 * prefab's poolSize, and after that forcibly recycles the instance at the cursor. The dictionaries
 * are filled together in MakePool and emptied together in Clear, so Spawn works only after
 * Initialize.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ObjectPoolingFactory<T> where T : ObjectPoolable
{
    public Dictionary<GameObject, List<T>> pooledGameObjects = new Dictionary<GameObject, List<T>>();
    public Dictionary<GameObject, int> poolCountByObject = new Dictionary<GameObject, int>();

    private Dictionary<string, GameObject> prefabsByName = new Dictionary<string, GameObject>();
    private Dictionary<GameObject, Transform> poolParentByObject = new Dictionary<GameObject, Transform>();
    private Dictionary<GameObject, int> poolMaxByObject = new Dictionary<GameObject, int>();

    private GameObject defaultFx;
    
    public void Initialize(Transform parent, IEnumerable<GameObject> poolablePrefabs, string defaultKey)
    {
        Clear();

        foreach (var prefab in poolablePrefabs)
        {
            if (prefab.name == defaultKey)
            {
                defaultFx = prefab;
            }
            MakePool(parent, prefab);
        }
    }

    public void Clear()
    {
        foreach (var kvp in pooledGameObjects)
        {
            var list = kvp.Value;

            foreach (var pooledGameObject in list)
            {
                if (pooledGameObject)
                {
                    GameObject.Destroy(pooledGameObject.gameObject);
                }
            }
        }
        
        pooledGameObjects.Clear();
        poolCountByObject.Clear();
        prefabsByName.Clear();
        poolParentByObject.Clear();
        poolMaxByObject.Clear();
    }

    public T Spawn(string key, Vector3 pos, GameObject owner = null)
    {
        if (prefabsByName.TryGetValue(key, out var prefab))
        {
            return Spawn(prefab, pos, owner);
        }
        GameObject p = null;
        // An unknown name falls through with a null prefab, so Spawn returns default (null)
        // instead of throwing.
        return Spawn(p,pos, owner);
    }

    /**
     * owner : 이펙트 스폰해주는 놈
     */
    public T Spawn(GameObject key, Vector3 pos, GameObject owner = null)
    {
        if (key == null)
        {
            return default;
        }

        if (!pooledGameObjects.ContainsKey(key))
        {
            return default;
        }

        var fxOption = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 0);// 파티원이펙트
        var myFxOption = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
        // The swap needs a default prefab and an owner that has a PlayerSpawner. The owner is
        // compared with the camera's Observer: the local player's spawns use MyFX and everyone
        // else's use PartyMemberFX. A value of 3 replaces key with defaultFx, whose pool exists
        // because it was registered like any other prefab.
        if (defaultFx && owner && owner.TryGetComponent(out PlayerSpawner player))
        {
            var local = GameCamera.Instance.Observer.gameObject;
            if (local == owner)
            { 
                if (myFxOption == 3)//공격한놈 로컬유저
                    key = defaultFx;
                   
            }
            else if (local != owner)
            {
                if (fxOption == 3) // 공격한놈 파티원
                   key = defaultFx;
                    
            }
        }

        var pool = pooledGameObjects[key];
        int poolCount = poolCountByObject[key];

        // 풀 안에서 비활성 오브젝트 찾기
        int loop = 0;
        bool inactiveFound = false;
        // Checks at most pool.Count slots, starting at the cursor and wrapping to 0. For example,
        // with 3 instances, cursor 2 and only index 0 inactive, it checks 2, wraps, and stops at
        // 0.
        while (loop < pool.Count)
        {
            if (poolCount >= pool.Count)
            {
                poolCount = 0;
            }

            if (!pool[poolCount].gameObject.activeSelf)
            {
                inactiveFound = true;
                break;
            }

            poolCount++;
            loop++;
        }

        T instance;
        if (inactiveFound)
        {
            instance = pool[poolCount];
        }
        else if (pool.Count < poolMaxByObject[key] || pool.Count == 0)
        {
            // 아직 최대치 도달 전이면 새로 늘림
            instance = CreateInstance(key, poolParentByObject[key]);
            pool.Add(instance);
            poolCount = pool.Count - 1;
        }
        else
        {
            // 최대치 도달 → 강제 재사용
            if (poolCount >= pool.Count)
            {
                poolCount = 0;
            }
            instance = pool[poolCount];
            instance.Despawn();
        }

        poolCountByObject[key] = poolCount;

        var t = instance.transform;
        t.position = pos;
        instance.GameObjectSetActive(true);

        // OnSpawn 예외가 나머지 스폰 처리를 막지 않도록 격리한다.
        var spawned = instance;
        try
        {
            spawned.OnSpawn();
        }
        catch (Exception e)
        {
            Debug.LogError($"{spawned.name} : OnSpawn Error : {e.Message} ///// {e.StackTrace}");
            Debug.LogException(e);
        }

        // Moves the cursor past the instance just handed out, wrapping at the end, so the next
        // search starts on the following slot.
        poolCountByObject[key]++;
        if (poolCountByObject[key] >= pooledGameObjects[key].Count)
        {
            poolCountByObject[key] = 0;
        }

        return instance;
    }

    public void Despawn(T pooled)
    {
        pooled.Despawn();
    }

    private void MakePool(Transform parent, GameObject prefab)
    {
        if (pooledGameObjects.ContainsKey(prefab))
        {
            throw new Exception("이미 같은 오브젝트가 풀에 등록되어 있습니다.");
        }

        // Two different prefabs with the same name make this Add throw ArgumentException.
        prefabsByName.Add(prefab.name, prefab);

        var t = prefab.GetComponent<T>();

        pooledGameObjects.Add(prefab, new List<T>());
        poolCountByObject.Add(prefab, 0);
        poolParentByObject.Add(prefab, parent);
        poolMaxByObject.Add(prefab, t.poolSize);

        // For example, poolSize 10 with prewarmSize -1 prewarms CeilToInt(10 * 0.5) = 5 instances
        // on builds without UNITY_SWITCH. Spawn creates the rest lazily.
        int count = PoolPrewarm.Resolve(t.poolSize, t.prewarmSize);
        for (int i = 0; i < count; i++)
        {
            pooledGameObjects[prefab].Add(CreateInstance(prefab, parent));
        }
    }

    private T CreateInstance(GameObject prefab, Transform parent)
    {
        var go = GameObject.Instantiate(prefab, Vector2.zero, Quaternion.identity, parent);

        if (!go.activeSelf)
        {
            Debug.LogError("풀 오브젝트 프리팹은 activeSelf 켜주세요.");
        }

        go.SetActive(false);
        return go.GetComponent<T>();
    }
}
