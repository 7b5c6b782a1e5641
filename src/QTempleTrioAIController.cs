/*
 * Coordinates the trio AIs spawned by a sibling EnemySpawner: it decides which of them may run
 * patterns and which one may use an enhanced pattern. When a spawn phase ends, every AI found on
 * the spawned units is registered, and delegates are handed back so the AI can query its active
 * flag and ask for the enhanced pattern. With fewer than three connections, only activeCount AIs
 * stay active, and activity rotates as patterns end. Deaths, destroyed components and pattern ends
 * all prune the registry, then refill active slots. The five collections are keyed by the same AI
 * instances and are always cleared or pruned together.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Mirror;
using WaitUntil = UnityEngine.WaitUntil;
using Color = UnityEngine.Color;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using FMODUnity;
using FMOD.Studio;
using Task = System.Threading.Tasks.Task;
using Debug = UnityEngine.Debug;
using UnityStatus = UnityEngine.Networking.UnityWebRequest.Result;
using TextMeshProUGUI = TMPro.TextMeshProUGUI;
using Random = UnityEngine.Random;

public class QTempleTrioAIController : MonoBehaviour
{
    /// <summary>
    /// RotateOnPatternUse passes the enhanced pattern around, so each living AI gets it once per
    /// round. FixedSingleUnit gives it only to one randomly chosen AI.
    /// </summary>
    public enum EEnhancedPatternMode
    {
        RotateOnPatternUse,
        FixedSingleUnit
    }

    /// <summary>
    /// This limit applies only when fewer than three network connections exist; a full party keeps
    /// every AI active.
    /// </summary>
    [Min(1)]
    public int activeCount = 2;
    public EEnhancedPatternMode enhancedPatternMode = EEnhancedPatternMode.RotateOnPatternUse;

    private EnemySpawner enemySpawner;

    private readonly List<IQTempleTrioAI> ais = new();
    /// <summary>
    /// Holds the active flag that each AI reads through GetPatternActiveStateHandler.
    /// </summary>
    private readonly Dictionary<IQTempleTrioAI, bool> aiStates = new();
    private readonly Dictionary<IQTempleTrioAI, UnitAvatar> aiUnits = new();
    private readonly Dictionary<IQTempleTrioAI, Action<DamageInstance>> aiDieHandlers = new();
    /// <summary>
    /// Records the AIs that have had the enhanced pattern in the current rotation round. It is
    /// cleared once every living AI is in it.
    /// </summary>
    private readonly HashSet<IQTempleTrioAI> enhancedUsedThisRound = new();

    private bool isFullParty;
    /// <summary>
    /// The AI whose enhanced pattern is running in rotate mode. While it is set, other AIs are
    /// refused.
    /// </summary>
    private IQTempleTrioAI enhancedPatternOwner;
    private IQTempleTrioAI fixedEnhancedAI;

    private void Awake()
    {
        enemySpawner = GetComponent<EnemySpawner>();
        
        if (enemySpawner != null)
        {
            enemySpawner.OnPhaseSpawnEnd += OnPhaseSpawnEnd;
        }
    }

    private void OnDestroy()
    {
        if (enemySpawner != null)
        {
            enemySpawner.OnPhaseSpawnEnd -= OnPhaseSpawnEnd;
        }

        // Unhooks the events and delegates so that AIs and units outliving this controller stop
        // calling into it.
        UnregisterAllAIs();
    }

    private void UnregisterAllAIs()
    {
        foreach (var ai in ais)
        {
            ai.OnPatternEnd -= OnPatternEnd;
            ai.GetPatternActiveStateHandler = null;
            ai.RequestEnhancedPatternHandler = null;

            if (aiUnits.TryGetValue(ai, out UnitAvatar unit) && unit)
            {
                if (aiDieHandlers.TryGetValue(ai, out Action<DamageInstance> onDie))
                {
                    unit.OnDie -= onDie;
                }
            }
        }

        ais.Clear();
        aiStates.Clear();
        aiUnits.Clear();
        aiDieHandlers.Clear();
        enhancedPatternOwner = null;
        enhancedUsedThisRound.Clear();
        fixedEnhancedAI = null;
    }

    private void OnPhaseSpawnEnd(List<UnitAvatar> spawned)
    {
        Debug.Log("OnPhaseSpawnEnd: " + spawned.Count);
        // Dropping the previous phase's registrations first means only the newly spawned units are
        // tracked.
        UnregisterAllAIs();

        foreach (var unit in spawned)
        {
            if (unit.TryGetComponent(out IQTempleTrioAI ai))
            {
                ais.Add(ai);
                aiStates[ai] = true;
                aiUnits[ai] = unit;

                // Each lambda captures its own copy of the AI, so every AI's handlers refer to
                // that AI.
                IQTempleTrioAI capturedAI = ai;
                ai.GetPatternActiveStateHandler = () => GetAIState(capturedAI);
                ai.RequestEnhancedPatternHandler = () => RequestEnhancedPattern(capturedAI);
                ai.OnPatternEnd += OnPatternEnd;

                // The handler is kept in aiDieHandlers so the same delegate instance can later be
                // removed from OnDie.
                Action<DamageInstance> onDie = _ =>
                {
                    OnUnitDied(capturedAI);
                };

                aiDieHandlers[ai] = onDie;
                unit.OnDie += onDie;
            }
        }

        if (enhancedPatternMode == EEnhancedPatternMode.FixedSingleUnit && ais.Count > 0)
        {
            // In FixedSingleUnit mode the enhanced pattern holder is picked once per phase. It is
            // re-picked only if that AI is pruned.
            fixedEnhancedAI = ais[Random.Range(0, ais.Count)];
        }

        if (ais.Count == 0) return;

        // The party size is fixed at spawn time and reused by later rebalancing.
        isFullParty = NetworkServer.connections.Count >= 3;

        if (isFullParty)
        {
            foreach (var ai in ais)
            {
                SetAIState(ai, true);
            }
        }
        else
        {
            if (ais.Count <= activeCount)
            {
                foreach (var ai in ais)
                {
                    SetAIState(ai, true);
                }
            }
            else
            {
                foreach (var ai in ais)
                {
                    SetAIState(ai, true);
                }
                
                ais.Shuffle();

                // Example: with 4 AIs and activeCount 2, after the shuffle the first 2 in the list
                // become inactive and the last 2 stay active.
                int inactiveCount = ais.Count - activeCount;
                for (int i = 0; i < inactiveCount; i++)
                {
                    SetAIState(ais[i], false);
                }
            }
        }
    }

    private void Update()
    {
        // Pruning runs only on the server, each frame, to catch AIs that were destroyed without
        // raising OnDie.
        if (!NetworkServer.active) return;

        if (ais.Count > 0)
        {
            PruneDeadAIs();
        }
    }

    private void OnUnitDied(IQTempleTrioAI deadAI)
    {
        PruneDeadAIs();
    }

    private bool IsAIAlive(IQTempleTrioAI ai)
    {
        // Casting through MonoBehaviour uses Unity's null check, so a destroyed component counts
        // as dead. An AI that is not a MonoBehaviour at all also counts as dead.
        if (ai as MonoBehaviour == null) return false;

        if (aiUnits.TryGetValue(ai, out UnitAvatar unit))
        {
            if (unit == null || unit.IsDead) return false;
        }

        return true;
    }

    private void PruneDeadAIs()
    {
        bool removedAny = false;

        // The loop walks backwards so RemoveAt does not shift entries that have not been visited
        // yet.
        for (int i = ais.Count - 1; i >= 0; i--)
        {
            IQTempleTrioAI ai = ais[i];

            if (!IsAIAlive(ai))
            {
                ai.OnPatternEnd -= OnPatternEnd;
                ai.GetPatternActiveStateHandler = null;
                ai.RequestEnhancedPatternHandler = null;

                if (aiUnits.TryGetValue(ai, out UnitAvatar unit) && unit)
                {
                    if (aiDieHandlers.TryGetValue(ai, out Action<DamageInstance> onDie))
                    {
                        unit.OnDie -= onDie;
                    }
                }

                if (enhancedPatternOwner == ai)
                {
                    enhancedPatternOwner = null;
                }

                enhancedUsedThisRound.Remove(ai);

                if (fixedEnhancedAI == ai)
                {
                    fixedEnhancedAI = null;
                }

                ais.RemoveAt(i);
                aiStates.Remove(ai);
                aiUnits.Remove(ai);
                aiDieHandlers.Remove(ai);

                removedAny = true;
            }
        }

        if (removedAny)
        {
            if (enhancedPatternMode == EEnhancedPatternMode.FixedSingleUnit &&
                fixedEnhancedAI == null &&
                ais.Count > 0)
            {
                fixedEnhancedAI = ais[Random.Range(0, ais.Count)];
            }

            // Slots are refilled only after something is removed. The list is shuffled when it is
            // rebalanced.
            RebalanceActiveSlots();
        }
    }

    private bool RequestEnhancedPattern(IQTempleTrioAI ai)
    {
        // An AI that is not registered, or the last AI left, is always allowed the enhanced
        // pattern.
        if (!aiStates.ContainsKey(ai) || ais.Count <= 1)
            return true;

        if (enhancedPatternMode == EEnhancedPatternMode.FixedSingleUnit)
        {
            return ai == fixedEnhancedAI;
        }

        // If the current owner asks again, its ownership is released. Because it is already in the
        // used set, it is then refused unless a new round starts.
        if (enhancedPatternOwner == ai)
        {
            enhancedPatternOwner = null;
        }

        if (enhancedPatternOwner != null)
            return false;

        // Entries for pruned AIs are dropped so they cannot block the round reset below.
        enhancedUsedThisRound.RemoveWhere(used => !aiStates.ContainsKey(used));

        // Example with A, B and C: A, B and C each take a turn. When C's pattern ends, the used
        // set holds 3 ≥ 3 AIs, so it is cleared, and the next requester starts a new round.
        if (enhancedUsedThisRound.Count >= ais.Count)
        {
            enhancedUsedThisRound.Clear();
        }

        if (enhancedUsedThisRound.Contains(ai))
            return false;

        enhancedPatternOwner = ai;
        enhancedUsedThisRound.Add(ai);
        return true;
    }

    private void RebalanceActiveSlots()
    {
        if (ais.Count == 0) return;

        if (isFullParty)
        {
            foreach (var ai in ais)
            {
                SetAIState(ai, true);
            }
            return;
        }

        if (ais.Count <= activeCount)
        {
            foreach (var ai in ais)
            {
                SetAIState(ai, true);
            }
            return;
        }

        // Rebalancing only activates AIs to fill missing slots. It never deactivates extra ones.
        int activeTotal = 0;
        foreach (var ai in ais)
        {
            if (GetAIState(ai)) activeTotal++;
        }

        if (activeTotal < activeCount)
        {
            var inactive = new List<IQTempleTrioAI>();
            foreach (var ai in ais)
            {
                if (!GetAIState(ai)) inactive.Add(ai);
            }
            
            inactive.Shuffle();
            
            for (int i = 0; i < inactive.Count && activeTotal < activeCount; i++, activeTotal++)
            {
                SetAIState(inactive[i], true);
            }
        }
    }

    private void OnPatternEnd(IQTempleTrioAI endedAI)
    {
        PruneDeadAIs();

        if (endedAI != null && endedAI == enhancedPatternOwner)
        {
            enhancedPatternOwner = null;
        }

        if (endedAI == null || !aiStates.ContainsKey(endedAI))
            return;

        if (isFullParty)
        {
            foreach (var ai in ais)
            {
                SetAIState(ai, true);
            }
            return;
        }

        if (ais.Count <= activeCount)
        {
            foreach (var ai in ais)
            {
                SetAIState(ai, true);
            }
            return;
        }

        // The finished AI gives up its slot, and a random inactive AI takes it. This rotates which
        // units act.
        SetAIState(endedAI, false);

        var inactiveList = new List<IQTempleTrioAI>();
        foreach (var ai in ais)
        {
            if (ai != endedAI && !GetAIState(ai))
                inactiveList.Add(ai);
        }

        if (inactiveList.Count > 0)
        {
            int randomIndex = Random.Range(0, inactiveList.Count);
            SetAIState(inactiveList[randomIndex], true);
        }
        else
        {
            // If no other AI is inactive, the finished AI gets its slot back, so the active count
            // does not drop.
            SetAIState(endedAI, true);
        }
    }

    private bool GetAIState(IQTempleTrioAI ai)
    {
        // An AI that is not registered reads as inactive.
        return aiStates.TryGetValue(ai, out bool state) && state;
    }

    private void SetAIState(IQTempleTrioAI ai, bool isActive)
    {
        if (ai == null) return;
        aiStates[ai] = isActive;
    }
}
