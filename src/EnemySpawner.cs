using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// A spawner of designed encounters: fixed units at fixed places, in phases. When a player walks
/// into the detect area (or StartSpawn is called), the first phase is spawned; each next phase
/// comes when every unit of the one before has fallen, and the encounter is cleared after the last.
/// OnPhaseSpawnEnd hands each phase's units to whoever directs them (server); OnClear runs on the
/// server and on every client.
/// </summary>
public class EnemySpawner : NetworkBehaviour
{
    [Serializable]
    public class SpawnUnit
    {
        public GameObject prefab;
        /// <summary>
        /// Relative to the spawner.
        /// </summary>
        public Vector2 offset;
        public float direction = 1f;
    }

    [Serializable]
    public class SpawnPhase
    {
        public List<SpawnUnit> units = new List<SpawnUnit>();
        /// <summary>
        /// Wait before this phase's units appear.
        /// </summary>
        public float delay = 0.5f;
    }

    [Header("Floor")]
    public FloorGenerator parent;

    [Header("Detect Area (relative)")]
    public Vector2 detectArea_lb = new Vector2(-6f, -6f);
    public Vector2 detectArea_rt = new Vector2(6f, 6f);
    /// <summary>
    /// When off, only StartSpawn begins the encounter.
    /// </summary>
    public bool startOnDetect = true;

    [Header("Phases")]
    public List<SpawnPhase> phases = new List<SpawnPhase>();

    [SyncVar]
    public bool isSpawned;

    [SyncVar]
    public bool isCleared;

    public event Action OnClear;
    public event Action<List<UnitAvatar>> OnPhaseSpawnEnd;

    public int CurrentPhaseIndex { get; private set; } = -1;

    private readonly List<UnitAvatar> currentUnits = new List<UnitAvatar>();
    private bool phaseSpawning;

    void Update()
    {
        if (!isServer || isCleared)
        {
            return;
        }

        if (!isSpawned)
        {
            if (startOnDetect && IsPlayerInDetectArea())
            {
                StartSpawn();
            }

            return;
        }

        if (phaseSpawning)
        {
            return;
        }

        foreach (UnitAvatar unit in currentUnits)
        {
            if (unit && !unit.IsDead)
            {
                return;
            }
        }

        // Every unit of the phase has fallen.
        if (CurrentPhaseIndex + 1 < phases.Count)
        {
            StartCoroutine(SpawnPhaseCoroutine(CurrentPhaseIndex + 1));
        }
        else
        {
            Clear();
        }
    }

    /// <summary>
    /// Server only: begins the first phase, once.
    /// </summary>
    public void StartSpawn()
    {
        if (!isServer || isSpawned)
        {
            return;
        }

        isSpawned = true;

        if (phases.Count == 0)
        {
            Clear();
            return;
        }

        StartCoroutine(SpawnPhaseCoroutine(0));
    }

    private bool IsPlayerInDetectArea()
    {
        Vector2 lb = (Vector2)transform.position + detectArea_lb;
        Vector2 rt = (Vector2)transform.position + detectArea_rt;

        foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
        {
            if (connection.identity && connection.identity.TryGetComponent(out PlayerAvatar player) && !player.IsDead)
            {
                Vector3 position = player.transform.position;
                if (position.x >= lb.x && position.y >= lb.y && position.x <= rt.x && position.y <= rt.y)
                {
                    return true;
                }
            }
        }

        return false;
    }

    private IEnumerator SpawnPhaseCoroutine(int phaseIndex)
    {
        phaseSpawning = true;
        CurrentPhaseIndex = phaseIndex;
        currentUnits.Clear();

        SpawnPhase phase = phases[phaseIndex];
        if (phase.delay > 0f)
        {
            yield return new WaitForSeconds(phase.delay);
        }

        foreach (SpawnUnit spawnUnit in phase.units)
        {
            if (spawnUnit == null || !spawnUnit.prefab)
            {
                continue;
            }

            Vector3 position = transform.position + (Vector3)spawnUnit.offset;
            GameObject instance = Instantiate(spawnUnit.prefab, position, Quaternion.identity, transform.parent);
            UnitAvatar unit = instance.GetComponent<UnitAvatar>();
            if (unit)
            {
                unit.Aim((Vector2)position + Vector2.right * Mathf.Sign(spawnUnit.direction));
            }

            NetworkServer.Spawn(instance);

            if (unit)
            {
                currentUnits.Add(unit);
            }
        }

        phaseSpawning = false;
        OnPhaseSpawnEnd?.Invoke(new List<UnitAvatar>(currentUnits));
    }

    private void Clear()
    {
        if (isCleared)
        {
            return;
        }

        isCleared = true;
        currentUnits.Clear();
        OnClear?.Invoke();
        RpcClear();
    }

    [ClientRpc]
    private void RpcClear()
    {
        // The host already ran its handlers on the server side.
        if (isServer)
        {
            return;
        }

        isCleared = true;
        OnClear?.Invoke();
    }

}
