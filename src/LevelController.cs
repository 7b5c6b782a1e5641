/*
 * Tracks a networked player's level and experience and turns each level-up into a queued reward.
 * Experience changes run on the server, either called there directly or sent from a client as a
 * Command. Crossing thresholds in ExpTableByLevel raises the level and calls LevelUpOnServer,
 * which spawns a reward item, heals, may add inventory storage and plays the level-up sound for
 * the owner. On clients the synced reward queue drives the rest: an added entry plays the level-up
 * effect and events, and a removed entry signals a spent stat point.
 */
using System;
using FMODUnity;
using Mirror;
using UnityEngine;

public partial class LevelController : NetworkBehaviour, ITooltip {
    #region Level Parameters
    [Header("Level Up Heal")]
    public int levelUpHealPercent = 5;
    #endregion

    [Header("Level Up Inventory Bonus")]
    public int inventoryBonus;
    public LocalizedString levelUpString = new LocalizedString("LevelUp");
    
    public GameObject levelUpFxPrefab;
    public StudioEventEmitter levelUpSoundEvent;
    
    /// <summary>
    /// Each unspent level-up reward stays here until taken, so the count is also the number of stat
    /// points available.
    /// </summary>
    public readonly SyncList<Sephirite> levelUpQueue = new SyncList<Sephirite>();
    public int AvailableStatPoint => levelUpQueue.Count;

    [SyncVar]
    public int currentLevel = 1;
    [SyncVar]
    public int currentExp = 0;
    public int statPerLevel = 4;
    /// <summary>
    /// Index n is the total experience needed to reach level n+1; index 0 is the starting base.
    /// </summary>
    public static readonly int[] ExpTableByLevel = { 0, 800, 2600, 4000, 5700, 7400, 9400, 11600, 13800, 16000, 18400, 20600, 23600, 26600, 29600, 32600, 35600, 38600, 42000, 45600, 49000, 52600, 56000, 59600, 63800, 68000, 72200, 76600, 80800, 85200 };

    /// <summary>
    /// At level 2 the range runs from 800 to 2600, so 1700 experience gives 900 / 1800 = 0.5; at
    /// the last level or above this returns 0.
    /// </summary>
    public float Ratio {
        get {
            if (currentLevel >= ExpTableByLevel.Length) {
                return 0f;
            }

            var maxExp = ExpTableByLevel[currentLevel];
            var baseExp = ExpTableByLevel[currentLevel - 1];
            var delta = maxExp - baseExp;
            return (currentExp - baseExp) / (float)delta;
        }
    }
    public PlayerAvatar Avatar { get; private set; }
    public FarmAbilityController AbilityController { get; private set; }

    public LocalizedString expNameString = new LocalizedString("EXP_Name");
    public LocalizedString expDescriptionString = new LocalizedString("EXP_Description");
    public string Name => expNameString.ToString();
    /// <summary>
    /// At the last level or above, MAX LV replaces the current/needed experience text.
    /// </summary>
    public string Context => expDescriptionString.ToString() + "\n\nLV : " + currentLevel + "\nEXP : " + ((currentLevel >= ExpTableByLevel.Length) ? ("MAX LV") : (currentExp + " / " + ExpTableByLevel[currentLevel]));

    void Awake() {
        Avatar = GetComponent<PlayerAvatar>();
        // Clients receive queue changes through this callback, which is unsubscribed again in
        // OnDestroy.
        levelUpQueue.Callback += HandleLevelUp;
        AbilityController = GetComponent<FarmAbilityController>();
    }

    void OnDestroy() {
        levelUpQueue.Callback -= HandleLevelUp;
    }

    public void Initialize(int level, int exp) {
        // On clients this goes through a Command so that the level, experience and queue change
        // only on the server, which syncs them out.
        if (isServer) {
            LocalInitialize(level, exp);
        } else {
            CmdInitialize(level, exp);
        }
    }

    [Command]
    void CmdInitialize(int level, int exp) {
        LocalInitialize(level, exp);
    }

    void LocalInitialize(int level, int exp) {
        // Clearing the queue raises no level-up effects or events, because HandleLevelUp only
        // handles add, insert and remove.
        levelUpQueue.Clear();
        currentLevel = level;
        currentExp = exp;
    }

    public void AddExp(int exp) {
        if (isServer) {
            LocalAddExp(exp);
        } else {
            CmdAddExp(exp);
        }
    }

    [Command]
    void CmdAddExp(int exp) {
        LocalAddExp(exp);
    }

    [Server]
    void LocalAddExp(int exp) {
        currentExp += exp;
        if (AbilityController) {
            // The ability controller gets the same experience amount before any level-ups are
            // processed.
            AbilityController.AddExp(exp);
        }
        // Several levels can be gained at once: at level 1 with 0 experience, adding 3000 passes
        // 800 and 2600 but not 4000, so it ends at level 3 with two LevelUpOnServer calls.
        while (currentLevel < ExpTableByLevel.Length && currentExp >= ExpTableByLevel[currentLevel]) {
            ++currentLevel;
            LevelUpOnServer();
        }
    }

