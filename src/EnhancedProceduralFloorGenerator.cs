/*
 * Builds a procedurally generated dungeon floor from baked room presets, on a grid of cells that
 * are each 26 tiles wide and 18 tiles tall. Each layout attempt in GenerateInner first reloads the
 * floor's preset lists through LoadAllRoomPresetData. It then grows a logical layout outward from
 * an entrance room at cell (0,0), attaching presets or one-cell roads to the open passages kept in
 * passageDataList until every required room count is met, and it retries the whole layout when an
 * attempt fails. Next it paints tiles, doors, props and HUD textures for every room through
 * DrawRoomInstance and seals hidden rooms behind breakable triggers that reopen them on clients
 * through RpcOpenHiddenRoom. On the server it also fills rooms with monster spawners, reward props
 * and travelers. Separate System.Random instances built from the same seed drive layout, props,
 * roads and monsters, so the choices of each stage follow from the seed and the order in which
 * that stage draws.
 */
using FMODUnity;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Miniscript;
using Mirror;
using UnityEngine;
using UnityEngine.Tilemaps;
using Random = System.Random;
using TestRoomMetadata = ProceduralFloorMetadataBaker.TestRoomMetadata;

public class EnhancedProceduralFloorGenerator : TileFloorGenerator
{
    /// <summary>
    /// Runtime textures made for HUD map sprites in DrawRoomInstance; they are kept here so
    /// OnDestroy can destroy them together with the generator.
    /// </summary>
    public List<Texture2D> managedTextures = new List<Texture2D>();
    /// <summary>
    /// Candidate node prefabs for GetFloorNodePrefab, which picks one from a seed and returns null
    /// when the array is empty.
    /// </summary>
    [Header("Node")]
    public GameObject[] floorNodePrefabs = new GameObject[0];

    [Header("Rules")]
    public int weakCombatRoomCount = 2;
    /// <summary>
    /// Target number of combat rooms per layout. LoadAllRoomPresetData lowers this field itself
    /// when fewer combat presets exist, and the lowered value stays for every later call on this
    /// component.
    /// </summary>
    public int combatRoomCount = 4;
    /// <summary>
    /// Cap and probability used only by CheckRoadRoomCreateChance.
    /// </summary>
    public int roadRoomCreateChance = 3;
    public float roadRoomCreateRatio;
    /// <summary>
    /// How many times a search may exhaust every open passage and fall back to building a road
    /// before the attempt is abandoned. The counter is incremented before the test "greater than
    /// this value", so with 2 the first two exhaustions build roads and the third ends the attempt.
    /// </summary>
    public int roomCreateErrorChance = 2;
    /// <summary>
    /// Tag-to-level table read by CheckTag; a preset whose tag appears here is placed in the tagged
    /// phase, only on passages of rooms at the listed level.
    /// </summary>
    public List<TagData> tagOptions = new List<TagData>();

    /// <summary>
    /// Weak and normal pools are replaced on the server with stage-generated data when a stage is
    /// found; otherwise the serialized contents are used as they are.
    /// </summary>
    public MonsterSpawnPhases[] weakMonsterSpawnPool = new MonsterSpawnPhases[0];
    public MonsterSpawnPhases[] demonMonsterSpawnPool = new MonsterSpawnPhases[0];
    public MonsterSpawnPhases[] monsterSpawnPool = new MonsterSpawnPhases[0];
    /// <summary>
    /// Only read to collect distinct faction names into cachedElitePoolFactions after the tiles are
    /// laid.
    /// </summary>
    public AvatarSpawnEntity[] eliteMonsterSpawnPool = new AvatarSpawnEntity[0];
    private List<string> cachedWeakPoolFactions = new List<string>();
    /// <summary>
    /// Distinct faction names of eliteMonsterSpawnPool, cleared and rebuilt each time generation
    /// reaches the monster stage.
    /// </summary>
    private List<string> cachedElitePoolFactions = new List<string>();
    [Header("Random Monster Spawn")]
    public int expBonus;
    public float additionalHPPercent;
    public float additionalAtkPercent;
    public int additionalDefense;

    [Header("Generated")]
    private Dictionary<Vector2Int, TileBasedRoomInstance> roomInstances = new Dictionary<Vector2Int, TileBasedRoomInstance>();
    /// <summary>
    /// Every cell covered by a room or road points to its owning instance, so a 2x2 room has four
    /// entries; this map is the occupancy test for placement and the lookup for a passage's owner.
    /// </summary>
    private readonly Dictionary<Vector2Int, TileBasedRoomInstance> roomsByPosition = new Dictionary<Vector2Int, TileBasedRoomInstance>();
    /// <summary>
    /// Roads only, keyed by their single cell; roads are also present in roomsByPosition and
    /// roomInstances.
    /// </summary>
    private readonly Dictionary<Vector2Int, TileBasedRoomInstance> roadsByPosition = new Dictionary<Vector2Int, TileBasedRoomInstance>();
    /// <summary>
    /// Rooms in creation order; the instance id is its index here, and drawing and monster
    /// placement walk this order.
    /// </summary>
    private readonly List<TileBasedRoomInstance> roomList = new List<TileBasedRoomInstance>();
    /// <summary>
    /// Roads in creation order; an entry is removed when it is pruned as a dead end.
    /// </summary>
    private readonly List<TileBasedRoomInstance> roadList = new List<TileBasedRoomInstance>();

    [Header("Passage Data")]
    private readonly List<PassageData> passageDataList = new List<PassageData>();
    /// <summary>
    /// Every passage opened during the attempt, never pruned by RemovePassageData, so dead-end
    /// pruning can still find which neighbour passage pointed into a road after the live list is
    /// emptied.
    /// </summary>
    private readonly List<PassageData> passageDataList_Saved = new List<PassageData>();
    /// <summary>
    /// Open passages grouped by the roomLevel of the room that owns them; tagged presets only look
    /// here.
    /// </summary>
    private readonly Dictionary<int, List<PassageData>> passageDataListByLevel = new Dictionary<int, List<PassageData>>();

    [Header("Hidden")]
    public EventReference foundHiddenRoomSound;
    public LocalizedString foundHiddenRoomSystemMessage = new LocalizedString("UI_SystemMessage_FoundHiddenRoom");
    /// <summary>
    /// Untagged and tagged counts of essential and hidden presets loaded for this attempt, set by
    /// LoadAllRoomPresetData and used as placement targets.
    /// </summary>
    private int essentialRoomCount;
    private int essentialRoomCountByTaged;
    private int hiddenRoomCount;
    private int hiddenRoomCountByTaged;
    /// <summary>
    /// True when the chosen event or exit preset carries a tag, which moves its placement from the
    /// untagged phase to the tagged phase.
    /// </summary>
    private bool isTagedEventRoom;
    private bool isTagedExitRoom;

    /// <summary>
    /// The hidden room instances in creation order; the four hidden lists share this index, and the
    /// index is what a trigger reports when broken.
    /// </summary>
    private List<TileBasedRoomInstance> hiddenRoomInstances = new List<TileBasedRoomInstance>();
    /// <summary>
    /// For each hidden room, the room that owned the passage it was attached to; that room's side
    /// is the one dug through and the one that receives the trigger.
    /// </summary>
    private List<TileBasedRoomInstance> hiddenRoomConnectRoomInstances = new List<TileBasedRoomInstance>();
    /// <summary>
    /// The hidden room's own passage index facing the connecting room, reopened by
    /// OpenHiddenPassage.
    /// </summary>
    private List<int> hiddenRoomPassageIndexs = new List<int>();
    /// <summary>
    /// The connecting room's passage index facing the hidden room.
    /// </summary>
    private List<int> hiddenRoomConnectPassageIndexs = new List<int>();
    /// <summary>
    /// This list holds the chosen entrance tile for each hidden room. A hidden room whose entrance
    /// failed adds -1 here, so the index stays aligned with the other hidden-room lists.
    /// </summary>
    private List<int> hiddenRoomDiggingIndexs = new List<int>();

    /// <summary>
    /// Gates the server-side reveal scan in Update so it runs only when this timer reports an
    /// elapsed interval, not every frame.
    /// </summary>
    private Timer areaRevealTimer = new Timer(0.33f);

    [Header("Loaded and Calculated Presets")]
    public string presetDirectory_Entrance = "Moleland_Common/Entrance";
    public string presetDirectory_Entrance_Exp = "Moleland_Common/Entrance_EXP";
    public string presetDirectory_Exit = "Moleland_Common/Exit";
    public string presetDirectory_Essential = "Moleland_Common/Essential";
    public string presetDirectory_Random = "Moleland_Common/Random";
    public string presetDirectory_WitchHat = "Moleland_Common/WitchHat";
    public string presetDirectory_Lucky = "Moleland_Common/Lucky";
    public string presetDirectory_Merchant = "Moleland_Common/Merchant";
    public string presetDirectory_Traveler = "Moleland_Common/Traveler";
    public string presetDirectory_Combat = "Moleland_Common/Combat";
    public string presetDirectory_Event = "Moleland_Common/Event";
    public string presetDirectory_PocketDimension = "Moleland_Common/PocketDimension";
    /// <summary>
    /// One of these directories is chosen at random per attempt when the floor requests hidden
    /// rooms; an empty array logs an error and produces no hidden rooms.
    /// </summary>
    public string[] presetDirectory_Hidden = new string[] { "Moleland_Common/Hidden0" };
    public string presetDirectory_Road = "Moleland_Common/Road";

    [Header("MiniScript Preset Override")]
    [MiniscriptString]
    [Tooltip("MiniScript를 사용하여 이벤트 타입별 프리셋 디렉토리를 조건부로 오버라이드합니다.\n" +
             "dungeonEnvironment의 모든 키(ChapterNum 등)가 글로벌 변수로 노출됩니다.\n" +
             "예: if ChapterNum >= 4 then\n    StoneTablet.push \"Moleland_Common/Event_Chapter4\"\nend if")]
    public string customPresetDirectoryQuery = "";

    [Header("HUD Map")]
    private Dictionary<TileBasedRoomInstance, HUDMapData> hudMap = new Dictionary<TileBasedRoomInstance, HUDMapData>();

    /// <summary>
    /// Entrance options, one per open passage of each entrance preset; GenerateInner picks one at
    /// random and ignores which passage it describes.
    /// </summary>
    private List<PresetData> entrancePresetList = new List<PresetData>();
    /// <summary>
    /// Keys 0 to 3 are the direction of the open passage a preset can attach to, which is the
    /// opposite of the side its own passage faces; LoadAllRoomPresetData always creates all four
    /// keys.
    /// </summary>
    private Dictionary<int, List<PresetData>> exitPresetListByPassageDir = new Dictionary<int, List<PresetData>>();
    private Dictionary<int, List<PresetData>> combatPresetListByPassageDir = new Dictionary<int, List<PresetData>>();
    private Dictionary<int, List<PresetData>> essentialPresetListByPassageDir = new Dictionary<int, List<PresetData>>();
    private Dictionary<int, List<PresetData>> eventPresetListByPassageDir = new Dictionary<int, List<PresetData>>();
    private Dictionary<int, List<PresetData>> hiddenPresetListByPassageDir = new Dictionary<int, List<PresetData>>();
    /// <summary>
    /// Tagged variants: outer key is the tag's target level, inner key is the attach direction 0 to
    /// 3 as above.
    /// </summary>
    private Dictionary<int, Dictionary<int, List<PresetData>>> exitPresetListByTaged = new Dictionary<int, Dictionary<int, List<PresetData>>>();
    private Dictionary<int, Dictionary<int, List<PresetData>>> essentialPresetListByTaged = new Dictionary<int, Dictionary<int, List<PresetData>>>();
    private Dictionary<int, Dictionary<int, List<PresetData>>> eventPresetListByTaged = new Dictionary<int, Dictionary<int, List<PresetData>>>();
    private Dictionary<int, Dictionary<int, List<PresetData>>> hiddenPresetListByTaged = new Dictionary<int, Dictionary<int, List<PresetData>>>();
    /// <summary>
    /// Road presets keyed by their full passage mask, as computed in LoadRoomPresetData.
    /// </summary>
    private Dictionary<int, List<TestRoomMetadata>> roadPresetListByPassage = new Dictionary<int, List<TestRoomMetadata>>();

    [Header("Passage Door")]
    public RoomDoor doorPrefab_H;
    public RoomDoor doorPrefab_V;
    /// <summary>
    /// Every preset accepted by LoadRoomPresetData, grouped by purpose and recreated at the start
    /// of each attempt; GenerateInner only tests whether the Event and Exit groups are empty.
    /// </summary>
    private System.Collections.Generic.Dictionary<ERoomPurpose, System.Collections.Generic.List<TestRoomMetadata>> registeredRooms = new System.Collections.Generic.Dictionary<ERoomPurpose, System.Collections.Generic.List<TestRoomMetadata>>();

    /// <summary>
    /// Doors spawned on the server for each drawn room, later handed to that room's monster spawner
    /// so it can control them.
    /// </summary>
    private Dictionary<TileBasedRoomInstance, List<RoomDoor>> roomDoors = new Dictionary<TileBasedRoomInstance, List<RoomDoor>>();

    [Header("Prop")]
    private List<GameObject> allBreakableProps = new List<GameObject>();

    /// <summary>
    /// Props of type C4QliphothEye collected while drawing, candidates for the chapter 5
    /// replacement.
    /// </summary>
    private List<GameObject> allQliphothEyeProps = new List<GameObject>();

    [Header("Trap")]
    private Dictionary<TileBasedRoomInstance, List<ITrap>> roomTraps = new Dictionary<TileBasedRoomInstance, List<ITrap>>();

    [Header("Map")]
    public UI_Map_EnhancedProceduralDungeonRoom_Room mapRoomIconPrefab;
    public UI_Map_EnhancedProceduralDungeonRoom_Road mapRoadIconPrefab;
    public UI_Map_EnhancedProceduralDungeonRoom_Unknown mapUnknownAreaPrefab;
    /// <summary>
    /// Default MiniScript run during prop placement; after it runs, the two globals it sets are
    /// read back as the gold prop count and MP prop chance.
    /// </summary>
    private string propSpawnMiniscript = "minCommonRewardProp = 2\nrandomPotionRate = 0.05";

    [Header("Traveler")]
    private TestRoomMetadata travelerRoomMetadata;
    private TileBasedRoomInstance travelerRoomArea;

    public override bool ExplorationActivated => true;

