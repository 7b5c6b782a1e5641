/*
 * Builds the floor graph for one dungeon stage from a seed and returns it as a flat FloorData
 * array: a first floor, one column of choice nodes per configured step, then hidden essential
 * floors. GenerateStage first sorts the prefab arrays into lookup tables by threat and event type.
 * It then fills each step by drawing node types from that step's pool. Later passes overwrite
 * fields on nodes already made: Unknown nodes receive events, then merchants, secret rooms, a mini
 * boss, path links and a traveler are assigned. Shared lists such as steppedList, everyExplorable
 * and unknownNodes carry nodes from one pass to the next, so the pass order matters. Layout draws
 * repeat for the same seed, players, save data and dungeon environment; only the guids differ
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

/// <summary>
/// A stage asset created from Unity's asset menu under Dungeon; GenerateStage reads the inspector
/// fields below.
/// </summary>
[CreateAssetMenu(fileName = "New Choice Stage", menuName = "Dungeon/Stage-Choice")]
public class StageEntity_Choice : StageEntity
{
    /// <summary>
    /// Settings for one column of choices; steps[z] produces the nodes with nodeProgress z + 1.
    /// </summary>
    [Serializable]
    public class EachStep
    {
        /// <summary>
        /// When true, the merchant pass draws one node of this step and makes it a merchant if that
        /// node allows it.
        /// </summary>
        public bool includeMerchant;
        /// <summary>
        /// Only nodes from steps with this flag go into assetList, the pool from which the single
        /// traveler node is drawn.
        /// </summary>
        public bool allowTravelersEncounter = true;
        /// <summary>
        /// choiceMin and choiceMax are both inclusive because the draw uses choiceMax + 1; 1 and 3
        /// give 1, 2 or 3 nodes, later capped at the pool size.
        /// </summary>
        public int choiceMin = 1;
        public int choiceMax = 3;
        /// <summary>
        /// Node types always placed in the step's pool; each entry with Boss threat is repeated
        /// once per boss count computed for the step.
        /// </summary>
        public EFloorNodeType[] matchEvents = new EFloorNodeType[0];
        /// <summary>
        /// One threat is drawn from this array for each entry of possibleMainEvents that survives
        /// the unlock filters.
        /// </summary>
        public EFloorThreatType[] possibleThreats = new EFloorThreatType[1];
        /// <summary>
        /// Events turned into non-fixed pool entries; Unknown entries become essential, so they are
        /// drawn before normal entries.
        /// </summary>
        public EFloorMainEventType[] possibleMainEvents = new EFloorMainEventType[1];
    }
    /// <summary>
    /// One pool entry, a threat and event pair. fixedPool takes the prefab from
    /// fixedEventFloorPrefabs (or the boss list) instead of the random-by-threat list; essential
    /// entries are drawn before normal ones when a step is filled.
    /// </summary>
    [Serializable]
    public struct EFloorNodeType
    {
        public EFloorThreatType threat;
        public EFloorMainEventType ev;
        public bool fixedPool;
        public bool essential;
    }
    /// <summary>
    /// One of these strings is drawn with disturbanceRand for each HardBattle node and stored in
    /// its disturbance field.
    /// </summary>
    [Header("Disturbances")] 
    public string[] disturbanceList = new string[] { "MORE_HP", "MORE_DMG","DYNAMITE","DIFFICULTY_UP","SUPERARMOR"};

    /// <summary>
    /// Candidates given at most once each to Unknown nodes; a candidate whose unlock check fails is
    /// dropped for that stage.
    /// </summary>
    [Header("Unknown = Random")]
    public EFloorMainEventType[] unknownUniqueEvents = new[] { EFloorMainEventType.Miracle, EFloorMainEventType.Anvil };
    /// <summary>
    /// Repeatable events for Unknown nodes left after unique candidates run out; filtered by tablet
    /// and dice ownership into adjustedNormalEvents.
    /// </summary>
    public EFloorMainEventType[] unknownNormalEvents = new[] { EFloorMainEventType.Money, EFloorMainEventType.EXP };

    [Header("아무 스텝중 한곳에 붙는 고정 노드")]
    public EFloorNodeType[] absoluteNodes = new EFloorNodeType[0];

    [Header("Step")]
    public EachStep[] steps = new EachStep[1];
    public float distanceBetweenSteps = 90;
    /// <summary>
    /// Difficulty of the last step; see the interpolation in the step loop.
    /// </summary>
    public int lastDifficulty = 6;

    [Header("Floor prefabs")]
    public GameObject[] randomEventFloorPrefabs = new GameObject[0];
    /// <summary>
    /// Prefabs for fixedPool nodes, bucketed by threat and event; those with Boss threat also go
    /// into the per-call boss list.
    /// </summary>
    public GameObject[] fixedEventFloorPrefabs = new GameObject[0];
    /// <summary>
    /// Each entry adds one hidden floor with nodeProgress -1 after all other floors.
    /// </summary>
    public FloorGenerator[] essentialFloorPrefabs = new FloorGenerator[0];
    /// <summary>
    /// Replacement prefabs for Unknown nodes that received a unique event, grouped by their main
    /// event type.
    /// </summary>
    public FloorGenerator[] uniqueFloorPrefabs = new FloorGenerator[0];

    [Header("Mini Boss Node (before chapter 3)")]
    public bool createMiniBossNode = true;
    public GameObject[] minibossFloorPrefabs = new GameObject[0];

    [Header("Difficulty (0 ~ 20)")]
    public int firstDifficulty;
    
    [Header("Battle Zone Floor")] 
    public float battleZoneFloorChance;

    /// <summary>
    /// Output order is the first floor, then step nodes in creation order, then essential floors;
    /// globalX numbers them in that order from 0 and all share globalY = stageOrder.
    /// bossGenerateParameter is scanned as a comma-separated list for an "ALL" token,
    /// hardModeAllBoss adds bosses to boss steps, and enhancedDisturbance turns every non-fixed
    /// Battle node into HardBattle.
    /// </summary>
    public override FloorData[] GenerateStage(DungeonManager dungeon, int seed, int stageOrder, bool createMiracle, bool createAnvil, bool enhancedDisturbance, string bossGenerateParameter, int hardModeAllBoss)
    {
        //어떤 길의 시작점이 될 수 있는 것들
        List<FloorData> everyExplorable = new();
        
        //어떤 길의 끝정점이 될 수 있는 것들
        List<FloorData> everyEndExplorable = new();
        
        // Every enum value is given a list (possibly empty), so lookups by threat or by threat and
        // event find a key.
        Dictionary<EFloorThreatType, List<FloorGenerator>> randomFloorList = new();
        Dictionary<EFloorThreatType, Dictionary<EFloorMainEventType,List<FloorGenerator>>> fixedFloorList = new();

        List<FloorGenerator> fixedBossList;
        
        foreach (EFloorThreatType threat in Enum.GetValues(typeof(EFloorThreatType)))
        {
            randomFloorList[threat] = new List<FloorGenerator>();
            fixedFloorList[threat] = new Dictionary<EFloorMainEventType, List<FloorGenerator>>();
            foreach (EFloorMainEventType ev in Enum.GetValues(typeof(EFloorMainEventType)))
            {
                fixedFloorList[threat][ev] = new List<FloorGenerator>();
            }
        }

        // Built fresh on each call, so removing used bosses from it keeps a fixed boss from
        // appearing twice in one stage while the asset's arrays stay unchanged.
        fixedBossList = new List<FloorGenerator>();

        foreach (var ef in randomEventFloorPrefabs)
        {
            var fg = ef.GetComponent<FloorGenerator>();
            randomFloorList[fg.floorThreatType].Add(fg);
        }
        
        foreach (var ef in fixedEventFloorPrefabs)
        {
            var fg = ef.GetComponent<FloorGenerator>();
            fixedFloorList[fg.floorThreatType][fg.floorMainEventType].Add(fg);

            if (fg.floorThreatType == EFloorThreatType.Boss)
            {
                fixedBossList.Add(fg);
            }
        }
        
        // Running index over every FloorData made in this call, post-incremented at each creation.
        int globalX = 0;

        // These five generators share one seed and so produce identical sequences; their results
        // differ only because each pass draws from its own generator a different number of times.
        var seedRand = new System.Random(seed);   //전체 seed
        var wayRand = new System.Random(seed); //길 생성(fixed)
        var nodeAssignRand = new System.Random(seed); //이벤트 배정(fixed)
        var floorSeedRand = new System.Random(seed);
        var disturbanceRand = new System.Random(seed);

        // Offset seeds give these generators sequences distinct from those above.
        System.Random floorNormalRand = new System.Random(seed + 10);
        var floorUniqueRand = new System.Random(seed + 20);

        List<FloorData> assetList = new();

        // The step-0 entry built from firstFloor with firstDifficulty and no disturbance; it takes
        // globalX 0 and the first floorSeedRand value.
        FloorData firstFloorData = new FloorData
        {
            guid = Guid.NewGuid().ToString(),
            name = firstFloor.name,
            stageName = name,
            seed = floorSeedRand.Next(),
            globalY = stageOrder,
            globalX = globalX++,
            nodeProgress = 0,
            prefabAssetId = firstFloor.GetComponent<NetworkIdentity>().assetId,
            hasTraveler = false,
            difficulty = firstDifficulty,
            mainEventType = firstFloor.floorMainEventType,
            threatType = firstFloor.floorThreatType,
            disturbance = "",
        };

        List<FloorData> dataList = new()
        {
            firstFloorData,
        };
        
        // Unlock flags: true if any player in PlayerSpawner.MultiplayerList has a positive TABLET
        // stat or positive maxRerollDice. With no players both stay false and the gated events are
        // filtered out everywhere.
        var existTablet = false;
        var existDice = false;
        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            existTablet = existTablet || spawner.PlayerAvatar.GetCustomStat(ECustomStat.TABLET) > 0;
            if (spawner.PlayerAvatar.maxRerollDice > 0)
            {
                existDice = true;
            }
        }


        #region global node pool t=0

        // not expensive events
        List<EFloorMainEventType> adjustedNormalEvents = new();
        // Enchant and StoneTablet are kept only with existTablet, Dice only with existDice; other
        // events pass. Unlike the per-step filter, Sapphire is not gated here.
        foreach (var evType in unknownNormalEvents)
        {
            if (evType == EFloorMainEventType.Enchant || evType == EFloorMainEventType.StoneTablet)
            {
                if (existTablet == false)
                {
                    Debug.Log($"표준 이벤트 조정 : 석판&인챈트 노드는 첫번째 죽음 컷씬 이후 나와야 하므로 넘어감");
                    continue;
                }
            }
            else if (evType == EFloorMainEventType.Dice)
            {
                if (existDice == false)
                {
                    Debug.Log($"표준 이벤트 조정 : 주사위 노드는 리롤 운명각인 이후 나와야 하므로 넘어감");
                    continue;
                }
            }
            adjustedNormalEvents.Add(evType);
        }

        //한번만 붙는 이벤트들 (리롤각인, 앤빌 등) : 각 이벤트타입에 대해서, 이벤트타입 === 층prefab의 floorEventType
        //EFloorMainEventType => List<FloorData>
        Dictionary<EFloorMainEventType, List<FloorGenerator>> unknownEventUniqueData = new();


        // An event type with no unique prefab gets no key, so an Unknown node given that type
        // keeps its original prefab in the swap pass.
        foreach (FloorGenerator uniquePrefab in uniqueFloorPrefabs)
        {
            if (unknownEventUniqueData.ContainsKey(uniquePrefab.floorMainEventType) == false)
            {
                unknownEventUniqueData[uniquePrefab.floorMainEventType] = new();
            }
            
            unknownEventUniqueData[uniquePrefab.floorMainEventType].Add(uniquePrefab);
        }
        #endregion
        
        #region setup steps
        //Global Unique Node Randomize를 위한 선행작업 , 확정패스된 모든 FloorData를 고정 패스bool값에 따라서 Map이 정렬해서 갖고있게 한다.
        List<FloorData> unknownNodes = new();
        // Only Unknown nodes that received a unique event are added here; only these can have
        // their prefab swapped.
        List<FloorData> unknownFinishedNodes = new();
        
        // steppedList[0] holds the first floor and steppedList[z + 1] the nodes of steps[z]; the
        // merchant, normal-event and path passes all index it this way.
        List<FloorData>[] steppedList = new List<FloorData>[steps.Length+1];
        for (int i = 0; i < steppedList.Length; i++)
        {
            steppedList[i] = new List<FloorData>();
        }

        steppedList[0].Add(firstFloorData);

        for (var z = 0; z < steps.Length; z++)
        {
            Debug.Log("Create Step : " + z);

            // Set when any match event of the step has Boss threat; only then do the boss count
            // parameters apply.
            bool involveBossDanger = false;
            for (int j = 0; j < steps[z].matchEvents.Length; j++)
            {
                if (steps[z].matchEvents[j].threat == EFloorThreatType.Boss)
                {
                    involveBossDanger = true;
                    break;
                }
            }

            // Linear interpolation from firstDifficulty + 1 at the first step to lastDifficulty at
            // the last, with the divisor held at 1 or more so a single step gets ratio 0. With
            // firstDifficulty 0, lastDifficulty 6 and four steps the divisor is 3, giving 1, 3, 5
            // and 6.
            int optimalDifficulty = steps.Length - 1;
            if (optimalDifficulty <= 0)
            {
                optimalDifficulty = 1;
            }
            var ratio = z / ((float)optimalDifficulty);
            var difficulty = Mathf.CeilToInt((lastDifficulty-1 - firstDifficulty) * (ratio) + firstDifficulty) + 1;
            
            int currentFloorChoice = seedRand.Next(steps[z].choiceMin, steps[z].choiceMax + 1); // 선택지

            // Copies each Boss match event gets; stays 1 on steps without a boss.
            var currentAllChoices = 1;

            var isAllParameterTrue = false;
            if (involveBossDanger)
            {
                // Only an exact "ALL" token between commas counts.
                var booleans = bossGenerateParameter.Split(',');
                foreach (string value in booleans)
                {
                    if (value == "ALL")
                    {
                        isAllParameterTrue = true;
                    }
                }

                // Extra bosses are capped at the fixed boss count: 2 extra with 5 bosses available
                // gives 3. An ALL token then overrides this with the full count.
                if (hardModeAllBoss > 0)
                {
                    currentAllChoices += hardModeAllBoss;
                    if (currentAllChoices > fixedBossList.Count)
                    {
                        currentAllChoices = fixedBossList.Count;
                    }
                }

                if (isAllParameterTrue)
                {
                    currentAllChoices = fixedBossList.Count;
                }
                // Extra bosses add choices instead of replacing them: a draw of 2 with 3 bosses
                // becomes 4.
                if (currentAllChoices > 1)
                {
                    currentFloorChoice--;
                    currentFloorChoice += currentAllChoices;
                    Debug.Log("보스 스텝 선택지 조정 : 보스 스텝 선택지에서 추가 보스를 등장시킴 : bossCount=" + currentAllChoices);
                }
            }

            // Per-step filter with the same tablet and dice gates as above, plus Sapphire is
            // dropped when createMiracle is false.
            var evRandomStatic = new List<EFloorMainEventType>();
            foreach (var eV in steps[z].possibleMainEvents)
            {
                if (eV == EFloorMainEventType.Enchant || eV == EFloorMainEventType.StoneTablet)
                {
                    if (existTablet == false)
                    {
                        Debug.Log($"랜덤 이벤트 제거 : 석판&인챈트 노드는 운명각인 이후 나와야 하므로 넘어감");
                        continue;
                    }
                }
                else if (eV == EFloorMainEventType.Dice)
                {
                    if (existDice == false)
                    {
                        Debug.Log($"랜덤 이벤트 제거 : 주사위 노드는 리롤 운명각인 이후 나와야 하므로 넘어감");
                        continue;
                    }
                }
                else if (eV == EFloorMainEventType.Sapphire)
                {
                    if (createMiracle == false)
                    {
                        Debug.Log($"랜덤 이벤트 제거 : 기적 노드가 없으면 사파이어 노드도 생성 안됨");
                        continue;
                    }
                }
                
                evRandomStatic.Add(eV);
            }

            // The pool holds match events first (Boss ones repeated), then one non-fixed entry per
            // surviving random event with a threat drawn from possibleThreats; entries are later
            // taken without replacement, so duplicates in the configuration become separate nodes.
            var evInputMerged = new List<EFloorNodeType>();
            foreach (var ev in steps[z].matchEvents)
            {
                if (ev.threat == EFloorThreatType.Boss)
                {
                    //보스라면 다중으로 확장해준다.
                    for (int i = 0; i < currentAllChoices; i++)
                    {
                        evInputMerged.Add(ev);
                    }
                }
                else
                {
                    evInputMerged.Add(ev);
                }
            }

            //몬스터가 적힌 방들
            foreach (var ev in evRandomStatic)
            {
                evInputMerged.Add(new EFloorNodeType
                {
                    ev = ev,
                    threat = ArrayExtensions.GetRandom(steps[z].possibleThreats, seedRand),
                    fixedPool = false,
                    essential = ev == EFloorMainEventType.Unknown,
                });
            }

            //스태틱이벤트 방 랜덤 : 이벤트 몬스터 필요하면 생성한다
            // nodeProgress 0 ~ n (if steps is empty, then gen just 1)
            
            List<EFloorNodeType> evInputEssential = new List<EFloorNodeType>(); //EV 중 essential이 적용된 이벤트들을 분리
            // Normal entries only fill the choices left once every essential entry has been used.
            List<EFloorNodeType> evInputNormal = new List<EFloorNodeType>();
            foreach (var ev in evInputMerged)
            {
                if (ev.essential)
                {
                    evInputEssential.Add(ev);
                    continue;
                }
                evInputNormal.Add(ev);
            }

            var evInputCount = evInputEssential.Count + evInputNormal.Count;

            // Capping keeps each pool entry to at most one node; an empty pool gives a step with
            // no nodes.
            if (currentFloorChoice > evInputCount)
            {
                Debug.LogWarning(string.Format("스텝 생성 문제 {0} : 선택지가 노드 풀 개수보다 많습니다. choice={1}, currentAllChoices={2}", z, currentFloorChoice, evInputCount));
                currentFloorChoice = evInputCount;
            }
            
            var revisedStatic = new List<float>();

            // Centers the slots around 0: with 3 choices this is 1, giving slots -1, 0, 1, or
            // -160, 0 and 160 before jitter of -20 to 19.
            var locationRst = (currentFloorChoice - 1) / 2.0f;
            
            // Set when the step has choices and a positive boss count; it is read only for Boss
            // nodes when hardModeAllBoss is positive.
            int hardFloorIndex = -1;

            if (currentFloorChoice > 0 && currentAllChoices > 0)
            {
                hardFloorIndex = floorNormalRand.Next(0, currentFloorChoice);
            }
            
            //static event pos
            
            for (var j = 0; j < currentFloorChoice; j++)
            {
                var pos = (j - locationRst);
                if (currentFloorChoice <= 1)
                {
                    pos = 0;
                }
                revisedStatic.Add(pos * 160 + wayRand.Next(-20, 20)); //160은 돌 보간 간격과 같은 수다. 
            }
            
            // Shuffling the slots detaches screen position from draw order, so node i takes a
            // random slot.
            revisedStatic.Shuffle(nodeAssignRand);
            
            
            //random node
            
            List<FloorData> floorGlobalList = new List<FloorData>();

            for (int i = 0; i < currentFloorChoice; i++)
            {
                EFloorNodeType evData;
                
                if (evInputEssential.Count > 0)
                {
                    int random = seedRand.Next(0, evInputEssential.Count);
                    evData = evInputEssential[random];
                    evInputEssential.RemoveAt(random);
                }
                else if (evInputNormal.Count == 0)
                {
                    // Fallback when both pools are empty: a non-fixed EXP Battle node.
                    Debug.LogWarning(String.Format("스텝 생성 문제 {0} : 랜덤 노드 풀이 비어있습니다.", z));
                    evData = new EFloorNodeType
                    {
                        ev = EFloorMainEventType.EXP,
                        threat = EFloorThreatType.Battle,
                        fixedPool = false,
                        essential = false
                    };
                }
                else
                {
                    int random = seedRand.Next(0, evInputNormal.Count);
                    evData = evInputNormal[random];
                    evInputNormal.RemoveAt(random);
                }

                EFloorThreatType evThreat = evData.threat;
                EFloorMainEventType evType = evData.ev;

                FloorGenerator selectedFloorPrefab;
                // Fixed bosses are drawn without replacement, so a later boss step can only get
                // bosses not yet used; other fixed entries draw from their threat and event bucket
                // with replacement.
                if (evData.fixedPool)
                {
                    if (evThreat == EFloorThreatType.Boss)
                    {
                        int optRandom = seedRand.Next(0, fixedBossList.Count);
                        selectedFloorPrefab = fixedBossList[optRandom];
                        fixedBossList.RemoveAt(optRandom);
                    }
                    else
                    {
                        selectedFloorPrefab =
                            ArrayExtensions.GetRandom(fixedFloorList[evThreat][evType], seedRand);
                    }
                }
                else
                {
                    // floorUniqueRand is drawn only when the BattleFloor roll is reached, which
                    // needs enhancedDisturbance off, Battle threat and a nonempty BattleFloor
                    // bucket.
                    if (enhancedDisturbance)
                    {
                        if (evThreat == EFloorThreatType.Battle)
                        {
                            evThreat = EFloorThreatType.HardBattle;
                        }
                    }
                    else if (evThreat == EFloorThreatType.Battle && randomFloorList[EFloorThreatType.BattleFloor].Count > 0
                                                                 && floorUniqueRand.NextDouble() < battleZoneFloorChance)
                    {
                        evThreat = EFloorThreatType.BattleFloor;
                    }
                    
                    selectedFloorPrefab = ArrayExtensions.GetRandom(randomFloorList[evThreat], seedRand);
                }

                // With no prefab the slot is retried with a fresh draw; the entry just drawn is
                // not returned to the pool.
                if (!selectedFloorPrefab)
                {
                    i--;
                    continue;
                }

                float revisedY = ArrayExtensions.SafeRandomAccess(revisedStatic, i, ArrayExtensions.ERandomAccessType.Clamp);

                // Boss nodes are forced to event None, logging an error if the configuration said
                // otherwise.
                if (evThreat == EFloorThreatType.Boss && evType != EFloorMainEventType.None)
                {
                    Debug.LogError($"보스 노드는 무조건 None 이벤트여야 함 : current evType={evType}");
                    evType = EFloorMainEventType.None;
                }

                string revisedDisturbance = "";
                string revisedBoss = "";

                //난이도 상승
                if (evThreat == EFloorThreatType.HardBattle)
                {
                    revisedDisturbance = disturbanceList.GetRandom(disturbanceRand);
                }
                else if (evThreat == EFloorThreatType.Boss && hardModeAllBoss >0)
                {
                    //다중보스 : 이 층생성이 특수한 층인지 체크 (hardFloorIndex)
                    if (hardFloorIndex == i)
                    {
                        revisedBoss = GetRandomHardBattleDisturbance(dungeon, floorNormalRand);
                    }
                }
                
                //특수방 판정
                int randomRoomCount = 0;

                // A separate generator seeded from the next floorSeedRand value sets the special
                // room count: up to 0.003 gives 2 and up to 0.043 gives 1, about 0.3% and 4% of
                // nodes. Each node thus takes two floorSeedRand values, this one and its seed.
                var randomRoomRand = new System.Random(floorSeedRand.Next() + 10000);
                var chanceRandomDouble = randomRoomRand.NextDouble();
                
                if (chanceRandomDouble <= 0.003)
                {
                    randomRoomCount = 2; //higher random room
                }
                else if (chanceRandomDouble <= 0.043)
                {
                    randomRoomCount = 1; //normal random room
                }
                
                // The slot from revisedStatic becomes nodeAnchoredPositionX; nodeAnchoredPositionY
                // is -(z + 1) times distanceBetweenNodes plus jitter of -15 to 14.
                FloorData floorData = new FloorData
                {
                    guid = Guid.NewGuid().ToString(),
                    name = selectedFloorPrefab.name,
                    stageName = name,
                    seed = floorSeedRand.Next(),
                    globalX = globalX++,
                    globalY = stageOrder,
                    nodeProgress = z + 1,
                    prefabAssetId = selectedFloorPrefab.GetComponent<NetworkIdentity>().assetId,
                    mainEventType = evType,
                    threatType = evThreat,
                    hasTraveler = false,
                    difficulty = difficulty,
                    nodeAnchoredPositionX = revisedY,
                    nodeAnchoredPositionY = ((z + 1) * -distanceBetweenNodes) + wayRand.Next(-15, 15),
                    disturbance = revisedDisturbance,
                    bossHard = revisedBoss,
                    randomRoomCount = randomRoomCount,
                };
                
                if (steps[z].allowTravelersEncounter)
                {
                    assetList.Add(floorData);
                }
                
                // Explorable nodes are secret room candidates, and those from z of 1 or more are
                // also mini boss candidates. Non-explorable nodes get generateMerchantType -1,
                // which bars them in the merchant pass.
                if (selectedFloorPrefab.ExplorationActivated)
                {
                    everyExplorable.Add(floorData);
                    if (z >= 1){
                        everyEndExplorable.Add(floorData);
                    }
                }
                else
                {
                    floorData.generateMerchantType = -1;
                }
                
                // Collected for the event assignment pass that runs after all steps are built.
                if (evType == EFloorMainEventType.Unknown)
                {
                    unknownNodes.Add(floorData);
                }
                
                dataList.Add(floorData);

                floorGlobalList.Add(floorData);
                steppedList[z+1].Add(floorData);
            }
        }
        #endregion
        
        #region Apply global unique events to nodes
        //Global Unique Event Applying
        
        
        List<EFloorMainEventType> uniqueCandidates =
            new List<EFloorMainEventType>(unknownUniqueEvents);
        
        //  if you have more unique node candidates than pickable unique nodes
        if (unknownNodes.Count < uniqueCandidates.Count)
        {
            // MaxHP is removed from the candidates when Unknown nodes are too few for all of them;
            // Remove does nothing if it is not there.
            Debug.LogWarning((string.Format("unknownNodes.Count({0}) < uniqueCandidates.Count({1})",
                unknownNodes.Count, uniqueCandidates.Count)));
            //우연하게 잘 가정하고 만들어진 여부에 따른 처리
            //난이도를 낮추되, 경우의 수 따라가기 위해 사실상 막지말고 경우의 수를 맞춰준다.
            uniqueCandidates.Remove(EFloorMainEventType.MaxHP);
        }

        // Drives the whole assignment loop; each iteration takes one or two draws.
        System.Random initRand = new System.Random(seed);

        // Each iteration either discards a unique candidate or fills one Unknown node, so once
        // candidates run out every iteration removes a node and the loop ends.
        while (unknownNodes.Count > 0)
        {
            if (uniqueCandidates.Count > 0)
            {
                //여기서 floor prefab을 바꾸는 것이 유니크노드 타입임
                int i = initRand.Next(0, uniqueCandidates.Count);
                
                // Removed before its checks, so a candidate that fails one is discarded for this
                // stage rather than retried.
                var un0 = uniqueCandidates[i];
                uniqueCandidates.RemoveAt(i);
                
                //유니크 노드에 대해서 고급 체크
                //가림막기적노드 체크
                if (un0 == EFloorMainEventType.Miracle)
                {
    	            // Miracle also needs a saved DeathCount of at least 2.
    	            if (createMiracle == false)
    	            {
    	                continue;
                        //continue 의미 : 이 반복문 다시 실행하기
    	            }

   	                var deathCount = SaveManager.Current.GetInt("DeathCount", 0);
                    if (deathCount < 2)
                    {
    	                continue;
                    }
                }
                else if (un0 == EFloorMainEventType.Enchant || un0 == EFloorMainEventType.StoneTablet)
                {
                    if (existTablet == false)
                    {
                        Debug.Log($"유니크 이벤트 제거 : 석판&인챈트 노드는 운명각인 이후 나와야 하므로 넘어감");
                        continue;
                    }
                }
                else if (un0 == EFloorMainEventType.Sapphire)
                {
                    if (createMiracle == false)
                    {
                        Debug.Log($"유니크 이벤트 제거 : 기적 노드가 없으면 사파이어 노드도 생성 안됨");
                        continue;
                    }
                }
                else if (un0 == EFloorMainEventType.Anvil)
                {
                    if (createAnvil == false)
                    {
                        continue;
                    }
                }
                
	            //가림막기적 체크 완료

                int m = initRand.Next(0, unknownNodes.Count); //앞에서 만든 UnknownFloorData 중에서 floor prefab을 바꿀 랜덤한 대상 고름
                // A random remaining Unknown node takes the event and keeps its prefab until the
                // swap pass below.
                var replaceTarget = unknownNodes[m];
                replaceTarget.mainEventType = un0; //초기 결정

                unknownNodes.RemoveAt(m);
                unknownFinishedNodes.Add(replaceTarget);
            }
            else //남아있는 unknown에 대해서 풀 순회 후 선택
            {
                // For one random Unknown node, events already held by nodes of its step are
                // removed (one instance each) to avoid repeats; if nothing remains, the unfiltered
                // list is used and a repeat is allowed.
                List<EFloorMainEventType> adjustedNormalEvents2 = adjustedNormalEvents.ToList();

                int searchIndex = initRand.Next(0, unknownNodes.Count);
                var progress = unknownNodes[searchIndex].nodeProgress;
                if (progress < steppedList.Length) //엔드가 아니라면
                {
                    foreach (FloorData searchNodeInStep in steppedList[progress])
                    {
                        adjustedNormalEvents2.Remove(searchNodeInStep.mainEventType); //중복된 스텝 타입을 제거
                    }
                }

                if (adjustedNormalEvents2.Count > 0)//중복된 스텝타입 제거성공이 가능했다면
                {
                    unknownNodes[searchIndex].mainEventType = adjustedNormalEvents2.GetRandom(initRand);
                    unknownNodes.RemoveAt(searchIndex);
                }
                else
                {
                    Debug.Log("adjustedNormalEvents 후보가 없으므로 중복 노드 처리");
                    unknownNodes[searchIndex].mainEventType = adjustedNormalEvents.GetRandom(initRand);
                    unknownNodes.RemoveAt(searchIndex);
                }
            }
        }

        //take finished (node label determined) nodes : 이벤트타입이 unknown=랜덤이 아니라, 이벤트가 정해진 상태인 것들
        System.Random floorEventRand = new System.Random(seed + 22);
        // Nodes whose unique event has prefabs take prefab id and threat from a prefab drawn with
        // floorEventRand. If that prefab is not explorable, the node loses its disturbance, is
        // barred from merchants and leaves the secret room and mini boss pools.
        foreach (FloorData fData in unknownFinishedNodes)
        {
            if (unknownEventUniqueData.ContainsKey(fData.mainEventType))
            {
                FloorGenerator targetPrefab = unknownEventUniqueData[fData.mainEventType].GetRandom<FloorGenerator>(floorEventRand);
                FloorGenerator targetFloorGenerator = targetPrefab.GetComponent<FloorGenerator>();
                fData.prefabAssetId = targetPrefab.GetComponent<NetworkIdentity>().assetId;
                fData.threatType = targetFloorGenerator.floorThreatType;

                if (targetFloorGenerator.ExplorationActivated == false)
                {
                    fData.disturbance = "";
                    fData.generateMerchantType = -1;
                    
                    everyExplorable.Remove(fData);
                    everyEndExplorable.Remove(fData);
                }
            }
        }
        #endregion
        
        #region Apply merchant to nodes
        //상인 배치
        System.Random merchantRand = new System.Random(seed + 99);
        // For each flagged step one node is drawn; if it allows merchants (0 or more) it becomes
        // type 2 when the environment's RedMerchant value is positive, else type 1, and leaves the
        // secret room and mini boss pools. A barred draw leaves the step without a merchant.
        for (int i = 0; i < steps.Length; i++)
        {
            if (steps[i].includeMerchant && steppedList[i+1].Count > 0)
            {
                var target = ArrayExtensions.GetRandom(steppedList[i + 1], merchantRand);

                if (target.generateMerchantType >= 0)
                {
                    if (DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.TryGetValue("RedMerchant", out var value) && value > 0)
                    {
                        target.generateMerchantType = 2;
                    }
                    else
                    {
                        target.generateMerchantType = 1;
                    }
                    
                    everyExplorable.Remove(target);
                    everyEndExplorable.Remove(target);
                }
            }
        }
        #endregion
        
        #region Secret Rooms

        System.Random secretRoomSeedRandom = new System.Random(seed + 1000);

        // At most two draws, which may hit the same node, so one or two nodes get hiddenRoomCount
        // 1.
        int secretBattle = Mathf.Min(2, everyExplorable.Count);

        
        for (int i = 0; i < secretBattle; i++)
        {
            //비밀방 완성
            //random select
            int index = secretRoomSeedRandom.Next(0, everyExplorable.Count);
            var f0 = everyExplorable[index];
            f0.hiddenRoomCount = 1;
            Debug.Log(String.Format("비밀방 생성 : {0}, {1}", f0.nodeProgress, f0.mainEventType));
        }
        #endregion
        
        #region Mini Boss Nodes
        System.Random minibossRand = new System.Random(seed + 1500);
        
        // The chosen node keeps its event type and merchant flag; its threat, prefab and
        // disturbance are replaced.
        if (createMiniBossNode && everyEndExplorable.Count > 0)
        {
            var f0 = everyEndExplorable.GetRandom(minibossRand); 
            f0.threatType = EFloorThreatType.MiniBoss;
            f0.disturbance = "";
            f0.prefabAssetId = minibossFloorPrefabs.GetRandom(minibossRand).GetComponent<NetworkIdentity>().assetId;
        }
        #endregion
        
        #region Bind path
        //시각적으로는 각 스테이지의 다음 스텝을 아는 형태로 저장함. 실제로는 시각적으로 겹치면서 두 개 만 연결 되기도함, 그리고 매끄럽게 연결 안됨
        //그래서 그냥 하나의 ArrayList로 출렄해버림.
        for (int t = 0; t < steppedList.Length-1; t++)
        {
            // Every node in column t links by guid to every node in column t + 1, so any choice
            // reaches any next node; the last column and the essential floors get no links here.
            for (int q = 0; q < steppedList[t].Count; q++)
            {
                // 여기로 들어오는 노드가 가는 노드
                List<string> s = new List<string>();

                foreach (var data in steppedList[t + 1])
                {
                    s.Add(data.guid);
                }
                
                steppedList[t][q].connectionToOtherFloors = s.ToArray();
            }
        }
        #endregion
        
        #region Declare Traveler Floor
        // Exactly one traveler when any node came from a step allowing travelers, otherwise none.
        if (assetList.Count > 0)
        {
            var travelerRandom = new System.Random(seed + 2000);
            var selected = assetList.GetRandom(travelerRandom);
            selected.hasTraveler = true;
        }
        #endregion
        
        #region Add Essential prefabs
        // Hidden floors at a fixed position with nodeProgress -1; difficulty, event and threat
        // types are left unset here and they take the last globalX values.
        foreach (FloorGenerator eFloor in essentialFloorPrefabs)
        {
            FloorData floorData = new FloorData
            {
                guid = Guid.NewGuid().ToString(),
                name = eFloor.name,
                stageName = name,
                seed = floorSeedRand.Next(),
                prefabAssetId = eFloor.GetComponent<NetworkIdentity>().assetId,
                hasTraveler = false,
                isHidden = true,
                globalY = stageOrder,
                globalX = globalX++,
                
                nodeProgress = -1,
                nodeAnchoredPositionX = -1280,
                nodeAnchoredPositionY = 0,
                
                disturbance = "",
                randomRoomCount = 0,
            };
            
            dataList.Add(floorData);
        }
        #endregion

        return dataList.ToArray();
    }
    
    /// <summary>
    /// Adds every non-null prefab from the five arrays to the base set, FloorGenerator entries by
    /// their GameObject; the HashSet drops repeats across arrays, and Unity's bool check skips both
    /// null and destroyed references.
    /// </summary>
    protected override void GetAllPrefabsInner(HashSet<GameObject> list)
    {
        base.GetAllPrefabsInner(list);
        
        foreach (var VARIABLE in randomEventFloorPrefabs)
        {
            if (VARIABLE)
            {
                list.Add(VARIABLE);
            }
        }
        
        foreach (var VARIABLE in fixedEventFloorPrefabs)
        {
            if (VARIABLE)
            {
                list.Add(VARIABLE);
            }
        }
        
        foreach (var VARIABLE in essentialFloorPrefabs)
        {
            if (VARIABLE)
            {
                list.Add(VARIABLE.gameObject);
            }
        }
        
        foreach (var VARIABLE in uniqueFloorPrefabs)
        {
            if (VARIABLE)
            {
                list.Add(VARIABLE.gameObject);
            }
        }

        foreach (var VARIABLE in minibossFloorPrefabs)
        {
            if (VARIABLE)
            {
                list.Add(VARIABLE);
            }
        }
    }
}
