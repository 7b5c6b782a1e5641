/*
 * Holds the server-side tuning values and runtime bookkeeping for this boss's attack patterns,
 * grouped into regions: darkness, cores, fast move, circle, laser, issen, in-and-out, summons,
 * fall guys, monuments, last pattern and a growing received-damage bonus. Two positions are Mirror
 * SyncVars, and their wrapper properties route writes through the SyncVar setter so clients
 * receive the server's value. Lists, sets and dictionaries keep spawned attacks, warnings,
 * coroutines and summoned units across frames so a pattern can find and end them as a group. Only
 * two methods have bodies: ThrowCores forwards to a client RPC, and EndFastMove resets fast-move
 * state and fires a one-shot callback.
 */
using Febucci.UI.Core;
using FMODUnity;
using Mirror;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;

public partial class Unit_QQQBoss : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// Position the last pattern aimed at. It starts at zero, so a zero value can also mean no
    /// target has been recorded yet.
    /// </summary>
    [SyncVar] private Vector2 previousPatternTargetPos = Vector2.zero;

    /// <summary>
    /// Writes go through Mirror's setter with dirty mask 2^46, and the in-and-out position below
    /// uses 2^47. The two bits are distinct, so changing one position never marks the other for
    /// sending.
    /// </summary>
    public Vector2 NetworkpreviousPatternTargetPos
    {
        get => previousPatternTargetPos;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref previousPatternTargetPos, 70368744177664uL, null);
    }

    #region Darkness

    /// <summary>
    /// Darkness defaults: outer ring radius 30, hit every 0.5 s for 15% damage, and nine target
    /// attacks 0.75 s apart. If those attacks run back to back, they span 6.75 s.
    /// </summary>
    [Header("Darkness")]
    public float darknessOuterAreaRadius = 30;
    public float darknessAreaSlamDelay = 3;
    public float darknessOuterDamageInterval = 0.5f;
    public float darknessOuterDamageRatio = 0.15f;
    public int darknessTargetAttackRepeatCount = 9;
    public float darknessTargetAttackInterval = 0.75f;
    public float darknessMoveSpeed = 1.5f;
    public float darknessTargetAttackLeadDistance = 2.5f;
    public float darknessHandFxToAttackDelay = 0.2f;
    public float darknessHandShowDelay = 0.6f;
    public float darknessSecondHandDelay = 0.1f;
    /// <summary>
    /// Zero until a darkness pattern sets it.
    /// </summary>
    private Vector2 darknessMoveDirection = Vector2.zero;
    /// <summary>
    /// Spawned attacks and slam coroutines are kept in lists so they can be stopped or despawned
    /// together when the pattern ends or is interrupted.
    /// </summary>
    private readonly List<QQQBossDarknessAttack> darknessSpawnedAttacks = new List<QQQBossDarknessAttack>();
    private readonly List<Coroutine> darknessSlamCoroutines = new List<Coroutine>();
    /// <summary>
    /// The previous position and per-frame direction start at zero, so any direction derived before
    /// the first real sample is a zero vector.
    /// </summary>
    private Vector2 darknessTargetPrevPosition = Vector2.zero;
    private Vector2 darknessTargetFrameDirection = Vector2.zero;

    #endregion Darkness

    #region Body/Core

    /// <summary>
    /// The map is keyed by body type, so it holds at most one core per type. The list gives an
    /// ordered view for orbit slot assignment. Keep both in step when cores are added or removed.
    /// </summary>
    private readonly Dictionary<EBodyType, CoreRuntime> coreMap = new Dictionary<EBodyType, CoreRuntime>();
    private readonly List<CoreRuntime> coreList = new List<CoreRuntime>();
    /// <summary>
    /// One motion coroutine per body type. A new motion for the same type should replace the stored
    /// entry, not add a second one.
    /// </summary>
    private readonly Dictionary<EBodyType, Coroutine> coreMotionCoroutines = new Dictionary<EBodyType, Coroutine>();

    [Header("Core Orbit")]
    [Tooltip("코어가 coreParent 중심에서 유지하는 반지름")]
    public float coreOrbitRadius = 1.5f;
    /// <summary>
    /// With the defaults, a core sliding at 360 deg/s gains 335 deg/s on slots orbiting at 25. A
    /// 90° move to a new slot therefore closes in about 0.27 s.
    /// </summary>
    [Tooltip("공전 각속도(deg/s). 양수 = 반시계(CCW)")]
    public float coreOrbitSpeed = 25f;
    [Tooltip("코어가 빠지거나 합류할 때 새 슬롯으로 미끄러지는 각속도(deg/s). 공전속도보다 커야 자연스럽게 따라잡음")]
    public float coreRedistributeSpeed = 360f;

    [Header("Core Enter/Exit")]
    [Tooltip("Enter 시 소켓 위로 뜨는 거리(N)")]
    public float coreEnterUpDistance = 2f;
    /// <summary>
    /// Enter rise and exit pop share the same defaults (distance 2, rate 12), so the two motions
    /// mirror each other until they are tuned apart.
    /// </summary>
    [Tooltip("Enter 상승 감쇠율(클수록 빨리 도달). 초반 빠르고 도착이 느린 ease-out")]
    public float coreEnterUpSpeed = 12f;
    [Tooltip("소켓 위에서 잠시 대기하는 시간")]
    public float coreEnterWaitTime = 0.15f;
    [Tooltip("소켓으로 다이빙하는 속도(units/sec, 빠른 등속 유지)")]
    public float coreEnterDiveSpeed = 40f;
    [Tooltip("Exit 시 소켓 기준 튀어나가는 거리")]
    public float coreExitPopDistance = 2f;
    [Tooltip("Exit 튀어나감 감쇠율(초반 빠르고 도착 느린 ease-out)")]
    public float coreExitPopSpeed = 12f;
    [Tooltip("Exit 복귀 최고 속도(units/sec). 느리게 시작해 이 속도까지 가속(ease-in)")]
    public float coreExitReturnMaxSpeed = 40f;
    /// <summary>
    /// Under constant acceleration of 60 toward a cap of 40, the return reaches top speed after
    /// about 0.67 s and 13.3 units. Shorter returns never hit the cap.
    /// </summary>
    [Tooltip("Exit 복귀 가속도(units/sec^2). 클수록 빨리 빨라짐")]
    public float coreExitReturnAccel = 60f;
    [Tooltip("코어가 소켓에 안착한 뒤 패턴 시작까지의 추가 딜레이(sec)")]
    public float patternStartDelay = 0.2f;

    [Header("Core Enter (Black)")]
    [Tooltip("Black 발악 변신: Black↑/Mud↓ 퍼지는 거리")]
    public float blackEnterUpDistance = 2f;
    [Tooltip("Black 발악 변신: 퍼짐 감쇠율(클수록 빨리 도달, ease-out)")]
    public float blackEnterUpSpeed = 12f;
    [Tooltip("Black 발악 변신: 퍼진 후 대기 시간")]
    public float blackEnterWaitTime = 0.15f;
    [Tooltip("Black 발악 변신: 소켓 다이빙 속도(units/sec, 등속)")]
    public float blackEnterDiveSpeed = 40f;

    /// <summary>
    /// At the defaults, a thrown core flies 15 units at 20 units/s, which is about 0.75 s before it
    /// is deactivated.
    /// </summary>
    [Header("Core Throw")]
    [Tooltip("죽음 연출: 코어가 바깥으로 날아가는 속도(units/sec)")]
    public float coreThrowSpeed = 20f;
    [Tooltip("죽음 연출: 이 거리만큼 날아간 뒤 비활성화")]
    public float coreThrowDistance = 15f;

    /// <summary>
    /// All eleven background colours default to the same dark grey (20, 20, 20). Changing core type
    /// shows no colour change until each colour is set separately.
    /// </summary>
    public Color noneCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color blackCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color dustyBlueCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color violetCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color blueCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color redCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color yellowCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color greenCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color orangeCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color purpleCoreBackgroundColor = new Color32(20, 20, 20, 255);
    public Color mudCoreBackgroundColor = new Color32(20, 20, 20, 255);

    /// <summary>
    /// Mirror's [Server] attribute keeps this from running on clients. The RPC then plays the throw
    /// on every client.
    /// </summary>
    [Server]
    public void ThrowCores()
    {
        RpcThrowCores();
    }

    #endregion Body/Core

    #region Fast Move

    /// <summary>
    /// A fast move ends within 0.75 units of its target, or within 0.1 units in the last pattern.
    /// It is forced to end after 0.6 s.
    /// </summary>
    public float fastMoveSpeed = 60;
    public float fastMoveMinimumSpeed = 1f;
    public float fastMoveEndDistance = 0.75f;
    public float fastMoveEndDistance_LastPattern = 0.1f;
    public float fastMoveForceEndTime = 0.6f;
    public Timer fastMoveSilhouetteFxTimer = new Timer(0.11f);
    private Vector2 fastMoveTargetPosition = Vector2.zero;

    /// <summary>
    /// Only the server does anything here, and a second call returns early because fastMoving is
    /// already false. The action is cleared only while it is still FastMove, so an action chosen
    /// during the move survives. The callback fires only on normal completion and is dropped either
    /// way, so it runs at most once per move. State is reset before the callback runs, so the
    /// callback sees the move as finished.
    /// </summary>
    public void EndFastMove(bool isCancel = false)
    {
        if (!isServer) return;
        if (!fastMoving) return;

        fastMoving = false;
        fastMoveTargetPosition = Vector2.zero;
        fastMoveTimer = 0f;

        if (currentAction == EAnimation.FastMove)
            currentAction = EAnimation.None;

        if (!isCancel)
            onEndFastMove?.Invoke();

        onEndFastMove = null;
    }

    #endregion Fast Move

    #region Circle Attack

    [Header("Circle Attack")]
    public List<float> circleAttackSizes = new List<float> { 6.25f, 6.25f, 6.25f, 6.25f };
    public List<GameObject> circleAttackFxPrefabs = new List<GameObject>();
    public float circleAttackInterval = 1f; //커질때 텀
    public float circleAttackWarningTime = 0.75f; //경고 지속 시간
    public float circleAttackAdditionalWaitTime = 0.25f; //멈춤 텀
    public int circleAttackRepeatCount = 3; //반복 횟수

    public float circleAttackCycleDelay = 1f; //사이클(4개) 사이의 텀. 사이클 간 내외원은 겹쳐지지 않는다
    [Range(0f, 1f)]
    public float circleAttackInnerRadiusRatio = 0.5f; //내원 반지름 = 원형 범위 반지름 * 이 비율 (내외원 테두리가 겹치지 않음)
    private List<UI_AOEWarning> circleAttackWarnings = new List<UI_AOEWarning>();
    /// <summary>
    /// Each entry stores an array of positions from an earlier cycle, kept so later cycles can be
    /// placed against them.
    /// </summary>
    private readonly List<Vector2[]> circleAttackEchoHistory = new List<Vector2[]>();
    private Trigger circleAttackTrigger = new Trigger();

    #endregion Circle Attack

    #region Laser Attack

    /// <summary>
    /// Defaults: 8 warnings 0.08 s apart take about 0.56 s to lay out. With a 180° repeat turn on a
    /// 180° arc, the second set faces the opposite half-circle.
    /// </summary>
    public int laserAttackRepeatCount = 2; //세트 반복 횟수
    public int laserAttackCount = 8; //레이저 경고 개수
    public float laserAttackArcAngle = 180; //경고 배치 각도 범위
    public float laserAttackRepeatAngle = 180; //세트 반복 시 레이저 방향 회전각
    public float laserAttackInterval = 0.08f; //개별 경고 간 딜레이
    [Tooltip("이전 사이클의 마지막 경고 후 다음 사이클의 첫 경고까지 간격. 발사 완료를 기다리지 않으므로 0이면 경고가 끊김 없이 이어진다")]
    public float laserAttackCycleDelay = 0.5f;
    public float laserAttackWarningTime = 0.75f; //경고 표시 후 발사까지 시간
    public float laserAttackHeadDistance = 12f; //경계선 앞으로 일찍 충돌 시작하는 거리
    public float laserAttackLength = 12f; //경고 예고선 길이
    public float laserAttackWidth = 1.25f; //충돌 판정 폭
    public float laserAttackDamageRatio = 0.5f;
    private readonly List<UI_AOEWarning_Rectangle> laserAttackWarnings = new List<UI_AOEWarning_Rectangle>();

    #endregion Laser Attack

    #region Issen Attack

    [Header("Issen Attack")]
    public float issenAttackWarningTime = 0.35f; //시전 시작 → 발사 (애니 '시전 시작' 0.35s와 일치)
    public float issenAnimationStartDelay = 0.35f; //패턴 시작 → '시전 시작' 애니 (짧은 경고 구간 동안 윈드업을 미리 끝냄)
    public float issenAnimationLeadTime = 0.05f; //보스 차기 애니 미리 시작(발 비틀기 연출). 0이면 무시
    public float issenAttackMoveSpeed = 50f; //돌진 속도 (방향은 탄 투사체라 항상 조준선 방향)
    /// <summary>
    /// At 50 units/s, a dash stopped by the 0.35 s timeout has covered up to 17.5 units.
    /// </summary>
    public float issenAttackMoveForceEndTime = 0.35f; //돌진 강제 종료 타임아웃(초). 벽에 막혀도 다음 단계로 진행
    public float issenAttackDelayBetween = 0.3f; //반복 간격
    public int issenAttackCount = 3; //반복 횟수
    public float issenAttackDamageRatio = 1f;
    public Vector2 issenAttackSize = new Vector2(1.5f, 5f);

    #region Issen Extra Attack

    [Header("Issen Extra Attack")]
    public int issenExtraAttackCount = 5; //돌진 중 총 발사 횟수
    /// <summary>
    /// The warning rectangle is 1 wide while the hit box is 0.75 wide, so the drawn warning
    /// slightly overstates the danger zone.
    /// </summary>
    public Vector2 issenExtraAttackSize = new Vector2(0.75f, 11f);
    public Vector2 issenExtraAttackWarningSize = new Vector2(1f, 11f);
    public float issenExtraAttackWarningTime = 0.6f; //경고선 표시 시간
    public float issenExtraFxDelayTime = 0.5f; //경고 시작 → 슬래시 fx
    public float issenExtraAttackDamageRatio = 1f;

    #endregion Issen Extra Attack

    /// <summary>
    /// Damage coroutines run during the dash. Their list lets every one be stopped before the next
    /// step takes over.
    /// </summary>
    private Trigger issenAttackTrigger = new Trigger();
    private List<UI_AOEWarning_Rectangle> issenExtraAttackWarnings = new List<UI_AOEWarning_Rectangle>();
    private List<Coroutine> issenDamageCoroutines = new List<Coroutine>(); //돌진 중 반복 데미지 (몬스터 잡기 호출 전 중단).
    private List<IssenExtraAttackData> issenExtraAttackDatas = new List<IssenExtraAttackData>();

    #endregion Issen Attack

    #region In And Out

    /// <summary>
    /// The outer danger area is a 30 by 18 box. The safe radius is 5.25 around a fixed point, or 7
    /// when the ring follows a target.
    /// </summary>
    public float inAndOutInnerWarningTime = 2.5f; //내원 즉발, 외각은 링 폭이 이 시간에 걸쳐 확장(끝나면 데미지)
    public float inAndOutOuterWarningTime = 1f;
    public float inAndOutTargetOuterWarningTime = 1.5f; //타겟 부착 링 폭이 이 시간에 걸쳐 확장(끝나면 데미지)
    public float inAndOutOuterSafeRadius = 5.25f;
    public float inAndOutTargetOuterSafeRadius = 7f;
    public Vector2 inAndOutOuterAreaSize = new Vector2(30f, 18f);
    public float inAndOutInnerDamageRatio = 1f;
    public float inAndOutOuterDamageRatio = 1f;
    public int inAndOutInnerPillarFxCount = 36; //내원 경고선 fx 개수. 내원에서 짝이 된 경계선은 외각 fx 선정에서 제외
    public int inAndOutOuterPillarFxCount = 64; //외각 경고선 fx 개수
    /// <summary>
    /// With 64 outer pillars made 8 per frame, the outer fx take 8 frames. The 36 inner pillars
    /// need 5 frames, the last one partly filled.
    /// </summary>
    public int inAndOutPillarFxBatchCount = 8; //fx 순차 생성 시 한 프레임에 동시에 만드는 경고선 개수
    public float inAndOutPillarFxDuration = 0.35f; //경고선 fx 유지 시간
    public float inAndOutRandomPosDistance = 4f;

    /// <summary>
    /// A public SyncVar field. Write it through NetworkinAndOutRandomPos so the change is marked
    /// for sending.
    /// </summary>
    [SyncVar] public Vector2 inAndOutRandomPos = Vector2.zero;

    public Vector2 NetworkinAndOutRandomPos
    {
        get => inAndOutRandomPos;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref inAndOutRandomPos, 140737488355328uL, null);
    }

    #endregion In And Out

    #region Summon Unit

    [Header("Summon Unit")]
    public GameObject[] summonUnitPrefabs = new GameObject[0]; //소환할 유닛 프리팹들
    public float summonUnitPatternEndDelay = 3f;
    /// <summary>
    /// Fifteen units with 14 random gaps of 0.08–0.18 s take roughly 1.1–2.5 s to appear. Each
    /// placement gets up to 30 position tries.
    /// </summary>
    public int summonUnitCount = 15;
    public Vector2 summonUnitEllipseRadius = new Vector2(6f, 3f);
    public float summonUnitCreateIntervalMin = 0.08f;
    public float summonUnitCreateIntervalMax = 0.18f;
    public int summonUnitPositionTryCount = 30;
    public float summonUnitAutoDieTime = 15f; //소환된 유닛 자동 소멸 시간
    public float summonUnitPopupRadius_Min = 3f; //튀어오르기 시작 위치 최소(보스 기준)
    public float summonUnitPopupRadius_Max = 6f; //튀어오르기 시작 위치 최대(보스 기준). 더 멀리서 시작
    public float summonUnitPopupGravity_Min = 3f; //튀어오르기 중력(칸/plus-second^2) 최소. 거리 비례 비행시간에 맞춰 선택됨
    public float summonUnitPopupGravity_Max = 6f; //튀어오르기 중력(칸/plus-second^2) 최대
    private List<UnitAvatar> summonedUnits = new List<UnitAvatar>();

    #endregion Summon Unit

    #region Fall Guys

    [Header("Fall Guys")]
    public int fallGuysRegionCount = 70;
    public int fallGuysRegionCountMultiplayer = 200;
    public float fallGuysAnimationStartDelay = 0.5f;
    public float fallGuysAnimationAttackDelay = 0.5f;

    [Tooltip("그리드 감지가 켜진 뒤 패턴이 유지되는 시간")]
    public float fallGuysPatternDuration = 12f;

    [Tooltip("플레이어 발판 위치를 검사하는 주기")]
    public float fallGuysPlayerScanInterval = 0.15f;

    public float fallGuysTileCrackDamageRatio = 0.25f;
    /// <summary>
    /// The used-id set stops a region from being picked twice. The crack dictionary is keyed by
    /// tile, so each tile holds at most one crack.
    /// </summary>
    private readonly List<List<Vector2Int>> fallGuysRegions = new List<List<Vector2Int>>();
    private readonly HashSet<int> fallGuysUsedRegionIds = new HashSet<int>();
    private readonly Dictionary<Vector2Int, QQBossAreaCrack> fallGuysTileCrackSpawnedList = new Dictionary<Vector2Int, QQBossAreaCrack>();
    public float fallGuysPerimeterBulletIntervalMin = 0.15f;
    public float fallGuysPerimeterBulletIntervalMax = 0.5f;

    /// <summary>
    /// With the default 22, spawns lie on an ellipse 22 wide on x and 11 on y.
    /// </summary>
    [Tooltip("맵 중앙(BossZoneCenter) 기준 외곽 스폰 반경(x축). y축은 아이소메트릭 비율로 절반이 적용된다.")]
    public float fallGuysPerimeterBulletSpawnRadius = 22f;

    [Tooltip("필드 조준 시 중앙 주변 분산 반경")]
    public float fallGuysPerimeterBulletAimRadius = 5f;

    /// <summary>
    /// At 0.3, about seven shots in ten aim at the field rather than a player.
    /// </summary>
    [Range(0f, 1f)]
    [Tooltip("생존 플레이어를 직접 조준할 확률. 나머지는 필드(중앙 주변 랜덤 지점) 방향. 유도는 없다.")]
    public float fallGuysPerimeterBulletPlayerAimChance = 0.3f;

    public float fallGuysPerimeterBulletDamageRatio = 0.5f;
    private readonly List<QQBossBulletHell> fallGuysPerimeterBulletInstances = new List<QQBossBulletHell>();

    #endregion

    #region Monument

    /// <summary>
    /// Both default to 2, so one cast can fill the whole alive cap.
    /// </summary>
    public int obeliskSummonerSpawnCountPerCast = 2;
    public int obeliskSummonerMaxAliveCount = 2;

    private readonly List<UnitAvatar> currentObeliskSummoners = new List<UnitAvatar>();
    private Trigger obeliskSummonerTrigger = new Trigger();
    private readonly List<Vector2> obeliskSummonerSpawnPositions = new List<Vector2>();

    #endregion

    #region Last Pattern

    [Tooltip("한 웨이브에 생성되는 레이저 수")]
    public int lastPatternLaserCountPerWave = 3;

    /// <summary>
    /// If the shrink is linear, at 10 s of the 20 s shrink the interval is 1.425 s and the radius
    /// 12.5. Generation then continues 4 s at 0.85 s and radius 7.
    /// </summary>
    [Tooltip("생성 간격: 시작 → 끝(같은 타임라인으로 반지름과 함께 축소)")]
    public float lastPatternStartInterval = 2f;
    public float lastPatternEndInterval = 0.85f;

    [Tooltip("생성 중심 오프셋. 레이저 원형 배치의 중심 = 보스존 중심 + 이 값")]
    public Vector2 lastPatternCenterOffset = Vector2.zero;

    [Tooltip("생성 반지름: 시작 → 끝")]
    public float lastPatternStartRadius = 18f;
    public float lastPatternEndRadius = 7f;

    [Tooltip("간격·반지름이 최소값까지 줄어드는 데 걸리는 시간")]
    public float lastPatternShrinkTime = 20f;

    [Tooltip("최소값 도달 후 추가로 생성을 지속하는 시간")]
    public float lastPatternExtraTime = 4f;

    [Tooltip("레이저 회전(접선 기준) ± 오차각")]
    public float lastPatternAngleJitter = 5f;

    /// <summary>
    /// Twelve sectors give 30° slices. Every sector is drawn once per bag before any repeats.
    /// </summary>
    [Tooltip("생성 각도 분산용 섹터 수. 360/K 섹터를 셔플 가방으로 소진해 전체가 고루 채워짐")]
    public int lastPatternAngleSectorCount = 12;

    [Tooltip("데미지 박스 크기(FX 실측: 가로 2, 세로 100)")]
    public float lastPatternLaserWidth = 2f;
    public float lastPatternLaserLength = 100f;

    [Tooltip("데미지 판정 주기. 한 틱에서 맞은 타겟은 다음 틱까지 무시")]
    public float lastPatternDamageInterval = 0.25f;

    public float lastPatternDamageRatio = 0.5f;

    [Tooltip("단발 레이저 발사 주기(누적 레이저와 별개 타이머, 패턴 끝까지 반복)")]
    public float oneShotLaserInterval = 6f;

    [Tooltip("경고 표시 후 발사까지 시간")]
    public float oneShotLaserWarningTime = 1f;

    [Tooltip("데미지 박스 크기")]
    public float oneShotLaserWidth = 2f;
    public float oneShotLaserLength = 100f;

    public float oneShotLaserDamageRatio = 0.5f;
    private readonly List<LastPatternLaser> lastPatternLasers = new List<LastPatternLaser>();
    List<GameObject> lastPatternLaserFxSpawnedList = new List<GameObject>();
    /// <summary>
    /// The timer literal (0.25) is independent of lastPatternDamageInterval. Editing that field in
    /// the inspector does not change this timer's period.
    /// </summary>
    Timer lastPatternDamageTimer = new Timer(0.25f);
    private readonly HashSet<CombatBehaviour> lastPatternHitBehaviours = new HashSet<CombatBehaviour>();
    private readonly List<int> lastPatternSectorBag = new List<int>();
    /// <summary>
    /// -1 means no sector has been used yet, since real sector indices start at 0.
    /// </summary>
    private int lastPatternLastSector = -1;

    #endregion

    #region Received Damage Increase

    [Header("Received Damage Increase")]
    [Tooltip("전투 시작 후 받는 피해가 증가하는 주기(초)")]
    public float receivedDamageIncreaseInterval = 40f;

    /// <summary>
    /// At +20 every 40 s, the cap of 500 is reached after 25 steps, which is 1000 s into the fight.
    /// </summary>
    [Tooltip("주기마다 증가하는 받는 피해 %p (20=받는 피해 +20%)")]
    public int receivedDamageIncreaseAmount = 20;

    [Tooltip("받는 피해 증가 누적 상한 %p. 도달하면 더 이상 오르지 않는다")]
    public int receivedDamageIncreaseMax = 500;

    #endregion
}
