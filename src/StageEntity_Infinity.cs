/*
 * Builds the floor map for one stage from a seed: a start floor, then one row of choice floors per
 * configured step, with each floor linked to every floor in the next row, plus hidden extra
 * floors. GenerateStage first groups the floor prefabs by threat and event. It then fills each
 * step by drawing node types from a pool and turning each into a prefab, keeping the created
 * floors in per-step lists. Later passes turn Unknown floors into unique or normal events, swap in
 * unique prefabs, and mark merchant, hidden-room and miniboss floors, each pass with its own
 * seeded random stream. GetAllPrefabsInner reports every prefab this stage can spawn.
 */
using UnityEngine;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;

public class StageEntity_Infinity : StageEntity
{
    [Header("Difficulty (0 ~ 20)")]
    public int firstDifficulty = 0;
    [Header("Disturbances")]
    public string[] disturbanceList = new string[] { "MORE_HP", "MORE_DMG", "DYNAMITE", "DIFFICULTY_UP", "SUPERARMOR" };

    [Header("Unknown = Random")]
    public EFloorMainEventType[] unknownUniqueEvents = new EFloorMainEventType[]
    {
        EFloorMainEventType.Miracle,
        EFloorMainEventType.Anvil
    };

    /// <summary>
    /// Fill the Unknown floors left once the unique events run out; Enchant, StoneTablet and Dice
    /// entries are dropped unless some player already has the matching stat.
    /// </summary>
    public EFloorMainEventType[] unknownNormalEvents = new EFloorMainEventType[]
    {
        EFloorMainEventType.Money,
        EFloorMainEventType.EXP,
    };

    [Header("아무 스텝중 한곳에 붙는 고정 노드")]
    public EFloorNodeType[] absoluteNodes = new EFloorNodeType[0];
    [Header("Step")]
    public EachStep[] steps = new EachStep[1];
    public float distanceBetweenSteps = 90;
    /// <summary>
    /// When set, one explorable, non-merchant floor from the second step onward is turned into a
    /// miniboss floor.
    /// </summary>
    public bool createMiniBossNode = true;
    /// <summary>
    /// Difficulty of the last step; steps in between are interpolated from firstDifficulty (see the
    /// formula in GenerateStage).
    /// </summary>
    public int lastDifficulty = 6;
    /// <summary>
    /// Each object must carry a FloorGenerator; they are grouped by threat type and used for nodes
    /// that do not have fixedPool set.
    /// </summary>
    public GameObject[] randomEventFloorPrefabs = new GameObject[] { };
    /// <summary>
    /// Grouped by threat and main event together, and used only for nodes with fixedPool set.
    /// </summary>
    public GameObject[] fixedEventFloorPrefabs = new GameObject[] { };
    /// <summary>
    /// Each becomes a hidden floor with no connections, appended after the map floors.
    /// </summary>
    public FloorGenerator[] essentialFloorPrefabs = new FloorGenerator[] { };

    /// <summary>
    /// Supplies only the asset id for the miniboss floor; the name, event and difficulty stay those
    /// of the floor it replaces.
    /// </summary>
    public GameObject[] minibossFloorPrefabs = new GameObject[] { };
    /// <summary>
    /// Grouped by main event; a floor that got a unique event takes one of these prefabs when its
    /// event has an entry here.
    /// </summary>
    public FloorGenerator[] uniqueFloorPrefabs = new FloorGenerator[] { };

    [Serializable]
    public class EachStep
    {
        public bool includeMerchant;
        public bool allowTravelersEncounter = true;
        /// <summary>
        /// The number of choices for the step is drawn from choiceMin to choiceMax inclusive, then
        /// lowered to the node pool size if it is larger.
        /// </summary>
        public int choiceMin = 1;
        public int choiceMax = 3;
        /// <summary>
        /// Copied into the node pool as written, keeping their own threat, fixedPool and essential
        /// flags.
        /// </summary>
        public EFloorNodeType[] matchEvents = new EFloorNodeType[0];
        /// <summary>
        /// One threat is drawn from here separately for each entry of possibleMainEvents.
        /// </summary>
        public EFloorThreatType[] possibleThreats = new EFloorThreatType[1];
        /// <summary>
        /// Each event that passes the unlock checks becomes one pool node; Unknown events are
        /// marked essential, so they are drawn before ordinary nodes.
        /// </summary>
        public EFloorMainEventType[] possibleMainEvents = new EFloorMainEventType[1];
    }

