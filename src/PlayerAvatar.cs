using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// The player's unit: a UnitAvatar that also keeps the aim point, the run's travel and damage
/// records, reroll dice, passive points, the costume and the player's name. Its PlayerSpawner,
/// PlayerLocalDataStorage and the other player controllers sit on the same object.
/// </summary>
public class PlayerAvatar : UnitAvatar
{
    /// <summary>
    /// One passive and the points spent on it, as saved in the profile ("PassivePoint_id").
    /// </summary>
    [Serializable]
    public struct PassiveStatSaveData
    {
        public ulong id;
        public int point;
    }

    // Passive perks unlock at these point counts (5, 10 and 20).
    private const int PerkPointLv5 = 5;
    private const int PerkPointLv10 = 10;
    private const int PerkPointLv20 = 20;

    [Header("Player Controllers")]
    public PlayerSpawner spawner;
    public PlayerLocalDataStorage localDataStorage;

    #region Aim
    [Header("Aim")]
    // Spawned for the owner on server start; the owning client moves it and the server aims at it.
    public GameObject aimObjectPrefab;

    [SyncVar]
    public GameObject aimObject;
    protected uint ___aimObjectNetId;

    public GameObject NetworkaimObject
    {
        get => GetSyncVarGameObject(___aimObjectNetId, ref aimObject);
        [param: In]
        set => GeneratedSyncVarSetter_GameObject(value, ref aimObject, 70368744177664uL, null, ref ___aimObjectNetId);
    }

    // The hostile unit the owner's input auto-aims at, or null.
    public UnitAvatar autoAimedTarget;

    // True while the cast button has the quick slots in cast mode on the owning client.
    public bool activeMagicCastModeClientside;
    #endregion

    #region Dungeon & Travel
    [Header("Dungeon & Travel")]
    [SyncVar(hook = nameof(HookIsInDungeon))]
    public int isInDungeon;

