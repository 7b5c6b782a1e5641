using Mirror;
using UnityEngine;

/// <summary>
/// Turns the local player's chosen hard mode shard levels (saved in the profile) into the dungeon's
/// synced hard mode state: DungeonManager.hardModeShardLevels (key to level) and
/// hardModeEnvironment (each active shard's replacedString to its value).
/// </summary>
public class HardModeManager
{
    public static HardModeManager Instance { get; } = new HardModeManager();

    /// <summary>
    /// Whether any shard is active in the current dungeon.
    /// </summary>
    public bool IsHardMode => DungeonManager.Instance && DungeonManager.Instance.hardModeShardLevels.Count > 0;

    private static int SavedLevel(HardModeShardEntity shard)
    {
        if (SaveManager.Current == null)
        {
            return 0;
        }
        int level = SaveManager.Current.GetInt("HardModeShard_" + shard.shardKey + "_Level", 0);
        return Mathf.Clamp(level, 0, shard.shardMaxLevel);
    }

    /// <summary>
    /// On the server, replaces the dungeon's hard mode state with the saved levels of the unlocked
    /// shards. A chapter that is not in RaceDatabase gets no hard mode.
    /// </summary>
    public void ActivateHardModeOnServer(int raceId)
    {
        if (!NetworkServer.active || !DungeonManager.Instance)
        {
            return;
        }

        var shardLevels = DungeonManager.Instance.hardModeShardLevels;
        var environment = DungeonManager.Instance.hardModeEnvironment;
        shardLevels.Clear();
        environment.Clear();

        if (RaceDatabase.FindById(raceId) == null)
        {
            return;
        }

        foreach (HardModeShardEntity shard in HardModeDatebase.GetAll())
        {
            if (!shard.isActive || !shard.IsUnlocked())
            {
                continue;
            }
            int level = SavedLevel(shard);
            if (level <= 0)
            {
                continue;
            }
            shardLevels[shard.shardKey] = level;
            environment[shard.replacedString.ToString()] = shard.GetValue(level);
        }
        Debug.Log($"하드모드 적용 : {shardLevels.Count}개 파편, {DungeonManager.Instance.CalculateCurrentHardModePoints()} 포인트");
    }

    /// <summary>
    /// The hard mode points of the levels the player has chosen (the stage a run would try).
    /// </summary>
    public int GetTryStage()
    {
        int points = 0;
        foreach (HardModeShardEntity shard in HardModeDatebase.GetAll())
        {
            if (!shard.isActive || !shard.IsUnlocked())
            {
                continue;
            }
            int level = SavedLevel(shard);
            for (int i = 0; i < level; i++)
            {
                points += shard.stepIncreasePerLevel[i];
            }
        }
        return points;
    }
}
