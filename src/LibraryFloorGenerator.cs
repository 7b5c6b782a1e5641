/*
 * Builds a tile dungeon floor by growing a tree of preset rooms outward from an entrance room
 * placed at the origin. Each new room joins an open passage point of an existing room through a
 * straight passage two tiles wide. GenerateInner drives the work: it reloads candidate presets
 * through LoadAllRoomPresetData, picks open points, asks GetUseablePresets which presets fit
 * there, and commits a choice with CreatePassageInstance and CreateRoomInstance. GetUseablePresets
 * uses CheckRoomArea and CheckPassageArea for the fit tests, and the whole layout is retried with
 * a seeded generator until every room target is met. DrawRoomInstance and DrawPassage then paint
 * tiles and build minimap textures, and the server spawns doors, hidden-room triggers or portal
 * links, monster spawners, reward props and travelers. The room, passage and passage-point
 * collections are shared by every step and must stay consistent with one another.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.Tilemaps;
using Mirror;
using System.Collections;
using FMODUnity;

/// <summary>
/// The public fields before GENERATE_CODE are inspector settings. Everything inside GENERATE_CODE
/// is working state that GenerateInner clears and rebuilds on each layout attempt.
/// </summary>
public class LibraryFloorGenerator : TileFloorGenerator
{
    /// <summary>
    /// 약한 전투 방의 갯수 (하드모드 강화 대상이 되지 않는 전투방)
    /// </summary>
    [Header("Rules")]
    public int weakCombatRoomCount = 2;
    /// <summary>
    /// 전투방의 갯수
    /// </summary>
    public int combatRoomCount = 4;
    /// <summary>
    /// 방 사이를 이어주는 통로의 연결 길이
    /// </summary>
    public int passageLength = 4;
    /// <summary>
    /// 방 사이를 이어주는 통로의 크기
    /// </summary>
    private int passageSize = 2;
    /// <summary>
    /// Pacing value for corridor rooms. A corridor becomes due once the rooms placed since the last
    /// corridor reach (combat + untagged essential + tagged essential targets) × (1 − this value),
    /// so higher values bring corridors sooner. At 0 GenerateInner never makes one.
    /// </summary>
    public float corridorCreateChance = 0.3f; // 0.0f ~ 1.0f 의 범위로 사용
    /// <summary>
    /// The four bonuses below are added after the stage's own bonuses, for every random monster
    /// spawner and every battle zone that GenerateInner configures.
    /// </summary>
    [Header("Random Monster Spawn")]
    public int expBonus = 0;
    public float additionalHPPercent = 0.0f;
    public float additionalAtkPercent = 0.0f;
    public int additionalDefense = 0;
    /// <summary>
    /// A preset whose tag equals an entry here is held back from the first placement phase. It is
    /// placed in the tagged phase, and only at passage points of rooms whose roomLevel equals that
    /// entry's targetLevel (see CheckTag).
    /// </summary>
    public List<TagData> tagOptions = new List<TagData>();
    /// <summary>
    /// Pool used for the weakCombatRoomCount non-ambush rooms. GenerateInner overwrites it with the
    /// stage's weak pool when the floor's stage entity is found.
    /// </summary>
    public MonsterSpawnPhases[] weakMonsterSpawnPool = new MonsterSpawnPhases[0];
    /// <summary>
    /// Pool used for ambush rooms and battle zones. GenerateInner overwrites it with stage data
    /// when available, and when it ends up empty no room spawners are created.
    /// </summary>
    public MonsterSpawnPhases[] monsterSpawnPool = new MonsterSpawnPhases[0];

    #region GENERATE_CODE
    
    /// <summary>
    /// Every Texture2D created by DrawRoomInstance and DrawPassage is added here so that OnDestroy
    /// can destroy it with the generator.
    /// </summary>
    private List<Texture2D> managedTextures = new();

    /// <summary>
    /// Target count of untagged essential rooms. LoadAllRoomPresetData recounts it on each attempt
    /// from the essential presets, then adds one for each merchant, traveler, random, pocket
    /// dimension and lucky room it adds.
    /// </summary>
    private int essentialRoomCount = 0;
    /// <summary>
    /// Target count of tagged essential presets. These rooms are placed only after every untagged
    /// target has been met.
    /// </summary>
    private int essentialRoomCountByTaged = 0;
    // 지금까지 생성된 방 데이터
    [Header("Generated")]
    private readonly List<LibraryFloorRoomInstance> roomList = new();
    // 지금까지 생성된 복도 방 데이터
    private readonly List<LibraryFloorRoomInstance> corridorRoomList = new();
    // 방 별로 인식하고 있는 통로 데이터 쌍
    private Dictionary<LibraryFloorRoomInstance, List<PassageData>> roomPassagePairList = new();
    // 지금까지 생성된 통로 데이터
    private readonly List<PassageData> passageDataList = new();
    // 통로 포인트 데이터
    private List<PassagePointData> allPassagePointList = new();
    // 코리더 통로 포인트 데이터
    private List<PassagePointData> corridorPassagePointList = new();
    // 방 별로 구분되는 통로 포인트
    private Dictionary<LibraryFloorRoomInstance, List<PassagePointData>> passagePointList = new();
    // 레벨로 구분되는 통로 포인트
    private Dictionary<int, List<PassagePointData>> passagePointListByLevel = new();
    // 층의 좌하단 좌표
    private Vector2Int floorArea_LB = Vector2Int.zero;
    // 층의 우상단 좌표
    private Vector2Int floorArea_RT = Vector2Int.zero;

    // 층 출입구 방 데이터
    private List<PresetData> entrancePresetList = new List<PresetData>();
    // 층 탈출구 방 데이터
    private List<PresetData> exitPresetList = new List<PresetData>();
    // 전투방 프리셋 배열
    private List<PresetData> combatPresetList = new List<PresetData>();
    // 필수방 프리셋 배열
    private List<PresetData> essentialPresetList = new List<PresetData>();
    // 이벤트방 프리셋 배열
    private List<PresetData> eventPresetList = new List<PresetData>();
    // 숨겨진 방 프리셋 배열
    private List<PresetData> hiddenPresetList = new List<PresetData>();
    // 코리더 통로 프리셋 배열
    private List<PresetData> corridorPresetList = new List<PresetData>();

    // 태그된 층 탈출구 방 데이터
    private Dictionary<int, List<PresetData>> exitPresetListByTaged = new Dictionary<int, List<PresetData>>();
    // 태그된 필수방 프리셋 배열
    private Dictionary<int, List<PresetData>> essentialPresetListByTaged = new Dictionary<int, List<PresetData>>();
    // 태그된 이벤트방 프리셋 배열
    private Dictionary<int, List<PresetData>> eventPresetListByTaged = new Dictionary<int, List<PresetData>>();
    // 태그된 숨겨진 방 프리셋 배열
    private Dictionary<int, List<PresetData>> hiddenPresetListByTaged = new Dictionary<int, List<PresetData>>();

    /// <summary>
    /// Set when the single chosen event preset (or exit preset) carries a matching tag. This moves
    /// that room from the first placement phase to the tagged phase.
    /// </summary>
    private bool isTagedEventRoom = false;
    private bool isTagedExitRoom = false;
    #endregion

    #region Hidden Room

    /// <summary>
    /// Chooses how hidden rooms open. Digging leaves the passage unpainted and spawns a breakable
    /// trigger at its mouth. Portal pairs hidden portal props found among room props.
    /// </summary>
    public enum HiddenRoomPassageType
    {
        Digging,
        Portal
    }
    [Header("Hidden Room")]
    public HiddenRoomPassageType hiddenRoomPassageType = HiddenRoomPassageType.Digging;
    public EventReference foundHiddenRoomSound;

    /// <summary>
    /// Untagged and tagged hidden-room targets, counted by LoadAllRoomPresetData from the chosen
    /// hidden preset directory. Both stay 0 when the floor asks for no hidden rooms.
    /// </summary>
    private int hiddenRoomCount = 0;
    private int hiddenRoomCountByTaged = 0;
    /// <summary>
    /// Localized string: UI_SystemMessage_FoundHiddenRoom
    /// </summary>
    public LocalizedString foundHiddenRoomSystemMessage = new LocalizedString("UI_SystemMessage_FoundHiddenRoom");
    /// <summary>
    /// Localized string: UI_SystemMessage_FoundHiddenPortal
    /// </summary>
    public LocalizedString foundHiddenPortalSystemMessage = new LocalizedString("UI_SystemMessage_FoundHiddenPortal");

    /// <summary>
    /// Filled together with the next two lists in the same CreateRoomInstance call, so index i in
    /// each refers to the same hidden room. The digging trigger's hiddenRoomIndex relies on this
    /// alignment.
    /// </summary>
    private List<LibraryFloorRoomInstance> hiddenRoomInstances = new List<LibraryFloorRoomInstance>();
    private List<LibraryFloorRoomInstance> hiddenRoomConnectRoomInstances = new List<LibraryFloorRoomInstance>();
    /// <summary>
    /// Passages leading into hidden rooms. GenerateInner skips them while painting, and
    /// RpcOpenHiddenRoom paints one when its trigger breaks.
    /// </summary>
    private List<PassageData> hiddenRoomPassageDatas = new List<PassageData>();
    /// <summary>
    /// World positions at which digging triggers were spawned on the server.
    /// </summary>
    private List<Vector2> hiddenRoomDiggingPoss = new List<Vector2>();
    #endregion

    /// <summary>
    /// Tiles painted by DrawPassage: floor across the passage width and walls along both sides
    /// where no room wall already stands. Left/right passages can also get an optional cliff row
    /// along their bottom floor row.
    /// </summary>
    [Header("Passage Tile")]
    public TileBase passageFloorTile;
    public TileBase passageWallTile;
    public TileBase passageCliffTile;

    /// <summary>
    /// Spawned by GenerateInner at the room ends of visible passages. The H prefab serves up/down
    /// passages and the V prefab serves left/right passages.
    /// </summary>
    [Header("Passage Door")]
    public RoomDoor doorPrefab_H;
    public RoomDoor doorPrefab_V;

    [Header("Height")]
    public float cameraTopOffset = 2f;

    /// <summary>
    /// Doors created for each room, passed to that room's RandomEnemyPhaseSpawner through AddDoors.
    /// </summary>
    private Dictionary<LibraryFloorRoomInstance, List<RoomDoor>> roomDoors = new Dictionary<LibraryFloorRoomInstance, List<RoomDoor>>();

    #region 도감
    /// <summary>
    /// Minimap entries built by DrawRoomInstance for each painted room. GenerateInner later writes
    /// the computed difficulty and monster index into the entries of monster rooms.
    /// </summary>
    [Header("HUD Map")]
    private Dictionary<LibraryFloorRoomInstance, HUDMapData> hudMap = new();
    #endregion
    #region 월드맵 UI
    /// <summary>
    /// Prefabs instantiated by GenerateMapUIInner: one room icon per room and one road icon per
    /// passage.
    /// </summary>
    [Header("Map")]
    public UI_Map_LibraryProceduralDungeonRoom minimapIconPrefab;
    public UI_Map_LibraryProceduralDungeonRoad minimapIconPassagePrefab;

    /// <summary>
    /// GetFloorNodePrefab picks one of these deterministically from a seed.
    /// </summary>
    [Header("World Map")]
    public GameObject[] floorNodePrefabs = new GameObject[0];
    #endregion

    #region Traveler
    /// <summary>
    /// travelerRoomMetadata is the traveler preset chosen by LoadAllRoomPresetData.
    /// CreateRoomInstance stores the room built from it in travelerRoomArea, where travelers are
    /// spawned after generation.
    /// </summary>
    [Header("Traveler")]
    private LibraryFloorMetadataBaker.RoomMetadata travelerRoomMetadata = null;
    private LibraryFloorRoomInstance travelerRoomArea = null;
    #endregion

    #region SPAWN PRESET_DIRECTORY
    /// <summary>
    /// Keys passed to LibraryFloorMetadataBaker.GetPreset. Each key yields the room presets of one
    /// kind.
    /// </summary>
    [Header("Loaded and Calculated Presets")]
    public string presetDirectory_Entrance = "Library_Common/Entrance";
    public string presetDirectory_Entrance_EXP = "Library_Common/Entrance_EXP";
    public string presetDirectory_Exit = "Library_Common/Exit";
    public string presetDirectory_Essential = "Library_Common/Essential";
    public string presetDirectory_Random = "Library_Common/Random";
    public string presetDirectory_Lucky = "Library_Common/Lucky";
    public string presetDirectory_Traveler = "Library_Common/Traveler";
    public string presetDirectory_Merchant = "Library_Common/Merchant";
    public string presetDirectory_Combat = "Library_Common/Combat";
    public string presetDirectory_Event = "Library_Common/Event";
    public string presetDirectory_PocketDimension = "Library_Common/PocketDimension";
    /// <summary>
    /// When the floor has hidden rooms, one of these directories is picked at random on each
    /// attempt.
    /// </summary>
    public string[] presetDirectory_Hidden = new string[] { "Library_Common/Hidden0" };
    public string presetDirectory_Corridor = "Library_Common/Corridor";

    /// <summary>
    /// Every preset considered in the current attempt, grouped by purpose. GenerateInner reads the
    /// Event and Exit lists to learn whether those rooms are required at all.
    /// </summary>
    private Dictionary<ERoomPurpose, List<LibraryFloorMetadataBaker.RoomMetadata>> registeredRooms = new Dictionary<ERoomPurpose, List<LibraryFloorMetadataBaker.RoomMetadata>>();
    #endregion

    #region Prop
    /// <summary>
    /// Props collected while rooms are painted. Some breakables are later swapped for reward
    /// breakables, and one Qliphoth eye prop may be swapped for a crack breakable.
    /// </summary>
    [Header("Prop")]
    private List<GameObject> allBreakableProps = new List<GameObject>();
    private List<GameObject> allQliphothEyeProps = new List<GameObject>();
    #endregion

    #region Portal
    /// <summary>
    /// Hidden portal props sorted by side while rooms are painted. GenerateInner pairs them when
    /// the passage type is Portal.
    /// </summary>
    private List<IHiddenPortal> allHiddenPortal_Entrance = new List<IHiddenPortal>();
    private List<IHiddenPortal> allHiddenPortal_Exit = new List<IHiddenPortal>();

    #endregion

    #region Trap
    /// <summary>
    /// ITrap components found among each room's props, passed to that room's monster spawner.
    /// </summary>
    [Header("Trap")]
    private Dictionary<LibraryFloorRoomInstance, List<ITrap>> roomTraps = new Dictionary<LibraryFloorRoomInstance, List<ITrap>>();
    #endregion

    /// <summary>
    /// One tag rule: presets whose tag equals this tag attach only to passage points of rooms at
    /// roomLevel targetLevel.
    /// </summary>
    [System.Serializable]
    public struct TagData
    {
        public string tag;
        public int targetLevel;
    }

    /// <summary>
    /// Returns the targetLevel of the first tagOptions entry whose tag compares equal to the
    /// preset's tag. When no entry matches, or tagOptions is empty, it returns false and roomlevel
    /// stays −1.
    /// </summary>
    private bool CheckTag(LibraryFloorMetadataBaker.RoomMetadata data, out int roomlevel)
    {
        roomlevel = -1;
        foreach (TagData tag in tagOptions)
        {
            if (tag.tag.CompareTo(data.tag) == 0)
            {
                roomlevel = tag.targetLevel;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A preset paired with its purpose. passagePoints is a new list built from the metadata's
    /// points, so removing entries from it leaves the metadata's list unchanged.
    /// </summary>
    private class PresetData
    {
        public ERoomPurpose purpose;
        public LibraryFloorMetadataBaker.RoomMetadata metadata;
        public Vector2Int size;
        public List<LibraryFloorMetadataBaker.PassagePoint> passagePoints;

        public PresetData(ERoomPurpose purpose, LibraryFloorMetadataBaker.RoomMetadata metadata)
        {
            this.purpose = purpose;
            this.metadata = metadata;
            size = metadata.size;
            passagePoints = new List<LibraryFloorMetadataBaker.PassagePoint>(metadata.passagePoints.ToArray());
        }
    }

    /// <summary>
    /// One placement candidate: the preset, the preset's own passage point that faces the parent's
    /// open point, and the passage length at which the room fits.
    /// </summary>
    private class PickedPresetData
    {
        public PresetData presetData;
        public LibraryFloorMetadataBaker.PassagePoint passagePoint;
        public int passageLength;
    }

    /// <summary>
    /// An open passage point of a placed room. position is relative to parentRoom.pos, and dir uses
    /// 0 up, 1 right, 2 down, 3 left.
    /// </summary>
    private class PassagePointData
    {
        public LibraryFloorRoomInstance parentRoom;
        public Vector2Int position;
        public int dir;

        public PassagePointData(LibraryFloorRoomInstance parent, Vector2Int position, int dir)
        {
            parentRoom = parent;
            this.position = position;
            this.dir = dir;
        }

        public Vector2Int GetParentRoomPos()
        {
            return parentRoom.pos;
        }

        public Vector2Int GetParentRoomSize()
        {
            return parentRoom.Size;
        }
    }

    /// <summary>
    /// A placed passage in floor-local tile coordinates. startPoint lies on the parent room's
    /// point, endPoint lies on the connected room's point, and dir points from parent to connect.
    /// </summary>
    public class PassageData
    {
        public Vector2Int startPoint;
        public Vector2Int endPoint;
        public LibraryFloorRoomInstance parent;
        public LibraryFloorRoomInstance connect;
        public int dir;
        public bool isHiddenPassage = false;
    }

    public override bool ExplorationActivated => true;

    /// <summary>
    /// Destroys every runtime texture made for room and passage sprites after the base cleanup.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        // 생성된 Texture2D 인스턴스들을 순회하며 파괴합니다.
        foreach (Texture2D texture in managedTextures)
        {
            if (texture)
            {
                Destroy(texture); // 메모리 누수를 방지하기 위해 파괴
            }
        }

        // 리스트 초기화
        managedTextures.Clear();
    }

    #region Area Reveal
    // 영역 감지 (최적화)
    private Timer areaRevealTimer = new Timer(0.33f);
    /// <summary>
    /// Server-side reveal, run once each time the 0.33 s timer fires after generation succeeded.
    /// Each unrevealed room is tested against every player position and is marked revealed as soon
    /// as one player stands inside its rectangle, edges included.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (isServer && GenerateSuccess && areaRevealTimer.Update(Time.deltaTime))
        {
            foreach (LibraryFloorRoomInstance data in roomList)
            {
                if (!data.isRevealedOnServer)
                {
                    // Room rectangle in world space: the floor's transform position plus the
                    // room's tile position, extended by Size. For example, floor at (0,0) with
                    // room pos (10,4) and size (12,8) covers x 10..22 and y 4..12.
                    Vector2 anchorLB = transform.position + (Vector3)(Vector2)data.pos;
                    Vector2 anchorRT = transform.position + (Vector3)(Vector2)data.pos + (Vector3)(Vector2)data.Size;
                    foreach (PlayerSpawner player in PlayerSpawner.MultiplayerList)
                    {
                        if (player.transform.position.x >= anchorLB.x && player.transform.position.x <= anchorRT.x &&
                            player.transform.position.y >= anchorLB.y && player.transform.position.y <= anchorRT.y)
                        {
                            data.isRevealedOnServer = true;
                            // The reveal is recorded under the room's world lower-left corner
                            // shifted by one tile on each axis.
                            revealedAreas[anchorLB + Vector2.one] = true;
                            break;
                        }
                    }
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// A fresh System.Random seeded with randomSeed is used, so the same seed always yields the
    /// same prefab. Returns null when no prefabs are assigned.
    /// </summary>
    public override GameObject GetFloorNodePrefab(int randomSeed)
    {
        if (floorNodePrefabs.Length == 0)
            return null;

        System.Random r = new System.Random(randomSeed);
        return floorNodePrefabs.GetRandom(r);
    }

    /// <summary>
    /// Coroutine that builds the floor. The layout is retried until every target is met, or it
    /// gives up after 1000 failed attempts. After success it prunes corridor rooms with nothing
    /// beyond them, paints rooms and passages over several frames, decorates or links hidden rooms,
    /// and fills the outline. On the server it then spawns doors, monsters, battle-zone data,
    /// reward props and travelers. Several generators share the same seed so each stage stays
    /// reproducible.
    /// </summary>
    protected override IEnumerator GenerateInner()
    {
        int tryCounter = 0;
        int passageLengthError = 0;
        bool generateSuccess = false;
        // Shared by preset loading, layout and hidden-wall decoration across all attempts. Each
        // retry continues the sequence and therefore explores a different layout.
        System.Random logicRand = new System.Random(seed);
        // One pass of this loop is one complete layout attempt built from scratch.
        while (!generateSuccess)
        {
            registeredRooms[ERoomPurpose.Entrance] = new List<LibraryFloorMetadataBaker.RoomMetadata>();
            registeredRooms[ERoomPurpose.Exit] = new List<LibraryFloorMetadataBaker.RoomMetadata>();
            registeredRooms[ERoomPurpose.Essential] = new List<LibraryFloorMetadataBaker.RoomMetadata>();
            registeredRooms[ERoomPurpose.Combat] = new List<LibraryFloorMetadataBaker.RoomMetadata>();
            registeredRooms[ERoomPurpose.Hidden] = new List<LibraryFloorMetadataBaker.RoomMetadata>();
            registeredRooms[ERoomPurpose.Event] = new List<LibraryFloorMetadataBaker.RoomMetadata>();
            registeredRooms[ERoomPurpose.Corridor] = new List<LibraryFloorMetadataBaker.RoomMetadata>();

            // Refills the preset lists and recomputes the essential and hidden targets. It must
            // run after registeredRooms is reset, because it appends to those lists.
            LoadAllRoomPresetData(logicRand);

            // Removes every room, passage and point left by the previous attempt, so that
            // CheckRoomArea and CheckPassageArea see only this attempt's layout.
            roomList.Clear();
            corridorRoomList.Clear();
            passageDataList.Clear();
            roomPassagePairList.Clear();
            allPassagePointList.Clear();
            corridorPassagePointList.Clear();
            passagePointList.Clear();
            passagePointListByLevel.Clear();
            hiddenRoomInstances.Clear();
            hiddenRoomConnectRoomInstances.Clear();
            hiddenRoomPassageDatas.Clear();
            hiddenRoomDiggingPoss.Clear();

            // Stays null unless CreateRoomInstance actually places the traveler preset.
            travelerRoomArea = null;

            // Per-attempt counters compared against the targets to decide whether the floor is
            // complete.
            int combatRoomCounter = 0;
            int essentialRoomCounter = 0;
            int essentialTagedRoomCounter = 0;
            int hiddenRoomCounter = 0;
            int hiddenTagedRoomCounter = 0;
            // 이벤트방이 존재하는지
            bool eventRoom = false;
            // 탈출구 방이 존재하는지
            bool exitRoom = false;
            // 마지막 복도 생성 이후 생성된 방 데이터 갯수
            int createdIndex = 0;
            bool makeCorridor = false;

            // When no event preset or no exit preset was loaded, that requirement counts as
            // already met.
            if (registeredRooms[ERoomPurpose.Event].Count == 0)
            {
                eventRoom = true;
            }
            if (registeredRooms[ERoomPurpose.Exit].Count == 0)
            {
                exitRoom = true;
            }

            // Working copies of the preset lists. Chosen presets are removed from them so the same
            // room metadata is not placed twice in one attempt.
            List<PresetData> pickedCombatPresetData = new List<PresetData>();
            pickedCombatPresetData.AddRange(combatPresetList.ToArray());
            List<PresetData> pickedEssentialPresetData = new List<PresetData>();
            pickedEssentialPresetData.AddRange(essentialPresetList.ToArray());
            List<PresetData> pickedEventPresetData = new List<PresetData>();
            pickedEventPresetData.AddRange(eventPresetList.ToArray());
            List<PresetData> pickedHiddenPresetData = new List<PresetData>();
            pickedHiddenPresetData.AddRange(hiddenPresetList.ToArray());
            List<PresetData> pickedExitPresetData = new List<PresetData>();
            pickedExitPresetData.AddRange(exitPresetList.ToArray());
            List<PresetData> pickedCorridorPresetData = new List<PresetData>();
            pickedCorridorPresetData.AddRange(corridorPresetList.ToArray());

            #region 1. 입구 방은 반드시 생성되어야 한다. 입구 방의 통로는 교차된다는 가정을 한다.
            // Expects at least one entrance preset. The entrance is placed with its lower-left
            // corner at the origin and no parent passage, so it gets roomLevel 0 and all its
            // passage points stay open.
            PresetData entranceData = entrancePresetList[logicRand.Next(0, entrancePresetList.Count)];
            PickedPresetData pickedData = new PickedPresetData
            {
                presetData = entranceData
            };
            // The entrance has no parent passage, so every one of its passage points is registered
            // as an open point for later rooms.
            CreateRoomInstance(Vector2Int.zero, pickedData, null);
            #endregion

            #region 2. 생성된 방마다 통로 위치와 방향을 파악한 뒤 생성을 시작
            // Each iteration places at most one room. The first branch serves the untagged
            // targets. Only when all of those are met does the second branch place tagged rooms at
            // points on rooms of their target level.
            do
            {
                PassagePointData targetPassagePoint = null;
                PickedPresetData targetPassageAndLength = null;

                // The untagged phase runs while any combat, untagged essential or untagged hidden
                // count is short, or while an untagged event or exit room is still unplaced.
                if (combatRoomCounter != combatRoomCount ||
                    essentialRoomCounter != essentialRoomCount ||
                    hiddenRoomCounter != hiddenRoomCount ||
                    !isTagedEventRoom && !eventRoom ||
                    !isTagedExitRoom && !exitRoom)
                {
                    // Candidate points for this iteration only. A point that fits nothing is
                    // dropped from these copies but stays open in the real lists for later
                    // iterations.
                    List<PassagePointData> tempAllPassagePointList = allPassagePointList.ToList();
                    List<PassagePointData> tempCorridorPassagePointList = corridorPassagePointList.ToList();
                    while (true)
                    {
                        if (tempAllPassagePointList.Count == 0)
                        {
                            break;
                        }

                        // 통로점 선정
                        bool makeCorridorRoom = false;
                        // Open points on corridor rooms are always served first. Such points
                        // require a passage of at least 2 tiles and never receive hidden rooms.
                        if (tempCorridorPassagePointList.Count > 0)
                        {
                            targetPassagePoint = tempCorridorPassagePointList.GetRandom(logicRand);
                            makeCorridorRoom = true;
                        }
                        else
                        {
                            targetPassagePoint = tempAllPassagePointList[logicRand.Next(0, tempAllPassagePointList.Count)];
                        }

                        List<PickedPresetData> pickedCombatPresetDatas = new List<PickedPresetData>();
                        List<PickedPresetData> pickedEssentialPresetDatas = new List<PickedPresetData>();
                        List<PickedPresetData> pickedEventPresetDatas = new List<PickedPresetData>();
                        List<PickedPresetData> pickedHiddenPresetDatas = new List<PickedPresetData>();
                        List<PickedPresetData> pickedExitPresetDatas = new List<PickedPresetData>();
                        List<PickedPresetData> pickedCorridorPresetDatas = new List<PickedPresetData>();

                        // 2.4 최초 생성 시 이번 루프에서 가져온 복도 통로에 이어지는 다음 복도가 생성 가능한 지를 체크한다.
                        if (makeCorridor && !makeCorridorRoom)
                        {
                            // A corridor is due and the chosen point is not on a corridor, so the
                            // code tries to hang a corridor preset there with a 2-tile passage. On
                            // success this iteration is used for the corridor and the corridor
                            // pacing restarts.
                            pickedCorridorPresetDatas.AddRange(GetUseablePresets(logicRand, targetPassagePoint, pickedCorridorPresetData.ToArray(), 2));
                            if (pickedCorridorPresetDatas.Count > 0)
                            {
                                targetPassageAndLength = pickedCorridorPresetDatas.GetRandom(logicRand);
                                // Set to −1 because the pacing increment after placement brings it
                                // back to 0 for the corridor just placed.
                                createdIndex = -1;
                                makeCorridor = false;
                                break;
                            }
                        }

                        // A request of 0 means GetUseablePresets uses the passageLength field.
                        // Next(min, max) returns min when max equals min, so with
                        // passageLengthError 0 or 1 a normal point always asks for 0 and a
                        // corridor point for 2. With error 2 a normal point may ask for 0 or 1,
                        // and so on.
                        int minimumPassageLength = makeCorridorRoom ? 2 : 0;
                        int passageLength = logicRand.Next(minimumPassageLength, minimumPassageLength + passageLengthError);
                        if (essentialRoomCounter < essentialRoomCount)
                        {
                            pickedEssentialPresetDatas.AddRange(GetUseablePresets(logicRand, targetPassagePoint, pickedEssentialPresetData.ToArray(), passageLength));
                        }
                        if (combatRoomCounter < combatRoomCount)
                        {
                            pickedCombatPresetDatas.AddRange(GetUseablePresets(logicRand, targetPassagePoint, pickedCombatPresetData.ToArray(), passageLength));
                        }

                        // Essential presets with at most one passage point are preferred. Such
                        // rooms add no new open points. When no essentials are still needed this
                        // list is empty.
                        List<PickedPresetData> minimumEssentialPresetDatas = pickedEssentialPresetDatas.Where(p => p.presetData.passagePoints.Count <= 1).ToList();
                        if (minimumEssentialPresetDatas.Count > 0)
                        {
                            targetPassageAndLength = minimumEssentialPresetDatas.GetRandom(logicRand);
                        }
                        else
                        {
                            // Otherwise one candidate is drawn uniformly from all fitting
                            // essential and combat picks. A preset may appear several times, once
                            // for each of its points that fits.
                            List<PickedPresetData> tempPresetDatas = new List<PickedPresetData>();
                            tempPresetDatas.AddRange(pickedEssentialPresetDatas.ToArray());
                            tempPresetDatas.AddRange(pickedCombatPresetDatas.ToArray());
                            if (tempPresetDatas.Count > 0)
                            {
                                targetPassageAndLength = tempPresetDatas.GetRandom(logicRand);
                            }
                        }

                        if (targetPassageAndLength != null)
                        {
                            // The pick is matched by reference against the list it came from, so
                            // the counter that is incremented belongs to the right room kind.
                            if (pickedEssentialPresetDatas.Contains(targetPassageAndLength))
                            {
                                // Every working entry built from the same metadata is removed. The
                                // i-- keeps the index on the element that slid into the removed
                                // slot.
                                for (int i = 0; i < pickedEssentialPresetData.Count; i++)
                                {
                                    if (pickedEssentialPresetData[i].metadata == targetPassageAndLength.presetData.metadata)
                                    {
                                        pickedEssentialPresetData.RemoveAt(i--);
                                    }
                                }
                                essentialRoomCounter++;
                            }
                            if (pickedCombatPresetDatas.Contains(targetPassageAndLength))
                            {
                                for (int i = 0; i < pickedCombatPresetData.Count; i++)
                                {
                                    if (pickedCombatPresetData[i].metadata == targetPassageAndLength.presetData.metadata)
                                    {
                                        pickedCombatPresetData.RemoveAt(i--);
                                    }
                                }
                                combatRoomCounter++;
                            }
                            break;
                        }

                        // 층 이벤트 존재 여부 체크 (이벤트 룸은 길이 제한이 없다.)
                        if (!isTagedEventRoom && !eventRoom)
                        {
                            // The event room is tried only after no essential or combat preset
                            // fitted at this point. Once placed, the eventRoom flag is satisfied.
                            pickedEventPresetDatas.AddRange(GetUseablePresets(logicRand, targetPassagePoint, pickedEventPresetData.ToArray(), passageLength));
                            if (pickedEventPresetDatas.Count > 0)
                            {
                                targetPassageAndLength = pickedEventPresetDatas.GetRandom(logicRand);
                            }
                            if (targetPassageAndLength != null)
                            {
                                eventRoom = true;
                                break;
                            }
                        }

                        #region 숨겨진 방 생성 로직
                        // Hidden presets are never offered at corridor points. Every entry sharing
                        // the chosen metadata is removed from the working copy.
                        if (hiddenRoomCounter < hiddenRoomCount && !makeCorridorRoom)
                        {
                            pickedHiddenPresetDatas.AddRange(GetUseablePresets(logicRand, targetPassagePoint, pickedHiddenPresetData.ToArray(), passageLength));
                            if (pickedHiddenPresetDatas.Count > 0)
                            {
                                targetPassageAndLength = pickedHiddenPresetDatas.GetRandom(logicRand);
                            }
                            if (targetPassageAndLength != null)
                            {
                                for (int i = 0; i < pickedHiddenPresetData.Count; i++)
                                {
                                    if (pickedHiddenPresetData[i].metadata == targetPassageAndLength.presetData.metadata)
                                    {
                                        pickedHiddenPresetData.RemoveAt(i--);
                                    }
                                }
                                hiddenRoomCounter++;
                                break;
                            }
                        }
                        #endregion

                        // 출구 방 존재 여부 체크
                        if (!isTagedExitRoom && !exitRoom)
                        {
                            // The exit room is tried last among the untagged kinds, only when
                            // nothing else fitted at this point.
                            pickedExitPresetDatas.AddRange(GetUseablePresets(logicRand, targetPassagePoint, pickedExitPresetData.ToArray(), passageLength));
                            if (pickedExitPresetDatas.Count > 0)
                            {
                                targetPassageAndLength = pickedExitPresetDatas.GetRandom(logicRand);
                            }
                            if (targetPassageAndLength != null)
                            {
                                exitRoom = true;
                                break;
                            }
                        }

                        // (targetPassageAndLength == null) 조건의 방을 생성하지 못하는 경우
                        // 통로 방향이 맞지 않아서 잘못된 방이 선정되는 경우도 있기 때문에, 이런 경우 targetPassagePoint를 지운다.
                        if (targetPassageAndLength == null)
                        {
                            // Nothing fitted at this point, so it is removed from this iteration's
                            // candidates and another is drawn. When no candidates remain the inner
                            // loop ends with nothing chosen.
                            tempAllPassagePointList.Remove(targetPassagePoint);
                            if (tempCorridorPassagePointList.Contains(targetPassagePoint))
                            {
                                tempCorridorPassagePointList.Remove(targetPassagePoint);
                            }
                        }
                    }
                }
                else if (essentialTagedRoomCounter != essentialRoomCountByTaged ||
                    hiddenTagedRoomCounter != hiddenRoomCountByTaged ||
                    isTagedEventRoom && !eventRoom ||
                    isTagedExitRoom && !exitRoom)
                {
                    // Tagged phase, reached only after every untagged target is met. The kinds are
                    // tried in the order essential, event, hidden, exit, and the first one that
                    // finds a fit claims this iteration. PickUpTagedRoomPreset also returns the
                    // point to build at.
                    if (essentialTagedRoomCounter < essentialRoomCountByTaged && targetPassageAndLength == null)
                    {
                        PickedPresetData[] presetDatas = PickUpTagedRoomPreset(logicRand, essentialPresetListByTaged, out targetPassagePoint);
                        if (presetDatas != null)
                        {
                            targetPassageAndLength = presetDatas.GetRandom(logicRand);
                            foreach (List<PresetData> essentialTagedData in essentialPresetListByTaged.Values)
                            {
                                for (int i = 0; i < essentialTagedData.Count; i++)
                                {
                                    if (essentialTagedData[i].metadata == targetPassageAndLength.presetData.metadata)
                                    {
                                        essentialTagedData.RemoveAt(i--);
                                    }
                                }
                            }
                            essentialTagedRoomCounter++;
                        }
                    }
                    // Reaching here with eventRoom false means the event preset is the tagged one,
                    // because the first phase keeps running while an untagged event room is
                    // unplaced.
                    if (!eventRoom && targetPassageAndLength == null)
                    {
                        PickedPresetData[] presetDatas = PickUpTagedRoomPreset(logicRand, eventPresetListByTaged, out targetPassagePoint);
                        if (presetDatas != null)
                        {
                            targetPassageAndLength = presetDatas.GetRandom(logicRand);
                            eventRoom = true;
                        }
                    }
                    if (hiddenTagedRoomCounter < hiddenRoomCountByTaged && targetPassageAndLength == null)
                    {
                        PickedPresetData[] presetDatas = PickUpTagedRoomPreset(logicRand, hiddenPresetListByTaged, out targetPassagePoint);
                        if (presetDatas != null)
                        {
                            targetPassageAndLength = presetDatas.GetRandom(logicRand);
                            foreach (List<PresetData> hiddenTagedData in hiddenPresetListByTaged.Values)
                            {
                                for (int i = 0; i < hiddenTagedData.Count; i++)
                                {
                                    if (hiddenTagedData[i].metadata == targetPassageAndLength.presetData.metadata)
                                    {
                                        hiddenTagedData.RemoveAt(i--);
                                    }
                                }
                            }
                            hiddenTagedRoomCounter++;
                        }
                    }
                    if (!exitRoom && targetPassageAndLength == null)
                    {
                        PickedPresetData[] presetDatas = PickUpTagedRoomPreset(logicRand, exitPresetListByTaged, out targetPassagePoint);
                        if (presetDatas != null)
                        {
                            targetPassageAndLength = presetDatas.GetRandom(logicRand);
                            exitRoom = true;
                        }
                    }

                    // No tagged preset fits at any point of its level, so this attempt stops
                    // placing rooms.
                    if (targetPassageAndLength == null && targetPassagePoint == null)
                    {
                        break;
                    }
                }

                // No fitting room was found at any open point. The attempt ends and is judged by
                // the counters below.
                if (targetPassageAndLength == null || targetPassagePoint == null)
                {
                    break;
                }

                // 층 코리더 통로 생성 가능 조건을 체크
                int totalCheckingRoomCounter = combatRoomCount + essentialRoomCount + essentialRoomCountByTaged;
                // Corridor pacing applies only when corridor presets exist, the chance is above 0
                // and more than 2 rooms are required.
                if (corridorPresetList.Count > 0 && corridorCreateChance > 0 && totalCheckingRoomCounter > 2)
                {
                    createdIndex++;
                    // Example: 4 combat + 5 essential + 1 tagged = 10 required rooms with chance
                    // 0.3 gives a threshold of 7, so a corridor becomes due after 7 placements
                    // since the last corridor.
                    if (createdIndex >= totalCheckingRoomCounter * (1 - corridorCreateChance))
                    {
                        makeCorridor = true;
                    }
                }

                // 찾은 통로점에 통로를 생성한다.
                PassageData passageData = CreatePassageInstance(targetPassagePoint, targetPassageAndLength.passageLength);
                // The used point is removed from every list that holds it, so it can never be
                // chosen again in this attempt.
                allPassagePointList.Remove(targetPassagePoint);
                passagePointList[targetPassagePoint.parentRoom].Remove(targetPassagePoint);
                if (corridorPassagePointList.Contains(targetPassagePoint))
                {
                    corridorPassagePointList.Remove(targetPassagePoint);
                }
                foreach (List<PassagePointData> datas in passagePointListByLevel.Values)
                {
                    if (datas.Contains(targetPassagePoint))
                    {
                        datas.Remove(targetPassagePoint);
                    }
                }

                // The new room's lower-left corner is placed so that its chosen passage point
                // lands on the passage end. For example, end (14,12) and a preset point at (3,0)
                // put the room at (11,12).
                Vector2Int diffVector = passageData.endPoint - targetPassageAndLength.passagePoint.position;
                // Corridor status is detected by reference against the loaded corridor presets.
                bool corridorRoom = corridorPresetList.Contains(targetPassageAndLength.presetData);
                CreateRoomInstance(diffVector, targetPassageAndLength, passageData, corridorRoom);

                // The passage is listed under both rooms it joins. Door spawning, minimap icons
                // and room sprites all read these lists. This runs after CreateRoomInstance
                // because that call fills passageData.connect.
                if (roomPassagePairList.ContainsKey(passageData.parent))
                {
                    roomPassagePairList[passageData.parent].Add(passageData);
                }
                else
                {
                    roomPassagePairList.Add(passageData.parent, new List<PassageData>() { passageData });
                }
                if (roomPassagePairList.ContainsKey(passageData.connect))
                {
                    roomPassagePairList[passageData.connect].Add(passageData);
                }
                else
                {
                    roomPassagePairList.Add(passageData.connect, new List<PassageData>() { passageData });
                }

                // Success needs every counter to equal its target exactly, including both tagged
                // counts and both the event and exit flags.
                if (combatRoomCounter == combatRoomCount &&
                    essentialRoomCounter == essentialRoomCount &&
                    essentialTagedRoomCounter == essentialRoomCountByTaged &&
                    hiddenRoomCounter == hiddenRoomCount &&
                    hiddenTagedRoomCounter == hiddenRoomCountByTaged &&
                    eventRoom &&
                    exitRoom)
                {
                    generateSuccess = true;
                    Debug.Log("LibrayDungeon 던전 생성 성공");
                    Debug.Log("combatRoomCounter: " + combatRoomCounter);
                    Debug.Log("combatRoomCount: " + combatRoomCount);
                    Debug.Log("essentialRoomCounter: " + essentialRoomCounter);
                    Debug.Log("essentialRoomCount: " + essentialRoomCount);
                    Debug.Log("essentialTagedRoomCounter: " + essentialTagedRoomCounter);
                    Debug.Log("essentialRoomCountByTaged: " + essentialRoomCountByTaged);
                    Debug.Log("hiddenRoomCounter: " + hiddenRoomCounter);
                    Debug.Log("hiddenRoomCount: " + hiddenRoomCount);
                    Debug.Log("hiddenTagedRoomCounter: " + hiddenTagedRoomCounter);
                    Debug.Log("hiddenRoomCountByTaged: " + hiddenRoomCountByTaged);
                    Debug.Log("eventRoom: " + eventRoom);
                    Debug.Log("exitRoom: " + exitRoom);
                    Debug.Log("passageLength_Error: " + passageLengthError);

                    break;
                }
            } while (passagePointList.Count != 0);
            #endregion
            // A failed attempt is retried from scratch by the outer loop.
            if (!generateSuccess)
            {
                tryCounter++;
                // Every 5th failure widens the random passage-length range by one. For example,
                // after 10 failures normal points may ask for length 0 or 1.
                if (tryCounter % 5 == 0)
                {
                    passageLengthError++;
                }
                // After 1000 failures the coroutine logs the last counters and ends without
                // painting anything.
                if (tryCounter >= 1000)
                {
                    Debug.Log("combatRoomCounter: " + combatRoomCounter);
                    Debug.Log("combatRoomCount: " + combatRoomCount);
                    Debug.Log("essentialRoomCounter: " + essentialRoomCounter);
                    Debug.Log("essentialRoomCount: " + essentialRoomCount);
                    Debug.Log("essentialTagedRoomCounter: " + essentialTagedRoomCounter);
                    Debug.Log("essentialRoomCountByTaged: " + essentialRoomCountByTaged);
                    Debug.Log("hiddenRoomCounter: " + hiddenRoomCounter);
                    Debug.Log("hiddenRoomCount: " + hiddenRoomCount);
                    Debug.Log("hiddenTagedRoomCounter: " + hiddenTagedRoomCounter);
                    Debug.Log("hiddenRoomCountByTaged: " + hiddenRoomCountByTaged);
                    Debug.Log("eventRoom: " + eventRoom);
                    Debug.Log("exitRoom: " + exitRoom);
                    Debug.Log("passageLength_Error: " + passageLengthError);
                    Debug.LogError(name + ": LibrayDungeon 1000번 실패로 강제 종료");
                    Debug.LogException(new System.Exception("Dungeon Generation Fail Exception"));
                    yield break;
                }
                else
                {
                    Debug.Log("LibrayDungeon 던전 생성 실패, 재시도");
                }
            }
        }

        #region 1.8. 필요없는 복도 방 (다른 방으로 진입할 수단이 없는 방) 삭제 처리
        // After a successful layout, each corridor room that is the parent of no passage has
        // nothing attached beyond it. Such a room is removed together with the passage that led to
        // it.
        for (int i = 0; i < corridorRoomList.Count; i++)
        {
            int scanningCounter = 0;
            foreach (PassageData passageData in passageDataList)
            {
                if (passageData.parent == corridorRoomList[i])
                {
                    scanningCounter++;
                    break;
                }
            }
            if (scanningCounter == 0)
            {
                // Reads the element and steps the index back, so the loop revisits the slot that
                // the next corridor room shifts into.
                LibraryFloorRoomInstance targetRoomInstance = corridorRoomList[i--];
                corridorRoomList.Remove(targetRoomInstance);
                roomList.Remove(targetRoomInstance);
                PassageData targetPassageData = null;
                foreach (PassageData data in passageDataList)
                {
                    if (data.connect == targetRoomInstance)
                    {
                        targetPassageData = data;
                        break;
                    }
                }
                // Drops the removed room's passage list and takes the passage off its parent's
                // list, so doors, sprites and minimap icons no longer see it.
                roomPassagePairList[targetRoomInstance].Clear();
                roomPassagePairList.Remove(targetRoomInstance);
                roomPassagePairList[targetPassageData.parent].Remove(targetPassageData);
                passageDataList.Remove(targetPassageData);
                Debug.Log("혼자 있는 복도방 삭제 됨");
            }
        }
        #endregion

        // A separate generator seeded from the same seed feeds prop random IDs during painting,
        // independent of how many values the layout consumed.
        System.Random propRandom = new System.Random(seed);
        #region 3. 통로와 바닥을 그린다.
        // Rooms are painted one per frame before any passage. Passage painting then lays floor
        // over the room walls at each opening, while leaving existing room walls beside the
        // passage.
        foreach (LibraryFloorRoomInstance room in roomList)
        {
            yield return null;
            DrawRoomInstance(room, propRandom);
        }

        // Passages into hidden rooms stay unpainted until RpcOpenHiddenRoom draws them.
        foreach (PassageData data in passageDataList)
        {
            yield return null;
            if (!hiddenRoomPassageDatas.Contains(data))
            {
                DrawPassage(data, false);
            }
        }

        yield return new WaitForSecondsRealtime(0.1f);

        // Digging mode: optionally disguise walls near each hidden passage mouth, and on the
        // server spawn a breakable trigger there.
        if (hiddenRoomPassageType == HiddenRoomPassageType.Digging)
        {
            // 숨겨진 방 치장 (벽 변경)
            for (int i = 0; i < hiddenRoomInstances.Count; i++)
            {
                if (hiddenRoomInstances[i] != null)
                {
                    // Only when hidden room tiles are set to Show. Up to 4 wall cells within two
                    // tiles of the passage start are swapped for the hidden wall and roof variants
                    // of their wall entity. Offsets range −2..2 on each axis, and the first offset
                    // tried is (0,0).
                    if (hiddenRoomTileType == EHiddenRoomTileType.Show)
                    {
                        // Wall cells holding the wall tile for id 1000 are left unchanged. The
                        // same tile is called impossibleWall further down.
                        TileBase hiddenWall = TileDatabase.GetWallTile(1000).wallTile;

                        Dictionary<int, List<int>> placedPos = new Dictionary<int, List<int>>();

                        int repetition = 0;
                        int hiddenFail = 0;

                        Vector3Int targetPoint = Vector3Int.zero;
                        while (repetition < 4)
                        {
                            bool checkInside = false;
                            // placedPos records offsets already repainted, so a cell is never
                            // counted twice toward the 4.
                            if (placedPos.ContainsKey(targetPoint.x))
                            {
                                if (placedPos[targetPoint.x].Contains(targetPoint.y))
                                {
                                    checkInside = true;
                                }
                            }

                            if (!checkInside)
                            {
                                // hiddenRoomPassageDatas[i] is the passage into
                                // hiddenRoomInstances[i], because both were appended in the same
                                // CreateRoomInstance call.
                                Vector3Int targetPos = hiddenRoomPassageDatas[i].startPoint + targetPoint;
                                bool checkDraw = false;
                                TileBase wallTile = wall.GetTile(targetPos);
                                if (wallTile != null)
                                {
                                    WallRoofTileEntity wallData = TileDatabase.FindWallTile(wallTile);
                                    // 실제 발견된 숨겨진 방 벽타일일 경우 (1, 0)
                                    if (wallData != null && wallTile != hiddenWall)
                                    {
                                        if (wallData.hiddenWallTile != null)
                                        {
                                            wall.SetTile(targetPos, wallData.hiddenWallTile);
                                            checkDraw = true;
                                        }
                                        if (wallData.hiddenRoofTile != null)
                                        {
                                            roof.SetTile(targetPos, wallData.hiddenRoofTile);
                                            checkDraw = true;
                                        }
                                    }
                                    else
                                    {
                                        Debug.LogWarning("WallRoofTile is Null [" + wallTile.name + "]");
                                    }
                                }

                                // A successful repaint resets the miss counter. After 50
                                // consecutive misses the search for this room ends; misses are
                                // empty cells, the id-1000 wall, or walls with no hidden variants.
                                if (checkDraw)
                                {
                                    repetition++;
                                    hiddenFail = 0;

                                    if (!placedPos.ContainsKey(targetPoint.x))
                                    {
                                        placedPos.Add(targetPoint.x, new List<int>());
                                    }
                                    placedPos[targetPoint.x].Add(targetPoint.y);
                                }
                                else
                                {
                                    hiddenFail++;
                                    if (hiddenFail > 50)
                                    {
                                        break;
                                    }
                                }
                            }

                            // 랜덤 숨겨진 방 벽타일 정보 갱신
                            targetPoint = new Vector3Int(logicRand.Next(-2, 3), logicRand.Next(-2, 3));
                        }
                    }
                    // The trigger sits at the centre of the passage's start cell in world space.
                    if (isServer)
                    {
                        // 디깅방 폭파 트리거 콜라이더
                        Vector3 spawnPos = (Vector3)(hiddenRoomPassageDatas[i].startPoint + Vector2.one * 0.5f) + transform.position;
                        GameObject digginTrigger = Instantiate(Resources.Load<GameObject>("Rooms/HiddenRoomTriggerCollider"), spawnPos, Quaternion.identity);
                        hiddenRoomDiggingPoss.Add(spawnPos);
                        HiddenRoomTriggerCollider triggerCollider = digginTrigger.GetComponent<HiddenRoomTriggerCollider>();
                        triggerCollider.SetPassageDir(hiddenRoomPassageDatas[i].dir);
                        // The index is handed back when the trigger breaks, so the RPC can find
                        // the passage to paint.
                        triggerCollider.hiddenRoomIndex = i;
                        // The break is raised on the server and forwarded to every client by the
                        // ClientRpc.
                        triggerCollider.OnBreakServerside += delegate (Vector3 triggerPos, int hiddenRoomIndex)
                        {
                            RpcOpenHiddenRoom(triggerPos, hiddenRoomIndex);
                        };
                        NetworkServer.Spawn(digginTrigger);
                    }
                }
            }
        }
        else if (hiddenRoomPassageType == HiddenRoomPassageType.Portal && allHiddenPortal_Entrance.Count > 0 && allHiddenPortal_Exit.Count > 0)
        {
            // Portal mode: each exit portal is linked to the entrance portal whose exit position
            // is nearest to its own. An entrance that is already linked is skipped, and that exit
            // then stays unlinked. Only the entrance's link carries the reveal callback, which
            // calls the RPC with index −1.
            List<IHiddenPortal> exist = new List<IHiddenPortal>();
            foreach (var item in allHiddenPortal_Exit)
            {
                var pos = item.GetExitPosition();
                var entrance = allHiddenPortal_Entrance.OrderBy(x => Vector2.Distance(x.GetExitPosition(), pos)).FirstOrDefault();
                if (entrance != null && !exist.Contains(entrance))
                {
                    item.Connect(entrance, null);
                    entrance.Connect(item, delegate
                    {
                        RpcOpenHiddenRoom(entrance.GetExitPosition(), -1);
                    });
                    exist.Add(entrance);
                }
            }
        }

        // Outline pass over the floor bounds widened by 14 tiles on every side. For example,
        // bounds (−5,0)–(40,30) are scanned over x −19..53 and y −14..43.
        TileBase impossibleWall = TileDatabase.GetWallTile(1000).wallTile;
        CliffTileEntity transCliff = TileDatabase.GetCliffTile(1001);
        int outlineSize = 14;
        for (int x = floorArea_LB.x - outlineSize; x < floorArea_RT.x + outlineSize; x++)
        {
            for (int y = floorArea_LB.y - outlineSize; y < floorArea_RT.y + outlineSize; y++)
            {
                Vector3Int paintPos = new Vector3Int(x, y, 0);
                // Cells with no ground, with no wall or only the id-1000 wall, and with no cliff
                // receive the default outline roof and wall tiles.
                if (defaultOutlineRoofTile)
                {
                    if (ground.GetTile(paintPos) == null)
                    {
                        if (wall.GetTile(paintPos) == null || wall.GetTile(paintPos) == impossibleWall)
                        {
                            if (!cliff || cliff.GetTile(paintPos) == null)
                            {
                                roof.SetTile(paintPos, defaultOutlineRoofTile);
                            }
                        }
                    }
                }
                if (defaultOutlineWallTile)
                {
                    if (ground.GetTile(paintPos) == null)
                    {
                        if (wall.GetTile(paintPos) == null || wall.GetTile(paintPos) == impossibleWall)
                        {
                            if (!cliff || cliff.GetTile(paintPos) == null)
                            {
                                wall.SetTile(paintPos, defaultOutlineWallTile);
                            }
                        }
                    }
                }
                // Runs after the wall fill above, so cells that just received an outline wall get
                // no cliff collider. Only cells with neither ground nor wall are given one.
                if (useTransCliffTile)
                {
                    if (ground.GetTile(paintPos) == null && wall.GetTile(paintPos) == null)
                    {
                        if (!cliff || cliff.GetTile(paintPos) == null)
                        {
                            SetCliffCollider(paintPos, true);
                        }
                    }
                }

                // The cliff background layer gets the id-1001 cliff tile over the whole scanned
                // area, whatever the other layers hold.
                if (cliffBackground != null)
                {
                    cliffBackground.SetTile(paintPos, transCliff.tile);
                }
            }
        }

        // Runs only when the local player exists and is the server. Each non-corridor room gets a
        // door for each of its passages that is not hidden and does not touch a hidden room, so a
        // passage gets a door at each end whose room is not a corridor.
        if (NetworkPlayer.Self && NetworkPlayer.Self.isServer)
        {
            foreach (LibraryFloorRoomInstance room in roomList)
            {
                roomDoors.Add(room, new List<RoomDoor>());
                if (!corridorRoomList.Contains(room))
                {
                    foreach (PassageData data in roomPassagePairList[room])
                    {
                        if (!data.isHiddenPassage && !hiddenRoomInstances.Contains(data.parent) && !hiddenRoomInstances.Contains(data.connect))
                        {
                            RoomDoor door = null;
                            if (data.parent == room)
                            {
                                Vector2 offset = data.dir switch
                                {
                                    0 => Vector2.up,
                                    1 => Vector2.right,
                                    2 => Vector2.down,
                                    3 => Vector2.left,
                                    _ => Vector2.zero,
                                } * 0.75f;
                                // Up/down passage: the door is centred across the two floor
                                // columns at startPoint.x + 1 and placed on the parent's top edge
                                // (dir 0) or bottom edge (dir 2). For example, start (14,8) with
                                // parent pos.y 0 and Size.y 8 at dir 0 gives (15,8).
                                if (data.dir == 0 || data.dir == 2)
                                {
                                    Vector2 doorPos = (Vector2)data.startPoint + new Vector2(1, 0.5f) + offset;
                                    doorPos.y = data.dir == 0 ? data.parent.pos.y + data.parent.Size.y : data.parent.pos.y;
                                    door = Instantiate(doorPrefab_H, transform);
                                    door.transform.localPosition = doorPos;
                                }
                                else
                                {
                                    // Left/right passage: the door is centred on the three floor
                                    // rows at startPoint.y − 0.5 and placed on the parent's right
                                    // edge (dir 1) or left edge (dir 3).
                                    Vector2 doorPos = (Vector2)data.startPoint + new Vector2(1, -0.5f) + offset;
                                    doorPos.x = data.dir == 1 ? data.parent.pos.x + data.parent.Size.x : data.parent.pos.x;
                                    door = Instantiate(doorPrefab_V, transform);
                                    door.transform.localPosition = doorPos;
                                }
                            }
                            else
                            {
                                // At the connected room the passage arrives from the opposite
                                // side, so the direction is reversed (0↔2, 1↔3) and the door goes
                                // on that room's edge at endPoint.
                                int dir = data.dir switch
                                {
                                    0 => 2,
                                    1 => 3,
                                    2 => 0,
                                    3 => 1,
                                    _ => -1,
                                };
                                Vector2 offset = dir switch
                                {
                                    0 => Vector2.up,
                                    1 => Vector2.right,
                                    2 => Vector2.down,
                                    3 => Vector2.left,
                                    _ => Vector2.zero,
                                } * 0.75f;
                                if (dir == 0 || dir == 2)
                                {
                                    Vector2 doorPos = (Vector2)data.endPoint + new Vector2(1, 0.5f) + offset;
                                    doorPos.y = dir == 0 ? data.connect.pos.y + data.connect.Size.y : data.connect.pos.y;
                                    door = Instantiate(doorPrefab_H, transform);
                                    door.transform.localPosition = doorPos;
                                }
                                else
                                {
                                    Vector2 doorPos = (Vector2)data.endPoint + new Vector2(1, -0.5f) + offset;
                                    doorPos.x = dir == 1 ? data.connect.pos.x + data.connect.Size.x : data.connect.pos.x;
                                    door = Instantiate(doorPrefab_V, transform);
                                    door.transform.localPosition = doorPos;
                                }
                            }
                            // Deactivating and reactivating runs the door's OnDisable and OnEnable
                            // callbacks again before the network spawn.
                            door.gameObject.SetActive(false);
                            door.gameObject.SetActive(true);
                            NetworkServer.Spawn(door.gameObject);
                            roomDoors[room].Add(door);
                        }
                    }
                }
            }
        }

        // All remaining population runs only on the server.
        if (isServer)
        {
            #region 4. 랜덤 몬스터 스폰포인트 추가

            List<LibraryFloorRoomInstance> spawnedMonsterRooms = new List<LibraryFloorRoomInstance>();
            // A third generator from the same seed drives weak-room choice, spawner positions,
            // random IDs, phase picks, battle zones and traveler placement.
            System.Random monsterRand = new System.Random(seed);

            // 몬스터가 스폰되는 방 중에서 무작위로 약한 전투방을 선정한다.

            List<LibraryFloorRoomInstance> monsterRooms = new List<LibraryFloorRoomInstance>();
            // Weak rooms are drawn at random from a copy of roomList. Rooms whose preset does not
            // spawn monsters are discarded, and drawing stops once weakCombatRoomCount are found
            // or the copy runs out.
            List<LibraryFloorRoomInstance> tempRooms = new List<LibraryFloorRoomInstance>(roomList);
            for (int i = 0; i < weakCombatRoomCount && tempRooms.Count > 0;)
            {
                int rand = monsterRand.Next(0, tempRooms.Count);
                if (!tempRooms[rand].Metadata.spawnMonster)
                {
                    tempRooms.RemoveAt(rand);
                    continue;
                }

                monsterRooms.Add(tempRooms[rand]);
                tempRooms.RemoveAt(rand);
                i++;
            }

            StageEntity stageEntity = null;
            int difficulty = 0;
            // Difficulty adds 2 with more than 3 players and 1 with 2 or 3 players, plus 1 more in
            // DIFFICULTY_UP mode. For example, floor difficulty 3 with 4 players in DIFFICULTY_UP
            // gives spawn data and HUD difficulty 6. Without stage data the HUD keeps the floor
            // difficulty and the inspector pools are used.
            if (DungeonManager.Instance.generatedFloors.TryGetValue(guid, out FloorData floor))
            {
                difficulty = floor.difficulty;
                int plusDifficulty = 0;
                if (PlayerSpawner.MultiplayerList.Count > 3)
                {
                    plusDifficulty += 2;
                }
                else if (PlayerSpawner.MultiplayerList.Count > 1)
                {
                    plusDifficulty += 1;
                }
                stageEntity = DungeonManager.Instance.FindStage(floor.stageName);
                if (stageEntity)
                {
                    weakMonsterSpawnPool = stageEntity.GenerateWeakMonsterSpawnData();
                    if (currentHardBattleMode == "DIFFICULTY_UP")
                    {
                        monsterSpawnPool = stageEntity.GenerateMonsterSpawnData(floor.difficulty + plusDifficulty + 1);
                        difficulty += (plusDifficulty + 1);
                    }
                    else
                    {
                        monsterSpawnPool = stageEntity.GenerateMonsterSpawnData(floor.difficulty + plusDifficulty);
                        difficulty += plusDifficulty;
                    }
                }
            }

            // PROLIFERATE level from the hard-mode environment, or 0 when it is absent or there is
            // no DungeonManager.
            int proliferateLevel = 0;
            if (DungeonManager.Instance)
            {
                proliferateLevel = DungeonManager.Instance.hardModeEnvironment.GetValueOrDefault("PROLIFERATE", 0);
            }

            // One spawner for each room whose preset spawns monsters, placed at a uniformly random
            // point inside the room rectangle. For example, a room of size (12,8) gives an offset
            // in [0,12)×[0,8).
            if (monsterSpawnPool.Length > 0)
            {
                foreach (LibraryFloorRoomInstance room in roomList)
                {
                    if (room.Metadata.spawnMonster)
                    {
                        Vector2 roomSize = (Vector2)room.Size;
                        Vector2 roomPos = (Vector2)room.pos;
                        Vector3 relativeSpawnPos = new Vector2((float)monsterRand.NextDouble() * roomSize.x, (float)monsterRand.NextDouble() * roomSize.y);
                        Physics2D.CircleCast((Vector2)(transform.position + relativeSpawnPos + (Vector3)roomPos), 0.5f, Vector2.zero, CombatManager.BlockCharacterLayerMask);

                        // The spawner is registered in floorRelatedNetworkObjects and
                        // network-spawned. Every IRandomID component on it then receives a value
                        // from monsterRand.
                        var phaseSpawner = Instantiate(PropDatabase.FindPropById("RandomEnemyPhaseSpawner").propPrefab, transform.position + relativeSpawnPos + (Vector3)roomPos, Quaternion.identity);
                        floorRelatedNetworkObjects.Add(phaseSpawner);
                        NetworkServer.Spawn(phaseSpawner);
                        var randIDComponents = phaseSpawner.GetComponents<IRandomID>();
                        foreach (var componet in randIDComponents)
                            componet.SetRandomID(monsterRand.Next());
                        var randomComponent = phaseSpawner.GetComponent<RandomEnemyPhaseSpawner>();

                        // Detection covers the whole room. The spawn area uses the preset's custom
                        // rectangle, relative to the room corner, when that is enabled.
                        randomComponent.InitializeDetectArea((Vector2)transform.position + roomPos, (Vector2)transform.position + roomPos + roomSize);
                        if (room.Metadata.isCustomSpawnAreaEnabled)
                            randomComponent.InitializeSpawnArea((Vector2)transform.position + roomPos + room.Metadata.customSpawnArea_LB, (Vector2)transform.position + roomPos + room.Metadata.customSpawnArea_RT);
                        else
                            randomComponent.InitializeSpawnArea((Vector2)transform.position + roomPos, (Vector2)transform.position + roomPos + roomSize);

                        // The spawner receives the doors and traps recorded for this room, when
                        // any exist.
                        if (roomDoors.ContainsKey(room))
                            randomComponent.AddDoors(roomDoors[room]);
                        if (roomTraps.ContainsKey(room))
                            randomComponent.AddTraps(roomTraps[room]);

                        // Bonuses stack in two steps: the stage values plus the stage's hard-mode
                        // defense, then this component's inspector values. Both are added to
                        // whatever the prefab already holds.
                        if (stageEntity)
                        {
                            randomComponent.expBonus += stageEntity.additionalEXP;
                            randomComponent.additionalHPPercent += stageEntity.additionalHP;
                            randomComponent.additionalAtkPercent += stageEntity.additionalATK;
                            var hardDEF = DungeonManager.Instance.GetHardModeDefense(stageEntity.name);
                            randomComponent.additionalDefense += stageEntity.additionalDEF + hardDEF;
                        }

                        randomComponent.expBonus += expBonus;
                        randomComponent.additionalHPPercent += additionalHPPercent;
                        randomComponent.additionalAtkPercent += additionalAtkPercent;
                        randomComponent.additionalDefense += additionalDefense;
                        randomComponent.hardBattleParameter = currentHardBattleMode;

                        // Weak rooms draw from weakMonsterSpawnPool and are not ambushes. Every
                        // other monster room draws from monsterSpawnPool as an ambush. Phase data
                        // scales with player count and proliferate level.
                        if (monsterRooms.Contains(room))
                        {
                            // 약한 전투방 (Battle)
                            int spawnIndex = monsterRand.Next(0, weakMonsterSpawnPool.Length);
                            randomComponent.spawnPhases = weakMonsterSpawnPool[spawnIndex].GeneratePhaseData(PlayerSpawner.MultiplayerList.Count, proliferateLevel);
                            randomComponent.spawnPhases.ambush = false;
                            if (stageEntity)
                            {
                                // Array.IndexOf returns −1 when the generated phases are not an
                                // element of the stage's normal list. The HUD entry of this room
                                // receives that index and the computed difficulty.
                                int monsterIdx = System.Array.IndexOf(stageEntity.normalMonsterSpawnPhases, randomComponent.spawnPhases);
                                if (hudMap.TryGetValue(room, out HUDMapData hudData))
                                {
                                    hudData.difficulty = difficulty;
                                    hudData.monsterIdx = monsterIdx;
                                }
                            }
                        }
                        else
                        {
                            // 전투방 (Ambush)
                            int spawnIndex = monsterRand.Next(0, monsterSpawnPool.Length);
                            randomComponent.spawnPhases = monsterSpawnPool[spawnIndex].GeneratePhaseData(PlayerSpawner.MultiplayerList.Count, proliferateLevel);
                            randomComponent.spawnPhases.ambush = true;
                            if (stageEntity)
                            {
                                int monsterIdx = System.Array.IndexOf(stageEntity.normalMonsterSpawnPhases, randomComponent.spawnPhases);
                                if (hudMap.TryGetValue(room, out HUDMapData hudData))
                                {
                                    hudData.difficulty = difficulty;
                                    hudData.monsterIdx = monsterIdx;
                                }
                            }
                        }
                        room.SetMonsterSpawnData(randomComponent.spawnPhases);

                        spawnedMonsterRooms.Add(room);
                    }
                }
            }

            #region 2.2. 층 돌파형 전투 - 전투 영역
            // Each battle zone gets phaseCount phases drawn with replacement from
            // monsterSpawnPool, plus the same bonus stack used for room spawners.
            foreach (BattleZone battleZone in allBattleZones)
            {
                List<MonsterSpawnPhases> phaseDatas = new List<MonsterSpawnPhases>();
                for (int i = 0; i < battleZone.phaseCount; i++)
                {
                    phaseDatas.Add(monsterSpawnPool.GetRandom(monsterRand).GeneratePhaseData(PlayerSpawner.MultiplayerList.Count, proliferateLevel));
                }

                // These locals shadow fields of the same names, which is why the fields are read
                // through this.
                int expBonus = 0;
                float additionalHP = 0f;
                float additionalATK = 0f;
                int additionalDEF = 0;
                if (stageEntity)
                {
                    expBonus += stageEntity.additionalEXP;
                    additionalHP += stageEntity.additionalHP;
                    additionalATK += stageEntity.additionalATK;
                    var hardDEF = DungeonManager.Instance.GetHardModeDefense(stageEntity.name);
                    additionalDEF += stageEntity.additionalDEF + hardDEF;
                }

                expBonus += this.expBonus;
                additionalHP += this.additionalHPPercent;
                additionalATK += this.additionalAtkPercent;
                additionalDEF += this.additionalDefense;

                Debug.Log(string.Format("battle zone detected. added exp bonus: {0}, additional HP: {1}, additional ATK: {2}, additional DEF: {3}", expBonus, additionalHP, additionalATK, additionalDEF));                
                battleZone.SetSpawnData(this, phaseDatas, currentHardBattleMode, expBonus, additionalHP, additionalATK, additionalDEF);
            }
            #endregion
            #endregion

            yield return null;

            // A fourth generator from the same seed chooses reward swaps.
            System.Random propGenerateRand = new System.Random(seed);

            #region 2.4. 몬스터 방 보상
            // Each reward swap replaces a random existing breakable with a reward breakable at the
            // same position and with the same RandomID. The old prop is then removed from the list
            // so it cannot be picked again.
            if (allBreakableProps.Count > 0)
            {
                int count = 0;
                // At most one HP breakable. With 3 or more players it appears whenever
                // nodeProgress is above 0; otherwise only when nodeProgress is odd (1, 3, 5 …).
                if (PlayerSpawner.MultiplayerList.Count >= 3)
                {
                    if (floor.nodeProgress > 0)
                    {
                        count = 1;
                        Debug.Log(string.Format("floor.globalX is {0} : HP Reward Floor", floor.nodeProgress));
                    }
                }
                else
                {
                    if (floor.nodeProgress >= 0 && floor.nodeProgress % 2 == 1)
                    {
                        count = 1;
                        Debug.Log(string.Format("floor.globalX is {0} : HP Reward Floor", floor.nodeProgress));
                    }
                }

                for (int i = 0; i < count; i++)
                {
                    int randIdx = propGenerateRand.Next(0, allBreakableProps.Count);
                    Vector3 spawnPos = allBreakableProps[randIdx].transform.position;

                    var breakable = allBreakableProps[randIdx].GetComponent<BreakableProp>();
                    var newBreakableEntiry = PropDatabase.GetRandomHPBreakable(propGenerateRand);
                    CreateProp(breakable.RandomID, newBreakableEntiry, spawnPos, Vector3.one);
                    DestroyProp(allBreakableProps[randIdx]);
                    allBreakableProps.RemoveAt(randIdx);
                }
            }

            // Up to 2 gold breakables, fewer when fewer breakables remain.
            int gold = 2;
            gold = Mathf.Min(allBreakableProps.Count, gold);
            for (int i = 0; i < gold; i++)
            {
                int randIdx = propGenerateRand.Next(0, allBreakableProps.Count);
                Vector3 spawnPos = allBreakableProps[randIdx].transform.position;

                var breakable = allBreakableProps[randIdx].GetComponent<BreakableProp>();
                var newBreakableEntiry = PropDatabase.GetRandomGoldBreakable(propGenerateRand);
                CreateProp(breakable.RandomID, newBreakableEntiry, spawnPos, Vector3.one);
                DestroyProp(allBreakableProps[randIdx]);
                allBreakableProps.RemoveAt(randIdx);
            }

            // A 5% chance of one MP breakable, if any breakable remains.
            if (allBreakableProps.Count > 0 && propGenerateRand.NextDouble() < 0.05)
            {
                int randIdx = propGenerateRand.Next(0, allBreakableProps.Count);
                Vector3 spawnPos = allBreakableProps[randIdx].transform.position;

                var breakable = allBreakableProps[randIdx].GetComponent<BreakableProp>();
                var newBreakableEntiry = PropDatabase.GetRandomMPBreakable(propGenerateRand);
                CreateProp(breakable.RandomID, newBreakableEntiry, spawnPos, Vector3.one);
                DestroyProp(allBreakableProps[randIdx]);
                allBreakableProps.RemoveAt(randIdx);
            }
            #endregion

            #region 2.4.1 C5 전용 크랙 보상
            // True only when EAPhase is above 3, a DungeonManager exists with ChapterNum 5 in its
            // dungeon environment, and the destiny switch Chapter5_Escaped is off.
            bool isC5Dungeon =
                DungeonManager.EAPhase > 3 &&
                    DungeonManager.Instance &&
                    DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("ChapterNum", 0) == 5 &&
                !SwitchManager.GetDestinySwitch("Chapter5_Escaped", false);
            if (isC5Dungeon)
            {
                // At most one Qliphoth eye prop is swapped.
                int qCount = Mathf.Min(allQliphothEyeProps.Count, 1);
                for (int i = 0; i < qCount; i++)
                {
                    int randIdx = propGenerateRand.Next(0, allQliphothEyeProps.Count);
                    Vector3 spawnPos = allQliphothEyeProps[randIdx].transform.position;

                    var breakable = allQliphothEyeProps[randIdx].GetComponent<BreakableProp>();
                    var newBreakableEntiry = PropDatabase.GetRandomC5CrackBreakable(propGenerateRand);
                    if (newBreakableEntiry)
                    {
                        // The crack breakable is created once for each non-null server connection,
                        // passing that connection to CreateProp. The eye prop is destroyed only
                        // when a crack entity was found.
                        foreach (var conn in NetworkServer.connections)
                        {
                            if (conn.Value != null)
                            {
                                CreateProp(breakable.RandomID, newBreakableEntiry, spawnPos, Vector3.one, null, conn.Value);
                            }
                        }
                        DestroyProp(allQliphothEyeProps[randIdx]);
                        allQliphothEyeProps.RemoveAt(randIdx);
                    }
                }
            }

            #endregion

            yield return null;

            #region Traveler
            // Traveler spawn: points are sampled until a 1.5-radius circle cast at the point hits
            // nothing on the character-blocking layer. The loop waits one frame between misses,
            // then spawns travelers at the accepted point.
            if (travelerRoomArea != null)
            {
                Vector2 roomPosition = (Vector2)travelerRoomArea.pos;
                Vector2 spawnAreaSize = (Vector2)travelerRoomArea.Size;
                Vector3 relativeSpawnPos;
                while (true)
                {
                    // 커스텀 스폰 방이면 매턴 설정
                    if (travelerRoomArea.Metadata.isCustomSpawnAreaEnabled)
                    {
                        relativeSpawnPos = new Vector3(
                            (float)monsterRand.NextDouble() * (travelerRoomArea.Metadata.customSpawnArea_RT.x - travelerRoomArea.Metadata.customSpawnArea_LB.x) + travelerRoomArea.Metadata.customSpawnArea_LB.x,
                            (float)monsterRand.NextDouble() * (travelerRoomArea.Metadata.customSpawnArea_RT.y - travelerRoomArea.Metadata.customSpawnArea_LB.y) + travelerRoomArea.Metadata.customSpawnArea_LB.y);
                    }
                    else
                    {
                        // Without a custom area a 1-tile margin is kept. For a room 12 wide, x
                        // falls in [1, 11).
                        relativeSpawnPos = new Vector3((float)monsterRand.NextDouble() * (spawnAreaSize.x - 2) + 1, (float)monsterRand.NextDouble() * (spawnAreaSize.y - 2) + 1);
                    }

                    if (!Physics2D.CircleCast((Vector2)(transform.position + relativeSpawnPos + (Vector3)roomPosition), 1.5f, Vector2.zero, CombatManager.BlockCharacterLayerMask))
                    {
                        break;
                    }
                    yield return null;
                }

                DungeonManager.Instance.SpawnTravelers(this, (Vector2)(transform.position + relativeSpawnPos + (Vector3)roomPosition));
            }
            #endregion
        }
        #endregion

        yield return null;
    }

    /// <summary>
    /// Adds one room icon per room and one road icon per passage. All icons are instantiated
    /// inactive and registered with the map.
    /// </summary>
    protected override void GenerateMapUIInner(UI_Map mapTransform)
    {
        base.GenerateMapUIInner(mapTransform);

        #region 도서관 던전용 맵 UI 생성
        foreach (LibraryFloorRoomInstance room in roomList)
        {
            UI_Map_LibraryProceduralDungeonRoom minimapIcon = Instantiate(minimapIconPrefab, mapTransform.contentsChild);
            // Icon rectangle in world space: teleport point, lower-left corner and upper-right
            // corner of the room.
            minimapIcon.SetRect(mapTransform, (Vector2)transform.position + (Vector2)room.pos + room.TeleportPoint, (Vector2)transform.position + (Vector2)room.pos, (Vector2)transform.position + (Vector2)room.pos + (Vector2)room.Size);
            minimapIcon.Connect(room, roomPassagePairList[room]);

            minimapIcon.gameObject.SetActive(false);
            mapTransform.AddRoom(minimapIcon);
        }

        foreach (PassageData passageData in passageDataList)
        {
            // Padding for the road rectangle. Up/down passages widen right by 2 to cover both
            // floor columns. Left/right passages extend from one tile below to one tile above the
            // start row.
            Vector2 addSizeParent = passageData.dir switch
            {
                0 => new Vector2(0, 0),
                2 => new Vector2(0, 0),
                1 => new Vector2(0, -1),
                3 => new Vector2(0, -1),
                _ => Vector2.zero,
            };
            Vector2 addSizeConnect = passageData.dir switch
            {
                0 => new Vector2(2, 0),
                2 => new Vector2(2, 0),
                1 => new Vector2(0, 1),
                3 => new Vector2(0, 1),
                _ => Vector2.zero,
            };

            // Taking min and max normalises the rectangle whichever way the passage runs.
            Vector2 ltAnchor = (Vector2)transform.position + passageData.startPoint;
            Vector2 rbAnchor = (Vector2)transform.position + passageData.endPoint;
            Vector2 LT = new Vector2(Mathf.Min(ltAnchor.x, rbAnchor.x), Mathf.Min(ltAnchor.y, rbAnchor.y)) + addSizeParent;
            Vector2 RB = new Vector2(Mathf.Max(ltAnchor.x, rbAnchor.x), Mathf.Max(ltAnchor.y, rbAnchor.y)) + addSizeConnect;

            UI_Map_LibraryProceduralDungeonRoad minimapIcon = Instantiate(minimapIconPassagePrefab, mapTransform.contentsChild);
            // Placed first among siblings, so roads draw beneath room icons in the UI hierarchy.
            minimapIcon.transform.SetAsFirstSibling();
            minimapIcon.SetRect(mapTransform, (Vector2)transform.position + (Vector2)passageData.parent.pos, LT, RB);
            minimapIcon.Connect(passageData);

            minimapIcon.gameObject.SetActive(false);
            mapTransform.AddRoom(minimapIcon);
        }
        #endregion
    }

    /// <summary>
    /// Returns the live value collection of hudMap, which DrawRoomInstance fills.
    /// </summary>
    public override IEnumerable<HUDMapData> CreateHUDMapUI()
    {
        return hudMap.Values;
    }

    /// <summary>
    /// Runs on every client. It plays the sound if one is set, flashes the screen, shakes the
    /// camera at triggerPos and shows a message. In Digging mode hiddenRoomIndex selects the
    /// passage to paint now. Portal mode passes −1 and paints nothing.
    /// </summary>
    [ClientRpc]
    private void RpcOpenHiddenRoom(Vector2 triggerPos, int hiddenRoomIndex)
    {
        if (!foundHiddenRoomSound.IsNull)
            RuntimeManager.PlayOneShot(foundHiddenRoomSound);

        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1, 1, 1, 0.2f), 1, EFlashScreenTImeType.SCALED);
        GameCamera.Instance.targetTracker.CreateCameraShaking(triggerPos, EShakeCameraType.Impact, Vector2.right * 0.25f, 0.3f, 1);
        if (hiddenRoomPassageType == HiddenRoomPassageType.Digging)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(foundHiddenRoomSystemMessage.ToString(), 3, false);
            GameLogWriter.Instance.WriteLog(foundHiddenRoomSystemMessage.ToString(), Color.white);
            DrawPassage(hiddenRoomPassageDatas[hiddenRoomIndex], true);
        }
        else
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(foundHiddenPortalSystemMessage.ToString(), 3, false);
            GameLogWriter.Instance.WriteLog(foundHiddenPortalSystemMessage.ToString(), Color.white);
        }
    }

    /// <summary>
    /// Paints one room's preset layers into the tilemaps at instance.pos, grows the floor bounds,
    /// builds the room's minimap texture, spawns its props and records its HUD entry. It reads
    /// roomPassagePairList to mark openings, so it must run after the layout. hudMap.Add throws if
    /// the same room is painted twice.
    /// </summary>
    private void DrawRoomInstance(LibraryFloorRoomInstance instance, System.Random propRand)
    {
        Vector3Int paintStart = new Vector3Int(instance.pos.x, instance.pos.y, 0);

        Vector2Int realSize = instance.Size;
        Vector2Int size = new Vector2Int(realSize.x, realSize.y);
        // The texture and matrix are padded by one cell on every side so an outline can surround
        // the room. Room cell (x, y) maps to (x+1, y+1).
        Vector2Int paintSize = new Vector2Int(size.x + 2, size.y + 2);

        // 층 영역 정보 갱신
        {
            // Bounds start at (0,0) and only grow, so they always include the origin where the
            // entrance sits.
            if (floorArea_LB.x > paintStart.x)
                floorArea_LB.x = paintStart.x;
            if (floorArea_LB.y > paintStart.y)
                floorArea_LB.y = paintStart.y;
            if (floorArea_RT.x < paintStart.x + size.x)
                floorArea_RT.x = paintStart.x + size.x;
            if (floorArea_RT.y < paintStart.y + size.y)
                floorArea_RT.y = paintStart.y + size.y;
        }

        Texture2D mapSprite = new Texture2D(paintSize.x, paintSize.y, TextureFormat.RGBA32, false, false);
        mapSprite.filterMode = FilterMode.Point;
        managedTextures.Add(mapSprite);
        // The whole texture starts fully transparent before any room pixels are set.
        Color32[] resetPixels = new Color32[paintSize.x * paintSize.y];
        for (int i = 0; i < resetPixels.Length; i++)
        {
            resetPixels[i] = new Color32(0, 0, 0, 0);
        }
        mapSprite.SetPixels32(resetPixels);

        int[][] roomMatrix = new int[paintSize.x][];
        for (int i = 0; i < paintSize.x; i++)
        {
            roomMatrix[i] = new int[paintSize.y];
        }

        for (int x = 0; x < size.x; x++)
        {
            for (int y = 0; y < size.y; y++)
            {
                Vector3Int paintPos = paintStart + new Vector3Int(x, y, 0);
                bool isCliff = false;

                // Each layer is painted exactly as the preset gives it, null included. A ground or
                // upper-ground tile whose entity type is Pit or Water marks the cell as cliff.
                TileBase targetGroundTile = instance.Metadata.mainLayer.GetGroundTile(x, y);
                SetGroundTile(paintPos, targetGroundTile);
                if (targetGroundTile)
                {
                    GroundTileEntity tempGroundEntity = TileDatabase.FindGroundTile(targetGroundTile);
                    if (tempGroundEntity)
                    {
                        if (tempGroundEntity.type == GroundTileEntity.Type.Pit || tempGroundEntity.type == GroundTileEntity.Type.Water)
                        {
                            isCliff = true;
                        }
                    }
                }

                TileBase targetUpperGroundTile = instance.Metadata.mainLayer.GetUpperGroundTile(x, y);
                SetUpperGroundTile(paintPos, targetUpperGroundTile);
                if (targetUpperGroundTile)
                {
                    GroundTileEntity tempGroundEntity = TileDatabase.FindGroundTile(targetUpperGroundTile);
                    if (tempGroundEntity)
                    {
                        if (tempGroundEntity.type == GroundTileEntity.Type.Pit || tempGroundEntity.type == GroundTileEntity.Type.Water)
                        {
                            isCliff = true;
                        }
                    }
                }

                TileBase targetWallTile = instance.Metadata.mainLayer.GetWallTile(x, y);
                SetWallTile(paintPos, targetWallTile);

                TileBase targetCliffTile = instance.Metadata.mainLayer.GetCliffTile(x, y);
                SetCliffTile(paintPos, targetCliffTile);

                // Matrix codes: 2 for pit or water, 1 for walkable (ground present, no wall, no
                // cliff tile), 0 otherwise. Code 2 is drawn gray and code 1 translucent dark blue.
                if (isCliff)
                {
                    roomMatrix[x + 1][y + 1] = 2;
                }
                else if (
                    (targetGroundTile || targetUpperGroundTile) &&
                    !targetWallTile &&
                    !targetCliffTile)
                {
                    roomMatrix[x + 1][y + 1] = 1;
                }
                else
                {
                    roomMatrix[x + 1][y + 1] = 0;
                }
            }
        }

        for (int x = 0; x < size.x; x++)
        {
            for (int y = 0; y < size.y; y++)
            {
                if (roomMatrix[x + 1][y + 1] == 2)
                {
                    mapSprite.SetPixel(x + 1, y + 1, Color.gray);
                }
                else if (roomMatrix[x + 1][y + 1] == 1)
                {
                    mapSprite.SetPixel(x + 1, y + 1, new Color(0.1f, 0.1f, 0.25f, 0.6f));
                }
            }
        }

        // 외곽선을 그리기 위해, 바닥 블록의 바깥 1줄에 타일조각이 있다면 외곽선 블록을 생성하는 스타일입니다.
        for (int i = 0; i < paintSize.x; i++)
        {
            // Outline rule: any cell coded 0 with a nonzero cell in its 3×3 neighbourhood turns
            // white, padding cells included.
            for (int j = 0; j < paintSize.y; j++)
            {
                int targetValue = roomMatrix[i][j];
                bool hasOutline = false;

                // 주변 3x3 영역 체크
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        if (i + dx >= 0 && i + dx < paintSize.x && j + dy >= 0 && j + dy < paintSize.y)
                        {
                            int neighborValue = roomMatrix[i + dx][j + dy];
                            // 현재가 0이고 주변에 0이 아닌 값이 있다면 외곽선 생성
                            if (targetValue == 0 && neighborValue != 0)
                            {
                                hasOutline = true;
                                break;
                            }
                        }
                    }
                    if (hasOutline) break;
                }

                if (hasOutline)
                {
                    mapSprite.SetPixel(i, j, Color.white);
                }
            }
        }

        // Marks passageSize green pixels along each opening. Passages into or out of hidden rooms
        // are skipped.
        if (roomPassagePairList.TryGetValue(instance, out List<PassageData> targetPassages))
        {
            foreach (PassageData passageData in targetPassages)
            {
                if (!hiddenRoomInstances.Contains(passageData.parent) && !hiddenRoomInstances.Contains(passageData.connect))
                {
                    int passageDrawDir = passageData.dir switch
                    {
                        0 => 0,
                        2 => 0,
                        1 => 1,
                        3 => 1,
                        _ => -1,
                    };

                    if (passageData.parent == instance)
                    {
                        // Example: parent pos (10,0) with start (14,8) on an up/down passage gives
                        // relative (4,8) and pixels (5,9) and (6,9). Left/right marks run
                        // downward, so relative (12,5) gives (13,6) and (13,5).
                        Vector2Int parentRalativePos = passageData.startPoint - passageData.parent.pos;
                        if (passageDrawDir == 0)
                        {
                            for (int i = 0; i < passageSize; i++)
                            {
                                mapSprite.SetPixel(parentRalativePos.x + i + 1, parentRalativePos.y + 1, Color.green);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < passageSize; i++)
                            {
                                mapSprite.SetPixel(parentRalativePos.x + 1, parentRalativePos.y - i + 1, Color.green);
                            }
                        }
                    }
                    else if (passageData.connect == instance)
                    {
                        Vector2Int connectRalativePos = passageData.endPoint - passageData.connect.pos;
                        if (passageDrawDir == 0)
                        {
                            for (int i = 0; i < passageSize; i++)
                            {
                                mapSprite.SetPixel(connectRalativePos.x + i + 1, connectRalativePos.y + 1, Color.green);
                            }
                        }
                        else
                        {
                            for (int i = 0; i < passageSize; i++)
                            {
                                mapSprite.SetPixel(connectRalativePos.x + 1, connectRalativePos.y - i + 1, Color.green);
                            }
                        }
                    }
                }
            }
        }

        mapSprite.Apply();

        // Replaces the room's trap list each time the room is painted.
        roomTraps[instance] = new List<ITrap>();
        // 배경 제작
        foreach (var prop in instance.Metadata.mainProps)
        {
            var entity = PropDatabase.FindPropById(prop.id);
            var relativePos = new Vector3(prop.x, prop.y);
            var opt = prop.options;
            // Props are placed at their preset position relative to the room corner. Each takes a
            // random ID from propRand, so IDs depend on the order in which rooms are painted.
            var rtn = CreateProp(propRand.Next(), entity, transform.position + relativePos + (Vector3)paintStart, Vector3.one, opt);

            if (rtn)
            {
                // The created object is sorted by entity type, for the later reward swaps and
                // portal pairing.
                if (entity.type == PropEntity.PropType.Breakable)
                    allBreakableProps.Add(rtn);
                else if (entity.type == PropEntity.PropType.C4QliphothEye)
                    allQliphothEyeProps.Add(rtn);
                else if (entity.type == PropEntity.PropType.HiddenPortal)
                {
                    if (rtn.TryGetComponent<IHiddenPortal>(out var portal))
                    {
                        if (portal.PassageDir == HiddenPortalSide.Entrance)
                        {
                            allHiddenPortal_Entrance.Add(portal);
                        }
                        else if (portal.PassageDir == HiddenPortalSide.Exit)
                        {
                            allHiddenPortal_Exit.Add(portal);
                        }
                    }
                }

                // Any prop carrying an ITrap component, whatever its type, is added to this room's
                // traps.
                if (rtn.TryGetComponent<ITrap>(out var trap))
                {
                    roomTraps[instance].Add(trap);
                }
            }
        }

        // The HUD entry holds the room's name, its world bounds and the minimap sprite built
        // above.
        HUDMapData hudData = new()
        {
            name = instance.Metadata.name, 
            bottomLeft = (Vector2)transform.position + (Vector2)instance.pos, 
            topRight = (Vector2)transform.position + (Vector2)instance.pos + (Vector2)instance.Size,
            sprite = mapSprite
        };
        hudMap.Add(instance, hudData);
    }

    /// <summary>
    /// Paints one passage's floor and side walls into the tilemaps and builds a small texture for
    /// it. Up/down passages are passageSize (2) floor columns wide. Left/right passages are
    /// passageSize + 1 (3) floor rows tall, with the start point on the top floor row.
    /// </summary>
    private void DrawPassage(PassageData data, bool isHiddenPassage = false)
    {
        TileBase impossibleWall = TileDatabase.GetWallTile(1000).wallTile;

        int passageDrawDir = data.dir switch
        {
            0 => 0,
            2 => 0,
            1 => 1,
            3 => 1,
            _ => -1,
        };

        Vector2Int paintSize = Vector2Int.zero;
        // Texture size includes a wall column or row on each side: up/down is 4 × (span + 1) and
        // left/right is (span + 1) × 5. For example, start y 8 and end y 12 give 4 × 5.
        if (passageDrawDir == 0)
        {
            int length = Mathf.Min(data.startPoint.y, data.endPoint.y);
            int height = Mathf.Max(data.startPoint.y, data.endPoint.y);

            paintSize.x = passageSize + 2/* 벽 양 옆 한 칸씩 */;
            paintSize.y = height - length + 1;
        }
        else if (passageDrawDir == 1)
        {
            int length = Mathf.Min(data.startPoint.x, data.endPoint.x);
            int height = Mathf.Max(data.startPoint.x, data.endPoint.x);

            paintSize.x = height - length + 1;
            paintSize.y = passageSize + 3;
        }
        Texture2D passageSprite = new Texture2D(paintSize.x, paintSize.y, TextureFormat.RGBA32, false, false);
        passageSprite.filterMode = FilterMode.Point;
        managedTextures.Add(passageSprite);
        int[][] roomMatrix = new int[paintSize.x][];
        for (int i = 0; i < paintSize.x; i++)
        {
            roomMatrix[i] = new int[paintSize.y];
        }
        if (passageDrawDir == 0)
        {
            int passageLength = passageSize;
            int length = Mathf.Min(data.startPoint.y, data.endPoint.y);
            int height = Mathf.Max(data.startPoint.y, data.endPoint.y);

            int boundsXPos = data.startPoint.x;

            // Columns start.x − 1 and start.x + 2 are walls and start.x..start.x + 1 are floor, on
            // every row from the lower end to the upper end inclusive.
            for (int x = boundsXPos - 1; x < boundsXPos + passageLength + 1/* 벽 양 옆 한 칸씩 */; x++)
            {
                for (int y = length; y <= height; y++)
                {
                    Vector3Int paintPos = new Vector3Int(x, y, 0);
                    // Side walls are written only where the cell has no wall or holds the id-1000
                    // wall, so room walls already painted next to the opening are kept.
                    if (x == boundsXPos - 1 || x == boundsXPos + passageLength)
                    {
                        // 가운데 복도 사이로 들어가는 방 타일 들어가는 것을 방지
                        if (wall.GetTile(paintPos) == null || wall.GetTile(paintPos) == impossibleWall)
                        {
                            SetWallTile(paintPos, passageWallTile);
                        }
                        roomMatrix[x - (boundsXPos - 1)][y - length] = 0;
                    }
                    else
                    {
                        // Floor cells also clear wall and cliff, which opens the room walls where
                        // the passage meets each room.
                        SetGroundTile(paintPos, passageFloorTile);
                        SetWallTile(paintPos, null);
                        SetCliffTile(paintPos, null);
                        roomMatrix[x - (boundsXPos - 1)][y - length] = 1;
                    }
                }
            }
        }
        else if (passageDrawDir == 1)
        {
            int passageLength = passageSize + 1;
            int length = Mathf.Min(data.startPoint.x, data.endPoint.x);
            int height = Mathf.Max(data.startPoint.x, data.endPoint.x);

            // Rows start.y − 3 and start.y + 1 become walls, and start.y − 2..start.y become
            // floor. For example, start y 8 gives walls at 5 and 9 with floor on 6..8.
            int boundsYpos = data.startPoint.y - (passageLength - 1);

            for (int x = length; x <= height; x++)
            {
                for (int y = boundsYpos - 1; y < boundsYpos + passageLength + 1/* 벽 양 위아래 한 칸씩 */; y++)
                {
                    Vector3Int paintPos = new Vector3Int(x, y, 0);
                    if (y == boundsYpos - 1 || y == boundsYpos + passageLength)
                    {
                        // 가운데 복도 사이로 들어가는 방 타일 들어가는 것을 방지
                        if (wall.GetTile(paintPos) == null || wall.GetTile(paintPos) == impossibleWall)
                        {
                            SetWallTile(paintPos, passageWallTile);
                        }
                        roomMatrix[x - length][y - (boundsYpos - 1)] = 0;
                    }
                    else
                    {
                        // Floor cells of left/right passages clear walls but keep any cliff tile
                        // already there.
                        SetGroundTile(paintPos, passageFloorTile);
                        SetWallTile(paintPos, null);
                        roomMatrix[x - length][y - (boundsYpos - 1)] = 1;
                    }
                }
            }

            // 골짜기 통일성 조성
            if (passageCliffTile != null)
            {
                // With passageCliffTile set, the bottom floor row (start.y − 2) loses its ground
                // and upper ground and receives the cliff tile across the passage's length.
                for (int x = length; x <= height; x++)
                {
                    Vector3Int paintPos = new Vector3Int(x, boundsYpos);
                    SetGroundTile(paintPos, null);
                    SetUpperGroundTile(paintPos, null);
                    if (ground.GetTile(paintPos) == null && upperGround.GetTile(paintPos) == null)
                    {
                        SetCliffTile(paintPos, passageCliffTile);
                    }
                }
            }
        }

        // Pixels come from the matrix. Zero cells next to any nonzero cell turn white, and the
        // rest are transparent.
        for (int i = 0; i < paintSize.x; i++)
        {
            for (int j = 0; j < paintSize.y; j++)
            {
                if (roomMatrix[i][j] == 2)
                {
                    passageSprite.SetPixel(i, j, Color.gray);
                }
                else if (roomMatrix[i][j] == 1)
                {
                    passageSprite.SetPixel(i, j, new Color(0.1f, 0.1f, 0.25f, 0.6f));
                }
                else
                {
                    bool hasTileInNeighbor = false;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            if (dx == 0 && dy == 0)
                                continue;
                            if (i + dx >= 0 && i + dx < paintSize.x && j + dy >= 0 && j + dy < paintSize.y)
                            {
                                if (roomMatrix[i + dx][j + dy] != 0)
                                {
                                    hasTileInNeighbor = true;
                                    break;
                                }
                            }
                        }
                        if (hasTileInNeighbor)
                            break;
                    }

                    if (hasTileInNeighbor)
                    {
                        passageSprite.SetPixel(i, j, Color.white);
                    }
                    else
                    {
                        passageSprite.SetPixel(i, j, Color.clear);
                    }
                }
            }
        }

        // Both end rows (up/down) or end columns (left/right) of the floor are marked green where
        // the passage meets its rooms.
        if (passageDrawDir == 0)
        {
            for (int i = 0; i < passageSize; i++)
            {
                passageSprite.SetPixel(1 + i, 0, Color.green);
                passageSprite.SetPixel(1 + i, paintSize.y - 1, Color.green);
            }
        }
        else
        {
            for (int i = 0; i < passageSize + 1; i++)
            {
                passageSprite.SetPixel(0, 1 + i, Color.green);
                passageSprite.SetPixel(paintSize.x - 1, 1 + i, Color.green);
            }
        }

        passageSprite.Apply();
    }

    /// <summary>
    /// Rebuilds every preset list and target for one attempt, drawing its random choices from the
    /// layout generator. Each attempt may therefore pick different exit, merchant, traveler,
    /// hidden, event and random rooms. Tagged presets go into the ByTaged dictionaries keyed by
    /// target level and count toward the tagged targets. All others go into the plain lists.
    /// </summary>
    private void LoadAllRoomPresetData(System.Random rand)
    {
        #region 1.1. 미리 정의된 등장 가능한 방들의 프리셋 데이터를 list로 가져온다. (Entrance, Exit, Combat, Essential, Event)

        #region 1.1.1. 입구 방 데이터, 탈출구 방 데이터, 전투방 데이터, 필수방 데이터

        // Resets the lists, counts and tag flags so nothing from a previous attempt carries over.
        entrancePresetList.Clear();
        exitPresetList.Clear();
        combatPresetList.Clear();
        essentialPresetList.Clear();
        eventPresetList.Clear();
        hiddenPresetList.Clear();
        corridorPresetList.Clear();
        exitPresetListByTaged.Clear();
        eventPresetListByTaged.Clear();
        essentialPresetListByTaged.Clear();
        hiddenPresetListByTaged.Clear();
        essentialRoomCount = 0;
        essentialRoomCountByTaged = 0;
        hiddenRoomCount = 0;
        hiddenRoomCountByTaged = 0;
        isTagedEventRoom = false;
        isTagedExitRoom = false;

        List<LibraryFloorMetadataBaker.RoomMetadata> entranceDatas;
        // Floors whose main event type is EXP use the alternate entrance directory.
        if (floorMainEventType == EFloorMainEventType.EXP)
            entranceDatas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Entrance_EXP);
        else
            entranceDatas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Entrance);
        foreach (LibraryFloorMetadataBaker.RoomMetadata data in entranceDatas)
        {
            registeredRooms[ERoomPurpose.Entrance].Add(data);
            entrancePresetList.Add(new PresetData(ERoomPurpose.Entrance, data));
        }

        // Only one exit preset is chosen per attempt. When the directory is empty, the exit
        // requirement counts as met in GenerateInner.
        List<LibraryFloorMetadataBaker.RoomMetadata> exitDatas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Exit);
        if (exitDatas.Count > 0)
        {
            var data = exitDatas.GetRandom(rand);
            registeredRooms[ERoomPurpose.Exit].Add(data);
            isTagedExitRoom = CheckTag(data, out int targetLevel);
            if (isTagedExitRoom)
            {
                if (!exitPresetListByTaged.ContainsKey(targetLevel))
                {
                    exitPresetListByTaged.Add(targetLevel, new List<PresetData>());
                }
                exitPresetListByTaged[targetLevel].Add(new PresetData(ERoomPurpose.Exit, data));
            }
            else
            {
                exitPresetList.Add(new PresetData(ERoomPurpose.Exit, data));
            }
        }

        List<LibraryFloorMetadataBaker.RoomMetadata> combatDatas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Combat);
        foreach (LibraryFloorMetadataBaker.RoomMetadata data in combatDatas)
        {
            registeredRooms[ERoomPurpose.Combat].Add(data);
            combatPresetList.Add(new PresetData(ERoomPurpose.Combat, data));
        }
        // When fewer combat presets exist than requested, the public combatRoomCount itself is
        // lowered. It stays lowered for later attempts on this component.
        if (combatDatas.Count < combatRoomCount)
        {
            combatRoomCount = combatDatas.Count;
            Debug.LogError("전투방 데이터가 설정한 전투방 생성 갯수보다 적습니다.");
        }

        List<LibraryFloorMetadataBaker.RoomMetadata> essentialDatas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Essential);
        foreach (LibraryFloorMetadataBaker.RoomMetadata data in essentialDatas)
        {
            registeredRooms[ERoomPurpose.Essential].Add(data);
            // Tagged essentials count toward essentialRoomCountByTaged and all others toward
            // essentialRoomCount.
            if (CheckTag(data, out int targetLevel))
            {
                if (!essentialPresetListByTaged.ContainsKey(targetLevel))
                {
                    essentialPresetListByTaged.Add(targetLevel, new List<PresetData>());
                }
                essentialPresetListByTaged[targetLevel].Add(new PresetData(ERoomPurpose.Essential, data));
                essentialRoomCountByTaged++;
            }
            else
            {
                essentialPresetList.Add(new PresetData(ERoomPurpose.Essential, data));
                essentialRoomCount++;
            }
        }

        // Floor data keyed by this floor's guid can add extra essential rooms. Without an entry
        // none of these extras are added and firstAnvil stays false.
        bool firstAnvil = false;
        if (DungeonManager.Instance.generatedFloors.TryGetValue(guid, out var floor))
        {

            // Any positive generateMerchantType adds one random merchant preset as an essential
            // room.
            if (floor.generateMerchantType > 0)
            {
                var datas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Merchant);
                var data = datas.GetRandom(rand);
                essentialRoomCount++;
                registeredRooms[ERoomPurpose.Essential].Add(data);
                essentialPresetList.Add(new PresetData(ERoomPurpose.Essential, data));
            }
            // A floor with a traveler adds one random traveler preset as an essential room and
            // remembers it so CreateRoomInstance can recognise the room.
            if (floor.hasTraveler)
            {
                List<LibraryFloorMetadataBaker.RoomMetadata> traverDatas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Traveler);
                travelerRoomMetadata = traverDatas.GetRandom(rand);
                essentialRoomCount++;
                registeredRooms[ERoomPurpose.Essential].Add(travelerRoomMetadata);
                essentialPresetList.Add(new PresetData(ERoomPurpose.Essential, travelerRoomMetadata));
            }
            else
            {
                travelerRoomMetadata = null;
            }

            // A single hidden directory is chosen at random. Every preset in it becomes a target,
            // so the hidden count equals the number of presets found there; floor.hiddenRoomCount
            // only decides whether any are loaded.
            if (floor.hiddenRoomCount > 0 && presetDirectory_Hidden.Length > 0)
            {
                int hiddenPresetIndex = rand.Next(0, presetDirectory_Hidden.Length);
                List<LibraryFloorMetadataBaker.RoomMetadata> hiddenDatas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Hidden[hiddenPresetIndex]);
                foreach (LibraryFloorMetadataBaker.RoomMetadata data in hiddenDatas)
                {
                    registeredRooms[ERoomPurpose.Hidden].Add(data);
                    if (CheckTag(data, out int targetLevel))
                    {
                        if (!hiddenPresetListByTaged.ContainsKey(targetLevel))
                        {
                            hiddenPresetListByTaged.Add(targetLevel, new List<PresetData>());
                        }
                        hiddenPresetListByTaged[targetLevel].Add(new PresetData(ERoomPurpose.Hidden, data));
                        hiddenRoomCountByTaged++;
                    }
                    else
                    {
                        hiddenPresetList.Add(new PresetData(ERoomPurpose.Hidden, data));
                        hiddenRoomCount++;
                    }
                }
            }

            firstAnvil = floor.isAnvilFirstReward;
        }
        #endregion

        #region 1.1.2. 이벤트방 데이터
        // No event room is loaded for RandomEncounter or EXP floors. On floors with a
        // questBoardEventId, one is loaded only when the type is Anvil and this is the first anvil
        // reward.
        if (floorMainEventType != EFloorMainEventType.RandomEncounter)
        {
            if (string.IsNullOrEmpty(questBoardEventId) || (floorMainEventType == EFloorMainEventType.Anvil && firstAnvil))
            {
                if (floorMainEventType != EFloorMainEventType.EXP)
                {
                    List<LibraryFloorMetadataBaker.RoomMetadata> eventRoomDatas = new List<LibraryFloorMetadataBaker.RoomMetadata>();
                    foreach (LibraryFloorMetadataBaker.RoomMetadata roomMetadata in LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Event))
                    {
                        // A preset matches when the first space-separated word of its name equals
                        // the event type name, ignoring case. For example, type Anvil matches a
                        // preset named "Anvil Room 2".
                        string eventTypeName = floorMainEventType.ToString().ToUpper();
                        if (roomMetadata.name.Split(' ')[0].ToUpper().Equals(eventTypeName))
                        {
                            eventRoomDatas.Add(roomMetadata);
                        }
                    }

                    if (eventRoomDatas.Count > 0)
                    {
                        var choicedRoomData = eventRoomDatas.GetRandom(rand);
                        registeredRooms[ERoomPurpose.Event].Add(choicedRoomData);
                        // One random matching preset is used. Whether it is tagged decides the
                        // placement phase it waits for.
                        isTagedEventRoom = CheckTag(choicedRoomData, out int targetLevel);
                        if (isTagedEventRoom)
                        {
                            if (!eventPresetListByTaged.ContainsKey(targetLevel))
                            {
                                eventPresetListByTaged.Add(targetLevel, new List<PresetData>());
                            }
                            eventPresetListByTaged[targetLevel].Add(new PresetData(ERoomPurpose.Event, choicedRoomData));
                        }
                        else
                        {
                            eventPresetList.Add(new PresetData(ERoomPurpose.Event, choicedRoomData));
                        }
                    }
                }
            }
            else
            {
                Debug.Log("퀘스트 층은 보상 방을 생성하지 않음");
            }
        }
        else
        {
            Debug.LogWarning("[경고] 현재는 RandomEncounter 파라미터가 쓰이지 않습니다.");
        }
        #endregion
        #region 1.1.4. 랜덤방 데이터
        // Random rooms are added when a ScreenFader exists and either the build is not a demo or
        // test mode is on. min(randomRoomCount, available) distinct presets are drawn, each
        // counted as essential; for example, randomRoomCount 3 with 2 presets adds 2.
        if (ScreenFader.Instance)
        {
            if (!ScreenFader.Instance.DemoBuild || ScreenFader.Instance.IsTestMode)
            {
                List<LibraryFloorMetadataBaker.RoomMetadata> randomRooms = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Random);
                if (randomRooms.Count > 0)
                {
                    List<LibraryFloorMetadataBaker.RoomMetadata> randomRoomLists = new List<LibraryFloorMetadataBaker.RoomMetadata>(randomRooms);
                    int randomCount = Mathf.Min(randomRoomCount, randomRooms.Count);
                    for (int i = 0; i < randomCount; i++)
                    {
                        essentialRoomCount++;
                        int idx = rand.Next(0, randomRoomLists.Count);
                        var data = randomRoomLists[idx];
                        registeredRooms[ERoomPurpose.Essential].Add(data);
                        essentialPresetList.Add(new PresetData(ERoomPurpose.Essential, data));
                        randomRoomLists.RemoveAt(idx);
                        Debug.Log("Generate Random Room: " + data.name);
                    }
                }
            }
        }
        #endregion
        #region 1.1.5. 포켓 디멘션 데이터
        // A positive pdType adds one random pocket dimension preset as an essential room.
        if (pdType > 0)
        {
            var data = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_PocketDimension).GetRandom(rand);
            essentialRoomCount++;
            registeredRooms[ERoomPurpose.Essential].Add(data);
            essentialPresetList.Add(new PresetData(ERoomPurpose.Essential, data));
        }
        #endregion
        #region 1.1.6. 럭키의 놀이방 데이터
        // A positive luckyType adds one random lucky preset as essential, provided the directory
        // has any.
        if (luckyType > 0)
        {
            var data = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Lucky);
            if (data.Count > 0)
            {
                var luckyRoomData = data.GetRandom(rand);
                essentialRoomCount++;
                registeredRooms[ERoomPurpose.Essential].Add(luckyRoomData);
                essentialPresetList.Add(new PresetData(ERoomPurpose.Essential, luckyRoomData));
            }
        }
        #endregion
        #region 1.1.3. 통로 데이터
        // Corridor presets are never targets. GenerateInner inserts them during layout when its
        // pacing says a corridor is due.
        List<LibraryFloorMetadataBaker.RoomMetadata> corridorDatas = LibraryFloorMetadataBaker.Instance.GetPreset(presetDirectory_Corridor);
        // 통로 방들은 기본 데이터 구성 후 생성 시 동적 생성한다.
        foreach (LibraryFloorMetadataBaker.RoomMetadata data in corridorDatas)
        {
            registeredRooms[ERoomPurpose.Corridor].Add(data);
            corridorPresetList.Add(new PresetData(ERoomPurpose.Corridor, data));
        }
        #endregion
        #endregion
    }

    /// <summary>
    /// Creates a room at roomPos from the picked preset and links it to targetPassage, which is
    /// null only for the entrance. It then registers the room's open passage points. connect on the
    /// passage is set here, so callers must update roomPassagePairList after this call.
    /// </summary>
    private void CreateRoomInstance(Vector2Int roomPos, PickedPresetData pickedPresetData, PassageData targetPassage, bool isCorridor = false)
    {
        Vector2Int newRoomPos = roomPos;
        // id is the room's index in roomList at creation time.
        LibraryFloorRoomInstance newRoomInstance = new LibraryFloorRoomInstance(pickedPresetData.presetData.metadata)
        {
            pos = newRoomPos,
            id = roomList.Count,
        };
        newRoomInstance.roomLevel = 0;
        // The level counts the parent chain starting at the passage's parent. A room attached to
        // the entrance gets 1, and a room attached to that room gets 2.
        if (targetPassage != null)
        {
            targetPassage.connect = newRoomInstance;
            newRoomInstance.parent = targetPassage.parent;

            // .parent.parent.parent... 의 개수로 room Level을 측정한다.
            for (var tempInstance = targetPassage.parent; tempInstance != null; tempInstance = tempInstance.parent)
            {
                newRoomInstance.roomLevel++;
            }
        }
        roomList.Add(newRoomInstance);

        if (isCorridor)
        {
            corridorRoomList.Add(newRoomInstance);
        }

        // A non-hidden room opens every preset point except the one the passage arrives at,
        // matched by position. A hidden room opens none, so nothing is ever attached beyond it.
        // For that reason a hidden room needs a non-null targetPassage.
        if (pickedPresetData.presetData.purpose != ERoomPurpose.Hidden)
        {
            passagePointList.Add(newRoomInstance, new List<PassagePointData>());
            foreach (LibraryFloorMetadataBaker.PassagePoint passagePoint in pickedPresetData.presetData.passagePoints)
            {
                if (targetPassage != null && (pickedPresetData.passagePoint.position == passagePoint.position))
                {
                    continue;
                }

                PassagePointData passagePointData = new PassagePointData(newRoomInstance, passagePoint.position, passagePoint.dir);

                // Points are also grouped by the room's level, so tagged presets can find points
                // on rooms of their target level.
                if (!passagePointListByLevel.ContainsKey(newRoomInstance.roomLevel))
                {
                    passagePointListByLevel.Add(newRoomInstance.roomLevel, new List<PassagePointData>());
                }
                passagePointListByLevel[newRoomInstance.roomLevel].Add(passagePointData);

                passagePointList[newRoomInstance].Add(passagePointData);
                // Points on a corridor room also go into corridorPassagePointList, which the
                // layout serves before any other point.
                if (isCorridor)
                {
                    corridorPassagePointList.Add(passagePointData);
                }
                allPassagePointList.Add(passagePointData);
            }
        }
        else
        {
            targetPassage.isHiddenPassage = true;
            hiddenRoomInstances.Add(newRoomInstance);
            hiddenRoomPassageDatas.Add(targetPassage);
            hiddenRoomConnectRoomInstances.Add(targetPassage.parent);
        }

        // The traveler room is recognised by reference equality with the chosen traveler metadata.
        if (pickedPresetData.presetData.metadata == travelerRoomMetadata)
        {
            travelerRoomArea = newRoomInstance;
        }
    }

    /// <summary>
    /// Turns an open point into a passage record and appends it to passageDataList;
    /// CreateRoomInstance fills in connect later. For example, a room at (10,0) with point (4,8),
    /// dir 0 and length 4 gives start (14,8) and end (14,12).
    /// </summary>
    private PassageData CreatePassageInstance(PassagePointData data, int passageLength)
    {
        Vector2Int selectedDir = data.dir switch
        {
            0 => Vector2Int.up,
            1 => Vector2Int.right,
            2 => Vector2Int.down,
            3 => Vector2Int.left,
            _ => Vector2Int.zero,
        };

        Vector2Int startPoint = data.GetParentRoomPos() + data.position;
        Vector2Int endPoint = startPoint + selectedDir * passageLength;

        PassageData newPassageData = new PassageData
        {
            parent = data.parentRoom,
            dir = data.dir,
            startPoint = startPoint,
            endPoint = endPoint,
        };
        passageDataList.Add(newPassageData);

        return newPassageData;
    }

    /// <summary>
    /// Returns every (preset, preset point, length) combination that fits at passagePoint. The
    /// preset point must face the opposite way. The room placed at the passage end must not overlap
    /// any room or reserved passage rectangle, and the passage itself must not cross another room
    /// or passage. customPassageLength 0 uses the passageLength field with possible shortening, and
    /// a positive value is used exactly. The result is empty when nothing fits.
    /// </summary>
    private PickedPresetData[] GetUseablePresets(System.Random rand, PassagePointData passagePoint, PresetData[] presets, int customPassageLength = 0)
    {
        // A negative length returns null rather than an array.
        if (customPassageLength < 0)
            return null;

        List<PickedPresetData> pickedPresetDataList = new List<PickedPresetData>();
        // A child point must face opposite to the parent point (0↔2, 1↔3) for the two to meet
        // along the passage.
        int targetDrawDir = passagePoint.dir switch
        {
            0 => 2,
            2 => 0,
            1 => 3,
            3 => 1,
            _ => -1,
        };

        Vector2Int fromParentVector = passagePoint.dir switch
        {
            0 => Vector2Int.up,
            2 => Vector2Int.down,
            1 => Vector2Int.right,
            3 => Vector2Int.left,
            _ => Vector2Int.zero,
        };
        // Example: parent at (10,0) with point (4,8), dir 0 and length 4 puts the passage end at
        // (14,12).
        Vector2Int passageEndVector = passagePoint.GetParentRoomPos() + passagePoint.position + fromParentVector * (customPassageLength == 0 ? passageLength : customPassageLength);

        foreach (PresetData roomData in presets)
        {
            List<LibraryFloorMetadataBaker.PassagePoint> passageList = new List<LibraryFloorMetadataBaker.PassagePoint>();
            passageList.AddRange(roomData.passagePoints.ToArray());
            // Points are drawn at random and each is removed after one check, so every point of
            // the preset is examined exactly once; the order only affects how rand advances.
            while (passageList.Count > 0)
            {
                LibraryFloorMetadataBaker.PassagePoint targetPassage = passageList.GetRandom(rand);
                if (targetPassage.dir != targetDrawDir)
                {
                    passageList.Remove(targetPassage);
                    continue;
                }

                // Lower-left corner that places this preset point on the passage end.
                Vector2Int startPoint = passageEndVector - targetPassage.position;

                // startPoint 기준으로 생성될 방의 영역을 검사
                if (!CheckRoomArea(startPoint, roomData))
                {
                    // The room would overlap a room or reserved passage, so this point is
                    // discarded.
                    passageList.Remove(targetPassage);
                    continue;
                }

                // startPoint 부터 endPoint 사이의 영역을 검사
                if (!CheckPassageArea(passagePoint.GetParentRoomPos() + passagePoint.position, passageEndVector, passagePoint.dir, passagePoint.parentRoom))
                {
                    passageList.Remove(targetPassage);
                    continue;
                }

                // passage Length가 최소 이상일 경우 가끔씩 보폭 조절이 되서 공간 낭비가 되는 걸 방지함.
                if (customPassageLength == 0)
                {
                    var pick = new PickedPresetData
                    {
                        passagePoint = targetPassage,
                        presetData = roomData
                    };
                    // With a field length above 7, a shorter length from 6 to length − 1 is tried.
                    // For example, length 10 might draw 8, which moves the room 2 tiles toward the
                    // parent. If the shorter layout overlaps anything, the full 10 is kept. With a
                    // length of 7 or less the field length is always used.
                    if (passageLength > 7)
                    {
                        int random = rand.Next(6, passageLength);
                        Vector2Int passageStart = startPoint - (fromParentVector * (passageLength - random));
                        // 이 부분은, 줄인 폭에 따라서 검사를 다시 해야 하므로, 2중 검사 형태로 코딩함.
                        if(!CheckRoomArea(passageStart, roomData) || !CheckPassageArea(passagePoint.GetParentRoomPos() + passagePoint.position, passageEndVector - fromParentVector * (passageLength - random), passagePoint.dir, passagePoint.parentRoom))
                        {
                            pick.passageLength = passageLength;
                        }
                        else
                        {
                            pick.passageLength = random;
                        }
                    }
                    else
                    {
                        pick.passageLength = passageLength;
                    }
                    pickedPresetDataList.Add(pick);
                }
                else
                {
                    // An explicit length is used as given, with no shortening attempt.
                    var pick = new PickedPresetData()
                    {
                        passagePoint = targetPassage,
                        presetData = roomData,
                        passageLength = customPassageLength
                    };
                    pickedPresetDataList.Add(pick);
                }
                passageList.Remove(targetPassage);
            }
        }

        return pickedPresetDataList.ToArray();
    }

    /// <summary>
    /// 태그가 붙은 방 프리셋 배열핑
    /// </summary>
    /// <param name="presetDatas"></param>
    /// <returns>태그 프리셋을 리턴합니다. 선택한 통로점은 pickedPassagePointData를 이용해 호출배열 밖으로 나갑니다.</returns>
    private PickedPresetData[] PickUpTagedRoomPreset(System.Random rand, Dictionary<int, List<PresetData>> presetDatas, out PassagePointData pickedPassagePointData)
    {
        // Searches tagged presets level by level in dictionary key order. At the first level with
        // open points, points on corridor rooms are tried first with length 2, then the others
        // with the default length. The first point with any fitting preset is returned through
        // pickedPassagePointData together with all its fitting picks. When nothing fits, both the
        // result and the point are null.
        foreach (int targetlevel in presetDatas.Keys)
        {
            if (passagePointListByLevel.ContainsKey(targetlevel) && passagePointListByLevel[targetlevel].Count > 0)
            {
                List<PassagePointData> tempPassagePointLists = passagePointListByLevel[targetlevel].ToList();
                List<PassagePointData> tempCorridorPassagePointList = new List<PassagePointData>();
                foreach (var temp in tempPassagePointLists)
                {
                    if (corridorPassagePointList.Contains(temp))
                    {
                        tempCorridorPassagePointList.Add(temp);
                    }
                }
                while (tempPassagePointLists.Count > 0)
                {
                    bool makeCorridorRoom = false;
                    if (tempCorridorPassagePointList.Count > 0)
                    {
                        pickedPassagePointData = tempCorridorPassagePointList.GetRandom(rand);
                        makeCorridorRoom = true;
                    }
                    else
                    {
                        pickedPassagePointData = tempPassagePointLists.GetRandom(rand);
                    }
                    // Corridor points request exactly 2 tiles, while 0 lets GetUseablePresets use
                    // the field length.
                    var pickedTagDatas = GetUseablePresets(rand, pickedPassagePointData, presetDatas[targetlevel].ToArray(), makeCorridorRoom ? 2 : 0);

                    if (pickedTagDatas.Length > 0)
                    {
                        return pickedTagDatas;
                    }
                    else
                    {
                        if (tempCorridorPassagePointList.Contains(pickedPassagePointData))
                        {
                            tempCorridorPassagePointList.Remove(pickedPassagePointData);
                        }
                        tempPassagePointLists.Remove(pickedPassagePointData);
                        pickedPassagePointData = null;
                    }
                }
            }
        }

        pickedPassagePointData = null;
        return null;
    }


    /// <summary>
    /// 특정 좌표를 기준으로 룸으로 생성할 준비가 된 지를 확인한다.
    /// </summary>
    /// <param name="roomPos">괴거 정보로 들어가는 좌표를 반드시 지정한다. 좌측 하단이 (0, 0)</param>
    /// <returns></returns>
    private bool CheckRoomArea(Vector2Int roomPos, PresetData data)
    {
        // True when a room of data.size with its lower-left corner at roomPos overlaps no existing
        // room and no reserved passage rectangle. Tile ranges are inclusive: a room at x 0 with
        // width 10 covers 0..9, so a new room starting at x 10 does not overlap it.
        foreach (LibraryFloorRoomInstance roomInstance in roomList)
        {
            if (roomInstance.pos.x + roomInstance.Size.x - 1 >= roomPos.x && roomInstance.pos.x <= roomPos.x + data.size.x - 1)
            {
                if (roomInstance.pos.y + roomInstance.Size.y - 1 >= roomPos.y && roomInstance.pos.y <= roomPos.y + data.size.y - 1)
                {
                    // 현재 위치에서 X, Y가 겹치는 룸이 있음.
                    return false;
                }
            }
        }

        // 아직 만들어지지 않은 통로가 차지할 예정인 구간역시 블록한다.
        foreach (PassageData passage in passageDataList)
        {
            // Reserved rectangle of each existing passage, which leaves out the start row or
            // column. Up/down covers x from start.x − 1 to start.x + 3 and y from the lower end +
            // 1 to the upper end. Left/right covers x from the left end + 1 to the right end and y
            // from start.y − 3 to start.y + 2. For example, start (14,8) and end (14,12) give x
            // 13..17 and y 9..12.
            Vector2Int tempRT;
            Vector2Int tempLB;

            int passageDrawDir = passage.dir switch
            {
                0 => 0,
                2 => 0,
                1 => 1,
                3 => 1,
                _ => -1,
            };

            tempRT = Vector2Int.zero;
            tempLB = Vector2Int.zero;
            if (passageDrawDir == 0)
            {
                int passageLength = passageSize;
                int length = Mathf.Min(passage.startPoint.y, passage.endPoint.y);
                int height = Mathf.Max(passage.startPoint.y, passage.endPoint.y);

                int boundsXPos = passage.startPoint.x - 1;

                tempLB = new Vector2Int(boundsXPos, length + 1);
                tempRT = new Vector2Int(boundsXPos + passageLength + 2, height);
            }
            else if (passageDrawDir == 1)
            {
                int passageLength = passageSize + 1;
                int length = Mathf.Min(passage.startPoint.x, passage.endPoint.x);
                int height = Mathf.Max(passage.startPoint.x, passage.endPoint.x);

                int boundsYpos = passage.startPoint.y - (passageLength - 1) - 1;

                tempLB = new Vector2Int(length + 1, boundsYpos);
                tempRT = new Vector2Int(height, boundsYpos + passageLength + 2);
            }

            if (tempRT.x >= roomPos.x && tempLB.x <= roomPos.x + data.size.x - 1)
            {
                if (tempRT.y >= roomPos.y && tempLB.y <= roomPos.y + data.size.y - 1)
                {
                    // 현재 위치에서 X, Y가 겹치는 룸이 있음.
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// True when the rectangle swept by a new passage overlaps no room other than perentRoom and no
    /// existing passage's rectangle. These rectangles leave out the rows or columns at both ends.
    /// For example, start (14,8) and end (14,12) give x 13..17 and y 9..11.
    /// </summary>
    private bool CheckPassageArea(Vector2Int startPoint, Vector2Int endPoint, int dir, LibraryFloorRoomInstance perentRoom)
    {
        Vector2Int tempRT = Vector2Int.zero;
        Vector2Int tempLB = Vector2Int.zero;

        if (dir == 0 || dir == 2)
        {
            int passageLength = passageSize;
            int length = Mathf.Min(startPoint.y, endPoint.y);
            int height = Mathf.Max(startPoint.y, endPoint.y) - 1;

            int boundsXPos = startPoint.x - 1;

            tempLB = new Vector2Int(boundsXPos, length + 1);
            tempRT = new Vector2Int(boundsXPos + passageLength + 2, height);
        }
        else
        {
            int passageLength = passageSize + 1;
            int length = Mathf.Min(startPoint.x, endPoint.x);
            int height = Mathf.Max(startPoint.x, endPoint.x) - 1;

            int boundsYpos = startPoint.y - (passageLength - 1) - 1;

            tempLB = new Vector2Int(length + 1, boundsYpos);
            tempRT = new Vector2Int(height, boundsYpos + passageLength + 2);
        }

        // The parent room is exempt because the passage starts on its edge.
        foreach (LibraryFloorRoomInstance roomInstance in roomList)
        {
            // 스스로의 경우는 예외처리
            if (roomInstance == perentRoom)
                continue;

            if (roomInstance.pos.x + roomInstance.Size.x - 1 >= tempLB.x && roomInstance.pos.x <= tempRT.x)
            {
                if (roomInstance.pos.y + roomInstance.Size.y - 1 >= tempLB.y && roomInstance.pos.y <= tempRT.y)
                {
                    // 현재 위치에서 X, Y가 겹치는 룸이 있음.
                    return false;
                }
            }
        }
        // Existing passages are compared using the same end-trimmed rectangles.
        foreach (PassageData passage in passageDataList)
        {
            Vector2Int passageTempRT = Vector2Int.zero;
            Vector2Int passageTempLB = Vector2Int.zero;

            if (passage.dir == 0 || passage.dir == 2)
            {
                int passageLength = passageSize;
                int length = Mathf.Min(passage.startPoint.y, passage.endPoint.y);
                int height = Mathf.Max(passage.startPoint.y, passage.endPoint.y) - 1;

                int boundsXPos = passage.startPoint.x - 1;

                passageTempLB = new Vector2Int(boundsXPos, length + 1);
                passageTempRT = new Vector2Int(boundsXPos + passageLength + 2, height);
            }
            else
            {
                int passageLength = passageSize + 1;
                int length = Mathf.Min(passage.startPoint.x, passage.endPoint.x);
                int height = Mathf.Max(passage.startPoint.x, passage.endPoint.x) - 1;

                int boundsYpos = passage.startPoint.y - (passageLength - 1) - 1;

                passageTempLB = new Vector2Int(length + 1, boundsYpos);
                passageTempRT = new Vector2Int(height, boundsYpos + passageLength + 2);
            }

            if (passageTempRT.x >= tempLB.x && passageTempLB.x <= tempRT.x)
            {
                if (passageTempRT.y >= tempLB.y && passageTempLB.y <= tempRT.y)
                {
                    // 현재 위치에서 X, Y가 겹치는 룸이 있음.
                    return false;
                }
            }
        }

        return true;
    }
}