    [Serializable]
    public struct EFloorNodeType
    {
        public EFloorThreatType threat;
        public EFloorMainEventType ev;
        /// <summary>
        /// When true the prefab is looked up by threat and event in the fixed pool; when false only
        /// the threat matters, and Battle may be raised to HardBattle.
        /// </summary>
        public bool fixedPool;
        /// <summary>
        /// Essential nodes are drawn before any non-essential node of the same step.
        /// </summary>
        public bool essential;
    }

    /// <summary>
    /// Returns the start floor first, then the step floors in creation order, then the essential
    /// floors. FloorData is a reference type here, so a floor edited through one working list
    /// (unknownNodes, uniqueNodes, stepBox) changes the returned entry too.
    /// </summary>
    public override FloorData[] GenerateStage(DungeonManager dungeon, int seed, int stageOrder, bool createMiracle, bool createAnvil, bool enhancedDisturbance, string bossGenerateParameter, int hardModeAllBoss)
    {
        // Holds floors whose prefab allows exploration and that carry no merchant; hidden rooms
        // are drawn from this list.
        List<FloorData> returnValue = new List<FloorData>(); // 일반적 노드
        // Same as above, but only for steps after the first; the miniboss is drawn from this list.
        List<FloorData> returnValue_canTravel = new List<FloorData>(); // 일반적 노드
        Dictionary<EFloorThreatType, List<FloorGenerator>> randomEventFloorPrefabDic = new Dictionary<EFloorThreatType, List<FloorGenerator>>(); // 각 스테이지별 프리팹
        Dictionary<EFloorThreatType, Dictionary<EFloorMainEventType, List<FloorGenerator>>> fixedEventFloorPrefabDic = new Dictionary<EFloorThreatType, Dictionary<EFloorMainEventType, List<FloorGenerator>>>(); // 각 스테이지별 프리팹

        // Every threat and threat/event pair gets an empty list up front, so the lookups below
        // find a key even when no prefab uses it.
        foreach (EFloorThreatType value in Enum.GetValues(typeof(EFloorThreatType)))
        {
            randomEventFloorPrefabDic[value] = new List<FloorGenerator>();
            fixedEventFloorPrefabDic[value] = new Dictionary<EFloorMainEventType, List<FloorGenerator>>();
            foreach (EFloorMainEventType value2 in Enum.GetValues(typeof(EFloorMainEventType)))
            {
                fixedEventFloorPrefabDic[value][value2] = new List<FloorGenerator>();
            }
        }

        foreach (GameObject floorObject in randomEventFloorPrefabs)
        {
            FloorGenerator floorGenerator = floorObject.GetComponent<FloorGenerator>();
            randomEventFloorPrefabDic[floorGenerator.floorThreatType].Add(floorGenerator);
        }

        foreach (GameObject floorObject in fixedEventFloorPrefabs)
        {
            FloorGenerator floorGenerator = floorObject.GetComponent<FloorGenerator>();
            fixedEventFloorPrefabDic[floorGenerator.floorThreatType][floorGenerator.floorMainEventType].Add(floorGenerator);
        }

        int globalX = 0;
        // Each phase draws from its own Random, all with the same seed; they advance separately,
        // so a change in how many values one phase uses does not shift another phase's results.
        System.Random ran = new System.Random(seed);
        System.Random roomSelectRandom = new System.Random(seed);
        System.Random seedRandom = new System.Random(seed);
        System.Random posRandom = new System.Random(seed);
        System.Random r_dis = new System.Random(seed);

        // The start floor sits at step 0 with firstDifficulty and no disturbance; globalX counts
        // up across every floor created, so each floor gets a distinct index.
        FloorData firstData = new FloorData()
        {
            guid = Guid.NewGuid().ToString(),
            name = firstFloor.name,
            stageName = name,
            seed = seedRandom.Next(),
            globalY = stageOrder,
            globalX = globalX++,
            nodeProgress = 0,
            prefabAssetId = firstFloor.GetComponent<NetworkIdentity>().assetId,
            hasTraveler = false,
            difficulty = firstDifficulty,
            mainEventType = firstFloor.floorMainEventType,
            threatType = firstFloor.floorThreatType,
            disturbance = ""
        };
        List<FloorData> returnValue_floorData = new List<FloorData>();
        returnValue_floorData.Add(firstData);

        // Player stats decide which events can appear: a TABLET stat above zero on any player
        // unlocks Enchant and StoneTablet, and a positive maxRerollDice on any player unlocks
        // Dice.
        bool alreadyHaveInventoryReturn = false;
        bool alreadyHaveRerollDice = false;
        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            alreadyHaveInventoryReturn |= spawner.PlayerAvatar.GetCustomStat(ECustomStat.TABLET) > 0;
            if (spawner.PlayerAvatar.maxRerollDice > 0)
            {
                alreadyHaveRerollDice = true;
            }
        }