    public int NetworkisInDungeon
    {
        get => isInDungeon;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isInDungeon, 140737488355328uL, HookIsInDungeon);
    }

    // -1 means no loading screen is shown.
    [SyncVar(hook = nameof(HookLoadingScreenType))]
    public int loadingScreenType = -1;

    public int NetworkloadingScreenType
    {
        get => loadingScreenType;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref loadingScreenType, 281474976710656uL, HookLoadingScreenType);
    }

    [SyncVar(hook = nameof(HookCurrentFloorGuid))]
    public string currentFloorGuid = "";

    public string NetworkcurrentFloorGuid
    {
        get => currentFloorGuid;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentFloorGuid, 562949953421312uL, HookCurrentFloorGuid);
    }

    [SyncVar]
    public string currentSpawnPoint = "";

    public string NetworkcurrentSpawnPoint
    {
        get => currentSpawnPoint;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentSpawnPoint, 1125899906842624uL, null);
    }

    [SyncVar]
    public bool isInSafeFloor;

    public bool NetworkisInSafeFloor
    {
        get => isInSafeFloor;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isInSafeFloor, 1152921504606846976uL, null);
    }

    // Chapter (RaceEntity id) the player plays in; -1 before the first start.
    [SyncVar]
    public int raceId = -1;

    public int NetworkraceId
    {
        get => raceId;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref raceId, 576460752303423488uL, null);
    }

    // Floors visited in order; a floor is added again only when it is not the last entry.
    public readonly SyncList<string> floorTravelHistory = new SyncList<string>();

    // Guid of the floor a world-map move goes to, until the player arrives there.
    private string worldmapTravelFloorGuid;
    public bool MovingFloorViaWorldmap => !string.IsNullOrEmpty(worldmapTravelFloorGuid);

    public LocalizedString cantMoveInBattleString = new LocalizedString("SystemMessage_CantMove_IsInBattle");

    public event Action<int> OnChangedIsInDungeonClientside;
    public event Action<int> OnChangedLoadingScreenClientside;
    public event Action<string> OnEnteredFloorClientside;
    public event Action OnTravelPreparedClientside;
    #endregion

    #region Statistics
    [Header("Statistics")]
    // Damage dealt by this player and its followers, by damage id and element.
    public readonly SyncDictionary<DamageKey, float> dealsStatistics = new SyncDictionary<DamageKey, float>();
    public readonly SyncDictionary<DamageKey, float> dealsStatistics_LastLocation = new SyncDictionary<DamageKey, float>();

    [SyncVar]
    public float receivedDamage_LastLocation;

    public float NetworkreceivedDamage_LastLocation
    {
        get => receivedDamage_LastLocation;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref receivedDamage_LastLocation, 9007199254740992uL, null);
    }

    // Flags kept with the run's save (quest and scenario progress such as "HaveTraded/id").
    public readonly SyncList<string> savableParameters = new SyncList<string>();

    // Dark cloud stacks restored from the run's save, read back by the dark cloud effect.
    public int savedDarkCloudServerside;
    #endregion

    #region Name & Costume
    [Header("Name")]
    [SyncVar]
    public string playerNameSource = "";

    public string NetworkplayerNameSource
    {
        get => playerNameSource;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref playerNameSource, 4503599627370496uL, null);
    }

    public LocalizedString joinLogString = new LocalizedString("PlayerLog_Join");

    public override string Name => string.IsNullOrEmpty(playerNameSource) ? base.Name : playerNameSource;

    [Header("Costume")]
    [SyncVar]
    public string currentCostume = "";

    public string NetworkcurrentCostume
    {
        get => currentCostume;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentCostume, 72057594037927936uL, null);
    }

    [SyncVar(hook = nameof(HookCostumeSkin))]
    public string currentCostumeSkin = "";

    public string NetworkcurrentCostumeSkin
    {
        get => currentCostumeSkin;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentCostumeSkin, 144115188075855872uL, HookCostumeSkin);
    }

    private readonly List<StatusInstance> costumeStatusInstancesServerside = new List<StatusInstance>();
    private GameObject costumeEffectInstanceServerside;
    private GameObject costumeSkinInstance;
    #endregion

    #region Movement & Rules
    [Header("Rules")]
    // Counter like CanRun: fast travel (click teleports, hidden portals) is allowed above zero.
    [SyncVar]
    public sbyte CanFastMove = 1;

    public sbyte NetworkCanFastMove
    {
        get => CanFastMove;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref CanFastMove, 288230376151711744uL, null);
    }

    // While true, the run ends once every player is dead.
    public NestedBoolean dieIsGameOver = new NestedBoolean(true);
    #endregion

    #region Reroll Dice
    [Header("Reroll Dice")]
    [SyncVar(hook = nameof(HookRerollDice))]
    public int rerollDice;

    public int NetworkrerollDice
    {
        get => rerollDice;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rerollDice, 18014398509481984uL, HookRerollDice);
    }

    // Dice a run starts with.
    [SyncVar]
    public int maxRerollDice;

    public int NetworkmaxRerollDice
    {
        get => maxRerollDice;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref maxRerollDice, 36028797018963968uL, null);
    }

    public event Action<int> OnRerollDiceValueChangedClientside;
    #endregion

    #region Passive
    [Header("Passive")]
    // Points spent per passive id.
    public readonly SyncDictionary<ulong, int> passiveStats = new SyncDictionary<ulong, int>();

    // Points that can be spent in total; hard mode rewards raise it.
    [SyncVar]
    public int maxPassivePoint;

    public int NetworkmaxPassivePoint
    {
        get => maxPassivePoint;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref maxPassivePoint, 2251799813685248uL, null);
    }

    private readonly Dictionary<ulong, List<StatusInstance>> passiveStatusInstancesServerside = new Dictionary<ulong, List<StatusInstance>>();
    private readonly Dictionary<ulong, List<GameObject>> passivePerkInstancesServerside = new Dictionary<ulong, List<GameObject>>();
    private readonly HashSet<string> receivedHardModeRewardsServerside = new HashSet<string>();

    public event Action OnPassivePerkActivatedClientside;
    #endregion

    public event Action<Sephirite> OnSephiriteUIReopenlientside;
    public event Action<PlayerAvatar, PlayerAvatar> OnReviveFromOtherPlayerClientside;

    #region Unity
    protected override void Awake()
    {
        base.Awake();

        spawner = GetComponent<PlayerSpawner>();
        localDataStorage = GetComponent<PlayerLocalDataStorage>();

        OnEvade += HandleEvade;
        OnAttackUnit += HandleAttackUnit;
        OnAttackUnitAsLeader += HandleAttackUnitAsLeader;
    }

    protected override void OnDestroy()
    {
        OnEvade -= HandleEvade;
        OnAttackUnit -= HandleAttackUnit;
        OnAttackUnitAsLeader -= HandleAttackUnitAsLeader;

        if (costumeSkinInstance)
        {
            Destroy(costumeSkinInstance);
            costumeSkinInstance = null;
        }

        base.OnDestroy();
    }

    protected override void Update()
    {
        // The server aims where the owner put the aim object, before the base update steers the
        // look position toward it.
        if (isServer && !IsDead)
        {
            GameObject aim = NetworkaimObject;
            if (aim)
            {
                Aim(aim.transform.position);
            }
        }

        base.Update();

        // The weapon aims where the avatar looks, as Unit_WeaponEquipped does for armed units.
        if (TryGetComponent(out WeaponControllerSimple weaponController))
        {
            weaponController.aimedPositionClientside = CurrentLookingPosition;
        }
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        if (!NetworkaimObject)
        {
            GameObject aim;
            if (aimObjectPrefab)
            {
                aim = Instantiate(aimObjectPrefab, transform.position, Quaternion.identity);
            }
            else
            {
                aim = new GameObject(name + "_Aim");
                aim.transform.position = transform.position;
                aim.AddComponent<NetworkIdentity>();
            }

            if (!aim.TryGetComponent(out PlayerAvatarAim aimComponent))
            {
                aimComponent = aim.AddComponent<PlayerAvatarAim>();
            }
            aimComponent.owner = this;

            // Spawned before it is assigned, so the SyncVar stores its net id.
            NetworkServer.Spawn(aim, connectionToClient);
            NetworkaimObject = aim;
        }
    }

    public override void OnStopServer()
    {
        if (aimObject)
        {
            NetworkServer.Destroy(aimObject);
        }

        base.OnStopServer();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        HookCostumeSkin("", currentCostumeSkin);
    }
    #endregion

    #region Aim & Input
    // The owner's move and run input lives in PlayerLocalDataStorage (PlayerInputController writes it there).
    public override Vector2 Input => localDataStorage.currentInput;
    public override bool IsInputReceived => localDataStorage.isInputReceived && GetMoveSpeedMultiplier() > 0;
    public override bool IsInputReceivedWithoutMoveSpeedMultiplier => localDataStorage.isInputReceived;
    public override bool IsRunning => localDataStorage.isRunning;
    protected override Vector3 GetRunningVelocity() => localDataStorage.runningVelocity;
    public override void SetRunningVelocity(Vector3 velocity) => localDataStorage.runningVelocity = velocity;

    [Server]
    public override void ForceAimToPosition(Vector2 position)
    {
        // The aim object is moved too, so the next update does not turn the player back.
        GameObject aim = NetworkaimObject;
        if (aim)
        {
            aim.transform.position = position;
        }

        base.ForceAimToPosition(position);
    }

    /// <summary>
    /// Releases the weapon's attack, sub attack and reload buttons.
    /// </summary>
    public void AttackButtonUp()
    {
        if (TryGetComponent(out WeaponControllerSimple weaponController))
        {
            weaponController.AttackButtonUp();
            weaponController.SubAttackButtonUp();
            weaponController.ReloadButtonUp();
        }
    }

    public void SetCastMode(bool on)
    {
        activeMagicCastModeClientside = on;
    }
    #endregion

    #region Damage, Death & Revive
    public override void AddReceivedDamage(float damage)
    {
        base.AddReceivedDamage(damage);
        NetworkreceivedDamage_LastLocation = receivedDamage_LastLocation + damage;
    }

    private void HandleEvade(DamageInstance damage)
    {
        BratavexModAPI.NotifyPlayerEvade(this, damage);
    }

    private void HandleAttackUnit(UnitAvatar victim, DamageInstance damage)
    {
        RecordDealtDamage(damage);
    }

    private void HandleAttackUnitAsLeader(UnitAvatar victim, UnitAvatar follower, DamageInstance damage)
    {
        RecordDealtDamage(damage);
    }

    /// <summary>
    /// Adds a hit's final damage to both statistics, under the damage's id and element.
    /// </summary>
    private void RecordDealtDamage(DamageInstance damage)
    {
        if (!isServer || damage == null || damage.damageResult <= 0)
        {
            return;
        }

        DamageKey key = new DamageKey(damage.id, damage.elementalType);
        dealsStatistics[key] = dealsStatistics.GetValueOrDefault(key, 0f) + damage.damageResult;
        dealsStatistics_LastLocation[key] = dealsStatistics_LastLocation.GetValueOrDefault(key, 0f) + damage.damageResult;
    }

    /// <summary>
    /// Revives with full hp (allies revived after a boss falls).
    /// </summary>
    public void Revive()
    {
        Revive(MaxHp);
    }

    #endregion

    #region Name, Chat & Log
    [Server]
    public void SetPlayerName(string playerName)
    {
        NetworkplayerNameSource = playerName ?? "";
    }

    [ClientRpc]
    public void RpcJoinLog(string playerName)
    {
        if (GameLogWriter.Instance)
        {
            GameLogWriter.Instance.WriteLog(Loc.Convert(joinLogString.ToString(), "PLAYER", playerName), Color.yellow);
        }
    }

    /// <summary>
    /// Shows a chat message over the player; longer messages stay longer, from 2 to 6 seconds.
    /// </summary>
    public void CreateChatBubble(string message)
    {
        if (string.IsNullOrEmpty(message))
        {
            return;
        }

        float time = Mathf.Clamp(2f + message.Length * 0.1f, 2f, 6f);
        CreateSpeechBubble(message, Name, true, time);
    }
    #endregion

    #region Costume & Race
    public void EquipCostume(string costumeID, string skinID)
    {
        if (isServer)
        {
            LocalEquipCostume(costumeID, skinID);
        }
        else
        {
            CmdEquipCostume(costumeID, skinID);
        }
    }

    [Command]
    private void CmdEquipCostume(string costumeID, string skinID)
    {
        LocalEquipCostume(costumeID, skinID);
    }

    /// <summary>
    /// Takes off the worn costume's stats and effect, then wears the new one: its status strings
    /// apply to the player and its network effect is spawned on it.
    /// </summary>
    [Server]
    private void LocalEquipCostume(string costumeID, string skinID)
    {
        foreach (StatusInstance status in costumeStatusInstancesServerside)
        {
            status.RemoveStatus();
            status.ClearTarget();
        }
        costumeStatusInstancesServerside.Clear();

        if (costumeEffectInstanceServerside)
        {
            NetworkServer.Destroy(costumeEffectInstanceServerside);
            costumeEffectInstanceServerside = null;
        }

        NetworkcurrentCostume = costumeID ?? "";
        NetworkcurrentCostumeSkin = skinID ?? "";

        CostumeEntity costume = CostumeDatabase.FindCostumeByID(costumeID);
        if (!costume)
        {
            return;
        }

        foreach (string statusData in costume.stats)
        {
            StatusInstance status = StatusDatabase.CreateStatusEntity(statusData);
            if (status != null)
            {
                status.SetTarget(this);
                status.ApplyStatus(true);
                costumeStatusInstancesServerside.Add(status);
            }
        }

        if (costume.networkEffectPrefab)
        {
            costumeEffectInstanceServerside = Instantiate(costume.networkEffectPrefab, transform.position, Quaternion.identity, transform);
            if (costumeEffectInstanceServerside.GetComponent<NetworkIdentity>())
            {
                NetworkServer.Spawn(costumeEffectInstanceServerside, connectionToClient);
            }
        }
    }

    /// <summary>
    /// Puts the skin's look on the player, replacing the previous skin's.
    /// </summary>
    private void HookCostumeSkin(string oldValue, string newValue)
    {
        if (costumeSkinInstance)
        {
            Destroy(costumeSkinInstance);
            costumeSkinInstance = null;
        }

        if (string.IsNullOrEmpty(newValue))
        {
            return;
        }

        CostumeSkinEntity skin = CostumeDatabase.GetCostumeSkinByID(newValue);
        if (skin && skin.skinPrefab)
        {
            Transform parent = TopdownActor && TopdownActor.body ? TopdownActor.body : transform;
            costumeSkinInstance = Instantiate(skin.skinPrefab, parent);
        }
    }

    [Server]
    public void SetRace(RaceEntity race)
    {
        NetworkraceId = race ? race.id : -1;
    }
    #endregion

    #region Dungeon & Travel
    private void HookIsInDungeon(int oldValue, int newValue)
    {
        OnChangedIsInDungeonClientside?.Invoke(newValue);
    }

    private void HookLoadingScreenType(int oldValue, int newValue)
    {
        // The loading screen goes away (-1) when a move has arrived, which ends a world-map move.
        if (newValue == -1)
        {
            worldmapTravelFloorGuid = null;
        }

        OnChangedLoadingScreenClientside?.Invoke(newValue);
    }

    private void HookCurrentFloorGuid(string oldValue, string newValue)
    {
        // Arriving anywhere ends a world-map move.
        worldmapTravelFloorGuid = null;
        OnEnteredFloorClientside?.Invoke(newValue);
    }

    /// <summary>
    /// The floor this player travels to is ready: the player stops acting and the owner closes its
    /// open panels.
    /// </summary>
    [Server]
    public void ServerPrepareTravel()
    {
        CancelCurrentAction();
        Stop();
        TargetTravelPrepared(connectionToClient);
    }

    [TargetRpc]
    private void TargetTravelPrepared(NetworkConnectionToClient conn)
    {
        OnTravelPreparedClientside?.Invoke();
    }

    [Server]
    public void SetSafeMode(bool isSafeFloor)
    {
        NetworkisInSafeFloor = isSafeFloor;
    }

    /// <summary>
    /// Opens the world map for this player's owner at a stair.
    /// </summary>
    public void RequestWorldMap(Vector3 position, int moveSoundIdx, bool openedForCheating)
    {
        if (isOwned)
        {
            OpenWorldMap(moveSoundIdx, openedForCheating);
        }
        else if (isServer)
        {
            TargetOpenWorldMap(connectionToClient, moveSoundIdx, openedForCheating);
        }
    }

    [TargetRpc]
    private void TargetOpenWorldMap(NetworkConnectionToClient conn, int moveSoundIdx, bool openedForCheating)
    {
        OpenWorldMap(moveSoundIdx, openedForCheating);
    }

    private void OpenWorldMap(int moveSoundIdx, bool openedForCheating)
    {
        if (!UIManager.Instance)
        {
            return;
        }

        if (IsInBattle)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cantMoveInBattleString.ToString(), 2.5f, false);
            return;
        }

        UI_NewWorldMapPanel panel = UIManager.Instance.GetElement<UI_NewWorldMapPanel>();
        panel.SetMoveSound(moveSoundIdx);
        panel.openedForCheating = openedForCheating;
        panel.Open();
    }

    /// <summary>
    /// A click on the open world map: the other players' maps play the click of this player's
    /// cursor.
    /// </summary>
    public void RequestWorldMapMouseClick()
    {
        if (isServer)
        {
            RpcWorldMapMouseClick();
        }
        else
        {
            CmdWorldMapMouseClick();
        }
    }

    [Command]
    private void CmdWorldMapMouseClick()
    {
        RpcWorldMapMouseClick();
    }

    [ClientRpc]
    private void RpcWorldMapMouseClick()
    {
        if (isOwned || !UIManager.Instance)
        {
            return;
        }

        UI_NewWorldMapPanel panel = UIManager.Instance.GetElement<UI_NewWorldMapPanel>();
        if (panel.IsOpened && panel.GetPlayerCursor(netId) && panel.floorClickSoundEvent)
        {
            panel.floorClickSoundEvent.Play();
        }
    }

    /// <summary>
    /// The host's pick on the world map: every player moves to the floor together, and the other
    /// players' maps show where the host goes.
    /// </summary>
    [Server]
    public void MoveFloorViaWorldmap(string floorGuid, bool fromWorldmapPanel, string spawnPoint)
    {
        if (MovingFloorViaWorldmap || !DungeonManager.Instance)
        {
            return;
        }

        foreach (var conn in NetworkServer.connections)
        {
            if (conn.Value != null && conn.Value.identity && conn.Value.identity.TryGetComponent(out PlayerAvatar player))
            {
                player.worldmapTravelFloorGuid = floorGuid;
            }
        }

        RpcMovementPing(floorGuid);
        // A stage's first floor is entered as its stage is (LoadStageAndMove), so a run leaving its
        // lobby starts in the dungeon there.
        if (DungeonManager.Instance.generatedFloors.TryGetValue(floorGuid, out FloorData floor) &&
            SaveManager.CurrentRun.GetString($"StageHead_{floor.stageName}", "") == floorGuid)
        {
            DungeonManager.Instance.LoadStageAndMove(floor.stageName);
            return;
        }
        DungeonManager.Instance.MoveTogether(floorGuid, spawnPoint, 1, fromWorldmapPanel, true);
    }

    [ClientRpc]
    private void RpcMovementPing(string floorGuid)
    {
        if (UIManager.Instance)
        {
            UI_NewWorldMapPanel panel = UIManager.Instance.GetElement<UI_NewWorldMapPanel>();
            if (panel.IsOpened)
            {
                panel.MovementPing(floorGuid);
                panel.Close();
            }
        }
    }

    /// <summary>
    /// A guest's pick on the world map: the floor flashes on every player's map so the host sees
    /// the wish.
    /// </summary>
    public void MoveToFloorAppeal(string floorGuid)
    {
        if (isServer)
        {
            RpcMovementAppeal(floorGuid);
        }
        else
        {
            CmdMoveToFloorAppeal(floorGuid);
        }
    }

    [Command]
    private void CmdMoveToFloorAppeal(string floorGuid)
    {
        RpcMovementAppeal(floorGuid);
    }

    [ClientRpc]
    private void RpcMovementAppeal(string floorGuid)
    {
        if (UIManager.Instance)
        {
            UI_NewWorldMapPanel panel = UIManager.Instance.GetElement<UI_NewWorldMapPanel>();
            if (panel.IsOpened)
            {
                panel.MovementAppeal(floorGuid);
            }
        }
    }

    /// <summary>
    /// Moves this player alone to the floor named floorName, after a fade on its owner's screen.
    /// </summary>
    public void RequestDemoCheckMoveFloor(string floorName, string spawnPointId)
    {
        if (isServer)
        {
            TargetDemoCheckMoveFloor(connectionToClient, floorName, spawnPointId);
        }
        else
        {
            DemoCheckMoveFloor(floorName, spawnPointId);
        }
    }

    [TargetRpc]
    private void TargetDemoCheckMoveFloor(NetworkConnectionToClient conn, string floorName, string spawnPointId)
    {
        DemoCheckMoveFloor(floorName, spawnPointId);
    }

    private void DemoCheckMoveFloor(string floorName, string spawnPointId)
    {
        if (ScreenFader.Instance)
        {
            ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, () => MoveToFloorByName(floorName, spawnPointId));
        }
        else
        {
            MoveToFloorByName(floorName, spawnPointId);
        }
    }

    private void MoveToFloorByName(string floorName, string spawnPointId)
    {
        FloorData floor = DungeonManager.Instance ? DungeonManager.Instance.FindFloorByName(floorName) : null;
        if (floor == null)
        {
            Debug.LogError($"{floorName} : floor not found");
            return;
        }

        DungeonManager.Instance.MoveFloor(this, floor.guid, spawnPointId, 0);
    }

    /// <summary>
    /// Loads the stage if needed and moves this player alone to its first floor.
    /// </summary>
    public void RequestMoveStage(string stageName)
    {
        if (isServer)
        {
            LocalMoveStage(stageName);
        }
        else
        {
            CmdMoveStage(stageName);
        }
    }

    [Command]
    private void CmdMoveStage(string stageName)
    {
        LocalMoveStage(stageName);
    }

    [Server]
    private void LocalMoveStage(string stageName)
    {
        DungeonManager dungeon = DungeonManager.Instance;
        if (!dungeon)
        {
            return;
        }

        string headGuid = SaveManager.CurrentRun.GetString($"StageHead_{stageName}", "");
        if (string.IsNullOrEmpty(headGuid) || !dungeon.generatedFloors.ContainsKey(headGuid))
        {
            dungeon.LoadStage(stageName);
            headGuid = SaveManager.CurrentRun.GetString($"StageHead_{stageName}", "");
        }

        if (string.IsNullOrEmpty(headGuid))
        {
            Debug.LogError($"Stage {stageName} has no first floor");
            return;
        }

        StageEntity stage = dungeon.FindStage(stageName);
        int loadingScreen = stage ? stage.stageLoadingScreenIdx : 0;

        dungeon.MoveFloor(this, headGuid, "FLOORSTARTING", loadingScreen, true, true, false, true);
    }
    #endregion

    #region Reroll Dice
    private void HookRerollDice(int oldValue, int newValue)
    {
        OnRerollDiceValueChangedClientside?.Invoke(newValue);
    }

    /// <summary>
    /// Adds dice (a negative amount spends them); the count never goes below zero.
    /// </summary>
    public void AddDice(int amount)
    {
        if (isServer)
        {
            NetworkrerollDice = Mathf.Max(0, rerollDice + amount);
        }
        else
        {
            CmdAddDice(amount);
        }
    }

    [Command]
    private void CmdAddDice(int amount)
    {
        NetworkrerollDice = Mathf.Max(0, rerollDice + amount);
    }

    /// <summary>
    /// Raises the dice a run starts with, and gives the added dice now.
    /// </summary>
    public void AddMaxDice(int amount)
    {
        if (isServer)
        {
            LocalAddMaxDice(amount);
        }
        else
        {
            CmdAddMaxDice(amount);
        }
    }

    [Command]
    private void CmdAddMaxDice(int amount)
    {
        LocalAddMaxDice(amount);
    }

    [Server]
    private void LocalAddMaxDice(int amount)
    {
        NetworkmaxRerollDice = Mathf.Max(0, maxRerollDice + amount);
        NetworkrerollDice = Mathf.Max(0, rerollDice + amount);
    }

    /// <summary>
    /// Spawns a die pickup that flies to this player after the delay. It adds amount dice when
    /// picked up, so amount 0 only shows a die already given.
    /// </summary>
    public void RequestCreateDice(int amount, float delay)
    {
        if (isServer)
        {
            StartCoroutine(CreateDiceCoroutine(amount, delay));
        }
        else
        {
            CmdCreateDice(amount, delay);
        }
    }

    [Command]
    private void CmdCreateDice(int amount, float delay)
    {
        StartCoroutine(CreateDiceCoroutine(amount, delay));
    }

    private IEnumerator CreateDiceCoroutine(int amount, float delay)
    {
        if (delay > 0f)
        {
            yield return new WaitForSeconds(delay);
        }

        GameObject dicePrefab = Resources.Load<GameObject>("Dice");
        if (!dicePrefab)
        {
            yield break;
        }

        GameObject go = Instantiate(dicePrefab, transform.position + new Vector3(0, 0.125f), Quaternion.identity);
        Dice dice = go.GetComponent<Dice>();
        if (dice)
        {
            dice.target = this;
            dice.amount = amount;
            dice.AddPhysicalForce(UnityEngine.Random.insideUnitCircle * 5.4f, UnityEngine.Random.Range(6f, 11f));
        }

        NetworkServer.Spawn(go, connectionToClient);
    }
    #endregion

    #region Sephirite Reward
    public void AcquireSephiriteReward(Sephirite sephirite)
    {
        AcquireSephiriteReward(sephirite, null);
    }

    /// <summary>
    /// Opens the reward panel of a sephirite on the owner's screen; levelController is set when
    /// the sephirite is a level-up reward.
    /// </summary>
    public void AcquireSephiriteReward(Sephirite sephirite, LevelController levelController)
    {
        if (!sephirite)
        {
            return;
        }

        if (isOwned)
        {
            OpenSephiriteReward(sephirite, levelController);
        }
        else if (isServer)
        {
            TargetAcquireSephiriteReward(connectionToClient, sephirite, levelController != null);
        }
    }

    [TargetRpc]
    private void TargetAcquireSephiriteReward(NetworkConnectionToClient conn, Sephirite sephirite, bool isLevelUpReward)
    {
        OpenSephiriteReward(sephirite, isLevelUpReward ? GetComponent<LevelController>() : null);
    }

    private void OpenSephiriteReward(Sephirite sephirite, LevelController levelController)
    {
        if (!sephirite || !UIManager.Instance)
        {
            return;
        }

        UI_SephiriteRewardPanel panel = UIManager.Instance.GetElement<UI_SephiriteRewardPanel>();
        if (panel.IsOpened)
        {
            return;
        }

        panel.SetSephirite(sephirite, this, levelController);
        panel.Open();
    }

    /// <summary>
    /// Takes reward elementIdx of the sephirite into the inventory at pos (anywhere when pos is
    /// -1, -1); elementIdx -1 takes nothing. The sephirite is used up either way.
    /// </summary>
    public void SelectSephiriteReward(Sephirite sephirite, int elementIdx, ItemPosition pos)
    {
        if (isServer)
        {
            LocalSelectSephiriteReward(sephirite, elementIdx, pos);
        }
        else
        {
            CmdSelectSephiriteReward(sephirite, elementIdx, pos);
        }
    }

    [Command]
    private void CmdSelectSephiriteReward(Sephirite sephirite, int elementIdx, ItemPosition pos)
    {
        LocalSelectSephiriteReward(sephirite, elementIdx, pos);
    }

    [Server]
    private void LocalSelectSephiriteReward(Sephirite sephirite, int elementIdx, ItemPosition pos)
    {
        if (!sephirite || sephirite.isAcquired)
        {
            return;
        }

        if (elementIdx >= 0 && elementIdx < sephirite.Rewards.Count && Inventory)
        {
            SephiriteRewardMetadata reward = sephirite.Rewards[elementIdx];
            ItemMetadata item = new ItemMetadata(reward.instanceID, reward.entityID, 1);

            if (pos.x >= 0 && pos.y >= 0)
            {
                Inventory.AddItemAtPosition(item, pos, sephirite.rotation, true, true);
            }
            else
            {
                Inventory.AddItem(item, sephirite.rotation, true, true);
            }
        }

        FinishSephiriteReward(sephirite);
    }

    /// <summary>
    /// Same as SelectSephiriteReward, with the reward put into sub bag slot subBagX.
    /// </summary>
    public void SelectSephiriteRewardToSubBag(Sephirite sephirite, int elementIdx, sbyte subBagX)
    {
        if (isServer)
        {
            LocalSelectSephiriteRewardToSubBag(sephirite, elementIdx, subBagX);
        }
        else
        {
            CmdSelectSephiriteRewardToSubBag(sephirite, elementIdx, subBagX);
        }
    }

    [Command]
    private void CmdSelectSephiriteRewardToSubBag(Sephirite sephirite, int elementIdx, sbyte subBagX)
    {
        LocalSelectSephiriteRewardToSubBag(sephirite, elementIdx, subBagX);
    }

    [Server]
    private void LocalSelectSephiriteRewardToSubBag(Sephirite sephirite, int elementIdx, sbyte subBagX)
    {
        if (!sephirite || sephirite.isAcquired)
        {
            return;
        }

        if (elementIdx >= 0 && elementIdx < sephirite.Rewards.Count && Inventory)
        {
            SephiriteRewardMetadata reward = sephirite.Rewards[elementIdx];
            Inventory.ServerAddItemToSubBag(new ItemMetadata(reward.instanceID, reward.entityID, 1), subBagX, true, true);
        }

        FinishSephiriteReward(sephirite);
    }

    /// <summary>
    /// Removes a used sephirite; the owner's panel then shows the next level-up reward, or closes
    /// when none is left.
    /// </summary>
    [Server]
    private void FinishSephiriteReward(Sephirite sephirite)
    {
        Sephirite next = null;

        if (TryGetComponent(out LevelController levelController))
        {
            levelController.levelUpQueue.Remove(sephirite);

            if (levelController.levelUpQueue.Count > 0)
            {
                next = levelController.levelUpQueue[0];
                if (next && !next.isGenerated)
                {
                    next.GenerateItems(gameObject);
                }
            }
        }

        sephirite.AcquireAndDestroy();

        TargetSephiriteUIReopen(connectionToClient, next);
    }

    [TargetRpc]
    private void TargetSephiriteUIReopen(NetworkConnectionToClient conn, Sephirite next)
    {
        OnSephiriteUIReopenlientside?.Invoke(next);
    }
    #endregion

    #region Passive
    public int GetPassiveStat(ulong id)
    {
        return passiveStats.TryGetValue(id, out int point) ? point : 0;
    }

    private int GetUsedPassivePoint()
    {
        int used = 0;
        foreach (var pair in passiveStats)
        {
            used += pair.Value;
        }

        return used;
    }

    /// <summary>
    /// Adds points to a passive (a negative amount takes them back). The total never goes past
    /// maxPassivePoint, and the owner hears a perk unlock when a perk level is reached.
    /// </summary>
    [Command]
    public void CmdAddPassiveStat(ulong id, int amount)
    {
        int before = GetPassiveStat(id);
        int after = Mathf.Max(0, before + amount);
        int left = maxPassivePoint - GetUsedPassivePoint();

        if (after - before > left)
        {
            after = before + Mathf.Max(0, left);
        }

        if (after == before)
        {
            return;
        }

        SetPassivePointOnServer(id, after);

        if (ReachesPerk(before, after, PerkPointLv5) || ReachesPerk(before, after, PerkPointLv10) || ReachesPerk(before, after, PerkPointLv20))
        {
            TargetPassivePerkActivated(connectionToClient);
        }
    }

    private static bool ReachesPerk(int before, int after, int perkPoint)
    {
        return before < perkPoint && after >= perkPoint;
    }

    [TargetRpc]
    private void TargetPassivePerkActivated(NetworkConnectionToClient conn)
    {
        OnPassivePerkActivatedClientside?.Invoke();
    }

    [Command]
    public void CmdResetPassiveStat()
    {
        ResetPassiveStatOnServer();
    }

    [Command]
    public void CmdLoadPassiveStat(PassiveStatSaveData[] data)
    {
        LoadPassiveStatOnServer(data);
    }

    [Server]
    private void ResetPassiveStatOnServer()
    {
        foreach (ulong id in new List<ulong>(passiveStats.Keys))
        {
            SetPassivePointOnServer(id, 0);
        }
    }

    /// <summary>
    /// Sets saved passive points, in order, as far as maxPassivePoint allows.
    /// </summary>
    [Server]
    public void LoadPassiveStatOnServer(PassiveStatSaveData[] data)
    {
        if (data == null)
        {
            return;
        }

        foreach (PassiveStatSaveData entry in data)
        {
            int current = GetPassiveStat(entry.id);
            int left = maxPassivePoint - (GetUsedPassivePoint() - current);
            int point = Mathf.Clamp(entry.point, 0, Mathf.Max(0, left));

            SetPassivePointOnServer(entry.id, point);
        }
    }

    /// <summary>
    /// Replaces a passive's applied stats and perks with those of the new point count: each of
    /// its stats times the points, and the perk objects of the levels reached.
    /// </summary>
    [Server]
    private void SetPassivePointOnServer(ulong id, int point)
    {
        if (passiveStatusInstancesServerside.TryGetValue(id, out var oldStatuses))
        {
            foreach (StatusInstance status in oldStatuses)
            {
                status.RemoveStatus();
                status.ClearTarget();
            }
            passiveStatusInstancesServerside.Remove(id);
        }

        if (passivePerkInstancesServerside.TryGetValue(id, out var oldPerks))
        {
            foreach (GameObject perk in oldPerks)
            {
                if (perk)
                {
                    if (perk.GetComponent<NetworkIdentity>())
                        NetworkServer.Destroy(perk);
                    else
                        Destroy(perk);
                }
            }
            passivePerkInstancesServerside.Remove(id);
        }

        if (point <= 0)
        {
            passiveStats.Remove(id);
            return;
        }

        passiveStats[id] = point;

        PassiveEntity passive = PassiveDatabase.Find(id);
        if (passive == null)
        {
            return;
        }

        var statuses = new List<StatusInstance>();
        foreach (var statusData in passive.addStats)
        {
            StatusInstance status = StatusDatabase.CreateStatusEntity(statusData);
            if (status != null)
            {
                status.SetValue(status.Value * point);
                status.SetTarget(this);
                status.ApplyStatus(true);
                statuses.Add(status);
            }
        }
        passiveStatusInstancesServerside[id] = statuses;

        var perks = new List<GameObject>();
        if (point >= PerkPointLv5) SpawnPassivePerk(passive.lv5PerkPrefab, perks);
        if (point >= PerkPointLv10) SpawnPassivePerk(passive.lv10PerkPrefab, perks);
        if (point >= PerkPointLv20) SpawnPassivePerk(passive.lv20PerkPrefab, perks);
        passivePerkInstancesServerside[id] = perks;
    }

    [Server]
    private void SpawnPassivePerk(GameObject perkPrefab, List<GameObject> perks)
    {
        if (!perkPrefab)
        {
            return;
        }

        GameObject perk = Instantiate(perkPrefab, transform.position, Quaternion.identity, transform);
        if (perk.GetComponent<NetworkIdentity>())
        {
            NetworkServer.Spawn(perk, connectionToClient);
        }
        perks.Add(perk);
    }

    /// <summary>
    /// Writes the points of every passive to the profile, and saves it unless ignoreSave is set.
    /// </summary>
    public void SavePassiveStat(bool ignoreSave)
    {
        foreach (PassiveEntity passive in PassiveDatabase.GetAll())
        {
            SaveManager.Current.SetInt("PassivePoint_" + passive.id.ToString(), GetPassiveStat(passive.id));
        }

        if (!ignoreSave)
        {
            SaveManager.Save(true, false);
        }
    }
    #endregion

    #region Hard Mode Reward
    [Command]
    public void CmdReceiveHardModeReward(string guid)
    {
        ServerReceiveHardModeReward(guid);
    }

    /// <summary>
    /// Grants a hard mode reward once: passive points, or a status ("ID/value") kept on the player.
    /// </summary>
    [Server]
    public void ServerReceiveHardModeReward(string guid)
    {
        if (string.IsNullOrEmpty(guid) || !receivedHardModeRewardsServerside.Add(guid))
        {
            return;
        }

        foreach (var reward in HardModeDatebase.FindAllReward())
        {
            if (reward == null || reward.guid != guid)
            {
                continue;
            }

            if ((int)reward.rewardType == (int)EHardModeRewardType.PassivePoint)
            {
                NetworkmaxPassivePoint = maxPassivePoint + reward.rewardPassivePoint;
            }
            else if ((int)reward.rewardType == (int)EHardModeRewardType.StatueInstance)
            {
                StatusInstance status = StatusDatabase.CreateStatusEntity(reward.status);
                if (status != null)
                {
                    AddOrphanedStatusInstance(status);
                }
            }

            break;
        }
    }
    #endregion
}
