/*
 * Builds a floor whose layout is placed entirely by hand in the scene. GenerateInner walks the
 * props list once to hand out seeded random ids, collect spawn points, searchable props, doors,
 * traps and enemy spawners, and trigger reward spawns. On the server it then derives stage scaling
 * and a monster spawn pool from the dungeon's floor data and fills each battle zone with randomly
 * drawn phases. After a yielded frame it rasterizes the bounds against the tile physics layer at
 * one texel per unit, spawns the props listed in spawnPropOnLoad, and, if enabled, turns the
 * raster into a HUD map outline. OnStartServer and GenerateInner draw ids from the same seed in
 * the same prop order, and the HUD texture is destroyed with the generator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using XNode;

public class FullyDesignedFloorGenerator : FloorGenerator
{
    [Header("Props")]
    public List<GameObject> props = new List<GameObject>();

    /// <summary>
    /// Filled in GenerateInner, and each spawner in it is then given all the traps and doors
    /// collected from the props.
    /// </summary>
    private List<RandomEnemyPhaseSpawner> randomEnemySpawners = new List<RandomEnemyPhaseSpawner>();

    private List<ITrap> traps = new List<ITrap>();

    private List<RoomDoor> roomDoors = new List<RoomDoor>();

    /// <summary>
    /// A hand-made map drawing. When it is set, GenerateMapUIInner moves it into the map UI and its
    /// scaled size becomes the map's size.
    /// </summary>
    [Header("Map")] public RectTransform mapObject;
    public GameObject mapDefaultSelectable;
    public Vector2 mapOffset = Vector2.zero;

    /// <summary>
    /// These bounds are relative to the generator's position. They drive Size, Center, the camera
    /// limits, the gizmo box and the raster grid.
    /// </summary>
    [Header("Size")] public Vector2 bottomLeft = new Vector2(-10, -10);
    public Vector2 topRight = new Vector2(10, 10);
    public float mapScale = 3;

    /// <summary>
    /// When the map UI is built, each icon is positioned from its paired teleport point.
    /// </summary>
    public List<MapTeleportConnection> mapTeleportConnections = new List<MapTeleportConnection>();

    [Serializable]
    public class MapTeleportConnection
    {
        public UI_ClickToTeleport icon;
        public TeleportPoint point;
    }

    /// <summary>
    /// Textures this generator owns. OnDestroy destroys each one that is still alive and then
    /// empties the list.
    /// </summary>
    public List<Texture2D> managedTextures = new List<Texture2D>();

    [Header("HUD Map")] public bool generateHUDMap;
    private List<HUDMapData> hudMap = new List<HUDMapData>();

    [Header("Spawn")]
    public string[] mainEnemyFactions = new string[0];
    /// <summary>
    /// Battle zones draw their phases from this pool. On the server it is replaced with
    /// stage-generated data when the floor's stage is found; otherwise the serialized value is
    /// kept.
    /// </summary>
    public MonsterSpawnPhases[] monsterSpawnPool = new MonsterSpawnPhases[0];

    [Header("Spawn Prop")]
    [TextArea]
    public string spawnPropOnLoad = "";

    /// <summary>
    /// Example: bottomLeft (-10,-10) and topRight (10,10) give a Size of (20,20) and a Center of
    /// (0,0).
    /// </summary>
    public override Vector2 Size => topRight - bottomLeft;

    public override Vector2 Center => (topRight + bottomLeft) / 2;

    public override Vector2 cameraBoundaryDownLeft => bottomLeft;

    public override Vector2 cameraBoundaryUpRight => topRight;

    protected override void OnDestroy()
    {
        base.OnDestroy();
        foreach (var tex in managedTextures)
        {
            // The Unity null check skips textures that were already destroyed.
            if (tex) Destroy(tex);
        }

        managedTextures.Clear();
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.DrawLine(new Vector3(bottomLeft.x, bottomLeft.y) + transform.position,
            new Vector3(bottomLeft.x, topRight.y) + transform.position);
        Gizmos.DrawLine(new Vector3(topRight.x, bottomLeft.y) + transform.position,
            new Vector3(topRight.x, topRight.y) + transform.position);
        Gizmos.DrawLine(new Vector3(bottomLeft.x, topRight.y) + transform.position,
            new Vector3(topRight.x, topRight.y) + transform.position);
        Gizmos.DrawLine(new Vector3(bottomLeft.x, bottomLeft.y) + transform.position,
            new Vector3(topRight.x, bottomLeft.y) + transform.position);
    }

    /// <summary>
    /// A boss spawner spawns its boss in its own OnStartServer, which runs right after this one and
    /// before GenerateInner, so the server hands it the id GenerateInner draws for it here.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        // A number is drawn for every IRandomID component, not only for boss spawners. This keeps
        // the sequence in step with GenerateInner, so the boss spawner's id matches the one it
        // gets there.
        var rand = new System.Random(seed);
        foreach (var prop in props)
        {
            foreach (var component in prop.GetComponents<IRandomID>())
            {
                var id = rand.Next();
                if (component is BossSpawner)
                {
                    component.SetRandomID(id);
                }
            }
        }
    }

    protected override IEnumerator GenerateInner()
    {
        // rand supplies the component ids and, later, the battle zone phase picks, so adding or
        // removing an IRandomID component changes which phases are chosen. rand2 is a second
        // stream from the same seed used only for rewards, so reward draws don't shift with the id
        // count.
        var rand = new System.Random(seed);
        var rand2 = new System.Random(seed);
        foreach (var prop in props)
        {
            foreach (var component in prop.GetComponents<IRandomID>())
            {
                component.SetRandomID(rand.Next());
            }

            if (prop.TryGetComponent<AreaSpawnPointProp>(out var point))
            {
                spawnPoints.Add(point);
            }

            if (prop.TryGetComponent<PropIdentification>(out var identification))
            {
                // If two props share an identification id, the later prop overwrites the earlier
                // one.
                searchableProps[identification.id] = identification.gameObject;
            }

            if (prop.TryGetComponent<NodeBasedRewardSpawner>(out var rewardSpawner))
            {
                rewardSpawner.SpawnReward(this, rand2);
            }

            if (prop.TryGetComponent<IFloorProp>(out var iprop)) 
                iprop.SetFloorGeneratorServer(this);

            if (prop.TryGetComponent(out RoomDoor roomDoor))
            {
                roomDoors.Add(roomDoor);
            }
            if (prop.TryGetComponent(out RandomEnemyPhaseSpawner randomEnemySpawner))
            {
                randomEnemySpawners.Add(randomEnemySpawner);
            }
            if (prop.TryGetComponent(out ITrap trap))
            {
                traps.Add(trap);
            }
        }

        // The merchant type is applied only when it is positive and only when the spawner waits
        // for SetRandomID before it spawns.
        if (DungeonManager.Instance.generatedFloors.TryGetValue(guid, out var floorData))
        {
            if (floorData.generateMerchantType > 0 && merchantSpawner && merchantSpawner.spawnTime == SocialAvatarSpawer.ESpawnTime.SetRandomID)
            {
                merchantSpawner.SetRandomID(floorData.generateMerchantType);
            }
        }

        if (randomEnemySpawners.Count > 0)
        {
            foreach (var sp in randomEnemySpawners)
            {
                if (traps.Count > 0)
                    sp.AddTraps(traps);
                if (roomDoors.Count > 0)
                    sp.AddDoors(roomDoors);
            }
        }

        if (isServer)
        {
            // These scaling values stay at zero, and the pool keeps its serialized value, when no
            // floor data or stage is found.
            int multilevel = 0;
            float addHP = 0;
            float addAtk = 0;
            int addDef = 0;
            if (DungeonManager.Instance.generatedFloors.TryGetValue(guid, out var floorData2))
            {
                var spawnLevelAmp = 0;
                // More players raise the spawn level: four or more add 2, two or three add 1, and
                // one adds 0. Example: difficulty 5 with four players requests level 7, or 8 under
                // DIFFICULTY_UP.
                if (PlayerSpawner.MultiplayerList.Count > 3)
                {
                    spawnLevelAmp += 2;
                }
                else if (PlayerSpawner.MultiplayerList.Count > 1)
                {
                    spawnLevelAmp += 1;
                }
                var stage = DungeonManager.Instance.FindStage(floorData2.stageName);
                if (stage)
                {
                    multilevel = stage.additionalEXP;
                    addHP = stage.additionalHP;
                    addAtk = stage.additionalATK;
                    int addLevel = DungeonManager.Instance.GetHardModeDefense(stage.name);
                    addDef = stage.additionalDEF + addLevel;
                    
                    if (currentHardBattleMode == "DIFFICULTY_UP")
                    {
                        monsterSpawnPool =
                            stage.GenerateMonsterSpawnData(floorData2.difficulty + spawnLevelAmp + 1, mainEnemyFactions);
                    }
                    else
                    {
                        monsterSpawnPool =
                            stage.GenerateMonsterSpawnData(floorData2.difficulty + spawnLevelAmp, mainEnemyFactions);
                    }
                }
                
            }

            int proliferateLevel = 0;
            if (DungeonManager.Instance)
            {
                // The PROLIFERATE level, or 0 when it is absent, is passed to each generated phase
                // along with the player count.
                proliferateLevel = DungeonManager.Instance.hardModeEnvironment.GetValueOrDefault("PROLIFERATE",0);
            }
            
            foreach (var prop in props)
            {
                if (prop.TryGetComponent<BattleZone>(out var zone))
                {
                    try
                    {
                        List<MonsterSpawnPhases> selectedPhases = new();
                        // Each of the zone's phaseCount phases comes from a separate GetRandom
                        // call on rand.
                        for (int i = 0; i < zone.phaseCount; i++)
                        {
                            selectedPhases.Add(monsterSpawnPool.GetRandom(rand).GeneratePhaseData(PlayerSpawner.MultiplayerList.Count,proliferateLevel));
                        }
                        zone.SetSpawnData(this, selectedPhases, currentHardBattleMode, multilevel, addHP, addAtk, addDef);
                    }
                    catch (Exception e)
                    {
                        // A failing zone is logged and skipped. The CommonEnemySpawner check on
                        // the same prop still runs.
                        Debug.LogError("Error setting spawn data for zone " + zone.name + ": " + e.Message);
                    }
                }
                if (prop.TryGetComponent<CommonEnemySpawner>(out var spawner))
                {
                    spawner.SetStage(multilevel, addHP, addAtk, addDef);
                }
            }

        }

        yield return null;

        // Float bounds are truncated to whole texels: bounds running from -10 to 10.5 give 20
        // columns.
        Vector2Int size = new((int)(topRight.x - bottomLeft.x), (int)(topRight.y - bottomLeft.y));
        Texture2D texture = new(size.x, size.y, TextureFormat.RGBA32, false, false);
        texture.filterMode = FilterMode.Point;
        // An entry is 1 where the cell centre overlaps a tile-layer collider and 0 otherwise. The
        // HUD pass below reads these values.
        int[][] pixels = new int[size.x][];
        for (int i = 0; i < size.x; i++)
        {
            pixels[i] = new int[size.y];
        }

        for (int x = 0; x < size.x; x++)
        {
            for (int y = 0; y < size.y; y++)
            {
                // Each cell is tested at its centre. With bottomLeft (-10,-10), cell (0,0) is
                // sampled at (-9.5,-9.5) plus the generator position.
                if (Physics2D.OverlapPoint(transform.position + (Vector3)(bottomLeft + new Vector2(x + 0.5f, y + 0.5f)),
                        CombatManager.TileLayerMask))
                {
                    pixels[x][y] = 1;
                }
                else
                {
                    pixels[x][y] = 0;
                    // Open cells get a dark translucent tint here; tile cells are coloured only in
                    // the HUD pass.
                    texture.SetPixel(x, y, new Color(0.1f, 0.1f, 0.25f, 0.6f));
                }
            }
        }

        try
        {
            // A separate stream, seeded with seed + 100000, gives the custom props their ids and
            // leaves rand and rand2 untouched.
            var customRand = new System.Random(seed + 100000);
            if (!string.IsNullOrWhiteSpace(spawnPropOnLoad))
            {
                foreach (var spawnProp in spawnPropOnLoad.Split("\n"))
                {
                    var spawn = spawnProp.Split(" ");
                    if (spawn.Length != 2) continue;

                    var propId = spawn[0];
                    var position = BratavexUtility.ParseToVector2(spawn[1]);
                    var p = PropDatabase.FindPropById(propId);
                    if (p != (UnityEngine.Object)null)
                    {
                        // The prop spawns at scale one with the next number from customRand. An
                        // unknown id draws no number.
                        CreateProp(
                            customRand.Next(),
                            p,
                            transform.position + (Vector3)position,
                            Vector3.one
                        );
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any exception stops the remaining lines and is logged, and generation carries on.
            Debug.LogError("Error spawning custom props: " + e.Message);
        }

        if (generateHUDMap)
        {
            for (int x = 0; x < size.x; x++)
            {
                for (int y = 0; y < size.y; y++)
                {
                    // Only tile cells are examined; open cells keep the tint set earlier.
                    if (pixels[x][y] != 1) continue;

                    // A tile cell is a border when any of its eight neighbours inside the grid is
                    // open. Neighbours off the grid don't count, so tiles along the bounds stay
                    // clear unless an open cell touches them.
                    bool shouldDrawBorder = false;
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dy = -1; dy <= 1; dy++)
                        {
                            if (dx == 0 && dy == 0) continue;

                            int nx = x + dx;
                            int ny = y + dy;

                            if (nx >= 0 && nx < size.x && ny >= 0 && ny < size.y)
                            {
                                if (pixels[nx][ny] != 1)
                                {
                                    shouldDrawBorder = true;
                                    // This break leaves only the dy loop; the check after that
                                    // loop leaves the dx loop.
                                    break;
                                }
                            }
                        }

                        if (shouldDrawBorder) break;
                    }

                    if (shouldDrawBorder)
                    {
                        texture.SetPixel(x, y, Color.white);
                    }
                    else
                    {
                        // Interior tiles are made transparent, so the HUD map shows just outlines
                        // over the tinted open area.
                        texture.SetPixel(x, y, Color.clear);
                    }
                }
            }

            // Apply uploads every SetPixel write. The texture is then added to managedTextures so
            // that OnDestroy destroys it.
            texture.Apply();
            managedTextures.Add(texture);
            // The bounds are moved into world space by adding the generator's position.
            var data = new HUDMapData()
            {
                name = name,
                bottomLeft = (Vector2)transform.position + bottomLeft,
                topRight = (Vector2)transform.position + topRight,
                sprite = texture
            };
            hudMap.Add(data);
        }
    }

    public override IEnumerable<HUDMapData> CreateHUDMapUI()
    {
        if (generateHUDMap)
        {
            return hudMap;
        }

        // Returns null rather than an empty sequence when the HUD map is disabled.
        return null;
    }

    protected override void GenerateMapUIInner(UI_Map mapTransform)
    {
        base.GenerateMapUIInner(mapTransform);
        // Without mapObject, only the base class's map setup runs.
        if (mapObject)
        {
            mapTransform.showPlayerCursor = false;
            mapObject.SetParent(mapTransform.contentsChild, false);
            mapObject.anchoredPosition = mapOffset;
            mapTransform.defaultSelectable = mapDefaultSelectable;
            // The map rectangle takes the drawing's scaled size: a sizeDelta of 400×300 at scale 2
            // gives 800×600.
            mapTransform.rectTransform.sizeDelta = new Vector2(mapObject.sizeDelta.x * mapObject.localScale.x,
                mapObject.sizeDelta.y * mapObject.localScale.y);
            foreach (var connection in mapTeleportConnections)
            {
                connection.icon.SetPosition(connection.point);
            }
        }
    }

    [Header("Reward Settings")] public bool anvilFirst;

    [Header("Node")]
    public GameObject floorNodePrefab;

    public override GameObject GetFloorNodePrefab(int randomSeed)
    {
        // The seed is ignored, and the same prefab is returned every time.
        return floorNodePrefab;
    }

    [Header("Merchant")]
    public SocialAvatarSpawer merchantSpawner;

    public override bool Weaved()
    {
        return true;
    }

}