        // Filtered once here; the Unknown assignment pass later draws normal events from this
        // list, not from unknownNormalEvents.
        List<EFloorMainEventType> adjustedNormalEvents = new List<EFloorMainEventType>();
        foreach (EFloorMainEventType ev in unknownNormalEvents)
        {
            if (ev == EFloorMainEventType.Enchant || ev == EFloorMainEventType.StoneTablet)
            {
                if (!alreadyHaveInventoryReturn)
                {
                    Debug.Log("표준 이벤트 조정 : 석판&인챈트 노드는 첫번째 죽음 컷씬 이후 나와야 하므로 넘어감");
                    continue;
                }
            }
            else if (ev == EFloorMainEventType.Dice)
            {
                if (!alreadyHaveRerollDice)
                {
                    Debug.Log("표준 이벤트 조정 : 주사위 노드는 리롤 운명각인 이후 나와야 하므로 넘어감");
                    continue;
                }
            }
            adjustedNormalEvents.Add(ev);
        }

        // Only events that have unique prefabs get a key; the prefab swap pass relies on
        // ContainsKey to leave the other floors unchanged.
        Dictionary<EFloorMainEventType, List<FloorGenerator>> uniqueFloorDic = new Dictionary<EFloorMainEventType, List<FloorGenerator>>();
        foreach (FloorGenerator floorGenerator in uniqueFloorPrefabs)
        {
            if (!uniqueFloorDic.ContainsKey(floorGenerator.floorMainEventType))
            {
                uniqueFloorDic[floorGenerator.floorMainEventType] = new List<FloorGenerator>();
            }
            uniqueFloorDic[floorGenerator.floorMainEventType].Add(floorGenerator);
        }

        List<FloorData> unknownNodes = new List<FloorData>();

        List<FloorData> travelerNodes = new List<FloorData>();

        List<FloorData> uniqueNodes = new List<FloorData>();

        int stepCount = steps.Length;
        // stepBox[0] holds the start floor and stepBox[k + 1] holds the floors of step k; the
        // connection pass links each list to the next.
        List<FloorData>[] stepBox = new List<FloorData>[stepCount + 1];
        for (int i = 0; i < stepBox.Length; i++)
        {
            stepBox[i] = new List<FloorData>();
        }

        stepBox[0].Add(firstData);

