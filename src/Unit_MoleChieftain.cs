/*
 * Runs a networked boss unit's attacks: melee swings, a three-chain hand stomp, a spinning
 * windmill, dynamite throws, dash attacks, and a family of super jumps that end in a landing, a
 * dynamite rain, drill sweeps, a drum-stage barrage or a staged death. Server entry methods refuse
 * to start while IsAttackingServerside is set; otherwise they set it, stop movement and send
 * ClientRpcs that raise the animation triggers read by the state machine built in
 * SetAnimationTransition and spawn warning shapes. Separate public methods named after animation
 * moments then do the firing, and only the server creates projectiles. Update drives the timed
 * parts every frame, and each super jump stores the callback that Update invokes once the body
 * rises past height 20. OnRpcCancelCurrentAction and CancelCurrentAction undo warnings, triggers,
 * gravity, airborne-control and invulnerability changes.
 */
using Cysharp.Threading.Tasks;
using FMODUnity;
using Mirror;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Tilemaps;
using XNode;

public class Unit_MoleChieftain : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// Backing field for IsAttackingServerside. Every entry method starts its pattern only while
    /// this is false, so only one pattern can start at a time. End*Animation methods and
    /// StopDrumStage clear it and give movement back.
    /// </summary>
    private bool isAttacking;

    [Header("Companion")]
    public bool isCompanionBased;

    /// <summary>
    /// Only SetAnimationTransition reads these flags, to decide which animation states get
    /// transitions.
    /// </summary>
    public bool HasWindmillAnimation { get; set; } = true;
    public bool HasHandStompAnimation { get; set; } = true;

    public bool HasBasicAttackAnimation { get; set; } = true;
    public bool HasDoubleAttackAnimation { get; set; } = true;
    public bool HasThrowDynamiteAnimation { get; set; } = true;
    public bool HasDashType1AttackAnimation { get; set; } = true;
    public bool HasDashType2AttackAnimation { get; set; } = true;
    public bool HasDashType3AttackAnimation { get; set; } = true;
    /// <summary>
    /// Gates every transition of the super-jump, drill, drum-stage and death states.
    /// </summary>
    public bool HasStagePatternAnimations { get; set; } = true;

    [Header("Windmill")]
    public NewWeaponFireData windmillFireData;

    /// <summary>
    /// Number of steps each of the three stomp chains may take. With 7 steps of 1.5 units, a chain
    /// that hits no tile places bullets from its start point out to 9 units away.
    /// </summary>
    public int handStompCount = 7;
    /// <summary>
    /// Interval between stomp steps, so a 7-step stomp lasts about 0.7 seconds.
    /// </summary>
    private Timer handStompFireTimer = new Timer(0.1f);
    /// <summary>
    /// Current head of each stomp chain. It starts at the body and moves 1.5 units after each
    /// bullet.
    /// </summary>
    private Vector3 lastHandStompPosition = Vector3.zero;
    private Vector3 lastHandStompPosition2 = Vector3.zero;
    private Vector3 lastHandStompPosition3 = Vector3.zero;

    public Transform windmillBodyFxSlot;
    public GameObject windmillBodyFxPrefab;
    /// <summary>
    /// Body effect spawned by CreateWindmillBodyFx. It is despawned on cancel; otherwise
    /// EndWindmillAnimation only drops the reference.
    /// </summary>
    private SpriteFx windmillBodyFx;

    private UI_AOEWarning_MeleeAttackLine_Windmill windmillWarning;

    [Header("Hand Stomp")]
    public NewWeaponFireData handStompFireData;

    public GameObject handStompPrefab;
    public EventReference handStompSoundEvent;
    /// <summary>
    /// Set on the server by FireHandStompAnimation. Update steps the chains while it is true and
    /// clears it once all three chains are done or the target is lost.
    /// </summary>
    private bool isHandStompFiring;
    /// <summary>
    /// Step counters for the three chains. The value 999 marks a chain whose head has entered a
    /// tile, which ends it at once.
    /// </summary>
    private int handStompCounter;
    private int handStompCounter2;
    private int handStompCounter3;
    /// <summary>
    /// Heading of each chain in degrees. Update turns it toward the target a little at every step.
    /// </summary>
    private float lastHandStompAngle;
    private float lastHandStompAngle2;
    private float lastHandStompAngle3;
    /// <summary>
    /// Unit the stomp chains steer toward. If it is destroyed or dead, the stomp stops at the next
    /// tick.
    /// </summary>
    private UnitAvatar handStompTarget;
    /// <summary>
    /// Line warning for the stomp. A new one replaces the old one, and a cancel despawns it.
    /// </summary>
    private UI_AOEWarning_RangeAttackLine handStompWarning;

    [Header("Basic Attack")]
    public Transform shoulder;

    public Transform swingPoint;
    public GameObject swingFxPrefab;

    public NewWeaponFireData basicAttackFireData;
    /// <summary>
    /// Projectile handed back by CreateAttack's callback, so that EndBasicAttackFireAnimation can
    /// destroy the swing before it ends by itself.
    /// </summary>
    private ProjectileBase basicAttackSwing;

    public Transform secondSwingPoint;
    public GameObject secondSwingFxPrefab;

    public NewWeaponFireData secondBasicAttackFireData;
    /// <summary>
    /// Projectile of the second swing, destroyed by EndSecondBasicAttackFireAnimation.
    /// </summary>
    private ProjectileBase secondBasicAttackSwing;

    /// <summary>
    /// Guards that make each Begin*FireAnimation run once per swing until the matching End clears
    /// them.
    /// </summary>
    private bool isBasicAttackFiring;
    private bool isSecondBasicAttackFiring;

    /// <summary>
    /// Melee warning that Update keeps aimed while currentBasicAttackWarningConnection is set. Both
    /// are cleared together when the warning is released or has despawned.
    /// </summary>
    private UI_AOEWarning_MeleeAttackLine basicAttackWarning;
    private NewWeaponFireData currentBasicAttackWarningConnection;

    /// <summary>
    /// Unit vector from the body to CurrentLookingPosition. Entry methods, the fire moments and
    /// Update's warning tracking refresh it, and it gives both the swing direction and the warning
    /// angle.
    /// </summary>
    public Vector3 swingDirection = Vector3.zero;

    /// <summary>
    /// Hit list shared by every attack created with it. Each swing clears it at its start. Dynamite
    /// throws reuse it without clearing.
    /// </summary>
    private List<CombatBehaviour> sharedHit = new List<CombatBehaviour>();
    /// <summary>
    /// Hit list for one stomp. HandStomp clears it, and the first blast and every chain bullet
    /// share it.
    /// </summary>
    private List<CombatBehaviour> handStompSharedHit = new List<CombatBehaviour>();

    [Header("ThrowDynamite")]
    public NewWeaponFireData throwDynamiteFireData;
    /// <summary>
    /// Number of dynamite sticks ThrowDynamiteAnimation throws at once.
    /// </summary>
    public int dynamiteCount = 5;
    public GameObject throwDynamiteFxPrefab;
    private UI_AOEWarning_RangeAttackLine dynamiteWarning;

    [Header("Super Jump")]
    public StudioEventEmitter dustFallSoundEvent;

    public GameObject fallParticleFxPrefab;
    public GameObject jumpingAndLandingFxPrefab;
    /// <summary>
    /// True from JumpUpAnimation until StopSuperJump or a cancel. While it is true on the server,
    /// Update watches for the body passing height 20.
    /// </summary>
    private bool isSuperJumping;
    /// <summary>
    /// End-of-jump callback chosen by the SuperJump_* entry method. Update invokes it on the server
    /// at the height cap.
    /// </summary>
    private System.Action onEndOfSuperJumpServerside;
    /// <summary>
    /// Landing point of a super jump. Its z is set to 20.
    /// </summary>
    private Vector3 landingPosition = Vector3.zero;
    /// <summary>
    /// Facing applied on landing. Mathf.Sign returns 1 for zero, so a target straight above or
    /// below faces right.
    /// </summary>
    private int landingDirection = 1;

    /// <summary>
    /// Records that canBeTarget was decremented for a jump, so it is incremented back exactly once,
    /// by the height cap or by a cancel.
    /// </summary>
    private bool jumpInvulnerable;

    /// <summary>
    /// True while the boss hangs in the air raining dynamite. EndOfSuperJump_Dynamite sets it on
    /// the server, and RpcCancelDynamite clears it on clients.
    /// </summary>
    private bool superJumpDynamite = false;

    [Header("Super Jump : Dynamite")]
    public Timer superJumpDynamiteTimer = new Timer(3);
    /// <summary>
    /// Interval between rain throws. SuperJump_Dynamite overwrites its time with intervalTime.
    /// </summary>
    public Timer superJumpDynamiteFireTimer = new Timer(0.2f);
    /// <summary>
    /// Counts rain throws. Every fourth throw, starting with the first, aims near AimedPosition
    /// instead of a random spot in the zone.
    /// </summary>
    private int superJumpDynamiteFireCounter = 0;
    /// <summary>
    /// Size of the dynamite ring thrown at takeoff when superJumpDynamiteTrigger is set.
    /// </summary>
    private int superJumpDynamiteCount = 3;
    private Vector2 superJumpDynamiteZoneBottomLeft;
    private Vector2 superJumpDynamiteZoneTopRight;
    /// <summary>
    /// Set by SuperJump_Dynamite so that JumpUpAnimation throws the takeoff ring. A cancel clears
    /// it.
    /// </summary>
    private Trigger superJumpDynamiteTrigger = new Trigger();

    [Header("Drill")]
    public StudioEventEmitter drillSoundEvent;

    public NewWeaponFireData drillAttackFireData;
    private ProjectileBase drillAttackSwing;
    public GameObject drillAttackFxPrefab;
    /// <summary>
    /// Every 0.1 seconds of drilling, the drill hitbox is destroyed and made again at the current
    /// position, so the hit moves with the body.
    /// </summary>
    private Timer drillAttackingTimer = new Timer(0.1f);
    private Timer drillAttackFxTimer = new Timer(0.1f);
    private UnitAvatar drillTarget;

    /// <summary>
    /// Each time this runs out during a drill, the boss either reverses and teleports to the other
    /// edge, or the drill ends.
    /// </summary>
    public Timer changeDrilDirectionTimer = new Timer(3);
    /// <summary>
    /// Number of direction-timer expiries after which the drill ends at the target. SuperJump_Drill
    /// overwrites it.
    /// </summary>
    public int changeDrillCount = 3;
    private int changeDrillCounter = 0;

    /// <summary>
    /// Corners of the drill zone. Passes start and end at its x edges.
    /// </summary>
    private Vector2 drillZoneBottomLeft;
    private Vector2 drillZoneTopRight;

    /// <summary>
    /// Marks the takeoff of a drill jump, so that JumpUpAnimation adds a horizontal dash and then
    /// clears it.
    /// </summary>
    private bool drillJumping;
    public float drillSpeed = 12;
    /// <summary>
    /// Direction of the drill pass, used as a sign (+1 right, -1 left). A pass starts at the left
    /// edge when it is positive and at the right edge otherwise.
    /// </summary>
    private int currentDrillDirection = 0;
    public GameObject drillPierceFxPrefab;
    private UI_AOEWarning_RangeAttackLine drillWarning;

    /// <summary>
    /// Ensures the exit-pierce effect spawns only once per pass. RpcStartDrillAttack and
    /// RpcDrillTeleport reset it.
    /// </summary>
    private bool endPierceFx;
    /// <summary>
    /// Hit list for the drill hitboxes. It is cleared when the drill starts and at each teleport.
    /// </summary>
    private List<CombatBehaviour> drillSharedTarget = new List<CombatBehaviour>();

    /// <summary>
    /// Interval of the dynamite dropped while drilling. SuperJump_Drill overwrites its time.
    /// </summary>
    public Timer drillDynamiteFireTimer = new Timer(0.3f);

    [Header("DashAttack")]
    private int dashAttackType = 0;

    [Header("Drum")]
    public Timer drumDancingTimer = new Timer(10);
    /// <summary>
    /// Interval between drum hits while isDrumStageAttacking.
    /// </summary>
    public Timer drumStageAttackTimer = new Timer(1.1f);

    [Header("Animation Parameters")]
    private Trigger basicAttackAnimationTrigger = new Trigger();
    private Trigger basicDoubleAttackAnimationTrigger = new Trigger();
    private Trigger dashAttackAnimationTrigger = new Trigger();
    private Trigger throwDynamiteAnimationTrigger = new Trigger();
    private Trigger windmillAnimationTrigger = new Trigger();
    private Trigger jumpAnimationTrigger = new Trigger();
    private Trigger dieDancingAnimationTrigger = new Trigger();
    private Trigger dieStoneHitAnimationTrigger = new Trigger();
    private Trigger handStompAnimationTrigger = new Trigger();

    [Header("Drum-Laughing")]
    private bool laughingRockPattern = false;

    private int drumStagePhase = 0;
    [SyncVar]
    public MoleDrumStage drumStage;

    private Vector2 drumStageBottomLeft;
    private Vector2 drumStageTopRight;

    /// <summary>
    /// Set by StartDancingAnimation while DrumStageAnimation is on. While it holds, Update makes
    /// drum hits on the server.
    /// </summary>
    private bool isDrumStageAttacking;
    /// <summary>
    /// Random 0 or 1 from EndOfSuperJump_StartDrumStage. It is also the pattern type for
    /// LaughingDrum, so along that path only case 1 and the default case of LaughingDrum run.
    /// </summary>
    public int drumStageDirection = 0;

    /// <summary>
    /// Callback stored by DieDance and invoked by FallInHoleAnimation.
    /// </summary>
    private Action dieAction;

    #region Combat Target
    /// <summary>
    /// Hard mode. It adds extra drum hits and windmill dynamite rings, and it speeds up rain, drill
    /// dynamite and drill movement.
    /// </summary>
    public bool HardPatternActivated { get; set; }
    public bool IsAttackingServerside { get => isAttacking; set => isAttacking = value; }
    /// <summary>
    /// Client-visible drill state, set and cleared through RPCs. Update's drill branch and the
    /// DRILL transitions read it.
    /// </summary>
    public bool DrillAnimation { get; private set; }
    public bool DrumStageAnimation { get; private set; }
    public bool DieAnimation { get; private set; }
    #endregion

    /// <summary>
    /// Draws the hit shapes of the windmill, both swings and the drill in the editor, each at the
    /// point where its attack is created.
    /// </summary>
    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        if (windmillFireData)
        {
            windmillFireData.DrawGizmos(transform.position);
        }
        if(secondBasicAttackFireData && secondSwingPoint)
        {
            secondBasicAttackFireData.DrawGizmos(secondSwingPoint.position);
        }
        if(basicAttackFireData && swingPoint)
        {
            basicAttackFireData.DrawGizmos(swingPoint.position);
        }

        if (drillAttackFireData)
        {
            drillAttackFireData.DrawGizmos(transform.position);
        }
    }

    /// <summary>
    /// Places the shoulder at half the body height. For companion-based units, it also ties the
    /// attack animation speeds to GetAttackSpeed.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        if (shoulder)
        {
            shoulder.transform.localPosition = new Vector3(0, TopdownActor.size.y * 0.5f);
        }

        if (TopdownActor.animator && isCompanionBased)
        {
            // Passes the method itself, so the animator can read the speed again rather than keep
            // one value.
            TopdownActor.animator.SetAnimationSpeed("BASICATTACK", GetAttackSpeed);
            TopdownActor.animator.SetAnimationSpeed("BASICDOUBLEATTACK", GetAttackSpeed);
            TopdownActor.animator.SetAnimationSpeed("DASHATTACK", GetAttackSpeed);
            TopdownActor.animator.SetAnimationSpeed("THROWDYNAMITE", GetAttackSpeed);
            TopdownActor.animator.SetAnimationSpeed("WINDMILL", GetAttackSpeed);
            TopdownActor.animator.SetAnimationSpeed("HANDSTOMP", GetAttackSpeed);
        }
    }

    /// <summary>
    /// Turns the leader's bonus attack speed percentage into a multiplier. For example, a bonus of
    /// 25 gives (100 + 25) / 100 = 1.25. Without a NetworkLeader the speed stays 1.
    /// </summary>
    public float GetAttackSpeed()
    {
        if (NetworkLeader)
        {
            return (100 + GetBonusAttackSpeed()) / 100.0f;
        }

        return 1;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Stops the looping drill sound so it does not outlive the unit.
        if (drillSoundEvent)
        {
            drillSoundEvent.Stop();
        }
    }

    /// <summary>
    /// Per-frame driver. It advances stomp chains, keeps warnings aimed, runs drum hits, the
    /// dynamite rain and drilling, and caps the super jump, each guarded by its own state flag.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (isServer)
        {
            // Each 0.1-second tick spawns one bullet per live chain and then steps that chain's
            // head.
            if (isHandStompFiring && handStompFireTimer.Update(Time.deltaTime))
            {
                // If the target is destroyed or dead, the stomp ends at once and all three
                // counters reset.
                if (!handStompTarget || handStompTarget.IsDead)
                {
                    isHandStompFiring = false;
                    handStompCounter = 0;
                    handStompCounter2 = 0;
                    handStompCounter3 = 0;
                    return;
                }

                if (handStompCounter < handStompCount)
                {
                    // The position is copied because the head is moved right after the spawn. On
                    // the first tick all three chains spawn on the same starting point.
                    Vector3 lastHandStompPosition_Local = lastHandStompPosition;

                    Bullet.Pool.Spawn(handStompPrefab, lastHandStompPosition_Local, false,
                        EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 0, 0f, this,
                        GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, lastHandStompPosition_Local, lastHandStompPosition_Local,
                        handStompSharedHit);

                    // Chain 1 turns at most 2 degrees per step, so it runs nearly straight at the
                    // target. Chains 2 and 3 start 90 degrees off either side and turn up to 17
                    // degrees per step, so they curve inward and close in after about five or six
                    // steps.
                    float lastHandStompAngle_Target = BratavexUtility.GetAngle(handStompTarget.transform.position, lastHandStompPosition);
                    lastHandStompAngle = Mathf.MoveTowardsAngle(lastHandStompAngle, lastHandStompAngle_Target, 2);
                    Vector2 vecAngle = BratavexUtility.GetVector2FromAngle(lastHandStompAngle);
                    // Each step moves the head 1.5 units along its new heading.
                    lastHandStompPosition += (Vector3)vecAngle * 1.5f;
                }

                if (handStompCounter2 < handStompCount)
                {
                    Vector3 lastHandStompPosition_Local = lastHandStompPosition2;

                    Bullet.Pool.Spawn(handStompPrefab, lastHandStompPosition_Local, false,
                        EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 0, 0f, this,
                        GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, lastHandStompPosition_Local, lastHandStompPosition_Local,
                        handStompSharedHit);

                    float lastHandStompAngle_Target = BratavexUtility.GetAngle(handStompTarget.transform.position, lastHandStompPosition2);
                    lastHandStompAngle2 = Mathf.MoveTowardsAngle(lastHandStompAngle2, lastHandStompAngle_Target, 17);
                    Vector2 vecAngle = BratavexUtility.GetVector2FromAngle(lastHandStompAngle2);
                    lastHandStompPosition2 += (Vector3)vecAngle * 1.5f;
                }

                if (handStompCounter3 < handStompCount)
                {
                    Vector3 lastHandStompPosition_Local = lastHandStompPosition3;

                    Bullet.Pool.Spawn(handStompPrefab, lastHandStompPosition_Local, false,
                        EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 0, 0f, this,
                        GetHostileFactionLayers(EDamageFromType.DirectAttack), 0f, lastHandStompPosition_Local, lastHandStompPosition_Local,
                        handStompSharedHit);

                    float lastHandStompAngle_Target = BratavexUtility.GetAngle(handStompTarget.transform.position, lastHandStompPosition3);
                    lastHandStompAngle3 = Mathf.MoveTowardsAngle(lastHandStompAngle3, lastHandStompAngle_Target, 17);
                    Vector2 vecAngle = BratavexUtility.GetVector2FromAngle(lastHandStompAngle3);
                    lastHandStompPosition3 += (Vector3)vecAngle * 1.5f;
                }

                // A head that has moved into a tile gets 999, so that chain spawns no more
                // bullets. The increment below makes it 1000, which still counts as finished.
                if (Physics2D.OverlapPoint(lastHandStompPosition, CombatManager.TileLayerMask))
                {
                    handStompCounter = 999;
                }
                if (Physics2D.OverlapPoint(lastHandStompPosition2, CombatManager.TileLayerMask))
                {
                    handStompCounter2 = 999;
                }
                if (Physics2D.OverlapPoint(lastHandStompPosition3, CombatManager.TileLayerMask))
                {
                    handStompCounter3 = 999;
                }

                handStompCounter++;
                handStompCounter2++;
                handStompCounter3++;
                // The stomp ends only when all three chains have reached handStompCount or hit a
                // tile.
                if (handStompCounter >= handStompCount &&
                    handStompCounter2 >= handStompCount &&
                    handStompCounter3 >= handStompCount)
                {
                    isHandStompFiring = false;
                    handStompCounter = 0;
                    handStompCounter2 = 0;
                    handStompCounter3 = 0;
                }
            }
        }

        // While the dynamite warning is alive, it is stretched from the body to the current look
        // point. Once it despawns by itself, the reference is dropped.
        if (dynamiteWarning)
        {
            if (dynamiteWarning.IsSpawned)
            {
                dynamiteWarning.SetFromTo(transform.position, CurrentLookingPosition);
            }
            else
            {
                dynamiteWarning = null;
            }
        }

        // Keeps the basic-attack warning aimed at the current look direction until it despawns or
        // the swing releases it.
        if (basicAttackWarning && currentBasicAttackWarningConnection)
        {
            if (basicAttackWarning.IsSpawned)
            {
                // The length is the attack's dash distance plus half the projectile height, and
                // the width is the projectile width. For example, a dash of 2 with a size of (1.5,
                // 1) gives a range of (1.5, 2.5).
                Vector2 warningRange = new Vector2(0, currentBasicAttackWarningConnection.CalculateAttackDashDistance());

                // swingDirection also changes here on every peer, so a later swing uses the latest
                // aim.
                swingDirection = ((Vector3)CurrentLookingPosition - transform.position).normalized;

                float angle = BratavexUtility.GetAngleFromVector(swingDirection);
                Vector2 size = currentBasicAttackWarningConnection.GetProjectileSize(angle);
                
                warningRange.x += size.x;
                warningRange.y += size.y * 0.5f;

                basicAttackWarning.transform.position = swingPoint.position;

                basicAttackWarning.SetMatrix(warningRange, angle);
            }
            else
            {
                basicAttackWarning = null;
                currentBasicAttackWarningConnection = null;
            }
        }

        if (shoulder)
        {
            // Rotates the shoulder to the angle from the body to the look point.
            float angle = BratavexUtility.GetAngle(CurrentLookingPosition, (Vector2)transform.position);
            shoulder.transform.eulerAngles = new Vector3(0, 0, angle);
        }    

        if (isServer)
        {
            if (isDrumStageAttacking)
            {
                if (drumStageAttackTimer.Update(Time.deltaTime))
                {
                    // Non-companion units deal 60% per drum hit.
                    float attackDamageMod = isCompanionBased ? 1 : 0.6f;

                    // The aimed hit lands within 2 units of AimedPosition, clamped inside the
                    // stage rectangle.
                    Vector2 target = AimedPosition + UnityEngine.Random.insideUnitCircle * 2;
                    target.x = Mathf.Clamp(target.x, drumStageBottomLeft.x, drumStageTopRight.x);
                    target.y = Mathf.Clamp(target.y, drumStageBottomLeft.y, drumStageTopRight.y);

                    drumStage.Hit(RequestStandardDamage() * attackDamageMod, this, transform.position, target);

                    // Hard mode adds two more hits at uniformly random points of the stage on
                    // every tick.
                    if (HardPatternActivated)
                    {
                        Vector2 target1 = new Vector2(UnityEngine.Random.Range(drumStageBottomLeft.x, drumStageTopRight.x), UnityEngine.Random.Range(drumStageBottomLeft.y, drumStageTopRight.y));
                        drumStage.Hit(RequestStandardDamage() * attackDamageMod, this, transform.position, target1);

                        Vector2 target2 = new Vector2(UnityEngine.Random.Range(drumStageBottomLeft.x, drumStageTopRight.x), UnityEngine.Random.Range(drumStageBottomLeft.y, drumStageTopRight.y));
                        drumStage.Hit(RequestStandardDamage() * attackDamageMod, this, transform.position, target2);
                    }
                }

                // When the 10-second dance runs out, the drum stage stops and control is handed
                // back.
                if (drumDancingTimer.Update(Time.deltaTime))
                {
                    StopDrumStage();
                }
            }
        }

        if (superJumpDynamite)
        {
            // The timer gets scaled time, so in hard mode a 0.2-second interval fires about every
            // 0.125 seconds.
            float ratio = 1;
            if (HardPatternActivated)
            {
                ratio = 1.6f;
            }

            if (superJumpDynamiteFireTimer.Update(Time.deltaTime * ratio))
            {
                if (isServer)
                {
                    Vector2 target;
                    // Counter values 0, 4, 8 and so on target near AimedPosition. All other throws
                    // target random points in the zone.
                    if (superJumpDynamiteFireCounter % 4 == 0)
                    {
                        target = AimedPosition + UnityEngine.Random.insideUnitCircle * 1.2f;
                    }
                    else
                    {
                        target = new Vector2(UnityEngine.Random.Range(superJumpDynamiteZoneBottomLeft.x, superJumpDynamiteZoneTopRight.x),
                            UnityEngine.Random.Range(superJumpDynamiteZoneBottomLeft.y, superJumpDynamiteZoneTopRight.y));
                    }

                    float attackDamageMod = isCompanionBased ? 1 : 0.5f;

                    throwDynamiteFireData.CreateAttack(
                        EDamageFromType.DirectAttack,
                        this.RequestStandardDamage() * attackDamageMod,
                        "BasicAttack",
                        false,
                        this,
                        target,
                        target,
                        16,
                        null,
                        sharedHit);
                }

                // The counter advances on every peer running the rain, while only the server
                // spawns the dynamite.
                superJumpDynamiteFireCounter++;
            }

            // After the rain time, the boss is placed at landingPosition and falls with normal
            // gravity, facing landingDirection.
            if (superJumpDynamiteTimer.Update(Time.deltaTime))
            {
                superJumpDynamite = false;

                if (transformAuthority)
                {
                    transform.position = landingPosition;
                }

                this.TopdownRigidbody.Direction = landingDirection;
                this.TopdownRigidbody.SetGravityScale(1);

                if (dustFallSoundEvent)
                {
                    dustFallSoundEvent.Play();
                }
                ParticleFx.Pool.Spawn(fallParticleFxPrefab, transform.position, null);
            }
        }

        if (DrillAnimation)
        {                
            // The previous drill hitbox is destroyed before a new one is made at the body, so only
            // one exists at a time.
            if (drillAttackingTimer.Update(Time.deltaTime))
            {
                if (isServer)
                {
                    if (drillAttackSwing)
                    {
                        drillAttackSwing.DestroySelf();
                    }

                    // Non-companion units deal 75% per drill hit.
                    float attackDamageMod = isCompanionBased ? 1 : 0.75f;

                    drillAttackFireData.CreateAttack(
                        EDamageFromType.DirectAttack,
                        this.RequestStandardDamage() * attackDamageMod,
                        "BasicAttack",
                        false,
                        this,
                        transform.position,
                        CurrentLookingPosition,
                        TopdownActor.size.y * 0.5f,
                        (int idx, ProjectileBase projectile) =>
                        {
                            drillAttackSwing = projectile;
                        },
                        drillSharedTarget,
                        0f);
                }
            }
  
            // More than 1 unit inside the zone's x edges, the boss drops dynamite and moves at
            // full speed. Outside that band it moves at half speed and drops none.
            if (transform.position.x > drillZoneBottomLeft.x + 1 && transform.position.x < drillZoneTopRight.x - 1)
            {
                if (isServer)
                {
                    float ratio = 1;
                    if (HardPatternActivated)
                    {
                        ratio = 1.5f;
                    }

                    if (drillDynamiteFireTimer.Update(Time.deltaTime * ratio))
                    {
                        // A random point within 3.5 units, with x halved, gives an oval 1.75 units
                        // wide and 3.5 units tall around the body.
                        Vector2 target = UnityEngine.Random.insideUnitCircle * 3.5f;
                        target.x /= 2;

                        float attackDamageMod = isCompanionBased ? 1 : 0.5f;

                        throwDynamiteFireData.CreateAttack(
                            EDamageFromType.DirectAttack,
                            this.RequestStandardDamage() * attackDamageMod,
                            "BasicAttack",
                            false,
                            this,
                            transform.position,
                            (Vector2)transform.position + target,
                            TopdownActor.size.y * 0.5f,
                            null,
                            sharedHit);
                    }
                }
                
                if (transformAuthority)
                {
                    // Drill Movement
                    if (currentDrillDirection > 0 && transform.position.x < drillZoneTopRight.x + 3.0f ||
                    currentDrillDirection < 0 && transform.position.x > drillZoneBottomLeft.x - 3.0f)
                    {
                        float ratio = 1;
                        if (HardPatternActivated)
                        {
                            ratio = 1.25f;
                        }

                        // drillSpeed is in units per second. At 12, hard mode moves at 15 units
                        // per second.
                        this.TopdownRigidbody.RequestMove(new Vector2(currentDrillDirection * drillSpeed * Time.deltaTime * ratio, 0));
                    }
                }
            }
            else
            {
                if (transformAuthority)
                {
                    // Drill Movement
                    if (currentDrillDirection > 0 && transform.position.x < drillZoneTopRight.x + 3.0f ||
                    currentDrillDirection < 0 && transform.position.x > drillZoneBottomLeft.x - 3.0f)
                    {
                        // Near or beyond the edges the speed is halved, so 12 becomes 6 units per
                        // second.
                        this.TopdownRigidbody.RequestMove(new Vector2(currentDrillDirection * drillSpeed * Time.deltaTime * 0.5f, 0));
                    }
                }
            }

            if (drillAttackFxTimer.Update(Time.deltaTime))
            {
                // A trail effect every 0.1 seconds, mirrored with the body's scale.
                SpriteFx fx = SpriteFx.Pool.Spawn(drillAttackFxPrefab, transform.position, null);
                fx.SetScale(transform.localScale);
            }

            if (isServer)
            {
                // On each expiry the server either ends the drill or starts the next pass from the
                // opposite edge.
                if (changeDrilDirectionTimer.Update(Time.deltaTime))
                {
                    changeDrillCounter++;

                    // Without a target the drill ends at the center of the zone.
                    if (!drillTarget)
                    {
                        Vector3 position_end = (drillZoneBottomLeft + drillZoneTopRight) / 2.0f;

                        StopDrillAttack(true, position_end);
                    }
                    else
                    {
                        // After changeDrillCount expiries the drill ends at the target, clamped
                        // 0.75 units inside the zone.
                        if (changeDrillCounter >= changeDrillCount)
                        {
                            Vector3 end = drillTarget.transform.position;
                            end.x = Mathf.Clamp(end.x, drillZoneBottomLeft.x + 0.75f, drillZoneTopRight.x - 0.75f);
                            end.y = Mathf.Clamp(end.y, drillZoneBottomLeft.y + 0.75f, drillZoneTopRight.y - 0.75f);

                            StopDrillAttack(true, end);
                        }
                        else
                        {
                            // The direction flips, and DrillTeleport moves the body to the edge
                            // the new pass starts from.
                            currentDrillDirection *= -1;

                            DrillTeleport(currentDrillDirection);
                        }
                    }
                }
            }

            // When the body crosses the far edge, an exit effect is placed at that edge, mirrored
            // by scale 1 or -1 to match the side.
            if (endPierceFx == false)
            {
                if (this.TopdownRigidbody.Direction > 0 && transform.position.x >= drillZoneTopRight.x)
                {
                    endPierceFx = true;
                    if (drillPierceFxPrefab)
                    {
                        SpriteFx fx = SpriteFx.Pool.Spawn(drillPierceFxPrefab, new Vector3(drillZoneTopRight.x, transform.position.y), null);
                        fx.SetBodyYPos(this.TopdownRigidbody.YPosition);
                        fx.SetScale(new Vector3(1, 1));
                    }
                }
                else if (this.TopdownRigidbody.Direction < 0 && transform.position.x <= drillZoneBottomLeft.x)
                {
                    endPierceFx = true;
                    if (drillPierceFxPrefab)
                    {
                        SpriteFx fx = SpriteFx.Pool.Spawn(drillPierceFxPrefab, new Vector3(drillZoneBottomLeft.x, transform.position.y), null);
                        fx.SetBodyYPos(this.TopdownRigidbody.YPosition);
                        fx.SetScale(new Vector3(-1, 1));
                    }
                }
            }
        }

        // Stop Jump
        if (isServer && isSuperJumping && this.TopdownRigidbody.YPosition > 20)
        {
            this.TopdownRigidbody.YPosition = 20;

            onEndOfSuperJumpServerside?.Invoke();

            // Gives targetability back, which JumpUpAnimation took away at takeoff.
            if (jumpInvulnerable)
            {
                this.canBeTarget++;
                StopInvulnerable();
                jumpInvulnerable = false;
            }
        }
    }

    /// <summary>
    /// Adds this unit's animation states on top of the base transitions. Trigger-based criteria
    /// enter an action from IDLE or MOVE, and transitions with constant-true criteria paired with
    /// true lead on to the next state.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> transitions = base.SetAnimationTransition();

        transitions.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() =>
        {
            return IsAvailableMoveByInput;
        }),
        false));

        transitions.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() =>
        {
            return !IsAvailableMoveByInput;
        }),
        false));

        #region Attack Animation
        if (HasBasicAttackAnimation)
        {
            transitions.Add(new FSMTransitionMetadata("MOVE", "BASICATTACK", new FSMTransitionCriteria(basicAttackAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("IDLE", "BASICATTACK", new FSMTransitionCriteria(basicAttackAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("BASICATTACK", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }

        if (HasDoubleAttackAnimation)
        {
            transitions.Add(new FSMTransitionMetadata("MOVE", "BASICDOUBLEATTACK", new FSMTransitionCriteria(basicDoubleAttackAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("IDLE", "BASICDOUBLEATTACK", new FSMTransitionCriteria(basicDoubleAttackAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("BASICDOUBLEATTACK", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }

        // DASHATTACK can be entered when any of the three dash types is available.
        if (HasDashType1AttackAnimation || HasDashType2AttackAnimation ||  HasDashType3AttackAnimation)
        {
            transitions.Add(new FSMTransitionMetadata("MOVE", "DASHATTACK", new FSMTransitionCriteria(dashAttackAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("IDLE", "DASHATTACK", new FSMTransitionCriteria(dashAttackAnimationTrigger.IsTriggered),
                false));
        }       

        if(HasDashType3AttackAnimation)
        {
            // The three dash exits are chosen by dashAttackType once the body is grounded again
            // after the dash jump.
            transitions.Add(new FSMTransitionMetadata("DASHATTACK", "DASHATTACK_END3", new FSMTransitionCriteria(() =>
            {
                return dashAttackType == 2 && TopdownRigidbody.IsGrounded;
            }),
            true));

            transitions.Add(new FSMTransitionMetadata("DASHATTACK_END3", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }

        if(HasDashType2AttackAnimation)
        {
            transitions.Add(new FSMTransitionMetadata("DASHATTACK", "DASHATTACK_END2", new FSMTransitionCriteria(() =>
            {
                return dashAttackType == 1 && TopdownRigidbody.IsGrounded;
            }),
            true));

            transitions.Add(new FSMTransitionMetadata("DASHATTACK_END2", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }        

        if(HasDashType1AttackAnimation)
        {
            transitions.Add(new FSMTransitionMetadata("DASHATTACK", "DASHATTACK_END", new FSMTransitionCriteria(() =>
            {
                return dashAttackType == 0 && TopdownRigidbody.IsGrounded;
            }),
            true));

            transitions.Add(new FSMTransitionMetadata("DASHATTACK_END", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }

        if (HasThrowDynamiteAnimation)
        {
            transitions.Add(new FSMTransitionMetadata("MOVE", "THROWDYNAMITE", new FSMTransitionCriteria(throwDynamiteAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("IDLE", "THROWDYNAMITE", new FSMTransitionCriteria(throwDynamiteAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("THROWDYNAMITE", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }

        if (HasWindmillAnimation)
        {
            transitions.Add(new FSMTransitionMetadata("MOVE", "WINDMILL", new FSMTransitionCriteria(windmillAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("IDLE", "WINDMILL", new FSMTransitionCriteria(windmillAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("WINDMILL", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }

        if (HasHandStompAnimation)
        {
            transitions.Add(new FSMTransitionMetadata("MOVE", "HANDSTOMP", new FSMTransitionCriteria(handStompAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("IDLE", "HANDSTOMP", new FSMTransitionCriteria(handStompAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("HANDSTOMP", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }
        #endregion

        #region Super Jump
        if(HasStagePatternAnimations)
        {
            // Super jump path: JUMPBEGIN, JUMPINGUP, then either DRILL while DrillAnimation holds,
            // or JUMPINGDOWN once isSuperJumping is false.
            transitions.Add(new FSMTransitionMetadata("MOVE", "JUMPBEGIN", new FSMTransitionCriteria(jumpAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("IDLE", "JUMPBEGIN", new FSMTransitionCriteria(jumpAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("JUMPBEGIN", "JUMPINGUP", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));

            // DRILL returns to JUMPINGUP when the drill stops, so a drill that ends with a
            // teleport falls through JUMPINGDOWN and a landing.
            transitions.Add(new FSMTransitionMetadata("JUMPINGUP", "DRILL", new FSMTransitionCriteria(() =>
            {
                return DrillAnimation;
            }),
            false));

            transitions.Add(new FSMTransitionMetadata("DRILL", "JUMPINGUP", new FSMTransitionCriteria(() =>
            {
                return !DrillAnimation;
            }),
            false));

            transitions.Add(new FSMTransitionMetadata("JUMPINGUP", "JUMPINGDOWN", new FSMTransitionCriteria(() =>
            {
                return !isSuperJumping;
            }),
                false));

            // All three landings need the body grounded. LANDING_DIE also needs DieAnimation, and
            // LANDING_DRUM also needs DrumStageAnimation.
            transitions.Add(new FSMTransitionMetadata("JUMPINGDOWN", "LANDING_DIE", new FSMTransitionCriteria(() =>
            {
                return TopdownRigidbody.IsGrounded && DieAnimation;
            }),
            false));

            transitions.Add(new FSMTransitionMetadata("LANDING_DIE", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
                true));

            // Death dance: DANCING_DIE, then LAUGHING_DIE, which waits for the stone-hit trigger
            // before DIE.
            transitions.Add(new FSMTransitionMetadata("IDLE", "DANCING_DIE", new FSMTransitionCriteria(dieDancingAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("DANCING_DIE", "LAUGHING_DIE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
                true));

            transitions.Add(new FSMTransitionMetadata("LAUGHING_DIE", "DIE", new FSMTransitionCriteria(dieStoneHitAnimationTrigger.IsTriggered),
                false));

            transitions.Add(new FSMTransitionMetadata("JUMPINGDOWN", "LANDING_DRUM", new FSMTransitionCriteria(() =>
            {
                return TopdownRigidbody.IsGrounded && DrumStageAnimation;
            }),
            false));

            transitions.Add(new FSMTransitionMetadata("LANDING_DRUM", "LAUGHING_DRUM", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
                true));

            // The drum landing holds in LAUGHING_DRUM until the rock barrage ends, then dances
            // until DrumStageAnimation is cleared.
            transitions.Add(new FSMTransitionMetadata("LAUGHING_DRUM", "DANCING", new FSMTransitionCriteria(() =>
            {
                return !laughingRockPattern;
            }),
                false));

            transitions.Add(new FSMTransitionMetadata("DANCING", "IDLE", new FSMTransitionCriteria(() =>
            {
                return !DrumStageAnimation;
            }),
                false));

            transitions.Add(new FSMTransitionMetadata("JUMPINGDOWN", "LANDING", new FSMTransitionCriteria(() =>
            {
                return TopdownRigidbody.IsGrounded;
            }),
            false));

            transitions.Add(new FSMTransitionMetadata("LANDING", "IDLE", new FSMTransitionCriteria(() =>
            {
                return true;
            }),
            true));
        }
        #endregion

        return transitions;
    }

    /// <summary>
    /// Unwinds on this peer every effect an interrupted action may have left: firing swings,
    /// warnings, the windmill body effect, super-jump gravity and airborne control,
    /// invulnerability, steering speed, pending triggers, the drill sound and the drum state.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        EndBasicAttackFireAnimation();
        EndSecondBasicAttackFireAnimation();

        EndAttackAnimation();

        if (basicAttackWarning)
        {
            basicAttackWarning.Despawn();
            basicAttackWarning = null;
        }
        currentBasicAttackWarningConnection = null;

        if (dynamiteWarning)
        {
            dynamiteWarning.Despawn();
            dynamiteWarning = null;
        }

        if (windmillWarning)
        {
            windmillWarning.Despawn();
            windmillWarning = null;
        }

        if (handStompWarning)
        {
            handStompWarning.Despawn();
            handStompWarning = null;
        }

        if (windmillBodyFx != null && windmillBodyFx.IsSpawned)
        {
            windmillBodyFx.Despawn();
            windmillBodyFx = null;
        }

        if (isSuperJumping)
        {
            // Undoes the changes JumpUpAnimation makes: normal gravity scale and one fewer
            // airborne-control count.
            isSuperJumping = false;
            this.TopdownRigidbody.SetGravityScale(1);
            this.TopdownRigidbody.externalForceAirborneControl--;

            onEndOfSuperJumpServerside = null;
        }

        // Same targetability restore as the height cap, guarded by jumpInvulnerable so that it
        // happens only once.
        if (jumpInvulnerable)
        {
            this.canBeTarget++;
            StopInvulnerable();
            jumpInvulnerable = false;
        }

        steeringSpeed = 1;

        basicAttackAnimationTrigger.SetValue(false);
        basicDoubleAttackAnimationTrigger.SetValue(false);
        throwDynamiteAnimationTrigger.SetValue(false);
        jumpAnimationTrigger.SetValue(false);
        dashAttackAnimationTrigger.SetValue(false);
        windmillAnimationTrigger.SetValue(false);
        handStompAnimationTrigger.SetValue(false);
        superJumpDynamiteTrigger.SetValue(false);
        if (drillSoundEvent)
        {
            drillSoundEvent.Stop();
        }

        DrumStageAnimation = false;
        isDrumStageAttacking = false;
    }

    /// <summary>
    /// Ends any drill in place, without a teleport or fall, and drops the drill hitbox, the pending
    /// drill jump and the stomp target.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        StopDrillAttack(false, transform.position);
        drillJumping = false;
        handStompTarget = null;

        if (drillAttackSwing)
        {
            drillAttackSwing.DestroySelf(true);
        }
        drillAttackSwing = null;
    }

    /// <summary>
    /// On the server, clears bullets and the dynamite rain and restores gravity before the death
    /// sequence.
    /// </summary>
    public void ReadyDramaticDie()
    {
        if (isServer)
        {            
            DespawnAllBullet();
            RpcCancelDynamite();

            this.TopdownRigidbody.SetGravityScale(1);
        }
    }

    [ClientRpc]
    private void RpcCancelDynamite()
    {
        superJumpDynamite = false;
    }

    #region HandStomp
    /// <summary>
    /// Starts the hand stomp when no other attack runs. The chains do not step until
    /// FireHandStompAnimation sets isHandStompFiring.
    /// </summary>
    public void HandStomp(UnitAvatar target)
    {
        if (IsAttackingServerside == false)
        {
            handStompSharedHit.Clear();

            // The shared hit list is already cleared when a null target is rejected.
            if (!target)
            {
                Debug.LogError("HandStomp target is null");
                return;
            }

            handStompTarget = target;

            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            handStompCounter = 0;
            lastHandStompPosition = transform.position;
            lastHandStompPosition2 = lastHandStompPosition;
            lastHandStompPosition3 = lastHandStompPosition;
            // Chain 1 heads at the target. Chains 2 and 3 start perpendicular to it, at +90 and
            // -90 degrees, and curve inward in Update.
            lastHandStompAngle = BratavexUtility.GetAngle(handStompTarget.transform.position, transform.position);
            lastHandStompAngle2 = lastHandStompAngle + 90;
            lastHandStompAngle3 = lastHandStompAngle - 90;
            RpcSetHandStompAnimationTrigger(lastHandStompPosition, target.transform.position);
        }
    }


    [ClientRpc]
    private void RpcSetHandStompAnimationTrigger(Vector3 pos, Vector3 lookingPos)
    {
        // The trigger is raised on every client. Warnings are shown only where CombatManager is
        // absent or allows them for this unit.
        handStompAnimationTrigger.SetValue(true);

        if (handStompWarning)
        {
            handStompWarning.Despawn();
            handStompWarning = null;
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector3 direction = lookingPos - pos;
            // The line warning always reaches 7 units toward the target, whatever the chains later
            // do.
            Vector3 posTarget = pos + direction.normalized * 7;
            handStompWarning = AOEWarningFactory.CreateAoe_RangeAttackLine(pos, posTarget, AOEWarningFactory.HostileWarningColor, 0.5f);

            Vector2 size = handStompFireData.GetProjectileSize(0);

            // Also shows a windmill-shaped area sized from handStompFireData. It is not stored, so
            // a cancel cannot despawn it.
            AOEWarningFactory.CreateAoe_MeleeAttackLine_Windmill(transform.position, size, 0, 0.5f, 0, AOEWarningFactory.HostileWarningColor);
        }
    }
    #endregion


    #region Windmill
    /// <summary>
    /// Starts the windmill with steering speed 0, so the boss does not turn during the spin.
    /// </summary>
    [Server]
    public void Windmill()
    {

        if (IsAttackingServerside == false)
        {
            steeringSpeed = 0;
            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            attackPhase = EMonsterAttackPhase.Ready;

            RpcSetWindmilAnimationTrigger();
        }
    }

    [ClientRpc]
    private void RpcSetWindmilAnimationTrigger()
    {
        windmillAnimationTrigger.SetValue(true);

        if (windmillWarning)
        {
            windmillWarning.Despawn();
            windmillWarning = null;
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector2 size = windmillFireData.GetProjectileSize(0);

            // The spin warning lasts 1.65 seconds and is sized from windmillFireData.
            windmillWarning = AOEWarningFactory.CreateAoe_MeleeAttackLine_Windmill(transform.position, size, 0, 1.65f, 0, AOEWarningFactory.HostileWarningColor);
        }
    }
    #endregion


    #region Basic Attack
    /// <summary>
    /// Starts a single swing. Non-companion units turn slowly (0.5) while winding up.
    /// </summary>
    [Server]
    public void BasicAttack()
    {
        if (IsAttackingServerside == false)
        {
            if (isCompanionBased)
            {
                steeringSpeed = 1.5f;
            }
            else
            {
                steeringSpeed = 0.5f;
            }

            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            RpcSetBasicAttackAnimationTrigger();

            attackPhase = EMonsterAttackPhase.Ready;

            // The first aim, which Update and the fire moment refresh later.
            swingDirection = ((Vector3)CurrentLookingPosition - transform.position).normalized;
        }
    }

    [ClientRpc]
    private void RpcSetBasicAttackAnimationTrigger()
    {
        basicAttackAnimationTrigger.SetValue(true);

        // Warns for 0.667 seconds, sized from basicAttackFireData.
        CreateBasicAttackWarning(basicAttackFireData, 0.667f);
    }

    /// <summary>
    /// Starts the double swing. The second swing's warning and fire come from
    /// BeginSecondBasicAttackAnimation and BeginSecondBasicAttackFireAnimation.
    /// </summary>
    [Server]
    public void BasicAttack_Double()
    {
        if (IsAttackingServerside == false)
        {
            if (isCompanionBased)
            {
                steeringSpeed = 1.5f;
            }
            else
            {
                steeringSpeed = 0.5f;
            }

            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            RpcSetDoubleAttackAnimationTrigger();

            attackPhase = EMonsterAttackPhase.Ready;

            swingDirection = ((Vector3)CurrentLookingPosition - transform.position).normalized;
        }
    }

    [ClientRpc]
    private void RpcSetDoubleAttackAnimationTrigger()
    {
        basicDoubleAttackAnimationTrigger.SetValue(true);

        CreateBasicAttackWarning(basicAttackFireData, 0.667f);
    }
    #endregion

    #region Dash Attack
    /// <summary>
    /// Starts a dash attack. The type sent to clients picks the landing ending used by the state
    /// machine.
    /// </summary>
    [Server]
    public void DashAttack(int type)
    {
        if (IsAttackingServerside == false)
        {
            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            RpcSetDashAttackAnimationTriggerByType(type);
        }
    }

    [ClientRpc]
    private void RpcSetDashAttackAnimationTriggerByType(int type)
    {
        dashAttackType = type;
        dashAttackAnimationTrigger.SetValue(true);
    }
    #endregion

    #region Throw Dynamite
    /// <summary>
    /// Starts a dynamite throw with a 0.55-second line warning toward the look point.
    /// </summary>
    [Server]
    public void ThrowDynamite()
    {
        if (IsAttackingServerside == false)
        {
            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            attackPhase = EMonsterAttackPhase.Ready;

            RpcSetThrowDynamiteAnimationTrigger();

            RpcCreateDynamiteWarning(transform.position, 0.55f);
        }
    }

    [ClientRpc]
    private void RpcSetThrowDynamiteAnimationTrigger()
    {
        if (throwDynamiteFxPrefab)
        {
            // The effect is placed 0.001 units below the body.
            SpriteFx.Pool.Spawn(throwDynamiteFxPrefab, transform.position + new Vector3(0, -0.001f, 0), null);
        }

        throwDynamiteAnimationTrigger.SetValue(true);
    }
    #endregion

    #region SuperJump
    /// <summary>
    /// Plain jump to targetPos, with 1.5 seconds of stun immunity. EndOfSuperJump_JustLand places
    /// the body at the target when the height cap is reached.
    /// </summary>
    [Server]
    public void SuperJump_Move(Vector3 targetPos)
    {
        if (IsAttackingServerside == false)
        {
            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            StartTempStunImmunity(1.5f);

            RpcSetSuperJumpAnimationTrigger();

            landingPosition = targetPos;
            landingPosition.z = 20;
            landingDirection = (int)Mathf.Sign(targetPos.x - transform.position.x);

            onEndOfSuperJumpServerside = EndOfSuperJump_JustLand;
        }
    }

    /// <summary>
    /// Jump that rains dynamite over a zone. intervalTime sets the rain rate, startDynamiteCount
    /// sets the takeoff ring size, and the boss later lands at the zone center.
    /// </summary>
    [Server]
    public void SuperJump_Dynamite(Vector2 zoneBottomLeft, Vector2 zoneTopRight, float intervalTime, int startDynamiteCount)
    {
        if (IsAttackingServerside == false)
        {
            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            // Resets the rain timer before the new interval is applied.
            superJumpDynamiteFireTimer.SetTimer(0);
            superJumpDynamiteFireTimer.time = intervalTime;
            superJumpDynamiteCount = startDynamiteCount;

            RpcSetSuperJumpAnimationTrigger();
            superJumpDynamiteTrigger.SetValue(true);

            landingPosition = (zoneBottomLeft + zoneTopRight) / 2;
            landingPosition.z = 20;
            landingDirection = (int)Mathf.Sign(landingPosition.x - transform.position.x);

            superJumpDynamiteZoneBottomLeft = zoneBottomLeft;
            superJumpDynamiteZoneTopRight = zoneTopRight;

            onEndOfSuperJumpServerside = EndOfSuperJump_Dynamite;
        }
    }

    [ClientRpc]
    private void RpcSetSuperJumpAnimationTrigger()
    {
        jumpAnimationTrigger.SetValue(true);
    }

    /// <summary>
    /// Jump into a drill attack. count passes lead to the end, direction gives the first pass
    /// direction, and the two times set the pass length and the dynamite rate.
    /// </summary>
    [Server]
    public void SuperJump_Drill(UnitAvatar target, Vector2 zoneBottomLeft, Vector2 zoneTopRight, int count, int direction, float changeDrillTime, float dynamiteIntervalTime)
    {
        if (IsAttackingServerside == false)
        {
            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            changeDrillCount = count;
            changeDrillCounter = 0;

            RpcSetSuperJumpAnimationTrigger();

            changeDrilDirectionTimer.time = changeDrillTime;
            changeDrilDirectionTimer.SetTimer(0);
            drillDynamiteFireTimer.time = dynamiteIntervalTime;
            drillDynamiteFireTimer.SetTimer(0);

            drillTarget = target;
            drillZoneBottomLeft = zoneBottomLeft;
            drillZoneTopRight = zoneTopRight;
            currentDrillDirection = direction;

            onEndOfSuperJumpServerside = StartDrillAttack;
            // attackPhase is set to Fire up front for the whole drill. RpcStopDrillAttack sets it
            // back to None.
            attackPhase = EMonsterAttackPhase.Fire;
            drillJumping = true;
            steeringSpeed = 0;

            // Aims opposite to the drill direction. JumpUpAnimation then dashes 7 units that way,
            // toward the edge where StartDrillAttack begins the first pass.
            ForceAimToPosition(transform.position + Vector3.left * currentDrillDirection);
        }
    }

    /// <summary>
    /// Jump onto the drum stage, landing at its hole with a facing of 1.
    /// </summary>
    [Server]
    public void SuperJump_DrumPattern(int phase, MoleDrumStage stage, Vector3 bottomLeft, Vector3 topRight)
    {
        if (IsAttackingServerside == false)
        {
            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            RpcSetSuperJumpAnimationTrigger();

            drumStage = stage;
            drumStageBottomLeft = bottomLeft;
            drumStageTopRight = topRight;

            landingPosition = drumStage.hole.transform.position;
            landingPosition.z = 20;
            landingDirection = 1;

            onEndOfSuperJumpServerside = EndOfSuperJump_StartDrumStage;
            drumStagePhase = phase;
        }
    }

    /// <summary>
    /// Death jump. The landing point is read from the stage hole when the jump ends.
    /// </summary>
    [Server]
    public void SuperJump_DramaticDie(MoleDrumStage stage)
    {
        if (IsAttackingServerside == false)
        {
            Stop();
            IsAttackingServerside = true;
            CanMove = false;

            drumStage = stage;

            RpcSetSuperJumpAnimationTrigger();

            onEndOfSuperJumpServerside = EndOfSuperJump_Die;
        }
    }

    #region Drill
    /// <summary>
    /// Replaces any earlier warning and stores fireData so Update can keep aiming it. The stored
    /// data stays even when the warning is hidden, but Update ignores it until a warning exists.
    /// </summary>
    private void CreateBasicAttackWarning(NewWeaponFireData fireData, float time)
    {
        if (basicAttackWarning)
        {
            basicAttackWarning.Despawn();
            basicAttackWarning = null;
        }
        currentBasicAttackWarningConnection = fireData;

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            // Same sizing as Update: width from the projectile, length from the dash distance plus
            // half the projectile height.
            Vector2 size = fireData.GetProjectileSize(BratavexUtility.GetAngleFromVector(swingDirection));
            Vector2 range = new Vector2(0, fireData.CalculateAttackDashDistance());
            float angle = BratavexUtility.GetAngleFromVector(swingDirection);

            range.x += size.x;
            range.y += size.y * 0.5f;

            this.basicAttackWarning = AOEWarningFactory.CreateAoe_MeleeAttackLine(swingPoint.position, range, angle, time, 0.5f, AOEWarningFactory.HostileWarningColor);
        }
    }

    /// <summary>
    /// Drops the references without despawning, so the shown warning runs out its own time but
    /// stops following the aim.
    /// </summary>
    private void ReleaseBasicAttackWarning()
    {
        basicAttackWarning = null;
        currentBasicAttackWarningConnection = null;
    }

    /// <summary>
    /// Line warning from the given point to the current look point. Update keeps stretching it
    /// while it lives.
    /// </summary>
    [ClientRpc]
    private void RpcCreateDynamiteWarning(Vector3 from, float time)
    {
        if (dynamiteWarning)
        {
            dynamiteWarning.Despawn();
            dynamiteWarning = null;
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            dynamiteWarning = AOEWarningFactory.CreateAoe_RangeAttackLine(from, CurrentLookingPosition, AOEWarningFactory.HostileWarningColor, time);
        }
    }

    /// <summary>
    /// An 11-unit line to the right when direction is 1, and to the left for any other value.
    /// </summary>
    [ClientRpc]
    private void RpcCreateDrillWarning(Vector3 pos, int direction, float time)
    {
        if (drillWarning)
        {
            drillWarning.Despawn();
            drillWarning = null;
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            if (direction == 1)
            {
                drillWarning = AOEWarningFactory.CreateAoe_RangeAttackLine(pos, pos + new Vector3(11, 0), AOEWarningFactory.HostileWarningColor, time);
            }
            else
            {
                drillWarning = AOEWarningFactory.CreateAoe_RangeAttackLine(pos, pos - new Vector3(11, 0), AOEWarningFactory.HostileWarningColor, time);
            }
        }
    }

    /// <summary>
    /// Runs when the drill jump reaches its height cap. It places the body at the starting edge,
    /// level with the target if there is one, and sets the drill going.
    /// </summary>
    [Server]
    private void StartDrillAttack()
    {
        drillSharedTarget.Clear();

        float yPos;
        if (drillTarget)
        {
            yPos = drillTarget.transform.position.y;
        }
        else
        {
            yPos = transform.position.y;
        }

        // Negative directions start from the right edge, positive ones from the left, so each pass
        // crosses the whole zone.
        Vector3 pos = new Vector3(currentDrillDirection < 0 ? drillZoneTopRight.x : drillZoneBottomLeft.x, yPos);
        transform.position = pos;

        steeringSpeed = 0;

        // Keeps the body just above ground with no gravity and lets it pass through tiles for the
        // whole drill.
        this.TopdownRigidbody.YPosition = 0.125f;
        this.TopdownRigidbody.SetGravityScale(0);
        this.TopdownRigidbody.canMoveThroughTileLayer = true;
        this.TopdownRigidbody.externalForceAirborneControl++;

        RpcStartDrillAttack(pos);

        // Aims 100 units ahead along the pass, so the drill hitbox points in the direction of
        // travel.
        ForceAimToPosition(pos + new Vector3(currentDrillDirection * 100, 0));

        RpcCreateDrillWarning(transform.position, currentDrillDirection, 0.3f);
    }

    /// <summary>
    /// On every peer, ends the jump state, turns on DrillAnimation so Update starts drilling, and
    /// starts the loop sound.
    /// </summary>
    [ClientRpc]
    private void RpcStartDrillAttack(Vector3 pos)
    {

        StopSuperJump();
        steeringSpeed = 0;
        DrillAnimation = true;
        if (drillSoundEvent)
        {
            drillSoundEvent.Play();
        }

        endPierceFx = false;
        if(drillPierceFxPrefab)            
        {
            SpriteFx fx = SpriteFx.Pool.Spawn(drillPierceFxPrefab, pos, null);
            fx.SetBodyYPos(this.TopdownRigidbody.YPosition);
            // The entry effect's scale is the negative of the direction, mirroring the exit effect
            // at the other edge.
            fx.SetScale(new Vector3(-currentDrillDirection, 1));
        }
    }

    /// <summary>
    /// Does nothing unless a drill is running. With teleportToPosition, the server lifts the body
    /// to height 20 with normal gravity scale so that it falls onto position.
    /// </summary>
    public void StopDrillAttack(bool teleportToPosition, Vector3 position)
    {
        if (DrillAnimation)
        {
            transform.position = position;
            steeringSpeed = 1;

            if (isServer)
            {
                if (drillAttackSwing)
                {
                    drillAttackSwing.DestroySelf();
                }
                drillAttackSwing = null;

                if (teleportToPosition)
                {
                    this.TopdownRigidbody.YPosition = 20;
                    this.TopdownRigidbody.SetGravityVelocityAndScale(0, 1);
                }

                RpcStopDrillAttack(teleportToPosition, position);
            }
        }
    }

    [ClientRpc]
    private void RpcStopDrillAttack(bool teleportToPosition, Vector3 position)
    {
        // Clears the drill state on every peer and undoes the tile pass-through and
        // airborne-control count set for the drill.
        DrillAnimation = false;

        if (teleportToPosition)
        {
            if (dustFallSoundEvent)
            {
                dustFallSoundEvent.Play();
            }
            ParticleFx.Pool.Spawn(fallParticleFxPrefab, position, null);
        }
        else
        {
            // Without a teleport, gravity comes back here directly, since the body is still at
            // drill height.
            this.TopdownRigidbody.SetGravityScale(1);
        }
        
        this.TopdownRigidbody.canMoveThroughTileLayer = false;
        this.TopdownRigidbody.externalForceAirborneControl--;

        attackPhase = EMonsterAttackPhase.None;
        if (drillSoundEvent)
        {
            drillSoundEvent.Stop();
        }
    }

    /// <summary>
    /// Starts the next pass from the edge given by the new direction, level with the target's
    /// current y. Update calls it only when drillTarget exists.
    /// </summary>
    private void DrillTeleport(int direction)
    {
        drillSharedTarget.Clear();

        if (DrillAnimation)
        {
            currentDrillDirection = direction;

            Vector3 pos = new Vector3(currentDrillDirection < 0 ? drillZoneTopRight.x : drillZoneBottomLeft.x, drillTarget.transform.position.y);
            if (transformAuthority)
            {
                transform.position = pos;
            }

            ForceAimToPosition(pos + new Vector3(currentDrillDirection * 100, 0));

            RpcDrillTeleport(direction, pos);
        }
    }

    [ClientRpc]
    private void RpcDrillTeleport(int direction, Vector3 pos)
    {
        endPierceFx = false;
        if (drillPierceFxPrefab)
        {
            SpriteFx fx = SpriteFx.Pool.Spawn(drillPierceFxPrefab, pos, null);
            fx.SetBodyYPos(this.TopdownRigidbody.YPosition);
            fx.SetScale(new Vector3(-direction, 1));
        }
    }
    #endregion

    #region Drum Stage
    /// <summary>
    /// Drum-jump end: the body is placed on the hole and clients get a random side, 0 or 1, for the
    /// dust and the barrage.
    /// </summary>
    private void EndOfSuperJump_StartDrumStage()
    {
        transform.position = landingPosition;
        RpcStartDrumStage(UnityEngine.Random.Range(0, 2));
    }

    /// <summary>
    /// Keeps the body in the air with zero gravity, blends to the stage camera and starts the wait
    /// coroutine.
    /// </summary>
    [ClientRpc]
    private void RpcStartDrumStage(int direction)
    {
        StopSuperJump();

        this.TopdownRigidbody.SetGravityScale(0);

        DrumStageAnimation = true;

        GameCamera.Instance.targetTracker.SetBlendCamera(drumStage.phaseChangePatternCamera, 0.9f);

        drumStageDirection = direction;
        StartCoroutine(DrumStageWaitCoroutine(direction));
    }

    /// <summary>
    /// After 1 second, shakes the camera and plays the cave dust for the chosen side (0 is left, 1
    /// is right). After 0.33 seconds more, gravity brings the boss down.
    /// </summary>
    IEnumerator DrumStageWaitCoroutine(int direction)
    {
        yield return new WaitForSeconds(1);

        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, Vector2.one * 0.125f, 0.3f, 1);

        if (direction == 0)
        {
            drumStage.caveDustLeft.Play();
        }
        else
        {
            drumStage.caveDustRight.Play();
        }

        yield return new WaitForSeconds(0.33f);

        this.TopdownRigidbody.SetGravityScale(1);
    }

    /// <summary>
    /// Gives control back and tells clients to end the drum phase. Nothing happens unless
    /// DrumStageAnimation is on.
    /// </summary>
    public void StopDrumStage()
    {
        if (DrumStageAnimation)
        {
            if (IsAttackingServerside)
            {
                IsAttackingServerside = false;
                CanMove = true;
            }
            RpcStopDrumStage();
        }
    }

    [ClientRpc]
    private void RpcStopDrumStage()
    {
        DrumStageAnimation = false;
        isDrumStageAttacking = false;
        GameCamera.Instance.targetTracker.ClearBlendCamera(1f);
    }

    /// <summary>
    /// Server only: stores the callback for FallInHoleAnimation and starts the death dance on
    /// clients.
    /// </summary>
    public void DieDance(Action da)
    {
        if (isServer == false)
        {
            return;
        }

        dieAction = da;
        RpcDieDance();
    }

    [ClientRpc]
    public void RpcDieDance()
    {
        dieDancingAnimationTrigger.SetValue(true);
    }
    
    /// <summary>
    /// Ends the rising phase: zero vertical velocity, one fewer airborne-control count, no external
    /// force. The gravity scale is left as it is.
    /// </summary>
    private void StopSuperJump()
    {
        steeringSpeed = 1;
        isSuperJumping = false;

        this.TopdownRigidbody.SetGravityVelocity(0f);
        this.TopdownRigidbody.externalForceAirborneControl--;
        this.TopdownRigidbody.SetExternalForce(Vector2.zero, false);
    }

    /// <summary>
    /// Places the body at the target and has clients finish the jump with the stored facing.
    /// </summary>
    private void EndOfSuperJump_JustLand()
    {
        if (transformAuthority)
        {
            transform.position = landingPosition;
        }

        RpcEndOfSuperJump_JustLand(landingDirection);
    }

    [ClientRpc]
    private void RpcEndOfSuperJump_JustLand(int landingDirection)
    {
        StopSuperJump();

        this.TopdownRigidbody.Direction = landingDirection;
        this.TopdownRigidbody.SetGravityScale(1);

        if (dustFallSoundEvent)
        {
            dustFallSoundEvent.Play();
        }
        ParticleFx.Pool.Spawn(fallParticleFxPrefab, new Vector3(landingPosition.x, landingPosition.y), null);
    }

    /// <summary>
    /// The boss stays up. Vertical velocity becomes zero while the gravity scale is still the 0.01
    /// set at takeoff, so it hangs near height 20 until the rain timer in Update drops it.
    /// </summary>
    private void EndOfSuperJump_Dynamite()
    {
        RpcEndOfSuperJump_Dynamite();

        superJumpDynamite = true;
        this.TopdownRigidbody.SetGravityVelocity(0);
    }

    [ClientRpc]
    private void RpcEndOfSuperJump_Dynamite()
    {
        StopSuperJump();
    }

    /// <summary>
    /// Places the body over the stage hole at height 20 with normal gravity, so it falls into the
    /// hole.
    /// </summary>
    private void EndOfSuperJump_Die()
    {
        if (transformAuthority)
        {
            this.TopdownRigidbody.Direction = 1;
            this.TopdownRigidbody.SetGravityScale(1);

            Vector3 landingPosition = drumStage.hole.transform.position;
            landingPosition.z = 20;
            transform.position = landingPosition;

        }

        RpcEndOfSuperJump_Die(drumStage.hole.transform.position);
    }

    [ClientRpc]
    private void RpcEndOfSuperJump_Die(Vector3 position)
    {
        StopSuperJump();

        // StopSuperJump has just set steering to 1, so this leaves it at 0 and the falling boss
        // does not turn.
        steeringSpeed -= 1;
        DieAnimation = true;

        if (dustFallSoundEvent)
        {
            dustFallSoundEvent.Play();
        }
        ParticleFx.Pool.Spawn(fallParticleFxPrefab, position, null);
    }

    /// <summary>
    /// Server barrage over the stage grid, one hit per frame with a short pause after each column
    /// or row. Each target is jittered by up to 0.25 units in x and 0.15 units in y. It ends by
    /// releasing the laughing state.
    /// </summary>
    private IEnumerator LaughingDrum(Int32 type)
    {
        switch (type)
        {
            // Right -> Left
            case 1:
                // Columns at x fractions of about 0.93, 0.79, 0.65, 0.51, 0.37 and 0.23, sweeping
                // right to left, with 7 rows per column from bottom to top.
                for (float x = 0.93f; x >= 0.2f; x -= 0.14f)
                {
                    for (float y = 0; y <= 1f; y += 0.166666f)
                    {
                        Vector2 target = new Vector2(
                            Mathf.Lerp(drumStageBottomLeft.x, drumStageTopRight.x, x) + UnityEngine.Random.Range(-0.25f, 0.25f),
                            Mathf.Lerp(drumStageBottomLeft.y, drumStageTopRight.y, y) + UnityEngine.Random.Range(-0.15f, 0.15f));

                        drumStage.Hit(this.attack, this, transform.position, target);
                        yield return new WaitForEndOfFrame();
                    }

                    yield return new WaitForSeconds(0.22f);
                }
                break;
            // Bottom -> Top
            case 2:
                // The outer loop walks y fractions upward in steps of 0.2, and the inner loop
                // sweeps the full width in steps of about 1/7.
                for (float x = 0; x <= 0.8f; x += 0.2f)
                {
                    for (float y = 0; y <= 1f; y += 0.14285f)
                    {
                        Vector2 target = new Vector2(
                            Mathf.Lerp(drumStageBottomLeft.x, drumStageTopRight.x, y) + UnityEngine.Random.Range(-0.25f, 0.25f),
                            Mathf.Lerp(drumStageBottomLeft.y, drumStageTopRight.y, x) + UnityEngine.Random.Range(-0.15f, 0.15f));

                        drumStage.Hit(this.attack, this, transform.position, target);

                        yield return new WaitForEndOfFrame();
                    }

                    yield return new WaitForSeconds(0.2f);
                }
                break;
            // Bottom -> Top
            case 3:
                // Full grid in steps of 0.2 on both axes, with no pause between rows.
                for (float x = 0; x <= 1f; x += 0.2f)
                {
                    for (float y = 0; y <= 1f; y += 0.2f)
                    {
                        Vector2 target = new Vector2(
                            Mathf.Lerp(drumStageBottomLeft.x, drumStageTopRight.x, y) + UnityEngine.Random.Range(-0.25f, 0.25f),
                            Mathf.Lerp(drumStageBottomLeft.y, drumStageTopRight.y, x) + UnityEngine.Random.Range(-0.15f, 0.15f));

                        drumStage.Hit(this.attack, this, transform.position, target);
                        yield return new WaitForEndOfFrame();
                    }
                }
                break;
            default:
                // Columns at x fractions 0.07 to 0.77 in steps of 0.14, sweeping left to right.
                for (float x = 0.07f; x <= 0.8f; x += 0.14f)
                {
                    for (float y = 0; y <= 1f; y += 0.166666f)
                    {
                        Vector2 target = new Vector2(
                            Mathf.Lerp(drumStageBottomLeft.x, drumStageTopRight.x, x) + UnityEngine.Random.Range(-0.25f, 0.25f),
                            Mathf.Lerp(drumStageBottomLeft.y, drumStageTopRight.y, y) + UnityEngine.Random.Range(-0.15f, 0.15f));

                        drumStage.Hit(this.attack, this, transform.position, target);
                        yield return new WaitForEndOfFrame();
                    }

                    yield return new WaitForSeconds(0.22f);

                }
                break;
        }

        yield return null;
        RpcRockPatternEnd();
    }

    [ClientRpc]
    private void RpcRockPatternEnd()
    {
        laughingRockPattern = false;
    }

    #endregion
    #endregion

    #region AttackAnimation
    /// <summary>
    /// Generic end of an attack: gives movement back if an attack was running, and resets the phase
    /// and steering speed.
    /// </summary>
    public void EndAttackAnimation()
    {
        if (IsAttackingServerside)
        {
            IsAttackingServerside = false;
            CanMove = true;
        }

        attackPhase = EMonsterAttackPhase.None;

        steeringSpeed = 1;
    }

    /// <summary>
    /// Fire moment of the first swing, run on every peer. It clears the hit list, plays the swing
    /// effect, freezes turning and refreshes the aim. The server creates the swing from swingPoint
    /// along swingDirection.
    /// </summary>
    public void BeginBasicAttackFireAnimation()
    {

        if (isBasicAttackFiring == false)
        {
            isBasicAttackFiring = true;
            sharedHit.Clear();

            if (swingFxPrefab)
            {
                SpriteFx fx = SpriteFx.Pool.Spawn(swingFxPrefab, transform.position, null);
                fx.SetParent(transform);
                fx.transform.localScale = Vector3.one;
                fx.transform.localPosition = (Vector2)(Vector3.down * 0.0001f);
            }
            steeringSpeed = 0;
            
            swingDirection = ((Vector3)CurrentLookingPosition - transform.position).normalized;
            attackPhase = EMonsterAttackPhase.Fire;

            if (isServer)
            {
                basicAttackFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage(), "BasicAttack", false, this,
                    swingPoint.position, swingPoint.position + swingDirection, 0, (int idx, ProjectileBase projectile) =>
                    {
                        basicAttackSwing = projectile;
                    },
                    sharedHit);
            }

            // From here on the warning keeps its last aim and expires by itself.
            ReleaseBasicAttackWarning();
        }
    }

    /// <summary>
    /// Destroys the swing projectile if it still exists and moves to EndOfAttack. A cancel calls it
    /// too.
    /// </summary>
    public void EndBasicAttackFireAnimation()
    {
        if (isBasicAttackFiring)
        {
            isBasicAttackFiring = false;

            attackPhase = EMonsterAttackPhase.EndOfAttack;

            if (basicAttackSwing)
            {
                basicAttackSwing.DestroySelf();
            }
            basicAttackSwing = null;
        }
    }

    /// <summary>
    /// Wind-up of the second swing. It lets the boss turn again, at 1.5 for companions and 1
    /// otherwise, and shows a shorter 0.4-second warning.
    /// </summary>
    public void BeginSecondBasicAttackAnimation()
    {
        if (isCompanionBased)
        {
            steeringSpeed = 1.5f;
        }
        else
        {
            steeringSpeed = 1;
        }

        attackPhase = EMonsterAttackPhase.Ready;
        swingDirection = ((Vector3)CurrentLookingPosition - transform.position).normalized;

        CreateBasicAttackWarning(basicAttackFireData, 0.4f);
    }

    /// <summary>
    /// Fire moment of the second swing, from secondSwingPoint. Non-companion units deal 60%.
    /// </summary>
    public void BeginSecondBasicAttackFireAnimation()
    {
        if (isSecondBasicAttackFiring == false)
        {
            isSecondBasicAttackFiring = true;
            sharedHit.Clear();

            if (secondSwingFxPrefab)
            {
                SpriteFx fx = SpriteFx.Pool.Spawn(secondSwingFxPrefab, transform.position, null);
                fx.SetParent(transform);
                fx.transform.localScale = Vector3.one;
                fx.transform.localPosition = (Vector2)(Vector3.down * 0.0001f);
            }
            steeringSpeed = 0;

            swingDirection = ((Vector3)CurrentLookingPosition - transform.position).normalized;
            attackPhase = EMonsterAttackPhase.Fire;

            if (isServer)
            {
                float attackDamageMod = isCompanionBased ? 1 : 0.6f;

                secondBasicAttackFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod, "BasicAttack", false, this,
                    secondSwingPoint.position, secondSwingPoint.position + swingDirection, 0, (int idx, ProjectileBase projectile) =>
                    {
                        secondBasicAttackSwing = projectile;
                    },
                    sharedHit);
            }

            ReleaseBasicAttackWarning();
        }
    }

    public void EndSecondBasicAttackFireAnimation()
    {
        if (isSecondBasicAttackFiring)
        {
            isSecondBasicAttackFiring = false;

            attackPhase = EMonsterAttackPhase.EndOfAttack;

            if (secondBasicAttackSwing)
            {
                secondBasicAttackSwing.DestroySelf();
            }
            secondBasicAttackSwing = null;
        }
    }

    /// <summary>
    /// Ends the throw and gives movement back only if an attack was marked running.
    /// </summary>
    public void EndThrowDynamiteAnimation()
    {
        if (IsAttackingServerside)
        {
            IsAttackingServerside = false;
            CanMove = true;
            attackPhase = EMonsterAttackPhase.None;
        }
    }

    /// <summary>
    /// The server throws dynamiteCount sticks at random points within 5 units of the look point.
    /// </summary>
    public void ThrowDynamiteAnimation()
    {
        attackPhase = EMonsterAttackPhase.Fire;

        if (isServer)
        {
            for (int n = 0; n < dynamiteCount; n++)
            {
                float attackDamageMod = isCompanionBased ? 1 : 0.5f;

                throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                    "BasicAttack", false, this,
                    transform.position, CurrentLookingPosition + UnityEngine.Random.insideUnitCircle * 5, TopdownActor.size.y * 0.5f, null, sharedHit);
            }
        }
    }

    public void EndJumpAnimation()
    {
        if (IsAttackingServerside)
        {
            IsAttackingServerside = false;
            CanMove = true;
        }
    }

    public void LandingAnimation()
    {
        SpriteFx.Pool.Spawn(jumpingAndLandingFxPrefab, transform.position, null);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector3.up * 0.3f, 0.5f, 1);
    }

    public void KickDrumStageAnimation()
    {
        SpriteFx.Pool.Spawn(jumpingAndLandingFxPrefab, transform.position, null);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector3.up * 0.3f, 0.5f, 1);
    }

    /// <summary>
    /// Starts the laughing barrage. Both branches pass drumStageDirection, so the phase does not
    /// change the pattern here.
    /// </summary>
    public void LandingOnDrumStageAnimation()
    {
        laughingRockPattern = true;

        if (isServer)
        {
            if(drumStagePhase == 2)
            {
                StartCoroutine(LaughingDrum(drumStageDirection));
            }
            else
            {
                StartCoroutine(LaughingDrum(drumStageDirection));
            }            
        }

        SpriteFx.Pool.Spawn(jumpingAndLandingFxPrefab, transform.position, null);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector3.up * 0.3f, 0.5f, 1);
    }

    /// <summary>
    /// The dance turns on drum hits only while the drum stage is active.
    /// </summary>
    public void StartDancingAnimation()
    {
        if (DrumStageAnimation)
        {
            isDrumStageAttacking = true;
        }
    }

    /// <summary>
    /// Takeoff. The body becomes untargetable and invulnerable and rises at velocity 20 with
    /// gravity scale 0.01, until Update caps it at height 20.
    /// </summary>
    public void JumpUpAnimation()
    {
        isSuperJumping = true;
        steeringSpeed = 0;

        this.TopdownRigidbody.externalForceAirborneControl++;

        if (isServer)
        {
            if (jumpInvulnerable == false)
            {
                this.canBeTarget--;
                jumpInvulnerable = true;
                StartInvulnerable();
            }

            this.TopdownRigidbody.SetGravityVelocityAndScale(20, 0.01f);

            if (superJumpDynamiteTrigger.IsTriggered())
            {
                // Even ring with a random rotation. For example, a count of 3 gives throws at 0,
                // 120 and 240 degrees from a random start, each with up to 15 degrees of jitter,
                // landing 3 to 8 units out.
                float range = 360f / superJumpDynamiteCount;
                float randomCenter = UnityEngine.Random.Range(0f, 360f);

                for (float angle = 0; angle < 360; angle += range)
                {
                    Vector3 direction = BratavexUtility.GetVector3FromAngle(angle + randomCenter + UnityEngine.Random.Range(-15, 15));

                    float attackDamageMod = isCompanionBased ? 1 : 0.5f;

                    throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                        "BasicAttack", false, this,
                        transform.position, transform.position + direction * UnityEngine.Random.Range(3f, 8f), TopdownActor.size.y * 0.5f, null, sharedHit);
                }
            }

        }

        SpriteFx.Pool.Spawn(jumpingAndLandingFxPrefab, transform.position, null);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector3.up * 0.3f, 0.5f, 1);

        if (drillJumping)
        {
            if (isServer)
            {
                ForceAimToPosition(transform.position + Vector3.left * currentDrillDirection);
                // Drill takeoff dash: 7 units opposite to the first pass direction, with a
                // decelerating curve.
                SetAttackDash(7 * currentDrillDirection * Vector2.left, EAttackDashCurveType.Deceleration, 0.15f * 60);
            }
            drillJumping = false;
        }
    }

    /// <summary>
    /// Drops a stone. Its callback raises the stone-hit trigger on clients, and only the server
    /// sends it.
    /// </summary>
    public void EndDieDancingAnimation()
    {
        drumStage.StoneFall(1, delegate
        {
            if (isServer == false)
            {
                return;
            }

            RpcDieStoneHit();
        });
    }

    [ClientRpc]
    public void RpcDieStoneHit()
    {
        dieStoneHitAnimationTrigger.SetValue(true);

        // Stops the boss from facing its aim during the death hit.
        lookAtAimedDir = false;
    }

    /// <summary>
    /// Server only: breaks the stage and plays the impact on clients.
    /// </summary>
    public void StoneHeadshotAnimation()
    {
        if (isServer == false)
        {
            return;
        }

        drumStage.Break();
        RpcHeadshot();
    }

    [ClientRpc]
    public void RpcHeadshot()
    {
        SpriteFx.Pool.Spawn(jumpingAndLandingFxPrefab, transform.position, null);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector3.up * 0.3f, 0.8f, 1);
    }

    public void BeginDashAttackAnimation()
    {
        attackPhase = EMonsterAttackPhase.Ready;
    }

    /// <summary>
    /// Dash jump toward the look point. Dash length is 2.5 times the distance, so a look point 4
    /// units away gives a 10-unit dash.
    /// </summary>
    public void DashAttackJumpAnimation()
    {
        attackPhase = EMonsterAttackPhase.Fire;
        this.TopdownRigidbody.SetGravityVelocity(5);

        SpriteFx.Pool.Spawn(jumpingAndLandingFxPrefab, transform.position, null);
        Vector2 direction = CurrentLookingPosition - (Vector2)transform.position;
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector3.up * 0.3f, 0.5f, 1);

        SetAttackDash(2.5f * direction, EAttackDashCurveType.Deceleration, 0.5f);
    }

    /// <summary>
    /// Landing wind-up of a swing dash, with a 0.4-second warning like the second swing.
    /// </summary>
    public void ReadyDashLandingAttackAnimation()
    {
        attackPhase = EMonsterAttackPhase.Ready;
        swingDirection = ((Vector3)CurrentLookingPosition - transform.position).normalized;

        CreateBasicAttackWarning(basicAttackFireData, 0.4f);
    }

    public void ReadyDashLandingDynamiteAnimation()
    {
        attackPhase = EMonsterAttackPhase.Ready;

        if (throwDynamiteFxPrefab)
        {
            SpriteFx.Pool.Spawn(throwDynamiteFxPrefab, transform.position + new Vector3(0, -0.001f, 0), null);
        }

        // Landing wind-up of a dynamite dash. The line warning lasts 0.45 seconds.
        RpcCreateDynamiteWarning(transform.position, 0.45f);
    }

    /// <summary>
    /// The dash landing swing uses the second swing's fire and end logic, including its hit list
    /// and damage.
    /// </summary>
    public void BeginDashAttackFireAnimation()
    {
        BeginSecondBasicAttackFireAnimation();
    }

    public void EndDashAttackFireAnimation()
    {
        EndSecondBasicAttackFireAnimation();
    }

    public void FireDashDynamiteAnimation()
    {
        // Coin flip between two layouts. One is a plus sign of five throws, at the look point and
        // 2 units to each side of it. The other is four throws along the aim line at 2.5, 5, 7.5
        // and 10 units. Each throw has 0.5 units of jitter.
        if (isServer)
        {
            if (UnityEngine.Random.Range(0, 2) == 0)
            {
                float attackDamageMod = isCompanionBased ? 1 : 0.5f;

                throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                    "BasicAttack", false, this,
                    transform.position, CurrentLookingPosition + UnityEngine.Random.insideUnitCircle * 0.5f,
                    TopdownActor.CenterYPos, null, sharedHit);

                throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                    "BasicAttack", false, this,
                    transform.position, CurrentLookingPosition + new Vector2(2, 0) + UnityEngine.Random.insideUnitCircle * 0.5f,
                    TopdownActor.CenterYPos, null, sharedHit);

                throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                    "BasicAttack", false, this,
                    transform.position, CurrentLookingPosition + new Vector2(-2, 0) + UnityEngine.Random.insideUnitCircle * 0.5f,
                    TopdownActor.CenterYPos, null, sharedHit);

                throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                    "BasicAttack", false, this,
                    transform.position, CurrentLookingPosition + new Vector2(0, 2) + UnityEngine.Random.insideUnitCircle * 0.5f,
                    TopdownActor.CenterYPos, null, sharedHit);

                throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                    "BasicAttack", false, this,
                    transform.position, CurrentLookingPosition + new Vector2(0, -2) + UnityEngine.Random.insideUnitCircle * 0.5f,
                    TopdownActor.CenterYPos, null, sharedHit);
            }
            else
            {
                Vector2 dir = (CurrentLookingPosition - (Vector2)transform.position).normalized;

                float attackDamageMod = isCompanionBased ? 1 : 0.5f;

                for (float n = 0; n < 4; n++)
                {
                    throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                    "BasicAttack", false, this,
                    transform.position, transform.position + (Vector3)(dir * (n + 1) * 2.5f) + (Vector3)UnityEngine.Random.insideUnitCircle * 0.5f,
                    TopdownActor.size.y * 0.5f, null, sharedHit);
                }
            }
        }

        attackPhase = EMonsterAttackPhase.Fire;
    }

    public void EndDashAttackJumpAnimation()
    {
        attackPhase = EMonsterAttackPhase.EndOfAttack;
    }

    /// <summary>
    /// Runs the callback given to DieDance, if any.
    /// </summary>
    public void FallInHoleAnimation()
    {
        dieAction?.Invoke();
    }

    /// <summary>
    /// Shakes the camera and plays the stomp sound. The server then creates the central blast and
    /// starts the chain stepping in Update.
    /// </summary>
    public void FireHandStompAnimation()
    {
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.up * 0.3f, 0.4f, 1);
        if (handStompSoundEvent.IsNull == false)
        {
            RuntimeManager.PlayOneShot(handStompSoundEvent, transform.position);
        }
        if (isServer)
        {
            handStompFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage(), "BasicAttack", false, this,
                transform.position, transform.position, 0, null,
                handStompSharedHit);

            isHandStompFiring = true;
            handStompFireTimer.Ratio = 1;
        }
    }

    public void EndHandStompAnimation()
    {
        if (IsAttackingServerside)
        {
            IsAttackingServerside = false;
            CanMove = true;
        }
    }

    /// <summary>
    /// The server creates the spin at the body. In hard mode it adds two dynamite rings: 6 throws
    /// at 5 to 6 units, then 12 throws at 9 to 10 units. Each ring has its own random rotation and
    /// is squashed to 60% height into an oval.
    /// </summary>
    public void FireWindmillAnimation()
    {
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.right * 0.3f, 0.25f, 1);

        attackPhase = EMonsterAttackPhase.Fire;
        if (isServer)
        {
            windmillFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage(), "BasicAttack", false, this,
                transform.position, CurrentLookingPosition, TopdownActor.size.y * 0.25f, null);

            if (HardPatternActivated)
            {
                float range = 60;
                float randomCenter = UnityEngine.Random.Range(0f, 360f);

                for (float angle = 0; angle < 360; angle += range)
                {
                    Vector3 direction = BratavexUtility.GetVector3FromAngle(angle + randomCenter);
                    direction.y *= 0.6f;

                    float attackDamageMod = isCompanionBased ? 1 : 0.5f;

                    throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                        "BasicAttack", false, this,
                        transform.position, transform.position + direction * UnityEngine.Random.Range(5.0f, 6), TopdownActor.size.y * 0.5f, null, sharedHit);
                }

                range = 30;
                randomCenter = UnityEngine.Random.Range(0f, 360f);

                for (float angle = 0; angle < 360; angle += range)
                {
                    Vector3 direction = BratavexUtility.GetVector3FromAngle(angle + randomCenter);
                    direction.y *= 0.6f;

                    float attackDamageMod = isCompanionBased ? 1 : 0.5f;

                    throwDynamiteFireData.CreateAttack(EDamageFromType.DirectAttack, this.RequestStandardDamage() * attackDamageMod,
                        "BasicAttack", false, this,
                        transform.position, transform.position + direction * UnityEngine.Random.Range(9.0f, 10), TopdownActor.size.y * 0.5f, null, sharedHit);
                }
            }
        }
    }

    /// <summary>
    /// Ends the spin. The body effect reference is dropped without despawning it.
    /// </summary>
    public void EndWindmillAnimation()
    {
        if (IsAttackingServerside)
        {
            steeringSpeed = 1;
            IsAttackingServerside = false;
            CanMove = true;
            attackPhase = EMonsterAttackPhase.None;
            windmillBodyFx = null;
        }
    }

    /// <summary>
    /// Attaches the spin effect to the body at its height, with its transparency and facing
    /// matching the boss.
    /// </summary>
    public void CreateWindmillBodyFx()
    {
        if (windmillBodyFxPrefab != null)
        {
            this.windmillBodyFx = SpriteFx.Pool.Spawn(windmillBodyFxPrefab, transform.position + Vector3.down * 0.0001f, null);
            windmillBodyFx.SetParent(this.transform);
            windmillBodyFx.SetBodyYPos(this.TopdownActor.YPos);
            windmillBodyFx.SetTransparentOnMultiplayer(IsTransparencyRenderModeTurnedOn, TransparencyRenderModeOwnerIndex);
            windmillBodyFx.Direction = this.TopdownRigidbody.Direction;
        }
    }
    #endregion
}
