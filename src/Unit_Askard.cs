/*
 * Drives a two-phase networked boss: the server runs one attack pattern at a time as a coroutine
 * (tentacle point, line, fill and wave volleys, homing bullets, a sweeping laser, a stomp and a
 * darkness barrage), while ClientRpc methods replay animation triggers, warnings, effects and
 * sounds on clients. Most patterns pause at animation beats by parking a callback in
 * onPatternReady or onPatternAttack until AttackReadyEndAnimation or AttackAnimation releases it.
 * Tentacle patterns only queue TentaclePointData entries; the server Update counts each down and
 * then spawns a bullet or a lasting AskardTentacle. CancelCurrentAction tears all of this down,
 * and the SyncVars isBattlePhase, currentPhase and the running-animation flags feed the state
 * table from SetAnimationTransition.
 */
using FMODUnity;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.InteropServices;

public class Unit_Askard : UnitAvatar
{
    /// <summary>
    /// Read by the animation state table: the IDLE state leaves for PHASE_1_IDLE or PHASE_2_IDLE
    /// only while this is true.
    /// </summary>
    [SyncVar][SerializeField] public bool isBattlePhase; //배틀 시작했는지

    /// <summary>
    /// Phases 0 and 1 share the PHASE_1 animation states and phase 2 uses the PHASE_2 ones; pattern
    /// switches branch on 0, 1 and 2, and any other value falls into their default cases.
    /// </summary>
    [SyncVar][SerializeField] public int currentPhase; //현재 애스커드 페이즈