        for (int stepIdx = 0; stepIdx < steps.Length; stepIdx++)
        {
            Debug.Log("Create Step : " + stepIdx);

            // lastStepIdx is kept at least 1, so a single step divides by 1 instead of 0 and gets
            // gradient 0.
            int lastStepIdx = steps.Length - 1;
            if (lastStepIdx <= 0)
                lastStepIdx = 1;

            float gradient = (float)stepIdx / (float)lastStepIdx;

            // Example with firstDifficulty 0, lastDifficulty 6 and 4 steps: the range is 5 and the
            // gradients are 0, 1/3, 2/3 and 1, giving ceil values 0, 2, 4, 5 and difficulties 1,
            // 3, 5, 6, so the last step gets exactly lastDifficulty.
            int currentDifficulty = Mathf.CeilToInt((lastDifficulty - 1 - firstDifficulty) * gradient + firstDifficulty) + 1;

            // The upper bound of Next is exclusive, which is why choiceMax gets + 1.
            int choiceCount = ran.Next(steps[stepIdx].choiceMin, steps[stepIdx].choiceMax + 1);

            // Uses the same unlock rules as the normal events, and also requires createMiracle for
            // Sapphire.
            List<EFloorMainEventType> possibleStepMainEvents = new List<EFloorMainEventType>();
            foreach (EFloorMainEventType ev in steps[stepIdx].possibleMainEvents)
            {
                if (ev == EFloorMainEventType.Enchant || ev == EFloorMainEventType.StoneTablet)
                {
                    if (!alreadyHaveInventoryReturn)
                    {
                        Debug.Log("랜덤 이벤트 제거 : 석판&인챈트 노드는 운명각인 이후 나와야 하므로 넘어감");
                        continue;
                    }
                }
                else if (ev == EFloorMainEventType.Dice)
                {
                    if (!alreadyHaveRerollDice)
                    {
                        Debug.Log("랜덤 이벤트 제거 : 주사위 노드는 리롤 운명각인 이후 나와야 하므로 넘어감");
                        continue;
                    }
                }
                else if (ev == EFloorMainEventType.Sapphire)
                {
                    // 사파이어 노드 제외조건
                    if (!createMiracle)
                    {
                        Debug.Log("랜덤 이벤트 제거 : 기적 노드가 없으면 사파이어 노드도 생성 안됨");
                        continue;
                    }

                }
                possibleStepMainEvents.Add(ev);
            }

            // The pool is matchEvents plus one node per allowed event, so a step can offer at most
            // that many distinct nodes before the fallback is needed.
            List<EFloorNodeType> nodePool =
                new List<EFloorNodeType>(steps[stepIdx].matchEvents);

            foreach (EFloorMainEventType ev in possibleStepMainEvents)
            {
                nodePool.Add(new EFloorNodeType() { ev = ev, threat = steps[stepIdx].possibleThreats.GetRandom(ran), fixedPool = false, essential = ev == EFloorMainEventType.Unknown });
            }

            List<EFloorNodeType> essentialNodes = new List<EFloorNodeType>();
            List<EFloorNodeType> randomNodes = new List<EFloorNodeType>();

            foreach (var n in nodePool)
            {
                if (n.essential)
                    essentialNodes.Add(n);
                else
                    randomNodes.Add(n);
            }

            // Capping choiceCount means each slot starts with a pool node available; only failed
            // prefab lookups, which consume nodes through redraws, can empty the pool early.
            int totalNodeCount = essentialNodes.Count + randomNodes.Count;

            if (choiceCount > totalNodeCount)
            {
                Debug.LogWarning(
                    $"스텝 생성 문제 {stepIdx} : 선택지가 노드 풀 개수보다 많습니다."
                );
                choiceCount = totalNodeCount;
            }

            // Positions are centred on 0 with 160 between slots: for 3 choices half is 1, giving
            // -160, 0 and 160, each with a jitter from -20 to 19.
            float half = (choiceCount - 1) / 2f;
            List<float> posList = new List<float>();

            for (int i = 0; i < choiceCount; i++)
            {
                float pos = i - half;
                if (choiceCount <= 1)
                    pos = 0;
                posList.Add(pos * 160f + posRandom.Next(-20, 20));
            }

            // Shuffling with roomSelectRandom separates horizontal order from draw order, so the
            // first node drawn is not always placed on the left.
            posList.Shuffle(roomSelectRandom);

            List<FloorData> createdFloors = new List<FloorData>();

            // Each drawn node is removed from its list, so a step never repeats a pool node; the
            // EXP/Battle fallback appears only after failed lookups have used up the pool.
            for (int i = 0; i < choiceCount; i++)
            {
                EFloorNodeType node;

                // 필수 노드 먼저
                if (essentialNodes.Count > 0)
                {
                    int index = ran.Next(0, essentialNodes.Count);
                    node = essentialNodes[index];
                    essentialNodes.RemoveAt(index);
                }
                // 필수 노드가 없으면 일반 풀에서 뽑기
                else if (randomNodes.Count > 0)
                {
                    int index = ran.Next(0, randomNodes.Count);
                    node = randomNodes[index];
                    randomNodes.RemoveAt(index);
                }
                // 중복 노드 뽑기 (Essential + Pool이 적은 경우)
                else
                {
                    Debug.LogWarning($"스텝 생성 문제 {stepIdx} : 랜덤 노드 풀이 비어있습니다.");
                    node = new EFloorNodeType() { ev = EFloorMainEventType.EXP, threat = EFloorThreatType.Battle , fixedPool = false, essential = false };
                }

                EFloorThreatType threat = node.threat;
                EFloorMainEventType mainEvent = node.ev;

                FloorGenerator selected = null;
                // A fixedPool node needs a prefab matching both threat and event; any other node
                // takes a random prefab of its threat, and its event is stored on the floor data
                // regardless of the prefab.
                if (node.fixedPool)
                {
                    selected = fixedEventFloorPrefabDic[threat][mainEvent].GetRandom(ran);
                }
                else
                {
                    // The upgrade happens after the draw, so the stored threatType and the
                    // disturbance check below both see HardBattle.
                    if(enhancedDisturbance && threat == EFloorThreatType.Battle)
                        threat = EFloorThreatType.HardBattle;
                    selected = randomEventFloorPrefabDic[threat].GetRandom(ran);
                }

                // When the pool for this threat or event is empty the slot is drawn again. Once no
                // nodes remain and the EXP/Battle fallback pool is empty too, the step stops here.
                if (selected == null)
                {
                    if (essentialNodes.Count + randomNodes.Count == 0 && randomEventFloorPrefabDic[enhancedDisturbance ? EFloorThreatType.HardBattle : EFloorThreatType.Battle].Count == 0)
                        break;
                    i--;
                    continue;
                }


                // A redraw decrements i, so the node that finally succeeds takes the same slot
                // position.
                float pos = posList.SafeRandomAccess(i);

                // Rows go downward by distanceBetweenNodes per step, with a vertical jitter from
                // -15 to 14.
                FloorData newData = new FloorData()
                {
                    guid = Guid.NewGuid().ToString(),
                    name = selected.name,
                    stageName = name,
                    seed = seedRandom.Next(),
                    globalX = globalX++,
                    globalY = stageOrder,

                    nodeProgress = stepIdx + 1,
                    prefabAssetId = selected.GetComponent<NetworkIdentity>().assetId,
                    mainEventType = mainEvent,
                    threatType = threat,
                    hasTraveler = false,
                    difficulty = currentDifficulty,
                    nodeAnchoredPositionX = pos,
                    nodeAnchoredPositionY = (stepIdx + 1) * -distanceBetweenNodes + posRandom.Next(-15, 15),
                    disturbance = (threat == EFloorThreatType.HardBattle) ? disturbanceList.GetRandom(r_dis) : ""
                };

                if (steps[stepIdx].allowTravelersEncounter)
                {
                    travelerNodes.Add(newData);
                }
                
                // Merchant type -1 keeps the merchant pass from placing a merchant on a
                // non-explorable floor.
                if (selected.ExplorationActivated)
                {
                    returnValue.Add(newData);
                    if (stepIdx >= 1)
                    {
                        returnValue_canTravel.Add(newData);
                    }
                }
                else
                {
                    newData.generateMerchantType = -1;
                }

                // Unknown floors keep the Unknown event for now; the assignment pass below
                // rewrites each one.
                if (mainEvent == EFloorMainEventType.Unknown)
                    unknownNodes.Add(newData);

                returnValue_floorData.Add(newData);
                createdFloors.Add(newData);
                stepBox[stepIdx + 1].Add(newData);
            }
        }

