/*
 * Pools UI elements keyed by the concrete type of each prefab's UI_ObjectPoolable component. Each
 * pool is parented under the UIRoot that UIManager returns for the prefab's GetParent value.
 * Spawn<T> scans for an inactive instance from a per-type cursor, grows the pool up to poolSize,
 * and after that reuses the cursor's instance as it is. Every spawn then calls Open, sets the
 * position, activates the element and calls OnSpawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIObjectPoolingFactory
{
    public Dictionary<Type, List<UI_ObjectPoolable>> pooledGameObjects = new Dictionary<Type, List<UI_ObjectPoolable>>();
    public Dictionary<Type, int> poolCountByObject = new Dictionary<Type, int>();

    private Dictionary<Type, UI_ObjectPoolable> prefabByObject = new Dictionary<Type, UI_ObjectPoolable>();
    private Dictionary<Type, UIRoot> poolRootByObject = new Dictionary<Type, UIRoot>();
    private Dictionary<Type, int> poolMaxByObject = new Dictionary<Type, int>();

    public void Initialize(UIManager manager, IEnumerable<GameObject> poolablePrefabs)
    {
        Clear();
        
        foreach (var prefab in poolablePrefabs)
        {
            var prefabUI = prefab.GetComponent<UI_ObjectPoolable>();

            var parent = manager.GetRootFromType(prefabUI.GetParent());
            MakePool(parent, prefabUI);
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
        prefabByObject.Clear();
        poolRootByObject.Clear();
        poolMaxByObject.Clear();
    }

    public T Spawn<T>(Vector3 pos) where T : UI_ObjectPoolable
    {
        // T must be the exact runtime type registered in MakePool. A base type finds no pool and
        // throws.
        Type key = typeof(T);

        if (!pooledGameObjects.ContainsKey(key))
        {
            throw new Exception("오브젝트 풀에 존재하지 않는 키입니다.");
        }

        var pool = pooledGameObjects[key];
        int poolCount = poolCountByObject[key];

        // 풀 안에서 비활성 오브젝트 찾기
        int loop = 0;
        bool inactiveFound = false;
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

        UI_ObjectPoolable instance;
        if (inactiveFound)
        {
            instance = pool[poolCount];
        }
        else if (pool.Count < poolMaxByObject[key] || pool.Count == 0)
        {
            // 아직 최대치 도달 전이면 새로 늘림
            instance = CreateInstance(prefabByObject[key], poolRootByObject[key]);
            pool.Add(instance);
            poolCount = pool.Count - 1;
        }
        else
        {
            // 최대치 도달 → 강제 재사용
            Debug.Log($"{key} : 이미 생성되어있는 오브젝트를 끌어옵니다. 더 큰 풀이 필요해보입니다.");
            if (poolCount >= pool.Count)
            {
                poolCount = 0;
            }
            instance = pool[poolCount];
        }

        // The cursor stays on the slot just handed out and is not advanced. The next scan starts
        // there, finds it active and moves on.
        poolCountByObject[key] = poolCount;
        
        instance.Open();
        var t = instance.transform;
        t.position = pos;
        instance.gameObject.SetActive(true);

        instance.OnSpawn();

        // The instance came from the pool registered under typeof(T), so this cast yields it as T.
        return instance as T;
    }

    public void Despawn(UI_ObjectPoolable pooled)
    {
        pooled.Despawn();
    }
    
    private void MakePool(UIRoot baseParent, UI_ObjectPoolable metadata)
    {
        // GetType gives the concrete subclass, so two prefabs of the same class cannot both be
        // registered.
        Type type = metadata.GetType();
        if (pooledGameObjects.ContainsKey(type))
        {
            throw new Exception("이미 같은 오브젝트가 풀에 등록되어 있습니다.");
        }

        pooledGameObjects.Add(type, new List<UI_ObjectPoolable>());
        poolCountByObject.Add(type, 0);
            
        prefabByObject.Add(type, metadata);
        poolRootByObject.Add(type, baseParent);
            
        poolMaxByObject.Add(type, metadata.poolSize);

        // For example, poolSize 10 with prewarmSize -1 prewarms 5 instances on builds without
        // UNITY_SWITCH.
        int count = PoolPrewarm.Resolve(metadata.poolSize, metadata.prewarmSize);
        for (int i = 0; i < count; i++)
        {
            pooledGameObjects[type].Add(CreateInstance(metadata, baseParent));
        }
    }

    private UI_ObjectPoolable CreateInstance(UI_ObjectPoolable metadata, UIRoot baseParent)
    {
        Transform parent = null;
            
        // A missing root leaves parent null, so the instance is created at the scene root.
        if (baseParent)
        {
            parent = baseParent.transform;
        }
        var instance = GameObject.Instantiate(metadata, Vector2.zero, Quaternion.identity, parent);

        if (!instance.gameObject.activeSelf)
        {
            Debug.LogError("풀 오브젝트 프리팹은 activeSelf 켜주세요.");
        }

        // Deactivating marks the instance as free for Spawn's scan. SetRoot then records the root,
        // even when it is null.
        instance.gameObject.SetActive(false);

        instance.SetRoot(baseParent);
        
        return instance.GetComponent<UI_ObjectPoolable>();
    }
}
