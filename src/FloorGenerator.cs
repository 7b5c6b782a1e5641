/*
 * Base for a networked floor that the server configures and each client builds locally. The server
 * calls Connect to copy a FloorData's settings into synced fields, and setting requestGeneration
 * makes each client run Generate once from Update. Generate runs the subclass's GenerateInner,
 * hides dialog props, builds the map and HUD map UI, then sets GenerateSuccess. On the server,
 * Update polls the quest objective counter raised by the AddQuestObjectiveProgress methods. Props
 * are spawned through CreateProp, which records them in the lookup lists that subclasses and other
 * systems read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Linq;
using FMODUnity;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Random = System.Random;

public abstract class FloorGenerator : NetworkBehaviour
{
    public bool hideQuest;
    
    /// <summary>
    /// Assigned only by Connect, so it stays null on clients that are not also the server;
    /// DataOnServer exposes it.
    /// </summary>
    private FloorData data;

    protected List<GameObject> allProps = new();
    protected List<CommonEnemySpawner> allEnemySpawners = new();
    protected List<BattleZone> allBattleZones = new();
    
    [SyncVar]
    public string guid = "";
    
    /// <summary>
    /// Filled by CreateProp from each prop's PropIdentification id; a later prop with the same id
    /// replaces the earlier entry.
    /// </summary>
    protected Dictionary<string, GameObject> searchableProps = new();
    
    public LocalizedString aName = new("Floor_AAA_Name");

    public bool isSafeFloor;
    public bool isTrainingFloor;
    
    public bool isCalPlayTimeFloor = true;

    [Header("Children")]
    public List<GameObject> floorRelatedNetworkObjects = new();
    public List<AreaSpawnPointProp> spawnPoints = new();

    [Header("Threat & Event")]
    [SyncVar] public int seed = -1;
    [SyncVar]
    public EFloorThreatType floorThreatType;
    [SyncVar]
    public EFloorMainEventType floorMainEventType = EFloorMainEventType.Unknown;
    [SyncVar]
    public string questBoardEventId = "";
    [SyncVar]
    public bool isAnvilFirstReward = false;
    [Header("Possible Hard Battle Types")]
    public string[] possibleHardBattleTypes = { "MORE_HP", "MORE_DMG" };
    [SyncVar]
    public string currentHardBattleMode = "";
    
    public bool rain;
    
    public bool fog;
    public bool fireSpark;
    
    [Header("View")]
    public bool multiplySunlight = true;
    public Color dayLigthColor = Color.gray;
    
    public Color cameraBackgroundColor = Color.black;
    public List<ScrollLayerData> layerDatas = new();
    public Sprite atmosphereSprite;
    
    public Color fogColor = Color.white;
    [Range(0f, 1f)]
    public float roomAmount = 0.1f;
    
    [Header("Music")]
    public EventReference bgmSoundEvent;
    public EventReference ambienceSoundEvent;
    
    [Header("Miniscript On Finalized")]
    [MiniscriptString] public string miniscriptOnFinalizedClientside = "";

    [Header("Special")]
    public Vector3 customGlobalCameraOffset = Vector3.zero;
    
    public UI_Map mapInstance;
    [Header("Map")]
    public bool generateMap = true;
    public readonly SyncDictionary<Vector2, bool> revealedAreas = new();
    /// <summary>
    /// Throttles the server's quest completion check in Update to once per 0.5 seconds of
    /// accumulated frame time.
    /// </summary>
    private Timer questObjectiveCheckTimer = new(0.5f);
    
    /// <summary>
    /// A copy of what CreateHUDMapUI returned, kept so DestroyHUDMapUI can remove exactly the rooms
    /// that were added to the viewer.
    /// </summary>
    [Header("HUD Map")]
    private List<HUDMapData> hudMaps;
    
    [Header("Camera Boundary")]
    public bool cameraBoundary;
    
    public abstract Vector2 Size { get; }
    public abstract Vector2 Center { get; }
    
    [Header("Quest")]
    [SyncVar]
    public int currentObjectiveCount = 0;
    [SyncVar]
    public bool isQuestObjectiveCompleted = false;
    [Header("매지맥")]
    [SyncVar]
    public int luckyType;
    
    [SyncVar]
    public bool requestGeneration = false;

    /// <summary>
    /// Setting through this property, rather than the field, goes through Mirror's sync var setter
    /// so the new value is sent to clients, where Update reacts to it.
    /// </summary>
    public bool NetworkrequestGeneration
    {
        get => requestGeneration;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref requestGeneration, 1024uL, null);
    }
    
    [SyncVar]
    public int pdType;
    [SyncVar]
    public int randomRoomCount = 0;
    
    #region Abstract
    protected abstract IEnumerator GenerateInner();
    
    public bool IsFloorFinalized
    {
        get;
        private set;
    }

    /// <summary>
    /// Has no reset here, so once set the flag stays true for the life of this object.
    /// </summary>
    public void SetFloorFinalized()
    {
        IsFloorFinalized = true;
    }
    #endregion
    
    /// <summary>
    /// Registry of live generators, added in Awake and removed in OnDestroy, which FindByGuid
    /// searches.
    /// </summary>
    public static List<FloorGenerator> FloorGenerators = new();

    /// <summary>
    /// Linear scan that skips entries Unity reports as destroyed and returns the first generator
    /// whose synced guid matches, or null.
    /// </summary>
    public static FloorGenerator FindByGuid(string guid)
    {
        foreach (var fg in FloorGenerators)
        {
            if (!fg) continue;
            if (fg.guid == guid)
            {
                return fg;
            }
        }

        return null;
    }

    public virtual bool ExplorationActivated => false;
    public FloorData DataOnServer => data;
    /// <summary>
    /// Guards Update so the Generate coroutine starts at most once per instance, even though
    /// requestGeneration stays true.
    /// </summary>
    public bool GenerateStart { get; private set; } = false;
    /// <summary>
    /// Set only at the end of Generate; the quest progress methods and the server quest check do
    /// nothing until it is true.
    /// </summary>
    public bool GenerateSuccess { get; private set; } = false; 

    #region Camera Boundary
    /// <summary>
    /// Defaults of plus and minus 9999 on both axes act as an effectively unbounded camera area
    /// unless a subclass overrides them.
    /// </summary>
    public virtual Vector2 cameraBoundaryUpRight => Vector2.one * 9999f;
    public virtual Vector2 cameraBoundaryDownLeft => Vector2.one * -9999f;
    #endregion
    
    protected virtual void Awake()
    {
        FloorGenerators.Add(this);
    }

    protected virtual void OnDestroy()
    {
        FloorGenerators.Remove(this);
    }

    protected virtual void Update()
    {
        // Runs on clients (including a host) the first frame the synced request flag is seen.
        if (isClient && requestGeneration && !GenerateStart)
        {
            GenerateStart = true;
            StartCoroutine(Generate());
        }

        if (isServer)
        {
            // The timer returns true once per elapsed interval, so the nested quest check runs at
            // most every 0.5 seconds.
            if (questObjectiveCheckTimer.Update(Time.deltaTime))
            {
                // Once isQuestObjectiveCompleted is set it is never cleared here, so the
                // environment update below happens at most once per floor.
                if (!isQuestObjectiveCompleted && GenerateSuccess)
                {
                    if (data != null && data.questBoardEventId != "")
                    {
                        // Quest events are only resolved for grassland town stages; for any other
                        // stage type the check does nothing.
                        var stage = DungeonManager.Instance.FindStage(data.stageName);
                        if (stage is StageEntity_GrasslandTown grasslandTownStage)
                        {
                            var questEvent = grasslandTownStage.nodeEvents.FirstOrDefault(e => e && (e.id == data.questBoardEventId));

                            if (questEvent)
                            {
                                // Compares the counter raised by the AddQuestObjectiveProgress
                                // methods against the event's target; for example a target of 3
                                // completes on the poll after the third increment.
                                if (currentObjectiveCount >= questEvent.targetObjectiveCount)
                                {
                                    isQuestObjectiveCompleted = true;
                                    Debug.Log("QuestObjectiveCompleted : " + data.questBoardEventId);
                                    
                                    if (!string.IsNullOrEmpty(grasslandTownStage.rebuildEnvironmentKey))
                                    {
                                        string rebuildEnvironmentKey = grasslandTownStage.rebuildEnvironmentKey;
                                        // A missing key counts as 0, so the first completion
                                        // writes 1.
                                        int rebuildEnvironmentValue = DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault(rebuildEnvironmentKey, 0);
                                        int rebuildEnvironmentNextValue = rebuildEnvironmentValue + 1;
                                        DungeonManager.Instance.dungeonEnvironment[rebuildEnvironmentKey] = rebuildEnvironmentNextValue;
                                        
                                        Debug.Log($"{rebuildEnvironmentKey} increased to {rebuildEnvironmentValue + 1}");
                                        
                                        // For example, a stored value of 2 becomes 3, and with
                                        // eventCountToClear of 3 the completion key is also set to
                                        // 1.
                                        if (!string.IsNullOrEmpty(grasslandTownStage.rebuildCompleteEnvironmentKey) && rebuildEnvironmentNextValue >= grasslandTownStage.eventCountToClear)
                                        {
                                            string rebuildCompleteEnvironmentKey = grasslandTownStage.rebuildCompleteEnvironmentKey;
                                            DungeonManager.Instance.dungeonEnvironment[rebuildCompleteEnvironmentKey] = 1;
                                            Debug.Log(rebuildCompleteEnvironmentKey + "(Rebuild Completed) set to 1");
                                        }
                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    protected virtual void OnDrawGizmos()
    {

    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        // Removes the client-only UI this floor added, so the map panel and HUD viewer do not keep
        // entries for a floor that is gone.
        DestroyMapUI();
        DestroyHUDMapUI();
    }
    
    [Server]
    public void AddQuestObjectiveProgress_BattleZoneClear()
    {
        if(!isQuestObjectiveCompleted && GenerateSuccess)
        {
            if (data != null && data.questBoardEventId != "")
            {
                var stage = DungeonManager.Instance.FindStage(data.stageName);
                if (stage is StageEntity_GrasslandTown grasslandTownStage)
                {
                    var questEvent = grasslandTownStage.nodeEvents.FirstOrDefault(e => e && (e.id == data.questBoardEventId));

                    if (questEvent)
                    {
                        if (questEvent.eventObjectiveType == GrasslandTownEventEntity.EEventObjectiveType.BattleZoneClear)
                        {
                            currentObjectiveCount += 1;
                            Debug.Log("AddQuestObjectiveProgress_BattleZoneClear : " + currentObjectiveCount);
                        }
                    }
                }
            }
        }
    }
    
    [Server]
    public void AddQuestObjectiveProgress_GatherQuestProp()
    {
        if(!isQuestObjectiveCompleted && GenerateSuccess)
        {
            if (data != null && data.questBoardEventId != "")
            {
                var stage = DungeonManager.Instance.FindStage(data.stageName);

                if (stage is StageEntity_GrasslandTown grasslandTownStage)
                {
                    var questEvent = grasslandTownStage.nodeEvents.FirstOrDefault(e => e && (e.id == data.questBoardEventId));

                    if (questEvent)
                    {
                        if (questEvent.eventObjectiveType == GrasslandTownEventEntity.EEventObjectiveType.GatherQuestProp)
                        {
                            currentObjectiveCount += 1;
                        }
                    }
                }
            }
        }
    }
    
    
    /// <summary>
    /// Returns null when no prop with that id was created through CreateProp.
    /// </summary>
    public GameObject SearchPropById(string id)
    {
        if (searchableProps.TryGetValue(id, out GameObject result))
        {
            return result;
        }
        return null;
    }

    public virtual GameObject GetFloorNodePrefab(int randomSeed)
    {
        return null;
    }

    /// <summary>
    /// Returns the first registered spawn point with a matching id, skipping destroyed entries, or
    /// null.
    /// </summary>
    public AreaSpawnPointProp FindSpawnPoint(string spawnPointId)
    {
        foreach (AreaSpawnPointProp spawnPoint in spawnPoints)
        {
            if (spawnPoint && spawnPoint.SpawnPointId == spawnPointId)
                return spawnPoint;
        }
        
        return null;
    }

    [Server]
    public void Connect(FloorData data, 
        int seed,
        int luckyType,
        int pdType,
        int randomRoomCount)
    {
        this.data = data;

        guid = data.guid;
        
        floorMainEventType = data.mainEventType;
        floorThreatType = data.threatType;
        questBoardEventId = data.questBoardEventId;
        isAnvilFirstReward = data.isAnvilFirstReward;
        
        this.seed = seed;
        this.luckyType = luckyType;
        
        
        this.pdType = pdType;
        this.randomRoomCount = randomRoomCount;

          
        if (luckyType > 0)
        {
            Debug.Log("Lucky 방 생성 :" + luckyType);
        }
        
        currentHardBattleMode = data.disturbance;
    }

    /// <summary>
    /// Client-side build sequence; it waits 0.2 seconds before calling the subclass generator, then
    /// post-processes what it created.
    /// </summary>
    public IEnumerator Generate()
    {
        yield return new WaitForSeconds(0.2f);
        yield return GenerateInner();
        yield return null;
        
        // Seeded from the synced seed, so runs with the same seed and the same prop order keep the
        // same dialog prop in each group.
        var rng = new Random(seed);
        
        // Props that cannot be viewed are hidden; in each named group only one viewable prop
        // survives.
        foreach (var groupKeyValue in DialogProp.dialogPropGroup)
        {
            if (groupKeyValue.Value.Count > 0)
            {
                List<DialogProp> propsToViewed = new List<DialogProp>();
                foreach (var prop in groupKeyValue.Value)
                {
                    if (prop.CanBeViewed())
                    {
                        propsToViewed.Add(prop);
                    }
                    else
                    {
                        prop.gameObject.SetActive(false);
                    }
                }

                // Props in the NoneGroup key are exempt from the one-per-group rule and all stay
                // active if viewable.
                if (groupKeyValue.Key != "NoneGroup")
                {
                    
                    
                    propsToViewed.Shuffle(rng);
                
                    // Starting at index 1 keeps only the first shuffled prop; for example three
                    // viewable props leave one active and hide two.
                    for (int n = 1; n < propsToViewed.Count; n++)
                    {
                        propsToViewed[n].gameObject.SetActive(false);
                    }
                }
            }
        }
        
        CreateMapUI();

        yield return null;

        // The override is called again for the copy below, so it should return equivalent data on
        // both calls.
        if (CreateHUDMapUI() != null)
        {
            this.hudMaps = new List<HUDMapData>(CreateHUDMapUI());
            if (UIManager.Instance)
            {
                var viewer = UIManager.Instance.GetElement<UI_HUDMapViewer>();
                if (viewer)
                {
                    viewer.AddRoom(this.hudMaps);
                }
            }
        }

        // Set before notifying the mod API, so listeners can already see the floor as generated.
        GenerateSuccess = true;
        BratavexModAPI.NotifyFloorAllocatedClientside(guid, name, this);
    }

    /// <summary>
    /// Does nothing when map generation is off, no UI manager exists or it has no map panel.
    /// </summary>
    public void CreateMapUI()
    {
        if (!generateMap)
        {
            return;
        }
        
        if (UIManager.Instance)
        {
            var mapPanel = UIManager.Instance.GetElement<UI_MapPanel>();
            if (mapPanel)
            {
                // The UI_Map is registered with the panel under this floor's guid before the
                // subclass fills it in GenerateMapUIInner.
                var mapObject = new GameObject("Map : " + name, typeof(RectTransform));
                mapInstance = mapObject.AddComponent<UI_Map>();
                
                mapPanel.AddMap(guid, mapInstance);
                
                mapInstance.rectTransform.anchoredPosition = Vector2.zero;
                
                GenerateMapUIInner(mapInstance);
            }
        }
    }

    /// <summary>
    /// Clearing the reference afterwards makes a second call a no-op.
    /// </summary>
    public void DestroyMapUI()
    {
        if (mapInstance)
        {
            Object.Destroy(mapInstance.gameObject);
            mapInstance = null;
        }
    }

    protected virtual void GenerateMapUIInner(UI_Map mapTransform)
    {
        
    }

    public virtual IEnumerable<HUDMapData> CreateHUDMapUI()
    {
        return null;
    }

    /// <summary>
    /// Only acts if Generate stored HUD rooms; the list is cleared and dropped so a repeated call
    /// does nothing.
    /// </summary>
    public void DestroyHUDMapUI()
    {
        if (this.hudMaps != null)
        {
            if (UIManager.Instance)
            {
                var viewer = UIManager.Instance.GetElement<UI_HUDMapViewer>();
                if (viewer)
                {
                    viewer.RemoveRoom(this.hudMaps);
                }
            }

            this.hudMaps.Clear();
            this.hudMaps = null;
        }
    }

    /// <summary>
    /// Spawns one prop instance and wires it into this floor's registries; it returns null when the
    /// spawn condition rejects it, when a networked prefab is requested without an active server,
    /// or on any exception.
    /// </summary>
    public GameObject CreateProp(
        // in call
        int randomID, PropEntity prop,
        Vector3 position, Vector3 localScale,
        // optional
        XElement options = null,
        NetworkConnectionToClient owner = null)
    {
        try
        {
            if (options != null)
            {
                try
                {
                    // An optional Miniscript in the options XML can veto the spawn by setting a
                    // global mustSpawn to false; if it leaves mustSpawn unset the prop spawns.
                    string script = options.Element("propSpawnConditionMiniscript")?.Value;
                    if (!string.IsNullOrWhiteSpace(script))
                    {
                        var r = MiniscriptUtility.RunScript(script);
                        var m = r.GetGlobalValue("mustSpawn");
                        if (m != null)
                        {
                            if (!m.BoolValue())
                            {
                                return null;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing condition script is logged and the prop is still spawned.
                    Debug.LogError($"Error running mustSpawnMiniScript: {e}");
                }
            }
            // A prefab with a NetworkIdentity must be created by the server and spawned over the
            // network; a missing prefab counts as not networked and later makes Instantiate throw,
            // which the outer catch turns into null.
            bool prefabNetworked = prop.propPrefab && prop.propPrefab.TryGetComponent<NetworkIdentity>(out var ni);
            if (prefabNetworked)
            {
                if (!NetworkServer.active)
                    return null;
            }
            var spawnedProp = prefabNetworked
                ? Instantiate(prop.propPrefab, position, Quaternion.identity)
                : Instantiate(prop.propPrefab, position, Quaternion.identity, transform); // 포지션 값을 적용하기위해, 부모의 스케일에 영향이 줄 수 있으나, 다음 코드에서 다시 재설정하므로 무관함.

            if (spawnedProp.TryGetComponent<BreakableProp>(out var bp))
            {
                bp.propType = prop.type;
            }

            // Applied after instantiation, so the given scale holds regardless of any parent
            // scaling.
            spawnedProp.transform.localScale = localScale;

            // Every IRandomID component on the root receives the same id, and every IXml component
            // imports the options when options are given.
            foreach (var irid in spawnedProp.GetComponents<IRandomID>())
            {
                irid.SetRandomID(randomID);
            }

            var iXmls = spawnedProp.GetComponents<IXml>();
                
            if (options != null)
            {
                foreach(var iXml in iXmls)
                {
                    iXml.Import(options);
                }
            }

            // Registration order matters to later lookups: searchable ids, spawn points, enemy
            // spawners and battle zones are all collected here.
            allProps.Add(spawnedProp);
            if (spawnedProp.TryGetComponent<PropIdentification>(out var propId))
            {
                searchableProps[propId.id] = propId.gameObject;
            }

            if (spawnedProp.TryGetComponent<AreaSpawnPointProp>(out var areaSpawnPoint))
            {
                spawnPoints.Add(areaSpawnPoint);
            }
            
            if (spawnedProp.TryGetComponent<CommonEnemySpawner>(out var rs))
            {
                allEnemySpawners.Add(rs);
            }

            if (spawnedProp.TryGetComponent<BossSpawner>(out var bossSpawner))
            {
                bossSpawner.parent = this;
            }
            
            if (spawnedProp.TryGetComponent<EnemySpawner>(out var es))
            {
                es.parent = this;
            }

            if (spawnedProp.TryGetComponent<IFloorProp>(out var floorEvent))
            {
                floorEvent.SetFloorGeneratorServer(this);
            }

            if (spawnedProp.TryGetComponent<BattleZone>(out var battleZone))
            {
                allBattleZones.Add(battleZone);
            }

            // Networked props are spawned, with the given owner if any, and tracked in
            // floorRelatedNetworkObjects.
            if (prefabNetworked)
            {
                if (owner != null)
                {
                    NetworkServer.Spawn(spawnedProp, owner);
                }
                else
                {
                    NetworkServer.Spawn(spawnedProp);
                }

                floorRelatedNetworkObjects.Add(spawnedProp);
            }
            return spawnedProp;
        }
        catch (Exception e)
        {
            // Only the exception message is logged here, unlike the condition script handler,
            // which logs the full exception.
            Debug.LogError($"Error creating prop: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// A networked prop is destroyed through Mirror only when the local player is the server; on a
    /// pure client the call leaves it in place, while plain objects are destroyed locally.
    /// </summary>
    public void DestroyProp(GameObject prop)
    {
        if (prop.TryGetComponent<NetworkIdentity>(out var ni))
        {
            if (NetworkPlayer.Self && NetworkPlayer.Self.isServer)
            {
                NetworkServer.Destroy(prop);
            }
        }
        else
        {
            Destroy(prop);
        }
    }
}