        for (int stepIdx = steps.Length; stepIdx < stepCount; stepIdx++)
        {
            Debug.Log("Create Step After main" + stepIdx);

            int currentDifficulty = lastDifficulty;

            int choiceCount = 3;

            List<EFloorMainEventType> possibleStepMainEvents = new List<EFloorMainEventType>();
            possibleStepMainEvents.Add(EFloorMainEventType.Dice);
            possibleStepMainEvents.Add(EFloorMainEventType.Enchant);
            possibleStepMainEvents.Add(EFloorMainEventType.Money);
            possibleStepMainEvents.Add(EFloorMainEventType.EXP);
            possibleStepMainEvents.Add(EFloorMainEventType.Charm);
            possibleStepMainEvents.Add(EFloorMainEventType.StoneTablet);
            possibleStepMainEvents.Add(EFloorMainEventType.Sapphire);
            possibleStepMainEvents.Add(EFloorMainEventType.Miracle);
            possibleStepMainEvents.Add(EFloorMainEventType.Anvil);


            List<EFloorNodeType> nodePool =
                new List<EFloorNodeType>();

            foreach (EFloorMainEventType ev in possibleStepMainEvents)
            {
                nodePool.Add(new EFloorNodeType() { ev = ev, threat = EFloorThreatType.Battle, fixedPool = false, essential = false });
            }

            List<EFloorNodeType> essentialNodes = new List<EFloorNodeType>();
            List<EFloorNodeType> randomNodes = new List<EFloorNodeType>();

            foreach (var n in nodePool)
            {
                if (n.essential)
                    essentialNodes.Add(n);
                else
                    randomNodes.Add(n);
            }

            int totalNodeCount = essentialNodes.Count + randomNodes.Count;

            if (choiceCount > totalNodeCount)
            {
                Debug.LogWarning(
                    $"스텝 생성 문제 {stepIdx} : 선택지가 노드 풀 개수보다 많습니다."
                );
                choiceCount = totalNodeCount;
            }

            float half = (choiceCount - 1) / 2f;
            List<float> posList = new List<float>();

            for (int i = 0; i < choiceCount; i++)
            {
                float pos = i - half;
                if (choiceCount <= 1)
                    pos = 0;
                posList.Add(pos * 160f + posRandom.Next(-20, 20));
            }

            posList.Shuffle(roomSelectRandom);

            List<FloorData> createdFloors = new List<FloorData>();

            for (int i = 0; i < choiceCount; i++)
            {
                EFloorNodeType node;

                // 필수 노드 먼저
                if (essentialNodes.Count > 0)
                {
                    int index = ran.Next(0, essentialNodes.Count);
                    node = essentialNodes[index];
                    essentialNodes.RemoveAt(index);
                }
                // 필수 노드가 없으면 일반 풀에서 뽑기
                else if (randomNodes.Count > 0)
                {
                    int index = ran.Next(0, randomNodes.Count);
                    node = randomNodes[index];
                    randomNodes.RemoveAt(index);
                }
                // 중복 노드 뽑기 (Essential + Pool이 적은 경우)
                else
                {
                    Debug.LogWarning($"스텝 생성 문제 {stepIdx} : 랜덤 노드 풀이 비어있습니다.");
                    node = new EFloorNodeType() { ev = EFloorMainEventType.EXP, threat = EFloorThreatType.Battle, fixedPool = false, essential = false };
                }

                EFloorThreatType threat = node.threat;
                EFloorMainEventType mainEvent = node.ev;

                FloorGenerator selected = null;
                if (node.fixedPool)
                {
                    selected = fixedEventFloorPrefabDic[threat][mainEvent].GetRandom(ran);
                }
                else
                {
                    if (enhancedDisturbance && threat == EFloorThreatType.Battle)
                        threat = EFloorThreatType.HardBattle;
                    selected = randomEventFloorPrefabDic[threat].GetRandom(ran);
                }

                if (selected == null)
                {
                    i--;
                    continue;
                }

                float pos = posList.SafeRandomAccess(i);

                FloorData newData = new FloorData()
                {
                    guid = Guid.NewGuid().ToString(),
                    name = selected.name,
                    stageName = name,
                    seed = seedRandom.Next(),
                    globalX = globalX++,
                    globalY = stageOrder,

                    nodeProgress = stepIdx + 1,
                    prefabAssetId = selected.GetComponent<NetworkIdentity>().assetId,
                    mainEventType = mainEvent,
                    threatType = threat,
                    hasTraveler = false,
                    difficulty = currentDifficulty,
                    nodeAnchoredPositionX = pos,
                    nodeAnchoredPositionY = (stepIdx + 1) * -distanceBetweenNodes + posRandom.Next(-15, 15),
                    disturbance = (threat == EFloorThreatType.HardBattle) ? disturbanceList.GetRandom(r_dis) : ""
                };

                if (selected.ExplorationActivated)
                {
                    returnValue.Add(newData);
                    if (stepIdx >= 1)
                    {
                        returnValue_canTravel.Add(newData);
                    }
                }
                else
                {
                    newData.generateMerchantType = -1;
                }

                if (mainEvent == EFloorMainEventType.Unknown)
                    unknownNodes.Add(newData);

                returnValue_floorData.Add(newData);
                createdFloors.Add(newData);
                stepBox[stepIdx + 1].Add(newData);
            }
        }





