/*
 * Builds the floor layout for one grassland-town stage from a seed, and lists every floor prefab
 * the asset can spawn. GenerateStage fills a list of event types: the fixed main types come first,
 * then draws from the sub pool, filtered by whether any player has a tablet or reroll dice. Each
 * type becomes a pair of floors, a visible event floor and a hidden reward floor linked to it.
 * Pairs are built in three passes: Anvil types first, then essential node events, then random
 * non-essential events. Essential floors and a boss floor are appended after that. Last, some
 * exploration-enabled floors are marked for a secret room, a merchant and a traveler, each choice
 * drawn from its own Random seeded from the same seed with a different offset.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Cysharp.Threading.Tasks;
using FMODUnity;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Serialization;
using Steamworks;

/// <summary>
/// Stage asset whose GenerateStage output is a flat FloorData array. The first floor is the start
/// floor and the last is the boss floor, so nodeProgress, not array order, carries the vertical
/// position of event floors.
/// </summary>
[CreateAssetMenu(fileName = "New Grassland Town Stage", menuName = "Dungeon/Stage-GrasslandTown")]
public class StageEntity_GrasslandTown : StageEntity
{
    /// <summary>
    /// Lower bound for event floor difficulty. The start floor also gets this value directly.
    /// </summary>
    [Header("Difficulty (0 ~ 20)")]
    public int firstDifficulty;
    
    /// <summary>
    /// Only floors whose node event has threatType HardBattle draw one of these, through rndDistur.
    /// Every other floor gets an empty disturbance.
    /// </summary>
    [Header("Disturbances")]
    public string[] disturbanceList = { "MORE_HP", "MORE_DMG", "DYNAMITE", "DIFFICULTY_UP", "SUPERARMOR" };
    
    /// <summary>
    /// Inclusive upper bound for event floor difficulty, drawn with Next(firstDifficulty,
    /// lastDifficulty + 1). With 2 and 6 this yields 2 to 6. The boss floor always uses this value.
    /// </summary>
    public int lastDifficulty = 6;

    [Header("Node Events")] 
    // 대장간 관련 첫보상 이벤트 요구 노드 
    public GrasslandTownEventEntity[] nodeEventForAnvilFirst = new GrasslandTownEventEntity[0];
    // 그 외 보상 및 이벤트 노드들
    public GrasslandTownEventEntity[] nodeEvents = new GrasslandTownEventEntity[0];
    /// <summary>
    /// eventCount is the total number of event pairs. Step 3 builds whatever the Anvil and
    /// essential passes have not already covered.
    /// </summary>
    public int eventCount = 6; // 생성할 이벤트 방의 개수
    public int eventCountToClear = 3;
    /// <summary>
    /// Always kept in the event type list without any tablet or dice filtering.
    /// </summary>
    public EFloorMainEventType[] mainEventTypes = new EFloorMainEventType[0];
    /// <summary>
    /// Pool used to top the type list up to eventCount. Entries are drawn without replacement, so
    /// this needs at least eventCount minus mainEventTypes.Length entries for the draws to stay in
    /// range.
    /// </summary>
    public EFloorMainEventType[] subEventTypes = new EFloorMainEventType[0];

    [Header("Quest Selection Board UI")]
    public GameObject questSelectionBoardPrefab;
    public GameObject questSelectionBoardEventPrefab;
    
    [Header("Town Rebuilding")]
    public string rebuildEnvironmentKey = "TownRebuildLevel"; // 마을 개조 단계를 저장하는 환경변수 키
    public string rebuildCompleteEnvironmentKey = "IsTownRebuildCompleted"; // 마을 개조가 완료되었음을 저장하는 환경변수 키
    
    [Header("Boss Floor")]
    public FloorGenerator[] bossFloors = new FloorGenerator[0];

    [Header("Town Reward Floors")]
    public FloorGenerator[] townRewardFloors = new FloorGenerator[0];
    
    [Header("Essential Floors")]
    public FloorGenerator[] essentialFloorPrefabs = new FloorGenerator[0];
    
    
    /// <summary>
    /// The result depends on the seed, the players' tablet and dice state, and the RedMerchant
    /// dungeon value, but guids come from Guid.NewGuid and differ every call. Adding or removing an
    /// rndEvent draw anywhere shifts every later event, seed and difficulty choice for the same
    /// seed.
    /// </summary>
    public override FloorData[] GenerateStage(
        DungeonManager dungeon,
        int seed,
        int stageOrder,
        bool createMiracle,
        bool createAnvil,
        bool enhancedDisturbance,
        string bossGenerateParameter,
        int hardModeAllBoss)
    {
        int nodeProgress = 0;
        int globalX = 0;
        // The four generators start from the same seed, so they produce the same sequence. Each
        // advances independently: rndEvent drives events, seeds and difficulty; sRnd drives only
        // the boss choice; posRnd drives node jitter; rndDistur drives disturbances.
        System.Random rndEvent = new System.Random(seed);
        System.Random sRnd = new System.Random(seed);
        System.Random posRnd = new System.Random(seed);
        System.Random rndDistur = new System.Random(seed);
        
        // 첫 층
        FloorData startFloorData = new FloorData
        {
            guid = System.Guid.NewGuid().ToString(),
            name = firstFloor.name,
            stageName = this.name,
            seed = rndEvent.Next(),
            globalY = stageOrder, // stageOrder를 받아서 globalY에 저장
            globalX = globalX++,
            nodeProgress = nodeProgress++,
            prefabAssetId = firstFloor.GetComponent<NetworkIdentity>().assetId,
            hasTraveler = false,
            difficulty = firstDifficulty,
            mainEventType = firstFloor.floorMainEventType,
            threatType = firstFloor.floorThreatType,
            disturbance = ""
        };
        // floorCount is the nodeProgress row shared by both floors of a pair. It starts at 1
        // because the start floor occupies row 0.
        FloorData previousFloor = startFloorData;
        int floorCount = 1;

        // 생성된 층 리스트
        var floors = new List<FloorData> { startFloorData };
                
        // 타블렛 보유 여부 확인
        var isTabletActive = false;
        var isDiceActive = false;
        // A single player with any tablet stat, or any reroll dice, is enough to keep tablet or
        // dice events for the whole party.
        foreach (var player in PlayerSpawner.MultiplayerList)
        {
            isTabletActive |= player.PlayerAvatar.GetCustomStat(ECustomStat.TABLET) > 0;
            if (player.PlayerAvatar.maxRerollDice > 0)
                isDiceActive = true;
        }
        
        // All three lists receive the same exploration-enabled visible floors. They are consumed
        // separately: rewardProps for the merchant, explorationProps for the traveler, and
        // hiddenRoomProps (which is emptied as it is drawn) for secret rooms.
        var rewardProps = new List<FloorData>();
        var explorationProps = new List<FloorData>();
        var hiddenRoomProps = new List<FloorData>();

        var mainEventTypeList = new List<EFloorMainEventType>(this.mainEventTypes); // 필터링 X
        var subEventTypeList = new List<EFloorMainEventType>(this.subEventTypes); // 필터링 O

        // Example: eventCount 6 with 2 main types gives 4 draws from the sub pool. If
        // mainEventTypes already has 6 or more, no draws happen.
        var count = eventCount - mainEventTypeList.Count;
        for (int i = 0; i < count; i++)
        {
            var randomId = rndEvent.Next(0, subEventTypeList.Count);

            // The replacement overwrites the drawn slot just before it is removed. StoneTablet and
            // Enchant therefore turn into Charm only for this draw, and the rest of the pool stays
            // unchanged.
            if (!isTabletActive)
            {
                if (subEventTypeList[randomId] == EFloorMainEventType.StoneTablet ||
                    subEventTypeList[randomId] == EFloorMainEventType.Enchant)
                {
                    subEventTypeList[randomId] = EFloorMainEventType.Charm;
                }
            }
            if (!isDiceActive && subEventTypeList[randomId] == EFloorMainEventType.Dice)
            {
                subEventTypeList[randomId] = EFloorMainEventType.Charm;
            }
            
            // The filtered type is appended and removed from the pool, so a sub type can be picked
            // at most once per stage.
            mainEventTypeList.Add(subEventTypeList[randomId]);
            subEventTypeList.RemoveAt(randomId);
        }
        
        var leftEventCount = eventCount;

        // 이벤트 노드를 필수/일반/대장간 첫보상으로 분류
        var cloneNodeEvents = new List<GrasslandTownEventEntity>();
        // Non-essential events, drawn without replacement in step 3.
        var cloneNodeEvents2 = new List<GrasslandTownEventEntity>();
        var anvilFirstNodeEvents = new List<GrasslandTownEventEntity>();
        // An event flagged both isAnvilFirstReward and isEssential lands in two lists. Removing
        // the event used by an Anvil pair from the clone lists keeps it from producing a second
        // pair later.
        foreach (var nodeEvent in nodeEvents)
        {
            if(nodeEvent.isAnvilFirstReward)
                anvilFirstNodeEvents.Add(nodeEvent);
            
            if (nodeEvent.isEssential)
            {
                cloneNodeEvents.Add(nodeEvent);
            }
            else
            {
                cloneNodeEvents2.Add(nodeEvent);   
            }
        }
        // otherFloors holds visible event floors and otherFloors2 their hidden reward floors. Only
        // otherFloors is shuffled later.
        var otherFloors = new List<FloorData>();
        var otherFloors2 = new List<FloorData>();

        // 1. 대장간 이벤트를 처리
        var plusCount = 0;

        // 대장간 이벤트는 2개 층 동시에 생성
        for (int i = mainEventTypeList.Count - 1; i >= 0; i--) // 리스트를 역순으로 순회
        {
            // The loop runs backwards so that RemoveAt(i) only shifts entries already visited.
            var currentType = mainEventTypeList[i];
            if (currentType == EFloorMainEventType.Anvil) // 대장간 이벤트 발견
            {
                // With no anvil-first events, the Anvil type is dropped without building floors,
                // and plusCount is not increased for it.
                if (anvilFirstNodeEvents.Count == 0)
                {
                    Debug.LogError("Anvil event is not compatible with any event");
                    mainEventTypeList.RemoveAt(i);
                    continue;   
                }
                // Anvil-first events are picked with replacement, so two Anvil types can reuse the
                // same event.
                var nodeIndex = rndEvent.Next(0, anvilFirstNodeEvents.Count);
                var randomNodeEvent = anvilFirstNodeEvents[nodeIndex];
                // One seed is shared by both floors of the pair. The reward floor is therefore
                // generated from the same seed as its event floor.
                var floorSeed = rndEvent.Next();
                var floorGeneratorPrefab = randomNodeEvent.floorPrefab;

                // 앞 층 생성
                var floor1 = new FloorData
                {
                    guid = System.Guid.NewGuid().ToString(),
                    name = floorGeneratorPrefab.name,
                    stageName = this.name,
                    seed = floorSeed,
                    globalX = globalX++,
                    globalY = stageOrder,
                    nodeProgress = floorCount,
                    prefabAssetId = floorGeneratorPrefab.GetComponent<NetworkIdentity>().assetId,
                    mainEventType = currentType,
                    threatType = randomNodeEvent.threatType,
                    difficulty = rndEvent.Next(firstDifficulty, lastDifficulty + 1),
                    nodeAnchoredPositionX = posRnd.Next(-15, 15),
                    nodeAnchoredPositionY = floorCount * (-distanceBetweenNodes) + posRnd.Next(-15, 15),
                    disturbance = randomNodeEvent.threatType == EFloorThreatType.HardBattle ? disturbanceList.GetRandom(rndDistur) : "",
                    questBoardEventId = randomNodeEvent.id,
                    isAnvilFirstReward = randomNodeEvent.isAnvilFirstReward
                };
                // nodeAnchoredPositionY is floorCount times -distanceBetweenNodes, plus jitter in
                // -15..14. Example: with a spacing of 100, row 3 lands between -315 and -286.
                otherFloors.Add(floor1);
                // Only visible floors whose prefab has ExplorationActivated become candidates for
                // merchants, travelers and secret rooms. Hidden reward floors never do.
                if (floorGeneratorPrefab.ExplorationActivated)
                {
                    rewardProps.Add(floor1);
                    explorationProps.Add(floor1);
                    hiddenRoomProps.Add(floor1);
                }
                
                // 뒤 층 생성
                var floor2GeneratorPrefab = townRewardFloors.GetRandom(rndEvent);
                // The hidden reward floor sits on the same row as its event floor. It carries no
                // disturbance or questBoardEventId.
                var floor2 = new FloorData
                {
                    guid = System.Guid.NewGuid().ToString(),
                    name = floor2GeneratorPrefab.name,
                    stageName = this.name,
                    seed = floorSeed,
                    globalX = globalX++,
                    globalY = stageOrder,
                    nodeProgress = floorCount,
                    prefabAssetId = floor2GeneratorPrefab.GetComponent<NetworkIdentity>().assetId,
                    mainEventType = currentType,
                    threatType = randomNodeEvent.threatType,
                    difficulty = rndEvent.Next(firstDifficulty, lastDifficulty + 1),
                    nodeAnchoredPositionX = posRnd.Next(-15, 15),
                    nodeAnchoredPositionY = floorCount * (-distanceBetweenNodes) + posRnd.Next(-15, 15),
                    disturbance = "",
                    isHidden = true,
                    isAnvilFirstReward = randomNodeEvent.isAnvilFirstReward
                };
                otherFloors2.Add(floor2); 

                // 연결
                floor1.connectionToOtherFloors = new[] { floor2.guid };

                // Advances to the next row only after both floors of the pair have been placed.
                floorCount++;
                cloneNodeEvents.Remove(randomNodeEvent);
                cloneNodeEvents2.Remove(randomNodeEvent);
                // Consumes the Anvil type, so the essential and remaining passes only draw from
                // the other types.
                mainEventTypeList.RemoveAt(i);
                plusCount++;
            }
        }
        // Example: eventCount 6 with one Anvil pair leaves 5 pairs for the essential and remaining
        // passes.
        leftEventCount -= plusCount;

        // 2. 첫 이벤트 처리
        foreach (var nodeEvent in cloneNodeEvents)
        {
            // Every essential event gets a type drawn without replacement from what is left. The
            // essentials plus Anvil pairs must not outnumber eventCount, or the list runs out.
            var eventIndex = rndEvent.Next(0, mainEventTypeList.Count);
            var randomType = mainEventTypeList[eventIndex];
            mainEventTypeList.RemoveAt(eventIndex);
                    
            var floorSeed = rndEvent.Next();
            var floorGeneratorPrefab = nodeEvent.floorPrefab;
            // Built the same way as the Anvil pair, except that the main event type is drawn
            // randomly instead of being Anvil.
            var floor1 = new FloorData
            {
                guid = System.Guid.NewGuid().ToString(),
                name = floorGeneratorPrefab.name,
                stageName = this.name,
                seed = floorSeed,
                globalX = globalX++,
                globalY = stageOrder,
                nodeProgress = floorCount,
                prefabAssetId = floorGeneratorPrefab.GetComponent<NetworkIdentity>().assetId,
                mainEventType = randomType,
                threatType = nodeEvent.threatType,
                difficulty = rndEvent.Next(firstDifficulty, lastDifficulty + 1),
                nodeAnchoredPositionX = posRnd.Next(-15, 15),
                nodeAnchoredPositionY = floorCount * (-distanceBetweenNodes) + posRnd.Next(-15, 15),
                disturbance = nodeEvent.threatType == EFloorThreatType.HardBattle ? disturbanceList.GetRandom(rndDistur) : "",
                questBoardEventId = nodeEvent.id,
                isAnvilFirstReward = nodeEvent.isAnvilFirstReward
            };

            otherFloors.Add(floor1);

            if (floorGeneratorPrefab.ExplorationActivated)
            {
                rewardProps.Add(floor1);
                explorationProps.Add(floor1);
                hiddenRoomProps.Add(floor1);
            }
            
                    
            var floor2GeneratorPrefab = townRewardFloors.GetRandom(rndEvent);
            var floor2 = new FloorData
            {
                guid = System.Guid.NewGuid().ToString(),
                name = floor2GeneratorPrefab.name,
                stageName = this.name,
                seed = floorSeed,
                globalX = globalX++,
                globalY = stageOrder,
                nodeProgress = floorCount,
                prefabAssetId = floor2GeneratorPrefab.GetComponent<NetworkIdentity>().assetId,
                mainEventType = randomType,
                threatType = nodeEvent.threatType,
                difficulty = rndEvent.Next(firstDifficulty, lastDifficulty + 1),
                nodeAnchoredPositionX = posRnd.Next(-15, 15),
                nodeAnchoredPositionY = floorCount * (-distanceBetweenNodes) + posRnd.Next(-15, 15),
                disturbance = "",
                isHidden = true,
                isAnvilFirstReward = nodeEvent.isAnvilFirstReward
            };
            otherFloors2.Add(floor2);
                    
            // The link goes one way, from the visible event floor to its hidden reward floor.
            floor1.connectionToOtherFloors = new[] { floor2.guid };

            floorCount++;
        }
        // Example: 6 events, 1 Anvil pair and 2 essential events leave 3 pairs for step 3.
        leftEventCount -= cloneNodeEvents.Count;
        
        // 3. 나머지 방 처리
        for (int i = 0; i < leftEventCount; i++)
        {
            // Draws both a type and a non-essential event without replacement. cloneNodeEvents2
            // needs at least leftEventCount entries.
            var floorIndex = rndEvent.Next(0, mainEventTypeList.Count);
            var randomType = mainEventTypeList[floorIndex];
            mainEventTypeList.RemoveAt(floorIndex);
            
            var eventIndex = rndEvent.Next(0, cloneNodeEvents2.Count);
            var randomNodeEvent = cloneNodeEvents2[eventIndex];
            cloneNodeEvents2.RemoveAt(eventIndex);
            
            var floorSeed = rndEvent.Next();

            // 랜덤 방 갯수 생성
            var randomRoomCount = 0;
            // A fresh Random seeded from the next rndEvent value gives one roll in [0, 1). This
            // costs one rndEvent draw whatever the outcome.
            var randomPercent = new System.Random(rndEvent.Next() + 10000).NextDouble();
            // The bands are cumulative. A roll up to 0.003 (0.3%) gives 2 random rooms, up to
            // 0.043 (a further 4%) gives 1, and anything above that gives 0.
            if (randomPercent is <= 0.003)
                randomRoomCount = 2;
            else if (randomPercent is <= 0.043)
                randomRoomCount = 1;

            var floorGeneratorPrefab = randomNodeEvent.floorPrefab;
            // Only floors from this pass carry randomRoomCount; the Anvil and essential floors
            // keep the FloorData default.
            var floor1 = new FloorData
            {
                guid = System.Guid.NewGuid().ToString(),
                name = floorGeneratorPrefab.name,
                stageName = this.name,
                seed = floorSeed,
                globalX = globalX++,
                globalY = stageOrder,
                nodeProgress = floorCount,
                prefabAssetId = floorGeneratorPrefab.GetComponent<NetworkIdentity>().assetId,
                mainEventType = randomType,
                threatType = randomNodeEvent.threatType,
                difficulty = rndEvent.Next(firstDifficulty, lastDifficulty + 1),
                nodeAnchoredPositionX = posRnd.Next(-15, 15),
                nodeAnchoredPositionY = floorCount * (-distanceBetweenNodes) + posRnd.Next(-15, 15),
                disturbance = randomNodeEvent.threatType == EFloorThreatType.HardBattle ? disturbanceList.GetRandom(rndDistur) : "",
                questBoardEventId = randomNodeEvent.id,
                isAnvilFirstReward = randomNodeEvent.isAnvilFirstReward,
                randomRoomCount = randomRoomCount
            };
            otherFloors.Add(floor1);
            
            if (floorGeneratorPrefab.ExplorationActivated)
            {
                rewardProps.Add(floor1);
                explorationProps.Add(floor1);
                hiddenRoomProps.Add(floor1);
            }
            
            // 보상방 생성
            var floor2GeneratorPrefab = townRewardFloors.GetRandom(rndEvent);
            var floor2 = new FloorData
            {
                guid = System.Guid.NewGuid().ToString(),
                name = floor2GeneratorPrefab.name,
                stageName = this.name,
                seed = floorSeed,
                globalX = globalX++,
                globalY = stageOrder,
                nodeProgress = floorCount,
                prefabAssetId = floor2GeneratorPrefab.GetComponent<NetworkIdentity>().assetId,
                mainEventType = randomType,
                threatType = randomNodeEvent.threatType,
                difficulty = rndEvent.Next(firstDifficulty, lastDifficulty + 1),
                nodeAnchoredPositionX = posRnd.Next(-15, 15),
                nodeAnchoredPositionY = floorCount * (-distanceBetweenNodes) + posRnd.Next(-15, 15),
                disturbance = "",
                isHidden = true,
                isAnvilFirstReward = randomNodeEvent.isAnvilFirstReward
            };
            otherFloors2.Add(floor2);

            // 연결 설정
            floor1.connectionToOtherFloors = new[] { floor2.guid };

            // After the last pair, floorCount is one past the last event row. The boss uses that
            // row.
            floorCount++;
        }
        
        
        // 4. 이벤트 순서 섞기
        ArrayExtensions.Shuffle(otherFloors, new System.Random(seed + 97));
        // nodeProgress and positions were set before the shuffle, so the shuffle only changes the
        // order of visible floors in the returned array. Its separate seed+97 generator leaves
        // rndEvent untouched.
        floors.AddRange(otherFloors);
        // Hidden reward floors follow all visible floors, in their creation order.
        floors.AddRange(otherFloors2);
        
        // 필수층 추가
        foreach (var preset in essentialFloorPrefabs)
        {
            // Essential floors are hidden, use nodeProgress -1, and sit at a fixed off-map anchor
            // (-1280, 0), keeping them out of the event rows.
            var essential = new FloorData
            {
                guid = System.Guid.NewGuid().ToString(),
                name = preset.name,
                stageName = this.name,
                seed = rndEvent.Next(),
                prefabAssetId = preset.GetComponent<NetworkIdentity>().assetId,
                hasTraveler = false,
                isHidden = true,
                globalY = stageOrder,
                globalX = globalX++,
                nodeProgress = -1,
                nodeAnchoredPositionX = -1280,
                nodeAnchoredPositionY = 0,
                disturbance = ""
            };
            // Each essential floor still draws a seed from rndEvent, so the length of
            // essentialFloorPrefabs shifts the boss seed.
            floors.Add(essential);
        }
        
        // 보스전 층 생성
        var bossGenerator = bossFloors.GetRandom(sRnd);
        // The boss keeps its prefab's own event and threat types, uses lastDifficulty, and is
        // centered at X 0 on the row after the last pair.
        FloorData bossFloorData = new FloorData
        {
            guid = System.Guid.NewGuid().ToString(),
            name = bossGenerator.name,
            stageName = this.name,
            seed = rndEvent.Next(),
            globalY = stageOrder, // stageOrder를 받아서 globalY에 저장
            globalX = globalX++,
            nodeProgress = floorCount,
            prefabAssetId = bossGenerator.GetComponent<NetworkIdentity>().assetId,
            hasTraveler = false,
            difficulty = this.lastDifficulty,
            mainEventType = bossGenerator.floorMainEventType,
            threatType = bossGenerator.floorThreatType,
            nodeAnchoredPositionX = 0,
            nodeAnchoredPositionY = floorCount * (-distanceBetweenNodes) + posRnd.Next(-15, 15),
            disturbance = ""
        };
        floors.Add(bossFloorData);
        
        // 탐험 가능한 층에 비밀방을 배치하는 로직
        var rnd = new System.Random(seed + 1000);
        // The secret room count is capped by the number of exploration-enabled candidates.
        // Example: a constant of 2 with only 1 candidate marks just that one.
        var numRoomsToGenerateSecretRoom = Mathf.Min(KeywordDatabase.GetConstValue("grasslandTownStageHiddenRoomFloorCount", true), hiddenRoomProps.Count);
        for (var i = 0; i < numRoomsToGenerateSecretRoom; i++)
        {
            // Removing each pick keeps a floor from being chosen twice. The seed+1000 generator
            // keeps these picks separate from the event draws.
            var index = rnd.Next(0, hiddenRoomProps.Count);
            var roomToChange = hiddenRoomProps[index];
            hiddenRoomProps.RemoveAt(index);
            roomToChange.hiddenRoomCount = 1;
            Debug.Log($"비밀방 생성 : {roomToChange.nodeProgress}, {roomToChange.mainEventType}");
        }

        
        // 보상 상점 있나 확인
        var rndShop = new System.Random(seed + 99);
        if (rewardProps.Count > 0)
        {
            var rndGen = rewardProps.GetRandom(rndShop);
            // A RedMerchant value above 0 in the running dungeon gives merchant type 2. Type 1 is
            // used otherwise, including when no DungeonManager instance exists.
            if (DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.TryGetValue("RedMerchant", out var redMerchantCount) && redMerchantCount > 0)
            {
                rndGen.generateMerchantType = 2;
            }
            else
            {
                rndGen.generateMerchantType = 1;
            }
        }
        
        // 유랑 상인 있나 확인
        var randEteShop = new System.Random(seed + 98);
        // One exploration floor gets the traveler. It can be the same floor that got the merchant
        // or a secret room, since the lists share members.
        if (explorationProps.Count > 0)
        {
            var ranEx = explorationProps.GetRandom(randEteShop);
            ranEx.hasTraveler = true;
        }

        // Order of the result: start floor, shuffled visible event floors, hidden reward floors,
        // essential floors, boss floor.
        return floors.ToArray();
    }

    /// <summary>
    /// Adds to the base set every floor prefab this asset references. The HashSet drops prefabs
    /// shared between arrays.
    /// </summary>
    protected override void GetAllPrefabsInner(HashSet<GameObject> list)
    {
        base.GetAllPrefabsInner(list);

        // The Unity null checks skip empty slots and events without a floorPrefab, so unset
        // inspector entries don't add nulls.
        foreach (var nodeEvent in nodeEventForAnvilFirst)
        {
            if (nodeEvent && nodeEvent.floorPrefab)
                list.Add(nodeEvent.floorPrefab.gameObject);
        }

        foreach (var nodeEvent in nodeEvents)
        {
            if (nodeEvent && nodeEvent.floorPrefab)
                list.Add(nodeEvent.floorPrefab.gameObject);
        }

        // Boss, town reward and essential arrays hold FloorGenerator components, so each entry's
        // GameObject is what gets added.
        foreach (var bossFloor in bossFloors)
        {
            if (bossFloor)
                list.Add(bossFloor.gameObject);
        }

        foreach (var rewardFloor in townRewardFloors)
        {
            if (rewardFloor)
                list.Add(rewardFloor.gameObject);
        }

        foreach (var essentialFloor in essentialFloorPrefabs)
        {
            if (essentialFloor)
                list.Add(essentialFloor.gameObject);
        }
    }
}
