using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One stage of a race (chapter): its name, world map look and monster strength, and how its
/// floors are laid out. Each kind of stage lays out its floors in GenerateStage.
/// </summary>
public abstract class StageEntity : ScriptableObject
{
    public string id = "";
    public LocalizedString aName = new LocalizedString("Stage_AAA_Name");

    [Header("Floors")]
    /// <summary>
    /// The floor players enter the stage through.
    /// </summary>
    public FloorGenerator firstFloor;

    [Header("World Map")]
    public Sprite worldMapBackgroundSprite;
    /// <summary>
    /// Vertical distance between two steps of the stage on the world map.
    /// </summary>
    public float distanceBetweenNodes = 100f;
    /// <summary>
    /// Loading screen shown while players travel into the stage.
    /// </summary>
    public int stageLoadingScreenIdx = 0;

    [Header("Monster Bonus")]
    public int additionalEXP;
    /// <summary>
    /// Percent of extra HP for the stage's monsters.
    /// </summary>
    public int additionalHP;
    /// <summary>
    /// Percent of extra attack for the stage's monsters.
    /// </summary>
    public int additionalATK;
    public int additionalDEF;

    [Header("Monster Spawn")]
    /// <summary>
    /// The stage's monster groups; a floor takes those of its difficulty.
    /// </summary>
    public MonsterSpawnPhases[] normalMonsterSpawnPhases = new MonsterSpawnPhases[0];
    /// <summary>
    /// Groups for the weak rooms near a floor's entrance.
    /// </summary>
    public MonsterSpawnPhases[] weakMonsterSpawnPhases = new MonsterSpawnPhases[0];

    [Header("Hard Mode")]
    /// <summary>
    /// Hard boss variants (BossHardEntity asset names) a boss floor may get in hard mode.
    /// </summary>
    public string[] hardBattleBossDisturbances = new string[0];

    /// <summary>
    /// Lays out the stage's floors; the first entry is the floor players enter through.
    /// </summary>
    public abstract FloorData[] GenerateStage(DungeonManager dungeon, int seed, int stageOrder, bool createMiracle, bool createAnvil, bool enhancedDisturbance, string bossGenerateParameter, int hardModeAllBoss);

    protected virtual void GetAllPrefabsInner(HashSet<GameObject> list)
    {
        if (firstFloor)
        {
            list.Add(firstFloor.gameObject);
        }
    }

    /// <summary>
    /// The monster groups for a floor of this difficulty: the groups of exactly that difficulty,
    /// or of the nearest lower one (the lowest when none is lower). With mainFactions given, groups
    /// that contain one of those factions are preferred when there are any.
    /// </summary>
    public MonsterSpawnPhases[] GenerateMonsterSpawnData(int difficulty, string[] mainFactions = null)
    {
        var candidates = new List<MonsterSpawnPhases>();
        foreach (var phases in normalMonsterSpawnPhases)
        {
            if (phases != null)
            {
                candidates.Add(phases);
            }
        }
        if (candidates.Count == 0)
        {
            return new MonsterSpawnPhases[0];
        }

        if (mainFactions != null && mainFactions.Length > 0)
        {
            var ofFactions = candidates.FindAll(p => ContainsAnyFaction(p, mainFactions));
            if (ofFactions.Count > 0)
            {
                candidates = ofFactions;
            }
        }

        // The highest difficulty not above the asked one; the lowest there is when all are above.
        int picked = int.MinValue;
        int lowest = int.MaxValue;
        foreach (var phases in candidates)
        {
            if (phases.difficulty <= difficulty && phases.difficulty > picked)
            {
                picked = phases.difficulty;
            }
            if (phases.difficulty < lowest)
            {
                lowest = phases.difficulty;
            }
        }
        if (picked == int.MinValue)
        {
            picked = lowest;
        }

        return candidates.FindAll(p => p.difficulty == picked).ToArray();
    }

    public MonsterSpawnPhases[] GenerateWeakMonsterSpawnData()
    {
        var result = new List<MonsterSpawnPhases>();
        foreach (var phases in weakMonsterSpawnPhases)
        {
            if (phases != null)
            {
                result.Add(phases);
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// A hard boss variant for a boss floor, drawn from hardBattleBossDisturbances; variants that
    /// floors of the run already have are passed over while others are left. "" when the stage
    /// has none.
    /// </summary>
    protected string GetRandomHardBattleDisturbance(DungeonManager dungeon, System.Random random)
    {
        var candidates = new List<string>();
        foreach (var key in hardBattleBossDisturbances)
        {
            if (!string.IsNullOrWhiteSpace(key))
            {
                candidates.Add(key);
            }
        }
        if (candidates.Count == 0)
        {
            return "";
        }

        if (dungeon)
        {
            var unused = candidates.FindAll(key =>
            {
                foreach (var floor in dungeon.generatedFloors.Values)
                {
                    if (floor != null && floor.bossHard == key)
                    {
                        return false;
                    }
                }
                return true;
            });
            if (unused.Count > 0)
            {
                candidates = unused;
            }
        }

        return candidates.GetRandom(random);
    }

    static bool ContainsAnyFaction(MonsterSpawnPhases phases, string[] factions)
    {
        if (phases.containedFactions == null)
        {
            return false;
        }
        foreach (var faction in phases.containedFactions)
        {
            if (System.Array.IndexOf(factions, faction) >= 0)
            {
                return true;
            }
        }
        return false;
    }
}