        // With fewer Unknown floors than unique candidates, one MaxHP entry is dropped; any other
        // surplus candidates simply stay unassigned once the Unknown floors run out.
        List<EFloorMainEventType> uniqueCandidates =
            new List<EFloorMainEventType>(unknownUniqueEvents);

        if (unknownNodes.Count < uniqueCandidates.Count)
        {
            Debug.LogWarning($"unknownNodes.Count({unknownNodes.Count}) < uniqueCandidates.Count({uniqueCandidates.Count})");
            uniqueCandidates.Remove(EFloorMainEventType.MaxHP);
        }

        System.Random _ran = new System.Random(seed);

        // 유니크 + dice 이벤트 배정
        while (unknownNodes.Count > 0)
        {
            // Each pass removes either a candidate or an Unknown floor, so the loop ends. A
            // candidate rejected by its condition has already been removed, so it is not tried
            // again.
            if (uniqueCandidates.Count > 0)
            {
                int i = _ran.Next(0, uniqueCandidates.Count);
                EFloorMainEventType ev = uniqueCandidates[i];
                uniqueCandidates.RemoveAt(i);

                if (ev == EFloorMainEventType.Miracle)
                {
                    if (!createMiracle)
                    {
                        continue;
                    }

                    if (SaveManager.Current.GetInt("DeathCount", 0) < 2)    // 기적은 첫 사망컷씬 이전에 나오지 않음
                    {
                        continue;
                    }
                }
                else if (ev == EFloorMainEventType.Enchant || ev == EFloorMainEventType.StoneTablet)
                {
                    if (!alreadyHaveInventoryReturn)
                    {
                        Debug.Log("유니크 이벤트 제거 : 석판&인챈트 노드는 운명각인 이후 나와야 하므로 넘어감");
                        continue;
                    }
                }
                else if (ev == EFloorMainEventType.Sapphire)
                {
                    // 사파이어 노드 제외조건
                    if (createMiracle == false) 
                    {
                        Debug.Log("유니크 이벤트 제거 : 기적 노드가 없으면 사파이어 노드도 생성 안됨");
                        continue;
                    }

                }
                else if (ev == EFloorMainEventType.Anvil)
                {
                    // 모루 노드 제외조건
                    if (createAnvil == false) 
                    {
                        continue;
                    }

                }

                // The unique event goes on a random Unknown floor, which is then kept in
                // uniqueNodes for the prefab swap.
                int j = _ran.Next(0, unknownNodes.Count);
                FloorData floor = unknownNodes[j];
                floor.mainEventType = ev;
                unknownNodes.RemoveAt(j);
                uniqueNodes.Add(floor);
            }
            else
            {
                // Events already present in the target floor's step are struck out. For example,
                // in a step of Money, Unknown and Unknown with normal events Money and EXP, the
                // first Unknown picked gets EXP and the second finds no candidate left.
                List<EFloorMainEventType> candidate =
                    adjustedNormalEvents.ToList();

                int target = _ran.Next(0, unknownNodes.Count);
                int progress = unknownNodes[target].nodeProgress;

                if (progress < stepBox.Length)
                {
                    foreach (FloorData floorData in stepBox[progress])
                    {
                        candidate.Remove(floorData.mainEventType);
                    }
                }

                if (candidate.Count > 0)
                {
                    unknownNodes[target].mainEventType = candidate.GetRandom(_ran);
                    unknownNodes.RemoveAt(target);
                }
                else
                {
                    // When every normal event already appears in the step, one is picked from the
                    // full list, so the step can repeat an event.
                    Debug.Log("adjustedNormalEvents 후보가 없으므로 중복 노드 처리");
                    unknownNodes[target].mainEventType = adjustedNormalEvents.GetRandom(_ran);
                    unknownNodes.RemoveAt(target);
                }
            }
        }

