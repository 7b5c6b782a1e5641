/*
 * Builds scaled copies of spawn phases for a player count and a proliferation value.
 * MonsterSpawnPhases.GeneratePhaseData copies difficulty and ambush and asks each phase for a
 * scaled copy of its entries.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class MonsterSpawnPhase
{
    public SpawnPhaseClearType clearType = SpawnPhaseClearType.FEWREMAINING;
    public List<MonsterSpawnData> spawnDatas = new List<MonsterSpawnData>();

    public MonsterSpawnPhase GenerateSpawnData(int multiplayerCount, int proliferate)
    {
        MonsterSpawnPhase newPhase = new MonsterSpawnPhase();
        newPhase.clearType = this.clearType;
        newPhase.spawnDatas = new List<MonsterSpawnData>();

        float multiplierBonus = 0;
        // Worked multipliers: 2 players give 1.45, 3 or 4 give 1.9, 5 give 2.25, and 1 or fewer
        // stay at 1.
        if (multiplayerCount == 2) multiplierBonus = 0.45f;
        else if (multiplayerCount > 4) multiplierBonus = multiplayerCount * 0.25f;
        else if (multiplayerCount > 2) multiplierBonus = 0.9f;

        float multiplier = 1 + multiplierBonus;

        // Proliferation adds a share of the multiplier: 2 players with proliferate 20 give 1.45 +
        // 0.29 = 1.74.
        float proliferationAmount = (multiplier * proliferate) / 100;
        multiplier += proliferationAmount;
        // The entry count is rounded: 4 entries times 1.74 gives 7 clones, taken from spawnDatas
        // in Repeat access mode; an empty list gives none.
        for (int i = 0; i < Mathf.RoundToInt(this.spawnDatas.Count * multiplier); ++i)
        {
            var forSpawnData = spawnDatas.SafeRandomAccess(i, ArrayExtensions.ERandomAccessType.Repeat).GetClone();
            newPhase.spawnDatas.Add(forSpawnData);
        }

        foreach (var spawnData in newPhase.spawnDatas)
        {
            // Each clone's drop is divided by the multiplier, so total drops stay near the
            // original: 7 clones at about 57.5 each come to about 402, against 400 before.
            spawnData.moneyDropPercent /= multiplier;
        }
        return newPhase;
    }
}

[System.Serializable]
public class MonsterSpawnPhases
{
    public string[] containedFactions = new string[] { };
    public List<MonsterSpawnPhase> phases = new List<MonsterSpawnPhase>();
    [Range(0, 20)]
    public int difficulty;
    public bool ambush;

    public MonsterSpawnPhases GeneratePhaseData(int multiplayerCount, int proliferate)
    {
        MonsterSpawnPhases newPhases = new MonsterSpawnPhases();
        newPhases.difficulty = this.difficulty;
        newPhases.ambush = this.ambush;
        newPhases.phases = new List<MonsterSpawnPhase>();
        foreach (var phase in this.phases)
        {
            newPhases.phases.Add(phase.GenerateSpawnData(multiplayerCount, proliferate));
        }
        return newPhases;
    }
}
