/*
 * Runs a server-driven enemy encounter over a rectangular area. Update starts spawning when a
 * player enters the detect area (ambush) or once the loading screen fades (spawnOnStart).
 * StartSpawn, NextPhase, NextSpawn and the SpawnEnemy coroutine then walk each phase's spawn data
 * entries one at a time, and each entry waits for the coroutine to finish before the next begins.
 * Every enemy is placed and rolled from a System.Random seeded with RandomID, then scaled by the
 * bonus fields, hard mode settings and player count. During an ambush the server pins players in
 * as challengers, closes doors and enables traps until the area is cleared, while clients clamp
 * their own observer inside the area as long as playerPrevent is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using System.Runtime.InteropServices;
using Debug = UnityEngine.Debug;

public class RandomEnemyPhaseSpawner : NetworkAreaProp, IRandomID
{
    /// <summary>
    /// StartSpawn seeds spawnSeed from this value, so SetRandomID must run before spawning; the
    /// same ID gives the same sequence of random numbers.
    /// </summary>
    public int RandomID { get; private set; } = -1;
    
    public bool assignAggressiveGreeting;
    
    [Header("Spawn Seed")]
    private System.Random spawnSeed;
    public string minimapElementName_Cleared = "BattleArea_Cleared";
    [Header("Unit Die AddOns")]
    public GameObject dynamiteAddOn;
    public string hardBattleParameter = "";

    /// <summary>
    /// 범위 발동 영역 시작 좌표
    /// </summary>
    [Header("Detect&Prevent Area")]
    [SyncVar] public Vector2 detectArea_lb;
    /// <summary>
    /// 범위 발동 영역 끝 좌표
    /// </summary>
    [SyncVar] public Vector2 detectArea_rt;
    [SyncVar] public bool playerPrevent;

    public bool NetworkplayerPrevent
    {
        get => playerPrevent;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref playerPrevent, 8uL, null);
    }

    /// <summary>
    /// Client-side flag that is true while this spawner holds the observer's position clamp. It
    /// makes the clamp apply once and release once, including in OnDestroy.
    /// </summary>
    bool hasPlayerPrevented;
    
    /// <summary>
    /// 적 스폰 영역 시작 좌표
    /// </summary>
    [Header("Spawn Area")]
    public Vector2 spawnArea_lb;
    /// <summary>
    /// 적 스폰 영역 끝 좌표
    /// </summary>
    public Vector2 spawnArea_rt;
    /// <summary>
    /// StartSpawn sets isSpawned. Update sets isCleared once the last phase has run and no spawned
    /// unit is alive.
    /// </summary>
    [SyncVar] public bool isSpawned;
    [SyncVar] public bool isCleared;
    
    [Header("Spawn Process")]
    public bool enableSpawn = true;
    public MonsterSpawnPhases spawnPhases = new MonsterSpawnPhases();
    public bool spawnOnStart = true;
    /// <summary>
    /// True from StartSpawn until NextPhase runs past the last phase. While it is true, Update
    /// drives the phase steps instead of the clear check.
    /// </summary>
    private bool spawning;
    /// <summary>
    /// -1 means no phase is active, both before StartSpawn and after the last phase.
    /// </summary>
    private int currentSpawnPhaseIdx = -1;
    /// <summary>
    /// Index into the current phase's spawnDatas. -1 means every entry of the phase has been
    /// issued, so Update tests the phase's clear condition.
    /// </summary>
    private int currentEnemyIdx = -1;
    /// <summary>
    /// NextSpawn sets this and the end of SpawnEnemy clears it. Update therefore issues the next
    /// entry only after the previous one has finished, including its appearance wait.
    /// </summary>
    private bool isSpawnCoroutineRunning;
    private Timer waitTimer = new Timer(0f);
    
    [Header("Alert")]
    /// <summary>
    /// When Spawn == Ambush, UnitSpawner for creating Alert Object
    /// </summary>
    public GameObject alertObject;
    public FMODUnity.StudioEventEmitter alertSountEvent;
    
    /// <summary>
    /// Every enemy this spawner created. Live entries are counted for the unit cap, the phase
    /// advance and the clear check, and dead entries stay in the list until the area is cleared.
    /// </summary>
    List<UnitAvatar> spawned = new List<UnitAvatar>();
    
    [Header("Spawn Bonus")]
    public int expBonus;
    public float additionalHPPercent;
    public float additionalAtkPercent;
    public int additionalDefense;
    public int additionalUnitCountLimit;

    public event Action OnClear;
    
    [Header("Door on server")]
    private List<RoomDoor> roomDoors = new List<RoomDoor>();
    
    [Header("Trabs on server")]
    private List<ITrap> traps = new List<ITrap>();
    
    /// <summary>
    /// Players the server has pinned into the ambush. Only Update adds or removes them, and
    /// OnDestroy stops their battle.
    /// </summary>
    [Header("Server Challengers")]
    private List<PlayerAvatar> challengers = new List<PlayerAvatar>();
    /// <summary>
    /// These two flags make the door and trap toggles in Update happen once per change of battle
    /// state instead of every frame.
    /// </summary>
    private bool doorClosed;
    private bool trapsAvailable;
    
    /// <summary>
    /// Base cap on live enemies. The index is MultiplayerList.Count minus one, read with the Clamp
    /// access type, so one player gives 5 and three give 6.
    /// </summary>
    static int[] MultiplayerLimit = { 5, 5, 6, 7, 7, 8, 9, 10, 11};
    /// <summary>
    /// Static, so the count toward the next protection-point enemy carries across every spawner.
    /// </summary>
    private static int protectionPointSpawnCounter = 0;
    private int hardModeStageProgress = -1;

    public static int ProtectionPointSpawnCounter
    {
        get => protectionPointSpawnCounter;
    }
    
    public static void SetProtectionPointSpawnCounter(int value) => protectionPointSpawnCounter = value;

    /// <summary>
    /// Computes the value once and caches it with a floor of 1. A missing DungeonManager (-1) or a
    /// progress of 0 both give 1, and since the cached value is then positive it is never
    /// recomputed.
    /// </summary>
    int GetHardModeStageProgress()
    {
        if (hardModeStageProgress < 0)
        {
            int stageProgress = DungeonManager.Instance ? DungeonManager.Instance.GetStageProgressAtPosition(transform.position) : -1;
            hardModeStageProgress = Mathf.Max(1, stageProgress);
        }
        
        return hardModeStageProgress;
    }
    
    protected override void OnDestroy()
    {
        base.OnDestroy();
        
        // Releases the observer clamp the client applied in Update, so the player is not left
        // bounded by a destroyed area.
        if (hasPlayerPrevented && GameCamera.Instance)
        {
            PlayerAvatar observer = GameCamera.Instance.Observer;
        
            if(observer)
                observer.TopdownRigidbody.ResetPreventPosition(1);
        }

        // Challengers still in the fight when its floor is released (the host took everyone on) leave it too.
        if (NetworkServer.active)
            foreach (var challenger in challengers)
                if (challenger)
                    challenger.StopBattle();
        
        OnClear = null;
    }

    /// <summary>
    /// Draws the spawn area in red and the detect area in yellow, each centred between its corners
    /// and sized by their difference.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireCube( (spawnArea_lb + spawnArea_rt) / 2, spawnArea_rt - spawnArea_lb );
        
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireCube( (detectArea_lb + detectArea_rt) / 2, detectArea_rt - detectArea_lb );
    }
    
    void Update()
    {
        if (isServer && enableSpawn)
        {
            //===========================================
            // 전투 범위 내 플레이어 전투 시작/정지
            if (isSpawned && !isCleared && spawnPhases.ambush)
            {
                // Ambush battle in progress: walks every connection each frame to drop dead
                // challengers and enlist newly arrived live players.
                foreach (var conn in NetworkServer.connections.Values)
                {
                    if (conn.identity)
                    {
                        PlayerAvatar player = conn.identity.GetComponent<PlayerAvatar>();

                        if (challengers.Contains(player))
                        {
                            // A dead challenger leaves the battle and its followers lose their
                            // clamp. It can be enlisted again if it is alive inside the area
                            // later.
                            if (player.IsDead)
                            {
                                Debug.Log($"{player} 전투 에어리어에 정착 해제");
                                player.StopBattle();
                                
                                foreach (var follower in player.followers)
                                    if(follower)
                                        follower.TopdownRigidbody.ResetPreventPosition(1);
                                
                                challengers.Remove(player);
                            }
                        }
                        else if (player && !player.IsDead)
                        {
                            Vector3 pos = player.transform.position;

                            // The bounds test is inclusive on all four edges, so a player exactly
                            // on the border counts as inside.
                            if (pos.x >= detectArea_lb.x && pos.y >= detectArea_lb.y && pos.x <= detectArea_rt.x && pos.y <= detectArea_rt.y)
                            {
                                player.StartBattle();

                                foreach (var follower in player.followers)
                                {
                                    if (follower)
                                    {
                                        // The follower's width plus 0.25 to 0.5 sets how far from
                                        // the player it is placed. A spot is accepted only if
                                        // neither a ray from the player nor a circle of 0.75 of
                                        // the width hits the blocking layer.
                                        float radius = 0f;
                                        if (follower.TopdownActor)
                                            radius = follower.TopdownActor.size.x;
                           
                                        Vector3 targetPosition;
                                        int safetyCounter = 100;
                                        do
                                        {
                                            Vector3 dir = UnityEngine.Random.insideUnitCircle;
                                            targetPosition = player.transform.position + dir.normalized * (radius + UnityEngine.Random.Range(0.25f, 0.5f));
                                
                                            Vector2 checkDir = targetPosition - player.transform.position;
                                            if (!Physics2D.Raycast(player.transform.position, checkDir.normalized, checkDir.magnitude + radius * 0.75f, CombatManager.BlockCharacterLayerMask) 
                                                && !Physics2D.OverlapCircle(targetPosition, radius * 0.75f, CombatManager.BlockCharacterLayerMask))
                                                break;
                                            safetyCounter--;
                                        } while (safetyCounter > 0);

                                        // After 100 failed tries the follower goes onto the
                                        // player's own position.
                                        if (safetyCounter <= 0) targetPosition = player.transform.position;
                                        
                                        follower.ReqSetPosition(targetPosition);
                                        // Followers are bounded by the detect area shrunk by 1.125
                                        // on every side, the same box used for players and
                                        // enemies.
                                        follower.TopdownRigidbody.PreventPosition(1, detectArea_lb + new Vector2(1.125f, 1.125f), detectArea_rt - new Vector2(1.125f, 1.125f));
                                    }
                                }
                                
                                challengers.Add(player);
                            }
                        }
                    }
                }

                // Doors and traps registered through AddDoors and AddTraps switch once when the
                // battle state is first seen.
                if (!doorClosed)
                {
                    doorClosed = true;
                    foreach (var door in roomDoors)
                        if (door)
                            door.Close();
                }

                if (!trapsAvailable)
                {
                    foreach (var trap in traps)
                        trap.SetAvailable(true);

                    trapsAvailable = true;
                }
            }
            else
            {
                // Outside a live ambush, including right after clearing, every remaining
                // challenger is released. The list is walked backwards so RemoveAt does not skip
                // entries.
                for (int i = challengers.Count - 1; i >= 0; i--)
                {
                    Debug.Log($"{challengers[i]} 전투 에어리어에 정착 해제");
                    challengers[i].StopBattle();
                    challengers[i].OnEndSpawnerBattle?.Invoke();

                    foreach (var follower in challengers[i].followers)
                        if(follower)
                            follower.TopdownRigidbody.ResetPreventPosition(1);
                    
                    challengers.RemoveAt(i);
                }

                if (doorClosed)
                {
                    doorClosed = false;
                    foreach (var door in roomDoors)
                        if (door)
                            door.Open();
                }

                if (trapsAvailable)
                {
                    foreach (var trap in traps)
                        trap.SetAvailable(false);

                    trapsAvailable = false;
                }
            }
            //===========================================
            
            if (!isSpawned)
            {
                ScreenFader screenFader = ScreenFader.Instance;
                // Spawning waits while a screen fader exists and its loading image alpha is above
                // 0.01.
                bool isScreenFaderShowing = !screenFader || screenFader.loadingScreenImage.alpha <= .01f;
                if (isScreenFaderShowing == false) return;
                
                if (spawnPhases.ambush)
                {
                    foreach (var conn in NetworkServer.connections.Values)
                    {
                        if (conn.identity && conn.identity.TryGetComponent(out PlayerAvatar avatar))
                        {
                            Vector3 pos = conn.identity.transform.position;

                            // Every player found inside the area this frame gets the ambush alert.
                            // Only the first triggers StartSpawn, because StartSpawn sets
                            // isSpawned unless the spawner has no phases.
                            if (pos.x >= detectArea_lb.x && pos.y >= detectArea_lb.y && pos.x <= detectArea_rt.x && pos.y <= detectArea_rt.y)
                            {
                                TargetAmbush(avatar.connectionToClient);
                                if (!isSpawned)
                                    StartSpawn();
                            }
                        }
                    }
                }
                else if (spawnOnStart)
                {
                    StartSpawn();
                }
            }
            else if (!spawning)
            {
                // After the last phase, the area clears on the first frame with no live spawned
                // unit.
                if(isCleared) return;
                
                int spawnedCount = 0;
                foreach (var unit in spawned)
                    if(unit && !unit.IsDead)
                        spawnedCount++;

                if (spawnedCount == 0)
                {
                    // Dropping playerPrevent makes each client release its observer clamp in
                    // Update.
                    playerPrevent = false;
                    isCleared = true;
                    OnClear?.Invoke();
                    
                    spawned.Clear();
                    // Marks the map element as used.
                    NetworkisMapElementUsed = true;
                }
            }
            else
            {
                // 몬스터 스폰 중이지 않다면 중앙 액션 리턴
                if (currentSpawnPhaseIdx == -1)
                    return;

                // 현재 스폰중인 웨이브의 마지막 몬스터일 시 다음 페이즈 넘어감 검사
                if (currentEnemyIdx == -1)
                {
                    // Reached once every entry of the phase has been issued. A clear type not
                    // handled below leaves the condition false, so the phase does not advance.
                    bool nextPhaseCondition = false;
                    int remaining = 0;
                    
                    foreach (var unit in spawned)
                        if(unit && !unit.IsDead)
                            remaining++;

                    switch (spawnPhases.phases[currentSpawnPhaseIdx].clearType)
                    {
                        // 해치우면 다음 페이즈
                        case SpawnPhaseClearType.CLEAR:
                            nextPhaseCondition = remaining == 0;
                            break;
                        
                        // 몇 마리 남으면
                        case SpawnPhaseClearType.FEWREMAINING:
                            int waveTotalCount = 0;
                            foreach (var spawnData in spawnPhases.phases[currentSpawnPhaseIdx].spawnDatas)
                                waveTotalCount += spawnData.count;
                            // The phase ends when at most a fifth of its total count is alive,
                            // clamped to 1–4. For example, 12 enemies give round(2.4) = 2, 3 give
                            // 1 and 30 give 4.
                            nextPhaseCondition = remaining <= Mathf.Clamp(Mathf.RoundToInt(waveTotalCount * 0.2f), 1, 4);
                            break;
                    }
                    
                    // 다음 페이즈 조건을 충족했는지.
                    if(nextPhaseCondition)
                        NextPhase();
                    
                    return;
                }
                
                // 스폰 할거 남았으면 틱 지연되기도 하기에 여기서 한 번 검사
                if(!isSpawnCoroutineRunning)
                    NextSpawn();
            }
        }

        if (isClient)
        {
            if (GameCamera.Instance)
            {
                PlayerAvatar observer = GameCamera.Instance.Observer;
        
                if(observer)
                {
                    // The client clamps the observer once on entering the area and releases it
                    // when the prevent flag drops, the observer dies or a move the game makes (a
                    // travel, a teleport) takes it out of the area: walking out is what the clamp stops.
                    Vector3 pos = observer.transform.position;
                    // Each client clamps only its own observer, and only while it is alive inside
                    // the synced detect area with playerPrevent set.
                    if (playerPrevent && !observer.IsDead && pos.x >= detectArea_lb.x && pos.y >= detectArea_lb.y && pos.x <= detectArea_rt.x && pos.y <= detectArea_rt.y)
                    {
                        if (!hasPlayerPrevented)
                        {
                            observer.TopdownRigidbody.PreventPosition(1, detectArea_lb + new Vector2(1.125f, 1.125f), detectArea_rt - new Vector2(1.125f, 1.125f));
                            hasPlayerPrevented = true;
                        }
                    }
                    else
                        if(hasPlayerPrevented)
                        {
                            observer.TopdownRigidbody.ResetPreventPosition(1);
                            hasPlayerPrevented = false;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Runs on the client of the given connection only and shows the ambush alert there.
    /// </summary>
    [TargetRpc]
    void TargetAmbush(NetworkConnectionToClient conn)
    {
        if (UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_BattleAlert>().AmbushAlert();
        }
    }

    /// <summary>
    /// Set bounds of Player Detect Area
    /// </summary>
    /// <param name="lb"></param>
    /// <param name="rt"></param>
    public void InitializeDetectArea(Vector2 lb, Vector2 rt)
    {
        // Both bounds are SyncVars, so values set on the server reach clients for their observer
        // clamp.
        detectArea_lb = lb;
        detectArea_rt = rt;
    }

    /// <summary>
    /// Set bounds of Spawn Area
    /// </summary>
    /// <param name="lb"></param>
    /// <param name="rt"></param>
    public void InitializeSpawnArea(Vector2 lb, Vector2 rt)
    {
        spawnArea_lb = lb;
        spawnArea_rt = rt;
    }

    [Server]
    public void AddDoors(IEnumerable<RoomDoor> d)
    {
        // Server only. Update closes these doors and enables the traps when an ambush battle
        // starts, and reverses this once it is not running.
        roomDoors.AddRange(d);
    }
    
    [Server]
    public void AddTraps(IEnumerable<ITrap> d)
    {
        traps.AddRange(d);
    }

    [Server]
    public void StartSpawn()
    {
        // With no phases nothing is set, so a triggering Update calls this again on later frames.
        if (spawnPhases.phases.Count == 0)
        {
            return;
        }
        
        // A fresh generator on each start, seeded by RandomID, so one ID reproduces the random
        // sequence.
        spawnSeed = new System.Random(RandomID);

        playerPrevent = true;
        isSpawned = true;
        
        spawning = true;
        
        // 몬스터 스폰 시작
        currentSpawnPhaseIdx = -1;
        NextPhase();
    }

    public void SetRandomID(int id)
    {
        RandomID = id;
    }

    /// <summary>
    /// 몬스터 스폰 페이즈 넘기기
    /// </summary>
    void NextPhase()
    {
        // 다음 페이즈로 넘어가기
        currentSpawnPhaseIdx++;
                
        // 몬스터 스폰 웨이브 인덱스 초기화
        currentEnemyIdx = -1;
        
        // 더 이상 스폰할 웨이브 없는지
        if (currentSpawnPhaseIdx >= spawnPhases.phases.Count)
        {
            // Past the last phase: spawning ends and Update switches to the clear check.
            spawning = false;
            currentSpawnPhaseIdx = -1;
        }
        else
        {
            // A phase starts its first entry at once, without waiting for Update.
            NextSpawn();
        }
    }

    void NextSpawn()
    {
        // 몬스터 스폰 웨이브 인덱스 넘기기
        currentEnemyIdx++;

        // 다음 스폰할 타입이 없으면 리턴
        if (currentEnemyIdx >= spawnPhases.phases[currentSpawnPhaseIdx].spawnDatas.Count)
        {
            // A phase with no spawn data ends here immediately. Update then tests its clear
            // condition against the units still alive.
            currentEnemyIdx = -1;
        }
        else
        {
            // 코루틴으로 전투 시작, 증원 천천히 나오게
            isSpawnCoroutineRunning = true;
            StartCoroutine(SpawnEnemy());
        }
    }
    
    /// <summary>
    /// Spawns data.count enemies of one entry, 0.1 s apart, then waits the appearance time before
    /// freeing Update to issue the next entry.
    /// </summary>
    IEnumerator SpawnEnemy()
    {
        // Only the very first entry of an ambush with an alert object waits 1.38 s before
        // spawning.
        if (spawnPhases.ambush && currentSpawnPhaseIdx == 0 && currentEnemyIdx == 0 && alertObject)
        {
            yield return new WaitForSeconds(1.38f);
        }

        MonsterSpawnData data = spawnPhases.phases[currentSpawnPhaseIdx].spawnDatas[currentEnemyIdx];
        for (int i = 0; i < data.count; i++)
        {
            //몬스터 수 제한
            int unitCount = 0;
            foreach (var unit in spawned)
                if(unit && !unit.IsDead)
                    unitCount++;
            // The live cap grows with player count and additionalUnitCountLimit.
            int unitCountLimit = MultiplayerLimit.SafeRandomAccess( PlayerSpawner.MultiplayerList.Count - 1, ArrayExtensions.ERandomAccessType.Clamp ) + additionalUnitCountLimit;
            if (DungeonManager.Instance && DungeonManager.Instance.hardModeEnvironment.TryGetValue("PROLIFERATE", out int proliferate))
            {
                // PROLIFERATE raises the cap by four times its percent. For example, a cap of 6
                // with 25 adds ceil(6 × 0.25 × 4) = 6 for a cap of 12.
                int additionalReinforces = Mathf.CeilToInt(unitCountLimit * (proliferate / 100f) * 4);
                unitCountLimit += additionalReinforces;
            }
            
            // At the cap, the coroutine waits a frame and retries the same enemy: i-- undoes the
            // loop's increment.
            if (unitCount >= unitCountLimit)
            {
                yield return null;
                i--;
                continue;
            }
            
            Vector2 spawnArea_size = spawnArea_rt - spawnArea_lb;
            Vector2 spawnArea_origin = spawnArea_lb;

            // Picks a seeded point in the spawn area and redraws once per frame until a 1.5-radius
            // circle there hits nothing on the blocking layer.
            Vector2 randomPos = new Vector2((float)spawnSeed.NextDouble() * spawnArea_size.x, (float)spawnSeed.NextDouble() * spawnArea_size.y);
            while (Physics2D.CircleCast(spawnArea_origin + randomPos, 1.5f, Vector2.zero, 0, CombatManager.BlockCharacterLayerMask))
            {
                yield return null;
                randomPos = new Vector2((float)spawnSeed.NextDouble() * spawnArea_size.x, (float)spawnSeed.NextDouble() * spawnArea_size.y);
            }
            
            // Appearance effects apply to every enemy except the first phase of a spawner that is
            // not an ambush.
            bool useApperance = true;
            if (!spawnPhases.ambush && currentSpawnPhaseIdx == 0) // 기습이 아닌 경우 첫번째 웨이브만 그렇지 않은 경우 모두
                useApperance = false;

            // The spawn target index is drawn from the seed over the entity's spawnTargets.
            UnitAvatar enemy = data.spawnEntity.Spawn(spawnSeed.Next(0, data.spawnEntity.spawnTargets.Length), spawnArea_origin + randomPos, transform.parent, useApperance);
            UnitAI_NewBasic enemyAI = enemy.GetComponent<UnitAI_NewBasic>();

            if (useApperance && data.spawnEntity.apperance)
            {
                var apperanceData = DungeonManager.Instance.FindApperanceData(data.spawnEntity.apperance.name);
                if (apperanceData)
                {
                    apperanceData.ApperanceInitialize(enemyAI);
                    StartCoroutine(apperanceData.Appear(enemyAI));
                }
            }

            // Stats are changed after NetworkServer.Spawn through the Network setters, so the
            // synced values are updated as well.
            NetworkServer.Spawn(enemy.gameObject);

            // Each HP step reads the maxHp left by the step before, so the percentages compound.
            // For example, 100 with 20% becomes 120, and MORE_HP then makes it 156.
            enemy.NetworkmaxHp = enemy.maxHp + enemy.maxHp * (additionalHPPercent / 100f);
            // Attack bonuses are truncated to int, so 15 with 10% gains 1.
            enemy.Networkattack = enemy.attack + (int)(enemy.attack * additionalAtkPercent / 100f);
            enemy.AddCustomStat(ECustomStat.DamageReduction, additionalDefense);

            if (HardModeManager.Instance.IsHardMode)
            {
                if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("FEROCIOUSCLAWS", out int rabies))
                {
                    enemy.AddCustomStat(ECustomStat.AllDamageBonus, rabies);
                }

                if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("TENACIOUSBODY", out int tenacious))
                {
                    enemy.NetworkmaxHp = enemy.maxHp + enemy.maxHp * (tenacious / 100f);
                }

                if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("AGILECLAWS", out int agility))
                {
                    enemy.AddCustomStat(ECustomStat.AttackSpeed, agility);
                    enemy.NetworkmoveSpeedMultiplier = enemy.moveSpeedMultiplier + (agility * 0.01f);
                }

                // The shared static counter gives every Nth enemy, N from the keyword constant,
                // counted across all spawners in hard mode, a protection point of the value times
                // the stage progress. A constant of 0 or less turns this off without counting.
                if (DungeonManager.Instance.hardModeEnvironment.TryGetValue("PROTECTIONPOINT", out int protectionPoint))
                {
                    int protectionPointCounter = KeywordDatabase.GetConstValue( "HardProtectionPointCounter" );
                    if (protectionPointCounter > 0)
                    {
                        protectionPointSpawnCounter++;
                        if (protectionPointSpawnCounter >= protectionPointCounter)
                        {
                            protectionPointSpawnCounter = 0;
                            enemy.NetworkprotectionPoint = protectionPoint * GetHardModeStageProgress();
                        }
                    }
                }

                if (enemy.monsterType == EMonsterType.Animal && DungeonManager.Instance.hardModeEnvironment.TryGetValue("SLYSTEPS", out int slySteps))
                {
                    enemy.AddCustomStat(ECustomStat.Evasion, slySteps);
                }
            }

            if (hardBattleParameter == "MORE_HP")
            {
                enemy.NetworkmaxHp = enemy.maxHp + enemy.maxHp * 0.3f;
            }
            else if (hardBattleParameter == "MORE_DMG")
            {
                enemy.Networkattack = enemy.attack + (int)(enemy.attack * 0.15f);
            }

            // Player count here is the server's connection count, not the MultiplayerList used for
            // the cap. Three connections add twice the per-player HP and damage bonus.
            int playerCount = NetworkServer.connections.Count;
            int additionalPlayerCount = playerCount - 1;
            if (playerCount > 1)
            {
                enemy.NetworkmaxHp = enemy.maxHp + enemy.maxHp * (KeywordDatabase.GetConstValue("miniEnemyBonusHpByPlayerNumber") / 100f) * additionalPlayerCount;
                enemy.AddCustomStat(ECustomStat.AllDamageBonus, KeywordDatabase.GetConstValue("miniEnemyBonusDamageByPlayerNumber") * additionalPlayerCount);
            }

            // Four or more connections add a further 10% on top of the compounded HP.
            if (playerCount >= 4)
            {
                enemy.NetworkmaxHp = enemy.maxHp + enemy.maxHp * 0.1f;
            }

            if (PlayerInputController.Instance && PlayerInputController.Instance.isTestMode)
            {
                var hpmultiplierGet = DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("TEST_EnemyHpMultiplier", 0);
                enemy.NetworkmaxHp = enemy.maxHp + enemy.maxHp * (hpmultiplierGet / 100f);
            }

            // Full heal so current HP matches the final compounded maximum.
            enemy.HealPercent(100f, true);
            // The unit's own random ID is drawn from the spawner's seed.
            enemy.SetRandomID(spawnSeed.Next());
            
            // Enemies are bounded to the detect area shrunk by 1.125 on every side, like the
            // challengers.
            enemy.TopdownRigidbody.PreventPosition(1, detectArea_lb + new Vector2(1.125f, 1.125f), detectArea_rt - new Vector2(1.125f, 1.125f));

            if (hardBattleParameter == "DYNAMITE")
                Instantiate(dynamiteAddOn, enemy.transform).GetComponent<UnitAddon_CreateBulletOnDie>().Initialize(enemy);

            int superArmorPercent = data.spawnEntity.superArmorPercent;
            // With SUPERARMOR, a seeded roll gives about one enemy in three 50 extra super armor
            // percent.
            if (hardBattleParameter == "SUPERARMOR" && spawnSeed.NextDouble() < 0.33333f)
            {
                superArmorPercent += 50;
            }

            enemy.TurnOnSuperArmor(enemy.MaxHp * superArmorPercent / 100f);

            enemy.hideCorpseAfterDead = true;

            DropItemOnDie dropper = enemy.GetComponent<DropItemOnDie>();
            if (dropper)
            {
                dropper.randomDropMoneyPercent = data.moneyDropPercent;
                dropper.SetEXPBonus( expBonus );
            }
            
            // The unit joins the list only once its setup is done, so the cap check and clear
            // checks count it from here.
            spawned.Add(enemy);

            if (data.spawnEntity.canHaveSocialId)
            {
                LocalizedString socialId = data.spawnEntity.randomNames.GetRandom(spawnSeed);
                // The name key comes from the seed, but the Guid and the greeting are not seeded,
                // so they differ between runs.
                enemyAI.SetSocialID(System.Guid.NewGuid().ToString(), socialId.key, EPersonality.Aggressive, EFactionAlignment.Neutral);
                if (assignAggressiveGreeting)
                {
                    enemyAI.SetAggressiveGreeting(data.spawnEntity.randomAggressiveGreetings.GetRandom());
                }
            }

            yield return new WaitForSeconds(0.1f);
        }

        // An entry whose entity has an appearance holds the next entry back for its wait time.
        if (data.spawnEntity.apperance)
        {
            yield return new WaitForSeconds(data.spawnEntity.apperance.GetApperanceWaitTime());
        }

        // Clearing this flag lets Update call NextSpawn for the next entry, or test the clear
        // condition after the last one.
        isSpawnCoroutineRunning = false;
    }
}
