using UnityEngine;

/// <summary>
/// The enemy spawner a designed floor places in its rooms. It hands the floor's stage bonuses on
/// to its RandomEnemyPhaseSpawner, and can hold the spawner back until a battle is begun by
/// something else (e.g. a magic fountain's reward).
/// </summary>
public class CommonEnemySpawner : MonoBehaviour
{
    public RandomEnemyPhaseSpawner spawner;

    /// <summary>
    /// When set, the enemies come only when ServerBattleBegin is called, not when a player walks
    /// in or the floor starts.
    /// </summary>
    public bool waitForBattleBegin = false;

    void Awake()
    {
        if (!spawner)
        {
            spawner = GetComponentInChildren<RandomEnemyPhaseSpawner>();
        }

        if (spawner && waitForBattleBegin)
        {
            spawner.spawnOnStart = false;
            spawner.spawnPhases.ambush = false;
        }
    }

    /// <summary>
    /// Server only: the stage's bonuses add to the spawner's own, e.g. 20 HP and a spawner's own
    /// 10 give 30 percent more HP.
    /// </summary>
    public void SetStage(int expBonus, float additionalHPPercent, float additionalAtkPercent, int additionalDefense)
    {
        if (!spawner)
        {
            Debug.LogError($"CommonEnemySpawner {name} has no spawner");
            return;
        }

        spawner.expBonus += expBonus;
        spawner.additionalHPPercent += additionalHPPercent;
        spawner.additionalAtkPercent += additionalAtkPercent;
        spawner.additionalDefense += additionalDefense;
    }

    /// <summary>
    /// Server only: starts the waves now, once.
    /// </summary>
    public void ServerBattleBegin()
    {
        if (!spawner || spawner.isSpawned)
        {
            return;
        }

        spawner.StartSpawn();
    }
}