        // Only floors whose event has unique prefabs change. The new prefab's threat replaces the
        // step's. A non-explorable prefab also clears the disturbance and removes the floor from
        // both explorable lists, but an explorable one does not add a floor back to them.
        System.Random ran_u = new System.Random(seed + 22);
        foreach (FloorData floorData in uniqueNodes)
        {
            if (uniqueFloorDic.ContainsKey(floorData.mainEventType))
            {
                GameObject FloorObject = uniqueFloorDic[floorData.mainEventType].GetRandom(ran_u).gameObject;
                FloorGenerator floorGenerator = FloorObject.GetComponent<FloorGenerator>();
                floorData.prefabAssetId = FloorObject.GetComponent<NetworkIdentity>().assetId;
                floorData.threatType = floorGenerator.floorThreatType;
                if (!floorGenerator.ExplorationActivated)
                {
                    floorData.disturbance = "";
                    floorData.generateMerchantType = -1;
                    returnValue.Remove(floorData);
                    returnValue_canTravel.Remove(floorData);
                }
            }
        }

        // One floor is drawn per merchant step. If that floor has merchant type -1, the step gets
        // no merchant, because nothing is drawn again. Merchant floors leave both explorable
        // lists, so they cannot also get a hidden room or become the miniboss.
        System.Random ran_mer = new System.Random(seed + 99);
        for (int stepIdx = 0; stepIdx < steps.Length; stepIdx++)
        {
            if (steps[stepIdx].includeMerchant)  // 상인 맵 넣을지?
            {
                if (stepBox[stepIdx + 1].Count > 0)
                {
                    FloorData merchantFloorData = stepBox[stepIdx + 1].GetRandom(ran_mer);

                    if (merchantFloorData.generateMerchantType >= 0)
                    {
                        if (DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.TryGetValue("RedMerchant", out int value) && value > 0)
                        {
                            merchantFloorData.generateMerchantType = 2; //붉은 상인
                        }
                        else
                        {
                            merchantFloorData.generateMerchantType = 1; //상인
                        }

                        returnValue.Remove(merchantFloorData);
                        returnValue_canTravel.Remove(merchantFloorData);
                    }
                }

            }
        }

