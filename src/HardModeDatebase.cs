/*
 * Loads the hard mode shard and reward assets once, drops invalid or duplicate entries with an
 * error log, and serves lookups from static collections. Initialize must run before GetAll,
 * FindAllReward or FindRewardUntilStage, because they use the lists directly and fail while those
 * are null. The same holds after Destroy until Initialize runs again. Find alone tolerates the
 * uninitialized state and returns null.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Hard mode shards (Resources/HardMode/Shard) by key, and rewards (Resources/HardMode/Reward) in
/// ascending stage order.
/// </summary>
public static class HardModeDatebase
{
    private static Dictionary<string, HardModeShardEntity> shardDictionary;
    private static List<HardModeShardEntity> shardList;
    private static List<HardModeRewardEntity> rewardList;

    public static void Initialize()
    {
        shardDictionary = new Dictionary<string, HardModeShardEntity>();
        shardList = new List<HardModeShardEntity>();
        foreach (HardModeShardEntity shard in Resources.LoadAll<HardModeShardEntity>("HardMode/Shard"))
        {
            // The first shard loaded with a key is kept, and any later one with the same key is
            // skipped, so which one survives follows LoadAll's order.
            if (shardDictionary.ContainsKey(shard.shardKey))
            {
                Debug.LogError(string.Format("{0}에 설정된 키 '{1}'는 이미 쓰이고 있음", shard, shard.shardKey));
                continue;
            }
            // stepIncreasePerLevel needs at least one entry per level: with shardMaxLevel 5, four
            // entries are rejected, while five or more pass.
            if (shard.stepIncreasePerLevel.Length < shard.shardMaxLevel)
            {
                Debug.LogError($"{shard}의 단계 증가량이 최대 레벨보다 적음");
                continue;
            }
            shardDictionary.Add(shard.shardKey, shard);
            shardList.Add(shard);
        }

        var guids = new HashSet<string>();
        rewardList = new List<HardModeRewardEntity>();
        foreach (HardModeRewardEntity reward in Resources.LoadAll<HardModeRewardEntity>("HardMode/Reward"))
        {
            // HashSet.Add returns false for a guid already seen, so only the first reward with
            // each guid is kept.
            if (!guids.Add(reward.guid))
            {
                Debug.LogError(string.Format("{0}에 설정된 guid '{1}'는 이미 쓰이고 있음", reward, reward.guid));
                continue;
            }
            rewardList.Add(reward);
        }
        // OrderBy is a stable sort, so rewards that share a stage keep their load order.
        rewardList = rewardList.OrderBy(r => r.stage).ToList();
    }

    public static void Destroy()
    {
        shardDictionary = null;
        shardList = null;
        rewardList = null;
    }

    public static HardModeShardEntity Find(string shardKey)
    {
        if (shardDictionary != null && shardKey != null && shardDictionary.TryGetValue(shardKey, out HardModeShardEntity shard))
        {
            return shard;
        }
        return null;
    }

    public static List<HardModeShardEntity> GetAll()
    {
        // Returns a copy, so callers can change the list without touching the database.
        return new List<HardModeShardEntity>(shardList);
    }

    /// <summary>
    /// Every reward, in ascending stage order.
    /// </summary>
    public static List<HardModeRewardEntity> FindAllReward()
    {
        return new List<HardModeRewardEntity>(rewardList);
    }

    /// <summary>
    /// The rewards of stage at most 'stage', in ascending stage order.
    /// </summary>
    public static List<HardModeRewardEntity> FindRewardUntilStage(int stage)
    {
        // The bound is inclusive and the list is already sorted, so the order is kept: with stage
        // 3 the result is every reward of stage 1 to 3. A stage below every reward gives an empty
        // list.
        return rewardList.Where(r => r.stage <= stage).ToList();
    }
}
