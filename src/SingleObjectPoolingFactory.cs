/*
 * Pools instances of a single prefab under one parent, using the same rotating-cursor scheme as
 * the keyed factory. Spawn takes the first inactive instance from poolCount. Failing that, it
 * grows the pool up to the prefab's poolSize, and after that it recycles the cursor's instance and
 * logs that a bigger pool is needed. Initialize must run first: it clears, resets the cursor to 0
 * and prewarms.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SingleObjectPoolingFactory<T> where T : ObjectPoolable
{
    public T prefab;
    public GameObject prefabSource;

    public List<T> pooledGameObjects = new List<T>();
    public int poolCount;

    private Transform poolParent;
    private int poolMax;

    public void Initialize(Transform parent, GameObject poolablePrefab)
    {
        Clear();

        poolCount = 0;
        MakePool(parent, poolablePrefab);
    }

    public void Clear()
    {
        foreach (var pooledGameObject in pooledGameObjects)
        {
            if (pooledGameObject)
            {
                GameObject.Destroy(pooledGameObject.gameObject);
            }
        }
        
        pooledGameObjects.Clear();
    }

    public T Spawn(Vector3 pos)
    {
        // Works on a local copy of the cursor and writes it back. At the end, the field is moved
        // past the slot just handed out.
        int poolCount = this.poolCount;

        // 풀 안에서 비활성 오브젝트 찾기
        int loop = 0;
        bool inactiveFound = false;
        while (loop < pooledGameObjects.Count)
        {
            if (poolCount >= pooledGameObjects.Count)
            {
                poolCount = 0;
            }

            if (!pooledGameObjects[poolCount].gameObject.activeSelf)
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
            instance = pooledGameObjects[poolCount];
        }
        else if (pooledGameObjects.Count < poolMax || pooledGameObjects.Count == 0)
        {
            // 아직 최대치 도달 전이면 새로 늘림
            instance = CreateInstance(prefabSource, poolParent);
            pooledGameObjects.Add(instance);
            poolCount = pooledGameObjects.Count - 1;
        }
        else
        {
            // 최대치 도달 → 강제 재사용
            Debug.Log(prefab.name + " : 이미 생성되어있는 오브젝트를 끌어옵니다. 더 큰 풀이 필요해보입니다.");
            if (poolCount >= pooledGameObjects.Count)
            {
                poolCount = 0;
            }
            instance = pooledGameObjects[poolCount];
            // Here the scan has come back to its starting slot, so the cursor's instance is
            // recycled. Despawn runs OnDespawn and deactivates it before it is reactivated below.
            instance.Despawn();
        }

        this.poolCount = poolCount;

        var t = instance.transform;
        t.position = pos;
        instance.gameObject.SetActive(true);

        instance.OnSpawn();

        this.poolCount++;
        if (this.poolCount >= pooledGameObjects.Count)
        {
            this.poolCount = 0;
        }

        return instance;
    }

    /// <summary>
    /// Deactivates directly rather than through the pooled object's virtual Despawn.
    /// </summary>
    public void Despawn(T pooled)
    {
        pooled.OnDespawn();
        pooled.gameObject.SetActive(false);
    }

    public void DespawnAll()
    {
        foreach (var pooled in pooledGameObjects)
        {
            if (pooled.gameObject.activeSelf)
            {
                pooled.Despawn();
            }
        }
    }
    
    private void MakePool(Transform parent, GameObject prefab)
    {
        if (pooledGameObjects.Count > 0)
        {
            throw new Exception("이미 초기화된 풀입니다.");
        }

        var t = prefab.GetComponent<T>();
        this.prefab = t;
        prefabSource = prefab;
        this.poolParent = parent;

        poolMax = t.poolSize;

        // For example, poolSize 4 with prewarmSize -1 prewarms CeilToInt(4 * 0.5) = 2 instances on
        // builds without UNITY_SWITCH.
        int count = PoolPrewarm.Resolve(t.poolSize, t.prewarmSize);
        for (int i = 0; i < count; i++)
        {
            pooledGameObjects.Add(CreateInstance(prefab, parent));
        }
    }

    private T CreateInstance(GameObject prefab, Transform parent)
    {
        var go = GameObject.Instantiate(prefab, Vector3.zero, Quaternion.identity, parent);
        // Instantiate placed it at the world origin, and this moves it to the parent's origin
        // instead.
        go.transform.localPosition = Vector3.zero;

        if (!go.activeSelf)
        {
            Debug.LogError("풀 오브젝트 프리팹은 activeSelf 켜주세요.");
        }

        // An inactive instance counts as free in Spawn's scan.
        go.SetActive(false);
        return go.GetComponent<T>();
    }
}