    public void GenerateItem(int seed) {
        var go = Instantiate(Resources.Load<GameObject>("Sephirite/Sephirite_LVUP"), new Vector3(-1000, -1000), Quaternion.identity);
        var component = go.GetComponent<Sephirite>();
        component.Initialize(seed);

        // The spawned item is owned by this player's connection.
        NetworkServer.Spawn(go, gameObject);
        // Added to queue only after seed synced
        levelUpQueue.Add(component);
    }

    public void LevelUpOnServer() {
        // Adding the level to the avatar's RandomID gives each level's reward its own seed.
        GenerateItem(Avatar.RandomID + currentLevel);
        int actualLevelUpHealPercent = levelUpHealPercent;
        if (DungeonManager.Instance != null) {
            // The hard-mode value cuts the heal by that percent, rounded down: 5% with a value of
            // 50 loses floor(2.5) = 2, leaving 3%.
            if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("REDUCELVUPHEAL", out var damageAdjust)) {
                var reducedHealPercent = Mathf.FloorToInt(actualLevelUpHealPercent * damageAdjust / 100.0f);
                actualLevelUpHealPercent -= reducedHealPercent;
            }
            
        }

        if (actualLevelUpHealPercent < 0) {
            actualLevelUpHealPercent = 0;
        }
        
        if (actualLevelUpHealPercent > 0) {
            Avatar.HealPercent(actualLevelUpHealPercent, true, false);
        }
        
        if (inventoryBonus > 0) {
            // Bonus 1 adds a slot every 4 levels, 2 every 3 and 3 or more every 2; with bonus 1,
            // level 8 gets a slot and level 9 does not.
            int everyLevel = 99999;
            if (inventoryBonus == 1) {
                everyLevel = 4;
            } else if (inventoryBonus == 2) {
                everyLevel = 3;
            } else if (inventoryBonus >= 3) {
                everyLevel = 2;
            }
            
            if (currentLevel % everyLevel == 0)
                Avatar.Inventory.AddStorage(1);
        }

        // With no client connection the sound plays here; otherwise a TargetRpc plays it only on
        // the owning client.
        if (connectionToClient == null) {
            if (levelUpSoundEvent) {
                levelUpSoundEvent.Play();
            }
        }
        else {
            TargetLevelUp(connectionToClient);
        }
        OnLevelUpForServer?.Invoke(currentLevel);
    }
    
    [TargetRpc]
    void TargetLevelUp(NetworkConnectionToClient conn) {
        if (levelUpSoundEvent) {
            levelUpSoundEvent.Play();
        }
    }

    public void GenerateItemsForReopen() {
        if (isServer)
        {
            // Expects at least one queued reward; only the front entry has its items generated,
            // and never twice.
            if (!levelUpQueue[0].isGenerated)
                levelUpQueue[0].GenerateItems(Avatar.gameObject);
        }
        else
        {
            if (!levelUpQueue[0].isGenerated)
                levelUpQueue[0].CmdGenerateItemForOpen(Avatar.gameObject);
        }
    }
    
    public void Open() {
        // Nothing happens while the reward panel is already open, so repeated opens cannot stack
        // rewards.
        if (UIManager.Instance.GetElement<UI_SephiriteRewardPanel>().IsOpened) { return; }
        
        if (isServer) {
            if (!levelUpQueue[0].isGenerated)
                levelUpQueue[0].GenerateItems(Avatar.gameObject);
        }
        else {
            if (!levelUpQueue[0].isGenerated)
                levelUpQueue[0].CmdGenerateItemForOpen(Avatar.gameObject);
        }
        
        // The front reward is handed to the avatar together with this controller.
        Avatar.AcquireSephiriteReward(levelUpQueue[0], this);
    }

    /// <summary>
    /// The server event fires from LevelUpOnServer with the new level; the client events fire from
    /// queue changes in HandleLevelUp.
    /// </summary>
    public event Action<int> OnLevelUpForServer;
    public event Action<int> OnLevelUpForClient;
    public event Action OnStatIncreasedForClient;

    /// <summary>
    /// A level-up reward added to the queue is a level-up on this client: its effect plays on the
    /// player and listeners get the new level. A reward taken from the queue is a stat raised.
    /// </summary>
    void HandleLevelUp(SyncList<Sephirite>.Operation op, int index, Sephirite oldItem, Sephirite newItem) {
        switch (op) {
            case SyncList<Sephirite>.Operation.OP_ADD:
            case SyncList<Sephirite>.Operation.OP_INSERT:
                if (levelUpFxPrefab && Avatar) {
                    SpriteFx.Pool.Spawn(levelUpFxPrefab, Avatar.transform.position + Vector3.down * 0.0001f);
                }
                if (isOwned && UIManager.Instance) {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(levelUpString.ToString(), 2f, false);
                }
                OnLevelUpForClient?.Invoke(currentLevel);
                break;
            case SyncList<Sephirite>.Operation.OP_REMOVEAT:
                OnStatIncreasedForClient?.Invoke();
                break;
        }
    }
}
