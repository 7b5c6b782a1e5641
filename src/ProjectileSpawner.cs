/*
 * Spawns projectile prefabs as new networked instances. Initialize indexes prefabs by name and
 * keeps each prefab's T component separately for GetPrefab. Spawn configures each projectile in a
 * fixed order around NetworkServer.Spawn.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using static UnityEngine.Physics2D;

public class ProjectileSpawner<T> where T : ProjectileBase
{
    Dictionary<string, GameObject> prefabsByName = new Dictionary<string, GameObject>();
    Dictionary<string, T> tPrefabsByName = new Dictionary<string, T>();

    public void Initialize(IEnumerable<GameObject> poolablePrefabs)
    {
        Clear();

        foreach (var prefab in poolablePrefabs)
        {
            prefabsByName.Add(prefab.name, prefab);

            // Prefabs without a T component are left out of tPrefabsByName, so GetPrefab returns
            // null for them.
            if (prefab.TryGetComponent(out T component))
            {
                tPrefabsByName.Add(prefab.name, component);
            }
        }
    }

    public void Clear()
    {
        prefabsByName.Clear();
        tPrefabsByName.Clear();
    }

    public T Spawn(GameObject key, Vector3 pos, bool canBeTransparentOnMultiplayer, EDamageFromType fromType, string damageId, float damage, int staggeringLevel, float externalForcePower, UnitAvatar owner, long targetTeam, float height = 0f, Vector2 motionDataBegin = default, Vector2 motionDataEnd = default, List<CombatBehaviour> sharedTarget = null, Action<CombatBehaviour, DamageInstance, ProjectileBase> onAttack = null, float rangeBonus = 0f, EDamageElementalType elementalType = EDamageElementalType.Physical, bool showSwingFx = true,
        bool needNetworkSpawn = true, int poolSize = 0, float lifeTime = 0f, float radius = 0f)
    {
        // Every projectile here is spawned on the network (its server decides its hits and its end) and none is
        // pooled, so needNetworkSpawn and poolSize change nothing; lifeTime and radius, where given, replace the
        // bullet's own.

        if (key == null)
        {
            Debug.LogError("키는 Null이 될 수 없습니다.");
            return default;
        }

        var instance = GameObject.Instantiate(key,pos,Quaternion.identity);
        // The prefab must carry T, or a null here makes the calls below throw.
        T tInstance = instance.GetComponent<T>();
        // OnSpawn, Initialize and the overrides all run before NetworkServer.Spawn, so the
        // projectile is fully set up when it is spawned. OnSpawnFinalized runs only afterwards.
        tInstance.OnSpawn();
        tInstance.Initialize(canBeTransparentOnMultiplayer, fromType, damageId, damage, staggeringLevel,externalForcePower, owner, targetTeam, height, motionDataBegin, motionDataEnd, sharedTarget, onAttack, rangeBonus, elementalType);
        tInstance.showSwingFx = showSwingFx;
        if (tInstance is Bullet bullet)
        {
            // Each override applies only when its value is above 0. The lifeTime override also
            // needs the bullet to have a MoveModule, and the radius override needs the attacking
            // collider to be a CircleCollider2D.
            if (lifeTime > 0f && bullet.MoveModule) bullet.MoveModule.destroyTimer.time = lifeTime;
            if (radius > 0f && bullet.attackingCollider is CircleCollider2D circle) circle.radius = radius;
        }

        NetworkServer.Spawn(instance);
        tInstance.OnSpawnFinalized();
        // Uses key.name, the prefab's name, because the instantiated object's name carries a
        // "(Clone)" suffix.
        tInstance.spawnedPrefabName = key.name;

        return tInstance;
    }

    public void Despawn(T pooled)
    {
        // Runs the projectile's own Despawn before the networked destroy.
        pooled.Despawn();
        NetworkServer.Destroy(pooled.gameObject);
    }

    /// <summary>
    /// 프리팹 이름으로 등록된 프리팹을 조회한다.
    /// 등록되지 않은 이름을 넘기면 default(null)이 반환된다.
    /// </summary>
    public T GetPrefab(string prefabName)
    {
        if (tPrefabsByName.TryGetValue(prefabName, out var prefab))
        {
            return prefab;
        }
        return default;
    }
}
