using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A battle area a floor must be fought through: the floor generator hands it phaseCount monster
/// groups on the server, which its spawner plays one after another as an ambush. When the spawner
/// is cleared, the floor's quest counts it and onClear runs.
/// </summary>
public class BattleZone : MonoBehaviour
{
    public RandomEnemyPhaseSpawner spawner;
    /// <summary>
    /// Monster groups the floor draws for this zone.
    /// </summary>
    public int phaseCount = 3;

    public Action onClear;

    FloorGenerator floor;

    private void Awake()
    {
        if (!spawner)
        {
            spawner = GetComponentInChildren<RandomEnemyPhaseSpawner>();
        }
        if (spawner)
        {
            spawner.OnClear += HandleClear;
        }
    }

    private void OnDestroy()
    {
        if (spawner)
        {
            spawner.OnClear -= HandleClear;
        }
        onClear = null;
    }

    /// <summary>
    /// Server side: the zone's waves are the phases of every group in order; the bonuses add to the
    /// spawner's own.
    /// </summary>
    public void SetSpawnData(FloorGenerator floor, List<MonsterSpawnPhases> phases, string hardBattleMode, int expBonus, float additionalHPPercent, float additionalAtkPercent, int additionalDefense)
    {
        this.floor = floor;
        if (!spawner)
        {
            Debug.LogError($"BattleZone {name} has no spawner");
            return;
        }

        var merged = new MonsterSpawnPhases();
        var factions = new List<string>();
        foreach (var group in phases)
        {
            if (group == null)
            {
                continue;
            }
            merged.phases.AddRange(group.phases);
            merged.difficulty = Mathf.Max(merged.difficulty, group.difficulty);
            foreach (var faction in group.containedFactions)
            {
                if (!factions.Contains(faction))
                {
                    factions.Add(faction);
                }
            }
        }
        merged.containedFactions = factions.ToArray();
        // The zone starts its waves when a player walks in.
        merged.ambush = true;

        spawner.spawnPhases = merged;
        spawner.hardBattleParameter = hardBattleMode;
        spawner.expBonus += expBonus;
        spawner.additionalHPPercent += additionalHPPercent;
        spawner.additionalAtkPercent += additionalAtkPercent;
        spawner.additionalDefense += additionalDefense;
    }

    void HandleClear()
    {
        if (floor && floor.isServer)
        {
            floor.AddQuestObjectiveProgress_BattleZoneClear();
        }
        onClear?.Invoke();
    }
}