    /// <summary>
    /// Server code assigns through this property rather than the field so Mirror marks the change
    /// for replication; PhaseUp goes through it.
    /// </summary>
    public int NetworkcurrentPhase
    {
        get => currentPhase;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref currentPhase, 140737488355328uL, null);
    }

    /// <summary>
    /// Captured in Start; the laser pattern flies back here when it ends.
    /// </summary>
    private Vector3 defaultPosition = Vector3.zero;

    /// <summary>
    /// Arena centre used to clamp the point-pattern dash and the laser aim.
    /// </summary>
    [SyncVar] public Vector3 centerPoint = Vector3.zero; //배틀 센터 포인트

    public enum EAction
    {
        None,
        Darkness,
        Tentacle_Delay,
        Tentacle_Point,
        Tentacle_Line,
        Tentacle_Fill,
        Tentacle_Wave,
        HomingBullet,
        LaserBullet,
        stompAttack,
        SimpleBullet,
    }

    /// <summary>
    /// One pending tentacle strike: a position plus a countdown. The server Update spawns it when
    /// the countdown finishes, as a bullet or, if marked remain, as a lasting AskardTentacle.
    /// </summary>
    private class TentaclePointData
    {
        public Vector3 point;
        private Timer delayTimer;

        public bool IsRemain { get; private set; }

        /// <summary>
        /// time is the delay before the strike: fill and wave pass 0, the point pattern j * 0.05
        /// and the line pattern a per-step delay.
        /// </summary>
        public TentaclePointData(Vector3 point, float time = 0.35f)
        {
            this.point = point;
            delayTimer = new Timer(time);
        }

        public void SetRemain()
        {
            IsRemain = true;
        }

        /// <summary>
        /// Advances the countdown and returns what delayTimer.Update reports, which the server
        /// Update treats as the moment to strike.
        /// </summary>
        public bool Update(float deltaTime)
        {
            return delayTimer.Update(deltaTime);
        }
    }

    #region [Animation Triggers]
    [Header("Askard")]
    public Collider2D col;

    /// <summary>
    /// Client-side animation flags: RpcSetAnimationTrigger sets them by index, the predicates in
    /// SetAnimationTransition test them, and OnRpcCancelCurrentAction clears the attack ones.
    /// </summary>
    Trigger battleStartTrigger = new Trigger();
    Trigger attackReadyTrigger = new Trigger();
    Trigger attackDoingTrigger = new Trigger();
    Trigger rangeAttackTrigger = new Trigger();
    Trigger laserAttackTrigger = new Trigger();
    Trigger laserFireTrigger = new Trigger();
    Trigger laserEndTrigger = new Trigger();
    Trigger stompAttackTrigger = new Trigger();
    Trigger stompStartTrigger = new Trigger();
    Trigger attackDoingCycleTrigger = new Trigger();
    Trigger attackDoingCycleEndTrigger = new Trigger();
    Trigger attackSecondTrigger = new Trigger();

    Trigger darknessAnimationTrigger = new Trigger();

    Trigger summonStaffTrigger = new Trigger();
    Trigger phaseUpTrigger = new Trigger();

    /// <summary>
    /// Replicated flag that moves the PHASE_2 state machine into and out of the darkness animation;
    /// the Darkness coroutine sets it through the Network property.
    /// </summary>
    [SyncVar] public bool isRuningDarknessAnimation;

    public bool NetworkisRuningDarknessAnimation
    {
        get => isRuningDarknessAnimation;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isRuningDarknessAnimation, 562949953421312uL, null);
    }

    /// <summary>
    /// Replicated flag: set by StartDead to enter PHASE_2_DIE from IDLE, PHASE_1_IDLE or
    /// PHASE_2_IDLE, and cleared by DeadLoopEnd to leave PHASE_2_DIE_LOOP.
    /// </summary>
    [SyncVar] public bool isRuningDyingAnimation;

    public bool NetworkisRuningDyingAnimation
    {
        get => isRuningDyingAnimation;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isRuningDyingAnimation, 1125899906842624uL, null);
    }

    /// <summary>
    /// Server-side abort of the running pattern, leaving the boss grounded, still and with no
    /// pending strikes. Each step undoes state a pattern may have left behind: flight and tile
    /// passing, the dash, queued and lasting tentacles, the laser, bullets, the coroutine, the
    /// stomp's zero gravity and the animation callbacks.
    /// </summary>
    public override void CancelCurrentAction()
    {
		base.CancelCurrentAction();
        // Undoes the laser pattern's flight so the boss collides with tiles again.
        if (isFlying)
        {
            this.TopdownRigidbody.SetFlyState(false);
        }
		isFlying = false;
		this.TopdownRigidbody.canMoveThroughTileLayer = false;
        NetworklaserTargetLocked = false;

        // Stops a dash without running its end callback, since the pattern that expected it is
        // being stopped.
        if (IsMoving)
        {
            ForceEndFastMove();
        }

        // Drops strikes that have not fired yet, then breaks every lasting tentacle the patterns
        // left.
        tentaclePointDataList.Clear();
        foreach (AskardTentacle tentacle in tentacleList)
        {
            if (tentacle != null)
            {
                tentacle.BreakForce();
            }
        }

        tentacleList.Clear();

        // Only a laser that is still spawned is destroyed; the reference is cleared either way.
        if (curLaser && curLaser.Bullet.IsSpawned)
        {
            curLaser.Bullet.DestroySelf(true);
        }
        curLaser = null;

        DespawnAllBullet();

        // A stopped coroutine never reaches its own closing lines that reset CurrentAction and the
        // handle, so both are reset here instead.
        if (currentPatternCoroutine != null)
        {
            StopCoroutine(currentPatternCoroutine);
            currentPatternCoroutine = null;
        }

        // stompPhase 1 is the span where StompCoroutine holds the boss with zero gravity, so only
        // then is gravity restored.
        if (stompPhase == 1)//밟기 패턴중에 캔슬되면 다시 원상복구
        {
            stompPhase = 0;
			this.TopdownRigidbody.SetGravityVelocityAndScale(0f, 1f);
            isHovering = true;
        }

        // Cleared so an animation event arriving after the cancel neither spawns the old attack
        // effect nor calls back into a stopped pattern.
        selectedAttackFxPrefab = null;
        onPatternReady = onPatternAttack =null;
        CurrentAction = EAction.None;
        RpcRemoveAttackFx();
    }

    /// <summary>
    /// Client-side half of the cancel: clears the queued attack triggers so the state table cannot
    /// start a stale transition, and despawns warnings and effects that only clients hold.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        attackReadyTrigger.SetValue(false);     // 공격 준비
        attackDoingTrigger.SetValue(false);     // 공격 실행
        rangeAttackTrigger.SetValue(false);      // 범위 공격
        laserAttackTrigger.SetValue(false);      // 레이져 준비
        laserFireTrigger.SetValue(false);        // 레이져 발사
        laserEndTrigger.SetValue(false);         // 레이져 끝
        stompAttackTrigger.SetValue(false);        // 밟기 준비
        stompStartTrigger.SetValue(false);          // 밟기
        attackDoingCycleTrigger.SetValue(false);    // 공격 실행 주기적
        attackDoingCycleEndTrigger.SetValue(false);// 공격 실행 주기적 끝
        attackSecondTrigger.SetValue(false);        // 찌르기 공격

        // Homing warnings are created per client in RpcCreateHomingAttackWarning, so each client
        // also removes its own here.
        if (homingWarningInstances.Count > 0)
        {
            for (int i = 0; i < homingWarningInstances.Count; i++)
            {
                homingWarningInstances[i].Despawn();
            }
            homingWarningInstances.Clear();
        }

        if (laserWarningInstance != null)
        {
            laserWarningInstance.Despawn();
            laserWarningInstance = null;
        }

        if (laserReadyFx != null)
        {
            laserReadyFx.Despawn();
            laserReadyFx = null;
        }
        if (stompReadyFx != null)
        {
            stompReadyFx.Despawn();
            stompReadyFx = null;
        }
        if (stompReadyBackFx != null)
        {
            stompReadyBackFx.Despawn();
            stompReadyBackFx = null;
        }
    }

    /// <summary>
    /// Also turns off the movement collider on the client side of a death.
    /// </summary>
    protected override void DieClientside()
    {
        base.DieClientside();
        ((Collider2D)TopdownRigidbody.MovementCollider).enabled = false;
    }

    /// <summary>
    /// Builds the animation state table. Each entry names a from-state, a to-state and a predicate
    /// evaluated against the live fields, so Triggers and replicated flags drive every change.
    /// Phases 0 and 1 run the PHASE_1 states and phase 2 the PHASE_2 states; PHASE_1_PHASEUP leads
    /// into PHASE_2_IDLE, and the dying flag reaches PHASE_2_DIE from IDLE or either phase's idle
    /// state. The darkness states hang only off PHASE_2_IDLE.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        //거의 고정적이니까 중복날려도 문제는 없긴할듯?
        return new List<FSMTransitionMetadata>()
        {
            //COMMON
            new FSMTransitionMetadata("IDLE" /*Common Start*/, "PHASE_2_DIE",		new FSMTransitionCriteria(() => isRuningDyingAnimation)),//AnyState to Die


            new FSMTransitionMetadata("IDLE", "PHASE_1_IDLE",		new FSMTransitionCriteria(()=> isBattlePhase && currentPhase < 2)),	// common -> phase 1

            new FSMTransitionMetadata("IDLE", "PHASE_2_IDLE",		new FSMTransitionCriteria(()=>isBattlePhase && currentPhase == 2)),	// common -> phase 2
            new FSMTransitionMetadata("PHASE_1_IDLE","PHASE_2_IDLE",		new FSMTransitionCriteria(()=>isBattlePhase && currentPhase == 2)),	// phase 1 -> phase 2

            //PHASE_1있어야하는 부분
            new FSMTransitionMetadata("IDLE", "PHASE_1_START",		new FSMTransitionCriteria(()=>battleStartTrigger.IsTriggered())), 
            new FSMTransitionMetadata("PHASE_1_START", "PHASE_1_IDLE",	new FSMTransitionCriteria(()=> true),true),

            //공격 준비
            new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_ATTACK_READY",	new FSMTransitionCriteria(()=>attackReadyTrigger.IsTriggered())), 
            new FSMTransitionMetadata("PHASE_1_ATTACK_READY", "PHASE_1_ATTACK_DOING",	new FSMTransitionCriteria(()=>attackDoingTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_1_ATTACK_READY", "PHASE_1_ATTACK_DOING_CYCLE",	new FSMTransitionCriteria(()=>attackDoingCycleTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_1_ATTACK_DOING_CYCLE", "PHASE_1_ATTACK_DOING_CYCLE_END",	new FSMTransitionCriteria(()=>attackDoingCycleEndTrigger.IsTriggered())),
            new FSMTransitionMetadata("PHASE_1_ATTACK_DOING", "PHASE_1_ATTACK_END",	new FSMTransitionCriteria(()=> true),true),
            new FSMTransitionMetadata("PHASE_1_ATTACK_DOING_CYCLE_END", "PHASE_1_ATTACK_END",	new FSMTransitionCriteria(()=> true),true),

            //찌르기
            new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_ATTACK_SECOND",	new FSMTransitionCriteria(()=>attackSecondTrigger.IsTriggered())), 
            new FSMTransitionMetadata("PHASE_1_ATTACK_END", "PHASE_1_ATTACK_READY",	new FSMTransitionCriteria(()=>attackReadyTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_1_ATTACK_END", "PHASE_1_ATTACK_SECOND",	new FSMTransitionCriteria(()=>attackSecondTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_1_ATTACK_END", "PHASE_1_IDLE",			new FSMTransitionCriteria(()=> true),true),
            new FSMTransitionMetadata("PHASE_1_ATTACK_SECOND", "PHASE_1_ATTACK_READY",	new FSMTransitionCriteria(()=>attackReadyTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_1_ATTACK_SECOND", "PHASE_1_IDLE",			new FSMTransitionCriteria(()=> true),true),

            //원거리 공격
            new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_RANGEATTACK",	new FSMTransitionCriteria(()=>rangeAttackTrigger.IsTriggered())), 
            new FSMTransitionMetadata("PHASE_1_RANGEATTACK", "PHASE_1_IDLE",	new FSMTransitionCriteria(()=> true),true),

            //레이져 공격
            new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_LASER_BEGIN",	new FSMTransitionCriteria(()=> laserAttackTrigger.IsTriggered())), 
            new FSMTransitionMetadata("PHASE_1_LASER_BEGIN", "PHASE_1_LASER_LOOP",	new FSMTransitionCriteria(()=> true),true),
            new FSMTransitionMetadata("PHASE_1_LASER_LOOP", "PHASE_1_LASER_END",	new FSMTransitionCriteria(()=> laserEndTrigger.IsTriggered())),
            new FSMTransitionMetadata("PHASE_1_LASER_END", "PHASE_1_IDLE",	new FSMTransitionCriteria(()=> true),true),

            //밟기 공격
            new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_WAVE_BEGIN",	new FSMTransitionCriteria(()=> stompAttackTrigger.IsTriggered())), 
            new FSMTransitionMetadata("PHASE_1_WAVE_BEGIN", "PHASE_1_WAVE_FALL",	new FSMTransitionCriteria(()=> stompStartTrigger.IsTriggered())),
            new FSMTransitionMetadata("PHASE_1_WAVE_FALL", "PHASE_1_WAVE_LANDING",	new FSMTransitionCriteria(()=> this.TopdownRigidbody.IsGrounded)),
            new FSMTransitionMetadata("PHASE_1_WAVE_LANDING", "PHASE_1_IDLE",	new FSMTransitionCriteria(()=> true)),

            new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_2_DIE",		new FSMTransitionCriteria(()=> isRuningDyingAnimation)),

            //PHASE 교체
            new FSMTransitionMetadata("PHASE_1_IDLE", "PHASE_1_SUMMONSTAFF",	new FSMTransitionCriteria(()=> summonStaffTrigger.IsTriggered())), // common -> phase 1 across animation
            new FSMTransitionMetadata("PHASE_1_SUMMONSTAFF", "PHASE_1_STAFFIDLE",	new FSMTransitionCriteria(()=> true),true),
            new FSMTransitionMetadata("PHASE_1_STAFFIDLE", "PHASE_1_PHASEUP",	new FSMTransitionCriteria(()=> phaseUpTrigger.IsTriggered())),
            new FSMTransitionMetadata("PHASE_1_PHASEUP", "PHASE_2_IDLE",	new FSMTransitionCriteria(()=> true),true),

            //PHASE_2_PATTERN

            //공격 준비
            new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_ATTACK_READY",	new FSMTransitionCriteria(()=>attackReadyTrigger.IsTriggered())), 
            new FSMTransitionMetadata("PHASE_2_ATTACK_READY", "PHASE_2_ATTACK_DOING",	new FSMTransitionCriteria(()=>attackDoingTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_2_ATTACK_READY", "PHASE_2_ATTACK_DOING_CYCLE",	new FSMTransitionCriteria(()=>attackDoingCycleTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_2_ATTACK_DOING_CYCLE", "PHASE_2_ATTACK_DOING_CYCLE_END",	new FSMTransitionCriteria(()=>attackDoingCycleEndTrigger.IsTriggered())),
            new FSMTransitionMetadata("PHASE_2_ATTACK_DOING", "PHASE_2_ATTACK_END",	new FSMTransitionCriteria(()=> true),true),
            new FSMTransitionMetadata("PHASE_2_ATTACK_DOING_CYCLE_END", "PHASE_2_ATTACK_END",	new FSMTransitionCriteria(()=> true),true),

            //찌르기
            new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_ATTACK_SECOND",	new FSMTransitionCriteria(()=>attackSecondTrigger.IsTriggered())),
            new FSMTransitionMetadata("PHASE_2_ATTACK_END", "PHASE_2_ATTACK_READY",	new FSMTransitionCriteria(()=>attackReadyTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_2_ATTACK_END", "PHASE_2_ATTACK_SECOND",	new FSMTransitionCriteria(()=>attackSecondTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_2_ATTACK_END", "PHASE_2_IDLE",			new FSMTransitionCriteria(()=> true),true),
            new FSMTransitionMetadata("PHASE_2_ATTACK_SECOND", "PHASE_2_ATTACK_READY",	new FSMTransitionCriteria(()=>attackReadyTrigger.IsTriggered()),true),
            new FSMTransitionMetadata("PHASE_2_ATTACK_SECOND", "PHASE_2_IDLE",			new FSMTransitionCriteria(()=> true),true),

            //원거리 공격
            new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_RANGEATTACK",	new FSMTransitionCriteria(()=>rangeAttackTrigger.IsTriggered())), 
            new FSMTransitionMetadata("PHASE_2_RANGEATTACK", "PHASE_2_IDLE",	new FSMTransitionCriteria(()=> true),true),

            //어둠
            new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_DARKNESS",	new FSMTransitionCriteria(()=> isRuningDarknessAnimation)),
            new FSMTransitionMetadata("PHASE_2_DARKNESS", "PHASE_2_DARKNESS_END",	new FSMTransitionCriteria(()=> !isRuningDarknessAnimation),true),
            new FSMTransitionMetadata("PHASE_2_DARKNESS_END", "PHASE_2_IDLE",	new FSMTransitionCriteria(()=> true),true),

            new FSMTransitionMetadata("PHASE_2_IDLE", "PHASE_2_DIE",		new FSMTransitionCriteria(()=> isRuningDyingAnimation)),
            new FSMTransitionMetadata("PHASE_2_DIE", "PHASE_2_DIE_LOOP",	new FSMTransitionCriteria(()=> true),true),
            new FSMTransitionMetadata("PHASE_2_DIE_LOOP", "PHASE_2_DIE_END",	new FSMTransitionCriteria(()=> !isRuningDyingAnimation)),
        };
    }
    #endregion

    #region [Variables]
    [Header("Fx")]
    //phase change
    public GameObject phaseChangeFxPrefab;

    //impact
    public GameObject ImpactFxPrefab;

    //fx attack hovering
    public GameObject hoveringFxPrefab;
    public GameObject hoveringDustFxPrefab;

    //호버링 먼지(체공시에 나오는애
    public Timer hoveringDustFxTimer = new Timer(0.2f);
    /// <summary>
    /// Offsets from the boss for the hovering dust puffs; Update alternates index 0 and 1, so each
    /// list needs at least two entries.
    /// </summary>
    public List<Vector3> hoveringDustFxPoints_L = new List<Vector3>();
    public List<Vector3> hoveringDustFxPoints_R = new List<Vector3>();
    /// <summary>
    /// Server-only flag; while true Update emits hovering dust. The stomp and darkness patterns and
    /// StartDead turn it off.
    /// </summary>
    private bool isHovering = false; //허공에 떠있나?
    /// <summary>
    /// Alternates between 0 and 1 from one dust puff to the next.
    /// </summary>
    private int hoveringFxPointIndex = 0;
    
    //fx attacks
    public GameObject attackFxPrefab;
    public GameObject smallAttackFxPrefab;
    public GameObject rangeAttackFxPrefab;
    public GameObject secondAttackFxPrefab;

    public GameObject attackPointFxPrefab;
    public GameObject attackPointCycleFxPrefab;
    public GameObject attackPointDoingFxPrefab;

    /// <summary>
    /// Effect the next CreateAttackFx call sends to clients; patterns set it before their attack
    /// animation and the cancel clears it.
    /// </summary>
    public GameObject selectedAttackFxPrefab = null;
    /// <summary>
    /// Client-side handle of the attached attack effect, so RpcRemoveAttackFx can despawn it.
    /// </summary>
    private SpriteFx curAttackFx = null;

    #region [FAST MOVE]
    [Header("Fast Move")]
    public float fastMoveSpeed = 60f;
    public float fastMoveMinimumSpeed = 1f;
    /// <summary>
    /// The dust timer runs this many times faster while dashing: 0.2 s between puffs becomes 0.05 s
    /// at the default 4.
    /// </summary>
    public float fastMoveHoveringFxTimeMult = 4f;
    /// <summary>
    /// While a dash has more than half a unit to go, gap between silhouette afterimages.
    /// </summary>
    public Timer movingFxTimer = new Timer(0.1f);
    /// <summary>
    /// Wind-up before a dash starts moving; its end plays the move sound.
    /// </summary>
    public Timer movingDelayTimer = new Timer(0.25f);
    private float curFastMoveSpeed = 0f;
    public Material fastMoveMaterial;
    /// <summary>
    /// Dash destination; the dash ends within 0.75 units of it.
    /// </summary>
    private Vector3 curMovePoint = Vector3.zero;
    /// <summary>
    /// Run once when a dash ends normally; ForceEndFastMove discards it.
    /// </summary>
    private Action onEndFastMove = null;
    #endregion

    #region [TENTACLE]
    /// <summary>
    /// Spawned for strikes marked remain; the instances go into tentacleList until darkness or a
    /// cancel breaks them.
    /// </summary>
    public AskardTentacle tentaclePrefab;
    [Header("Tentacle")]
    public List<GameObject> tentacleBulletPrefabs = new List<GameObject>();
    public GameObject tentacleWarningFxPrefab;
    /// <summary>
    /// Half-width of the random sideways jitter for fill and wave strikes.
    /// </summary>
    public float tentacleOffset = 0.6f;
    /// <summary>
    /// Distances from each fill or wave line anchor to the two ends of the line it spans: top and
    /// bottom for vertical lines, right and left for horizontal ones.
    /// </summary>
    public float tentacleAreaTop = 7f;
    public float tentacleAreaBottom = 6f;
    public float tentacleAreaLeft = 11f;
    public float tentacleAreaRight = 11f;
    /// <summary>
    /// Strikes closer than this to the boss are never chosen to remain.
    /// </summary>
    public float noRemainTentacleRadius = 2f;

    public Vector3 tentacleAttackPoint;
    private List<AskardTentacle> tentacleList = new List<AskardTentacle>();
    #endregion

    #region [HOMING ATTACK]
    [Header("Homing Bullet")]
    public GameObject homingBulletPrefab;
    public GameObject bulletCreateFxPrefab;
    /// <summary>
    /// Lifetime passed to each homing warning ellipse.
    /// </summary>
    public float homingBulletWarningTime = 1f;

    /// <summary>
    /// Client-side warning ellipses for the current homing volley.
    /// </summary>
    private List<UI_AOEWarning> homingWarningInstances = new List<UI_AOEWarning>();
    #endregion

    #region [LASER ATTACK]
    [Header("Laser Bullet")]
    public GameObject laserBulletPrefab;
    public GameObject laserReadyFxPrefab;
    public Transform laserReadyFxPoint;
    private SpriteFx laserReadyFx = null;
    public AskardLaserWarning laserWarningPrefab;
    /// <summary>
    /// Server-side handle of the live laser, so the sweep can steer it and the cancel can destroy
    /// it.
    /// </summary>
    private BulletMoveModule_Laser curLaser = null;

    /// <summary>
    /// Wait after the laser start animation before the area warning appears.
    /// </summary>
    public float laserFireWaitTime = 2f;
    public float laserMoveWaitTime = 2f;
    public float laserWarningTime = 1f;
    /// <summary>
    /// Half of the sweep in degrees: the beam starts this far to one side of the target and stops
    /// this far to the other, 240 degrees in all at the default.
    /// </summary>
    public float laserStartAngle = 120f;
    /// <summary>
    /// Angular acceleration of the sweep: degrees per second added every second.
    /// </summary>
    public float laserMoveSpeedAngle = 200f;
    /// <summary>
    /// Spots the boss flies to for the laser; SetLaserPoints replaces them, and the chosen spot's
    /// index also keys laserWarnings.
    /// </summary>
    public List<Transform> laserPoints = new List<Transform>();

    /// <summary>
    /// Client-side screen warnings grouped by laser point index; RpcFireLaserWarning fires and
    /// empties one group.
    /// </summary>
    private Dictionary<int, List<AskardLaserWarning>> laserWarnings = new Dictionary<int, List<AskardLaserWarning>>();

    /// <summary>
    /// Client-side line warning; while it exists and the aim is not locked, Update turns it toward
    /// the looking position.
    /// </summary>
    private UI_AOEWarning_MeleeAttackLine laserWarningInstance = null;
    private Vector3 laserTargetPoint = Vector3.zero;

    /// <summary>
    /// Set once the laser pattern fixes its aim, which stops Update from turning
    /// laserWarningInstance.
    /// </summary>
    [SyncVar] public bool laserTargetLocked;

    public bool NetworklaserTargetLocked
    {
        get => laserTargetLocked;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref laserTargetLocked, 2251799813685248uL, null);
    }

    #endregion

    #region [STOMP ATTACK]
    /// <summary>
    /// Seconds the boss hangs at the stomp spot before falling.
    /// </summary>
    public float stompWaitTime = 2f;
    /// <summary>
    /// z given to the stomp spot before the boss is held there with zero gravity.
    /// </summary>
    public float stompPosition = 4f;
    public float stompPositionAccelSpeed = 5f;

    [Header("Stomp")]
    public MeleeCollision stompCollisionPrefab;
    public GameObject stompReadyFxPrefab;
    public GameObject stompReadyBackFxPrefab;
    public GameObject stompFxPrefab;
    private SpriteFx stompReadyFx = null;
    private SpriteFx stompReadyBackFx = null;
    public Transform stompReadyFxPoint;
    public Transform stompFxPoint;

    /// <summary>
    /// 0 before a stomp, 1 while held in the air before the fall, 2 after landing;
    /// CancelCurrentAction restores gravity only in 1.
    /// </summary>
    private int stompPhase = 0;
    public GameObject stompBulletPrefab;
    /// <summary>
    /// Bullets in the landing ring, 360 / count degrees apart.
    /// </summary>
    public int stompBulletCount = 8;
    #endregion

    #region [DARKNESS]
    public GameObject darknessLineBulletPrefab;
    public GameObject darknessCenterBulletPrefab;

    [Header("Darkness")]
    public float darknessLineBulletTime = 5f;
    /// <summary>
    /// Spacing between bullets of the final darkness wall; see the worked offsets in Darkness.
    /// </summary>
    public float lastLineDistance = 1.5f;
    /// <summary>
    /// Half of the gap left open in the middle of the final wall.
    /// </summary>
    public float lastLineCenterArea = 1.5f;
    /// <summary>
    /// Delay between wall rows, also used to stagger each row's activation delay.
    /// </summary>
    public float lastLineDelay = 0.2f;
    /// <summary>
    /// Spot the boss flies to, and the camera locks near, during darkness.
    /// </summary>
    [SyncVar] public Vector3 darknessTeleportPoint = Vector3.zero;

    Coroutine curDarknessCoroutine = null;
    #endregion

    #region [TENTACLE PATTERN]
    /// <summary>
    /// Target of the running pattern; the point pattern aims its arms at it and CreateImpactAttack
    /// aims at it.
    /// </summary>
    Transform currentTarget = null;
    /// <summary>
    /// Corners, set by SetTentacleRemainArea, of the box a strike must lie in to be chosen to
    /// remain.
    /// </summary>
    Vector2 remainArea_lb;
    Vector2 remainArea_rt;

    /// <summary>
    /// Pending strikes, drained by the server Update.
    /// </summary>
    private List<TentaclePointData> tentaclePointDataList = new List<TentaclePointData>();

    /// <summary>
    /// Running pattern coroutine, stopped by CancelCurrentAction; each pattern clears it at its
    /// end.
    /// </summary>
    Coroutine currentPatternCoroutine = null;
    #region [POINT]
    [Header("Tentacle Pattern : Point")]
    public float tentaclePointDistance = 1.5f;
    /// <summary>
    /// Pause between the dashes of the point pattern.
    /// </summary>
    public float tentaclePointMoveDelay = 0.5f;
    /// <summary>
    /// Pause between arriving and the attack animation.
    /// </summary>
    public float tentaclePointAttackDelay = 0.2f;
    /// <summary>
    /// Largest random spread of an arm or line path in degrees; the spread grows toward it step by
    /// step.
    /// </summary>
    public float tentaclePointRandomAngle = 5f;
    #endregion
    #region [LINE]
    [Header("Tentacle Pattern : Line")]
    public float tentacleLineDelay = 0.2f;
    /// <summary>
    /// Per-step delay along a line, so its strikes travel outward.
    /// </summary>
    public float tentacleLineMoveDelay = 0.2f;
    /// <summary>
    /// Distance between steps of the line path.
    /// </summary>
    public float tentacleLineMoveLength = 1.5f;
    /// <summary>
    /// Sideways distance of side strikes from the line path; centre strikes use half of it.
    /// </summary>
    public float tentacleLineDistance = 0.75f;
    #endregion
    #region [FILL]
    [Header("Tentacle Pattern : Fill")]
    public int tentacleCountFillLine = 7;
    /// <summary>
    /// Strikes per horizontal fill line; vertical lines use tentacleCountFillLine.
    /// </summary>
    public int tentacleCountFillLine_H = 16;
    /// <summary>
    /// Pause between fill volleys.
    /// </summary>
    public float tentacleFillDelay = 1.0f;
    Vector3 savedTargetPosition = Vector3.zero;
    /// <summary>
    /// Line groups from SetTentacleLine; group 0 is treated as vertical lines and group 1 as
    /// horizontal ones.
    /// </summary>
    private List<List<Transform>> tentacleFillLines = new List<List<Transform>>();
    #endregion
    #region [WAVE]
    [Header("Tentacle Pattern : Wave")]
    public int tentacleCountWaveLine = 7;
    /// <summary>
    /// Strikes per horizontal wave line; vertical lines use tentacleCountWaveLine.
    /// </summary>
    public int tentacleCountWaveLine_H = 16;
    /// <summary>
    /// Pause between consecutive lines of one wave sweep.
    /// </summary>
    public float tentacleWaveDelay = 0.25f;
    /// <summary>
    /// Even- and odd-indexed lines of each group, so one wave sweep covers every other line.
    /// </summary>
    private List<List<Transform>> tentacleWaveLines_A = new List<List<Transform>>();
    private List<List<Transform>> tentacleWaveLines_B = new List<List<Transform>>();
    #endregion

    #endregion

    [Header("Impact")]
    public NewWeaponFireData impactFireData;

    #region [SOUND]

    [Header("Sound")]
    public StudioEventEmitter fill_SoundEvent;
    public StudioEventEmitter wave_SoundEvent;
    public StudioEventEmitter Line_SoundEvent;
    public StudioEventEmitter point_SoundEvent;
    public StudioEventEmitter move_SoundEvent;

    #endregion

    #region [DAMAGE Multiplier]
    [Header("Damage Multiplier")]
    public float tentacleDamage = 1f;
    /// <summary>
    /// Melee and range multipliers handed to lasting tentacles; like the other fields here, each
    /// scales RequestStandardDamage.
    /// </summary>
    public float tentacleMeleeDamage = 1f;
    public float tentacleRangeDamage = 1f;
    public float darknessLaserDamage = 1;
    public float darknessCenterBulletDamage = 1;
    public float homingBulletDamage = 1;
    public float laserBulletDamage = 1;
    public float stompDamage = 1;
    public float stompCircleDamage = 1;
    #endregion
    #endregion

    #region [EVENTS]
    /// <summary>
    /// Set by a pattern before it waits for an animation beat; AttackReadyEndAnimation and
    /// AttackAnimation invoke and clear them.
    /// </summary>
    Action onPatternReady = null;
    Action onPatternAttack = null;
    /// <summary>
    /// Callbacks collected by StartPhaseUp and run once by PhaseUpEnd.
    /// </summary>
    Action onPhaseUpEnd = null;
    #endregion

    /// <summary>
    /// Pattern running on the server; fill and wave exit early if it changes while they wait.
    /// </summary>
    public EAction CurrentAction { get; private set; } = EAction.None;
    /// <summary>
    /// True during a dash; patterns poll it to wait for arrival.
    /// </summary>
    public bool IsMoving { get; private set; } = false;
    bool isFlying = false;
    /// <summary>
    /// Shared overlap buffer for tile checks; one check sees at most five colliders.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[5];

    /// <summary>
    /// Replaces the laser spots; the laser pattern needs at least one.
    /// </summary>
    public void SetLaserPoints(Transform[] points)
    {
        laserPoints.Clear();
        laserPoints.AddRange(points);
    }


    #region [UNITY Collback]
    protected override void Start()
    {
        base.Start();
        defaultPosition = transform.position;
    }
    /// <summary>
    /// Runs on every instance for the laser warning angle, then only on the server for hovering
    /// dust, pending strikes and the dash.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (laserWarningInstance && !laserTargetLocked)
        {
            Vector3 delta = (Vector3)CurrentLookingPosition - laserReadyFxPoint.position;
            laserWarningInstance.SetAngle(BratavexUtility.GetAngleFromVector(delta.normalized));
        }

        if (!isServer)
        {
            return;
        }

        if (isHovering)
        {
            // While dashing the timer advances fastMoveHoveringFxTimeMult times faster; each puff
            // uses the next of the two offset pairs.
            if (hoveringDustFxTimer.Update(Time.deltaTime * (IsMoving ? fastMoveHoveringFxTimeMult : 1)))
            {
                RpcCreateHoveringDust(hoveringFxPointIndex);
                hoveringFxPointIndex++;
                hoveringFxPointIndex %= 2;
            }
        }

        if (tentaclePointDataList.Count > 0)
        {
            for (int i = 0; i < tentaclePointDataList.Count; i++)
            {
                // A finished strike always shows the warning effect on clients before it spawns
                // anything.
                if (tentaclePointDataList[i].Update(Time.deltaTime))
                {
                    var data = tentaclePointDataList[i];
                    RpcCreateTentacleFx(data.point);
                    if (data.IsRemain)
                    {
                        // Lasting tentacles share the boss's parent, are spawned on the network
                        // and take the boss AI as owner.
                        AskardTentacle instance = Instantiate(tentaclePrefab, data.point, Quaternion.identity, transform.parent);
                        NetworkServer.Spawn(instance.gameObject);
                        instance.ownerAI = GetComponent<UnitAI_BossBasic>();
                        instance.SetDamage(RequestStandardDamage() * tentacleMeleeDamage, RequestStandardDamage() * tentacleRangeDamage);
                        tentacleList.Add(instance);
                    }
                    else
                    {
                        // Other strikes become a one-shot bullet from a random prefab at the
                        // point, so tentacleBulletPrefabs must not be empty.
                        Bullet.Pool.Spawn(tentacleBulletPrefabs[UnityEngine.Random.Range(0, tentacleBulletPrefabs.Count)],
                            data.point,
                            false, EDamageFromType.DirectAttack, "BasicAttack",
                            RequestStandardDamage() * tentacleDamage, 25, 5, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                            0.0f, data.point, data.point).SetOwner(this);
                    }

                    // Stepping i back keeps the entry that shifts into slot i from being skipped.
                    tentaclePointDataList.RemoveAt(i--);
                }
            }
        }

        if (IsMoving)
        {
            // Until the wind-up timer completes, the else branch advances it and plays the move
            // sound when it does.
            if (movingDelayTimer.Check())
            {
                Vector3 delta = curMovePoint - transform.position;

                if (delta.magnitude > 0.5f && movingFxTimer.Update(Time.deltaTime))
                {
                    RpcCreateSilFx();
                }

                // The step aims at a point a tenth of the way to the destination, at that distance
                // times curFastMoveSpeed, floored at the minimum. Example: 10 units away at speed
                // 60 gives 1 * 60 = 60 units per second; 0.1 units away gives 0.01 * 60 = 0.6,
                // raised to the minimum of 1.
                Vector3 dir = Vector3.Lerp(transform.position, curMovePoint, 0.1f) - transform.position;
                TopdownRigidbody.RequestMove(dir.normalized * Mathf.Clamp(dir.magnitude * curFastMoveSpeed, fastMoveMinimumSpeed, float.MaxValue) * Time.deltaTime);

                // Within 0.75 units the dash ends and its callback runs.
                if (delta.magnitude <= 0.75f)
                {
                    EndFastMove();
                }
            }
            else
            {
                if (movingDelayTimer.Update(Time.deltaTime))
                {
                    RpcPlayMoveSoundEvent();
                } 
            }
        }
    }

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.black;
        foreach(var t in tentaclePointDataList)
        {
            Gizmos.DrawWireSphere(t.point, 0.25f);
        }
    }
    #endregion

    #region [FX RPC]
    /// <summary>
    /// Spawns two dust puffs mirrored left and right of the boss; index picks which pair of
    /// offsets.
    /// </summary>
    [ClientRpc]
    public void RpcCreateHoveringDust(int index)
    {
        SpriteFx.Pool.Spawn(hoveringDustFxPrefab, transform.position + hoveringDustFxPoints_R[index]).Direction = 1f;
        SpriteFx.Pool.Spawn(hoveringDustFxPrefab, transform.position + hoveringDustFxPoints_L[index]).Direction = -1f;
    }

    [ClientRpc]
    public void RpcCreateTentacleFx(Vector3 pos)
    {
        SpriteFx.Pool.Spawn(tentacleWarningFxPrefab, pos);
    }

    /// <summary>
    /// Leaves an afterimage of the current body sprite at the boss position.
    /// </summary>
    [ClientRpc]
    public void RpcCreateSilFx()
    {
        SilhouetteFx.Pool.Spawn(transform.position + Vector3.up * 0.001f)
            .SetSprite(TopdownActor.bodyRenderer.sprite, Color.white, transform.localScale, 0.4f);
    }
    #endregion

    #region [FAST MOVE]
    [ClientRpc]
    public void RpcPlayMoveSoundEvent()
    {
        move_SoundEvent.Play();
    }

    /// <summary>
    /// Server-only and ignored while a dash runs, including its endAction. Resets the wind-up so
    /// the boss pauses before moving, and restores the default speed.
    /// </summary>
    public void StartFastMove(Vector3 movePos, Action endAction = null)
    {
        if (IsMoving)
        {
            return;
        }

        if (!isServer)
        {
            return;
        }

        IsMoving = true;
        curMovePoint = movePos;

        movingDelayTimer.SetTimer(0);

        curFastMoveSpeed = fastMoveSpeed;

        onEndFastMove = endAction;
    }

    /// <summary>
    /// Changes an active dash; ignoreDelay sets the wind-up timer's ratio to 1 so the delay branch
    /// in Update, which ends with the move sound, is skipped.
    /// </summary>
    public void ChangeFastMoveInfo(float speed, bool ignoreDelay)
    {
        if (!IsMoving)
        {
            return;
        }

        if (!isServer)
        {
            return;
        }

        if (ignoreDelay)
        {
            movingDelayTimer.Ratio = 1f;
        }

        curFastMoveSpeed = speed;
    }

    /// <summary>
    /// Normal end: clears IsMoving, then runs and forgets the end callback.
    /// </summary>
    void EndFastMove()
    {
        if (!IsMoving)
        {
            return;
        }
        if (!isServer)
        {
            return;
        }

        IsMoving = false;

        onEndFastMove?.Invoke();
        onEndFastMove = null;
    }

    /// <summary>
    /// Abort: clears the dash without running its callback.
    /// </summary>
    void ForceEndFastMove()
    {
        if (!IsMoving)
        {
            return;
        }
        if (!isServer)
        {
            return;
        }

        IsMoving = false;
        onEndFastMove = null;
    }
    #endregion

    #region [DARKNESS Coroutine]
    /// <summary>
    /// Server entry to the darkness barrage; phaseStartMode skips the flight to
    /// darknessTeleportPoint and lengthens the opening wait.
    /// </summary>
    public void StartDarkness(Transform target, bool phaseStartMode = false)
    {
        if (!isServer)
        {
            return;
        }

        currentTarget = target;
        curDarknessCoroutine = StartCoroutine(Darkness(phaseStartMode));
    }

    /// <summary>
    /// Turns off movement collision, locks the camera two units below the teleport point and
    /// darkens the lighting until RpcOnEndDarkness.
    /// </summary>
    [ClientRpc]
    public void RpcStartDarkness()
    {
        ((Collider2D)TopdownRigidbody.MovementCollider).enabled = false;

        darknessAnimationTrigger.SetValue(true);
        GameCamera.Instance.targetTracker.LockPosition(darknessTeleportPoint + Vector3.down * 2f);
        GameCamera.Instance.sunAndMoon.dayCycle.SetCustomLightColor(Color.black, false, 0.25f);
        GameCamera.Instance.SetCameraAmbientLightColor(new Color(1f, 1f, 1f, 0f));
    }

    /// <summary>
    /// Reverses RpcStartDarkness.
    /// </summary>
    [ClientRpc]
    public void RpcOnEndDarkness()
    {
        ((Collider2D)TopdownRigidbody.MovementCollider).enabled = true;

        GameCamera.Instance.targetTracker.UnlockPosition();
        GameCamera.Instance.sunAndMoon.dayCycle.ResetCustomLightColor();
        GameCamera.Instance.SetCameraAmbientLightColor(new Color(1f, 1f, 1f, 1f));
    }

    /// <summary>
    /// col is optional; when assigned it becomes a trigger for the length of darkness.
    /// </summary>
    [ClientRpc]
    public void RpcSetColliderTrigger(bool value)
    {
        if(col)
        {
            col.isTrigger = value;
        }
    }

    [ClientRpc]
    public void RpcSetShadow(bool value)
    {
        TopdownActor.SetActiveShadow(value);
    }

    /// <summary>
    /// Darkness sequence: fly to the teleport point unless phaseStartMode, become invulnerable and
    /// darken clients, break lasting tentacles and despawn bullets, fire random lines at the
    /// predicted target for darknessLineBulletTime, close with a wall of lines and one centre
    /// bullet, then restore everything. The outer loop runs once, since patternCount starts at 0
    /// and stops at 1.
    /// </summary>
    IEnumerator Darkness(bool phaseStartMode = false)
    {
        CurrentAction = EAction.Darkness;
        if(!phaseStartMode)
        {
            StartFastMove(darknessTeleportPoint);
            while (IsMoving)
            {
                yield return null;
            }
        }

        var delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));

        // Invulnerable from here until StopInvulnerable near the end, covering the whole barrage.
        StartInvulnerable();

        RpcStartDarkness();

        yield return new WaitForSeconds(0.5f);

        foreach(var tentacle in tentacleList)
        {
            if (tentacle != null)
            {
                tentacle.BreakForce();
            }
        }

        tentacleList.Clear();

        DespawnAllBullet();

        // Moves the PHASE_2 state machine into the darkness animation.
        NetworkisRuningDarknessAnimation = true;

        RpcSetColliderTrigger(true);

        isHovering=false;

        RpcSetShadow(false);

        // phaseStartMode waits 3 s here instead of 1.5 s.
        if (!phaseStartMode)
        {
            yield return new WaitForSeconds(1.5f);
        }
        else
        {
			yield return new WaitForSeconds(3f);
		}

        // With no target avatar, lines aim at the looking position without lead.
        var targetAvatar = currentTarget != null ? currentTarget.GetComponent<UnitAvatar>() : null;

        // Barrage box around the teleport point: 10 units either side in x, and from 7.625 below
        // to 3.625 above in y.
        var top = darknessTeleportPoint.y + 5f - 1.375f;
        var bottom = darknessTeleportPoint.y - 8f + 0.375f;
        var right = darknessTeleportPoint.x + 10f;
        var left = darknessTeleportPoint.x - 10f;

        List<int> dirs = new List<int>();

        int patternCount = 0;
        while(patternCount<1)
        {
            // preDir starts at -1 so the first line may come from any side; later lines never
            // repeat the side just used.
            int preDir = -1;
            float timer = 0f;
            // timer adds each delay, not real frame time. With the defaults the delays run 1.25,
            // 1.015, 0.824, 0.668, 0.543, 0.45 and 0.45 s, so seven lines before the timer passes
            // 5.
            while (timer < darknessLineBulletTime)
            {
                var ratio = timer/darknessLineBulletTime;

                dirs.Clear();
                for (int i = 0; i < 4; i++)
                {
                    if(i!= preDir)
                    {
                        dirs.Add(i);
                    }
                }

                // Side of the line: 0 bottom, 1 left, 2 top, 3 right.
                var lineDir = dirs.GetRandom();
                preDir = lineDir;

                var targetPos = CurrentLookingPosition;
                if (targetAvatar != null)
                {
                    // Lead: the target's last velocity divided by this frame's deltaTime gives a
                    // speed, and the aim moves along that velocity by speed * (1 - ratio), capped
                    // at 2 units, so the lead shrinks as the barrage goes on.
                    var targetSpeed = targetAvatar.PrevVelocity.magnitude;
                    var deltaTime = Time.deltaTime;
                    if (deltaTime > Mathf.Epsilon)
                    {
                        targetSpeed *= 1f / deltaTime;
                    }
                    targetPos = (Vector2)(targetAvatar.transform.position + targetAvatar.PrevVelocity.normalized * Mathf.Clamp(targetSpeed * (1f - ratio), 0f, 2f));
                }
                // Up to one unit of random scatter, then clamped into the box.
                targetPos += UnityEngine.Random.insideUnitCircle * UnityEngine.Random.Range(0, 1.0f);
                targetPos.x = Mathf.Clamp(targetPos.x, left, right);
                targetPos.y = Mathf.Clamp(targetPos.y, bottom, top);

                // The line starts on the chosen edge, level with the aim point, and travels toward
                // it.
                var startPos = targetPos;
                switch (lineDir)
                {
                    case 0:
                        startPos.y = bottom;
                        break;
                    case 1:
                        startPos.x = left;
                        break;
                    case 2:
                        startPos.y = top;
                        break;
                    case 3:
                        startPos.x = right;
                        break;
                }
                
                Bullet.Pool.Spawn(darknessLineBulletPrefab, startPos, false, EDamageFromType.DirectAttack, "BasicAttack",
                    RequestStandardDamage() * darknessLaserDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, 
                    startPos, targetPos
                    );

                // Delay falls linearly from 1.25 s to 0.45 s until ratio reaches 0.85, then stays
                // at 0.45 s.
                var curDelay = Mathf.Lerp(1.25f, 0.45f, Mathf.Clamp(ratio / 0.85f, 0f, 1f));
                timer += curDelay;
                yield return new WaitForSeconds(curDelay);
            }

            yield return new WaitForSeconds(1.75f);

            // Final wall side, same numbering; left and right walls are centred 2 units below the
            // teleport point.
            var lastLineDir = UnityEngine.Random.Range(0, 4);
            Vector3 lineCenterPos = Vector3.zero;
            switch (lastLineDir)
            {
                case 0:
                    lineCenterPos = new Vector3(darknessTeleportPoint.x, bottom);
                    break;
                case 1:
                    lineCenterPos = new Vector3(left, darknessTeleportPoint.y - 2);
                    break;
                case 2:
                    lineCenterPos = new Vector3(darknessTeleportPoint.x, top);
                    break;
                case 3:
                    lineCenterPos = new Vector3(right, darknessTeleportPoint.y - 2);
                    break;
            }

            // Rows i = 3 down to 0, each a pair mirrored by j = 1 and -1 along the wall at i *
            // lastLineDistance + lastLineCenterArea from the centre: 6, 4.5, 3 and 1.5 units at
            // the defaults, leaving a 3 unit gap in the middle.
            for (int i = 4 - 1; i >= 0; i--)
            {
                for (int j = 1; j >= -1; j-=2)
                {
                    Vector3 moveDir = Vector3.zero;
                    switch (lastLineDir)
                    {
                        case 0:
                        case 2:
                            moveDir = Vector3.right;
                            break;
                        case 1:
                        case 3:
                            moveDir = Vector3.up;
                            break;
                    }
                    Vector3 startPos = lineCenterPos + (moveDir * i * lastLineDistance + moveDir * lastLineCenterArea) * j;
                    var bullet = Bullet.Pool.Spawn(darknessLineBulletPrefab, startPos, false, EDamageFromType.DirectAttack, "BasicAttack",
                        RequestStandardDamage() * darknessLaserDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, 
                        startPos, startPos + BratavexUtility.GetVector3FromAngle(-90f * lastLineDir) * 5f);
                    // Row i is spawned (3 - i) * lastLineDelay after the first and gets i *
                    // lastLineDelay + 0.5 as its active delay, so every row's sum is 3 *
                    // lastLineDelay + 0.5, 1.1 s at the defaults, and the rows line up in time.
                    bullet.MoveModule.SetDestroyTime(lastLineDelay * i + 3f);
                    var laser = bullet.MoveModule as BulletMoveModule_Laser;
                    laser?.SetDelayActiveTime(lastLineDelay * i + 0.5f);
                }
                
                yield return new WaitForSeconds(lastLineDelay);
            }
            
			yield return new WaitForSeconds(1f);

            // The centre bullet starts one unit beyond the wall's edge, along the same direction
            // as the wall bullets.
            switch (lastLineDir)
            {
                case 0:
                    lineCenterPos+= Vector3.down;
                    break;
                case 1:
                    lineCenterPos += Vector3.left;
                    break;
                case 2:
                    lineCenterPos += Vector3.up;
                    break;
                case 3:
                    lineCenterPos += Vector3.right;
                    break;
            }
			Bullet.Pool.Spawn(darknessCenterBulletPrefab, lineCenterPos, false, EDamageFromType.DirectAttack, "BasicAttack",
				RequestStandardDamage() * darknessCenterBulletDamage, 200, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f,
                lineCenterPos, lineCenterPos+BratavexUtility.GetVector3FromAngle(-90f * lastLineDir) * 5f);

            ++patternCount;
		}

        // Lighting returns 2 s after the centre bullet, and invulnerability ends 2 s after that.
        yield return new WaitForSeconds(2f);
		RpcOnEndDarkness();
		yield return new WaitForSeconds(2f);
        StopInvulnerable();

		RpcSetColliderTrigger(false);
		RpcSetShadow(true);
		// Leaves the darkness animation; only here does CurrentAction go back to None.
		NetworkisRuningDarknessAnimation = false;

		isHovering = true;
        CurrentAction = EAction.None;
    }
    #endregion

    #region [TENTACLE ATTACK]
    /// <summary>
    /// Box used by PickRemainTentacle; points on its border count as inside.
    /// </summary>
    public void SetTentacleRemainArea(Vector2 lb, Vector2 rt)
    {
        remainArea_lb = lb;
        remainArea_rt = rt;
    }
    /// <summary>
    /// Server entry for the point pattern; its handle is what CancelCurrentAction stops.
    /// </summary>
    public void StartTentacle_Point(Transform target)
    {
        if (!isServer)
        {
            return;
        }

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(TentaclePointCoroutine());
    }

    #region [ANIMATION]
    /// <summary>
    /// Client-side map from index to Trigger: 0 ready, 1 cycle, 2 cycle end, 3 doing, 4 second
    /// attack, 5 range, 6 staff, 7 phase up, 8 battle start, 9 to 11 laser start, fire and end, 12
    /// and 13 stomp. Other indices do nothing.
    /// </summary>
    [ClientRpc]
    public void RpcSetAnimationTrigger(int idx)
    {
        switch (idx)
        {
            case 0: attackReadyTrigger.SetValue(true); break;
            case 1: attackDoingCycleTrigger.SetValue(true); break;
            case 2: attackDoingCycleEndTrigger.SetValue(true); break;
            case 3: attackDoingTrigger.SetValue(true); break;
            case 4: attackSecondTrigger.SetValue(true); break;
            case 5: rangeAttackTrigger.SetValue(true); break;
            case 6: summonStaffTrigger.SetValue(true); break;
            case 7: phaseUpTrigger.SetValue(true); break;
            case 8: battleStartTrigger.SetValue(true); break;
            case 9: laserAttackTrigger.SetValue(true); break;
            case 10: laserFireTrigger.SetValue(true); break;
            case 11: laserEndTrigger.SetValue(true); break;
            case 12: stompAttackTrigger.SetValue(true); break;
            case 13: stompStartTrigger.SetValue(true); break;
        }
    }
    /// <summary>
    /// Facing is sent as a sign taken from the x offset to the looking position.
    /// </summary>
    [ClientRpc]
    public void RpcSetDir(float dir)
    {
        TopdownRigidbody.Direction = dir;
    }
    #endregion

    #region [Coroutine & Pattern]
    /// <summary>
    /// Point pattern: per attack, face the target, wait for the ready beat, dash toward the looking
    /// position (clamped to the arena), wait for the attack beat and send four arms of strikes out
    /// from where the boss stopped. Phase 0 attacks twice and phases 1 and 2 three times; only the
    /// second attack leaves a lasting tentacle.
    /// </summary>
    public IEnumerator TentaclePointCoroutine()
    {
        CurrentAction = EAction.Tentacle_Point;

        int attackCount;
        switch (currentPhase)
        {
            case 0: attackCount = 2; break;
            case 1: attackCount = 3; break;
            case 2: attackCount = 3; break;
            default: attackCount = 1; break;
        }

        int count = 0;
        while (count < attackCount)
        {
            if(count != 0)
            {
                yield return new WaitForSeconds(tentaclePointMoveDelay);
            }

            var delta = CurrentLookingPosition - (Vector2)transform.position;
            RpcSetDir(Mathf.Sign(delta.x));

            // Trigger 0 starts the ready animation; the loop waits until AttackReadyEndAnimation
            // invokes onPatternReady.
            RpcSetAnimationTrigger(0);
            bool isReady = false;//AttackReady 애니메이션 완료했을때 호출해서 넘어가도록
            onPatternReady = () => { isReady = true; };
            while (!isReady)
            {
                yield return null; 
            }

            RpcSetAnimationTrigger(1);

            // The first attack shows attackPointFxPrefab after 0.5 s, later ones
            // attackPointCycleFxPrefab after 0.25 s.
            if (count == 0)//1번만 들리도록
            {
                selectedAttackFxPrefab = attackPointFxPrefab;
                yield return new WaitForSeconds(0.5f);
            }
            else
            {
                selectedAttackFxPrefab = attackPointCycleFxPrefab;
                yield return new WaitForSeconds(0.25f);
            }

            // Clamped to 11 units either side of centerPoint and 5.5 above or below.
            Vector2 pos = CurrentLookingPosition;
            pos.x = Mathf.Clamp(pos.x, centerPoint.x - 11f, centerPoint.x + 11f);
            pos.y = Mathf.Clamp(pos.y, centerPoint.y - 10f/2 - 0.5f, centerPoint.y + 10f/2 + 0.5f);
            StartFastMove(pos);
            // Speed 150 with the wind-up skipped, so the dash starts at once.
            ChangeFastMoveInfo(10 * 15f, true);

            float moveTime = 0.0f;
            while(IsMoving)
            {
                moveTime += Time.deltaTime;
                // A dash still running after one second is stopped where it is.
                if(moveTime>1)
                {
                    ForceEndFastMove();
                    break;
                }
                yield return null;
            }

            yield return new WaitForSeconds(tentaclePointAttackDelay);
            RpcSetAnimationTrigger(2);

            bool isStartAttack = false;
            // The attack beat also swaps the attached effect for attackPointDoingFxPrefab when one
            // is set.
            onPatternAttack = () => 
            { 
                isStartAttack = true; 
                if(attackPointDoingFxPrefab != null)
                {
                    RpcRemoveAttackFx();
                    RpcCreateAttackPointDoingFx();
                }
            };
            while (!isStartAttack)
            {
                yield return null;
            }

            // count == 1 is the second attack, the only one that marks a strike to remain.
            CreateTentacle_Point(count==1? 1 : 0);
            RpcPlayPointSoundEvent();
            ++count;
        }

        // After the last attack the pattern holds 1 s before reporting None.
        yield return new WaitForSeconds(1f);
        CurrentAction = EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcCreateAttackPointDoingFx()
    {
        SpriteFx.Pool.Spawn(attackPointDoingFxPrefab, transform.position + Vector3.down * 0.0001f).Direction = TopdownRigidbody.Direction;
    }

    [ClientRpc]
    public void RpcPlayPointSoundEvent()
    {
        point_SoundEvent.Play();
    }

    #region Tentacle Create Pattern
    /// <summary>
    /// Builds one point attack: four arms at right angles from the angle toward currentTarget (or a
    /// random 0 or 45 degrees without one), each stepping tentaclePointDistance outward up to
    /// lineCount times with a growing random spread and ending at the first tile. Step j is delayed
    /// j * 0.05 s, so arms extend over time. Points are queued for Update, and with remainCount
    /// above 0 that many are marked to remain.
    /// </summary>
    public void CreateTentacle_Point(int remainCount)
    {
        int dir= UnityEngine.Random.Range(0, 2);
        int lineCount;

        // Steps per arm: phase 2 gives up to 4 * 15 = 60 strikes, and any other phase -1, which
        // means no steps.
        switch (currentPhase)
        {
            case 0: lineCount = 5; break;
            case 1: lineCount = 8; break;
            case 2: lineCount = 15; break;
            default: lineCount = -1; break;
        }

        List<Vector3> points = new List<Vector3>();
        List<TentaclePointData> pointDatas = new List<TentaclePointData>();
        Dictionary<int, Vector3> prevPositions = new Dictionary<int, Vector3>();
        Dictionary<int, bool> isBlocked = new Dictionary<int, bool>();


        // The boss position is the only origin, so the outer loop runs once.
        points.Add(transform.position);

        float startAngle = 45f * dir;
        if (currentTarget != null)
        {
            startAngle = BratavexUtility.GetAngle(currentTarget.position - transform.position);
        }

        foreach (var v in points)
        {
            for (int i = 0; i < 4; i++)
            {
                if (!isBlocked.ContainsKey(i))
                {
                    isBlocked.Add(i, false);
                }
                if (!prevPositions.ContainsKey(i))
                {
                    prevPositions.Add(i, v);
                }

                var startAngleOffset = 0f;
                var angle = i * 90f;

                for (int j = 0; j < lineCount; j++)
                {
                    if (isBlocked[i])
                    {
                        break;
                    }

                    var delta = BratavexUtility.GetVector3FromAngle(startAngle + angle + UnityEngine.Random.Range(-startAngleOffset, startAngleOffset));
                    var point = prevPositions[i] + delta * tentaclePointDistance;

                    // The first step goes only half a distance out, 0.75 units at the default.
                    if(j==0)
                    {
                        point -= delta * tentaclePointDistance * 0.5f;
                    }

                    bool isBlockedFlag = false;
                    // A tile at the point blocks that step and ends the arm; the blocked point is
                    // not queued.
                    int hitCount = BratavexPhysics2D.OverlapCircle(point, 0.1f, hits, CombatManager.TileLayerMask);

                    for (int k = 0; k < hitCount; k++)
                    {
                        if (CombatManager.Instance.IsTile(hits[k].transform.gameObject))
                        {
                            isBlockedFlag = true;
                            isBlocked[i] = true;
                            break;
                        }
                    }

                    // Spread grows each step by the random angle divided by 15, 10 or 5 for phases
                    // 0, 1 and 2, up to the full angle: at phase 2 with 5 degrees it reaches 5
                    // after five steps.
                    float angleStep;
                    switch (currentPhase)
                    {
                        case 0: angleStep = tentaclePointRandomAngle / 15f; break;
                        case 1: angleStep = tentaclePointRandomAngle / 10f; break;
                        case 2: angleStep = tentaclePointRandomAngle / 5f; break;
                        default: angleStep = 0f; break;
                    }
                    startAngleOffset += angleStep;
                    if (startAngleOffset >= tentaclePointRandomAngle)
                    {
                        startAngleOffset = tentaclePointRandomAngle;
                    }

                    if (!isBlockedFlag)
                    {
                        // prevPositions advances only on an accepted point, so the next step
                        // continues from it.
                        var data = new TentaclePointData(point, j * 0.05f);
                        pointDatas.Add(data);
                        prevPositions[i] = point;
                    }
                }
            }
        }

        if (remainCount > 0)
        {
            // The copy lets PickRemainTentacle remove entries freely, while SetRemain still marks
            // the shared objects queued below.
            var checkDatas = new List<TentaclePointData>(pointDatas.ToArray());
            PickRemainTentacle(checkDatas, remainCount);
        }

        tentaclePointDataList.AddRange(pointDatas);
    }

    /// <summary>
    /// Marks up to remainCount strikes to remain. It first removes candidates outside the remain
    /// box or within noRemainTentacleRadius of the boss, then picks at random without repeats; the
    /// list passed in is consumed. With too few candidates left, fewer or none are marked.
    /// </summary>
    private void PickRemainTentacle(List<TentaclePointData> tentacleList, int remainCount)
    {
        // The index moves on only when nothing was removed.
        for (int i = 0; i < tentacleList.Count;)
        {
            var tentacle = tentacleList[i];
            if (remainArea_lb.x > tentacle.point.x || remainArea_lb.y > tentacle.point.y ||
                remainArea_rt.x < tentacle.point.x || remainArea_rt.y < tentacle.point.y)
            {
                tentacleList.RemoveAt(i);
            }
            else if ((tentacle.point - transform.position).magnitude < noRemainTentacleRadius)
            {
                tentacleList.RemoveAt(i);
            }
            else i++;
        }

        for (int i = 0; i < remainCount; i++)
        {
            if (tentacleList.Count <= 0)
            {
                continue;
            }

            var pickedData = tentacleList.GetRandom();
            pickedData.SetRemain();
            tentacleList.Remove(pickedData);
        }
    }
    #endregion
    #endregion

    /*----------------------------------------------------------------------------------*/

    #region [TENTACLE LINE PATTERN]

    public void StartTentacle_Line(Transform target)
    {
        if (!isServer)
        {
            return;
        }

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(TentacleLineCoroutine());
    }

    /// <summary>
    /// Line pattern: two lines in phases 0 and 1, three in phase 2. Even-numbered lines play the
    /// ready then doing animations, odd ones the second attack with no ready beat. Each line walks
    /// a path of up to 20 steps from the boss toward the looking position with growing spread,
    /// stopping at the first tile, and places strikes around each step, delayed by step index so
    /// they travel outward.
    /// </summary>
    public IEnumerator TentacleLineCoroutine()
    {
        CurrentAction = EAction.Tentacle_Line;

        int lineCount;
        switch (currentPhase)
        {
            case 0: lineCount = 2; break;
            case 1: lineCount = 2; break;
            case 2: lineCount = 3; break;
            default: lineCount = 1; break;
        }

        int count = 0;
        while (count < lineCount)
        {
            if(count != 0)
            {
                yield return new WaitForSeconds(tentacleLineDelay);
            }

            var lookingDir = CurrentLookingPosition - (Vector2)transform.position;
            RpcSetDir(Mathf.Sign(lookingDir.x));

            if (count % 2 == 0)
            {
                RpcSetAnimationTrigger(0);
                bool isReady = false;//AttackReady 애니메이션 완료했을때 호출해서 넘어가도록
                onPatternReady = () => { isReady = true; };
                while (!isReady)
                {
                    yield return null;
                }

                RpcSetAnimationTrigger(3);
                selectedAttackFxPrefab = attackFxPrefab;
            }
            else
            {
                RpcSetAnimationTrigger(4);
                selectedAttackFxPrefab = secondAttackFxPrefab;
            }

            bool isStartAttack = false;
            onPatternAttack = () => { isStartAttack = true; };
            while (!isStartAttack)
            {
                yield return null;
            }

            var pos = transform.position;
            var angle = BratavexUtility.GetAngleFromVector((CurrentLookingPosition - (Vector2)pos).normalized);

            List<Vector3> points = new List<Vector3>();

            float startAngleOffset = 0f;

            for (int i = 0; i < 20; i++)
            {
                bool isBlocked = false;

                var dir = BratavexUtility.GetVector3FromAngle(angle + UnityEngine.Random.Range(-startAngleOffset, startAngleOffset));
                // With 1.5 units per step, 20 steps reach at most 30 units out.
                pos += dir * tentacleLineMoveLength;

                int hitCount = BratavexPhysics2D.OverlapCircle(pos, 0.1f, hits, CombatManager.TileLayerMask);
                for (int j = 0; j < hitCount; j++)
                {
                    if (CombatManager.Instance.IsTile(hits[j].transform.gameObject))
                    {
                        isBlocked = true;
                        break;
                    }
                }

                // Spread grows more slowly than in the point pattern, with divisors 20, 15 and 10.
                float angleStep;
                switch (currentPhase)
                {
                    case 0: angleStep = tentaclePointRandomAngle / 20f; break;
                    case 1: angleStep = tentaclePointRandomAngle / 15f; break;
                    case 2: angleStep = tentaclePointRandomAngle / 10f; break;
                    default: angleStep = 0f; break;
                }
                startAngleOffset += angleStep;
                if (startAngleOffset >= tentaclePointRandomAngle)
                {
                    startAngleOffset = tentaclePointRandomAngle;
                }

                if (isBlocked)
                {
                    break;
                }

                points.Add(pos);
            }

            List<TentaclePointData> pointDatas = new List<TentaclePointData>();

            // Phase 2 widens the side distance: 0.75 * 1.35 = 1.0125 units at the default.
            var delta = tentacleLineDistance;
            if (currentPhase == 2)
            {
                delta *= 1.35f;
            }
            var prevPoint = transform.position;

            foreach (var v in points)
            {
                // Side strikes sit at right angles to the direction of the step that reached this
                // point.
                angle = BratavexUtility.GetAngle(v - prevPoint);

                // i takes -90, 0 and 90: phase 0 forces i to 0 and breaks after it, keeping only
                // the centre strike; phase 1 skips 0, keeping the two sides; phase 2 keeps all
                // three.
                for (int i = -90; i <= 90; i += 90)
                {
                    if (currentPhase == 0)
                    {
                        i = 0;
                    }
                    if (currentPhase == 1 && i == 0)
                    {
                        continue;
                    }

                    // Centre strikes sit half the side distance further along the path.
                    Vector3 scatter = v + BratavexUtility.GetVector3FromAngle(angle + i) * (i == 0? delta*0.5f : delta);
                    var isBlocked = false;
                    int hitCount = BratavexPhysics2D.OverlapCircle(scatter, 0.25f, hits, CombatManager.TileLayerMask);
                    for (int j = 0; j < hitCount; j++)
                    {
                        if (CombatManager.Instance.IsTile(hits[j].transform.gameObject))
                        {
                            isBlocked = true;
                            break;
                        }
                    }

                    if (!isBlocked)
                    {
                        // Delay is the step index times tentacleLineMoveDelay, 0.2 s per step at
                        // the default.
                        TentaclePointData data = new TentaclePointData(scatter, tentacleLineMoveDelay * points.IndexOf(v));
                        pointDatas.Add(data);
                    }

                    if (currentPhase == 0)
                    {
                        break;
                    }
                }

                prevPoint = v;
            }

            if (pointDatas.Count > 0)
            {
                // Only the second line marks a strike to remain.
                if (count == 1)
                {
                    var checkDatas = new List<TentaclePointData>(pointDatas.ToArray());
                    PickRemainTentacle(checkDatas, 1);
                }

                tentaclePointDataList.AddRange(pointDatas);
            }

            RpcPlayLineSoundEventOnPatternChap1();
            ++count;
        }

        yield return new WaitForSeconds(0.5f);
        CurrentAction = EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcPlayLineSoundEventOnPatternChap1()
    {
        Line_SoundEvent.Play();
    }

    #endregion

    /*----------------------------------------------------------------------------------*/

    #region [TENTACLE FILL PATTERN]

    public void SetTentacleLine(Transform[] lines)
    {
        // Each call adds one line group, and call order sets its index, which fill and wave pick
        // at random as dir (0 vertical, 1 horizontal); both groups must be set before those
        // patterns run.
        List<Transform> linesList = new List<Transform>();
        linesList.AddRange(lines);

        List<Transform> linesList_waveA = new List<Transform>();
        List<Transform> linesList_waveB = new List<Transform>();
        // Even and odd positions go to separate wave lists; fill keeps every line and handles
        // parity itself.
        for (int i = 0; i < lines.Length; i++)
        {
            if (i % 2 == 0)
            {
                linesList_waveA.Add(lines[i]);
            }
            else
            {
                linesList_waveB.Add(lines[i]);
            }
        }
        tentacleWaveLines_A.Add(linesList_waveA);
        tentacleWaveLines_B.Add(linesList_waveB);

        tentacleFillLines.Add(linesList);
    }

    public void StartTentacle_Fill(Transform target)
    {
        if (!isServer)
        {
            return;
        }

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(TentacleFillCoroutine());
    }

    /// <summary>
    /// Fill pattern: after the ready and doing beats, strike every other line of a random group,
    /// switching between even and odd lines each volley, with tentacleFillDelay between volleys and
    /// two, three or four volleys by phase. In phase 2 the first volley covers the line nearest the
    /// target.
    /// </summary>
    IEnumerator TentacleFillCoroutine()
    {
        CurrentAction = EAction.Tentacle_Fill;

        var delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));

        RpcSetAnimationTrigger(0);
        bool isReady = false;//AttackReady 애니메이션 완료했을때 호출해서 넘어가도록
        onPatternReady = () => { isReady = true; };
        while (!isReady)
        {
            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForSeconds(0.5f);
        RpcSetAnimationTrigger(3);
        selectedAttackFxPrefab = attackFxPrefab;

        bool isStartAttack = false;
        onPatternAttack = () => { isStartAttack = true; };
        while (!isStartAttack)
        {
            yield return new WaitForEndOfFrame();
        }

        savedTargetPosition = CurrentLookingPosition;


        // dir picks the line group, startLineIndex the parity of the lines struck first.
        int dir = UnityEngine.Random.Range(0, 2);

        int startLineIndex = UnityEngine.Random.Range(0, 2);
        // Phase 2 finds the line nearest savedTargetPosition across the lines (x for vertical, y
        // for horizontal) and starts with its parity.
        if(currentPhase==2)
        {
            int newIndex = -1;
            for (int i = 0; i < tentacleFillLines[dir].Count; i++)
            {
                if(newIndex == -1)
                {
                    newIndex = i;
                    continue;
                }

                var oldtransform = tentacleFillLines[dir][newIndex];
                var newtransform = tentacleFillLines[dir][i];

                var oldDelta = oldtransform.position - savedTargetPosition;
                var newDelta = newtransform.position - savedTargetPosition;

                if(dir == 0)
                {
                    if(Mathf.Abs(oldDelta.x) > Mathf.Abs(newDelta.x))
                    {
                        newIndex = i;
                    }
                }
                else
                {
                    if (Mathf.Abs(oldDelta.y) > Mathf.Abs(newDelta.y))
                    {
                        newIndex = i;
                    }
                }
            }

            startLineIndex = newIndex % 2;
        }

        // Volley that leaves one tentacle: 0 to currentPhase, always below lineCount for phases 0
        // to 2.
        int remainChance = UnityEngine.Random.Range(0, currentPhase + 1);
        int lineCount;

        switch (currentPhase)
        {
            case 0: lineCount = 2; break;
            case 1: lineCount = 3; break;
            case 2: lineCount = 4; break;
            default: lineCount = 1; break;
        }
        int count = 0;

        while (count < lineCount)
        {
            if (count != 0)
            {
                yield return new WaitForSeconds(tentacleFillDelay);
            }

            //외부에서 중간에 Cancel시켜줄수도 있기 때문에.

            if (CurrentAction != EAction.Tentacle_Fill)
            {
                yield break;
            }

            List<TentaclePointData> pointDatas = new List<TentaclePointData>();
            for (int i = startLineIndex; i < tentacleFillLines[dir].Count; i += 2)
            {
                Vector3 start, end;

                if (dir == 0) { start = tentacleFillLines[dir][i].position + Vector3.up * tentacleAreaTop; }
                else { start = tentacleFillLines[dir][i].position + Vector3.right * tentacleAreaRight; }

                if (dir == 0) { end = tentacleFillLines[dir][i].position + Vector3.down * tentacleAreaBottom; }
                else { end = tentacleFillLines[dir][i].position + Vector3.left * tentacleAreaLeft; }

                // Each line is cut into lineCenter equal parts with a strike in the middle of
                // each. Example: 7 vertical strikes over 7 + 6 = 13 units start 13/14 units from
                // the top end and sit 13/7, about 1.86 units, apart, each jittered sideways by up
                // to tentacleOffset.
                var lineCenter = tentacleCountFillLine;
                if (dir != 0) lineCenter = tentacleCountFillLine_H;

                float lerpValue = 1 / (float)lineCenter;
                for (int j = 0; j < (dir == 0 ? tentacleCountFillLine : tentacleCountFillLine_H); j++)
                {
                    // Delay 0 makes all strikes of the volley fire together.
                    TentaclePointData tentacleData = new TentaclePointData(
                        Vector3.Lerp(start, end, lerpValue * 0.5f + j * lerpValue) +
                        (dir == 0 ? Vector3.right : Vector3.up) * UnityEngine.Random.Range(-tentacleOffset, tentacleOffset), 0
                        );
                    pointDatas.Add(tentacleData);
                }
            }

            if (count == remainChance)
            {
                var checkDatas = new List<TentaclePointData>(pointDatas.ToArray());
                PickRemainTentacle(checkDatas, 1);
            }

            tentaclePointDataList.AddRange(pointDatas);
            RpcPlayFillSoundEvent();
            // Alternates between even and odd lines from one volley to the next.
            startLineIndex++;
            startLineIndex %= 2;

            ++count;
        }

        yield return new WaitForSeconds(0.5f);
        CurrentAction = EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcPlayFillSoundEvent()
    {
        fill_SoundEvent.Play();
    }
    #endregion

    /*----------------------------------------------------------------------------------*/

    #region [TENTACLE WAVE PATTERN]

    public void StartTentacle_Wave(Transform target)
    {
        if (!isServer)
        {
            return;
        }

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(CreateTentacleWave());
    }

    /// <summary>
    /// Wave pattern: after the ready and doing beats, sweep across every other line of a random
    /// group, one line each tentacleWaveDelay, forward or backward; two, three or four sweeps by
    /// phase, 0.75 s apart. Below phase 2 each sweep switches parity and reverses; phase 2 picks
    /// both at random. At most one lasting tentacle, on a random line of the remainChance sweep.
    /// </summary>
    IEnumerator CreateTentacleWave()
    {
        CurrentAction = EAction.Tentacle_Wave;

        var delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));

        RpcSetAnimationTrigger(0);
        bool isReady = false;//AttackReady 애니메이션 완료했을때 호출해서 넘어가도록
        onPatternReady = () => { isReady = true; };
        while (!isReady)
        {
            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForSeconds(0.5f);
        RpcSetAnimationTrigger(3);
        selectedAttackFxPrefab = attackFxPrefab;

        bool isStartAttack = false;
        onPatternAttack = () => { isStartAttack = true; };
        while (!isStartAttack)
        {
            yield return new WaitForEndOfFrame();
        }

        savedTargetPosition = CurrentLookingPosition;

        int dir = UnityEngine.Random.Range(0, 2);
        int startLineIndex = UnityEngine.Random.Range(0, 2);//Random

        // +1 sweeps from the first line upward, -1 from the last line down.
        int startWaveDir = UnityEngine.Random.Range(0, 2) == 0 ? 1 : -1;
        int remainChance = UnityEngine.Random.Range(0, currentPhase + 1);

        int lineCount;
        switch (currentPhase)
        {
            case 0: lineCount = 2; break;
            case 1: lineCount = 3; break;
            case 2: lineCount = 4; break;
            default: lineCount = 1; break;
        }

        var count = 0;
        while (count<lineCount)
        {
            if (count != 0)
            {
                yield return new WaitForSeconds(0.75f);
            }

            //외부에서 중간에 Cancel시켜줄수도 있기 때문에.
            if (CurrentAction != EAction.Tentacle_Wave)
            {
                yield break;
            }

            List<Transform> pickedLine;
            if (startLineIndex == 0) {  pickedLine = tentacleWaveLines_A[dir]; }
            else {  pickedLine = tentacleWaveLines_B[dir]; }

            // Position within the picked lines whose strikes may leave the tentacle during the
            // remain sweep.
            var remainCheckLineIndex = UnityEngine.Random.Range(0, pickedLine.Count);
            int i = -1;

            if (startWaveDir > 0)
            {
                i = 0;
            }
            else
            {
                i = pickedLine.Count - 1;
            }

            while (true)
            {
                // The sweep ends once i steps past either end of the picked lines.
                if ((startWaveDir > 0 && i >= pickedLine.Count) || (startWaveDir < 0 && i < 0))
                {
                    break;
                }

                Vector3 start, end;

                if (dir == 0) { start = pickedLine[i].position + Vector3.up * tentacleAreaTop; }
                else { start = pickedLine[i].position + Vector3.right * tentacleAreaRight; }

                if (dir == 0) { end = pickedLine[i].position + Vector3.down * tentacleAreaBottom; }
                else { end = pickedLine[i].position + Vector3.left * tentacleAreaLeft; }

                List<TentaclePointData> pointDatas = new List<TentaclePointData>();

                var lineCenter = tentacleCountWaveLine;
                if (dir != 0) lineCenter = tentacleCountWaveLine_H;

                float lerpValue = 1 / (float)lineCenter;
                for (int j = 0; j < (dir == 0 ? tentacleCountWaveLine : tentacleCountWaveLine_H); j++)
                {
                    TentaclePointData tentacleData = new TentaclePointData(
                        Vector3.Lerp(start, end, lerpValue * 0.5f + j * lerpValue) +
                        (dir == 0 ? Vector3.right : Vector3.up) * UnityEngine.Random.Range(-tentacleOffset, tentacleOffset), 0
                        );
                    pointDatas.Add(tentacleData);
                }

                if (count == remainChance && i == remainCheckLineIndex)
                {
                    var checkDatas = new List<TentaclePointData>(pointDatas.ToArray());
                    PickRemainTentacle(checkDatas, 1);
                }

                tentaclePointDataList.AddRange(pointDatas);
                RpcPlayWaveSoundEvent();
                // A sweep over n lines takes n * tentacleWaveDelay: eight lines at 0.25 s take 2
                // s.
                yield return new WaitForSeconds(tentacleWaveDelay);

                i += startWaveDir;
            }

            if(currentPhase!=2)
            {
                startLineIndex++;
                startLineIndex %= 2;

                startWaveDir *= -1;
            }
            else
            {
                startLineIndex = UnityEngine.Random.Range(0, 2);
                startWaveDir = UnityEngine.Random.Range(0, 2) == 0 ? 1 : -1;
            }

            ++count;
        }

        yield return new WaitForSeconds(1f);
        CurrentAction = EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcPlayWaveSoundEvent()
    {
        wave_SoundEvent.Play();
    }
    #endregion
    #endregion

    #region [HOMING ATTACK]
    public void StartHomingBullet(Transform target)
    {
        if (!isServer)
        {
            return;
        }

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(HomingBulletCoroutine());
    }

	/// <summary>
	/// Draws, on clients that should see warnings, one ellipse per homing bullet at the spots
	/// HomingBulletCoroutine uses; the bullet counts in the two switches must agree.
	/// </summary>
	[ClientRpc]
    private void RpcCreateHomingAttackWarning()
    {
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			if (homingWarningInstances.Count > 0)
			{
				for (int i = 0; i < homingWarningInstances.Count; i++)
				{
					homingWarningInstances[i].Despawn();
				}
				homingWarningInstances.Clear();
			}

			int bulletCount;
			switch (currentPhase)
			{
				case 0: bulletCount = 3; break;
				case 1: bulletCount = 5; break;
				case 2: bulletCount = 5; break;
				default: bulletCount = 3; break;
			}

			for (int i = 0; i < bulletCount; i++)
			{
				// Spots on an ellipse 3 units across and 2.25 tall around the boss, 360 / count
				// degrees apart: 72 degrees for five bullets.
				Vector3 delta = BratavexUtility.GetVector3FromAngle(360f / bulletCount * i);
				delta.y *= 0.75f;
				Vector3 pos = transform.position + delta * 3f;

				homingWarningInstances.Add(AOEWarningFactory.CreateAoe_Ellipse(transform.position, pos + Vector3.down * 0.01f, AOEWarningFactory.HostileWarningColor, 0.5f, homingBulletWarningTime));
			}
		}
	}

    /// <summary>
    /// Homing pattern: face the target, play the range animation and show warnings, then at the
    /// attack beat spawn three or five homing bullets 0.05 s apart and wait about 2 s.
    /// </summary>
    IEnumerator HomingBulletCoroutine()
    {
        CurrentAction = EAction.HomingBullet;

        var delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));

        RpcSetAnimationTrigger(5);
        selectedAttackFxPrefab = attackFxPrefab;

        bool isStartAttack = false;
        onPatternAttack = () => { isStartAttack = true; };

        RpcCreateHomingAttackWarning();
        while (!isStartAttack)
        {
            yield return new WaitForEndOfFrame();
        }

        savedTargetPosition = CurrentLookingPosition;

        int bulletCount;
        switch (currentPhase)
        {
            case 0: bulletCount = 3; break;
            case 1: bulletCount = 5; break;
            case 2: bulletCount = 5; break;
            default: bulletCount = 3; break;
        }

        for (int i = 0; i < bulletCount; i++)
        {
            Vector3 offset = BratavexUtility.GetVector3FromAngle(360f / bulletCount * i);
            offset.y *= 0.75f;
            Vector3 pos = transform.position + offset * 3f;
            float angle = BratavexUtility.GetAngleFromVector((pos - transform.position).normalized);

            RpcOnCreateBulletFx(pos);

            // Each bullet leaves from the boss toward its spot and turns on homing with a random
            // value between 1 and 2.
            Bullet.Pool.Spawn(homingBulletPrefab,
                pos + Vector3.down * 0.01f,
                false, EDamageFromType.DirectAttack, "BasicAttack",
                RequestStandardDamage() * homingBulletDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.6f,
                transform.position, transform.position + offset * 3f).TurnOnHoming(true, null, UnityEngine.Random.Range(1.0f, 2f));

            yield return new WaitForSeconds(0.05f);
        }

        // Sums frame time, so the wait is 2 s of game time at any frame rate.
        float waitTimer = 0f;
        while (waitTimer < 2f)
        {
            waitTimer += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        CurrentAction = EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcOnCreateBulletFx(Vector3 createPos)
    {
        SpriteFx.Pool.Spawn(bulletCreateFxPrefab, createPos).SetBodyYPos(0.3f);
    }

    #endregion

    #region [LASER ATTACK]

    public void StartLaser(Transform target)
    {
        if (!isServer)
        {
            return;
        }

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(LaserCoroutine());
    }

    /// <summary>
    /// Server call that makes clients create a screen warning for laser spot idx.
    /// </summary>
    public void CreateLaserWarning(int idx)
    {
        if (isServer)
        {
            RpcCreateLaserWarning(idx);
        }
    }
    [ClientRpc]
    public void RpcCreateLaserWarning(int idx)
    {
        // The warning starts at the camera observer and is initialised with it; warnings for one
        // index accumulate until fired.
        var laserWarning = Instantiate(laserWarningPrefab, GameCamera.Instance.Observer.transform.position, Quaternion.identity);
        laserWarning.Initialize(GameCamera.Instance.Observer.transform, idx);

        if(laserWarnings.ContainsKey(idx))
        {
            laserWarnings[idx].Add(laserWarning);
        }
        else
        {
            laserWarnings.Add(idx, new List<AskardLaserWarning>() { laserWarning });
        }
    }

    /// <summary>
    /// Client area warning covering the sweep: rotated to the start angle plus 90 degrees when
    /// moveDir is 1, drawn anticlockwise in that case and clockwise otherwise.
    /// </summary>
    [ClientRpc]
    public void RpcCreateLaserAreaWarning(float startAngle, int moveDir)
    {
        var instance = UIManager.Pool.Spawn<UI_AOEWarning_AskardLaser>(laserReadyFxPoint.position);
        instance.transform.localEulerAngles = new Vector3(0, 0, startAngle + (moveDir == 1 ? 90f : 0));
        instance.SetAngle(laserStartAngle * 2f, laserMoveSpeedAngle * 0.75f);
        instance.SetColor(AOEWarningFactory.HostileWarningColor);
        instance.SetClockwise(!(moveDir == 1));
    }

    public void FireLaserWarning(int idx)
    {
        if (isServer)
        {
            RpcFireLaserWarning(idx);
        }
    }

    [ClientRpc]
    public void RpcFireLaserWarning(int idx)
    {
        if (!laserWarnings.ContainsKey(idx))
        {
            return;
        }

        foreach (var warning in laserWarnings[idx])
        {
            if (warning != null)
            {
                warning.Fire();
            }
        }

        // The list is emptied but the key kept, so a later warning for that index joins it.
        laserWarnings[idx].Clear();
    }

    /// <summary>
    /// Laser pattern: fly to a random laser spot with tile passing on, become invulnerable, lock
    /// the aim, wait, show the area warning, then fire a beam that sweeps from laserStartAngle on
    /// one side of the aim to the same angle on the other, speeding up as it goes. Afterwards fly
    /// back to defaultPosition and land.
    /// </summary>
    IEnumerator LaserCoroutine()
    {
        CurrentAction = EAction.LaserBullet;

        List<Transform> centerList = laserPoints.ToList();
        centerList.Shuffle();

        var centerCircle = centerList.GetRandom();
        centerList.Remove(centerCircle);
        // The chosen spot's index keys the screen warnings.
        int laserPointIndex = laserPoints.IndexOf(centerCircle);

        StartFastMove(centerCircle.position);
        if (!isFlying)
        {
            this.TopdownRigidbody.SetFlyState(true);
        }
        isFlying = true;
        this.TopdownRigidbody.canMoveThroughTileLayer = true;

        // Invulnerability starts when the dash wind-up ends.
        yield return new WaitForSeconds(movingDelayTimer.time);
        StartInvulnerable();

        while (IsMoving)
        {
            yield return null;
        }

        laserTargetPoint = CurrentLookingPosition;
        // The aim is clamped to 7 units either side of centerPoint and 4 above or below.
        laserTargetPoint.x = Mathf.Clamp(laserTargetPoint.x, centerPoint.x - 7f, centerPoint.x + 7f);
        laserTargetPoint.y = Mathf.Clamp(laserTargetPoint.y, centerPoint.y - 4f, centerPoint.y + 4f);
        var targetDelta = laserTargetPoint - transform.position;

        var moveDir = BratavexUtility.GetRandomSign(0);
        // From here Update stops turning the line warning.
        NetworklaserTargetLocked = true;
        var laserStartDelta = laserTargetPoint - laserReadyFxPoint.position;

        // The sweep starts laserStartAngle on the side opposite moveDir: with 120 degrees it runs
        // from the aim angle - 120 * moveDir to + 120 * moveDir, 240 degrees in all.
        var curAngle = BratavexUtility.GetAngle(laserStartDelta) + laserStartAngle * -moveDir;

        CreateLaserWarning(laserPointIndex);
        RpcSetDir(Mathf.Sign(targetDelta.x));

        // Trigger 9 plays the laser start; the state machine then loops until trigger 11.
        RpcSetAnimationTrigger(9);

        {
            float timer = 0f;
            while (timer <= laserFireWaitTime)
            {
                timer += Time.deltaTime;
                yield return null;
            }
        }

        RpcCreateLaserAreaWarning(curAngle, moveDir);
        yield return new WaitForSeconds(laserWarningTime - 0.25f);
        yield return new WaitForSeconds(0.25f);
        RpcSetAnimationTrigger(10);
		// Sweep speed starts at 0 and grows by laserMoveSpeedAngle every second, so 240 degrees at
		// 200 take about sqrt(2 * 240 / 200), roughly 1.55 s.
		float turnAngleSpeed = 0f;
		var laserBullet = Bullet.Pool.Spawn(laserBulletPrefab, laserReadyFxPoint.position, false, EDamageFromType.DirectAttack, "BasicAttack",
			RequestStandardDamage() * laserBulletDamage, 5, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, 
            laserReadyFxPoint.position, laserReadyFxPoint.position + (Vector3)BratavexUtility.GetVector3FromAngle(curAngle)
            );
        // curLaser keeps the beam's move module so the sweep can steer it and the cancel can reach
        // its bullet.
        curLaser = laserBullet.GetComponent<BulletMoveModule_Laser>();

        // The screen warnings for the chosen spot fire as the beam appears.
        FireLaserWarning(laserPointIndex);

		// The loop also ends if the beam is despawned elsewhere.
		while (curLaser.Bullet.IsSpawned)
        {
			var desiredAngle = BratavexUtility.GetAngle(laserStartDelta) + laserStartAngle * moveDir;
			curAngle = Mathf.MoveTowards(curAngle, desiredAngle, turnAngleSpeed * Time.deltaTime);
            curLaser.SetLaserAngle(curAngle);

            turnAngleSpeed += laserMoveSpeedAngle * Time.deltaTime;
            // MoveTowards lands exactly on the target once the step covers the gap, and then
            // the laser is destroyed.
            if (Mathf.Abs(curAngle - desiredAngle) <= Mathf.Epsilon)
            {
                curLaser.Bullet.DestroySelf(false);
                RpcDespawnLaserReadyFx();

                break;
            }
            yield return new WaitForEndOfFrame();
        }
        
        RpcSetAnimationTrigger(11);
        yield return new WaitForSeconds(1f);
        // Fly back after the end animation; invulnerability ends once the return wind-up is over.
        StartFastMove(defaultPosition);
		yield return new WaitForSeconds(movingDelayTimer.time);
		StopInvulnerable();

        while (IsMoving)
        {
            yield return null;
        }

        // Flight and tile passing end only after the return dash arrives.
        if (isFlying)
        {
            this.TopdownRigidbody.SetFlyState(false);
        }
		isFlying = false;
		this.TopdownRigidbody.canMoveThroughTileLayer = false;

        CurrentAction = EAction.None;
        currentPatternCoroutine = null;
    }

    /// <summary>
    /// Client line warning from the laser point toward targetPos, 2 by 10 units, lasting
    /// laserWarningTime - 0.25 s.
    /// </summary>
    [ClientRpc]
    public void RpcCreateLaserWarning(Vector3 targetPos)
    {
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			Vector3 start = laserReadyFxPoint.position;
			Vector3 delta = targetPos - start;
			Vector2 fieldSize = new Vector2(2f, 10f);
			laserWarningInstance = AOEWarningFactory.CreateAoe_MeleeAttackLine(start, fieldSize, BratavexUtility.GetAngleFromVector(delta.normalized), laserWarningTime - 0.25f, 1f, AOEWarningFactory.HostileWarningColor);
			laserWarningInstance.TurnOffScale();
		}
	}

    /// <summary>
    /// Server call that spawns the charge effect on clients; RpcDespawnLaserReadyFx removes it when
    /// the sweep ends.
    /// </summary>
    public void CreateLaserReadyFx()
    {
        if(isServer)
        {
            RpcCreateLaserFx();
        }
    }

    [ClientRpc]
    public void RpcCreateLaserFx()
    {
        laserReadyFx = SpriteFx.Pool.Spawn(laserReadyFxPrefab, laserReadyFxPoint.position);
        laserReadyFx.Direction = TopdownRigidbody.Direction;
    }

    [ClientRpc]
    public void RpcDespawnLaserReadyFx()
    {
        if (laserReadyFx != null)
        {
            laserReadyFx.Despawn();
            laserReadyFx = null;
        }
    }

    #endregion

    #region [STOMP ATTACK]

    public void StartStomp(Transform target, Vector3 centerPos)
    {
        if (!isServer)
        {
            return;
        }

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(StompCoroutine(centerPos));
    }

    /// <summary>
    /// Stomp: hold the boss at a clamped spot near the looking position with zero gravity for
    /// stompWaitTime behind a warning, then drop it with strong gravity; on landing spawn a melee
    /// hit and a ring of stompBulletCount bullets.
    /// </summary>
    IEnumerator StompCoroutine(Vector3 centerPos)
    {
        CurrentAction = EAction.stompAttack;
        stompPhase = 0;

        RpcSetAnimationTrigger(12);

        var delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));

        stompPhase = 1;
        RpcOnCreateHoveringFx(transform.position, TopdownActor.CenterYPos);
        isHovering = false;

        Vector3 pos = CurrentLookingPosition;
        // Clamped to 10.5 units either side of centerPos and 6 above or below, and z set to
        // stompPosition, before ReqSetPosition moves the boss there.
        pos.x = Mathf.Clamp(pos.x, centerPos.x - 10f - 0.5f, centerPos.x + 10f + 0.5f);
        pos.y = Mathf.Clamp(pos.y, centerPos.y - 6f, centerPos.y + 6f);
        pos.z = stompPosition;
        ReqSetPosition(pos, true);

        // Zero gravity keeps the boss where it was placed until the fall.
        this.TopdownRigidbody.SetGravityVelocityAndScale(0f, 0f);

        // 1 frame wait
        yield return null;

        RpcCreateStompReadyFx();
        RpcCreateImpactAttackFx();
        // The warning ellipse, sized 8, lasts stompWaitTime - 0.5 s, so at the default 2 s it is
        // gone 0.5 s before the fall.
        RpcCreateStompAttackWarning(pos, stompWaitTime);

        yield return new WaitForSeconds(stompWaitTime);

        RpcDespawnStompReadyFx();

        // Gravity velocity -40 with scale 1 starts the fall; trigger 13 plays it while the loop
        // waits for IsGrounded.
        this.TopdownRigidbody.SetGravityVelocityAndScale(-40f, 1f);
        RpcSetAnimationTrigger(13);

        while (!this.TopdownRigidbody.IsGrounded)
        {
            yield return null;
        }

        RpcCreateStompFx();

        isHovering = true;
        stompPhase = 2;

        // Height is reset to 0 on landing.
        this.TopdownRigidbody.YPosition = 0f;

        // The landing hit and the ring use EDamageFromType.None, unlike the tentacle, laser and
        // darkness attacks.
        MeleeCollision.Pool.Spawn(stompCollisionPrefab.gameObject, transform.position, false, EDamageFromType.None, null,
            RequestStandardDamage() * stompDamage, 25, 5, this, GetHostileFactionLayers(EDamageFromType.None),
             0f, transform.position, transform.position);

        RpcStompShakeCamera();

        {
            // Ring spacing is 360 / stompBulletCount degrees from a random start plus half a step;
            // 8 bullets sit 45 degrees apart, each starting 1 unit out on an ellipse squashed to
            // 0.75 in y.
            float offset = 360f / stompBulletCount * 0.5f + UnityEngine.Random.Range(0f, 360f);
            float a = 0f;

            while (a < 360f)
            {
                Vector3 dir = BratavexUtility.GetVector3FromAngle(offset + a);
                dir.y *= 0.75f;

                Bullet.Pool.Spawn(stompBulletPrefab,
                    transform.position + dir * 1f,
                    false, EDamageFromType.None, null,
                    RequestStandardDamage() * stompDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.None), 0.3f,
                    transform.position, transform.position + dir);

                a += 360f / stompBulletCount;
            }
        }

        yield return new WaitForSeconds(1f);

        CurrentAction = EAction.None;
        currentPatternCoroutine = null;
    }

    /// <summary>
    /// Strong radial distortion at the boss plus the landing effect at stompFxPoint.
    /// </summary>
    [ClientRpc]
    public void RpcCreateStompFx()
    {
        GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Strong);

        SpriteFx.Pool.Spawn(stompFxPrefab, stompFxPoint.position);
    }

    [ClientRpc]
    private void RpcCreateStompAttackWarning(Vector3 pos, float time)
    {
		if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
		{
			AOEWarningFactory.CreateAoe_Ellipse(pos, pos, AOEWarningFactory.HostileWarningColor, 8f, time - 0.5f);
		}
    }

    /// <summary>
    /// Both ready effects sit at the fx point's x and the boss's ground y, with the body raised by
    /// the actor height plus the point's local height.
    /// </summary>
    [ClientRpc]
    public void RpcCreateStompReadyFx()
    {
        Vector3 pos = new Vector3(stompReadyFxPoint.position.x, transform.position.y + 0.0001f);

        stompReadyFx = SpriteFx.Pool.Spawn(stompReadyFxPrefab, pos);
        stompReadyFx.SetBodyYPos(TopdownActor.YPos + stompReadyFxPoint.localPosition.y);

        stompReadyBackFx = SpriteFx.Pool.Spawn(stompReadyBackFxPrefab, pos);
        stompReadyBackFx.SetBodyYPos(TopdownActor.YPos + stompReadyFxPoint.localPosition.y);
    }

    /// <summary>
    /// OnRpcCancelCurrentAction despawns the same two effects on a cancel.
    /// </summary>
    [ClientRpc]
    public void RpcDespawnStompReadyFx()
    {
        if (stompReadyFx != null)
        {
            stompReadyFx.Despawn();
            stompReadyFx = null;
        }
        if (stompReadyBackFx != null)
        {
            stompReadyBackFx.Despawn();
            stompReadyBackFx = null;
        }
    }

    [ClientRpc]
    public void RpcStompShakeCamera()
    {
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, 
            EShakeCameraType.Impact, new Vector2(0f, 0.25f), 0.2304f, 1f);
    }

    #endregion

    #region [SummonStaff]

    /// <summary>
    /// Plays the staff summon; the state table then holds PHASE_1_STAFFIDLE until StartPhaseUp.
    /// </summary>
    public void SummonStaff()
    {
        if (!isServer)
        {
            return;
        }
        RpcSetAnimationTrigger(6);
    }
    #endregion

    #region [PhaseUp]
    /// <summary>
    /// Plays the phase-up animation and adds action to the callbacks PhaseUpEnd will run.
    /// </summary>
    public void StartPhaseUp(Action action)
    {
        if (!isServer)
        {
            return;
        }

        RpcSetAnimationTrigger(7);

        if (action != null)
        {
            onPhaseUpEnd += action;
        }
    }

    /// <summary>
    /// Raises the phase, then runs and clears every collected callback, so each runs once.
    /// </summary>
    public void PhaseUpEnd()
    {
        if (!isServer)
        {
            return;
        }

        PhaseUp();
        onPhaseUpEnd?.Invoke();
        onPhaseUpEnd = null;
    }

    /// <summary>
    /// Adds 1 through the replicated property; reaching 2 moves the idle state to PHASE_2_IDLE.
    /// </summary>
    public void PhaseUp()
    {
        if (!isServer)
        {
            return;
        }
        NetworkcurrentPhase = currentPhase + 1;
    }

    /// <summary>
    /// Sends the selected effect to clients as an index; nothing appears when it is null or not in
    /// the table.
    /// </summary>
    public void CreateAttackFx()
    {
        if (!isServer)
        {
            return;
        }
        RpcOnCreateAttackFx(GetAttackFxIdx(selectedAttackFxPrefab));
    }

    /// <summary>
    /// Maps a prefab to the index RpcOnCreateAttackFx maps back, so the two tables must keep the
    /// same order. Returns -1 for null or unknown prefabs.
    /// </summary>
    public int GetAttackFxIdx(GameObject fxPrefab)
    {
        if(fxPrefab == null)
        {
            return -1;
        }

        if(fxPrefab == attackFxPrefab)
        {
            return 0;
        }
        else if (fxPrefab == smallAttackFxPrefab)
        {
            return 1;
        }
        else if (fxPrefab == rangeAttackFxPrefab)
        {
            return 2;
        }
        else if (fxPrefab == secondAttackFxPrefab)
        {
            return 3;
        }
        else if (fxPrefab == attackPointFxPrefab)
        {
            return 4;
        }
        else if (fxPrefab == attackPointCycleFxPrefab)
        {
            return 5;
        }
        else if (fxPrefab == attackPointDoingFxPrefab)
        {
            return 6;
        }

        return -1;
    }

    /// <summary>
    /// Spawns the effect just below the boss, facing its direction and parented to it, and keeps it
    /// for RpcRemoveAttackFx.
    /// </summary>
    [ClientRpc]
    public void RpcOnCreateAttackFx(int idx)
    {
        GameObject fxPrefab = null;
        switch (idx)
        {
            case 0: fxPrefab = attackFxPrefab; break;
            case 1: fxPrefab = smallAttackFxPrefab; break;
            case 2: fxPrefab = rangeAttackFxPrefab; break;
            case 3: fxPrefab = secondAttackFxPrefab; break;
            case 4: fxPrefab = attackPointFxPrefab; break;
            case 5: fxPrefab = attackPointCycleFxPrefab; break;
            case 6: fxPrefab = attackPointDoingFxPrefab; break;
        }

        if (fxPrefab != null)
        {
            curAttackFx = SpriteFx.Pool.Spawn(fxPrefab, transform.position + Vector3.down * 0.0001f);
            curAttackFx.Direction = TopdownRigidbody.Direction;
            curAttackFx.SetParent(transform);
        }
    }
    [ClientRpc]
    public void RpcRemoveAttackFx()
    {
        if (curAttackFx)
        {
            curAttackFx.Despawn();
            curAttackFx = null;
        }
    }
    /// <summary>
    /// Releases a pattern waiting on the ready beat; clearing after the call means each
    /// registration is released once.
    /// </summary>
    public void AttackReadyEndAnimation()
    {
        if (!isServer)
        {
            return;
        }

        onPatternReady?.Invoke();
        onPatternReady = null;
    }
    /// <summary>
    /// Releases a pattern waiting on the attack beat, once per registration.
    /// </summary>
    public void AttackAnimation()
    {
        if (!isServer)
        {
            return;
        }

        onPatternAttack?.Invoke();
        onPatternAttack = null;
    }

    /// <summary>
    /// Trigger 8 moves IDLE to PHASE_1_START.
    /// </summary>
    public void BeginBattlePhase()
    {
        if (!isServer)
        {
            return;
        }

        RpcSetAnimationTrigger(8);
    }

    /// <summary>
    /// Resumes hovering dust on the server.
    /// </summary>
    public void StartHovering()
    {
        if (!isServer)
        {
            return;
        }

        isHovering = true;
    }

    public void CreatePhaseChangeFx()
    { 
        if (!isServer)
        {
            return;
        }

        RpcOnCreatePhaseChangeFx();
    }

    [ClientRpc]
    public void RpcOnCreatePhaseChangeFx()
    {
        SpriteFx.Pool.Spawn(phaseChangeFxPrefab, transform.position + Vector3.down * 0.0001f).SetBodyYPos(TopdownActor.CenterYPos);
    }

    public void CameraEffect()
    {
        if (!isServer)
        {
            return;
        }

        RpcOnCameraEffect();
    }

    /// <summary>
    /// Returns early on instances that are not the server, so the shake and flash show only where
    /// the server also runs a client.
    /// </summary>
    [ClientRpc]
    public void RpcOnCameraEffect()
    {
        if(!isServer)
        {
            return;
        }

        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position,
            EShakeCameraType.Impact, Vector2.one * 0.075f, 0.2f, 1f);
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(
            new Color(1f, 1f, 1f, 0.25f), 0.25f, EFlashScreenTImeType.SCALED);
    }

    /// <summary>
    /// Spawns the hovering effect at the boss at body centre height.
    /// </summary>
    public void CreateHoveringFxAnimation()
    {
        if (!isServer)
        {
            return;
        }

        CreateHoveringFx(transform.position, TopdownActor.CenterYPos);
    }

    public void CreateHoveringFx(Vector3 pos, float yPos)
    {
        if (!isServer)
        {
            return;
        }

        RpcOnCreateHoveringFx(pos, yPos);
    }

    [ClientRpc]
    public void RpcOnCreateHoveringFx(Vector3 pos, float yPos)
    {
        var spriteFx = SpriteFx.Pool.Spawn(hoveringFxPrefab, pos);
        spriteFx.SetBodyYPos(yPos);
    }

    /// <summary>
    /// Aims the impact at currentTarget, or at a random point within 5 units of the boss without
    /// one.
    /// </summary>
    public void CreateImpactAttack()
    {
        if (!isServer)
        {
            return;
        }

        RpcCreateImpactAttackFx();

		Vector3 pos = transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * 5f;

		if (currentTarget)
		{
			pos = currentTarget.position;
		}

		impactFireData.CreateAttack(EDamageFromType.DirectAttack, 0f, null, false, this, transform.position, pos, 0f, null);
    }

    [ClientRpc]
    public void RpcCreateImpactAttackFx()
    {
        SpriteFx.Pool.Spawn(ImpactFxPrefab, transform.position + Vector3.down * 0.0001f).SetBodyYPos(TopdownActor.CenterYPos);
    }
    /// <summary>
    /// Starts dying: dust stops, the dying flag enters PHASE_2_DIE, canBeTarget drops by one, and
    /// movement and steering aim are turned off.
    /// </summary>
    public void StartDead()
    {
        if (!isServer)
        {
            return;
        }
        isHovering = false;

        NetworkisRuningDyingAnimation = true;
		NetworkcanBeTarget -= 1;
        CanMove = false;
        useSteeringAim = false;
    }

    /// <summary>
    /// Clearing the flag lets PHASE_2_DIE_LOOP move on to PHASE_2_DIE_END.
    /// </summary>
    public void DeadLoopEnd()
    {
        if(!isServer)
        {
            return;
        }

        NetworkisRuningDyingAnimation = false;
    }
    #endregion
}
