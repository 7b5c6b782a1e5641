/*
 * Generates and hands out boss rewards for each player. On the server, up to four distinct names
 * are drawn from the pool for each player into a synced list. Each client shows bubbles only for
 * the unclaimed offers of the player its camera observes. Claims come back through a command that
 * checks ownership, duplicates and a two-per-player cap, then spawns an object for known reward
 * names. The synced list and the per-player claim counts are the shared state: list changes
 * rebuild the bubbles through the callback, and the claiming client also gets a targeted refresh.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class BossRewardSpawner : NetworkBehaviour, IRandomID
{
    [System.Serializable]
    public class GeneratedRewardInfo
    {
        public string id;
        public string rewardName;
        public int playerIndex;
        public bool isSelected;
    }

    [SyncVar] public int randomID = -1;

    public int NetworkrandomID
    {
        get => randomID;
        // Goes through Mirror's generated setter, which marks dirty bit 1 so the change
        // replicates; SetRandomID assigns the field directly instead.
        [param: In]
        set => GeneratedSyncVarSetter(value, ref randomID, 1uL, null);
    }

    public List<string> rewardPool = new List<string>();
    const int NumberOfRewards = 4;
    const int NumberOfSelectableRewards = 2;
    public readonly SyncList<GeneratedRewardInfo> generatedRewards = new SyncList<GeneratedRewardInfo>();
    public readonly SyncDictionary<int, int> acquiredRewardEachPlayer = new SyncDictionary<int, int>();
    private int rewardSeedOffsetOnServer = 0;

    public BossRewardBubble rewardBubblePrefab;

    private List<BossRewardBubble> rewardBubbles = new List<BossRewardBubble>();

    public int RandomID => randomID;

    public void SetRandomID(int id)
    {
        randomID = id;
    }

    void Awake()
    {
        // Subscribing in Awake puts the handler in place before synced list changes arrive on the
        // client.
        generatedRewards.Callback += UpdateGeneratedRewards;
    }

    private void OnDestroy()
    {
        generatedRewards.Callback -= UpdateGeneratedRewards;
    }

    public override void OnStartServer()
    {
        base.OnStartServer();
        Debug.Log($"BossRewardSpawner OnStartServer: ");
        // Seeding with RandomID makes the drawn names repeatable for a given id, although each
        // entry still gets a fresh Guid.
        System.Random rng = new System.Random(RandomID);
        foreach (PlayerSpawner player in PlayerSpawner.MultiplayerList)
        {
            // Each player draws from a fresh copy, so names never repeat within one player's
            // offers but may repeat across players; a pool of 3 yields 3 offers.
            List<string> pool = new List<string>(rewardPool);
            int itemCount = Mathf.Min(NumberOfRewards, pool.Count);
            int playerIndex = player.currentPlayerIdxForSave;

            for (int i = 0; i < itemCount; i++)
            {
                // The upper bound is exclusive, and the pick is removed below, so the next draw
                // only sees the remaining names.
                int rewardIndex = rng.Next(0, pool.Count);
                GeneratedRewardInfo item = new GeneratedRewardInfo()
                {
                    id = System.Guid.NewGuid().ToString(),
                    rewardName = pool[rewardIndex],
                    playerIndex = playerIndex,
                };
                generatedRewards.Add(item);
                pool.RemoveAt(rewardIndex);
            }
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        Debug.Log($"BossRewardSpawner OnStartClient: ");

        // The first build assumes nothing has been claimed yet and passes the full selectable
        // count.
        RecreateGeneratedRewards(NumberOfSelectableRewards);
    }

    [Command(requiresAuthority = false)]
    public void CmdSelectRewards(PlayerSpawner player, Vector3 rewardPosition, string rewardId, NetworkConnectionToClient sender = null)
    {
        // A client may only claim for the player bound to its own connection
        if (player && player.connectionToClient != sender)
            return;

        ServerSelectRewards(player, rewardPosition, rewardId);
    }

    [Server]
    public void ServerSelectRewards(PlayerSpawner player, Vector3 rewardPosition, string rewardId)
    {
        if (!player)
        {
            Debug.LogError("Player is null");
            return;
        }
        var reward = generatedRewards.Find(x => x.id == rewardId);
        if (reward == null)
        {
            Debug.LogError("Generated reward info not found");
            return;
        }
        if (reward.playerIndex != player.currentPlayerIdxForSave)
        {
            Debug.LogError("Player is not the owner of the reward");
            return;
        }
        if (reward.isSelected)
        {
            Debug.LogError("Reward already selected");
            return;
        }

        int playerIndex = player.currentPlayerIdxForSave;
        // A missing entry means no claims yet; with a count of 2, a third claim is rejected here.
        if (acquiredRewardEachPlayer.TryGetValue(playerIndex, out var acquiredRewardNumber) && acquiredRewardNumber >= NumberOfSelectableRewards)
        {
            Debug.LogError("Player has already acquired the maximum number of rewards");
            return;
        }

        // The element is replaced rather than mutated so the SyncList records a set operation and
        // replicates the change, which also fires the client callback.
        int rewardListIndex = generatedRewards.IndexOf(reward);
        reward = new GeneratedRewardInfo()
        {
            id = reward.id,
            rewardName = reward.rewardName,
            playerIndex = reward.playerIndex,
            isSelected = true,
        };
        generatedRewards[rewardListIndex] = reward;

        if (!acquiredRewardEachPlayer.ContainsKey(playerIndex))
        {
            acquiredRewardEachPlayer[playerIndex] = 1;
        }
        else
        {
            acquiredRewardEachPlayer[playerIndex]++;
        }

        // Names that match neither case are still marked selected and counted, but spawn nothing.
        string rewardName = reward.rewardName.ToUpper();
        switch (rewardName)
        {
            case "SEPHIRITE_BOSS":
                {
                    GameObject go = Instantiate(Resources.Load<GameObject>("Sephirite/Sephirite_Huge"), rewardPosition, Quaternion.identity);
                    var sephirite = go.GetComponent<Sephirite>();
                    // The post-increment gives each spawned object its own seed, RandomID, then
                    // RandomID+1 and so on, across all players.
                    sephirite.Initialize(RandomID + (rewardSeedOffsetOnServer++));
                    // Passing the player's object makes that client the owner of the spawned
                    // reward.
                    NetworkServer.Spawn(go, player.gameObject);
                }
                break;
            case "SEPHIRITE_TABLET":
                {
                    GameObject go = Instantiate(Resources.Load<GameObject>("Sephirite/Sephirite_Tablet"), rewardPosition, Quaternion.identity);
                    var sephirite = go.GetComponent<Sephirite>();
                    sephirite.Initialize(RandomID + (rewardSeedOffsetOnServer++));
                    NetworkServer.Spawn(go, player.gameObject);
                }
                break;
        }

        // After a first claim this is 2 - 1 = 1, which the claiming client uses to rebuild its
        // bubbles.
        int remainingRewardNumber = NumberOfSelectableRewards - acquiredRewardEachPlayer[playerIndex];
        TargetRefreshRewardObject(player.connectionToClient, remainingRewardNumber);
    }

    [TargetRpc]
    void TargetRefreshRewardObject(NetworkConnectionToClient conn, int remainingRewardNumber)
    {
        RecreateGeneratedRewards(remainingRewardNumber);
    }

    void UpdateGeneratedRewards(SyncList<GeneratedRewardInfo>.Operation op, int itemIndex, GeneratedRewardInfo oldItem, GeneratedRewardInfo newItem)
    {
        // Counts claims for the locally observed player, defaulting to zero when that player has
        // no entry yet.
        int acquiredRewardNumber = acquiredRewardEachPlayer.GetValueOrDefault(GameCamera.Instance.Observer.spawner.currentPlayerIdxForSave, 0);
        int remainingRewardNumber = NumberOfSelectableRewards - acquiredRewardNumber;
        RecreateGeneratedRewards(remainingRewardNumber);
    }

    void RecreateGeneratedRewards(int remainingRewardNumber)
    {
        // Old bubbles are destroyed first so each rebuild starts empty and never stacks
        // duplicates.
        foreach (var bubble in rewardBubbles)
        {
            Destroy(bubble.gameObject);
        }
        rewardBubbles.Clear();

        int itemCount = 0;
        foreach (var item in generatedRewards)
        {
            PlayerAvatar observer = GameCamera.Instance.Observer;
            if (item.playerIndex != observer.spawner.currentPlayerIdxForSave)
            {
                continue;
            }
            // Hidden slots still advance itemCount, so the remaining bubbles keep their x offsets;
            // with four offers and the second one selected, bubbles sit at offsets 0, 2 and 3.
            if (item.isSelected || remainingRewardNumber <= 0)
            {
                itemCount++;
                continue;
            }
            Vector3 offset = new Vector3(itemCount, 0f, 0f);
            var bubble = Instantiate(rewardBubblePrefab, transform.position + offset, Quaternion.identity, transform);
            // Each bubble gets the remaining count and a reference back to this spawner, which it
            // can use to send a claim.
            bubble.Initialize(this, item, remainingRewardNumber);
            rewardBubbles.Add(bubble);
            itemCount++;
        }
    }
}