    /// <summary>
    /// Returns true for the first tagOptions entry whose tag compares equal to the preset's tag and
    /// outputs its targetLevel; with no match it outputs -1 and returns false, so duplicate tags
    /// resolve to the earliest entry.
    /// </summary>
    private bool CheckTag(TestRoomMetadata data, out int roomlevel)
    {
        roomlevel = -1;
        foreach (TagData op in tagOptions)
        {
            if (op.tag.CompareTo(data.tag) == 0)
            {
                roomlevel = op.targetLevel;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs the base cleanup, then destroys the HUD textures, because Texture2D objects created at
    /// runtime are not released until destroyed explicitly.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        foreach (var t in managedTextures)
        {
            if (t)
                Destroy(t);
        }
        managedTextures.Clear();
    }

    /// <summary>
    /// On the server, after generation has succeeded and each time the reveal timer fires, marks
    /// rooms and roads that contain any player spawner's position. A room is marked at most once
    /// and is skipped on later scans.
    /// </summary>
    protected override void Update() 
    {
        base.Update();

        if (isServer)
        {
            if (GenerateSuccess && areaRevealTimer.Update(Time.deltaTime))
            {
                foreach (var area in roomInstances.Values)
                {
                    if (!area.isRevealedOnServer)
                    {
                        foreach (var spawner in PlayerSpawner.MultiplayerList)
                        {
                            var pos = spawner.transform.position;
                            // Bounds are inclusive on both edges, so a player standing exactly on
                            // a shared border reveals both adjoining areas.
                            if (pos.x >= area.bottomLeft.x && pos.x <= area.topRight.x &&
                                pos.y >= area.bottomLeft.y && pos.y <= area.topRight.y)
                            {
                                area.isRevealedOnServer = true;
                                // The reveal key is the area's world bottom-left moved by one tile
                                // on each axis; the map written here is declared outside this
                                // class.
                                revealedAreas[area.bottomLeft + Vector2.one] = true;
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Coroutine that yields between steps so generation spreads over many frames. Layout attempts
    /// repeat until one meets every room target, throwing after 1000 failures; then rooms and roads
    /// are drawn, hidden entrances prepared and, on the server, monsters, reward props and
    /// travelers placed.
    /// </summary>
    protected override IEnumerator GenerateInner()
    {
        var errorCounter = 0;
        var generateDone = false;
        // Created once outside the retry loop, so each retry continues the same random sequence
        // and can pick different presets and passages than the attempt before.
        Random logicRand = new Random(seed);

        // Each pass of this loop is one full layout attempt; every structure below is reset so
        // nothing from a failed attempt survives.
        while (!generateDone)
        {
            // Recreated per attempt because LoadRoomPresetData appends to these lists on every
            // load.
            registeredRooms[ERoomPurpose.Entrance] = new System.Collections.Generic.List<TestRoomMetadata>();
            registeredRooms[ERoomPurpose.Exit] = new System.Collections.Generic.List<TestRoomMetadata>();
            registeredRooms[ERoomPurpose.Essential] = new System.Collections.Generic.List<TestRoomMetadata>();
            registeredRooms[ERoomPurpose.Combat] = new System.Collections.Generic.List<TestRoomMetadata>();
            registeredRooms[ERoomPurpose.Hidden] = new System.Collections.Generic.List<TestRoomMetadata>();
            registeredRooms[ERoomPurpose.Event] = new System.Collections.Generic.List<TestRoomMetadata>();
            registeredRooms[ERoomPurpose.Corridor] = new System.Collections.Generic.List<TestRoomMetadata>();
            
            // Reloads every preset list and the essential and hidden targets; it draws from
            // logicRand, so exit, merchant, hidden and random-room choices can differ between
            // retries.
            LoadAllRoomPresetData(logicRand);

            roomList.Clear();
            roadList.Clear();
            roomsByPosition.Clear();
            roadsByPosition.Clear();
            roomInstances.Clear();
            passageDataList.Clear();
            passageDataList_Saved.Clear();
            passageDataListByLevel.Clear();

            hiddenRoomInstances.Clear();
            hiddenRoomConnectRoomInstances.Clear();
            hiddenRoomPassageIndexs.Clear();
            hiddenRoomConnectPassageIndexs.Clear();
            hiddenRoomDiggingIndexs.Clear();
            
            // Cleared so a traveler room from a failed attempt is not reused; CreateRoomInstance
            // sets it again if the traveler preset is placed.
            travelerRoomArea = null;

            var roomCreateErrorCounter = 0;
            var roadRoomCreate = false;

            var combatRoomCounter = 0;
            var essentialRoomCounter = 0;
            var essentialTagedRoomCounter = 0;
            var hiddenRoomCounter = 0;
            var hiddenTagedRoomCounter = 0;
            var eventRoom = false;
            var exitRoom = false;

            // With no event preset loaded the event requirement counts as already met, and the
            // same holds for the exit below, so floors without those presets can still finish.
            if (registeredRooms[ERoomPurpose.Event].Count == 0)
            {
                eventRoom = true;
            }

            if (registeredRooms[ERoomPurpose.Exit].Count == 0)
            {
                exitRoom = true;
            }

            // Per-attempt working copies of each direction list; placed presets are removed from
            // these copies, and the indexes 0 to 3 rely on LoadAllRoomPresetData creating all four
            // keys.
            var combatPresetListByPassageDir_Copy = new Dictionary<int, List<PresetData>>();
            for (int i = 0; i < 4; i++)
            {
                combatPresetListByPassageDir_Copy.Add(i, combatPresetListByPassageDir[i].ToList());
            }

            var essentialPresetListByPassageDir_Copy = new Dictionary<int, List<PresetData>>();
            for (int i = 0; i < 4; i++)
            {
                essentialPresetListByPassageDir_Copy.Add(i, essentialPresetListByPassageDir[i].ToList());
            }

            var eventPresetListByPassageDir_Copy = new Dictionary<int, List<PresetData>>();
            for (int i = 0; i < 4; i++)
            {
                eventPresetListByPassageDir_Copy.Add(i, eventPresetListByPassageDir[i].ToList());
            }

            var hiddenPresetListByPassageDir_Copy = new Dictionary<int, List<PresetData>>();
            for (int i = 0; i < 4; i++)
            {
                hiddenPresetListByPassageDir_Copy.Add(i, hiddenPresetListByPassageDir[i].ToList());
            }

            var exitPresetListByPassageDir_Copy = new Dictionary<int, List<PresetData>>();
            for (int i = 0; i < 4; i++)
            {
                exitPresetListByPassageDir_Copy.Add(i, exitPresetListByPassageDir[i].ToList());
            }
            
            

            // The entrance goes at cell (0,0) with no parent passage, so its roomLevel is 0, and
            // the passages it opens seed passageDataList.
            var entrancePreset = entrancePresetList[logicRand.Next(0, entrancePresetList.Count)];
            CreateRoomInstance(logicRand, Vector2Int.zero, entrancePreset);

            // Each iteration places at most one room or one road; the yield at the top lets one
            // frame pass per placement.
            do
            {
                yield return null;

                PassageData searchingTarget = null;
                PresetData pickedPresetData = null;

                // Untagged phase: runs while any combat, essential, event, hidden or exit target
                // that does not depend on a tag is still open; tagged targets wait until all of
                // these are met.
                if (combatRoomCounter != combatRoomCount ||
                    essentialRoomCounter != essentialRoomCount ||
                    !isTagedEventRoom && !eventRoom ||
                    hiddenRoomCounter != hiddenRoomCount ||
                    !isTagedExitRoom && !exitRoom)
                {
                    // A local copy that shrinks as passages prove useless in this iteration;
                    // passageDataList itself is not changed by the search.
                    var passageList = passageDataList.ToList();

                    while (true)
                    {
                        // Every open passage was tried and none fits any wanted preset, so this
                        // iteration falls back to growing a road, and the failure counter moves
                        // toward roomCreateErrorChance.
                        if (passageList.Count == 0)
                        {
                            roomCreateErrorCounter++;
                            roadRoomCreate = true;
                            break;
                        }

                        searchingTarget = passageList[logicRand.Next(0, passageList.Count)];

                        List<PresetData> searchingList = new List<PresetData>();
                        List<PresetData> searchingList_Essential = new List<PresetData>();
                        List<PresetData> searchingList_Event = new List<PresetData>();
                        List<PresetData> searchingList_Hidden = new List<PresetData>();
                        List<PresetData> searchingList_Exit = new List<PresetData>();

                        // Essential and combat candidates for the passage's direction are pooled;
                        // the later Contains tests tell which kind was picked.
                        if (essentialRoomCounter < essentialRoomCount)
                        {
                            //매체 배치 여부를 무시하고 해당 방면의 필수 방 프리셋을 가져옴
                            searchingList_Essential.AddRange(essentialPresetListByPassageDir_Copy[searchingTarget.dir].ToArray());
                        }

                        if (combatRoomCounter < combatRoomCount)
                        {
                            //매체 배치 여부를 무시하고 전투방도 가져옴
                            searchingList.AddRange(combatPresetListByPassageDir_Copy[searchingTarget.dir].ToArray());
                        }

                        // PickUpRoomPreset chooses uniformly at random from this combined list and
                        // removes non-fitting entries from it, which only affects this local list.
                        var searchList = new List<PresetData>();
                        searchList.AddRange(searchingList_Essential.ToArray());
                        searchList.AddRange(searchingList.ToArray());

                        if (PickUpRoomPreset(searchingTarget, searchList, out pickedPresetData, logicRand))
                        {
                            // A preset with several passages has one PresetData per passage in
                            // several direction lists, so every entry sharing its metadata is
                            // removed from all four copies to keep it from being placed twice; j--
                            // keeps the index on the next element after RemoveAt.
                            if (searchingList_Essential.Contains(pickedPresetData))
                            {
                                foreach (var t in essentialPresetListByPassageDir_Copy.Values)
                                {
                                    for (int j = 0; j < t.Count; j++)
                                    {
                                        if (t[j].metadata == pickedPresetData.metadata)
                                        {
                                            t.RemoveAt(j--);
                                        }
                                    }
                                }
                                essentialRoomCounter++;
                            }
                            
                            if (searchingList.Contains(pickedPresetData))
                            {
                                foreach (var t in combatPresetListByPassageDir_Copy.Values)
                                {
                                    for (int j = 0; j < t.Count; j++)
                                    {
                                        if (t[j].metadata == pickedPresetData.metadata)
                                        {
                                            t.RemoveAt(j--);
                                        }
                                    }
                                }
                                combatRoomCounter++;
                            }
                            break;
                        }

                        // The event room is tried only after no essential or combat preset fits
                        // this passage.
                        if (!isTagedEventRoom && !eventRoom)
                        {
                            searchingList_Event.AddRange(eventPresetListByPassageDir_Copy[searchingTarget.dir].ToArray());

                            if (PickUpRoomPreset(searchingTarget, searchingList_Event, out pickedPresetData, logicRand))
                            {
                                eventRoom = true;
                                break;
                            }
                        }

                        // Hidden rooms never attach to a passage opened by a road, only to
                        // passages of real rooms.
                        if (hiddenRoomCounter < hiddenRoomCount && (!searchingTarget.isFromRoad))
                        {
                            searchingList_Hidden.AddRange(hiddenPresetListByPassageDir_Copy[searchingTarget.dir].ToArray());

                            if (PickUpRoomPreset(searchingTarget, searchingList_Hidden, out pickedPresetData, logicRand))
                            {
                                foreach (var t in hiddenPresetListByPassageDir_Copy.Values)
                                {
                                    for (int j = 0; j < t.Count; j++)
                                    {
                                        if (t[j].metadata == pickedPresetData.metadata)
                                        {
                                            t.RemoveAt(j--);
                                        }
                                    }
                                }
                                hiddenRoomCounter++;
                                break;
                            }
                        }

                        if (!isTagedExitRoom && !exitRoom)
                        {
                            searchingList_Exit.AddRange(exitPresetListByPassageDir_Copy[searchingTarget.dir].ToArray());

                            if (PickUpRoomPreset(searchingTarget, searchingList_Exit, out pickedPresetData, logicRand))
                            {
                                exitRoom = true;
                                break;
                            }
                        }

                        // Reaching here means none of the lists yielded a fitting preset for this
                        // passage; dropping it lets the loop try the remaining passages until none
                        // are left.
                        if (pickedPresetData == null)
                        {
                            passageList.Remove(searchingTarget);
                        }
                    }
                }
                else if ((essentialTagedRoomCounter != essentialRoomCountByTaged) ||
                         (isTagedEventRoom && !eventRoom) ||
                         (hiddenTagedRoomCounter != hiddenRoomCountByTaged) ||
                         (isTagedExitRoom && !exitRoom))
                {
                    if (essentialTagedRoomCounter < essentialRoomCountByTaged && pickedPresetData == null)
                    {
                        // Tagged presets attach only to passages whose owning room's roomLevel
                        // equals the tag's target level, using the per-level passage lists.
                        if (PickUpTagedRoomPreset(logicRand, passageDataListByLevel, essentialPresetListByTaged,
                                out searchingTarget, out pickedPresetData))
                        {
                            // Removes all entries sharing the picked metadata at every level and
                            // direction so the same tagged room is never placed twice.
                            foreach (var t in essentialPresetListByTaged.Values)
                            {
                                foreach (var t1 in t.Values)
                                {
                                    for (int j = 0; j < t1.Count; j++)
                                    {
                                        if (t1[j].metadata == pickedPresetData.metadata)
                                        {
                                            t1.RemoveAt(j--);
                                        }
                                    }
                                }
                            }

                            essentialTagedRoomCounter++;
                        }
                    }

                    // An event already placed in the untagged phase has set eventRoom, so this
                    // check also skips the tagged search in that case.
                    if (!eventRoom && pickedPresetData == null)
                    {
                        if (PickUpTagedRoomPreset(logicRand, passageDataListByLevel, eventPresetListByTaged,
                                out searchingTarget, out pickedPresetData))
                        {
                            eventRoom = true;
                        }
                    }

                    if (hiddenTagedRoomCounter < hiddenRoomCountByTaged && pickedPresetData == null)
                    {
                        if (PickUpTagedRoomPreset(logicRand, passageDataListByLevel, hiddenPresetListByTaged,
                                out searchingTarget, out pickedPresetData))
                        {
                            foreach (var t in hiddenPresetListByTaged.Values)
                            {
                                foreach (var t1 in t.Values)
                                {
                                    for (int j = 0; j < t1.Count; j++)
                                    {
                                        if (t1[j].metadata == pickedPresetData.metadata)
                                        {
                                            t1.RemoveAt(j--);
                                        }
                                    }
                                }
                            }

                            hiddenTagedRoomCounter++;
                        }
                    }

                    if (!exitRoom && pickedPresetData == null)
                    {
                        if (PickUpTagedRoomPreset(logicRand, passageDataListByLevel, exitPresetListByTaged,
                                out searchingTarget, out pickedPresetData))
                        {
                            exitRoom = true;
                        }
                    }

                    // No tagged preset fits any passage at its level; leaving the loop here skips
                    // the completion check, so the attempt is counted as failed and retried.
                    if (pickedPresetData == null && searchingTarget == null)
                    {
                        break;
                    }
                }

                // Road fallback; the flag is cleared first so the next iteration returns to
                // searching for presets.
                if (roadRoomCreate)
                {
                    roadRoomCreate = false;

                    // Too many exhausted searches: abandon this layout attempt.
                    if (roomCreateErrorCounter > roomCreateErrorChance)
                    {
                        break;
                    }

                    {
                        // The road grows from a random passage of the full live list, not the
                        // shrunken search copy, and fills the single cell that passage points
                        // into.
                        searchingTarget = passageDataList[logicRand.Next(0, passageDataList.Count)];
                        var roadPos = GetNextPos(searchingTarget.pos, searchingTarget.dir);
                        // Cell to tile conversion; for example a road at cell (3,0) spans tiles
                        // (78,0) to (104,18) before the generator's world offset is added.
                        var roadAreaBottomLeft = new Vector2Int(roadPos.x * 26, roadPos.y * 18);
                        var roadAreaSize = new Vector2Int(26, 18);
                        // Roads start without metadata; after layout a road preset matching their
                        // final passage mask is assigned with SetMetadata.
                        var roadInstance = new TileBasedRoomInstance(null)
                        {
                            pos = roadPos,
                            size = Vector2Int.one,
                            id = roadList.Count,
                            bottomLeft = (Vector2)transform.position + (Vector2)roadAreaBottomLeft,
                            topRight = (Vector2)transform.position + (Vector2)roadAreaBottomLeft + (Vector2)roadAreaSize,
                            passage = 0,
                            roomLevel = roomsByPosition[searchingTarget.pos].roomLevel + 1
                        };

                        // A side opens when CheckPassage returns 0 (empty neighbour cell) or 1
                        // (neighbour has a passage pointing back); an occupied neighbour without
                        // such a passage leaves the side closed.
                        for (int i = 0; i < 4; i++)
                        {
                            if (CheckPassage(roadPos, i) != -1)
                            {
                                roadInstance.passage |= Passage[i];
                            }
                        }

                        // Registered in all maps before the passage loop, because AddPassageData
                        // reads the owner's roomLevel through roomsByPosition.
                        roadList.Add(roadInstance);
                        roadsByPosition.Add(roadPos, roadInstance);
                        roomsByPosition.Add(roadPos, roadInstance);
                        roomInstances.Add(roadPos, roadInstance);

                        for (int i = 0; i < 4; i++)
                        {
                            var dir = i;
                            int reversedir = -1;
                            // Opposite direction, kept in passageDir; the reversedir variable is
                            // reused below for the CheckPassage result.
                            switch (dir)
                            {
                                case 0:
                                    reversedir = 2;
                                    break;
                                case 1:
                                    reversedir = 3;
                                    break;
                                case 2:
                                    reversedir = 0;
                                    break;
                                case 3:
                                    reversedir = 1;
                                    break;
                            }

                            int passageDir = reversedir;

                            if ((roadInstance.passage & Passage[i]) == Passage[i])
                            {
                                // The check is repeated for each open side, now with the road
                                // registered, to decide what happens to that side.
                                reversedir = CheckPassage(roadPos, dir);
                                switch (reversedir)
                                {
                                    // Empty neighbour: the road offers a new open passage whose
                                    // passageIndex equals its direction, flagged as coming from a
                                    // road.
                                    case 0:
                                        AddPassageData(roadPos, dir, dir, true);
                                        break;
                                    // The neighbour has a passage pointing back. If it is the
                                    // passage the road grew from, removing it completes that
                                    // connection; any other facing passage is closed on both
                                    // sides, so a new road joins only through its originating
                                    // passage.
                                    case 1:
                                        var posOppositeRoom = GetNextPos(roadPos, dir);

                                        if (searchingTarget.pos == posOppositeRoom && searchingTarget.dir == passageDir)
                                        {
                                            RemovePassageData(posOppositeRoom, passageDir);
                                        }
                                        else
                                        {
                                            // Clears the road's own side by its direction index,
                                            // which for roads is also its passage index.
                                            roomsByPosition[roadPos].passage =
                                                roomsByPosition[roadPos].passage & PassageReverse[i];

                                            for (int j = 0; j < passageDataList.Count; j++)
                                            {
                                                if (passageDataList[j].pos ==
                                                    posOppositeRoom && passageDataList[j].dir ==
                                                    passageDir)
                                                {
                                                    var targetPassageData = passageDataList[j];
                                                    // Clears the neighbour's bit using that passage's
                                                    // own index within its room, which can differ from
                                                    // its direction on multi-cell rooms.
                                                    roomsByPosition[posOppositeRoom].passage =
                                                        roomsByPosition[posOppositeRoom].passage &
                                                        PassageReverse[targetPassageData.passageIndex];
                                                    break;
                                                }
                                            }

                                            RemovePassageData(posOppositeRoom, passageDir);
                                        }

                                        break;
                                    // Occupied neighbour with no matching passage: close this side
                                    // of the road.
                                    case -1:
                                        roomsByPosition[roadPos].passage =
                                            roomsByPosition[roadPos].passage & PassageReverse[i];
                                        break;
                                }
                            }
                        }
                    }
                }
                else if (pickedPresetData != null && searchingTarget != null)
                {
                    // Places the preset so its attaching cell lands on the cell the passage points
                    // into. Example: a passage at (0,0) facing down (dir 2) points to (0,-1); a
                    // TWO_H preset using passage 1 has offset (1,0), so its bottom-left becomes
                    // (-1,-1) and its right cell (0,-1) carries the up-facing passage.
                    var presetRelatedPos = GetNextPos(searchingTarget.pos, searchingTarget.dir) - pickedPresetData.offset;
                    CreateRoomInstance(logicRand, presetRelatedPos, pickedPresetData, searchingTarget);
                }

                // Every untagged and tagged target is met; the attempt succeeds even if passages
                // are still open, and those are closed below.
                if (combatRoomCounter == combatRoomCount &&
                    essentialRoomCounter == essentialRoomCount &&
                    essentialTagedRoomCounter == essentialRoomCountByTaged &&
                    hiddenRoomCounter == hiddenRoomCount &&
                    hiddenTagedRoomCounter == hiddenRoomCountByTaged &&
                    eventRoom &&
                    exitRoom)
                {
                    generateDone = true;
                    break;
                }
            } while (passageDataList.Count != 0);

            if (!generateDone)
            {
                errorCounter++;

                // After 1000 failed attempts generation throws instead of retrying forever.
                if (errorCounter >= 1000)
                {
                    throw new Exception("던전 생성을 실패했습니다.");
                }
                else
                {
                    Debug.Log($"GridDungeon 던전 생성 실패, 재시도");
                }
            }
            else
            {
                //우선 길 통로 삭제
                for (int i = 0; i < passageDataList.Count; i++)
                {
                    // Open passages owned by roads lead nowhere after success; road passages use
                    // the same number for direction and passage index, so clearing by dir clears
                    // the right bit.
                    var targetPassage = passageDataList[i];

                    if (roadsByPosition.ContainsKey(targetPassage.pos))
                    {
                        passageDataList.RemoveAt(i--);
                        roadsByPosition[targetPassage.pos].passage &= PassageReverse[targetPassage.dir];
                    }
                }

                //다음 방 통로 삭제, passageDataList비우기
                for (int i = 0; i < passageDataList.Count; i++)
                {
                    // What remains are room passages; each is closed by its own passage index and
                    // removed, leaving passageDataList empty.
                    var passage = passageDataList[i];
                    roomsByPosition[passage.pos].passage &= PassageReverse[passage.passageIndex];
                    passageDataList.RemoveAt(i--);
                }

                //꼬투리 길 삭제
                for (int i = 0; i < roadList.Count; i++)
                {
                    // Dead-end pruning: a road with exactly one open side leads nowhere and is
                    // removed, unless it appears in the hidden-room connection list.
                    var road = roadList[i];
                    int roadPassage = 0;
                    int otherDir = 0;

                    // Counts the road's open sides among directions 0 to 3, remembering the last
                    // one found; with a single open side that is the only connection.
                    for (int j = 0; j < 4; j++)
                    {
                        if ((road.passage & Passage[j]) == Passage[j])
                        {
                            roadPassage++;
                            otherDir = j;
                        }
                    }

                    if (roadPassage == 1 && !hiddenRoomConnectRoomInstances.Contains(road))
                    {
                        var roadPos = Vector2Int.zero;
                        
                        // Finds the road's cell by reverse lookup, since that cell is the key
                        // needed to remove it from every map.
                        foreach (var p in roadsByPosition.Keys)
                        {
                            if (roadsByPosition[p] == road)
                            {
                                roadPos = p;
                                break;
                            }
                        }

                        var otherPos = GetNextPos(roadPos, otherDir);
                        int oppositeDir = -1;
                        
                        switch (otherDir)
                        {
                            case 0:
                                oppositeDir = 2;
                                break;
                            case 1:
                                oppositeDir = 3;
                                break;
                            case 2:
                                oppositeDir = 0;
                                break;
                            case 3:
                                oppositeDir = 1;
                                break;
                        }

                        // Uses the saved list because the live list was emptied above; it finds
                        // the neighbour passage that pointed into the road and closes that
                        // neighbour's bit.
                        foreach (var p in passageDataList_Saved)
                        {
                            if (p.pos == otherPos && p.dir == oppositeDir)
                            {
                                roomsByPosition[otherPos].passage = roomsByPosition[otherPos].passage &
                                                                    PassageReverse[p.passageIndex];
                            }
                        }

                        roadsByPosition.Remove(roadPos);
                        roomsByPosition.Remove(roadPos);
                        roomInstances.Remove(roadPos);
                        roadList.Remove(road);
                        
                        Debug.Log($"!!{roadPos} 꼬투리 길 삭제됨!!");

                        // Restarts the scan from the first road, because removing one road can
                        // leave the road before it in a chain with a single open side; for example
                        // in a chain A-B-C off a room, removing C makes B a dead end, then A.
                        i = -1;
                        continue;
                    }
                }
            }
        }

        yield return new WaitForSecondsRealtime(0.1f);

        Debug.Log("던전 논리 노드 배치 완료");

        // A fresh generator from the same seed; every DrawRoomInstance call draws one value per
        // spawned prop, and the later reward replacements continue the same sequence, so room
        // order changes the results.
        Random propRand = new Random(seed);

        foreach (var area in roomList)
        {
            yield return null;
            DrawRoomInstance(area, propRand);
        }

        yield return null;

        // Remembers road presets already used so each road prefers a layout not seen yet on this
        // floor.
        List<TestRoomMetadata> usedRoadList = new List<TestRoomMetadata>();
        Random roadRand = new Random(seed);

        foreach (var area in roadList)
        {
            yield return null;

            Debug.Log(area.passage);
            
            List<TestRoomMetadata> roadDatas = null;

            // Road presets are looked up by the road's exact passage mask, falling back to key 15,
            // which is the mask with passages 0 to 3 all open; a road with neither available is
            // left undrawn.
            if (roadPresetListByPassage.ContainsKey(area.passage))
            {
                roadDatas = roadPresetListByPassage[area.passage];
            }
            else if (roadPresetListByPassage.ContainsKey(15))
            {
                roadDatas = roadPresetListByPassage[15];
            }
            Debug.Log(roadDatas);

            if (roadDatas != null && roadDatas.Count > 0)
            {
                Debug.Log(roadDatas.Count);

                List<TestRoomMetadata> elements = roadDatas.ToList();

                // Removes already-used presets from a local copy; when all are used the pick falls
                // back to any preset for that mask.
                for (int i = 0; i < elements.Count; i++)
                {
                    if (usedRoadList.Contains(elements[i]))
                    {
                        elements.RemoveAt(i--);
                    }
                }

                if (elements.Count > 0)
                {
                    var randomRoad = elements[roadRand.Next(0, elements.Count)];
                    area.SetMetadata(randomRoad);
                    usedRoadList.Add(randomRoad);
                }
                else
                {
                    area.SetMetadata(roadDatas[roadRand.Next(0, roadDatas.Count)]);
                }

                yield return null;
                DrawRoomInstance(area, propRand);
                yield return null;
            }
        }

        yield return new WaitForSecondsRealtime(0.1f);

        // Prepares the entrance of each hidden room; hidden rooms were sealed during layout, so
        // here a wall section of the connecting room is chosen to be dug later.
        for (int i = 0; i < hiddenRoomInstances.Count; i++) //비밀 방 입구 뚫기
        {
            // Holds the connecting room from hiddenRoomConnectRoomInstances, not the hidden room;
            // the entrance is chosen on that room's side.
            var hiddenRoomInstance = hiddenRoomConnectRoomInstances[i];

            var hiddenRoomBottomLeft = new Vector2Int(hiddenRoomInstance.pos.x * 26, hiddenRoomInstance.pos.y * 18);
            var hiddenRoomBottomLeftAsVec = (Vector2)hiddenRoomBottomLeft;
            var passageIndex = EGridRoomPassageDir.None;
            // Tiles of the connecting room's passage toward the hidden room, plus the side it
            // faces; that passage was closed when the hidden room was placed, so these tiles are
            // wall.
            var passageTiles = GridDungeonGenerator.GetPassageTileIdx(hiddenRoomInstance.Metadata.type, hiddenRoomConnectPassageIndexs[i], out passageIndex);

            var instanceSize = new Vector2Int(hiddenRoomInstance.size.x * 26, hiddenRoomInstance.size.y * 18);

            var corridorDir = Vector2Int.zero;
            // The placeholder 99 is replaced by the room's extent along the scan direction for any
            // of the four sides.
            int corridorLength = 99;

            // Scans opposite to the passage's facing, from the passage edge into the connecting
            // room, to measure how thick the wall is at each passage column.
            switch (GridDungeonGenerator.GetReverse(passageIndex))
            {
                case EGridRoomPassageDir.Up:
                    corridorDir = Vector2Int.up;
                    corridorLength = instanceSize.y;
                    break;
                case EGridRoomPassageDir.Right:
                    corridorDir = Vector2Int.right;
                    corridorLength = instanceSize.x;
                    break;
                case EGridRoomPassageDir.Down:
                    corridorDir = Vector2Int.down;
                    corridorLength = instanceSize.y;
                    break;
                case EGridRoomPassageDir.Left:
                    corridorDir = Vector2Int.left;
                    corridorLength = instanceSize.x;
                    break;
            }

            List<int> canbeDiggingIdx = new List<int>();

            // Skips the first and last passage tiles, which also keeps diggingIndex + 1, used by
            // the two-tile dig in OpenHiddenPassage, inside the array.
            for (int j = 1; j < passageTiles.Length - 1; j++)
            {
                // Walks inward until the first tile without a wall; a column replaces the current
                // choice when its open tile lies nearer than the nearest found so far, and
                // corridorLength shrinks to that distance.
                for (int k = 0; k < corridorLength; k++)
                {
                    Vector3Int tilePos = (Vector3Int)(hiddenRoomBottomLeft + passageTiles[j] + (corridorDir * k));

                    if (wall.GetTile(tilePos) == null)
                    {
                        if (corridorLength > k)
                        {
                            corridorLength = k;
                            canbeDiggingIdx.Clear();
                            canbeDiggingIdx.Add(j);
                            break;
                        }
                        else
                        {
                            if (corridorLength != k)
                            {
                                break;
                            }

                            canbeDiggingIdx.Add(j);
                            break;
                        }
                    }
                }
            }

            //비밀 통로를 연결함
            //이미 누군가 다른 방을 아예 막았다면 아무것도 하지않음
            if (canbeDiggingIdx.Count > 0)
            {
                // Drawn from roadRand, so the entrance choice depends on how many draws the road
                // stage made first.
                var diggingIdx = canbeDiggingIdx.GetRandom(roadRand);
                hiddenRoomDiggingIndexs.Add(diggingIdx);

                // The trigger sits on the first walkable tile in front of the sealed wall, centred
                // on the tile and moved by the generator's position.
                var hiddenTriggerWorldPos = hiddenRoomBottomLeft + passageTiles[diggingIdx] + (corridorDir*(corridorLength));

                #region Spawn HiddenRoomTriggerCollider

                // The trigger exists only on the server and is networked with NetworkServer.Spawn;
                // breaking it calls RpcOpenHiddenRoom with this hidden room's index.
                if (isServer)
                {
                    var go = Instantiate(
                        Resources.Load<GameObject>("Rooms/HiddenRoomTriggerCollider"),
                        (Vector3)((Vector2)hiddenTriggerWorldPos + Vector2.one * 0.5f) + transform.position, Quaternion.identity);

                    var trigger = go.GetComponent<HiddenRoomTriggerCollider>();
                    trigger.SetPassageDir((int)passageIndex);
                    // The index is only meaningful if each client built its hidden-room lists in
                    // the same order as the server, since the RPC reads the clients' own lists.
                    trigger.hiddenRoomIndex = i;
                    trigger.OnBreakServerside += (triggerPos, hiddenRoomIndex) =>
                    {
                        RpcOpenHiddenRoom(triggerPos, hiddenRoomIndex);
                    };

                    NetworkServer.Spawn(go);
                }

                #endregion

                #region show and hide hiddenwalltiles

                // When hidden wall tiles are shown, up to four wall tiles around the sealed
                // section are swapped for their hidden variants as a visual hint.
                if (hiddenRoomTileType == EHiddenRoomTileType.Show)
                {
                    var hiddenWallTile = TileDatabase.GetWallTile(1000).wallTile;

                    Dictionary<int, List<int>> checkedPos = new Dictionary<int, List<int>>();
                    int checkIdx = 0;
                    int checkIdx_Total = 0;
                    Vector3Int randomOffset = Vector3Int.zero;
                    // One step back from the trigger tile, which is the innermost wall tile of the
                    // chosen column.
                    hiddenTriggerWorldPos = hiddenRoomBottomLeft + passageTiles[diggingIdx] + (corridorDir*(corridorLength-1));

                    // The first try uses offset zero, then random offsets in -2..2 on each axis;
                    // positions already swapped are skipped, and fifty failed tries in a row end
                    // the search.
                    while (checkIdx < 4)
                    {
                        bool alreadyChecked = false;

                        if (checkedPos.ContainsKey(randomOffset.x) && checkedPos[randomOffset.x].Contains(randomOffset.y))
                        {
                            alreadyChecked = true;
                        }

                        if (!alreadyChecked)
                        {
                            Vector3Int tilePos = (Vector3Int)hiddenTriggerWorldPos + randomOffset;

                            bool canDig = false;
                            TileBase tileOnThisPos = wall.GetTile(tilePos);

                            if (tileOnThisPos != null)
                            {
                                var target = TileDatabase.FindWallTile(tileOnThisPos);

                                // Skips tiles that are already the hidden wall tile so a swapped
                                // position is not counted twice.
                                if (target && tileOnThisPos != hiddenWallTile)
                                {
                                    if (target.hiddenWallTile != null)
                                    {
                                        wall.SetTile(tilePos, target.hiddenWallTile);
                                        canDig = true;
                                    }

                                    if (target.hiddenRoofTile != null)
                                    {
                                        roof.SetTile(tilePos, target.hiddenRoofTile);
                                        canDig = true;
                                    }
                                }
                                else
                                {
                                    Debug.LogWarning($"WallRoofTile is Null [{tileOnThisPos.name}]");
                                }
                            }

                            // A successful swap resets the failure count; only consecutive
                            // failures count toward the limit of fifty.
                            if (canDig)
                            {
                                checkIdx++;
                                checkIdx_Total = 0;

                                if (!checkedPos.ContainsKey(randomOffset.x))
                                {
                                    checkedPos.Add(randomOffset.x, new List<int>());
                                }
                                checkedPos[randomOffset.x].Add(randomOffset.y);
                            }
                            else
                            {
                                checkIdx_Total++;
                                if (checkIdx_Total > 50) break;
                            }
                        }

                        randomOffset = new Vector3Int(roadRand.Next(-2, 3), roadRand.Next(-2, 3));
                    }
                }

                #endregion
            }
            else
            {
                Debug.LogError($"!!!비밀방 입구 설치 실패!!!");
                hiddenRoomDiggingIndexs.Add(-1);
            }
        }

        Debug.Log("타일맵 설치 완료");

        // Rebuilt on every generation so faction names from an earlier floor do not persist.
        cachedElitePoolFactions.Clear();
        foreach (var e in eliteMonsterSpawnPool)
        {
            if (cachedElitePoolFactions.Contains(e.faction.name) == false)
            {
                cachedElitePoolFactions.Add(e.faction.name);
            }
        }

        //몬스터 스폰 데이터 색칠하기
        Random monsterRand = new Random(seed);
        // Weak rooms are chosen from a copy of roomList by drawing without replacement; rooms
        // without spawnMonster are discarded as they are drawn.
        List<TileBasedRoomInstance> allWeakMonsterRooms = new List<TileBasedRoomInstance>();
        List<TileBasedRoomInstance> allRooms = new List<TileBasedRoomInstance>(roomList);
        var breakRoomChoice = false;

        for (int i = 0; i < weakCombatRoomCount; i++)
        {
            TileBasedRoomInstance pickedRoom;
            
            while (true)
            {
                // Running out of rooms stops the selection early, so a floor with one monster room
                // gets at most one weak room even if weakCombatRoomCount is 2.
                if (allRooms.Count == 0)
                {
                    pickedRoom = null;
                    breakRoomChoice = true;
                    break;
                }

                var getter = monsterRand.Next(0, allRooms.Count);
                pickedRoom = allRooms[getter];
                allRooms.RemoveAt(getter);

                if (pickedRoom.Metadata.spawnMonster)
                {
                    break;
                }
            }

            if (breakRoomChoice)
            {
                break;
            }

            allWeakMonsterRooms.Add(pickedRoom);
        }

        // Stays null unless the server finds this floor's record and its stage; every stage bonus
        // below is skipped when it is null.
        StageEntity stage = null;

        if (isServer)
        {
            var difficulty = 0;

            if (DungeonManager.Instance.generatedFloors.TryGetValue(guid, out var floor))
            {
                difficulty = floor.difficulty;
                
                int floorBonus = 0;

                // Player count raises the spawn difficulty: more than three players add 2, two or
                // three add 1. For example floor difficulty 4 with three players requests
                // difficulty 5, or 6 in DIFFICULTY_UP mode.
                if (PlayerSpawner.MultiplayerList.Count > 3)
                {
                    floorBonus += 2;
                }
                else if(PlayerSpawner.MultiplayerList.Count > 1)
                {
                    floorBonus++;
                }

                stage = DungeonManager.Instance.FindStage(floor.stageName);

                if (stage)
                {
                    weakMonsterSpawnPool = stage.GenerateWeakMonsterSpawnData();

                    if (currentHardBattleMode == "DIFFICULTY_UP")
                    {
                        monsterSpawnPool = stage.GenerateMonsterSpawnData(floor.difficulty + floorBonus + 1);
                        difficulty += floorBonus + 1;
                    }
                    else
                    {
                        monsterSpawnPool = stage.GenerateMonsterSpawnData(floor.difficulty + floorBonus);
                        difficulty += floorBonus;
                    }
                }
            }

            // Enemy spawners already present on the floor receive the stage's stat bonuses plus
            // the hard-mode defense for the stage.
            if (stage)
            {
                foreach (var spawner in allEnemySpawners)
                {
                    var bonusDefenseparam = DungeonManager.Instance.GetHardModeDefense(stage.name);
                    spawner.SetStage(stage.additionalEXP, stage.additionalHP, stage.additionalATK,
                        stage.additionalDEF + bonusDefenseparam);
                }
            }

            var assignAggressiveGreeting = false;

            // A save flag that defaults to true and is cleared on first use, so only the first
            // floor generated with this save gets aggressive greetings.
            if (SaveManager.Current.GetBool("AggressiveGreetingOnFirstFloor", true))
            {
                assignAggressiveGreeting = true;
                SaveManager.Current.SetBool("AggressiveGreetingOnFirstFloor", false);
            }

            var proliferate = 0;
            if (DungeonManager.Instance)
            {
                proliferate = DungeonManager.Instance.hardModeEnvironment.GetValueOrDefault("PROLIFERATE", 0);
            }
            var travelerSpawnAreaList = new List<TileBasedRoomInstance>();

            // Monster rooms are filled only when the normal pool has entries; the weak pool is
            // also read inside this block.
            if (monsterSpawnPool.Length > 0)
            {
                foreach (var area in roomList)
                {
                    if (area.Metadata.spawnMonster)
                    {
                        var bottomLeft = new Vector2((float)(area.pos.x * 26), (float)(area.pos.y * 18));
                        var spawnAreaSize = GridDungeonGenerator.GetTileSizeFromType(area.Metadata.type);

                        var monsterPos = Vector3.zero;

                        // Rejection sampling with a one-tile margin inside the room's tile extent;
                        // it repeats until a 0.5-radius circle cast hits nothing on the blocking
                        // layer, with no retry limit.
                        do
                        {
                            monsterPos = new Vector3((float)monsterRand.NextDouble() * (spawnAreaSize.x - 2) + 1,
                                (float)monsterRand.NextDouble() * (spawnAreaSize.y - 2) + 1);
                        } while (Physics2D.CircleCast(transform.position + monsterPos + (Vector3)bottomLeft, 0.5f,
                                     Vector2.zero,
                                     CombatManager.BlockCharacterLayerMask));

                        var g = Instantiate(
                            PropDatabase.FindPropById("RandomEnemyPhaseSpawner").propPrefab,
                            transform.position + monsterPos + (Vector3)bottomLeft, Quaternion.identity);
                        floorRelatedNetworkObjects.Add(g);
                        NetworkServer.Spawn(g);

                        // Each IRandomID component gets a value from monsterRand, so the number of
                        // such components changes every later monster draw.
                        var idHolders = g.GetComponents<IRandomID>();
                        for (int i = 0; i < idHolders.Length; i++)
                        {
                            idHolders[i].SetRandomID(monsterRand.Next());
                        }

                        var phaseSpawner = g.GetComponent<RandomEnemyPhaseSpawner>();
                        // The detection area always covers the room's full tile extent; only the
                        // spawn area can be narrowed by the preset.
                        phaseSpawner.InitializeDetectArea(((Vector2)transform.position) + bottomLeft,
                            ((Vector2)transform.position) + bottomLeft + spawnAreaSize);
                        phaseSpawner.assignAggressiveGreeting = assignAggressiveGreeting;

                        //프리셋 데이터에서 스폰 영역을 설정했다면 이쪽으로
                        if (area.Metadata.isCustomSpawnAreaEnabled)
                        {
                            // Custom spawn corners are relative to the room's bottom-left tile and
                            // are moved by the room's and the generator's position.
                            phaseSpawner.InitializeSpawnArea(((Vector2)transform.position) + bottomLeft + area.Metadata.customSpawnArea_LB,
                                ((Vector2)transform.position) + bottomLeft + area.Metadata.customSpawnArea_RT);
                        }
                        else
                        {
                            phaseSpawner.InitializeSpawnArea(((Vector2)transform.position) + bottomLeft,
                                ((Vector2)transform.position) + bottomLeft + spawnAreaSize);
                        }

                        if (roomDoors.ContainsKey(area))
                            phaseSpawner.AddDoors(roomDoors[area]);
                        if (roomTraps.ContainsKey(area))
                            phaseSpawner.AddTraps(roomTraps[area]);
                        
                        // Bonuses add to whatever the spawner already holds: stage values and
                        // hard-mode defense first, then this generator's flat values.
                        if (stage)
                        {
                            phaseSpawner.expBonus += stage.additionalEXP;
                            phaseSpawner.additionalHPPercent += stage.additionalHP;
                            phaseSpawner.additionalAtkPercent += stage.additionalATK;
                            var bonusDefenseparam = DungeonManager.Instance.GetHardModeDefense(stage.name);
                            phaseSpawner.additionalDefense += stage.additionalDEF + bonusDefenseparam;
                        }
                        
                        phaseSpawner.expBonus += expBonus;
                        phaseSpawner.additionalHPPercent += additionalHPPercent;
                        phaseSpawner.additionalAtkPercent += additionalAtkPercent;
                        phaseSpawner.additionalDefense += additionalDefense;
                        phaseSpawner.hardBattleParameter = currentHardBattleMode;

                        // Weak rooms draw from the weak pool and never ambush; every other monster
                        // room draws from the normal pool with ambush on.
                        if (allWeakMonsterRooms.Contains(area))
                        {
                            phaseSpawner.spawnPhases = weakMonsterSpawnPool.GetRandom(monsterRand)
                                .GeneratePhaseData(PlayerSpawner.MultiplayerList.Count, proliferate);
                            phaseSpawner.spawnPhases.ambush = false;

                            if (stage)
                            {
                                // Records the floor difficulty and the phases' position in the
                                // stage's normal phase array on this room's HUD entry.
                                var idx = Array.IndexOf(stage.normalMonsterSpawnPhases, phaseSpawner.spawnPhases);
                                if (hudMap.TryGetValue(area, out HUDMapData hmd))
                                {
                                    hmd.difficulty = difficulty;
                                    hmd.monsterIdx = idx;
                                }
                            }
                        }
                        else
                        {
                            phaseSpawner.spawnPhases = monsterSpawnPool.GetRandom(monsterRand)
                                .GeneratePhaseData(PlayerSpawner.MultiplayerList.Count, proliferate);
                            phaseSpawner.spawnPhases.ambush = true;

                            if (stage)
                            {
                                var idx = Array.IndexOf(stage.normalMonsterSpawnPhases, phaseSpawner.spawnPhases);
                                if (hudMap.TryGetValue(area, out HUDMapData hmd))
                                {
                                    hmd.difficulty = difficulty;
                                    hmd.monsterIdx = idx;
                                }
                            }
                        }
                        
                        travelerSpawnAreaList.Add(area);
                    }
                }
            }

            // Each battle zone gets phaseCount independent draws from the normal pool, scaled to
            // the current player count.
            foreach (var zone in allBattleZones)
            {
                List<MonsterSpawnPhases> phases = new List<MonsterSpawnPhases>();

                for (int i = 0; i < zone.phaseCount; i++)
                {
                    phases.Add(monsterSpawnPool.GetRandom(monsterRand)
                        .GeneratePhaseData(PlayerSpawner.MultiplayerList.Count, proliferate));
                }

                // This local shadows the field of the same name, so the field is read through
                // this.expBonus below.
                var expBonus = 0;
                var additionalHP = 0f;
                var additionalATK = 0f;
                var additionalDEF = 0;

                if (stage)
                {
                    expBonus += stage.additionalEXP;
                    additionalHP += stage.additionalHP;
                    additionalATK += stage.additionalATK;
                    var bonusDefenseparam = DungeonManager.Instance.GetHardModeDefense(stage.name);
                    additionalDEF += stage.additionalDEF + bonusDefenseparam;
                }
                
                expBonus += this.expBonus;
                additionalHP += this.additionalHPPercent;
                additionalATK += this.additionalAtkPercent;
                additionalDEF += this.additionalDefense;
                
                Debug.Log($"battle zone detected. added exp bonus: {expBonus}, additional HP: {additionalHP}, additional ATK: {additionalATK}, additional DEF: {additionalDEF}");
                
                zone.SetSpawnData(this, phases, currentHardBattleMode, expBonus, additionalHP, additionalATK, additionalDEF);
            }

            yield return null;

            // HP reward rule: with three or more players any floor with nodeProgress above 0 gets
            // one; otherwise only odd nodeProgress does. For example two players on progress 3 get
            // one HP breakable and on progress 4 none.
            if (allBreakableProps.Count > 0)
            {
                int hpPropCount = 0;

                if (PlayerSpawner.MultiplayerList.Count >= 3)
                {
                    if (floor.nodeProgress > 0)
                    {
                        hpPropCount = 1;
                        Debug.Log($"floor.globalX is {floor.nodeProgress} : HP Reward Floor");
                    }
                }
                else if (floor.nodeProgress >= 0 && floor.nodeProgress % 2 == 1)
                {
                    hpPropCount = 1;
                    Debug.Log($"floor.globalX is {floor.nodeProgress} : HP Reward Floor");
                }

                // Replacement keeps the original breakable's RandomID and position, destroys the
                // original and removes it from the list so it cannot be picked again.
                for (int i = 0; i < hpPropCount; i++)
                {
                    var randomBreakableIdx = propRand.Next(0, allBreakableProps.Count);
                    var randomBreakableObjectPos = allBreakableProps[randomBreakableIdx].transform.position;
                    var randomBreakableObject = allBreakableProps[randomBreakableIdx].GetComponent<BreakableProp>();

                    PropEntity hpProp;
                    
                    hpProp = PropDatabase.GetRandomHPBreakable(propRand);

                    CreateProp(randomBreakableObject.RandomID, hpProp, randomBreakableObjectPos,
                        Vector3.one, null);
                    DestroyProp(allBreakableProps[randomBreakableIdx]);
                    allBreakableProps.RemoveAt(randomBreakableIdx);
                }
            }

            // Defaults used when the script fails or leaves a global unset; an exception is logged
            // and the defaults kept.
            var commonPropCount = 2;
            var potionChance = 0.05f;
            try
            {
                var interpreter = MiniscriptUtility.RunScript(propSpawnMiniscript);

                var minCommonRewardProp = interpreter.GetGlobalValue("minCommonRewardProp");
                if (minCommonRewardProp != null)
                    commonPropCount = minCommonRewardProp.IntValue();

                var randomPotionRate = interpreter.GetGlobalValue("randomPotionRate");
                if (randomPotionRate != null)
                    potionChance = randomPotionRate.FloatValue();
            }
            catch (Exception e)
            {
                Debug.LogError($"Error running prop miniscript: {e}");
            }

            {
                // Capped by the breakables left after HP replacement, so a room-poor floor gets
                // fewer gold props than requested.
                var commonPropCountMax = Mathf.Min(allBreakableProps.Count, commonPropCount);
                for (int i = 0; i < commonPropCountMax; i++)
                {
                    var randomBreakableIdx = propRand.Next(0, allBreakableProps.Count);
                    var randomBreakableObjectPos = allBreakableProps[randomBreakableIdx].transform.position;
                    var randomBreakableObject = allBreakableProps[randomBreakableIdx].GetComponent<BreakableProp>();

                    PropEntity getRandomBreakable;

                    getRandomBreakable = PropDatabase.GetRandomGoldBreakable(propRand);

                    CreateProp(randomBreakableObject.RandomID, getRandomBreakable, randomBreakableObjectPos,
                        Vector3.one, null);
                    DestroyProp(allBreakableProps[randomBreakableIdx]);
                    allBreakableProps.RemoveAt(randomBreakableIdx);
                }
            }

            // One MP breakable replaces a random breakable with probability potionChance, if any
            // breakables remain.
            if (allBreakableProps.Count > 0 &&
                propRand.NextDouble() < potionChance)
            {
                var randomBreakableIdx = propRand.Next(0, allBreakableProps.Count);
                var randomBreakableObjectPos = allBreakableProps[randomBreakableIdx].transform.position;
                var randomBreakableObject = allBreakableProps[randomBreakableIdx].GetComponent<BreakableProp>();

                PropEntity getRandomBreakable;

                getRandomBreakable = PropDatabase.GetRandomMPBreakable(propRand);

                CreateProp(randomBreakableObject.RandomID, getRandomBreakable, randomBreakableObjectPos,
                    Vector3.one, null);
                DestroyProp(allBreakableProps[randomBreakableIdx]);
                allBreakableProps.RemoveAt(randomBreakableIdx);
            }

            // Replacement applies only after EAPhase 3, in chapter 5, and while the
            // Chapter5_Escaped destiny switch is false.
            bool angryMotherReplace = false;

            if (DungeonManager.EAPhase > 3)
            {
                if (DungeonManager.Instance)
                {
                    var dungeonEnv = DungeonManager.Instance.dungeonEnvironment;
                    if (dungeonEnv.GetValueOrDefault("ChapterNum", 0) == 5)
                    {
                        if (SwitchManager.GetDestinySwitch("Chapter5_Escaped", false) == false)
                        {
                            angryMotherReplace = true;
                        }
                    }
                }
            }

            if (angryMotherReplace)
            {
                var count = allQliphothEyeProps.Count;
                // At most one Qliphoth eye prop is replaced, and none when the list is empty.
                var c5CrackPropsPickupCount = Mathf.Min(count, 1);

                for (int i = 0; i < c5CrackPropsPickupCount; i++)
                {
                    var index = propRand.Next(0, allQliphothEyeProps.Count);
                    var pos = allQliphothEyeProps[index].transform.position;
                    var breakable = allQliphothEyeProps[index].GetComponent<BreakableProp>();
                    var replaceProp = PropDatabase.GetRandomC5CrackBreakable(propRand);
                    if (replaceProp)
                    {
                        // The replacement is created once per non-null server connection, passing
                        // each connection to CreateProp, before the original is destroyed.
                        foreach (var conn in NetworkServer.connections)
                        {
                            if (conn.Value == null)
                                continue;
                            
                            CreateProp(breakable.RandomID, replaceProp, pos, Vector3.one, null, conn.Value);
                        }

                        DestroyProp(allQliphothEyeProps[index]);
                        allQliphothEyeProps.RemoveAt(index);
                    }
                }
            }

            yield return null;

            var travelerRand = new Random(seed);

            // Set by CreateRoomInstance when the traveler preset was placed; null means this floor
            // has no traveler room.
            var roomArea = travelerRoomArea;

            if (roomArea != null)
            {
                var roomPosition = new Vector2((float)(roomArea.pos.x * 26), (float)(roomArea.pos.y * 18));

                var monsterPos = Vector3.zero;

                // Unlike monster placement, this loop yields a frame after each blocked try, and
                // it uses a larger 1.5 radius clearance.
                while (true)
                {
                    if (roomArea.Metadata.isCustomSpawnAreaEnabled)
                    {
                        // Samples uniformly inside the preset's custom rectangle, whose corners
                        // are relative to the room's bottom-left tile.
                        monsterPos = new Vector3(
                            (float)monsterRand.NextDouble() * (roomArea.Metadata.customSpawnArea_RT.x -
                                    roomArea.Metadata.customSpawnArea_LB.x) + roomArea.Metadata.customSpawnArea_LB.x,
                            (float)monsterRand.NextDouble() * (roomArea.Metadata.customSpawnArea_RT.y -
                                    roomArea.Metadata.customSpawnArea_LB.y) + roomArea.Metadata.customSpawnArea_LB.y);
                    }
                    else
                    {
                        var spawnAreaSize = GridDungeonGenerator.GetTileSizeFromType(roomArea.Metadata.type);
                        monsterPos = new Vector3((float)monsterRand.NextDouble() * (spawnAreaSize.x - 2) + 1,
                            (float)monsterRand.NextDouble() * (spawnAreaSize.y - 2) + 1);
                    }

                    if (Physics2D.CircleCast((Vector2)(transform.position) + (Vector2)monsterPos +
                            roomPosition, 1.5f, Vector2.zero, CombatManager.BlockCharacterLayerMask) == false)
                    {
                        break;
                    }

                    yield return null;
                }
                 
                // Spawns travelers at the chosen world point through the DungeonManager instance.
                DungeonManager.Instance.SpawnTravelers(this, (Vector2)(transform.position) + (Vector2)monsterPos + roomPosition);
            }
        }

        yield return null;
    }

    /// <summary>
    /// Returns true and sets the out flag when the given counter is below roadRoomCreateChance and
    /// a roll of NextDouble is at most roadRoomCreateRatio; with ratio 0.25 about a quarter of
    /// allowed calls succeed.
    /// </summary>
    private bool CheckRoadRoomCreateChance(Random rand, int roadRoomCreateCounter, out bool roadRoomCreate)
    {
        if (roadRoomCreateCounter < roadRoomCreateChance &&
            rand.NextDouble() <= roadRoomCreateRatio)
        {
            roadRoomCreateCounter++;
            roadRoomCreate = true;
            return true;
        }

        roadRoomCreate = false;
        return false;
    }

    /// <summary>
    /// Builds one hidden map icon per room and per road, placed by world bounds and teleport point
    /// and linked to its instance; icons start inactive.
    /// </summary>
    protected override void GenerateMapUIInner(UI_Map mapTransform)
    {
        foreach (var info in roomList)
        {
            var bottomLeft = new Vector2Int(info.pos.x * 26, info.pos.y * 18);
            var size = new Vector2Int(info.size.x * 26, info.size.y * 18);

            var map_Room = GameObject.Instantiate(mapRoomIconPrefab, mapTransform.contentsChild);
            map_Room.SetRect(mapTransform,
                (Vector2)transform.position + bottomLeft + info.TeleportPoint,
                (Vector2)transform.position + bottomLeft,
                (Vector2)transform.position + bottomLeft + size);
            map_Room.Connect(info);
            map_Room.gameObject.SetActive(false);
            mapTransform.AddRoom(map_Room);
        }

        foreach (var info in roadList)
        {
            var bottomLeft = new Vector2Int(info.pos.x * 26, info.pos.y * 18);
            var size = new Vector2Int(info.size.x * 26, info.size.y * 18);

            var map_Road = GameObject.Instantiate(mapRoadIconPrefab, mapTransform.contentsChild);
            map_Road.SetRect(mapTransform,
                (Vector2)transform.position + bottomLeft + info.TeleportPoint,
                (Vector2)transform.position + bottomLeft,
                (Vector2)transform.position + bottomLeft + size);
            map_Road.Connect(info);
            map_Road.gameObject.SetActive(false);
            mapTransform.AddRoom(map_Road);
        }
    }

    /// <summary>
    /// Returns the live values of hudMap, one entry per successfully drawn room or road.
    /// </summary>
    public override IEnumerable<HUDMapData> CreateHUDMapUI()
    {
        return hudMap.Values;
    }

    /// <summary>
    /// Lookup by grid cell; multi-cell rooms are keyed only by their bottom-left cell, so other
    /// cells of such a room return null here.
    /// </summary>
    public TileBasedRoomInstance FindRoom(Vector2Int area)
    {
        if (roomInstances.ContainsKey(area))
        {
            return roomInstances[area];
        }

        return null;
    }

    /// <summary>
    /// Paints one room or road into the tilemaps from its metadata, overlays the passage layers of
    /// open passages, spawns doors on the server, walls off closed sides and empty corners, builds
    /// the HUD texture and spawns props. It expects the layout to be final, since open and closed
    /// passages and neighbour occupancy decide what is drawn.
    /// </summary>
    private void DrawRoomInstance(TileBasedRoomInstance instance, Random propRandom)
    {
        var bottomLeft = new Vector3Int(26 * instance.pos.x, 18 * instance.pos.y, 0);
        var bottomLeftAsVec = (Vector3)bottomLeft;
        var size = new Vector2Int(instance.size.x * 26, instance.size.y * 18);

        //HUD맵 제작에 사용됨
        int[][] hudMapDatas = new int[size.x][];

        // One HUD cell per tile: 2 marks a pit or water tile, 1 any other ground, 0 no ground.
        for (int i = 0; i < size.x; i++)
        {
            hudMapDatas[i] = new int[size.y];
        }

        List<Vector2Int[]> connectedDir = new List<Vector2Int[]>();

        for (int i = 0; i < size.x; i++)
        {
            for (int j = 0; j < size.y; j++)
            {
                var tileInRoomPos = bottomLeft + new Vector3Int(i, j, 0);
                bool isTileHasHole = false;
                TileBase gtile = instance.Metadata.mainLayer.GetGroundTile(i, j);

                // Every tile of the main layer is written, including empty ones, so tiles left
                // from earlier draws at these positions are replaced.
                SetGroundTile(tileInRoomPos, gtile);

                if (gtile)
                {
                    GroundTileEntity g = TileDatabase.FindGroundTile(gtile);

                    if (g)
                    {
                        if (g.type == GroundTileEntity.Type.Pit ||
                            g.type == GroundTileEntity.Type.Water)
                        {
                            isTileHasHole = true;
                        }
                    }
                }

                TileBase utile = instance.Metadata.mainLayer.GetUpperGroundTile(i,  j);

                SetUpperGroundTile(tileInRoomPos, utile);

                if (utile)
                {
                    GroundTileEntity u = TileDatabase.FindGroundTile(utile);

                    if (u)
                    {
                        if (u.type == GroundTileEntity.Type.Pit ||
                            u.type == GroundTileEntity.Type.Water)
                        {
                            isTileHasHole = true;
                        }
                    }
                }

                TileBase wtile = instance.Metadata.mainLayer.GetWallTile(i, j);

                SetWallTile(tileInRoomPos, wtile);

                TileBase ctile = instance.Metadata.mainLayer.GetCliffTile(i, j);

                SetCliffTile(tileInRoomPos, ctile);

                // A hole from either the ground or the upper ground layer takes precedence over
                // plain ground.
                if (isTileHasHole)
                {
                    hudMapDatas[i][j] = 2;
                }
                else if (gtile)
                {
                    hudMapDatas[i][j] = 1;
                }
                else
                {
                    hudMapDatas[i][j] = 0;
                }
            }
        }

        EGridRoomType roomType = instance.Metadata.type;
        int passageCount = GridDungeonGenerator.GetPassageCount(roomType);
        // Thickness in tiles of the wall band drawn into an empty neighbour cell beside a closed
        // passage or corner.
        int doorDepth = 14;

        // Replaced on each draw; the door list is filled only on the server.
        roomDoors[instance] = new List<RoomDoor>();
        for (int i = 0; i < passageCount; i++)
        {
            // Open passage: its passage layer replaces the main layer inside passageArea and a
            // door is placed; closed passages go to the else branch.
            if ((instance.passage & Passage[i]) == Passage[i])
            {
                if (instance.Metadata.hasPassage[i])
                {
                    for (int j = instance.Metadata.passageArea[i].x;
                         j < instance.Metadata.passageArea[i].x + instance.Metadata.passageArea[i].width;
                         j++)
                    {
                        for (int k = instance.Metadata.passageArea[i].y;
                             k < instance.Metadata.passageArea[i].y + instance.Metadata.passageArea[i].height;
                             k++)
                        {
                            var passageTilePos = bottomLeft + new Vector3Int(j, k, 0);
                            bool isTileHasHole = false;
                            TileBase gtile = instance.Metadata.passageLayer[i].GetGroundTile(j, k);

                            SetGroundTile(passageTilePos, gtile);

                            if (gtile)
                            {
                                GroundTileEntity g = TileDatabase.FindGroundTile(gtile);

                                if (g)
                                {
                                    if (g.type == GroundTileEntity.Type.Pit ||
                                        g.type == GroundTileEntity.Type.Water)
                                    {
                                        isTileHasHole = true;
                                    }
                                }
                            }

                            TileBase utile = instance.Metadata.passageLayer[i].GetUpperGroundTile(j, k);

                            SetUpperGroundTile(passageTilePos, utile);

                            if (utile)
                            {
                                GroundTileEntity u = TileDatabase.FindGroundTile(utile);

                                if (u)
                                {
                                    if (u.type == GroundTileEntity.Type.Pit ||
                                        u.type == GroundTileEntity.Type.Water)
                                    {
                                        isTileHasHole = true;
                                    }
                                }
                            }

                            TileBase wtile = instance.Metadata.passageLayer[i].GetWallTile(j, k);

                            SetWallTile(passageTilePos, wtile);

                            TileBase ctile = instance.Metadata.passageLayer[i].GetCliffTile(j, k);

                            SetCliffTile(passageTilePos, ctile);

                            if (isTileHasHole)
                            {
                                // Passage-area coordinates are relative to the room's bottom-left
                                // like the main layer, so they index the same HUD grid.
                                hudMapDatas[j][k] = 2;
                            }
                            else if (gtile)
                            {
                                hudMapDatas[j][k] = 1;
                            }
                            else
                            {
                                hudMapDatas[j][k] = 0;
                            }
                        }
                    }
                }

                var idx = GridDungeonGenerator.GetPassageTileIdx(roomType, i, out var myDir);
                RoomDoor doorPrefab = null;

                switch (myDir)
                {
                    case EGridRoomPassageDir.Up:
                        doorPrefab = doorPrefab_H;
                        break;
                    case EGridRoomPassageDir.Down:
                        doorPrefab = doorPrefab_H;
                        break;
                    case EGridRoomPassageDir.Left:
                        doorPrefab = doorPrefab_V;
                        break;
                    case EGridRoomPassageDir.Right:
                        doorPrefab = doorPrefab_V;
                        break;
                }

                // The door centres between the passage's first and last tiles plus half a tile;
                // for tiles (12,17) and (13,17) that gives x 13.0, y 17. Side doors move down
                // three tiles below.
                var doorPos = (Vector3)((Vector2)(idx[0] + idx[idx.Length - 1]) / 2);
                doorPos.x += 0.5f;

                if (myDir is EGridRoomPassageDir.Left or EGridRoomPassageDir.Right)
                {
                    doorPos.y -= 3;
                }

                // Open passage tiles are kept to paint them green on the HUD texture.
                connectedDir.Add(GridDungeonGenerator.GetPassageTileIdx(roomType, i, out var dir));

                // Clients skip door creation; doors are instantiated and spawned only while the
                // server is active.
                if (!NetworkServer.active)
                    continue;
                
                var spawnedDoor = Instantiate(doorPrefab, transform.position + doorPos + bottomLeftAsVec, Quaternion.identity, transform);
                
                NetworkServer.Spawn(spawnedDoor.gameObject);
                roomDoors[instance].Add(spawnedDoor);
            }
            else
            {
                var connectedRoomRelatedPos = GridDungeonGenerator.GetConnectedPosition(roomType, i);
                var connectedRoomPos = instance.pos + connectedRoomRelatedPos;

                // Closed passage toward an empty cell: fill the 14-tile band of that cell nearest
                // the room with outline roof and wall. For Up that is rows 0 to 13, for Down rows
                // 4 to 17, for Left columns 12 to 25, for Right columns 0 to 13.
                if (!roomsByPosition.ContainsKey(connectedRoomPos))
                {
                    Vector3Int passageStartPos = new Vector3Int(connectedRoomRelatedPos.x * 26, connectedRoomRelatedPos.y * 18, 0);

                    var corridorDir = GridDungeonGenerator.GetPassageDir(roomType, i);

                    switch (corridorDir)
                    {
                        case EGridRoomPassageDir.Up:
                            for (int x = 0; x < 26; x++)
                            {
                                for (int y = 0; y < doorDepth; y++)
                                {
                                    roof.SetTile(bottomLeft + passageStartPos + new Vector3Int(x, y, 0),
                                        defaultOutlineRoofTile);
                                    wall.SetTile(bottomLeft + passageStartPos + new Vector3Int(x, y, 0),
                                        defaultOutlineWallTile);
                                }
                            }

                            break;
                        case EGridRoomPassageDir.Down:
                            for (int x = 0; x < 26; x++)
                            {
                                for (int y = 18 - doorDepth; y < 18; y++)
                                {
                                    roof.SetTile(bottomLeft + passageStartPos + new Vector3Int(x, y, 0),
                                        defaultOutlineRoofTile);
                                    wall.SetTile(bottomLeft + passageStartPos + new Vector3Int(x, y, 0),
                                        defaultOutlineWallTile);
                                }
                            }

                            break;
                        case EGridRoomPassageDir.Left:
                            for (int x = 26 - doorDepth; x < 26; x++)
                            {
                                for (int y = 0; y < 18; y++)
                                {
                                    roof.SetTile(bottomLeft + passageStartPos + new Vector3Int(x, y, 0),
                                        defaultOutlineRoofTile);
                                    wall.SetTile(bottomLeft + passageStartPos + new Vector3Int(x, y, 0),
                                        defaultOutlineWallTile);
                                }
                            }

                            break;
                        case EGridRoomPassageDir.Right:
                            for (int x = 0; x < doorDepth; x++)
                            {
                                for (int y = 0; y < 18; y++)
                                {
                                    roof.SetTile(bottomLeft + passageStartPos + new Vector3Int(x, y, 0),
                                        defaultOutlineRoofTile);
                                    wall.SetTile(bottomLeft + passageStartPos + new Vector3Int(x, y, 0),
                                        defaultOutlineWallTile);
                                }
                            }

                            break;
                    }
                }
            }
        }

        // Texture building is wrapped so a failure logs and skips this room's HUD entry without
        // stopping the draw.
        try
        {
            var tex = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false, false);
            tex.filterMode = FilterMode.Point;
            var t2 = tex;

            for (int j = 0; j < size.x; j++)
            {
                for (int k = 0; k < size.y; k++)
                {
                    if (hudMapDatas[j][k] == 2)
                    {
                        t2.SetPixel(j, k, Color.gray);
                    }
                    else if (hudMapDatas[j][k] == 1)
                    {
                        t2.SetPixel(j, k, new Color(0.1f, 0.1f, 0.25f, 0.6f));
                    }
                    else
                    {
                        // Empty tiles next to any non-empty tile, diagonals included, become a
                        // white outline; others stay transparent.
                        bool hasNeighbor = false;
                        for (int xx = -1; xx <= 1; xx++)
                        {
                            for (int yy = -1; yy <= 1; yy++)
                            {
                                if (xx == 0 && yy == 0) continue;

                                if ((j + xx) >= 0 && (j + xx) < size.x &&
                                    (k + yy) >= 0 && (k + yy) < size.y)
                                {
                                    if (hudMapDatas[j + xx][k + yy] != 0)
                                    {
                                        hasNeighbor = true;
                                        break;
                                    }
                                }
                            }

                            if (hasNeighbor)
                            {
                                break;
                            }
                        }

                        if (hasNeighbor)
                        {
                            t2.SetPixel(j, k, Color.white);
                        }
                        else
                        {
                            t2.SetPixel(j, k, Color.clear);
                        }
                    }
                }
            }

            // Painted last so open passage tiles show green over whatever colour they had.
            for (int j = 0; j < connectedDir.Count; j++)
            {
                foreach (var c in connectedDir[j])
                {
                    t2.SetPixel(c.x, c.y, Color.green);
                }
            }

            t2.Apply();

            // Tracked so OnDestroy can release it.
            managedTextures.Add(t2);

            HUDMapData hmd = new HUDMapData()
            {
                name = instance.Metadata.name,
                bottomLeft = (Vector2)transform.position + (Vector2)bottomLeftAsVec,
                topRight = (Vector2)transform.position + (Vector2)bottomLeftAsVec + (Vector2)size,
                sprite = t2
            };
            
            hudMap.Add(instance, hmd);
        }
        catch (Exception e)
        {
            Debug.LogError($"[EnhancedProceduralFloorGenerator] HUDMapTexture creation failed: {e.Message}");
            Debug.LogException(e);
        }

        // For each diagonal corner cell of the room that holds no room or road, fills the 14x14
        // block of that cell touching the room's corner. For example UpLeft fills columns 12 to 25
        // and rows 0 to 13 of the cell above-left.
        var cornerType = instance.Metadata.type;

        var upleftoffset = GridDungeonGenerator.GetEdgePosition(cornerType, ERoomCornerType.UpLeft);

        var upLeftOffset_Corridor = new Vector3Int(upleftoffset.x * 26, upleftoffset.y * 18, 0);

        if (!roomsByPosition.ContainsKey(instance.pos + upleftoffset))
        {
            for (int x = 26 - doorDepth; x < 26; x++)
            {
                for (int y = 0; y < doorDepth; y++)
                {
                    roof.SetTile(bottomLeft + upLeftOffset_Corridor + new Vector3Int(x, y, 0), defaultOutlineRoofTile);
                    wall.SetTile(bottomLeft + upLeftOffset_Corridor + new Vector3Int(x, y, 0), defaultOutlineWallTile);
                }
            }
        }

        var uprightoffset = GridDungeonGenerator.GetEdgePosition(cornerType, ERoomCornerType.UpRight);

        var upRightOffset_Corridor = new Vector3Int(uprightoffset.x * 26, uprightoffset.y * 18, 0);

        if (!roomsByPosition.ContainsKey(instance.pos + uprightoffset))
        {
            for (int x = 0; x < doorDepth; x++)
            {
                for (int y = 0; y < doorDepth; y++)
                {
                    roof.SetTile(bottomLeft + upRightOffset_Corridor + new Vector3Int(x, y, 0), defaultOutlineRoofTile);
                    wall.SetTile(bottomLeft + upRightOffset_Corridor + new Vector3Int(x, y, 0), defaultOutlineWallTile);
                }
            }
        }

        var downleftoffset = GridDungeonGenerator.GetEdgePosition(cornerType, ERoomCornerType.DownLeft);

        var downLeftOffset_Corridor = new Vector3Int(downleftoffset.x * 26, downleftoffset.y * 18, 0);

        if (!roomsByPosition.ContainsKey(instance.pos + downleftoffset))
        {
            for (int x = 26 - doorDepth; x < 26; x++)
            {
                for (int y = 18 - doorDepth; y < 18; y++)
                {
                    roof.SetTile(bottomLeft + downLeftOffset_Corridor + new Vector3Int(x, y, 0),
                        defaultOutlineRoofTile);
                    wall.SetTile(bottomLeft + downLeftOffset_Corridor + new Vector3Int(x, y, 0),
                        defaultOutlineWallTile);
                }
            }
        }

        var downrightoffset = GridDungeonGenerator.GetEdgePosition(cornerType, ERoomCornerType.DownRight);

        var downRightOffset_Corridor = new Vector3Int(downrightoffset.x * 26, downrightoffset.y * 18, 0);

        if (!roomsByPosition.ContainsKey(instance.pos + downrightoffset))
        {
            for (int x = 0; x < doorDepth; x++)
            {
                for (int y = 18 - doorDepth; y < 18; y++)
                {
                    roof.SetTile(bottomLeft + downRightOffset_Corridor + new Vector3Int(x, y, 0),
                        defaultOutlineRoofTile);
                    wall.SetTile(bottomLeft + downRightOffset_Corridor + new Vector3Int(x, y, 0),
                        defaultOutlineWallTile);
                }
            }
        }

        try
        {
            // Reset per draw and filled with traps found among this room's spawned props.
            roomTraps[instance] = new List<ITrap>();

            // 방 내부 프롭 생성
            foreach (var prop in instance.Metadata.mainProps)
            {
                // Main-layer props inside the area of an open passage with its own layer are
                // skipped, since that area is drawn from the passage layer and has its own props.
                bool isPropOnPassageArea = false;
                for (int i = 0; i < passageCount; i++)
                {
                    // 통로로 변신한 방에만 제한됨
                    if ((instance.passage & Passage[i]) == Passage[i] &&
                        instance.Metadata.hasPassage[i])
                    {
                        if (GridDungeonGenerator.CheckPropInRect(new Vector3(prop.x, prop.y),
                                instance.Metadata.passageArea[i]))
                        {
                            isPropOnPassageArea = true;
                            break;
                        }
                    }
                }

                if (!isPropOnPassageArea)
                {
                    var propData = PropDatabase.FindPropById(prop.id);
                    var propPos = new Vector3(prop.x, prop.y);
                    var options = prop.options;

                    if (propData)
                    {
                        // One propRandom value per spawned prop becomes its random ID, so the prop
                        // count and order per room shift every later draw from propRandom.
                        var spawnedProp = CreateProp(propRandom.Next(), propData,
                            transform.position + propPos + bottomLeftAsVec, Vector3.one, options);

                        if (spawnedProp)
                        {
                            if (propData.type == PropEntity.PropType.Breakable)
                            {
                                allBreakableProps.Add(spawnedProp);
                            }
                            else if (propData.type == PropEntity.PropType.C4QliphothEye)
                            {
                                allQliphothEyeProps.Add(spawnedProp);
                            }

                            if (spawnedProp.TryGetComponent(out ITrap trap))
                            {
                                roomTraps[instance].Add(trap);
                            }
                        }
                    }
                }
            }

            // 통로 프롭 생성
            for (int i = 0; i < passageCount; i++)
            {
                // Passage props spawn only for passages that are open and have a passage layer,
                // matching the tiles drawn above.
                if ((instance.passage & Passage[i]) == Passage[i] &&
                    instance.Metadata.hasPassage[i])
                {
                    foreach (var prop in instance.Metadata.passageProps[i])
                    {
                        var propData = PropDatabase.FindPropById(prop.id);
                        var propPos = new Vector3(prop.x, prop.y);
                        var options = prop.options;

                        if (propData)
                        {
                            var spawnedProp = CreateProp(propRandom.Next(), propData,
                                transform.position + propPos + bottomLeftAsVec, Vector3.one, options);

                            if (spawnedProp)
                            {
                                if (propData.type == PropEntity.PropType.Breakable)
                                {
                                    allBreakableProps.Add(spawnedProp);
                                }
                                else if (propData.type == PropEntity.PropType.C4QliphothEye)
                                {
                                    allQliphothEyeProps.Add(spawnedProp);
                                }

                                if (spawnedProp.TryGetComponent(out ITrap trap))
                                {
                                    roomTraps[instance].Add(trap);
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[EnhancedProceduralFloorGenerator] Prop creation failed: {e.Message}");
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// The same seed always gives the same prefab for the same array.
    /// </summary>
    public override GameObject GetFloorNodePrefab(int randomSeed)
    {
        if (floorNodePrefabs.Length == 0)
        {
            return null;
        }

        Random rand = new Random(randomSeed);
        return floorNodePrefabs.GetRandom(rand);
    }

    /// <summary>
    /// MiniScript를 평가하여 이벤트 타입별 프리셋 디렉토리 오버라이드 결과를 반환합니다.
    /// dungeonEnvironment의 모든 키가 글로벌 변수로 노출됩니다.
    /// 이벤트 이름의 리스트 변수에 push하면 해당 이벤트 타입의 프리셋 디렉토리가 오버라이드됩니다.
    /// </summary>
    private Dictionary<EFloorMainEventType, List<string>> EvaluatePresetOverrides(string script)
    {
        // Builds the override map from the script: empty or whitespace input and script errors
        // both yield an empty map, so no override applies.
        var result = new Dictionary<EFloorMainEventType, List<string>>();

        if (string.IsNullOrWhiteSpace(script))
            return result;

        try
        {
            var interpreter = new Interpreter(null, null, null);
            interpreter.errorOutput = (s) =>
            {
                Debug.LogWarning($"[PresetOverride] {s}");
            };
            interpreter.Reset(script);
            interpreter.Compile();

            // Global variables are set after Compile and before the per-type lists are defined.
            MiniscriptUtility.SetGlobalVariables(interpreter);

            // 이벤트 타입별 스택 변수를 Miniscript에서 사용할 수 있도록 원천적으로 정의해둠
            var stackVarMap = new Dictionary<string, EFloorMainEventType>();
            // Every event type except Nothing gets an empty list global named after the type, so
            // the script can push into it without declaring it.
            foreach (EFloorMainEventType eventType in Enum.GetValues(typeof(EFloorMainEventType)))
            {
                if (eventType == EFloorMainEventType.Nothing)
                    continue;

                var varName = eventType.ToString();
                interpreter.SetGlobalValue(varName, new ValList(null));
                stackVarMap[varName] = eventType;
            }
            
            // Runs the script under a 0.05 time limit; whatever the lists hold when it returns is
            // collected below.
            interpreter.RunUntilDone(0.05, true);

            // 실행 후 각 이벤트 타입별 스택 변수를 읽어서 프리셋 디렉토리 수집
            foreach (var kvp in stackVarMap)
            {
                // Only non-empty lists matter; blank entries are dropped, and a list left with
                // nothing usable adds no override.
                var dirValues = interpreter.GetGlobalValue(kvp.Key) as ValList;
                
                if (dirValues != null && dirValues.values.Count > 0)
                {
                    var dirs = new List<string>();
                    foreach (var dirValue in dirValues.values)
                    {
                        var dir = dirValue.ToString();
                        if (!string.IsNullOrWhiteSpace(dir))
                            dirs.Add(dir);
                    }

                    if (dirs.Count > 0)
                        result[kvp.Value] = dirs;
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[PresetOverride] Script error: {e.Message}");
        }

        return result;
    }

    /// <summary>
    /// Rebuilds every preset list and the room targets for one layout attempt. The order matters:
    /// counts are reset first, then entrance, exit, combat, essential, floor extras, event, random,
    /// pocket and lucky rooms add presets, and road presets are loaded last.
    /// </summary>
    private void LoadAllRoomPresetData(Random rand)
    {
        entrancePresetList.Clear();

        exitPresetListByPassageDir.Clear();
        combatPresetListByPassageDir.Clear();
        essentialPresetListByPassageDir.Clear();
        eventPresetListByPassageDir.Clear();
        hiddenPresetListByPassageDir.Clear();

        roadPresetListByPassage.Clear();

        // All four direction keys are always created, which the copy loops in GenerateInner index
        // directly.
        for (int i = 0; i < 4; i++)
        {
            exitPresetListByPassageDir.Add(i, new List<PresetData>());
            combatPresetListByPassageDir.Add(i, new List<PresetData>());
            essentialPresetListByPassageDir.Add(i, new List<PresetData>());
            eventPresetListByPassageDir.Add(i, new List<PresetData>());
            hiddenPresetListByPassageDir.Add(i, new List<PresetData>());
        }

        exitPresetListByTaged.Clear();
        essentialPresetListByTaged.Clear();
        eventPresetListByTaged.Clear();
        hiddenPresetListByTaged.Clear();
        // Targets start from zero on every reload, so retries do not accumulate counts.
        essentialRoomCount = 0;
        essentialRoomCountByTaged = 0;
        hiddenRoomCount = 0;
        hiddenRoomCountByTaged = 0;
        isTagedEventRoom = false;
        
        List<TestRoomMetadata> jmlst;

        if (floorMainEventType == EFloorMainEventType.EXP)
        {
            // Moleland_Common/Entrance_EXP
            jmlst = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Entrance_Exp);
        }
        else
        {
            jmlst = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Entrance);
        }
        
        foreach (var metadata in jmlst)
        {
            LoadRoomPresetData(metadata, ERoomPurpose.Entrance);
        }

        var exitDatas = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Exit);

        if (exitDatas.Count > 0)
        {
            // Only one exit preset is registered per attempt, chosen at random, and whether it is
            // tagged decides the phase in which it is placed.
            var exit_metadata = exitDatas.GetRandom(rand);
            isTagedExitRoom = CheckTag(exit_metadata, out int modifier);
            LoadRoomPresetData(exit_metadata, ERoomPurpose.Exit);
        }

        var combatRoomDatas = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Combat);

        foreach (var metadata in combatRoomDatas)
        {
            LoadRoomPresetData(metadata, ERoomPurpose.Combat);
        }

        // Lowers the combat target permanently when there are not enough distinct combat presets,
        // since each preset is placed at most once.
        if (combatRoomDatas.Count < combatRoomCount)
        {
            combatRoomCount = combatRoomDatas.Count;
            Debug.LogError("전투방 데이터가 설정한 전투방 생성 갯수보다 적습니다.");
        }

        {
            var essentialRoomDatas = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Essential);

            // Every essential preset in the directory is required: tagged ones add to the tagged
            // target, the rest to the untagged target.
            foreach (var metadata in essentialRoomDatas)
            {
                if (CheckTag(metadata, out int modifier))
                {
                    essentialRoomCountByTaged++;
                }
                else
                {
                    essentialRoomCount++;
                }

                LoadRoomPresetData(metadata, ERoomPurpose.Essential);
            }
        }

        bool isAnvilFirstReward = false;
        // Floor-specific extras, a merchant, a traveler and hidden rooms, each add one preset and
        // raise the untagged essential target, or the hidden targets.
        if (DungeonManager.Instance.generatedFloors.TryGetValue(guid, out var floor))
        {
            if (floor.generateMerchantType > 0)
            {
                var randomMerchantRoomMetadata = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Merchant).GetRandom(rand);
                essentialRoomCount++;
                LoadRoomPresetData(randomMerchantRoomMetadata, ERoomPurpose.Essential);
            }
            
            if (floor.hasTraveler)
            {
                travelerRoomMetadata = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Traveler).GetRandom(rand);
                essentialRoomCount++;
                LoadRoomPresetData(travelerRoomMetadata, ERoomPurpose.Essential);
            }
            else
            {
                travelerRoomMetadata = null;
            }

            if (floor.hiddenRoomCount > 0)
            {
                if (presetDirectory_Hidden.Length != 0)
                {
                    // One hidden directory is chosen per attempt, and every preset in it becomes a
                    // required hidden room.
                    var idx = rand.Next(0, presetDirectory_Hidden.Length);
                    var hiddenRoomDatas = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Hidden[idx]);

                    foreach (var metadata in hiddenRoomDatas)
                    {
                        if (CheckTag(metadata, out int modifier))
                        {
                            hiddenRoomCountByTaged++;
                        }
                        else
                        {
                            hiddenRoomCount++;
                        }

                        LoadRoomPresetData(metadata, ERoomPurpose.Hidden);
                    }
                }
                else
                {
                    Debug.LogError($"{this.name} 비밀방 생성 층 오류 : 정의된 비밀방 경로가 없습니다.");
                }
            }

            isAnvilFirstReward = floor.isAnvilFirstReward;
        }

        // 오버라이드 평가 먼저 수행 (이벤트 방 + 이벤트 기반 보상 방 모두 적용됨)
        var presetOverrides = EvaluatePresetOverrides(customPresetDirectoryQuery);

        // Event rooms are loaded except for RandomEncounter floors, only when there is no quest
        // board event or the floor is an Anvil first reward.
        if (floorMainEventType != EFloorMainEventType.RandomEncounter)
        {
            if (string.IsNullOrEmpty(questBoardEventId) ||
                floorMainEventType == EFloorMainEventType.Anvil && isAnvilFirstReward)
            {
                var eventDatas = new List<TestRoomMetadata>();

                // 이벤트 타입별 프리셋 디렉토리에서 해당 이벤트 종류의 프리셋만 선별함
                var eventName = floorMainEventType.ToString().ToUpper();
                // 오버라이드 결과 또는 기본 디렉토리
                List<string> eventDirs;
                
                if (presetOverrides.TryGetValue(floorMainEventType, out var overrideDirs))
                {
                    eventDirs = overrideDirs;
                }
                else
                {
                    eventDirs = new List<string> { presetDirectory_Event };
                }

                // EXP floors never get an event room from these directories.
                if (eventName != "EXP")
                {
                    foreach (var dir in eventDirs)
                    {
                        var allEventPresets = ProceduralFloorMetadataBaker.Instance.GetPreset(dir);

                        foreach (var preset in allEventPresets)
                        {
                            // A preset matches when the first space-separated word of its name,
                            // upper-cased, equals the event type name upper-cased; for example a
                            // name "Anvil room 2" matches the Anvil type.
                            var presetTag = preset.name.Split(' ')[0].ToUpper();
                            if (presetTag.Equals(eventName))
                            {
                                eventDatas.Add(preset);
                            }
                        }
                    }

                    // One matching preset is chosen at random across all listed directories.
                    if (eventDatas.Count > 0)
                    {
                        var event_metadata = eventDatas.GetRandom(rand);
                        isTagedEventRoom = CheckTag(event_metadata, out int modifier);
                        LoadRoomPresetData(event_metadata, ERoomPurpose.Event);
                    }
                }
            }
            else
            {
                // Event 프리셋 데이터는 던전에 포함되지 않습니다 (퀘스트 진행 층)
                Debug.Log("퀘스트 층은 보상 방을 생성하지 않음");
            }
        }
        else
        {
            Debug.LogWarning("[경고] 현재는 RandomEncounter 파라미터가 쓰이지 않습니다.");
        }

        if (ScreenFader.Instance)
        {
            // Random rooms are added only outside demo builds, or in test mode.
            if (ScreenFader.Instance.DemoBuild == false || ScreenFader.Instance.IsTestMode)
            {
                var randomRoomDatas = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Random);

                if (randomRoomDatas.Count > 0)
                {
                    List<TestRoomMetadata> rr = new List<TestRoomMetadata>(randomRoomDatas);

                    // Up to randomRoomCount distinct presets are drawn without replacement from
                    // rr, each raising the untagged essential target by one.
                    var randomRoomDataCount = Mathf.Min(randomRoomCount, randomRoomDatas.Count);

                    //정해진 숫자만큼 반복
                    for (int i = 0; i < randomRoomDataCount; i++)
                    {
                        if (randomRoomDatas.Count > 0)
                        {
                            essentialRoomCount++;

                            //무작위 방 메타데이터를 하나 뽑고 리스트에서 제거함
                            int idx = rand.Next(0, rr.Count);
                            var rd = rr[idx];
                            LoadRoomPresetData(rd, ERoomPurpose.Essential);
                            rr.RemoveAt(idx);
                            //랜덤방 생성됨!
                            Debug.Log($"Generate Random Room: {rd.name}");
                        }
                    }
                }
            }
        }

        // 마녀의 모자 : 포켓 디멘션
        if (pdType > 0)
        {
            // Pocket dimension and lucky rooms each add one random preset as an essential room.
            var testdatas = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_PocketDimension);

            var metadata = testdatas.GetRandom(rand);

            essentialRoomCount++;
            LoadRoomPresetData(metadata, ERoomPurpose.Essential);
        }

        // 행운의 잎사귀 : 행운의 방
        if (luckyType > 0)
        {
            var testdatas = ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Lucky);

            if (testdatas.Count > 0)
            {
                var metadata = testdatas.GetRandom(rand);

                essentialRoomCount++;
                LoadRoomPresetData(metadata, ERoomPurpose.Essential);
            }
        }

        {
            // Every road preset is loaded, grouped by its passage mask.
            foreach (var metadata in ProceduralFloorMetadataBaker.Instance.GetPreset(presetDirectory_Road))
            {
                LoadRoomPresetData(metadata, ERoomPurpose.Corridor);
            }
        }

        Debug.Log("Combat" + combatRoomCount);
        Debug.Log("Essential" + essentialRoomCount);
        Debug.Log("Essential Tagged" + essentialRoomCountByTaged);
        Debug.Log("Hidden" + hiddenRoomCount);
        Debug.Log("Hidden Tagged" + hiddenRoomCountByTaged);
    }

    /// <summary>
    /// Registers one preset under its purpose. Bit i of binaryNumber is set when passage i exists;
    /// for example passages 0 and 2 give 1 + 4 = 5. Road presets are grouped by that mask, and
    /// every other purpose gets one PresetData per existing passage.
    /// </summary>
    private void LoadRoomPresetData(TestRoomMetadata metadata, ERoomPurpose roomPurpose)
    {
        int passageBit = 1;
        int binaryNumber = 0;

        for (int i = 0; i < 8; i++)
        {
            if (metadata.hasPassage[i])
            {
                binaryNumber += passageBit;
            }

            passageBit *= 2;
        }

        // A preset without passages could never connect, so it is rejected with an error and not
        // registered.
        if (binaryNumber == 0)
        {
            Debug.LogError($"프리셋 데이터에 통로가 없습니다 [Type {metadata.type}]");
            return;
        }

        registeredRooms[roomPurpose].Add(metadata);

        // Every purpose except Corridor, the entrance included, takes this branch.
        switch (roomPurpose)
        {
            default:
                switch (metadata.type)
                {
                    // Passage indexes run clockwise from the top-left cell. Each PresetData
                    // records the cell holding the passage as offset and is filed under the
                    // opposite of the passage's facing side; for ONE, the up passage 0 is filed
                    // under 2, since it attaches to a downward passage.
                    case EGridRoomType.ONE:
                        if ((binaryNumber & Passage[0]) == Passage[0])
                        {
                            var data = new PresetData(0, Vector2Int.one, Vector2Int.zero, binaryNumber,
                                roomPurpose, metadata);
                            AddRoomPresetList_PassageDir(2, data);
                        }

                        if ((binaryNumber & Passage[1]) == Passage[1])
                        {
                            var data = new PresetData(1, Vector2Int.one, Vector2Int.zero, binaryNumber,
                                roomPurpose, metadata);
                            AddRoomPresetList_PassageDir(3, data);
                        }

                        if ((binaryNumber & Passage[2]) == Passage[2])
                        {
                            var data = new PresetData(2, Vector2Int.one, Vector2Int.zero, binaryNumber,
                                roomPurpose, metadata);
                            AddRoomPresetList_PassageDir(0, data);
                        }

                        if ((binaryNumber & Passage[3]) == Passage[3])
                        {
                            var data = new PresetData(3, Vector2Int.one, Vector2Int.zero, binaryNumber,
                                roomPurpose, metadata);
                            AddRoomPresetList_PassageDir(1, data);
                        }

                        break;
                    case EGridRoomType.TWO_H:
                        // TWO_H: passages 0 and 1 face up from the left and right cells, 2 faces
                        // right, 3 and 4 face down from right and left, and 5 faces left.
                        Vector2Int size_H = new Vector2Int(2, 1);

                        if ((binaryNumber & Passage[0]) == Passage[0])
                        {
                            var data = new PresetData(0, size_H, Vector2Int.zero, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(2, data);
                        }

                        if ((binaryNumber & Passage[1]) == Passage[1])
                        {
                            var data = new PresetData(1, size_H, Vector2Int.right, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(2, data);
                        }

                        if ((binaryNumber & Passage[2]) == Passage[2])
                        {
                            var data = new PresetData(2, size_H, Vector2Int.right, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(3, data);
                        }

                        if ((binaryNumber & Passage[3]) == Passage[3])
                        {
                            var data = new PresetData(3, size_H, Vector2Int.right, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(0, data);
                        }

                        if ((binaryNumber & Passage[4]) == Passage[4])
                        {
                            var data = new PresetData(4, size_H, Vector2Int.zero, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(0, data);
                        }

                        if ((binaryNumber & Passage[5]) == Passage[5])
                        {
                            var data = new PresetData(5, size_H, Vector2Int.zero, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(1, data);
                        }

                        break;
                    case EGridRoomType.TWO_V:
                        // TWO_V: passages 0 and 1 sit on the top cell facing up and right, 2 to 4
                        // on the bottom cell facing right, down and left, and 5 on the top cell
                        // facing left.
                        Vector2Int size_V = new Vector2Int(1, 2);

                        if ((binaryNumber & Passage[0]) == Passage[0])
                        {
                            var data = new PresetData(0, size_V, Vector2Int.up, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(2, data);
                        }

                        if ((binaryNumber & Passage[1]) == Passage[1])
                        {
                            var data = new PresetData(1, size_V, Vector2Int.up, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(3, data);
                        }

                        if ((binaryNumber & Passage[2]) == Passage[2])
                        {
                            var data = new PresetData(2, size_V, Vector2Int.zero, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(3, data);
                        }

                        if ((binaryNumber & Passage[3]) == Passage[3])
                        {
                            var data = new PresetData(3, size_V, Vector2Int.zero, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(0, data);
                        }

                        if ((binaryNumber & Passage[4]) == Passage[4])
                        {
                            var data = new PresetData(4, size_V, Vector2Int.zero, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(1, data);
                        }

                        if ((binaryNumber & Passage[5]) == Passage[5])
                        {
                            var data = new PresetData(5, size_V, Vector2Int.up, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(1, data);
                        }

                        break;
                    case EGridRoomType.FOUR:
                        // FOUR: two passages per side, clockwise from the top-left cell's up
                        // passage; the offsets name the cell of the 2x2 block that holds each
                        // passage.
                        Vector2Int size_4 = new Vector2Int(2, 2);

                        if ((binaryNumber & Passage[0]) == Passage[0])
                        {
                            var data = new PresetData(0, size_4, Vector2Int.up, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(2, data);
                        }

                        if ((binaryNumber & Passage[1]) == Passage[1])
                        {
                            var data = new PresetData(1, size_4, Vector2Int.one, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(2, data);
                        }

                        if ((binaryNumber & Passage[2]) == Passage[2])
                        {
                            var data = new PresetData(2, size_4, Vector2Int.one, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(3, data);
                        }

                        if ((binaryNumber & Passage[3]) == Passage[3])
                        {
                            var data = new PresetData(3, size_4, Vector2Int.right, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(3, data);
                        }

                        if ((binaryNumber & Passage[4]) == Passage[4])
                        {
                            var data = new PresetData(4, size_4, Vector2Int.right, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(0, data);
                        }

                        if ((binaryNumber & Passage[5]) == Passage[5])
                        {
                            var data = new PresetData(5, size_4, Vector2Int.zero, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(0, data);
                        }

                        if ((binaryNumber & Passage[6]) == Passage[6])
                        {
                            var data = new PresetData(6, size_4, Vector2Int.zero, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(1, data);
                        }

                        if ((binaryNumber & Passage[7]) == Passage[7])
                        {
                            var data = new PresetData(7, size_4, Vector2Int.up, binaryNumber, roomPurpose,
                                metadata);
                            AddRoomPresetList_PassageDir(1, data);
                        }

                        break;
                }
                break;
            // Roads are kept whole per mask, not split per passage, since they are assigned after
            // layout by their final open sides.
            case ERoomPurpose.Corridor:
                if (!roadPresetListByPassage.ContainsKey(binaryNumber))
                {
                    roadPresetListByPassage.Add(binaryNumber, new List<TestRoomMetadata>());
                }

                roadPresetListByPassage[binaryNumber].Add(metadata);
                break;
        }
    }

    /// <summary>
    /// Files a PresetData into the list for its purpose; exit, essential, event and hidden presets
    /// with a matching tag go into the per-level tagged maps instead, creating all four direction
    /// lists when a level first appears. Combat presets are never split by tag.
    /// </summary>
    private void AddRoomPresetList_PassageDir(int dir, PresetData data)
    {
        int tagLevel = 0;
        
        if (data.purpose == ERoomPurpose.Entrance)
        {
            entrancePresetList.Add(data);
        }
        else if (data.purpose == ERoomPurpose.Exit)
        {
            if (CheckTag(data.metadata, out tagLevel))
            {
                if (!exitPresetListByTaged.ContainsKey(tagLevel))
                {
                    exitPresetListByTaged.Add(tagLevel, new Dictionary<int, List<PresetData>>()
                    {
                        { 0, new List<PresetData>() },
                        { 1, new List<PresetData>() },
                        { 2, new List<PresetData>() },
                        { 3, new List<PresetData>() },
                    });
                }

                exitPresetListByTaged[tagLevel][dir].Add(data);
            }
            else
            {
                exitPresetListByPassageDir[dir].Add(data);
            }
        }
        else if (data.purpose == ERoomPurpose.Combat)
        {
            combatPresetListByPassageDir[dir].Add(data);
        }
        else if (data.purpose == ERoomPurpose.Essential)
        {
            if (CheckTag(data.metadata, out tagLevel))
            {
                if (!essentialPresetListByTaged.ContainsKey(tagLevel))
                {
                    essentialPresetListByTaged.Add(tagLevel, new Dictionary<int, List<PresetData>>()
                    {
                        { 0, new List<PresetData>() },
                        { 1, new List<PresetData>() },
                        { 2, new List<PresetData>() },
                        { 3, new List<PresetData>() },
                    });
                }

                essentialPresetListByTaged[tagLevel][dir].Add(data);
            }
            else
            {
                essentialPresetListByPassageDir[dir].Add(data);
            }
        }
        else if (data.purpose == ERoomPurpose.Event)
        {
            if (CheckTag(data.metadata, out tagLevel))
            {
                if (!eventPresetListByTaged.ContainsKey(tagLevel))
                {
                    eventPresetListByTaged.Add(tagLevel, new Dictionary<int, List<PresetData>>()
                    {
                        { 0, new List<PresetData>() },
                        { 1, new List<PresetData>() },
                        { 2, new List<PresetData>() },
                        { 3, new List<PresetData>() },
                    });
                }

                eventPresetListByTaged[tagLevel][dir].Add(data);
            }
            else
            {
                eventPresetListByPassageDir[dir].Add(data);
            }
        }
        else if (data.purpose == ERoomPurpose.Hidden)
        {
            if (CheckTag(data.metadata, out tagLevel))
            {
                if (!hiddenPresetListByTaged.ContainsKey(tagLevel))
                {
                    hiddenPresetListByTaged.Add(tagLevel, new Dictionary<int, List<PresetData>>()
                    {
                        { 0, new List<PresetData>() },
                        { 1, new List<PresetData>() },
                        { 2, new List<PresetData>() },
                        { 3, new List<PresetData>() },
                    });
                }

                hiddenPresetListByTaged[tagLevel][dir].Add(data);
            }
            else
            {
                hiddenPresetListByPassageDir[dir].Add(data);
            }
        }
    }

    /// <summary>
    /// Directions are 0 up, 1 right, 2 down and 3 left; any other value returns the cell unchanged.
    /// </summary>
    private Vector2Int GetNextPos(Vector2Int curPos, int dir)
    {
        switch (dir)
        {
            case 0:
                return curPos + Vector2Int.up;
            case 1:
                return curPos + Vector2Int.right;
            case 2:
                return curPos + Vector2Int.down;
            case 3:
                return curPos + Vector2Int.left;
        }

        return curPos;
    }

    /// <summary>
    /// Returns 0 when the neighbour cell in that direction is empty, 1 when it is occupied and
    /// holds an open passage facing back, and -1 when it is occupied without one. Roads count as
    /// occupants because they are in roomsByPosition.
    /// </summary>
    private int CheckPassage(Vector2Int curRoomPos, int dir)
    {
        var oppositeDir = -1;

        switch (dir)
        {
            case 0:
                oppositeDir = 2;
                break;
            case 1:
                oppositeDir = 3;
                break;
            case 2:
                oppositeDir = 0;
                break;
            case 3:
                oppositeDir = 1;
                break;
        }

        var posOppositeRoom = GetNextPos(curRoomPos, dir);

        if (roomsByPosition.ContainsKey(posOppositeRoom))
        {
            foreach (var p in passageDataList)
            {
                if (p.pos == posOppositeRoom && p.dir == oppositeDir)
                {
                    return 1;
                }
            }

            return -1;
        }

        return 0;
    }

    /// <summary>
    /// Settles one passage of a newly placed room or road against its neighbour; it must run after
    /// the room is registered in roomsByPosition, because every branch reads or writes the owner
    /// there.
    /// </summary>
    private void SetRoomPassage(PassageData previousPassage, PresetData data, Vector2Int roomPos, int passageIndex,
        int dir)
    {
        var oppositeDir = -1;

        switch (dir)
        {
            case 0:
                oppositeDir = 2;
                break;
            case 1:
                oppositeDir = 3;
                break;
            case 2:
                oppositeDir = 0;
                break;
            case 3:
                oppositeDir = 1;
                break;
        }

        // The preset has this passage: open it toward an empty cell, connect it when it meets the
        // passage it was placed from, and otherwise close it together with any facing passage.
        if ((data.passage & Passage[passageIndex]) == Passage[passageIndex])
        {
            switch (CheckPassage(roomPos, dir))
            {
                case 0:
                    AddPassageData(roomPos, dir, passageIndex);
                    break;
                case 1:
                    var posOppositeRoom = GetNextPos(roomPos, dir);

                    if (previousPassage != null && previousPassage.pos == posOppositeRoom &&
                        previousPassage.dir == oppositeDir)
                    {
                        RemovePassageData(posOppositeRoom, oppositeDir);
                    }
                    else
                    {
                        // A facing passage that is not the arrival passage is closed on both
                        // sides, so each new room joins the layout only through its arrival
                        // passage.
                        roomsByPosition[roomPos].passage = roomsByPosition[roomPos].passage & PassageReverse[passageIndex];

                        for (int i = 0; i < passageDataList.Count; i++)
                        {
                            if (passageDataList[i].pos == posOppositeRoom && passageDataList[i].dir == oppositeDir)
                            {
                                var targetPassageData = passageDataList[i];
                                roomsByPosition[posOppositeRoom].passage =
                                    roomsByPosition[posOppositeRoom].passage &
                                    PassageReverse[targetPassageData.passageIndex];
                                break;
                            }
                        }

                        RemovePassageData(posOppositeRoom, oppositeDir);
                    }

                    break;
                case -1:
                    // The neighbour cell is occupied and has no passage facing back, so this side
                    // of the new room is closed.
                    roomsByPosition[roomPos].passage = roomsByPosition[roomPos].passage & PassageReverse[passageIndex];
                    break;
            }
        }
        else
        {
            // The preset has no passage here, so any neighbour passage pointing at this cell is
            // closed and removed, whether a road or a room owns it.
            var posOppositeRoom = GetNextPos(roomPos, dir);

            //꼬투리 길을 막아버리는건 의미가 없으므로 혹시나 꼬투리 길과의 연결통로가 남아있다면 파괴함
            if (roadsByPosition.ContainsKey(posOppositeRoom))
            {
                for (int i = 0; i < passageDataList.Count; i++)
                {
                    if (passageDataList[i].pos == posOppositeRoom && passageDataList[i].dir == oppositeDir)
                    {
                        var targetPassageData = passageDataList[i];
                        roadsByPosition[posOppositeRoom].passage =
                            roadsByPosition[posOppositeRoom].passage &
                            PassageReverse[targetPassageData.passageIndex];
                        break;
                    }
                }

                RemovePassageData(posOppositeRoom, oppositeDir);
            }

            // Roads also appear in roomsByPosition; when the road block above already removed the
            // passage, this search finds nothing and changes nothing.
            if (roomsByPosition.ContainsKey(posOppositeRoom))
            {
                for (int i = 0; i < passageDataList.Count; i++)
                {
                    if (passageDataList[i].pos == posOppositeRoom && passageDataList[i].dir == oppositeDir)
                    {
                        var targetPassageData = passageDataList[i];
                        roomsByPosition[posOppositeRoom].passage =
                            roomsByPosition[posOppositeRoom].passage &
                            PassageReverse[targetPassageData.passageIndex];
                        break;
                    }
                }

                RemovePassageData(posOppositeRoom, oppositeDir);
            }
        }
    }

    /// <summary>
    /// Adds a passage to the live list, the saved list and its owner's level list; the owner's cell
    /// must already be in roomsByPosition to read its roomLevel.
    /// </summary>
    void AddPassageData(Vector2Int pos, int dir, int passageIndex, bool isFromRoad = false)
    {
        var any = new PassageData() { dir = dir, pos = pos, passageIndex = passageIndex, isFromRoad = isFromRoad};
        passageDataList.Add(any);

        passageDataList_Saved.Add(any);

        var level = roomsByPosition[any.pos].roomLevel;

        if (!passageDataListByLevel.ContainsKey(level))
        {
            passageDataListByLevel.Add(level, new List<PassageData>());
        }

        passageDataListByLevel[level].Add(any);
    }

    /// <summary>
    /// Removes every live passage at that cell and direction, also from each level list; the saved
    /// list keeps it for dead-end pruning.
    /// </summary>
    void RemovePassageData(Vector2Int pos, int dir)
    {
        for (int i = 0; i < passageDataList.Count; i++)
        {
            if (passageDataList[i].pos == pos && passageDataList[i].dir == dir)
            {
                var target = passageDataList[i];

                foreach (var level in passageDataListByLevel.Keys)
                {
                    passageDataListByLevel[level].Remove(target);
                }

                passageDataList.RemoveAt(i--);
            }
        }
    }

    /// <summary>
    /// Tries random presets from the given list until one fits beside the passage; non-fitting
    /// presets are removed from the caller's list, and false is returned once the list is empty.
    /// </summary>
    bool PickUpRoomPreset(PassageData targetPassageData, List<PresetData> datas, out PresetData pickedPresetData,
        Random rand)
    {
        pickedPresetData = null;

        while (datas.Count > 0)
        {
            var preset = datas[rand.Next(0, datas.Count)];
            var posToCheck = GetNextPos(targetPassageData.pos, targetPassageData.dir);
            if (CheckRoomArea(posToCheck, preset))
            {
                pickedPresetData = preset;
                return true;
            }
            else
            {
                datas.Remove(preset);
            }
        }

        return false;
    }

    /// <summary>
    /// Walks tag levels in dictionary order and skips levels without open passages. For each level
    /// it tries the four directions in random order, and for each passage of that direction it
    /// tries presets in random order on a temporary copy. The first preset that fits returns true
    /// with its passage.
    /// </summary>
    bool PickUpTagedRoomPreset(Random rand, Dictionary<int, List<PassageData>> passageDatas,
        Dictionary<int, Dictionary<int, List<PresetData>>> presetDatas, out PassageData pickedPassageData,
        out PresetData pickedPresetData)
    {
        foreach (var level in presetDatas.Keys)
        {
            if (!passageDatas.ContainsKey(level) || passageDatas[level].Count == 0)
                continue;

            List<int> dirList = new List<int>();

            // Builds a random permutation of 0 to 3 by redrawing until all four directions are
            // present.
            while (dirList.Count < 4)
            {
                var dir = rand.Next(0, 4);

                if (!dirList.Contains(dir))
                {
                    dirList.Add(dir);
                }
            }

            foreach (var dir in dirList)
            {
                if (presetDatas[level][dir].Count > 0)
                {
                    foreach (var passageData in passageDatas[level])
                    {
                        if (passageData.dir == dir)
                        {
                            var datas = new List<PresetData>();
                            datas.AddRange(presetDatas[level][passageData.dir].ToArray());
                            while (datas.Count > 0)
                            {
                                var preset = datas[rand.Next(0, datas.Count)];
                                var posToCheck = GetNextPos(passageData.pos, passageData.dir);
                                if (CheckRoomArea(posToCheck, preset))
                                {
                                    pickedPassageData = passageData;
                                    pickedPresetData = preset;
                                    return true;
                                }
                                else
                                {
                                    datas.Remove(preset);
                                }
                            }
                        }
                    }
                }
            }
        }

        pickedPassageData = null;
        pickedPresetData = null;
        return false;
    }

    /// <summary>
    /// Checks the preset's whole footprint with its bottom-left at roomPos minus offset. Example:
    /// roomPos (0,-1) with offset (1,0) and size (2,1) checks cells (-1,-1) and (0,-1), failing if
    /// either is occupied.
    /// </summary>
    bool CheckRoomArea(Vector2Int roomPos, PresetData presetData)
    {
        for (int i = 0; i < presetData.size.x; i++)
        {
            for (int j = 0; j < presetData.size.y; j++)
            {
                var areaToCheck = roomPos + new Vector2Int(i, j) - presetData.offset;
                if (roomsByPosition.ContainsKey(areaToCheck))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Registers a room at roomPos, its bottom-left cell, then settles every passage index through
    /// SetRoomPassage. A null targetPassage marks the entrance, which gets level 0; any other room
    /// gets its parent's level plus one.
    /// </summary>
    void CreateRoomInstance(Random rand, Vector2Int roomPos, PresetData presetData,
        PassageData targetPassage = null)
    {
        // Tile size comes from the metadata's room type, so bottomLeft and topRight span the whole
        // room, not one cell.
        var size = (Vector2)GridDungeonGenerator.GetTileSizeFromType(presetData.metadata.type);
        var bottomLeft = new Vector2(roomPos.x * 26, roomPos.y * 18);
        var topRight = bottomLeft + new Vector2(size.x, size.y);
        var instance = new TileBasedRoomInstance(presetData.metadata)
        {
            pos = roomPos,
            size = presetData.size,
            passage = presetData.purpose != ERoomPurpose.Hidden ? presetData.passage : 0,
            bottomLeft = (Vector2)transform.position + bottomLeft,
            topRight = (Vector2)transform.position + topRight,
            id = roomList.Count,
            roomLevel = targetPassage == null ? 0 : roomsByPosition[targetPassage.pos].roomLevel + 1
        };

        // Reference comparison with the traveler preset selects the area where travelers spawn.
        if (presetData.metadata == travelerRoomMetadata)
        {
            travelerRoomArea = instance;
        }

        var isColoredLight = presetData.metadata.isCustomLightEnabled;

        // Registered before SetRoomPassage runs, because passage handling reads the owner's
        // roomLevel and passage mask through roomsByPosition.
        roomInstances.Add(roomPos, instance);
        roomList.Add(instance);

        for (int x = 0; x < presetData.size.x; x++)
        {
            for (int y = 0; y < presetData.size.y; y++)
            {
                var roomAreaPos = roomPos + new Vector2Int(x, y);

                roomsByPosition.Add(roomAreaPos, instance);
            }
        }

        // Hidden rooms record four aligned entries; the parent's passage and this room's facing
        // passage are reopened later by RpcOpenHiddenRoom.
        if (presetData.purpose == ERoomPurpose.Hidden)
        {
            // Clearing the preset's mask before SetRoomPassage makes every passage count as
            // absent, so each neighbour passage facing the hidden room, the arrival passage
            // included, is closed and the room stays sealed.
            presetData.passage = 0; //숨겨진 방에는 원래 통로가 없음
            hiddenRoomInstances.Add(instance);
            hiddenRoomPassageIndexs.Add(presetData.passageIndex);
            hiddenRoomConnectRoomInstances.Add(roomsByPosition[targetPassage.pos]);
            hiddenRoomConnectPassageIndexs.Add(targetPassage.passageIndex);
        }

        // The room type for passage handling is derived from the preset's cell size; any size
        // other than (2,1), (1,2) or (2,2) is handled as ONE.
        var roomType = EGridRoomType.ONE;

        if (presetData.size == new Vector2Int(2, 1))
        {
            roomType = EGridRoomType.TWO_H;
        }
        else if (presetData.size == new Vector2Int(1, 2))
        {
            roomType = EGridRoomType.TWO_V;
        }
        else if (presetData.size == new Vector2Int(2, 2))
        {
            roomType = EGridRoomType.FOUR;
        }

        // Each call pairs a passage index with the cell that holds it and the direction it faces,
        // clockwise from the top-left, matching the offsets used in LoadRoomPresetData.
        switch (roomType)
        {
            case EGridRoomType.ONE:
                SetRoomPassage(targetPassage, presetData, roomPos, 0, 0);
                SetRoomPassage(targetPassage, presetData, roomPos, 1, 1);
                SetRoomPassage(targetPassage, presetData, roomPos, 2, 2);
                SetRoomPassage(targetPassage, presetData, roomPos, 3, 3);
                break;
            case EGridRoomType.TWO_H:
                SetRoomPassage(targetPassage, presetData, roomPos, 0, 0);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.right, 1, 0);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.right, 2, 1);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.right, 3, 2);
                SetRoomPassage(targetPassage, presetData, roomPos, 4, 2);
                SetRoomPassage(targetPassage, presetData, roomPos, 5, 3);
                break;
            case EGridRoomType.TWO_V:
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.up, 0, 0);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.up, 1, 1);
                SetRoomPassage(targetPassage, presetData, roomPos, 2, 1);
                SetRoomPassage(targetPassage, presetData, roomPos, 3, 2);
                SetRoomPassage(targetPassage, presetData, roomPos, 4, 3);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.up, 5, 3);
                break;
            case EGridRoomType.FOUR:
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.up, 0, 0);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.one, 1, 0);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.one, 2, 1);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.right, 3, 1);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.right, 4, 2);
                SetRoomPassage(targetPassage, presetData, roomPos, 5, 2);
                SetRoomPassage(targetPassage, presetData, roomPos, 6, 3);
                SetRoomPassage(targetPassage, presetData, roomPos + Vector2Int.up, 7, 3);
                break;
        }
    }

    /// <summary>
    /// Runs on clients when a hidden trigger breaks: plays sound, message, log line, flash and
    /// camera shake, then opens the passage on both the hidden room and its connecting room using
    /// the shared digging index. A -1 digging entry never reaches here, because no trigger is
    /// spawned for it.
    /// </summary>
    [ClientRpc]
    private void RpcOpenHiddenRoom(Vector2 triggerPos, int hiddenRoomIndex)
    {
        if (!foundHiddenRoomSound.IsNull)
        {
            RuntimeManager.PlayOneShot(foundHiddenRoomSound);
        }

        UIManager.Instance.GetElement<UI_SystemMessage>()
            .Open(foundHiddenRoomSystemMessage.ToString(), 3f, false);
        GameLogWriter.Instance.WriteLog(foundHiddenRoomSystemMessage.ToString(), Color.white);

        UIManager.Instance.GetElement<UI_FlashScreen>()
            .Flash(new Color(1, 1, 1, 0.2f), 1f, EFlashScreenTImeType.SCALED);

        GameCamera.Instance.targetTracker.CreateCameraShaking(triggerPos, EShakeCameraType.Impact, Vector2.right * 0.25f,
            0.3f, 1f);

        OpenHiddenPassage(hiddenRoomInstances[hiddenRoomIndex], hiddenRoomPassageIndexs[hiddenRoomIndex],
            hiddenRoomDiggingIndexs[hiddenRoomIndex]);
        OpenHiddenPassage(hiddenRoomConnectRoomInstances[hiddenRoomIndex], hiddenRoomConnectPassageIndexs[hiddenRoomIndex],
            hiddenRoomDiggingIndexs[hiddenRoomIndex]);
    }

    /// <summary>
    /// Reopens one passage bit and digs from the passage tiles at diggingIndex, opposite to the
    /// passage's facing. Each step clears walls across the dig width and places default ground only
    /// where a wall stood, stopping at the first step with no wall across the whole width.
    /// </summary>
    private void OpenHiddenPassage(TileBasedRoomInstance instance, int passageIndex, int diggingIndex)
    {
        instance.passage |= Passage[passageIndex];

        var bottomLeft = new Vector3Int(26 * instance.pos.x, 18 * instance.pos.y, 0);

        var bottomLeftAsVec = (Vector3)bottomLeft;
        var size = new Vector2Int(instance.size.x * 26, instance.size.y * 18);

        EGridRoomType roomType = instance.Metadata.type;

        var passageIndex_ = EGridRoomPassageDir.None;
        var passageTiles = GridDungeonGenerator.GetPassageTileIdx(roomType, passageIndex, out passageIndex_);

        var corridorDir = Vector3Int.zero;

        int corridorLength = 0;
        int corridorLineWidth = 0;

        // Up and down digs are one tile wide, left and right digs two tiles, reading passageTiles
        // at diggingIndex and diggingIndex + 1.
        switch (GridDungeonGenerator.GetReverse(passageIndex_))
        {
            case EGridRoomPassageDir.Up:
                corridorDir = Vector3Int.up;
                corridorLineWidth = 1;
                break;
            case EGridRoomPassageDir.Right:
                corridorDir = Vector3Int.right;
                corridorLineWidth = 2;
                break;
            case EGridRoomPassageDir.Down:
                corridorDir = Vector3Int.down;
                corridorLineWidth = 1;
                break;
            case EGridRoomPassageDir.Left:
                corridorDir = Vector3Int.left;
                corridorLineWidth = 2;
                break;
        }

        int destroyedPassageCount = 0;

        // Example with width 2: step 0 has two walls and both are cleared, step 1 has one wall
        // which is cleared, step 2 has none, so the count equals the width and the loop stops.
        do
        {
            destroyedPassageCount = 0;
            
            for (int j = 0; j < corridorLineWidth; j++)
            {
                var tilePos = bottomLeft + (Vector3Int)passageTiles[diggingIndex + j] + (corridorDir * corridorLength);

                if (wall.GetTile(tilePos) != null)
                {
                    SetWallTile(tilePos, null);
                    SetGroundTile(tilePos, defaultGroundTile);
                }
                else
                {
                    destroyedPassageCount++;
                }
            }

            corridorLength++;
        } while (destroyedPassageCount != corridorLineWidth);
    }

    /// <summary>
    /// One open passage: the cell that owns it, the side it faces (0 to 3), its passage index
    /// within the owning room's mask, and whether a road opened it.
    /// </summary>
    private class PassageData
    {
        public Vector2Int pos;
        public int dir;
        public int passageIndex;
        public bool isFromRoad;
    }

    /// <summary>
    /// One way to attach a preset: the passage used, its cell offset inside the preset, the
    /// preset's size in cells, its full passage mask and its purpose. Several PresetData can share
    /// one metadata, one per passage.
    /// </summary>
    private class PresetData
    {
        public Vector2Int size;
        public Vector2Int offset;
        public TestRoomMetadata metadata;
        public int passage;
        public int passageIndex;
        public ERoomPurpose purpose;

        public PresetData(int passageIndex, Vector2Int size, Vector2Int offset, int passage, ERoomPurpose purpose,
            TestRoomMetadata metadata)
        {
            this.passageIndex = passageIndex;
            this.size = size;
            this.offset = offset;
            this.passage = passage;
            this.purpose = purpose;
            this.metadata = metadata;
        }
    }

    /// <summary>
    /// Inspector entry pairing a preset tag with the roomLevel whose passages may receive presets
    /// carrying that tag.
    /// </summary>
    [Serializable]
    public struct TagData
    {
        public string tag;
        public int targetLevel;
    }
}