        System.Random ran_mys = new System.Random(seed + 1000);

        // Two draws at most, with replacement: the same floor can be drawn twice, leaving only one
        // floor marked, and an empty list gives no draws.
        int mysteryCount = Mathf.Min(2, returnValue.Count);

        for (int i = 0; i < mysteryCount; i++)
        {
            int r = ran_mys.Next(0, returnValue.Count);
            FloorData f = returnValue[r];
            f.hiddenRoomCount = 1;
            Debug.Log($"비밀방 생성 : {f.nodeProgress}, {f.mainEventType}");
        }


        // Only the threat, disturbance and asset id change here; the floor may also already hold a
        // hidden room from the previous pass.
        System.Random ran_miniboss = new System.Random(seed + 1500);
        if (createMiniBossNode && returnValue_canTravel.Count > 0)
        {
            FloorData minibossNode = returnValue_canTravel.GetRandom(ran_miniboss);
            minibossNode.threatType = EFloorThreatType.MiniBoss;
            minibossNode.disturbance = "";
            minibossNode.prefabAssetId = minibossFloorPrefabs.GetRandom(ran_miniboss).GetComponent<NetworkIdentity>().assetId;
        }




        // Every floor in a row links to every floor in the next row, and the last row gets no
        // links here. For example, rows of 1, 3 and 2 floors give 3 links from the start floor and
        // 2 from each middle floor.
        for(int nodeStep = 0; nodeStep< stepBox.Length - 1; nodeStep++)
        {
            for (int nodeIdx = 0; nodeIdx < stepBox[nodeStep].Count; nodeIdx++)
            {
                List<string> guidList = new List<string>();
                foreach (var data1 in stepBox[nodeStep+1])
                {
                    guidList.Add(data1.guid);
                }
                stepBox[nodeStep][nodeIdx].connectionToOtherFloors = guidList.ToArray();
            }
        }

        // These floors sit outside the map: they are hidden, have nodeProgress -1 and X -1280, and
        // are in no stepBox list, so they get no connections, and no event, threat or difficulty
        // is set for them here.
        foreach (FloorGenerator floorGenerator in essentialFloorPrefabs)
        {
            FloorData newData = new FloorData()
            {
                guid = Guid.NewGuid().ToString(),
                name = floorGenerator.name,
                stageName = name,
                seed = seedRandom.Next(),
                prefabAssetId = floorGenerator.GetComponent<NetworkIdentity>().assetId,
                hasTraveler = false,
                isHidden = true,
                globalY = stageOrder,
                globalX = globalX++,
                nodeProgress = -1,
                nodeAnchoredPositionX = -1280f,
                nodeAnchoredPositionY = 0,
                disturbance = ""
            };

            returnValue_floorData.Add(newData);
        }

        return returnValue_floorData.ToArray();
    }

    /// <summary>
    /// Adds each non-null prefab from the five pools after the base class entries; the HashSet
    /// keeps a prefab shared between pools only once.
    /// </summary>
    protected override void GetAllPrefabsInner(HashSet<GameObject> list)
    {
        base.GetAllPrefabsInner(list);

        foreach (var pre in randomEventFloorPrefabs)
        {
            if (pre)
                list.Add(pre);
        }

        foreach (var pre in fixedEventFloorPrefabs)
        {
            if (pre)
                list.Add(pre);
        }

        foreach (var floor in essentialFloorPrefabs)
        {
            if (floor)
                list.Add(floor.gameObject);
        }

        foreach (var floor in uniqueFloorPrefabs)
        {
            if (floor)
                list.Add(floor.gameObject);
        }

        foreach (var floor in minibossFloorPrefabs)
        {
            if (floor)
                list.Add(floor);
        }
    }
}
