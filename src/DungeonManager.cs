/*
 * Coordinates one networked dungeon run. The server builds stages of floors from seeded random
 * generators and writes them to the run save. It creates floor objects when a player heads for
 * one, and moves players through a queue of travel transactions that Update completes once the
 * floor has generated. It then destroys floors nobody occupies. Around this it runs a round in
 * which clients confirm they may enter, keeps synced per-item tables, ticks flame areas on every
 * peer, chains lightning and relays chat, faction changes and lobby rejoins. LoadDungeon has to
 * run before any stage loads, because it sets raceId and seeds the generator that stage generation
 * draws from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMOD.Studio;
using FMODUnity;
using Febucci.UI.Core;
using HeathenEngineering.SteamworksIntegration;
using API = HeathenEngineering.SteamworksIntegration.API;
using Mirror;
using Newtonsoft.Json;
using Steamworks;
using UnityEngine;
using UnityEngine.Playables;
using System.Runtime.InteropServices;
using Random = UnityEngine.Random;

/// <summary>
/// Network behaviour kept across scene loads and reached through Instance. The static helpers
/// IsTabletRotatable and GetItemName return their default values when no instance exists.
/// </summary>
public class DungeonManager : NetworkBehaviour
{
    /// <summary>
    /// With both FullReleasePhase and EAPhase at 5, IsFullReleasePhase evaluates to true.
    /// </summary>
    public const int FullReleasePhase = 5;
    /// <summary>채팅 한 번에 허용될 최대 문자 수.</summary>
    public const int ChatMessageMaxLength = 120;

    public static readonly int EAPhase = 5;
    /// <summary>
    /// Awake assigns it, so the most recently awakened manager wins. The static accessors check it
    /// before reading the synced override tables.
    /// </summary>
    public static DungeonManager Instance { get; private set; } = null;

    /// <summary>
    /// Save throttle. An arrival that saves clears it, and Update sets it back when
    /// saveAllowedTimer fires, so further arrivals in that window skip SaveManager.Save.
    /// </summary>
    public bool isSaveAllowed = true;
    private Timer saveAllowedTimer = new Timer(1f);

    /// <summary>
    /// Fraction of a day, kept at or below 1 by SetTime. Each synced change is pushed into the
    /// sun-and-moon cycle on clients through the hook.
    /// </summary>
    [Header("Time In World")] 
    [SyncVar(hook = nameof(HandleTimeInWorld))] 
    public float timeInWorld = 0.5f;

    /// <summary>
    /// Clients apply each change through HookWeatherState. LoadDungeon resets it to None at the
    /// start of every run.
    /// </summary>
    [SyncVar(hook = nameof(HookWeatherState))]
    public EWeatherState currentWeatherInSession;

    /// <summary>
    /// Passed unchanged to every StageEntity.GenerateStage call, for the lobby in LoadDungeon and
    /// for later stages in LocalLoadStage.
    /// </summary>
    private string bossGenerateParameter = "";
    /// <summary>
    /// Spawners that voted to skip. LocalSkipVote keeps the entries unique, and ClearBossSkipVote
    /// empties the list on the server.
    /// </summary>
    public readonly SyncList<PlayerSpawner> bossSkipVoteList = new SyncList<PlayerSpawner>();

    /// <summary>
    /// Run seed read from the save in LoadDungeon. It seeds playerSeedRand, stageSeedRand and the
    /// traveler shuffle, so one seed reproduces the same stage seeds and the same traveler order.
    /// </summary>
    [SyncVar] public int DestinySeed = -1;

    [Header("Host")] [SyncVar] public string hostName = "";

    [SyncVar] public int victoryType;

    /// <summary>
    /// The setter goes through Mirror's GeneratedSyncVarSetter with dirty bit 16 (bit 4), which
    /// marks the new value for synchronisation.
    /// </summary>
    public int NetworkvictoryType
    {
        get => victoryType;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref victoryType, 16uL, null);
    }

    [SyncVar] public bool isGiveUpRun;

    /// <summary>
    /// Same pattern as NetworkvictoryType, with dirty bit 32 (bit 5).
    /// </summary>
    public bool NetworkisGiveUpRun
    {
        get => isGiveUpRun;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isGiveUpRun, 32uL, null);
    }

    /// <summary>
    /// LoadDungeon resets it to false. The per-player session choices that Update reads when a
    /// leave request completes live on PlayerSpawner and on the local data storage.
    /// </summary>
    [SyncVar] public bool goToEachOtherSessionOnGameOver = false;

    /// <summary>
    /// Seeded with DestinySeed in LoadDungeon and exposed publicly.
    /// </summary>
    public System.Random playerSeedRand;
    /// <summary>
    /// One value is drawn per generated stage, for the lobby and in LocalLoadStage. A resumed run
    /// draws one value per saved stage, so the next new stage gets the seed it would have had
    /// without the reload.
    /// </summary>
    private System.Random stageSeedRand;

    /// <summary>
    /// The hook refreshes the cached _race on each peer whenever the synced id changes.
    /// </summary>
    [Header("Dungeon")] [SyncVar(hook = nameof(HandleRaceIdChanged))]
    public int raceId = -1;

    /// <summary>
    /// False until the first LoadStageAndMove of a run, where it gates the one-off starting setup.
    /// On resume it is restored from the RunStarted save flag.
    /// </summary>
    [SyncVar]
    public bool isRunStarted = false;

    /// <summary>
    /// Stage names in generation order. Index i matches save key StageName{i} and the order stored
    /// in stageProgress. Whether a name is present is the duplicate guard in LocalLoadStage.
    /// </summary>
    public readonly SyncList<string> sortedStages = new SyncList<string>();

    /// <summary>
    /// Maps a stage name to its zero-based generation order: the lobby is 0, the next loaded stage
    /// 1, and so on. GetHardModeDefense and GetStageProgressAtPosition read it.
    /// </summary>
    public Dictionary<string, int> stageProgress = new Dictionary<string, int>();
    /// <summary>
    /// Every generated floor, keyed by guid and synced to clients. AddToGeneratedFloor also writes
    /// each entry to the run save as Floor{n}.
    /// </summary>
    public readonly SyncDictionary<string, FloorData> generatedFloors = new SyncDictionary<string, FloorData>();

    /// <summary>
    /// First floor of each stage, keyed by the stage name as it was requested. LoadStageAndMove
    /// moves the group there. On resume it is rebuilt from the StageHead_ keys.
    /// </summary>
    private Dictionary<string, FloorData> eachStageHeads =
        new Dictionary<string, FloorData>();

    /// <summary>
    ///     가비지 플로어 해제 카운터. 0 : 누군가 층에 있음, 1 이상 : 릴리즈
    /// </summary>
    [Header("Dungeon")] public Dictionary<string, int> dungeonReleaseCounter = new Dictionary<string, int>();

    /// <summary>
    /// Next order index to hand out. LoadDungeon resets it, and on resume sets it to the saved
    /// stage count.
    /// </summary>
    private int stageOrder = 0;

    /// <summary>
    /// Set by RequestLeaveOnHost. Update then waits up to REQUEST_LEAVE_TIMEOUT seconds for every
    /// spawner to be readyToLeave before restarting the game.
    /// </summary>
    public bool requestLeaveOnHost;
    private float requestLeaveTimer;
    private const float REQUEST_LEAVE_TIMEOUT = 25f;

    /// <summary>
    /// Server-written values synced to clients. This class sets IsInDungeon, ChapterNum,
    /// PocketDimensionPercent and RedMerchant. The whole table goes into the run save and comes
    /// back from it.
    /// </summary>
    [Header("Dungeon Environment")]
    public readonly SyncDictionary<string, int> dungeonEnvironment = new SyncDictionary<string, int>();
    
    /// <summary>
    /// LoadDungeon fills these from KeywordDatabase's constant tables and adds two derived
    /// adaptive-drop entries, so clients read the server's values.
    /// </summary>
    [Header("Session Const Value")]
    public readonly SyncDictionary<string, int> constValueDictionary = new SyncDictionary<string, int>();
    public readonly SyncDictionary<string, float> constFloatValueDictionary = new SyncDictionary<string, float>();

    /// <summary>
    /// Client play timer. Update adds frame time while countPlayedRealtimeClientside is true.
    /// RpcRunStart switches it on and zeroes the time only on the run's first start.
    /// </summary>
    [Header("Time")] public bool countPlayedRealtimeClientside;
    public float playedRealtimeClientside;

    /// <summary>
    /// Maps a shard key to its chosen level. CalculateCurrentHardModePoints sums each shard's
    /// per-level step costs up to that level.
    /// </summary>
    [Header("HardMode Environment")] public readonly SyncDictionary<string, int> hardModeShardLevels = new SyncDictionary<string, int>();
    /// <summary>
    /// Hard mode effects by key. This class reads PLATEARMOR, ALLBOSS, DECLINE and MINDBURDEN.
    /// </summary>
    public readonly SyncDictionary<string, int> hardModeEnvironment = new SyncDictionary<string, int>();

    private RaceEntity _race;

    /// <summary>
    /// Maps a player's netId to the guid of the floor they last arrived on. It is set when a travel
    /// completes and removed on disconnect. ReleaseUnusedFloors reads it to keep occupied floors
    /// alive.
    /// </summary>
    [Header("Floor Allocation")] public readonly SyncDictionary<uint, string> eachPlayersPosition = new SyncDictionary<uint, string>();
    /// <summary>
    /// Pending moves, walked back to front in the server's Update. An entry leaves the list when
    /// its avatar is destroyed, or when its wait elapses on a floor that has generated.
    /// </summary>
    private List<TravelingTransaction> travelingTransactions = new List<TravelingTransaction>();

    /// <summary>
    /// One queued move: the target floor, the spawn choice and the flags passed to MoveFloor.
    /// prepared records that ServerPrepareTravel has already run for it.
    /// </summary>
    class TravelingTransaction
    {
        public PlayerAvatar avatar;
        public string floorGuid;
        public bool prepared = false;
        public bool keepPrevFloor = false;
        public bool randomPosition = false;
        public Vector3? overridePosition;
        public string spawnPoint = "";
        /// <summary>
        /// Base delay counted after the floor has generated. LocalMoveFloor adds 3 or 4 to its time
        /// when a loading screen is shown.
        /// </summary>
        public Timer waitTimer = new Timer(1f);
        public bool recordHistory = true;
        public bool allowSave = true;
    }

    /// <summary>
    /// Inspector list of traveler groups. LoadDungeon copies it into travelerTable, shuffles the
    /// copy with DestinySeed and keeps two groups.
    /// </summary>
    [Header("Travelers")]
    /// <summary>
    /// 여행자 생성 순서
    /// </summary>
    public TravelersGroup[] travelers = new TravelersGroup[0];
    /// <summary>
    /// This run's draw order of traveler groups, holding at most two entries after LoadDungeon.
    /// SpawnTravelers indexes it with lastMetTravelerIdx.
    /// </summary>
    private List<TravelersGroup> travelerTable = new List<TravelersGroup>();
    
    /// <summary>
    /// Index of the last group drawn, or -1 before any draw. It is saved as LastMetTravelerIdx on
    /// owned arrivals once the run has started, and restored on resume.
    /// </summary>
    private int lastMetTravelerIdx = -1;
    
    public bool loadingScreen = false;
    public static bool IsFullReleasePhase => EAPhase >= FullReleasePhase;

    public LocalizedString protectionOfRationalTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_ProtectionOfRational");
    public LocalizedString protectionOfRationalBrokenTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_ProtectionOfRationalBroken");
    
    [Header("Protection Of Reason")] public EventReference protectionOfRationalSoundEvent;
    public EventReference breakProtectionSoundEvent;
    public GameObject breakProtectionFxPrefab;
    public GameObject protectionOfRationalFxPrefab;
    public RectTransform protectionOfRationalImagePrefab;
    public RectTransform protectionOfRationalTextPrefab;
    public RectTransform protectionOfRationalBrokenImagePrefab;
    public RectTransform protectionOfRationalBrokenTextPrefab;
    /// <summary>
    /// Counts shield activations seen by this client only. RpcActivateShieldOfReason shows the
    /// tutorial from the third activation on.
    /// </summary>
    private int protectionOfRationalTutorialCounter = 0;
    /// <summary>
    /// Server-side hit count per unit for the shield of reason. BreakShieldOfReason raises it up to
    /// max, after which it reports the shield as broken.
    /// </summary>
    public Dictionary<UnitAvatar, int> protectionOfRationalTable = new Dictionary<UnitAvatar, int>();

    [Header("Faction Hostile Change")]
    public CharacterBuff crimeDebuff;
    public LocalizedString factionHostileChangeMessage = new LocalizedString("SystemMessage_FactionHostileChange");
    public LocalizedString factionHostileChangeMessage_Merchant = new LocalizedString("SystemMessage_MerchantsHostile");
    public LocalizedString factionHostileChangeMessage_Wanderer = new LocalizedString("SystemMessage_WanderersHostile");
    /// <summary>
    /// Limits the wanderers-hostile message to one per scene. MoveTogether, host arrivals in Update
    /// and MoveFloor with syncSceneUnits clear it.
    /// </summary>
    private bool wanderersHostileNotified = false;

    [Header("Chain Lightning")]
    public GameObject chainLightningLineFxPrefab;
    public GameObject chainLightningEndPointFxPrefab;
    public EventReference chainLightningSoundEvent;

    /// <summary>
    /// While this is 1, client Update joins or leaves the Steam lobby on each rejoinLobbyTimer
    /// period. LoadStageAndMove sets it back to 0.
    /// </summary>
    [Header("Lobby")]
    [SyncVar] public int lobbyCreatedPhase;

    /// <summary>
    /// Synced setter for lobbyCreatedPhase, using dirty bit 512 (bit 9).
    /// </summary>
    public int NetworklobbyCreatedPhase
    {
        get => lobbyCreatedPhase;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref lobbyCreatedPhase, 512uL, null);
    }

    /// <summary>
    /// Steam lobby id clients should join while lobbyCreatedPhase is 1. A value of 0 tells them to
    /// leave any lobby they are in.
    /// </summary>
    [SyncVar] public ulong lobbyCreatedSteamId;

    /// <summary>
    /// Synced setter for lobbyCreatedSteamId, using dirty bit 1024 (bit 10).
    /// </summary>
    public ulong NetworklobbyCreatedSteamId
    {
        get => lobbyCreatedSteamId;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref lobbyCreatedSteamId, 1024uL, null);
    }

    /// <summary>
    ///     서버에서 발행한 아이템 고유 ID 목록
    /// </summary>
    [Header("Issued Instance ID")]
    private HashSet<int> issuedInstanceID = new HashSet<int>();

    /// <summary>
    /// Paces the lobby check in Update. It is created with 1f.
    /// </summary>
    private Timer rejoinLobbyTimer = new Timer(1f);

    /// <summary>
    /// Spawned appearance instances keyed by prefab name. OnStartServer fills it, and
    /// FindApperanceData reads it.
    /// </summary>
    public Dictionary<string, AvatarSpawn_Apperance> spawnApperances = new Dictionary<string, AvatarSpawn_Apperance>();

    /// <summary>
    /// Per-item text values keyed "instanceId/purpose". Entries include the enchant count, the
    /// bound player index, the ownership restriction and the destructible mark. The table is synced
    /// so any peer can read it through GetGlobalItemStatValue.
    /// </summary>
    public readonly SyncDictionary<string, string> globalItemStatTable = new SyncDictionary<string, string>();

    [Header("Flame Ground")]
    public GameObject elementalGroundFireFxPrefab;
    public GameObject elementalGroundFireFadeFxPrefab;

    /// <summary>
    /// Maps a grid cell to the net count of flame areas drawn over it. The cell shows flames while
    /// the count is above 0.
    /// </summary>
    public Dictionary<Vector2Int, int> flameGroundHash = new Dictionary<Vector2Int, int>();
    private SingleObjectPoolingFactory<FlameGroundFx> flameGroundFxPool = new SingleObjectPoolingFactory<FlameGroundFx>();
    private SingleObjectPoolingFactory<FlameGroundFadeFx> flameGroundFadeFxPool = new SingleObjectPoolingFactory<FlameGroundFadeFx>();
    /// <summary>
    /// Maps a cell to the flame effect shown there, so overlapping areas share a single effect per
    /// cell.
    /// </summary>
    private Dictionary<Vector2Int, FlameGroundFx> flameFx = new Dictionary<Vector2Int, FlameGroundFx>();

    /// <summary>
    /// Flame areas on this peer. Each peer gets the same areas through RpcCreateFlameGround and
    /// ticks them in Update, but only the server applies damage.
    /// </summary>
    private List<FlameArea> currentFlameAreas = new List<FlameArea>();
    /// <summary>
    /// Each time it fires, every area loses one tick. It is created with 0.25f.
    /// </summary>
    private Timer flameGroundTickTimer = new Timer(0.25f);

    /// <summary>
    /// Reused buffers for the flame tick: at most ten bodies per area cast, and at most ten
    /// distinct damage targets per tick across all areas.
    /// </summary>
    private TopdownRigidbody[] rigidbodies = new TopdownRigidbody[10];
    private FlameAreaDamageRequest[] requests = new FlameAreaDamageRequest[10];

    /// <summary>
    /// One burning ellipse centred at position, with a lifetime counted in flame ticks rather than
    /// seconds.
    /// </summary>
    private class FlameArea
    {
        public UnitAvatar owner;
        public int TickDuration { get; private set; }
        public Vector2 position;
        public float radius;

        public FlameArea(UnitAvatar owner, Vector2 position, float radius, int tickDuration)
        {
            this.owner = owner;
            this.position = position;
            this.radius = radius;
            TickDuration = tickDuration;
        }

        /// <summary>
        /// Counts down one tick and reports expiry. An area made with tickDuration 3 expires on its
        /// third tick; one made with 0 or 1 expires on its first.
        /// </summary>
        public bool UseTick()
        {
            TickDuration--;
            return TickDuration <= 0;
        }
    }

    /// <summary>
    /// Pairs a flame owner with a target for the damage pass. Awake creates the instances once and
    /// each tick overwrites them.
    /// </summary>
    private class FlameAreaDamageRequest
    {
        public UnitAvatar owner;
        public CombatBehaviour hitTarget;
    }

    public enum EWeatherState
    {
        None = 0,
        Rain = 1,
        Snow = 2,
    }

    [Header("Messages")]
    public LocalizedString multiplayerMessage_Leave = new LocalizedString("MultiplayerMessage_Leave");
    public LocalizedString multiplayerMessage_Choice = new LocalizedString("MultiplayerMessage_Choice");
    public LocalizedString message_Chintamani = new LocalizedString("UI_SystemMessage_Leave");

    [Header("Override Item")]
    public readonly SyncDictionary<int, bool> overrideTabletRotatable = new SyncDictionary<int, bool>();
    public readonly SyncDictionary<int, string> overrideItemName = new SyncDictionary<int, string>();
    
    [Header("Custom Tablet")]
    public readonly SyncDictionary<int, string> customTabletConditionQuery = new SyncDictionary<int, string>();
    public readonly SyncDictionary<int, string> customTabletQuery = new SyncDictionary<int, string>();

    /// <summary>
    /// State of one CanEnterDungeon round: whether it is open, its number, the remaining time, the
    /// caller's callback, the connection ids expected to answer, their answers and any reported
    /// quest node ids.
    /// </summary>
    private bool validateProgressWaiting;
    private int validateProgressRound;
    private float validateProgressTimer;
    private const float VALIDATE_PROGRESS_TIMEOUT = 5f;
    private Action<bool, Dictionary<int, List<string>>> validateProgressCallback;
    private readonly HashSet<int> validateProgressExpected = new HashSet<int>();
    private Dictionary<int, bool> validateProgressResults = new Dictionary<int, bool>();
    private Dictionary<int, List<string>> allClientsQuestNodeID = new Dictionary<int, List<string>>();

    /// <summary>
    /// Number of hits a unit's shield of reason takes before it breaks.
    /// </summary>
    private const int max = 4;
    /// <summary>
    /// Static overlap buffer shared by all chain-lightning searches, so only the first 15 colliders
    /// found are considered.
    /// </summary>
    private static Collider2D[] chainLightningHits = new Collider2D[15];

    public string BossGenerateParameter
    {
        get => bossGenerateParameter;
        set => bossGenerateParameter = value;
    }

    /// <summary>
    /// Recaches the race whenever the synced id changes.
    /// </summary>
    private void HandleRaceIdChanged(int oldValue, int newValue)
    {
        _race = RaceDatabase.FindById(newValue);
    }

    /// <summary>
    /// Returns the cached race, or looks it up by raceId when the cache is empty. Code that runs
    /// before the hook has fired still gets a race.
    /// </summary>
    public RaceEntity Race
    {
        get
        {
            if (!_race)
            {
                _race = RaceDatabase.FindById(raceId);
            }

            return _race;
        }
    }

    #region 하드모드 / 스테이지 스탯

    /// <summary>
    /// For each chosen shard, sums the step costs of levels 0 up to its level minus one. A shard at
    /// level 3 with steps {1, 2, 3} adds 6. Keys the database does not know add nothing.
    /// </summary>
    public int CalculateCurrentHardModePoints()
    {
        int points = 0;
        foreach (var pair in hardModeShardLevels)
        {
            HardModeShardEntity shard = HardModeDatebase.Find(pair.Key);
            if (shard != null)
            {
                for (int level = 0; level < pair.Value; level++)
                {
                    points += shard.stepIncreasePerLevel[level];
                }
            }
        }

        return points;
    }

    /// <summary>
    /// Extra defense from PLATEARMOR equals level times (stage progress minus one). Level 2 on a
    /// stage with progress 3 gives 4, and progress 1 gives 0. Without PLATEARMOR, or for an unknown
    /// stage, the result is 0.
    /// </summary>
    public int GetHardModeDefense(string stageName)
    {
        int defense = 0;
        if (hardModeEnvironment.TryGetValue("PLATEARMOR", out var plateArmorLevel))
        {
            int progress = GetStageProgress(stageName);
            if (progress != -1)
            {
                int plateArmor = plateArmorLevel * (progress - 1);
                defense += plateArmor;
                Debug.Log($"Stage progress: {progress}, Plate Armor: {plateArmor}");
            }
        }

        return defense;
    }

    /// <summary>
    /// FloorAlloc places floors at globalX*500, globalY*500, so a 250-unit half-width box around a
    /// floor's origin picks the floor whose cell holds the point. The first floor in range decides.
    /// If it lacks server data or recorded progress the result is -1, and no other floor is
    /// checked.
    /// </summary>
    public int GetStageProgressAtPosition(Vector3 worldPosition)
    {
        foreach (var floor in FloorGenerator.FloorGenerators)
        {
            if (floor)
            {
                var delta = floor.transform.position - worldPosition;
                if (Mathf.Abs(delta.x) <= 250f && Mathf.Abs(delta.y) <= 250f)
                {
                    FloorData data = floor.DataOnServer;
                    if (data != null && !string.IsNullOrEmpty(data.stageName) && stageProgress.TryGetValue(data.stageName, out var progress))
                    {
                        return progress;
                    }

                    return -1;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Uses the same floor lookup as GetStageProgressAtPosition. All three outputs stay 0 when no
    /// floor is in range, the floor has no data, or its stage is unknown. Defense also adds the
    /// hard mode plate armor for that stage.
    /// </summary>
    public void GetStageStatBonusAtPosition(Vector3 worldPosition, out int additionalHP, out int additionalAtk, out int additionalDefense)
    {
        additionalHP = 0;
        additionalAtk = 0;
        additionalDefense = 0;
        foreach (var floor in FloorGenerator.FloorGenerators)
        {
            if (floor)
            {
                var delta = floor.transform.position - worldPosition;
                if (Mathf.Abs(delta.x) <= 250f && Mathf.Abs(delta.y) <= 250f)
                {
                    FloorData data = floor.DataOnServer;
                    if (data == null || string.IsNullOrEmpty(data.stageName))
                    {
                        return;
                    }

                    StageEntity stage = FindStage(data.stageName);
                    if (stage)
                    {
                        additionalHP = stage.additionalHP;
                        additionalAtk = stage.additionalATK;
                        additionalDefense = stage.additionalDEF + GetHardModeDefense(stage.name);
                    }

                    return;
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// True from the moment the host's own avatar is queued in LocalMoveFloor until Update places
    /// it on the new floor.
    /// </summary>
    public bool IsHostTraveling { get; private set; }

    /// <summary>
    /// Compares the avatar's floor guid with the generated floor named MultiZone. Returns false for
    /// a null avatar or when no such floor exists.
    /// </summary>
    public bool IsInMultiZone(PlayerAvatar avatar)
    {
        if (avatar == null)
        {
            return false;
        }

        FloorData multiZone = FindFloorByName("MultiZone");
        if (multiZone != null && avatar.currentFloorGuid == multiZone.guid)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Draws until the value is not -1 and is new to issuedInstanceID. Add both tests and records
    /// the id, so a returned id is reserved for the rest of the run and saved with the session.
    /// </summary>
    public int GenerateInstanceID(System.Random rand)
    {
        int id;
        do
        {
            id = rand.Next();
        } while (id == -1 || !issuedInstanceID.Add(id));

        return id;
    }

    /// <summary>
    /// Returns null for a name OnStartServer did not spawn.
    /// </summary>
    public AvatarSpawn_Apperance FindApperanceData(string id)
    {
        if (spawnApperances.TryGetValue(id, out var apperance))
        {
            return apperance;
        }

        return null;
    }

    #region 아이템 글로벌 스탯

    /// <summary>
    /// Reads the stored enchant count, treating a missing or non-numeric value as 0, and stores one
    /// more. "5" becomes "6"; no entry becomes "1".
    /// </summary>
    [Server]
    public void EnchantOnServer(int instanceId)
    {
        string key = BuildGlobalItemStatKey(instanceId, "Enchant");
        int enchant = 0;
        if (globalItemStatTable.TryGetValue(key, out var value) && int.TryParse(value, out var parsed))
        {
            enchant += parsed;
        }

        globalItemStatTable[key] = (enchant + 1).ToString();
    }

    /// <summary>
    /// Lowers the stored enchant count, but not below 0. "1" becomes "0", and a missing entry is
    /// written as "0".
    /// </summary>
    [Server]
    public void DisenchantOnServer(int instanceId)
    {
        string key = BuildGlobalItemStatKey(instanceId, "Enchant");
        int enchant = 0;
        if (globalItemStatTable.TryGetValue(key, out var value) && int.TryParse(value, out var parsed))
        {
            enchant = parsed;
        }

        enchant--;
        if (enchant < 0)
        {
            enchant = 0;
        }

        globalItemStatTable[key] = enchant.ToString();
    }

    /// <summary>
    /// Stores the owning player's index. LoadStageAndMove uses it to tie a starting item to the
    /// player who received it.
    /// </summary>
    [Server]
    public void BoundOnServer(int instanceId, int boundedPlayerId)
    {
        string key = BuildGlobalItemStatKey(instanceId, "Bound");
        globalItemStatTable[key] = boundedPlayerId.ToString();
    }

    /// <summary>
    /// Once the key is removed, GetGlobalItemStatValue returns an empty string for Bound.
    /// </summary>
    [Server]
    public void UnboundOnServer(int instanceId)
    {
        string key = BuildGlobalItemStatKey(instanceId, "Bound");
        globalItemStatTable.Remove(key);
    }

    /// <summary>
    /// The restriction is stored as the enum's integer value, written as text.
    /// </summary>
    [Server]
    public void OwnRestrictionOnServer(int instanceId, ERestrictedOwnType type)
    {
        string key = BuildGlobalItemStatKey(instanceId, "OwnRestriction");
        globalItemStatTable[key] = ((int)type).ToString();
    }

    /// <summary>
    /// Key format shared by every global item stat: instance 42 with purpose Enchant gives
    /// "42/Enchant".
    /// </summary>
    public string BuildGlobalItemStatKey(int instanceId, string purpose)
    {
        return instanceId.ToString() + "/" + purpose;
    }

    /// <summary>
    /// Returns an empty string when the item has no value for that purpose.
    /// </summary>
    public string GetGlobalItemStatValue(int instanceId, string purpose)
    {
        string key = BuildGlobalItemStatKey(instanceId, purpose);
        if (globalItemStatTable.TryGetValue(key, out var value))
        {
            return value;
        }

        return "";
    }

    /// <summary>
    /// Marks the item with the value "1" under the purpose Destructible.
    /// </summary>
    public void DestructibleItemOnServer(int instanceId)
    {
        string key = BuildGlobalItemStatKey(instanceId, "Destructible");
        globalItemStatTable[key] = "1";
    }

    /// <summary>
    /// Overrides the prefab's rotatable flag for one item instance. IsTabletRotatable prefers this
    /// entry.
    /// </summary>
    public void OverrideTabletRotatable(int instanceID, bool rotatable)
    {
        overrideTabletRotatable[instanceID] = rotatable;
    }

    /// <summary>
    /// A null or destroyed tablet counts as not rotatable. Otherwise the instance override wins
    /// over the tablet's own isRotatable.
    /// </summary>
    public static bool IsTabletRotatable(StoneTablet tablet)
    {
        if (!tablet)
        {
            return false;
        }

        return IsTabletRotatable(tablet.instanceID, tablet.isRotatable);
    }

    /// <summary>
    /// Returns defaultValue when there is no manager instance or no override for the id.
    /// </summary>
    public static bool IsTabletRotatable(int instanceID, bool defaultValue)
    {
        if (Instance && Instance.overrideTabletRotatable.TryGetValue(instanceID, out var rotatable))
        {
            return rotatable;
        }

        return defaultValue;
    }

    /// <summary>
    /// GetItemName returns this name in place of its default for the instance.
    /// </summary>
    public void OverrideItemName(int instanceID, string name)
    {
        overrideItemName[instanceID] = name;
    }

    /// <summary>
    /// Returns the overridden name, or defaultValue when there is no manager or no override.
    /// </summary>
    public static string GetItemName(int instanceID, string defaultValue)
    {
        if (Instance && Instance.overrideItemName.TryGetValue(instanceID, out var name))
        {
            return name;
        }

        return defaultValue;
    }

    /// <summary>
    /// A custom query for the instance is returned as stored, without rotation. Otherwise the
    /// StoneTablet prefab of entity entityID builds its query for the instance and rotates it.
    /// Returns an empty string when the entity is not a stone tablet with such a prefab.
    /// </summary>
    public string GetTabletQueryExpectation(int instanceID, int entityID, int rotation)
    {
        if (customTabletQuery.TryGetValue(instanceID, out var query))
        {
            return query;
        }

        ItemEntity item = ItemDatabase.FindItemById(entityID);
        if (item && item.type == EItemType.StoneTablet && item.resourcePrefab && item.resourcePrefab.TryGetComponent<StoneTablet>(out var tablet))
        {
            string baseQuery = tablet.GetQuery(instanceID);
            return tablet.GetRotatedQuery(baseQuery, rotation);
        }

        return "";
    }

    /// <summary>
    /// Same lookup order as GetTabletQueryExpectation but without rotation: the custom entry first,
    /// then the prefab's condition query, otherwise an empty string.
    /// </summary>
    public string GetTabletConditionQuery(int instanceID, int entityID)
    {
        if (customTabletConditionQuery.TryGetValue(instanceID, out var query))
        {
            return query;
        }

        ItemEntity item = ItemDatabase.FindItemById(entityID);
        if (item && item.type == EItemType.StoneTablet && item.resourcePrefab && item.resourcePrefab.TryGetComponent<StoneTablet>(out var tablet))
        {
            return tablet.GetConditionQuery(instanceID);
        }

        return "";
    }

    /// <summary>
    /// Returns only the custom entry, or an empty string; it does not fall back to the prefab.
    /// </summary>
    public string GetCustomTabletConditionQuery(int instanceID)
    {
        return customTabletConditionQuery.GetValueOrDefault(instanceID, "");
    }

    public string GetCustomTabletQuery(int instanceID)
    {
        return customTabletQuery.GetValueOrDefault(instanceID, "");
    }

    #endregion

    /// <summary>
    /// Registers the singleton and keeps it across scene loads. It then fills the request buffer so
    /// the flame tick never meets a null slot, and binds both effect pools to this transform with
    /// their prefabs.
    /// </summary>
    private void Awake()
    {
        DontDestroyOnLoad(this);
        Instance = this;
        for (int i = 0; i < requests.Length; i++)
        {
            requests[i] = new FlameAreaDamageRequest();
        }

        flameGroundFxPool = new SingleObjectPoolingFactory<FlameGroundFx>();
        flameGroundFxPool.Initialize(transform, elementalGroundFireFxPrefab);
        flameGroundFadeFxPool = new SingleObjectPoolingFactory<FlameGroundFadeFx>();
        flameGroundFadeFxPool.Initialize(transform, elementalGroundFireFadeFxPrefab);
    }

    /// <summary>
    /// Clears both flame effect pools when the manager goes away.
    /// </summary>
    private void OnDestroy()
    {
        flameGroundFxPool.Clear();
        flameGroundFadeFxPool.Clear();
    }

    /// <summary>
    /// Sent to one client when a leave request completes. A client that is not also the server
    /// stops its client, replaces the temporary save of its selected profile with a fresh one and
    /// starts hosting its own session. With leaveLobby set, it also raises the leave-message flag
    /// and leaves its Steam lobby.
    /// </summary>
    [TargetRpc]
    private void TargetUserGoToEachOtherSession(NetworkConnectionToClient conn, bool leaveLobby)
    {
        if (!isServer)
        {
            //고스트 클라일때 호스트로 이주되어야함
            BratavexNetworkManager mgr = NetworkManager.singleton as BratavexNetworkManager;

            mgr.requestSelfLeave = true;
            mgr.StopClient();
            string currentSlot = OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName);
            SaveManager.DeleteFile(currentSlot + "TMP", true);
            SaveManager.CreateNewTMP(currentSlot);
            mgr.StartHost();
            
            if (leaveLobby)
            {
                mgr.leaveLobbyMessageFlag = 1;
                var manager = SingletonObject.Find("SteamManager");
                if (manager && API.App.Initialized && manager.TryGetComponent<LobbyManager>(out var lm))
                {
                    if (lm.HasLobby)
                    {
                        lm.Leave();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the save index before adding, so floors are written as Floor0, Floor1 and so on in
    /// insertion order. FloorCount is written afterwards with the new size. LoadDungeon reads the
    /// floors back in the same order.
    /// </summary>
    private void AddToGeneratedFloor(FloorData data)
    {
        int dfnum = generatedFloors.Count;

        SaveManager.CurrentRun.SetString($"Floor{dfnum}",
            JsonConvert.SerializeObject(data));
        
        generatedFloors.Add(data.guid, data);
        
        SaveManager.CurrentRun.SetInt("FloorCount", generatedFloors.Count);
    }

    #region 스테이지 로드 및 진입(던전 들어가기 버튼)

    /// <summary>
    /// 스테이지 생성 & 이동. (플레이어가 포탈에 들어갔을 때 수행 함)
    /// </summary>
    /// <param name="stageName"></param>
    public void LoadStageAndMove(string stageName)
    {
        // Only the server acts; on a client the call does nothing. Loading first ensures
        // eachStageHeads holds this stage's head before MoveTogether reads it. A stage that was
        // already loaded is skipped inside LocalLoadStage and keeps its earlier head.
        if (isServer)
        {
            LocalLoadStage(stageName);

            // The stage's loading screen index becomes the loading screen type of the group move.
            // It is 0 when the stage is not found.
            var stageEntity = FindStage(stageName);

            var stageIdx = 0;
            if (stageEntity)
            {
                stageIdx = stageEntity.stageLoadingScreenIdx; 
            }

            // Marks the session as inside the dungeon for clients and for the run save.
            dungeonEnvironment["IsInDungeon"] = 1;
            
            //던전에 들어가면 던전에 있다는 정보를 각 플레이어에게 전달후에 모두 이동시킴
            foreach (var conn in NetworkServer.connections)
            {
                if (conn.Value.identity)
                {
                    var playerAvatar = conn.Value.identity.GetComponent<PlayerAvatar>();
                    if (playerAvatar)
                    {
                        // Entering the dungeon resets the server-side game-over session choice to
                        // 0, which Update's leave handling treats as no choice made.
                        playerAvatar.spawner.gotoMySessionOnGameOverServerside = 0;
                        playerAvatar.NetworkisInDungeon = 1;
                        
                        // One-off starting setup, run for every connected player while the run has
                        // not started. isRunStarted is set only after the loop, so all players get
                        // the setup in the same call.
                        if (!isRunStarted)
                        {
                            //던전 최초 진입일때 스타팅 로직 수행
                            if (hardModeEnvironment.TryGetValue(nameof(HardModeShardEntity.EReplacedString.DECLINE), out var healDebuffLevel))
                            {
                                // DECLINE adds a healing-penalty status at the level stored for
                                // it.
                                var debuff = StatusDatabase.CreateStatusEntity("HARDMODE_HEALING_PENALTY", healDebuffLevel);
                                playerAvatar.AddOrphanedStatusInstance(debuff); 
                            }

                            // With MINDBURDEN above 0, each player receives one item of entity
                            // 1304 with a fresh instance id. The item is bound to that player's
                            // index and marked as a starting item.
                            if (hardModeEnvironment.TryGetValue(nameof(HardModeShardEntity.EReplacedString.MINDBURDEN), out var additionalMindPlight) && additionalMindPlight > 0)
                            {
                                var add = new ItemMetadata(ItemDatabase.GenerateInstanceID(new System.Random()), 1304, 1);
                                playerAvatar.Inventory.AddItems(new []{add});
                                BoundOnServer(add.instanceID, playerAvatar.spawner.currentPlayerIdx); //내가 획득한 아이템 나만 사용할 수 있도록 바운드
                                OwnRestrictionOnServer(add.instanceID, ERestrictedOwnType.StartingItem);
                            }
                            
                            // Hands over the dimension pocket items kept in the player's local
                            // data.
                            playerAvatar.spawner.AddDimensionPocketItemsOnServer(playerAvatar.localDataStorage.dimensionPocketItem.ToArray());

                            // Categories that have already granted the sapphire bonus, so each
                            // category grants it at most once per player.
                            var sapphireBonusList = new List<string>();
                            
                            int fruitSkewerBonusCounter = 0;
                            // Number of fruit skewer bonuses to apply: the default constant plus
                            // the player's FRUITCOUNT stat, minus one when an adaptive drop bonus
                            // is carried. With default 3, FRUITCOUNT 1 and an adaptive bonus,
                            // three entries are applied.
                            int fruitSkewerBonusMax = KeywordDatabase.GetConstValue(nameof(WorldDropTable.fruitSkewerDefaultCount)) + playerAvatar.GetCustomStatUnsafe("FRUITCOUNT");
                            if (playerAvatar.localDataStorage.adaptiveItemDropBonus != 0)
                            {
                                fruitSkewerBonusMax -= 1;
                            }
                            
                            // The counter is checked after an entry has been applied, so a
                            // non-empty list applies at least one entry even when the limit is 0
                            // or less.
                            foreach (var data in playerAvatar.localDataStorage.fruitSkewerBonus)
                            {
                                //apply sapphire bonus
                                if (playerAvatar.spawner.sapphireBonusCategoryList.Contains(data.categoryName) && data.weight > 0
                                    && !sapphireBonusList.Contains(data.categoryName))
                                {
                                    playerAvatar.AddOrphanedStatusInstance(StatusDatabase.CreateStatusEntity("SAPPHIREBONUS", playerAvatar.spawner.sapphireBonusValue));
                                    sapphireBonusList.Add(data.categoryName); 
                                }
                                // Each applied entry adds its drop weight and is recorded on the
                                // spawner as consumed.
                                playerAvatar.Inventory.AddItemDropWeight(data);
                                playerAvatar.spawner.consumeFruitSkewerBonus.Add(data);
                                if (++fruitSkewerBonusCounter >= fruitSkewerBonusMax)
                                {
                                    break;
                                }
                            }
                            
                            // Adds the carried adaptive bonus both to the inventory and to the
                            // spawner's running total.
                            if (playerAvatar.localDataStorage.adaptiveItemDropBonus != 0)
                            {
                                playerAvatar.Inventory.NetworkadaptiveItemDropBonus += playerAvatar.localDataStorage.adaptiveItemDropBonus;
                                playerAvatar.spawner.NetworkadditionalAdaptiveItemDropBonus += playerAvatar.localDataStorage.adaptiveItemDropBonus;
                            }
                            
                            // Each optional start bonus has its own try block, so a failure is
                            // logged and the rest of this player's setup still runs.
                            try
                            {
                                var startingMoney = playerAvatar.GetCustomStatUnsafe("STARTINGMONEY");
                                if (startingMoney > 0)
                                {
                                    playerAvatar.AddMoney(startingMoney);
                                }
                            }
                            catch (Exception e)
                            {
                                Debug.LogError(e);
                            }
                            
                            try
                            {
                                // Collects the default weapons whose main weapon type is unlocked
                                // for this player, shuffles them and equips the first. If none is
                                // unlocked, the current weapon stays.
                                if (playerAvatar.localDataStorage.randomWeaponOnStart)
                                {
                                    List<WeaponEntity> owns = new List<WeaponEntity>();
                        
                                    var all = WeaponDatabase.GetDefaultWeapons();
                                    foreach (var weaponEntity in all)
                                    {
                                        if (weaponEntity.mainWeaponPrefab)
                                        {
                                            WeaponSimple ws = weaponEntity.mainWeaponPrefab.GetComponent<WeaponSimple>();
                                            if (ws && playerAvatar.localDataStorage.isWeaponUnlocked.GetValueOrDefault(ws.weaponType, false))
                                            {
                                                owns.Add(weaponEntity);
                                            }
                                        }
                                    }

                                    if (owns.Count > 0)
                                    {
                                        owns.Shuffle();
                                        var wc = playerAvatar.GetComponent<WeaponControllerSimple>();
                                        if (wc)
                                        {
                                            wc.EquipWeapon(false, owns[0].id, false);
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Debug.LogError(e);
                            }
                        }
                    }
                }
            }

            // Every connected player goes to the stage's head at spawn point FLOORSTARTING, with
            // random offsets and the stage's loading screen.
            MoveTogether(eachStageHeads[stageName].guid, "FLOORSTARTING",
                stageIdx, false, true);

            // Sends the value from before it is set to true, so clients zero their play timer only
            // on the run's first start.
            RpcRunStart(isRunStarted);
            SaveManager.CurrentRun.SetBool("RunStarted", true);
            isRunStarted = true;
            
            var lobby = SingletonObject.Find("SteamManager");
            // Host lobby only. A lobby with no password gets a random one from 100000 to 999999
            // when the run starts; a password the host already set is kept.
            if (lobby && API.App.Initialized && lobby.TryGetComponent<LobbyManager>(out var lm))
            {
                if (lm.HasLobby)
                {
                    LobbyData data = lm.Lobby;
                    string oldPw = data["pw"] ?? "";

                    // Only apply the random password if the host did NOT set one in settings.
                    // SteamInvitation.IsPasswordLocked recognizes plain, M:, H: and S: variants.
                    if (!SteamInvitation.IsPasswordLocked(oldPw))
                    {
                        string newPw = Random.Range(100000, 1000000).ToString(); // guaranteed 6 digits

                        data["pw"] = newPw;
                        Debug.Log("Lobby password set on RunStart.");
                    }
                    else
                    {
                        Debug.Log("Lobby already locked, password kept.");
                    }
                }
            }
            // Ends any pending lobby rejoin phase on clients.
            lobbyCreatedPhase = 0;
        }
    }
    
    /// <summary>
    /// Clears the observing player's local game-over session choice, then starts the play timer.
    /// The try block keeps a missing camera observer from stopping the timer update.
    /// </summary>
    [ClientRpc]
    private void RpcRunStart(bool isRunStarted)
    {
        try
        {
            if (GameCamera.Instance && GameCamera.Instance.Observer)
            {
                GameCamera.Instance.Observer.localDataStorage.goToEachOtherSessionOnGameOver_Local = 0;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
        
        countPlayedRealtimeClientside = true;
        if (!isRunStarted)
        {
            playedRealtimeClientside = 0;
        }
    }

    /// <summary>
    /// 스테이지 생성
    /// </summary>
    /// <param name="stageName"></param>
    public void LoadStage(string stageName)
    {
        // Clients route the request through CmdLoadStage, which needs no authority, so any client
        // can trigger generation on the server.
        if (isServer)
        {
            //서버일 경우(호스트 or 싱글플레이) 서버는 바로 호출
            LocalLoadStage(stageName);
            return;
        }
        CmdLoadStage(stageName);
    }

    /// <summary>
    /// Runs on the server for the requesting client and goes through the same duplicate guards.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdLoadStage(string stageName) => LocalLoadStage(stageName);

    [Server]
    private void LocalLoadStage(string stageName)
    {
        // Two duplicate guards: one on the requested name and one on the resolved stage's name.
        // eachStageHeads is keyed by the first, while sortedStages records the second.
        if (sortedStages.Contains(stageName))
        {
            Debug.Log("이미 생성된 스테이지이므로 요청 무시");
            return; //NOTE 중복 이동 가드
        }

        // Searches the lobby, main and side stages of the race.
        var stageEntity = FindStage(stageName);
        Debug.Log($"FindStage: {stageEntity}");
        
        if (sortedStages.Contains(stageEntity.name))
            return; //NOTE 중복 이동 가드 2 버전

        // Counts connected players who do not use a random start weapon and whose current weapon
        // resolves to an entity with no enhancement list. When that count reaches the number of
        // spawners, allPlayersWeaponMaxed is true and GenerateStage receives false for that
        // argument.
        var count = 0;
        foreach (var conn in NetworkServer.connections)
        {
            if (conn.Value.identity && !conn.Value.identity.GetComponent<PlayerAvatar>().localDataStorage.randomWeaponOnStart)
            {
                WeaponControllerSimple wc = conn.Value.identity.GetComponent<WeaponControllerSimple>();
                if (wc && wc.currentWeapon)
                {
                    var entity = WeaponDatabase.FindWeaponById(wc.currentWeapon.entityId);
                    if (entity)
                    {
                        var enhancements = WeaponDatabase.GetWeaponEnhancements(entity.id);
                        if (enhancements == null || enhancements.Count == 0)
                        {
                            count += 1;
                        }
                    }
                }
            }
        }

        Debug.Log($"무기를 MAX까지 강화한 플레이어 수: {count}, 현재 플레이어 수: {PlayerSpawner.MultiplayerList.Count}");
        bool allPlayersWeaponMaxed = count >= PlayerSpawner.MultiplayerList.Count;

        // Records the stage in order and in the run save as StageName{n}, raising StagesCount by
        // one, which is the layout LoadDungeon rebuilds from.
        sortedStages.Add(stageEntity.name);

        var stageCount = SaveManager.CurrentRun.GetInt("StagesCount", 0);
        
        SaveManager.CurrentRun.SetInt("StagesCount", stageCount+1);

        
        SaveManager.CurrentRun.SetString($"StageName{stageCount}", stageEntity.name);

        // Enhanced disturbance comes from the race. The ALLBOSS hard mode value is passed as a
        // flag and is 0 when absent.
        var disturbance = Race ? Race.enhancedDisturbance : false;
        
        var allBossFlag = 0;
        if (hardModeEnvironment.TryGetValue("ALLBOSS", out var got))
        {
            allBossFlag = got;
            Debug.Log("hardModeAllBoss: " + allBossFlag);
        }
        
        // The stage takes the current order before the GenerateStage call advances stageOrder.
        // With the lobby at 0, the first dungeon stage gets 1.
        stageProgress[stageEntity.name] = stageOrder;

        // GenerateStage receives true for its fourth argument only while MiracleTravelCounter is
        // still 0 for this run.
        int miracleNum = SaveManager.CurrentRun.GetInt("MiracleTravelCounter", 0);
        
        var stage = stageEntity.GenerateStage(this, stageSeedRand.Next(), stageOrder++, miracleNum == 0, 
            allPlayersWeaponMaxed == false,
            disturbance,
            bossGenerateParameter, allBossFlag);
        // Each floor is saved and registered before the head is recorded.
        foreach (var floor in stage)
        {
            AddToGeneratedFloor(floor);
        }

        //생성된 스테이지의 머리를 저장
        if (stage.Length > 0)
        {
            // The first floor returned is the stage's entry point and is saved as StageHead_{name}
            // for resume. A stage that produces no floors gets no head.
            eachStageHeads.Add(stageName, stage[0]);
            SaveManager.CurrentRun.SetString($"StageHead_{stageName}", stage[0].guid);
        }
    }

    #endregion
    
    #region 입장 가능 여부 체크

    /// <summary>
    /// Starts new collections instead of clearing the old ones, so a table already handed to a
    /// callback by TryCompleteProgressValidation stays intact.
    /// </summary>
    private void ResetProgressValidation()
    {
        validateProgressWaiting = false;
        validateProgressTimer = 0;
        validateProgressCallback = null;
        validateProgressExpected.Clear();
        validateProgressResults = new Dictionary<int, bool>();
        allClientsQuestNodeID = new Dictionary<int, List<string>>();
    }
    
    /// <summary>
    /// 서버에 접속된 클라이언트들이 진행가능한지 확인하고 다른 클라이언트에게 응답을 받아 결과를 callback으로 반환
    /// 리턴값이 false일 경우 이미 던전 검증이 진행되고 있음 / 꼭 서버에서만 호출
    /// 요청 자체가 처리됐더라도 타임아웃/드랍 때문에 응답을 못 받는 클라이언트가 있을 수 있으니,
    /// 접속 상태를 확인해서 응답하지 않은 클라이언트는 기다리지 않고 결과에서 제외한다
    /// </summary>
    /// <param name="result">(true if 검증 성공, false if 검증 실패)과 (클라이언트가 저장한 퀘스트 정보) 한번의 요청에 순서대로 몰려 옴</param>
    [Server]
    public bool CanEnterDungeon(Action<bool, Dictionary<int, List<string>>> result)
    {
        // Only one round runs at a time. A second caller gets false, and its callback is not
        // stored or invoked.
        if (validateProgressWaiting)
        {
            //검증 중이라면 검증을 반려
            return false;
        }
        Debug.Log("CanEnterDungeon Started");
        ResetProgressValidation();

        validateProgressWaiting = true;
        // A new round number lets CmdSendProgressValidationRequest drop replies that belong to an
        // earlier round.
        validateProgressRound++;
        // Update counts this down and closes the round when it reaches 0.
        validateProgressTimer = VALIDATE_PROGRESS_TIMEOUT;
        validateProgressCallback = result;

        // The set of expected answers is fixed when the round opens; clients that become ready
        // later are not waited for.
        foreach (var conn in NetworkServer.connections)
        {
            // isReady를 확인하는 이유: 이 프로퍼티는 준비(ready) 후 연결된 클라이언트에게만 true가 된다
            if (conn.Value != null && conn.Value.isReady)
            {
                validateProgressExpected.Add(conn.Value.connectionId);
            }
        }
        
        // Asks every client, the host included, for its answer.
        RpcValidateProgress(validateProgressRound);
        return true;
    }
    
    /// <summary>
    /// Runs on each client. While the main quest is in progress, every current main quest node is
    /// reported, and any node that must be completed in town makes the answer false. A client
    /// without a current player answers true with index -1 and no nodes.
    /// </summary>
    [ClientRpc]
    private void RpcValidateProgress(int round)
    {
        if (CombatManager.Instance && CombatManager.Instance.CurrentPlayer && CombatManager.Instance.CurrentPlayer.spawner)
        {
            List<string> questNodeList = new List<string>();
            var canEnterDungeon = true;
            if (CombatManager.Instance.CurrentPlayer.localDataStorage.mainQuestProgress == (int)EMainQuestProgress.DOING_MAIN_QUEST)
            { //메인 퀘스트 수행중일 경우 
                var currentMainQuest = CombatManager.Instance.CurrentPlayer.localDataStorage.GetCurrentMainQuestNode(); //현재 진행중인 퀘스트 조회
                if (currentMainQuest.Count > 0)
                {
                    foreach (var questNode in currentMainQuest)
                    {
                        if (questNode.mustBeCompletedInTown)
                        {
                            // 마을로 돌아가서 완료해야 하는 메인 퀘스트를 진행 중 -> 던전 입장 불가, 진행 중 퀘스트 반환해서 서버가 불가 사유 표시
                            canEnterDungeon = false;
                        }
                                
                        questNodeList.Add(questNode.nodeID);
                    }
                }
            }
            CmdSendProgressValidationRequest(round, CombatManager.Instance.CurrentPlayer.spawner.currentPlayerIdx, canEnterDungeon, questNodeList.ToArray());
            return;
        }
        CmdSendProgressValidationRequest(round, -1, true, null);
    }

    [Command(requiresAuthority = false)]
    private void CmdSendProgressValidationRequest(int round, int playerIndex, bool canEnterDungeon, string[] currentDoingQuestNodes, NetworkConnectionToClient sender = null)
    {
        // Replies outside an open round, or from another round, are ignored. A second reply from
        // the same sender in one round is ignored as well, so the first answer counts.
        if (!validateProgressWaiting)
        {
            return; //검증 요청이 아닐 경우 리턴
        }

        if (round != validateProgressRound)
        {
            return; //라운드 다를 경우 리턴
        }
        
        try
        {
            //만약 sender가 없으면(호스트일 경우 sender의 connection은 null로 옴) playerIndex를 사용함.
            var senderMsgID = sender != null ? sender.connectionId : playerIndex;
            if (validateProgressResults.ContainsKey(senderMsgID))
            {
                return;
            }

            // missions info
            if (currentDoingQuestNodes != null && currentDoingQuestNodes.Length > 0)
            {
                // Quest nodes are stored only when some were reported, so the callback's table has
                // entries just for those players.
                allClientsQuestNodeID[senderMsgID] = new List<string>(currentDoingQuestNodes);
            }
        
            validateProgressResults.Add(senderMsgID, canEnterDungeon);

            // Each reply may close the round immediately when it was the last one awaited.
            TryCompleteProgressValidation(false);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            Debug.LogError(e.StackTrace);
        }
        
    }

    /// <summary>
    /// Closes the round once each expected connection has answered or disconnected, or once the
    /// round has timed out. Answers are combined with AND: one false makes the result false, and an
    /// empty set gives true. Example: expected 0, 3 and 5; 0 and 3 answer true and 5 drops, so the
    /// round ends true.
    /// </summary>
    [Server]
    private void TryCompleteProgressValidation(bool timedOut)
    {
        if (!validateProgressWaiting)
        {
            return;
        }
        //모여야 하는 클라이언트의 응답이 다 도착하지 않았으면 일단 대기
        //단, 타임아웃으로 마무리되는 경우엔 응답이 오지 않은 클라이언트도 진행으로 간주하고 끝낸다
        foreach (var expectedConn in validateProgressExpected)
        {
            if (!validateProgressResults.ContainsKey(expectedConn))
            {
                if (timedOut)
                {
                    Debug.LogWarning($"CanEnterDungeon: connection {expectedConn} did not respond in time. Completing without it.");
                }
                else if (NetworkServer.connections.ContainsKey(expectedConn))
                {
                    return; //타임아웃 전이고 아직 접속해 있는 클라이언트의 응답을 기다린다
                }
                //접속이 끊긴 클라이언트는 타임아웃과 상관없이 기다리지 않는다
            }
        }

        bool andAllJoined = true;
        foreach (var one in validateProgressResults)
        {
            if (!one.Value)
            {
                andAllJoined = false;
                break;
            }
        }

        // The callback and quest table are taken before the reset, so the callback may open a new
        // round from inside itself.
        var backupCallback = validateProgressCallback;
        var backupQuestNodeTable = allClientsQuestNodeID;
        ResetProgressValidation();

        Debug.Log($"CanEnterDungeon Ended, andAllJoined: {andAllJoined}, timedOut: {timedOut}");
        try
        {
            if (backupCallback != null)
                backupCallback(andAllJoined, backupQuestNodeTable);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            Debug.LogError(e.StackTrace);
        }
    }
    #endregion
    

    #region 던전 이동

    /// <summary>
    /// Queues a move for each connected player to the same floor and spawn point, with history and
    /// saving on and the previous floor released. It then resets temporary enemy relations and
    /// re-arms the wanderers message for the new scene.
    /// </summary>
    [Server]
    public void MoveTogether(string guid, string spawnPoint, int loadingScreen = 0, bool fromWorldmapPanel = false, bool randomPosition = false)
    {
        foreach (var conn in NetworkServer.connections)
        {
            if (conn.Value.identity)
            {
                var playerAvatar = conn.Value.identity.GetComponent<PlayerAvatar>();
                if (playerAvatar)
                {
                    MoveFloor(playerAvatar, guid, spawnPoint, loadingScreen, true, true, false, 
                        randomPosition);
                }
            }
        }
        RuntimeFactionManager.Instance.ResetTempEnemyRelation();
        wanderersHostileNotified = false;
    }
    
    /// <summary>
    /// Scans every generated floor; returns an empty list when the stage has none.
    /// </summary>
    public List<FloorData> GetAllFloorInStage(string stageName)
    {
        List<FloorData> result = new List<FloorData>();
        foreach (KeyValuePair<string,FloorData> pair in generatedFloors)
        {
            if (pair.Value.stageName == stageName)
            {
                result.Add(pair.Value);
            }
        }

        return result;
    }

    /// <summary>
    ///     해당 Race의 HomeFloor를 찾아 보관
    /// </summary>
    /// <returns></returns>
    public FloorData FindHomeFloor()
    {
        // Resolves the race by id on each call, then returns the first generated floor carrying
        // the race's starting floor name from the MultiZone. Returns null when the race is unknown
        // or no floor matches.
        var race = RaceDatabase.FindById(raceId);
        if (race)
        {
            string floorName = race.GetStartingFloorNameFromMultiZone();
            return generatedFloors.Values.FirstOrDefault(dict => dict.name == floorName);
        }

        Debug.LogError($"Race {raceId} not found");
        return null;
    }
    /// <summary>
    /// Returns the first generated floor with that name, or null. Names are not keys, so duplicates
    /// resolve to whichever floor the dictionary enumerates first.
    /// </summary>
    public FloorData FindFloorByName(string name)
    {
        return generatedFloors.Values.FirstOrDefault(dict => dict.name == name);
    }

    /// <summary>
    /// Checks the lobby stage, then the main stages, then the side stages, and returns null when
    /// none has the name.
    /// </summary>
    public StageEntity FindStage(string name)
    {
        if (name == Race.lobbyStage.name)
        {
            return Race.lobbyStage;
        }

        var result = Race.stages.FirstOrDefault(dict => dict.name == name);
        if (result != null)
        {
            return result;
        }

        return Race.sideStages.FirstOrDefault(dict => dict.name == name);
    }

    /// <summary>
    /// Where a floor ends its stage (it leads to no floor), the race's stage it leads on to: the
    /// lobby's floors to the race's first stage, a stage's to the one after it; null at the race's end.
    /// </summary>
    public StageEntity FindNextStage(FloorData floor)
    {
        // FindIndex gives -1 for the lobby or a side stage, so next is 0 there. Returns null when
        // the floor has connections, when a non-lobby stage is not a main stage, or past the last
        // main stage. Example with main stages A and B: a lobby floor gives A, an A floor gives B,
        // and a B floor gives null.
        int next = Race.stages.FindIndex(stage => stage.name == floor.stageName) + 1;
        if (floor.connectionToOtherFloors.Length > 0 || (next == 0 && floor.stageName != Race.lobbyStage.name) || next >= Race.stages.Count)
        {
            return null;
        }
        return Race.stages[next];
    }

    /// <summary>
    /// Returns the order index of a loaded stage, or -1 with an error log when it was never loaded.
    /// </summary>
    public int GetStageProgress(string name)
    {
        if (stageProgress.TryGetValue(name, out int value))
        {
            return value;
        }
        
        Debug.LogError("Stage progress not found for " + name);
        return -1;
    }
    
    #endregion

    #region 세션 메시지
    
    /// <summary>
    /// Every client writes the leave message with name substituted for PLAYER; netId is not read.
    /// </summary>
    [ClientRpc]
    public void RpcBroadcastPlayerLeave(string name, uint netId)
    {
        GameLogWriter.Instance.WriteLog(Loc.Convert(multiplayerMessage_Leave.ToString(), "PLAYER", name), Color.yellow);
    }

    #endregion

    #region 시간 핸들

    /// <summary>
    /// Pushes the synced time into the local sun-and-moon cycle.
    /// </summary>
    private void HandleTimeInWorld(float oldValue, float newValue)
    {
        GameCamera.Instance.sunAndMoon.dayCycle.SetCurTime(newValue);
    }

    /// <summary>
    /// 서버 전용. 호스트/싱글플레이에서만 호출. 0.5 : 정오 / 0.25 : 아침 / 0 : 밤
    /// 1을 넘으면 1을 차감함
    /// </summary>
    /// <param name="t"></param>
    [Server]
    public void SetTime(float t)
    {
        // Wraps a value above 1 once: 1.2 becomes 0.2. Exactly 1 stays 1, and any value above 2 is
        // still above 1 after the subtraction.
        timeInWorld = t;
        if (timeInWorld > 1)
            timeInWorld = timeInWorld - 1;
    }

    #endregion

    #region 히든룸
    
    /// <summary>
    /// 서버 전용 메서드. 숨겨진 방을 찾았을 때 업적을 해제.
    /// </summary>
    [Server]
    public void FoundHiddenRoom()
    {
        // The server forwards the event so every client unlocks the achievement locally.
        RpcFoundHiddenRoom();
    }

    [ClientRpc]
    private void RpcFoundHiddenRoom()
    {
        AchievementManager.UnlockAchievement("FOUND_HIDDEN_ROOM");
    }
    
    #endregion

    #region 던전 이동

    
    /// <summary>
    /// 해당 플레이어 아바타를 특정 Floor로 이동시킴. PortalEntity가 호출
    /// 클라이언트는 이 메서드를 직접 호출할 수 없으며, 반드시 CmdMoveFloor를 이용해야 함.
    /// </summary>
    /// <param name="avatar">이동대상</param>
    /// <param name="floorGuid">해당 floor의 guid</param>
    /// <param name="spawnPoint">해당 플로어 스폰포인트</param>
    /// <param name="recordHistory">이동한 기록에 남길지(이동) / 귀환 시도가 아닌 이동시 사용 </param>
    /// <param name="allowSave">현재 플레이가 지속될 때 세이브를 허용할지</param>
    /// <param name="keepPrevFloor">이전 플로어를 계속 유지(일시적인 렌더링 목적의 이동요청 등) </param>
    /// <param name="randomPosition">각 플레이어의 스폰 좌표를 약간 다르게 함</param>
    /// <param name="leaveTrainingSchool">현재 플레이어가 있는 곳이 훈련 시던에 속해 있을경우 퇴장을 시도함</param>
    /// <param name="loadingScreen">로딩 스크린 타입</param>
    /// <param name="isStairsMove">taken as the stairs take it: every player goes to the floor together (MoveTogether)</param>
    /// <param name="syncSceneUnits">the units of the scene start over with the players on the new floor: temporary enemy
    /// relations and the wanderers' warning are reset, as MoveTogether does</param>
    
    public void MoveFloor(PlayerAvatar avatar, string floorGuid, string spawnPoint = "FLOORSTARTING", int loadingScreen = 0, 
        bool recordHistory = true, bool allowSave = true, bool keepPrevFloor = false, 
        bool randomPosition = false, bool leaveTrainingSchool = false, Vector3? overridePosition = null,
        bool isStairsMove = false, bool syncSceneUnits = false)
    {
        // On the server, a stairs move ignores avatar and moves every player through MoveTogether,
        // which already resets the scene state. Otherwise the server resets scene state when
        // syncSceneUnits is set and queues the move itself, while a client sends the request
        // through CmdMoveFloor.
        if (isServer && isStairsMove)
        {
            MoveTogether(floorGuid, spawnPoint, loadingScreen, randomPosition: randomPosition);
            return;
        }
        if (isServer && syncSceneUnits)
        {
            RuntimeFactionManager.Instance.ResetTempEnemyRelation();
            wanderersHostileNotified = false;
        }
        if (isServer) //서버일 경우(호스트 or 싱글플레이) 서버는 바로 호출
        {
            LocalMoveFloor(avatar, floorGuid, spawnPoint,
                loadingScreen, recordHistory, allowSave, keepPrevFloor, randomPosition, leaveTrainingSchool, overridePosition);
        }
        else
        {
            //클라이언트일 경우 서버에게 보내야 함
            CmdMoveFloor(avatar, floorGuid, spawnPoint, 
                loadingScreen, recordHistory, allowSave, keepPrevFloor, randomPosition, leaveTrainingSchool);
        }
    }

    /// <summary>
    /// Any client may send this; the server queues the move with no override position.
    /// </summary>
    [Command(requiresAuthority = false)]
    // overridePosition (Vector3?) 은 직렬화 불가, 항상 null 이므로 서버 쪽에서 null 로 넘김
    private void CmdMoveFloor(PlayerAvatar avatar, string floorGuid, string spawnPoint, 
        int loadingScreen, bool recordHistory, bool allowSave, bool keepPrevFloor, bool randomPosition, bool leaveTrainingSchool) =>
        LocalMoveFloor(avatar, floorGuid, spawnPoint, 
            loadingScreen, recordHistory, allowSave,
            keepPrevFloor, randomPosition, leaveTrainingSchool);

    /// <summary>
    /// Queues a transaction that Update completes once the floor has generated and the wait has
    /// elapsed. Until then the avatar's canBeTarget counter is one lower and the avatar is
    /// invulnerable; Update undoes both on arrival.
    /// </summary>
    [Server]
    private void LocalMoveFloor(PlayerAvatar avatar, string floorGuid, string spawnPoint, int loadingScreen, 
        bool recordHistory, bool allowSave, bool keepPrevFloor, bool randomPosition, bool leaveTrainingSchool, 
        Vector3? overridePosition = null)
    {
        // A second queued move for the same avatar is logged but still added.
        foreach (var trans in travelingTransactions)
        {
            if (trans.avatar == avatar)
            {
                //있으면 안됨
                Debug.LogError($"{avatar}는 이미 트랜잭션 대기열에서 이동을 기다리고 있음. 에러 수정 필요.");
            }
        }

        var newTrans = new TravelingTransaction()
        {
            avatar = avatar,
            floorGuid = floorGuid,
            spawnPoint = spawnPoint,
            recordHistory = recordHistory,
            allowSave = allowSave,
            keepPrevFloor = keepPrevFloor,
            randomPosition = randomPosition,
            overridePosition = overridePosition
        };
        
        travelingTransactions.Add(newTrans);

        if (avatar.isLocalPlayer) //가고자 하는(로드하고자 하는) 아바타가 호스트일 경우 진행중 플래그
        {
            IsHostTraveling = true;
        }

        // canBeTarget is a counter, so nested moves stack; each arrival adds exactly one back.
        avatar.NetworkcanBeTarget = (sbyte)(avatar.canBeTarget - 1);
        avatar.StartInvulnerable(); //로드와 동시에 무적을 켜서 로드 중에 피해를 받지 않도록 함
        avatar.NetworkloadingScreenType = loadingScreen;
        // Loading screen types 1 to 998 lengthen the wait. Type 4 waits five seconds in total
        // including the base second, any other type waits four. Types 0 and 999 and above keep the
        // base one second.
        if (loadingScreen > 0 && loadingScreen < 999)
        {
            
            if (loadingScreen == 4)
            {
                //귀환 디졸브 연출 타이밍 4초
                newTrans.waitTimer.time += 4;
            }
            else
            {
                //이동 디졸브 연출 타이밍 3초
                newTrans.waitTimer.time += 3;
            }
        }
        
        // Allocation starts right away, so floor generation can run while the move waits.
        FloorAlloc(floorGuid);
        try
        {
            // Finds the first training floor generator and checks whether the avatar is on it. The
            // loop stops at that floor whether or not it matches.
            var inTrainStation = false;
            if (avatar)
            {
                foreach (var fg in FloorGenerator.FloorGenerators)
                {
                    if (fg && fg.isTrainingFloor)
                    {
                        if (avatar.currentFloorGuid == fg.guid)
                        {
                            inTrainStation = true;
                        }
                        break;
                    }
                }    
            }


            if (inTrainStation)
            {
                // Leaving the training floor kills each follower with 100000 system fall damage.
                // The loop walks a copy of the list from the end.
                List<UnitAvatar> followers = avatar.Followers.ToList();
                for (int i = followers.Count - 1; i >= 0; i--)
                {
                    DamageInstance newDmg = DamageInstance.GetDamage(null, "System", default, 4294967295L, 100000, EDamageType.Fall, EDamageFromType.None, default, 100, 0.5f);
                    newDmg.isSystemDamage = true;
                    if (followers[i])
                    {
                        followers[i].ApplyDamage(newDmg);    
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Errors in the follower cleanup are only logged; the queued move still goes ahead.
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// 플로어를 생성합니다.
    /// </summary>
    /// <param name="guid">플로어 guid</param>
    [Server]
    public void FloorAlloc(string guid)
    {
        // Unknown guids log an error and return. A floor that is already instantiated is left as
        // it is, so repeated calls do nothing more.
        if (!generatedFloors.TryGetValue(guid, out var data))
        {
            Debug.LogError($" floor alloc 실패. (guid : {guid})");
            return;
        }
        
        foreach (var fg in FloorGenerator.FloorGenerators)
        {
            if (fg.guid == guid)
            {
                return; //이미 있으면 스킵
            }
        }

        // Pocket dimension roll, made only after more than five deaths and while none was met this
        // run. It draws from a generator seeded with the floor seed plus one, so a given floor
        // rolls the same way each time. With the default 1 percent, a draw of 0.7 qualifies and
        // 1.3 does not.
        var pocketDimension = 0;
        var deathCount = SaveManager.Current.GetInt("DeathCount", 0);
        if (deathCount > 5 && !SaveManager.CurrentRun.GetBool("PocketDimensionMet", false))
        {
            var seed = data.seed + 1;
            var rand = new System.Random(seed);
            var ran = rand.NextDouble() * 100;
            var pocketDimensionPercent = dungeonEnvironment.GetValueOrDefault("PocketDimensionPercent", 1);
            if (ran < pocketDimensionPercent)
            {
                pocketDimension = 1;
            }
        }

        // Enhanced roll. Luck is the highest Luck stat among the players, capped at 20, giving 4
        // percent plus 0.05 per point, so at most 5 percent. It is seeded with the floor seed, so
        // a floor allocated again later rolls the same way.
        var enhanced = 0;
        var luck = 0;
        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            luck = Mathf.Max(luck, spawner.PlayerAvatar.GetCustomStat(ECustomStat.Luck));
        }
        luck = Mathf.Min(luck, 20);
        var enhancedPercent = 4d + luck * 0.05;
        if (new System.Random(data.seed).NextDouble() * 100 < enhancedPercent)
        {
            enhanced = 1;
        }

        var prefab =
            RaceDatabase.FindFloorGeneratorPrefabObject(data.prefabAssetId);
        if (!prefab)
        {
            Debug.LogError($"Error loading floor : {data.name}");
        }

        // Floors sit on a 500-unit grid by their global coordinates, which the 250-unit position
        // lookups rely on.
        var inst = Instantiate(prefab,
            new Vector3(data.globalX * 500f, data.globalY * 500f), Quaternion.identity);
        var floorGen = inst.GetComponent<FloorGenerator>();

        // Connects the data and both rolls before spawning, notifies mods, then requests
        // generation. Update waits for GenerateSuccess before it finishes any move to this floor.
        floorGen.Connect(data, data.seed, enhanced, pocketDimension, data.randomRoomCount);
        NetworkServer.Spawn(inst);
        BratavexModAPI.NotifyFloorAllocatedServerside(guid, data.name, floorGen);
        
        floorGen.NetworkrequestGeneration = true;
    }

    /// <summary>
    /// Walks the floor list from the end. A floor is in use when a pending transaction other than
    /// excludeTransaction targets it, or when a player's recorded position is on it. Use resets the
    /// floor's counter to 0. An unused floor has its counter raised unless keepPrevFloor is set.
    /// Any counter of 1 or more destroys the floor's preserved objects, its related network objects
    /// and the floor itself.
    /// </summary>
    private void ReleaseUnusedFloors(TravelingTransaction excludeTransaction, bool keepPrevFloor)
    {
        for (var i = FloorGenerator.FloorGenerators.Count - 1; i >= 0; i--)
        {
            var seedOfData = FloorGenerator.FloorGenerators[i];
            bool anyPlayerInFloor = false;
            foreach (var ta in travelingTransactions)
            {
                if (ta != excludeTransaction && seedOfData.guid == ta.floorGuid)
                {
                    anyPlayerInFloor = true;
                }
            }
            foreach (var pos in eachPlayersPosition.Values)
            {
                if (seedOfData.guid == pos)
                {
                    anyPlayerInFloor = true;
                }
            }

            if (!anyPlayerInFloor)
            {
                if (keepPrevFloor == false)
                {
                    //아무도 층에 없으면 카운터 증가
                    if (!dungeonReleaseCounter.ContainsKey(seedOfData.guid))
                    {
                        dungeonReleaseCounter[seedOfData.guid] = 1;
                    }
                    else
                    {
                        dungeonReleaseCounter[seedOfData.guid]++;
                    }
                }
            }
            else
            {
                //누군가 있으면 카운터 해제
                dungeonReleaseCounter[seedOfData.guid] = 0;
            }

            if (dungeonReleaseCounter.TryGetValue(seedOfData.guid, out var release) && release >= 1)
            {//아무도 없으면 릴리스
                Debug.Log($"Floor Release : {seedOfData}");

                if (NetworkManager.singleton is BratavexNetworkManager mgr)
                {
                    mgr.DestroyPreservedObjectsOnFloor(seedOfData.guid);
                }

                foreach (var floorObject in seedOfData.floorRelatedNetworkObjects)
                {
                    NetworkServer.Destroy(floorObject);
                }
                
                NetworkServer.Destroy(seedOfData.gameObject);
            }
        }
    }

    /// <summary>
    /// 클라이언트 연결이 끊겼을 때 해당 플레이어가 점유하던 층 정보를 제거하고
    /// 더 이상 점유되지 않은 층을 릴리스합니다. (ServerAfterDisconnect에서 호출)
    /// </summary>
    /// <param name="netId">연결이 끊긴 플레이어의 netId</param>
    [Server]
    public void RemovePlayerFloorOccupancy(uint netId)
    {
        // The player's position is dropped first, so its floor counts as unused in the release
        // pass.
        if (eachPlayersPosition.Remove(netId))
        {
            Debug.Log($"Removed floor occupancy for disconnected netId={netId}");
        }
        ReleaseUnusedFloors(null, false);
    }

    #endregion
    

    #region 여행자 생성 시스템

    /// <summary>
    /// 시전 소식을 해당 아바타의 소유 클라이언트에게 알림
    /// </summary>
    [ClientRpc]
    public void RpcBroadcastChintamani(UnitAvatar avatar)
    {
        // Every client receives the call, but only the client owning the avatar writes the log and
        // shows the message for 2.7 seconds.
        if (avatar.isOwned)
        {
            GameLogWriter.Instance.WriteLog(message_Chintamani.ToString(), Color.yellow);
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(message_Chintamani.ToString(), 2.7f);
        }
    }

    /// <summary>
    /// 던전에 여행자를 생성함
    /// </summary>
    [Server]
    public void SpawnTravelers(FloorGenerator floor, Vector2 position)
    {
        // Each call advances lastMetTravelerIdx before the check, so a failed or disabled draw
        // still uses up its slot. With two groups in the table, only the first two calls can
        // spawn; every later call logs and returns.
        Debug.Log("여행자 생성 시도");
        lastMetTravelerIdx++;//법칙성이 보이지 않게, 방문할때 마다 증가하는 총 방문 횟수를 인덱스로 하여 순서대로 꺼냄
        if (lastMetTravelerIdx >= travelerTable.Count)
        {
            Debug.LogWarning("여행자 생성 실패 : 생성 가능한 여행자 목록 없음");
            return;
        }

        var currentTraveler = travelerTable[lastMetTravelerIdx];

        if (!currentTraveler.enabled)
        {
            Debug.LogWarning("여행자 생성 실패 : 비활성화 된 여행자임");
            return;
        }
        
        // Each member of the group spawns about one unit from position, takes a random id from the
        // floor seed and joins its starting faction.
        foreach (var socialID in currentTraveler.travelers)
        {
            var inst = Instantiate(socialID.avatarPrefab,
                position + Random.insideUnitCircle.normalized,
                Quaternion.identity);
            NetworkServer.Spawn(inst);

            var avatar = inst.GetComponent<UnitAvatar>();
            
            avatar.SetRandomID(floor.seed);
            avatar.ChangeFaction(socialID.startingFaction.name);
            
            // Stage bonuses are scaled by 1.5. additionalHP 10 gives 15 percent more max HP, and
            // additionalATK 5 gives a damage bonus of 7 after truncation.
            GetStageStatBonusAtPosition(position, out var additionalHP, 
                                         out var additionalAtk, out var additionalDefense);

            // Convert placeholder integers to multipliers
            var hpBonusMultiplier = (float)additionalHP * 1.5f;
            var atkBonusMultiplier = (float)additionalAtk * 1.5f;
            var defBonusMultiplier = (float)additionalDefense * 1.5f;
            
            // Apply fixed bonuses
            avatar.AddMaxHpPercent(hpBonusMultiplier);
            avatar.AddCustomStat(ECustomStat.AllDamageBonus, (int)atkBonusMultiplier);
            avatar.AddCustomStat(ECustomStat.DamageReduction, (int)defBonusMultiplier);

            Debug.Log($"{avatar} Stage Stat Bonus: HP {hpBonusMultiplier}, ATK {atkBonusMultiplier}, DEF {defBonusMultiplier}", 
                     avatar.transform);

            // Each connection beyond the first adds the player-count bonuses, with separate
            // constants for normal monsters and for all other types. With three connections the
            // multiplier is 2.
            if (NetworkServer.connections.Count > 1)
            {
                //플레이어 수 보정
                var playerNum = NetworkServer.connections.Count - 1;
                if (avatar.monsterType == EMonsterType.Normal)
                {
                    avatar.AddMaxHpPercent(playerNum * KeywordDatabase.GetConstValue("enemyBonusHpByPlayerNumber"));
                    avatar.AddCustomStat(ECustomStat.AllDamageBonus, KeywordDatabase.GetConstValue("enemyBonusDamageByPlayerNumber") * playerNum);    
                }
                else
                {
                    avatar.AddMaxHpPercent(playerNum * KeywordDatabase.GetConstValue("minibossBonusHpByPlayerNumber"));
                    avatar.AddCustomStat(ECustomStat.AllDamageBonus, KeywordDatabase.GetConstValue("minibossBonusDamageByPlayerNumber") * playerNum);
                }
            }

            // Healing to full after the max HP changes makes the traveler start at its new
            // maximum.
            avatar.HealPercent(100);
            avatar.GetComponent<UnitAI_NewBasic>().SetSocialID(socialID.name, socialID.aName.key, socialID.personality,
                socialID.alignment, socialID.npcRole.name, socialID.proceduralMerchantType, socialID.startingMoney, socialID.startingItems);
            // Registering the traveler with the floor lets ReleaseUnusedFloors destroy it together
            // with the floor.
            floor.floorRelatedNetworkObjects.Add(inst); 
        }
    }
    
    /// <summary>
    /// 해당 여행자의 등장을 방지 함.
    /// </summary>
    /// <param name="name">Avatar의 socialID</param>
    public void DisableTraveler(string name)
    {
        // Disables every group that has a member with that name, so SpawnTravelers rejects the
        // group when its index comes up.
        for (var i = travelerTable.Count - 1; i >= 0; i--)
        {
            var data = travelerTable[i];
            foreach (var avatar in data.travelers)
            {
                if (avatar.name == name)
                {
                    data.enabled = false;
                    break;
                }
            }

        }
    }
    
    #endregion

    #region 던전 환경 조정

    [Server]
    public void ClearBossSkipVote()
    {
        bossSkipVoteList.Clear();
    }

    /// <summary>
    /// The server adds the vote directly; clients go through a command that needs no authority.
    /// </summary>
    public void SkipVote(PlayerSpawner id)
    {
        if (isServer)
        {
            //서버일 경우(호스트 or 싱글플레이) 서버는 바로 호출
            LocalSkipVote(id);
            return;
        }
        CmdSkipVote(id);
    }

    [Command(requiresAuthority = false)]
    private void CmdSkipVote(PlayerSpawner id)
    {
        LocalSkipVote(id);
    }

    [Server]
    private void LocalSkipVote(PlayerSpawner id)
    {
        if (bossSkipVoteList.Contains(id))
        {
            //중복방지
            return;
        }
        bossSkipVoteList.Add(id);
    }

    #endregion
    
    /// <summary>
    /// Opens the leave wait that Update resolves: once every spawner is ready or the timeout is
    /// reached, the game restarts.
    /// </summary>
    public void RequestLeaveOnHost()
    {
        requestLeaveOnHost = true;
        requestLeaveTimer = REQUEST_LEAVE_TIMEOUT;
    }

    /// <summary>
    /// Acts only on a started run. Death count modulo 5 raises the pocket dimension chance:
    /// remainder 0 adds 5, remainder 2 adds 1, other remainders add nothing. With 10 deaths and no
    /// stored value the chance becomes 6. Update calls this on each owned arrival, so with those
    /// remainders the chance grows floor by floor. The traveler index is saved here as well.
    /// </summary>
    private void HandleStartFloorAfterSavingServerside(bool allowSave, string floorGuid, bool runStarted)
    {
        if (runStarted)
        {
            //디멘션 카운터
            var deathCount = SaveManager.Current.GetInt("DeathCount", 0);
            var ran = deathCount % 5;

            var pocketDimensionPercent = dungeonEnvironment.GetValueOrDefault("PocketDimensionPercent", 1);

            switch (ran)
            {
                case 0:
                    dungeonEnvironment["PocketDimensionPercent"] = pocketDimensionPercent + 5;
                    break;
                case 2:
                    dungeonEnvironment["PocketDimensionPercent"] = pocketDimensionPercent + 1;
                    break;
            }
            
            SaveManager.CurrentRun.SetInt("LastMetTravelerIdx", lastMetTravelerIdx);
            Debug.Log("여행자 생성 카운트 저장 : " + lastMetTravelerIdx);
        }
    }

    /// <summary>
    /// Writes the session into the run save as counted lists: a Count key, then indexed key and
    /// value entries for each table in enumeration order. LoadDungeon reads these key names back.
    /// </summary>
    private void SaveCurrentSessionData(string currentFloorGuid)
    {
        SaveManager.CurrentRun.SetFloat("PlayTime", playedRealtimeClientside);
        SaveManager.CurrentRun.SetBool("CountPlayTime", countPlayedRealtimeClientside);
            
        // Writes LastFloorGuid once, and only when at least one player position is recorded.
        foreach (var pair in eachPlayersPosition)
        {
            SaveManager.CurrentRun.SetString("LastFloorGuid", currentFloorGuid);
            break;
        }

        SaveManager.CurrentRun.SetInt("IssuedItemInstanceIDCount", issuedInstanceID.Count);
        var curIdx = 0;
        foreach (var instID in issuedInstanceID)
        {
            SaveManager.CurrentRun.SetInt($"IssuedItemInstanceID{curIdx}", instID);
            curIdx++;
        }

        SaveManager.CurrentRun.SetInt("GlobalItemStatCount", globalItemStatTable.Count);
        curIdx = 0;
        foreach (var kv in globalItemStatTable)
        {
            SaveManager.CurrentRun.SetString($"GlobalItemStatCount{curIdx}_Key", kv.Key);
            SaveManager.CurrentRun.SetString($"GlobalItemStatCount{curIdx}_Value", kv.Value);
            curIdx++;
        }
        
        SaveManager.CurrentRun.SetInt("DungeonEnvironmentCount", dungeonEnvironment.Count);
        
        curIdx = 0;
        foreach (var kv in dungeonEnvironment)
        {
            SaveManager.CurrentRun.SetString($"DungeonEnvironment{curIdx}_Key", kv.Key);
            SaveManager.CurrentRun.SetInt($"DungeonEnvironment{curIdx}_Value", kv.Value);
            curIdx++;
        }

        SaveManager.CurrentRun.SetInt("ProtectionPointSpawnCounter",
            RandomEnemyPhaseSpawner.ProtectionPointSpawnCounter);
    
        SaveManager.CurrentRun.SetInt("CustomTabletConditionQueryCount", customTabletConditionQuery.Count);
        {
            var entryIndex = 0;
            foreach (var kv in customTabletConditionQuery)
            {
                SaveManager.CurrentRun.SetInt($"CustomTabletConditionQuery{entryIndex}_InstanceID", kv.Key);
                SaveManager.CurrentRun.SetString($"CustomTabletConditionQuery{entryIndex}_Query", kv.Value);
                entryIndex++;
            }
        }
        
        SaveManager.CurrentRun.SetInt("OverrideTabletRotatableCount", overrideTabletRotatable.Count);
        {
            var entryIndex = 0;
            foreach (var kv in overrideTabletRotatable)
            {
                SaveManager.CurrentRun.SetInt($"OverrideTabletRotatable{entryIndex}_InstanceID", kv.Key);
                SaveManager.CurrentRun.SetBool($"OverrideTabletRotatable{entryIndex}_Rotatable", kv.Value);
                entryIndex++;
            }
        }
        
        SaveManager.CurrentRun.SetInt("OverrideItemNameCount", overrideItemName.Count);
        {
            var entryIndex = 0;
            foreach (var kv in overrideItemName)
            {
                SaveManager.CurrentRun.SetInt($"OverrideItemName{entryIndex}_InstanceID", kv.Key);
                SaveManager.CurrentRun.SetString($"OverrideItemName{entryIndex}_Name", kv.Value);
                entryIndex++;
            }
        }

        SaveManager.CurrentRun.SetInt("CustomTabletQueryCount", customTabletQuery.Count);
        {
            var entryIndex = 0;
            foreach (var kv in customTabletQuery)
            {
                SaveManager.CurrentRun.SetInt($"CustomTabletQuery{entryIndex}_InstanceID", kv.Key);
                SaveManager.CurrentRun.SetString($"CustomTabletQuery{entryIndex}_Query", kv.Value);
                entryIndex++;
            }
        }
    }

    [Server]
    public void LoadDungeon()
    {
        // Resets the session, then decides by FloorCount whether to generate a new run's lobby
        // stage or rebuild a saved run.
        currentWeatherInSession = EWeatherState.None;
        sortedStages.Clear();
        generatedFloors.Clear();
        eachStageHeads.Clear();
        stageProgress.Clear();
        dungeonEnvironment.Clear();
        constValueDictionary.Clear();
        constFloatValueDictionary.Clear();
        overrideTabletRotatable.Clear();
        customTabletConditionQuery.Clear();
        customTabletQuery.Clear();
        ResetProgressValidation();

        victoryType = 0;
        isGiveUpRun = false;
        goToEachOtherSessionOnGameOver = false;
        stageOrder = 0;

        raceId = SaveManager.CurrentRun.GetInt("CurrentGame", -1);
        DestinySeed = SaveManager.CurrentRun.GetInt("Seed", -1);

        // Both generators start from the same seed, so the stage seeds can be reproduced from
        // DestinySeed alone.
        playerSeedRand = new System.Random(DestinySeed);
        stageSeedRand = new System.Random(DestinySeed);

        var race = RaceDatabase.FindById(raceId);

        var floorCount = SaveManager.CurrentRun.GetInt("FloorCount", 0);
        // New run: the chapter number comes from the race, the play timer is off, and the lobby
        // stage is generated with order 0 and saved as the first stage.
        if (floorCount <= 0)
        {
            //새 게임
            dungeonEnvironment["ChapterNum"] = race.actualChapterNum;
            isRunStarted = false;
            countPlayedRealtimeClientside = false;
            playedRealtimeClientside = 0;

            RandomEnemyPhaseSpawner.SetProtectionPointSpawnCounter(0);
    
            stageProgress[race.lobbyStage.name] = 0;

            var allBossFlag = 0;
            if (hardModeEnvironment.TryGetValue("ALLBOSS", out var got))
            {
                allBossFlag = got;
                Debug.Log("LoadDungeon hardModeAllBoss: " + allBossFlag);
            }
            var floors = race.lobbyStage.GenerateStage(this, stageSeedRand.Next(), stageOrder++ ,true, 
                true, race.enhancedDisturbance, bossGenerateParameter, allBossFlag);
            foreach (var floor in floors)
            {
                AddToGeneratedFloor(floor);
            }
            sortedStages.Add(race.lobbyStage.name);
            SaveManager.CurrentRun.SetInt("StagesCount", 1);
            SaveManager.CurrentRun.SetString($"StageName{0}", race.lobbyStage.name);

            lastMetTravelerIdx = -1;
        }
        else
        {
            // Resume: rebuilds stage order and progress from the saved names, drawing one stage
            // seed per stage to realign stageSeedRand. It then deserializes each floor from
            // Floor{i}.
            var stageCount = SaveManager.CurrentRun.GetInt("StagesCount", 0);

            for (var i = 0; i < stageCount; i++)
            {
                var stageName = SaveManager.CurrentRun.GetString($"StageName{i}", "...");
                sortedStages.Add(stageName);
                stageSeedRand.Next();
                stageProgress[stageName] = i;
            }
            stageOrder = stageCount;

            isRunStarted = SaveManager.CurrentRun.GetBool("RunStarted", false);
            countPlayedRealtimeClientside = SaveManager.CurrentRun.GetBool("CountPlayTime", false);
            playedRealtimeClientside = SaveManager.CurrentRun.GetFloat("PlayTime", 0);

            //플로어를 목록에 추가
            for (var i = 0; i < floorCount; i++)
            {
                var deserializeObject = JsonConvert.DeserializeObject<FloorData>(
                    SaveManager.CurrentRun.GetString($"Floor{i}", "{}"));
                generatedFloors.Add(deserializeObject.guid, deserializeObject);
            }

            //각 스테이지의 머리를 등록
            for (var i = 0; i < sortedStages.Count; i++)
            {
                // Heads are keyed by the saved StageName{i} and looked up through StageHead_. A
                // saved head guid that no loaded floor carries is skipped.
                var stageName = SaveManager.CurrentRun.GetString($"StageName{i}", "...");
                var stageHead = SaveManager.CurrentRun.GetString($"StageHead_{sortedStages[i]}", "");

                if (generatedFloors.ContainsKey(stageHead))
                {
                    eachStageHeads[stageName] = generatedFloors[stageHead];
                }
            }

            lastMetTravelerIdx = SaveManager.CurrentRun.GetInt("LastMetTravelerIdx", -1);
            RandomEnemyPhaseSpawner.SetProtectionPointSpawnCounter(SaveManager.CurrentRun.GetInt("ProtectionPointSpawnCounter", 0));
        }

        //여행자 생성 목록
        travelerTable.Clear();
        // Traveler order: shuffles a copy of the inspector list with a generator seeded by
        // DestinySeed, keeps the first two groups and enables them. The same seed yields the same
        // two groups in the same order.
        travelerTable.AddRange(travelers);
        System.Random travelerGetRandom = new System.Random(DestinySeed);
        travelerTable.Shuffle(travelerGetRandom);
        if (travelerTable.Count > 2)
        {
            travelerTable.RemoveRange(2, travelerTable.Count - 2);
        }
        //모두 활성화
        foreach (var traveler in travelerTable)
        {
            traveler.enabled = true;
        }
        
        // Reloads every instance id issued before, so GenerateInstanceID will not hand one out
        // again.
        issuedInstanceID.Clear();
        var count = SaveManager.CurrentRun.GetInt("IssuedItemInstanceIDCount", 0);
        for (var i = 0; i < count; i++)
        {
            var instID = SaveManager.CurrentRun.GetInt($"IssuedItemInstanceID{i}", -1);
            issuedInstanceID.Add(instID);
        }
        

        var deCount = SaveManager.CurrentRun.GetInt("DungeonEnvironmentCount", 0);
        for (var i = 0; i < deCount; i++)
        {
            var deKey = SaveManager.CurrentRun.GetString($"DungeonEnvironment{i}_Key", "");
            var deValue = SaveManager.CurrentRun.GetInt($"DungeonEnvironment{i}_Value", 0);
            if (!string.IsNullOrEmpty(deKey))
            {
                dungeonEnvironment[deKey] = deValue;
                // A saved RedMerchant above 0 re-applies the mutual -100 relation between
                // merchants and players.
                if (deKey == "RedMerchant")
                {
                    if (deValue > 0)
                    {
                        RuntimeFactionManager.Instance.SetRelationValue("Merchant","Player",-100);
                        RuntimeFactionManager.Instance.SetRelationValue("Player","Merchant",-100);
                    }
                }
            }
        }

        // Applies only when no chance was saved and deaths exceed five. A seed divisible by 10
        // starts at 10 percent. Otherwise a death count with remainder 2 modulo 4 starts at 7. In
        // other cases the key stays absent and readers fall back to 1.
        if (!dungeonEnvironment.ContainsKey("PocketDimensionPercent"))
        {
            var deathCount = SaveManager.Current.GetInt("DeathCount", 0);
            if (deathCount > 5)
            {
                if (DestinySeed % 10 == 0)
                { //1/10의 확률로 시작점부터 포개지는 이격이 생김
                    dungeonEnvironment["PocketDimensionPercent"] = 10;
                }
                else
                {
                    var ran = deathCount % 4;
                    if (ran == 2)
                    {
                        dungeonEnvironment["PocketDimensionPercent"] = 7;
                    }
                }
            }
        }

        // Copies the database constants into the synced tables so clients read the server's
        // values.
        foreach (var kv in KeywordDatabase.ConstValueDictionary)
        {
            constValueDictionary[kv.Key] = kv.Value;
        }

        foreach (var kv in KeywordDatabase.ConstFloatValueDictionary)
        {
            constFloatValueDictionary[kv.Key] = kv.Value;
        }

        {
            var entryCount = SaveManager.CurrentRun.GetInt("CustomTabletConditionQueryCount", 0);
            for (var i = 0; i < entryCount; i++)
            {
                var instID = SaveManager.CurrentRun.GetInt($"CustomTabletConditionQuery{i}_InstanceID", -1);
                var query = SaveManager.CurrentRun.GetString($"CustomTabletConditionQuery{i}_Query", "");
                customTabletConditionQuery[instID] = query;
            }
        }
            
        {
            var entryCount = SaveManager.CurrentRun.GetInt("CustomTabletQueryCount", 0);
            for (var i = 0; i < entryCount; i++)
            {
                var instID = SaveManager.CurrentRun.GetInt($"CustomTabletQuery{i}_InstanceID", -1);
                var query = SaveManager.CurrentRun.GetString($"CustomTabletQuery{i}_Query", "");
                customTabletQuery[instID] = query;
            }
        }

        {
            var entryCount = SaveManager.CurrentRun.GetInt("OverrideTabletRotatableCount", 0);
            for (var i = 0; i < entryCount; i++)
            {
                var instID = SaveManager.CurrentRun.GetInt($"OverrideTabletRotatable{i}_InstanceID", -1);
                var rotatable = SaveManager.CurrentRun.GetBool($"OverrideTabletRotatable{i}_Rotatable", false);
                overrideTabletRotatable[instID] = rotatable;
            }
        }
        
        {
            var entryCount = SaveManager.CurrentRun.GetInt("OverrideItemNameCount", 0);
            for (var i = 0; i < entryCount; i++)
            {
                var instID = SaveManager.CurrentRun.GetInt($"OverrideItemName{i}_InstanceID", -1);
                var nameValue = SaveManager.CurrentRun.GetString($"OverrideItemName{i}_Name", "");
                overrideItemName[instID] = nameValue;
            }
        }
        
        {
            // Derived drop values, stored under upper-case keys. The unit percent is 100 divided
            // by the default item drop weight, truncated; the maximum is that result times the max
            // same-combo weight. A weight of 20 and a max of 3 give 5 and 15.
            var itemDropWeightValue = "defaultItemDropWeight".ToUpperInvariant();
            var defaultItemDropWeight = constValueDictionary.GetValueOrDefault(itemDropWeightValue, 0);
            var percent = "adaptiveItemDropUnitPercent".ToUpperInvariant();
            var adaptiveUnitPercent = (int) (100f / defaultItemDropWeight);
            constValueDictionary[percent] = adaptiveUnitPercent;
            
            var maxSameComboItemDropWeightValue = "maxSameComboItemDropWeight".ToUpperInvariant();
            var maxSameComboItemDropWeight = constValueDictionary.GetValueOrDefault(maxSameComboItemDropWeightValue, 0);
            var maxAdaptiveDropPercent = "adaptiveItemDropUnitPercent_Max".ToUpperInvariant();
            var adaptiveMaxPercent = adaptiveUnitPercent * maxSameComboItemDropWeight;
            constValueDictionary[maxAdaptiveDropPercent] = adaptiveMaxPercent;
        }

        // Runs the race's load script as a coroutine. Errors thrown while starting it are logged
        // with the race id.
        if (race != null && !string.IsNullOrWhiteSpace(race.onLoadCompletedMiniscript))
        {
            try
            {
                StartCoroutine(MiniscriptUtility.RunScriptCoroutine(race.onLoadCompletedMiniscript, null));
            }
            catch (Exception e)
            {
                Debug.LogError($"LoadDungeon : Error running onLoadCompletedMiniscript. RaceID={raceId}");
                Debug.LogException(e);
                
            }
        }
    }

    #region RPC (보호의 이성, 파괴된 이성 변동)

    /// <summary>
    /// Returns true only after the unit has taken max hits. The first hit records 1 and plays the
    /// activate effect; hits two and three increment and activate. The fourth hit increments to 4
    /// and plays the break effect but still returns false. From the fifth hit on, the call returns
    /// true without effects.
    /// </summary>
    [Server]
    public bool BreakShieldOfReason(UnitAvatar target)
    {
        if (target == null)
        {
            return false;
        }
        
        var pos = target.transform.position;
        var centerY = target.TopdownActor ? target.TopdownActor.CenterYPos : 0;
        if (!protectionOfRationalTable.ContainsKey(target))
        {
            protectionOfRationalTable[target] = 1;
            RpcActivateShieldOfReason(pos, centerY);
        }
        else
        {
            if (protectionOfRationalTable[target] >= max)
            {//완파 처리 
                return true;
            }

            protectionOfRationalTable[target]++;
            
            if (protectionOfRationalTable[target] >= max)
            { //깬 타입
                RpcBreakShieldOfReason(pos, centerY);
            }
            else
            {
                RpcActivateShieldOfReason(pos, centerY);
            }
        }

        return false;
    }

    /// <summary>
    /// Plays the sound and effect at the unit's height on every client. In solo play, from this
    /// client's third activation and while the tutorial flag is unset, it shows the tutorial. The
    /// server pauses time and the dialog's confirm restores time scale 1, then the flag is saved as
    /// seen.
    /// </summary>
    [ClientRpc]
    private void RpcActivateShieldOfReason(Vector2 position, float height)
    {
        RuntimeManager.PlayOneShot(protectionOfRationalSoundEvent, position);
        SpriteFx.Pool.Spawn(protectionOfRationalFxPrefab, position).SetBodyYPos(height);
        //혼자 플레이할 때 일정 횟수 이상 발동하면 튜토리얼 안내 메세지 출력
        if (PlayerSpawner.MultiplayerList.Count == 1)
        {
            if (++protectionOfRationalTutorialCounter > 2 && SaveManager.Current.GetBool("ProtectionOfRationalTutorial", true))
            {
                if (isServer)
                {
                    GameTimeManager.Instance.Pause();
                }
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenImageYes(protectionOfRationalTutorialTitle.ToString(), protectionOfRationalImagePrefab, protectionOfRationalTextPrefab, () =>
                {
                    if (isServer)
                    {
                        GameTimeManager.Instance.ResetTimeScaleTo1();
                    }
                });
                
                SaveManager.Current.SetBool("ProtectionOfRationalTutorial", false);
                SaveManager.Save(true, false);
            }
        }
    }
    
    /// <summary>
    /// Same pattern for the break: in solo play the tutorial shows on the first break, and again
    /// until its flag has been saved.
    /// </summary>
    [ClientRpc]
    private void RpcBreakShieldOfReason(Vector2 position, float height)
    {
        RuntimeManager.PlayOneShot(breakProtectionSoundEvent, position);
        SpriteFx.Pool.Spawn(breakProtectionFxPrefab, position).SetBodyYPos(height);
        
        //혼자 플레이할 때 처음 파괴되면 튜토리얼 안내 메세지 출력
        if (PlayerSpawner.MultiplayerList.Count == 1)
        {
            if (SaveManager.Current.GetBool("ProtectionOfRationalBrokenTutorial", true))
            {
                if (isServer)
                {
                    GameTimeManager.Instance.Pause();
                }
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenImageYes(protectionOfRationalBrokenTutorialTitle.ToString(), protectionOfRationalBrokenImagePrefab, protectionOfRationalBrokenTextPrefab, () =>
                {
                    if (isServer)
                    {
                        GameTimeManager.Instance.ResetTimeScaleTo1();
                    }
                });
                
                SaveManager.Current.SetBool("ProtectionOfRationalBrokenTutorial", false);
                SaveManager.Save(true, false);
            }
        }
    }

    #endregion

    #region Logger

    /// <summary>
    /// Only the server broadcasts; a call on a client does nothing.
    /// </summary>
    public void ChoiceLog(string avatarName, string choiceLocKey)
    {
        //서버가 호출해서 클라에서도 선택한 내용 볼 수 있도록
        if (isServer)
        {
            RpcChoiceLog(avatarName, choiceLocKey);
        }
    }

    /// <summary>
    /// Fills NAME and the localized choice into the choice message on every client.
    /// </summary>
    [ClientRpc]
    private void RpcChoiceLog(string avatarName, string choiceLocKey)
    {
        Loc.KeywordValue[] kvs = new[]
        {
            new Loc.KeywordValue("NAME", avatarName),
            new Loc.KeywordValue("CHOICE", Loc._(choiceLocKey))
        };
        
        GameLogWriter.Instance.WriteLog(Loc.Convert(multiplayerMessage_Choice.ToString(), kvs),
            Color.white);
    }

    #endregion
    

    #region Attack Bullet

    /// <summary>
    /// Server. 네트워크 상 공유해야 하는 공격 성공 이펙트 및 사운드를 클라이언트에 전파
    /// </summary>
    /// <param name="ownerNetId">공격한 아바타</param>
    /// <param name="angle">각도</param>
    [Server]
    public void BroadcastAttackBullet(uint ownerNetId, bool canBeTransparentOnMultiplayer, string bulletName, Vector3 position, float angle, int bodyMaterial)
    {
        // Forwards the hit to every client, which shows it from the bullet prefab's own sound and
        // effect.
        RpcAttackBullet(ownerNetId, canBeTransparentOnMultiplayer, bulletName, position, angle, bodyMaterial);
    }

    /// <summary>
    /// Looks up the bullet prefab by name; a client without it shows nothing. The sound's Material
    /// parameter takes bodyMaterial, and the instance is released right after starting, so FMOD
    /// frees it when it finishes. The effect faces angle plus the prefab's offset, jittered by up
    /// to half its angle error either way.
    /// </summary>
    [ClientRpc]
    private void RpcAttackBullet(uint ownerNetId, bool canBeTransparentOnMultiplayer, string bulletName, Vector3 position, float angle, int bodyMaterial)
    {
        var bulletPrefab = Bullet.Pool.GetPrefab(bulletName);
        if (bulletPrefab)
        {
            if (!bulletPrefab.attackSucceededSoundEvent.IsNull)
            {
                EventInstance soundInst = RuntimeManager.CreateInstance(bulletPrefab.attackSucceededSoundEvent);
                soundInst.setParameterByName("Material", bodyMaterial);
                soundInst.set3DAttributes(RuntimeUtils.To3DAttributes(position));
                soundInst.start();
                soundInst.release();
            }
            if (bulletPrefab.attackSucceededFxPrefab)
            {
                var spawned = SpriteFx.Pool.Spawn(bulletPrefab.attackSucceededFxPrefab, position);
                var sizeError = bulletPrefab.attackSucceededFxAngleError * 0.5f;
                spawned.SetRotation(new Vector3(0,0,angle + bulletPrefab.attackSucceededFxAngleOffset + Random.Range(-sizeError, sizeError)));
                // For multiplayer transparency the effect is told whether the watching player
                // fired the shot: 1 for the owner's own shot, 0 otherwise.
                if (canBeTransparentOnMultiplayer && GameCamera.Instance && GameCamera.Instance.Observer)
                {
                    int fatherType = GameCamera.Instance.Observer.netId != ownerNetId 
                        ? 0 
                        : 1;
                    spawned.SetTransparentOnMultiplayer(true, fatherType);
                }
            }
        }
    }
    
    /// <summary>
    /// Server. 네트워크 상 공유해야 하는 탄환 파괴 연출을 클라이언트에 전파
    /// </summary>
    /// <param name="ownerNetId">공격한 아바타</param>
    /// <param name="angle">각도</param>
    [Server]
    public void BroadcastDestroyBullet(uint ownerNetId, bool canBeTransparentOnMultiplayer,
        string bulletName, Vector3 position, float height,
        float angle, float rangeBonus)
    {
        RpcBulletDestroyed(ownerNetId, canBeTransparentOnMultiplayer, bulletName, position, height, angle, rangeBonus);
    }

    /// <summary>
    /// Hands the visuals to the prefab's destroy module when it has one.
    /// </summary>
    [ClientRpc]
    private void RpcBulletDestroyed(uint ownerNetId, bool canBeTransparentOnMultiplayer, string bulletName, Vector3 position, float height, float angle, float rangeBonus)
    {
        var bulletPrefab = Bullet.Pool.GetPrefab(bulletName);
        if (bulletPrefab && bulletPrefab.DestroyModule)
        {
            bulletPrefab.DestroyModule.CreateDestroyVisualOnClient(ownerNetId, canBeTransparentOnMultiplayer, position, height, angle, rangeBonus);
        }
    }

    #endregion

    #region 화염 지대

    /// <summary>
    /// Skipped while time is stopped. An owner with flame ground scales radius and tick count by
    /// its percentages: radius 2 at 150 percent becomes 3, and duration 8 at 50 percent becomes 4,
    /// with fractions truncated. The scaled area goes to all clients.
    /// </summary>
    [Server]
    public void CreateFlameGround(UnitAvatar owner, Vector2 position, float radius, int tickDuration)
    {
        if (Time.timeScale <= float.Epsilon)
        {
            return;
        }
        
        if (owner && owner.HasFlameGround())
        {
            radius = (radius * owner.GetFlameGround().rangePercent / 100f);
            tickDuration = (int)(tickDuration * owner.GetFlameGround().durationPercent / 100f);
        }
        
        RpcCreateFlameGround(owner, position, radius, tickDuration);
    }

    /// <summary>
    /// Each peer adds the area and draws its cells with a +1 count; the area is drawn again with -1
    /// when it expires.
    /// </summary>
    [ClientRpc]
    private void RpcCreateFlameGround(UnitAvatar owner, Vector2 position, float radius, int tickDuration)
    {
        var area = new FlameArea(owner, position, radius, tickDuration);
        currentFlameAreas.Add(area);
        DrawFlameGroundFx(area, 1);
    }

    /// <summary>
    /// Maps the area onto 0.5-unit cells over a span 2r wide and r tall, giving an ellipse twice as
    /// wide as it is high. For r = 1 that is 4 by 2 cells, starting two cells left of and one below
    /// the centre cell. A span of at most 1 by 1 lights only the centre cell, and a span of exactly
    /// 2 by 1 lights both cells without the ellipse test.
    /// </summary>
    [Client]
    private void DrawFlameGroundFx(FlameArea area, int direction)
    {
        Vector2 position = area.position;
        var positionX = Mathf.RoundToInt(position.x / 0.5f);
        var positionY = Mathf.RoundToInt(position.y / 0.5f);
        var xCount = Mathf.CeilToInt(area.radius * 2 / 0.5f);
        var yCount = Mathf.CeilToInt(area.radius / 0.5f);

        if (xCount <= 1 && yCount <= 1)
        {
            CreateFlameGroundFx(positionX, positionY, direction);
        }
        else
        {
            var xStart = positionX;
            var yStart = positionY;
            if (xCount > 1)
            {
                xStart -= xCount / 2;
            }

            if (yCount > 1)
            {
                yStart -= yCount / 2;
            }

            var fill = xCount == 2 && yCount == 1;
            for (var x = xStart; x < xStart + xCount; x++)
            {
                for (var y = yStart; y < yStart + yCount; y++)
                {
                    // Cell offsets are measured against radii 2r and r. For r = 1, the cell two
                    // left and one down gives 1 + 1 = 2 and stays dark, while the cell one to the
                    // right gives 0.25 and is lit.
                    if (fill || IsInsideEllipse(new Vector2(positionX, positionY), area.radius * 2, area.radius, x, y))
                    {
                        CreateFlameGroundFx(x, y, direction);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cells are placed relative to this object's position and centred at index times 0.5 plus
    /// 0.25. Cells blocked for characters are ignored in both directions. Above a count of 0, an
    /// effect is spawned if the cell has none active, jittered by whole sixteenths of a unit. At 0
    /// or below, the effect fades, despawns and is forgotten.
    /// </summary>
    [Client]
    private void CreateFlameGroundFx(int x, int y, int direction)
    {
        var flameGradation = 0.0625f;
        var offsetX = x * 0.5f + 0.25f;
        var offsetY = y * 0.5f + 0.25f;
        if (!Physics2D.OverlapPoint(transform.position + new Vector3(offsetX, offsetY), CombatManager.BlockCharacterLayerMask))
        {
            flameGroundHash.TryGetValue(new Vector2Int(x, y), out int result);
            flameGroundHash[new Vector2Int(x, y)] = result + direction;
            if (flameGroundHash[new Vector2Int(x, y)] > 0)
            {
                if (!flameFx.ContainsKey(new Vector2Int(x, y)) ||
                    flameFx[new Vector2Int(x, y)] == null || !flameFx[new Vector2Int(x, y)].gameObject.activeSelf)
                {
                    FlameGroundFx instance = flameGroundFxPool.Spawn(transform.position + new Vector3(offsetX + Random.Range(-2, 2) * flameGradation, offsetY + Random.Range(-2, 1) * flameGradation));
                    flameFx[new Vector2Int(x, y)] = instance;
                }
            }
            else
            {
                if (flameFx.ContainsKey(new Vector2Int(x, y)))
                {
                    if (flameFx[new Vector2Int(x, y)] != null)
                    {
                        flameGroundFadeFxPool.Spawn(flameFx[new Vector2Int(x, y)].transform.position);
                        flameFx[new Vector2Int(x, y)].Despawn();
                    }
                    flameFx.Remove(new Vector2Int(x, y));
                }
            }
        }
    }

    /// <summary>
    /// Normalized ellipse test: the point is inside when the squares of the scaled offsets sum to
    /// at most 1, so points on the boundary count as inside.
    /// </summary>
    private static bool IsInsideEllipse(Vector2 ellipsePosition, float radiusX, float radiusY, float pointX,
        float pointY)
    {
        var dx = (pointX - ellipsePosition.x) / radiusX;
        var dy = (pointY - ellipsePosition.y) / radiusY;

        return dx * dx + dy * dy <= 1;
    }

    #endregion
    

    #region 채팅

    /// <summary>
    /// Empty or whitespace messages are dropped after trimming. The host broadcasts directly; other
    /// clients send a command that needs no authority, and the server relays it to everyone.
    /// </summary>
    [Client]
    public void Chat(PlayerAvatar avatar, string name, string message)
    {
        message = NormalizeChatMessage(message);
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        if (isServer)
        {
            RpcChat(avatar, name, message);
            return;
        }
        CmdChat(avatar, name, message);
    }

    /// <summary>
    /// Trims, cuts to ChatMessageMaxLength, then trims the cut end. A 130-character line keeps its
    /// first 120 characters, minus any trailing spaces.
    /// </summary>
    private static string NormalizeChatMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return string.Empty;
        }

        message = message.Trim();
        if (message.Length > ChatMessageMaxLength)
        {
            message = message.Substring(0, ChatMessageMaxLength).TrimEnd();
        }

        return message;
    }

    [Command(requiresAuthority = false)]
    private void CmdChat(PlayerAvatar avatar, string name, string message)
    {
        RpcChat(avatar, name, message);
    }

    /// <summary>
    /// Each client logs the line as name : message in cyan and shows a bubble over the avatar if it
    /// still exists.
    /// </summary>
    [ClientRpc]
    private void RpcChat(PlayerAvatar avatar, string name, string message)
    {
        var log = name + " : " + message;
        Debug.Log(log);
        GameLogWriter.Instance.WriteLog(log, Color.cyan);

        if (avatar)
        {
            avatar.CreateChatBubble(message);
        }
    }

    #endregion

    #region 팩션 적대 변동

    /// <summary>
    /// A kill counts as a crime when the NPC has a social id, the damage came from a unit of the
    /// Player faction, and the NPC's faction rates Player above 21. Every player then gets the
    /// crime debuff. Killing a merchant sets merchants and players to -100 in both directions,
    /// announces it and records RedMerchant so a resumed run restores it. CrimeCount rises by one
    /// per crime.
    /// </summary>
    public void NPCDeadCheckServerside(UnitAI_NewBasic npc, DamageInstance damageInstance)
    {
        if (damageInstance == null)
        {
            return;
        }

        if (npc && npc.Avatar && !string.IsNullOrWhiteSpace(npc.socialID) && damageInstance.origin)
        {
            UnitAvatar attacker = damageInstance.origin as UnitAvatar;
            if (attacker != null && attacker.faction == "Player" && RuntimeFactionManager.Instance.GetRelationValue(npc.Avatar.faction, "Player") > 21)
            {
                Debug.Log("Crime");
                foreach (var spawner in PlayerSpawner.MultiplayerList)
                {
                    if (spawner && spawner.PlayerAvatar)
                    {
                        spawner.PlayerAvatar.ApplyBuff(crimeDebuff, 1f, null, true);
                    }
                }

                if (npc.Avatar.faction == "Merchant")
                {
                    RuntimeFactionManager.Instance.SetRelationValue("Merchant", "Player", -100);
                    RuntimeFactionManager.Instance.SetRelationValue("Player", "Merchant", -100);
                    RpcMerchantsHostileChange();
                    dungeonEnvironment["RedMerchant"] = 1;
                }

                var crimeCount = SaveManager.CurrentRun.GetInt("CrimeCount", 0);
                SaveManager.CurrentRun.SetInt("CrimeCount", crimeCount + 1);
            }
        }
    }

    /// <summary>
    /// Shows the merchants-hostile message for three seconds on every client.
    /// </summary>
    [ClientRpc]
    private void RpcMerchantsHostileChange()
    {
        UIManager.Instance.GetElement<UI_SystemMessage>().Open(factionHostileChangeMessage_Merchant.ToString(), 3f);
    }

    /// <summary>
    /// Sends the message at most once until a scene change clears the flag.
    /// </summary>
    [Server]
    public void NotifyWanderersHostile()
    {
        if (wanderersHostileNotified)
        {
            return;
        }

        wanderersHostileNotified = true;
        RpcWanderersHostileChange();
    }

    [ClientRpc]
    private void RpcWanderersHostileChange()
    {
        UIManager.Instance.GetElement<UI_SystemMessage>().Open(factionHostileChangeMessage_Wanderer.ToString(), 3f);
    }

    #endregion

    #region 체인 라이트닝

    /// <summary>
    /// Jumps up to count times, one jump per 0.05 seconds. Each jump searches around the first
    /// target, picks the eligible unit nearest the last unit struck and deals lightning projectile
    /// damage to it. The chain stops early when the owner or the first target is destroyed, or when
    /// no unit qualifies. No unit is struck twice, and the first target is not struck again.
    /// </summary>
    private IEnumerator CreateChainLightningCoroutine(int count, string damageId, float originDamage, UnitAvatar owner, UnitAvatar hitTarget, EDamageFromType damageFromType)
    {
        List<UnitAvatar> alreadyHitList = new List<UnitAvatar>();
        UnitAvatar lastHitUnit = hitTarget;
        for (int i = 0; i < count; i++)
        {
            if (!owner || !hitTarget)
            {
                yield break;
            }

            // Falls back to the first target's centre when the last struck unit is gone.
            Vector2 fromPosition = lastHitUnit ? lastHitUnit.TopdownActor.Position_Center : hitTarget.TopdownActor.Position_Center;
            UnitAvatar target = SearchTargetForChainLightning(alreadyHitList, owner, fromPosition, hitTarget);
            if (!target)
            {
                yield break;
            }

            Vector3 direction = target.transform.position - hitTarget.transform.position;
            DamageInstance damage = DamageInstance.GetDamage(owner, damageId, target.transform.position, owner.GetHostileFactionLayers(EDamageFromType.None), originDamage, EDamageType.Projectile, damageFromType, direction.normalized, 0, 0f);
            damage.elementalType = EDamageElementalType.Lightning;
            target.ApplyDamage(damage);
            alreadyHitList.Add(target);
            // Clients draw the arc from the previous unit's centre to the new target's centre.
            RpcCreateChainLightning(owner.netId, fromPosition, target.TopdownActor.Position_Center);
            lastHitUnit = target;
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>
    /// The coroutine runs on this manager rather than on the units, and checks on each jump that
    /// the owner and the first target still exist.
    /// </summary>
    public void CreateChainLightning(int count, string damageId, float originDamage, UnitAvatar owner, UnitAvatar hitTarget, EDamageFromType damageFromType)
    {
        StartCoroutine(CreateChainLightningCoroutine(count, damageId, originDamage, owner, hitTarget, damageFromType));
    }

    /// <summary>
    /// Stretches the line effect's height to the distance between the two points and rotates it
    /// toward the target, then adds an end-point effect. Both are marked for multiplayer
    /// transparency by whether the observer owns the chain, and the sound plays at the target.
    /// </summary>
    [ClientRpc]
    private void RpcCreateChainLightning(uint ownerNetId, Vector3 startPos, Vector3 targetPos)
    {
        Vector3 direction = targetPos - startPos;
        var line = SpriteFx.Pool.Spawn(chainLightningLineFxPrefab, startPos);
        Vector2 size = line.animator2D.GetSize();
        size.y = direction.magnitude;
        line.animator2D.SetSize(size);
        line.SetRotation(new Vector3(0, 0, BratavexUtility.GetAngleFromVector(direction)));
        var endPoint = SpriteFx.Pool.Spawn(chainLightningEndPointFxPrefab, targetPos);
        if (GameCamera.Instance && GameCamera.Instance.Observer)
        {
            int fatherType = GameCamera.Instance.Observer.netId != ownerNetId
                ? 0
                : 1;
            line.SetTransparentOnMultiplayer(true, fatherType);
            endPoint.SetTransparentOnMultiplayer(true, fatherType);
        }

        if (!chainLightningSoundEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(chainLightningSoundEvent, targetPos);
        }
    }

    /// <summary>
    /// Overlaps a 6-unit circle around the first target on the 1F layer and keeps the valid unit
    /// nearest fromPosition by squared distance. A valid unit is reached through a hitbox, is a
    /// living UnitAvatar not yet struck and not the first target, can be targeted, and is hostile
    /// to the owner's faction.
    /// </summary>
    private UnitAvatar SearchTargetForChainLightning(List<UnitAvatar> alreadyHitList, UnitAvatar owner, Vector3 fromPosition, UnitAvatar hitTarget)
    {
        int hitCount = BratavexPhysics2D.OverlapCircle(hitTarget.transform.position, 6f, chainLightningHits, CombatManager.Topdown1FLayerMask);
        UnitAvatar nearest = null;
        for (int i = 0; i < hitCount; i++)
        {
            Hitbox hitbox = chainLightningHits[i].GetComponent<Hitbox>();
            if (hitbox)
            {
                CombatBehaviour combat = hitbox.GetCombatBehaviour(0);
                if (combat)
                {
                    UnitAvatar unit = combat as UnitAvatar;
                    if (unit && !alreadyHitList.Contains(unit) && !unit.IsDead && unit != hitTarget && !unit.canBeTarget.IsFalse()
                        && CombatManager.ContainsAttackableFaction(unit.GetHostileFactionLayers(EDamageFromType.None), owner.faction))
                    {
                        if (!nearest)
                        {
                            nearest = unit;
                        }
                        else
                        {
                            float nearestDistance = (nearest.transform.position - fromPosition).sqrMagnitude;
                            if ((unit.transform.position - fromPosition).sqrMagnitude < nearestDistance)
                            {
                                nearest = unit;
                            }
                        }
                    }
                }
            }
        }

        return nearest;
    }

    #endregion

    #region INTERACTION_TABLE


    #region Give

    /// <summary>
    /// Any client may send this command. It is ignored unless sender owns the giver, both units and
    /// the item entity exist, and quantity is positive. The first stack found must hold at least
    /// quantity; that many are removed and handed to the receiver under the same instance id.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void GiveItem(UnitAvatar give, UnitAvatar receive, int entityID, sbyte quantity, NetworkConnectionToClient sender = null)
    {
        var itemEntity = ItemDatabase.FindItemById(entityID);
        // Only the giver's own connection may give from its inventory
        if (!give || !receive || !itemEntity || quantity <= 0 || give.connectionToClient != sender)
        {
            return;
        }

        if (give.Inventory.HasItem(itemEntity, out var containerIndex, out var slotIndex, out var ownedCount) && quantity <= ownedCount)
        {
            var instanceID =
                give.Inventory.FindItem(containerIndex, slotIndex);
            give.Inventory.DecreaseItemQuantity(containerIndex, slotIndex, quantity);
            receive.Inventory.AddItem(new ItemMetadata(instanceID.InstanceID, instanceID.EntityID, quantity));
        }
    }

    #endregion


    #endregion

    #region 날씨

    /// <summary>
    /// Forwards the rain toggle to every client.
    /// </summary>
    [Server]
    public void ServerSetRainState(bool state)
    {
        RpcSetRainState(state);
    }

    /// <summary>
    /// Toggles the rain object and flashes the screen white at 10 percent alpha for half a second
    /// of scaled time.
    /// </summary>
    [ClientRpc]
    private void RpcSetRainState(bool state)
    {
        if (GameCamera.Instance)
        {
            GameCamera.Instance.rainControl.SetActive(state);
        }

        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 1f, 1f, 0.1f), 0.5f, EFlashScreenTImeType.SCALED);
        }
    }

    /// <summary>
    /// The int maps straight onto EWeatherState: 0 none, 1 rain, 2 snow. Clients apply it through
    /// HookWeatherState.
    /// </summary>
    [Server]
    public void ServerSetWeatherStateInSession(int state)
    {
        currentWeatherInSession = (EWeatherState)state;
    }

    private void HookWeatherState(EWeatherState oldValue, EWeatherState newValue)
    {
        if (GameCamera.Instance)
        {
            GameCamera.Instance.UpdateWeather(newValue, false, false);
        }
    }

    #endregion

    #region 버전 확인

    /// <summary>
    /// Hosts ignore it; other clients with Steam initialized join the given lobby.
    /// </summary>
    [ClientRpc]
    public void RpcLobbyCreatedSoJoin(ulong lobbyId)
    {
        if (NetworkServer.active)
            return;
        var manager = SingletonObject.Find("SteamManager");
        if (manager && API.App.Initialized)
        {
            Debug.Log($"Re-Join to Host's Lobby :{lobbyId}");
            if (manager.TryGetComponent<LobbyManager>(out var lm))
            {
                lm.Join(lobbyId);
            }
        }
    }

    #endregion

    #region 시간.

    /// <summary>
    /// One loop for every peer. Clients keep lobby state and play time. The server runs the
    /// validation and leave timeouts and the travel queue. Every peer ticks flame areas, and the
    /// server restores the save throttle.
    /// </summary>
    private void Update()
    {
        if (isClient)
        {
            // While rejoin phase 1 lasts, each timer period joins lobbyCreatedSteamId when not in
            // a lobby, or leaves the lobby when the id is 0.
            if (!NetworkServer.active && lobbyCreatedPhase == 1)
            {//로비 재참여 대기 중이면 주기적으로 로비 참여 상태를 맞춤
                if (rejoinLobbyTimer.Update(Time.deltaTime))
                {
                    var manager = SingletonObject.Find("SteamManager");
                    if (manager && API.App.Initialized)
                    {
                        if (manager.TryGetComponent<LobbyManager>(out var lm))
                        {
                            if (!lm.HasLobby && lobbyCreatedSteamId != 0)
                            {
                                lm.Join(lobbyCreatedSteamId);
                            }
                            else if (lm.HasLobby && lobbyCreatedSteamId == 0)
                            {
                                lm.Leave();
                            }
                        }    
                    }
                    
                }    
            }
            if (countPlayedRealtimeClientside)
            {
                playedRealtimeClientside += Time.deltaTime;
            }
        }

        if (isServer)
        {
            if (validateProgressWaiting)
            {
                validateProgressTimer -= Time.deltaTime;
                // Runs every frame while a round is open, so disconnected clients are noticed
                // without waiting for a reply.
                TryCompleteProgressValidation(validateProgressTimer <= 0);//타이머 만료 시 기다리지 않고 끝낸다
            }

            if (requestLeaveOnHost)
            {
                requestLeaveTimer -= Time.deltaTime;
                var timedOut = requestLeaveTimer <= 0;
                // Counts live spawners and those whose local data is readyToLeave. The restart
                // happens when all are ready or the timeout hits, and a forced restart is logged.
                int readyCount = 0;
                int waitingCount = 0;
                foreach (var manager in PlayerSpawner.MultiplayerList)
                {
                    if (manager)
                    {
                        waitingCount++;
                        if (manager.LocalDataStorage && manager.LocalDataStorage.readyToLeave)
                        {
                            readyCount++;
                        }
                    }
                }
                if (readyCount >= waitingCount || timedOut)
                {
                    if (timedOut && readyCount < waitingCount)
                    {
                        Debug.LogWarning($"RequestLeaveOnHost: only {readyCount}/{waitingCount} readyToLeave after {REQUEST_LEAVE_TIMEOUT}s. Forcing restart.");
                    }
                    requestLeaveOnHost = false;
                    try
                    {
                        foreach (var spawner in PlayerSpawner.MultiplayerList)
                        {
                            if (spawner && spawner.LocalDataStorage)
                            {
                                // A spawner whose server-side and local session choices are both 0
                                // made no choice and is skipped. Value 2 on either side means
                                // leaving the lobby.
                                var initValue = 0;
                                if (spawner.gotoMySessionOnGameOverServerside != initValue 
                                    || spawner.LocalDataStorage.goToEachOtherSessionOnGameOver_Local != initValue) //모두 기초값 0에서 변경되지 않았으면 아무것도 처리하지 않음
                                {
                                    var rebirthValue = 2;
                                    // Remote players are told through the target call to start
                                    // their own session. The host's own spawner is blocked from
                                    // the multi-zone trigger and leaves the lobby itself when
                                    // value 2 was chosen.
                                    if (!spawner.isOwned)
                                    {
                                        bool leaveLobbyCondition =
                                            spawner.LocalDataStorage.goToEachOtherSessionOnGameOver_Local == rebirthValue ||
                                            spawner.gotoMySessionOnGameOverServerside == rebirthValue;
                                        
                                        if (spawner.connectionToClient != null)
                                        {
                                            TargetUserGoToEachOtherSession(spawner.connectionToClient, leaveLobbyCondition);
                                        }
                                    }
                                    else
                                    {
                                        spawner.doNotGoToMultiZoneTrigger = true;
                                        try
                                        {
                                            bool leaveLobbyCondition =
                                                spawner.LocalDataStorage.goToEachOtherSessionOnGameOver_Local == rebirthValue ||
                                                spawner.gotoMySessionOnGameOverServerside == rebirthValue;
                                            if (leaveLobbyCondition) //독립 생활을 선택할 경우 현재 로비에서 나감
                                            {
                                                var manager = SingletonObject.Find("SteamManager");
                                                if (manager && API.App.Initialized && manager.TryGetComponent<LobbyManager>(out var lm))
                                                {
                                                    if (lm.HasLobby)
                                                    {
                                                        lm.Leave();
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            Debug.LogError("Error leaving lobby: " + e.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e);
                        Debug.LogError(e.StackTrace);
                    }
                    ((BratavexNetworkManager) NetworkManager.singleton).RestartGame();
                }
            }

            //이동 과정
            for (var i = travelingTransactions.Count - 1; i >= 0; i--)
            {
                // Walks back to front so RemoveAt keeps the remaining indices valid. A transaction
                // whose avatar was destroyed is dropped, and floors left empty by its departure
                // are released.
                if (!travelingTransactions[i].avatar)
                {
                    travelingTransactions.RemoveAt(i);
                    ReleaseUnusedFloors(null, false);//퇴장하여 트랜잭션이 지워질 때 사용하지 않는 층 삭제
                    continue;
                }
                FloorGenerator travellingFloor = null;
                // The last floor with a matching guid wins. A missing floor is logged every frame
                // and the transaction stays queued.
                foreach (var floor in FloorGenerator.FloorGenerators)
                {
                    if (floor.guid == travelingTransactions[i].floorGuid)
                    {
                        travellingFloor = floor;
                    }
                }

                if (travellingFloor != null)
                {
                    if (travellingFloor.GenerateSuccess)
                    {
                        var tr = travelingTransactions[i];
                        
                        // ServerPrepareTravel runs once, on the first frame the floor reports
                        // GenerateSuccess; the wait timer only counts from then on.
                        if (!tr.prepared)
                        {
                            tr.avatar.ServerPrepareTravel();
                            tr.prepared = true;
                        }
                        
                        //대기가 완료됐다면?
                        if (tr.waitTimer.Update(Time.deltaTime)) // 로드하는 타이머가 경과
                        {//아바타의 위치를 이동시켜줌(원하는 스폰포인트)
                            // Removed before the move is applied, so ReleaseUnusedFloors below no
                            // longer counts this transaction.
                            travelingTransactions.RemoveAt(i);
                            
                            Vector3 point;
                            // Target position: the override when one was given, otherwise the
                            // named spawn point, otherwise the floor origin with an error logged.
                            if (tr.overridePosition.HasValue)
                            {
                                point = tr.overridePosition.Value;
                            }
                            else
                            {
                                var spawnPoint = travellingFloor.FindSpawnPoint(tr.spawnPoint);
                                if (spawnPoint)
                                {
                                    point = spawnPoint.SpawnPoint;
                                }
                                else
                                {
                                    Debug.LogError(
                                        $"Couldn't find spawn point, floor: {travellingFloor.guid}, spawnPoint: {tr.spawnPoint} transform position: {travellingFloor.transform.position}");
                                    point = travellingFloor.transform.position;
                                    Debug.LogException(new ArgumentException("Couldn't find spawn point"));
                                }
                            }

                            //이동 한 대상이 호스트면..
                            if (tr.avatar)
                            {
                                if (tr.avatar.isLocalPlayer) //가고자 하는(로드하고자 하는) 아바타가 호스트일 경우 진행중 플래그
                                {
                                    IsHostTraveling = false;
                                }

                                // Random offsets within one unit apply only when there is no
                                // override position.
                                if (tr.randomPosition && !tr.overridePosition.HasValue)
                                {
                                    tr.avatar.ReqSetPosition(
                                        point + (Vector3) Random.insideUnitCircle,true);
                                }
                                else
                                {
                                    tr.avatar.ReqSetPosition(point,true);
                                }

                                //캐릭터가 무브할 수 있도록 설정
                                tr.avatar.SetSafeMode(travellingFloor.isSafeFloor);
                                // Arrival undoes what LocalMoveFloor did: safe mode comes from the
                                // floor, the loading screen is cleared to -1, the target counter
                                // is raised back by one and invulnerability ends. Then the
                                // player's floor is recorded.
                                tr.avatar.NetworkloadingScreenType = -1;
                                tr.avatar.NetworkcanBeTarget = (sbyte)(tr.avatar.canBeTarget + 1);
                                tr.avatar.StopInvulnerable(); //이동이 끝났으니 무적 해제
                                
                                eachPlayersPosition[tr.avatar.netIdentity.netId] = tr.floorGuid;
                                
                                tr.avatar.NetworkcurrentFloorGuid = tr.floorGuid;
                                tr.avatar.NetworkcurrentSpawnPoint = tr.spawnPoint;
                                //이동이력에 추가(마지막 이력과 같지 않은 경우에만 추가됨)
                                if (tr.recordHistory)
                                {
                                    // History grows only when recording is on and the floor
                                    // differs from the last entry, or while the history has at
                                    // most one entry. Each new entry clears the per-location
                                    // damage statistics.
                                    if (tr.avatar.floorTravelHistory.Count <= 1 || tr.avatar.floorTravelHistory[^1] != tr.floorGuid)
                                    {
                                        tr.avatar.floorTravelHistory.Add(tr.floorGuid);
                                        tr.avatar.dealsStatistics_LastLocation.Clear();
                                        tr.avatar.NetworkreceivedDamage_LastLocation = 0;
                                    }
                                }

                                // Releases the floors now left empty, honouring keepPrevFloor.
                                ReleaseUnusedFloors(tr, tr.keepPrevFloor);

                                // A host arrival on a miracle floor raises MiracleTravelCounter,
                                // which LocalLoadStage reads. Every host arrival also resets
                                // temporary enemy relations and the wanderers flag.
                                if (tr.avatar.isLocalPlayer)
                                {
                                    if (generatedFloors.TryGetValue(tr.floorGuid, out FloorData value))
                                    {
                                        if (value.mainEventType == EFloorMainEventType.Miracle)
                                        {
                                            int miracleCount = SaveManager.CurrentRun.GetInt("MiracleTravelCounter", 0);
                                            SaveManager.CurrentRun.SetInt("MiracleTravelCounter", miracleCount + 1);
                                        }
                                    }
                                    RuntimeFactionManager.Instance.ResetTempEnemyRelation();
                                    wanderersHostileNotified = false;
                                }
                                
                                // Saves only for owned avatars on a started run. Save version 0
                                // mid-saves in solo play alone. Other versions write session data
                                // for all spawners, but set the collect flag only in solo play or
                                // when rejoin is allowed, and not in a demo build. The write
                                // itself is throttled by isSaveAllowed.
                                if (tr.allowSave)
                                {
                                    var collectSaveTarget = false;
                                    if (tr.avatar.isOwned)
                                    {
                                        if (SaveManager.CurrentRun.GetBool("RunStarted", false))
                                        {
                                            if (SaveManager.SaveVersion == 0) // 싱글플레이 버전
                                            {
                                                if (PlayerSpawner.MultiplayerList.Count == 1)
                                                {   //플레이어가 혼자인 경우 미드세이브 저장함.
                                                    Debug.Log("Singleplayer Mode : Midsave enabled");
                                                    SaveCurrentSessionData(tr.floorGuid);
                                                
                                                    var spawner = tr.avatar.GetComponent<PlayerSpawner>();
                                                    if (spawner)
                                                    {
                                                        spawner.SaveCurrentSessionData();
                                                    }

                                                    if (ScreenFader.Instance && ScreenFader.Instance.DemoBuild)
                                                    {
                                                        collectSaveTarget = false;
                                                    }
                                                    else
                                                    {
                                                        collectSaveTarget = true;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Debug.Log(PlayerSpawner.MultiplayerList.Count == 1
                                                    ? "Midsave enabled"
                                                    : "Multiplayer midsave enabled");
                                                SaveCurrentSessionData(tr.floorGuid);
                                                foreach (var spawner in PlayerSpawner.MultiplayerList)
                                                {
                                                    if (spawner)
                                                    {
                                                        spawner.SaveCurrentSessionData();
                                                    }
                                                }

                                                if (ScreenFader.Instance && ScreenFader.Instance.DemoBuild)
                                                {
                                                    collectSaveTarget = false;
                                                }
                                                else
                                                {
                                                    if (PlayerSpawner.MultiplayerList.Count == 1)
                                                    {
                                                        collectSaveTarget = true; //혼자 들어간 경우에만 저장
                                                    }
                                                    else if (BratavexNetworkManager.AllowRejoin) //리조인이 허용된 경우에만 처리하도록
                                                    {
                                                        collectSaveTarget = true;
                                                    }
                                                    else
                                                    {
                                                        collectSaveTarget = false;
                                                    }
                                                }
                                            }
                                        }

                                        if (isSaveAllowed)
                                        {
                                            SaveManager.Save(true, collectSaveTarget);
                                            isSaveAllowed = false;
                                        }
                                    }
                                }
                                
                                // Runs for owned arrivals whether or not a save happened.
                                if (tr.avatar.isOwned)
                                {
                                    bool runStarted = SaveManager.CurrentRun.GetBool("RunStarted", false);
                                    HandleStartFloorAfterSavingServerside(tr.allowSave, tr.floorGuid, runStarted);
                                }
                            }
                            else
                            {//이동했는데 아바타 없으면 이동 못했다는 의미 이렇게 된 케이스가 없어야 함
                                Debug.LogError("travelling avatar가 없음");
                            }
                        }
                    }
                }
                else
                {
                    Debug.LogError("불가능한 접근 : Allocated 된 floor가 없음");
                }
            }
        }

        // Every peer advances each area by one tick. Before that, the server gathers distinct
        // targets: up to ten bodies per cast, skipping any rendered above height 0.75, and at most
        // ten targets per tick across all areas. The first area to reach a target becomes its
        // owner for the hit.
        if (flameGroundTickTimer.Update(Time.deltaTime))
        {
            int requestsIndex = 0;
            
            // Back to front, so expired areas can be undrawn and removed in place.
            for (int i = currentFlameAreas.Count - 1; i >= 0; i--)
            {
                if (isServer)
                {
                    var rigidbodyResult = TopdownSpatialHash.CircleCastNonAlloc(currentFlameAreas[i].position, currentFlameAreas[i].radius, rigidbodies);
                    for (var j = 0; j < rigidbodyResult; j++)
                    {
                        var comp = rigidbodies[j].GetComponent<CombatBehaviour>();
                        if (comp)
                        {
                            var pass = false;
                            for (int k = 0; k < requestsIndex; ++k)
                            {
                                if (requests[k].hitTarget == comp)
                                {
                                    pass = true;
                                    break;
                                }
                            }

                            if (!pass)
                            {
                                var tTAR = comp.GetComponent<TopdownActorRenderingMetadata>();
                                if (tTAR && tTAR.YPos > 0.75f)
                                {
                                    continue;
                                }
                                if (requestsIndex >= requests.Length)
                                {
                                    break;
                                }
                                requests[requestsIndex].owner = currentFlameAreas[i].owner;
                                requests[requestsIndex].hitTarget = comp;
                                requestsIndex++;
                            }
                        }
                    }
                }

                if (currentFlameAreas[i].UseTick())
                {
                    DrawFlameGroundFx(currentFlameAreas[i], -1);
                    currentFlameAreas.RemoveAt(i);
                }
            }

            if (isServer)
            {
                // Damage is skipped when the owner exists and is dead; if the owner is gone
                // entirely, the hit still happens with all faction bits set. The amount is 2 plus
                // half the owner's FireDamage stat when it has flame ground, otherwise 0;
                // FireDamage 6 gives 5. A successful hit notifies the flame ground component.
                for (int i = 0; i < requestsIndex; ++i)
                {
                    var comp = requests[i].hitTarget;
                    var addresser = requests[i].owner;
                    if (!addresser || !addresser.IsDead)
                    {
                        float increaseDamage = 0;
                        UnitElemental_FlameGround fg = null;
                        if (addresser && addresser.HasFlameGround())
                        {
                            fg = addresser.GetFlameGround();
                            increaseDamage += 2f + addresser.GetCustomStat(ECustomStat.FireDamage) * 0.5f;
                        }
                        
                        DamageInstance insZ = DamageInstance.GetDamage(addresser,"FlameGround", comp.transform.position, addresser ? addresser.GetHostileFactionLayers(EDamageFromType.None) : 4294967295L, increaseDamage, EDamageType.ElementalEffectDamage);
                        insZ.elementalType = EDamageElementalType.Fire;
                        if (comp.ApplyDamage(insZ) == EApplyDamageResult.Success)
                        {
                            if (fg)
                            {
                                fg.SendFlameGroundSuccess();
                            }
                        }
                    }
                }
            }
        }

        if (isServer)
        {
            // Saving is allowed again once saveAllowedTimer fires after a save.
            if (!isSaveAllowed)
            {
                if (saveAllowedTimer.Update(Time.deltaTime))
                {
                    isSaveAllowed = true;
                }
            }
        }
    }

    #endregion

    #region 서버 변동사항에 따른 스폰/디스폰 처리

    /// <summary>
    /// 서버가 시작될 때 아바타 외형 오브젝트를 스폰함.
    /// </summary>
    public override void OnStartServer()
    {
        // Spawns one instance of each appearance prefab under Resources/AvatarApperance and
        // indexes it by prefab name. Two prefabs with the same name make Dictionary.Add throw.
        base.OnStartServer();
        var apperances = Resources.LoadAll<GameObject>("AvatarApperance");
        foreach (var apperance in apperances)
        {
            var asa = apperance.GetComponent<AvatarSpawn_Apperance>();
            var instance = Instantiate(asa);
            NetworkServer.Spawn(instance.gameObject);
            spawnApperances.Add(asa.name, instance);
        }
    }

    #endregion
}
