/*
 * Runs a networked enemy unit with several attack patterns: single and double swings, a head smash
 * with follow-up dashes, twister sword spheres, sunken ground strikes, hidden dashes that leave
 * slash areas, and a two-stage area burst, plus its appear and true-death sequences. The server
 * starts a pattern through a public entry method, which claims currentAction and then sets
 * SyncVars or sends ClientRpcs. Clients turn those into animation triggers, warnings and effects.
 * Methods driven by the animation run on every peer, apply damage only when isServer and draw only
 * when isClient. Update advances the server-side timers of the running pattern and keeps client
 * warnings in place, while CancelCurrentAction and OnRpcCancelCurrentAction reset the server and
 * client halves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FMODUnity;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// HardPatternActivated from IHardPatternUnit changes two patterns here: the twister spawns one
/// extra sword sphere, and the head smash plays its double animation.
/// </summary>
public class Unit_LizardDemon : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// These are the values stored in currentAction. Any value other than None makes every pattern
    /// entry method return early, so each pattern must set it back to None through its end event,
    /// its coroutine or CancelCurrentAction.
    /// </summary>
    public enum EAnimation
    {
        None = 0,

        BasicAttack = 1,
        BasicAttackDouble = 2,

        HeadSmash = 3,
        HeadSmash_Double = 4,

        Twister = 5,

        SunkenBegin = 6,
        SunkenLoop = 7,
        SunkenEnd = 8,

        CounterBegin = 9,
        CounterLoop = 10,
        CounterEnd = 11,
        CounterEnd_Success = 12,

        Scratch = 13,

        LifeDecreased = 14,

        Blink = 15,

        Sunken = 16,

        Dash = 17,

        InAndOut = 18,
    }

    /// <summary>
    /// Static buffer shared by every instance of the class, with room for 20 colliders. The overlap
    /// queries in Update and Anim_InAndOut_StartAttack write into it and then read only the first
    /// overlapSize entries, so entries left over from an earlier query are never read.
    /// </summary>
    private static Collider2D[] colliders = new Collider2D[20];

    public bool HardPatternActivated { get; set; }

    /// <summary>
    /// EndAppear sets this. The APPEAR to IDLE transition fires as soon as it is true, which is how
    /// RpcSkipAppear ends the appear state early.
    /// </summary>
    public bool IsAppeared { get; private set; }

    // Animation Variables
    public EAnimation currentAction = EAnimation.None;
    /// <summary>
    /// RPCs raise these triggers on clients, and the criteria built in SetAnimationTransition read
    /// them. OnRpcCancelCurrentAction sets every one of them back to false, so a cancelled pattern
    /// cannot start its animation late.
    /// </summary>
    public Trigger basicAttackAnimationTrigger = new Trigger();
    public Trigger basicAttackDoubleAnimationTrigger = new Trigger();
    public Trigger headSmashAnimationTrigger = new Trigger();
    public Trigger headSmashDoubleAnimationTrigger = new Trigger();

    //Basic Attack Pattern
    [Header("Pattern : BasicAttack")]
    public NewWeaponFireData basicAttackFireData;
    /// <summary>
    /// The second and third swings of the double basic attack use these.
    /// Anim_BasicAttack_FireSecond/FireThird create the hits, and the matching warning methods size
    /// their circles from them.
    /// </summary>
    public NewWeaponFireData basicAttackSecondFireData;
    public NewWeaponFireData basicAttackThirdFireData;

    // HeadSmash Pattern
    [Header("Pattern : HeadSmash")]
    public NewWeaponFireData headSmashFireData;
    /// <summary>
    /// Passed as the duration of the arc warning in RpcHeadSmash.
    /// </summary>
    public float headSmashWarningTime = 0.75f;
    /// <summary>
    /// The coroutine fixes this before each RpcHeadSmash. Because it is a SyncVar,
    /// Anim_HeadSmash_Fire aims the swing fx on clients at the same point the server's attack uses,
    /// even if the unit turns during the animation.
    /// </summary>
    [SyncVar]
    public Vector2 headSmashTargetPosition = Vector2.zero;
    /// <summary>
    /// Server-only flag. Anim_HeadSmash_Start sets it and Anim_HeadSmash_End clears it, and
    /// headSmashEndDashCoroutine polls it, first for the rise and then for the fall, to learn when
    /// each smash animation has finished.
    /// </summary>
    bool isRunningHeadSmashAnimation;
    /// <summary>
    /// Kept so CancelCurrentAction can stop the head smash sequence partway through its dashes.
    /// </summary>
    Coroutine headSmashCoroutine;

    // Twister Pattern
    [Header("Pattern : Twister")]
    [SyncVar]
    public bool isTwisterAnimationRunning;
    /// <summary>
    /// This is not a SyncVar. The twister animation events set it on each peer: the server spawns
    /// sword spheres while it is true, and on clients it drives the twister loop of
    /// sunkenFxAnimator.
    /// </summary>
    public bool isTwisterCollisionActive;
    /// <summary>
    /// If this is null or destroyed, the spheres aim around CurrentLookingPosition instead.
    /// </summary>
    UnitAvatar twisterTarget;

    public GameObject swordSpherePrefab;
    /// <summary>
    /// Counts the spheres spawned in the current twister. Twister and CancelCurrentAction reset it
    /// to 0.
    /// </summary>
    int currentTwisterSwordSphereCount;

    [Header("Pattern : Twister Sword Sphere")]
    public Timer twisterSwordSphereTimer = new Timer(0.4f);
    public float twisterSwordSphereRandomRadius = 1f;
    public int twisterSwordSphereCount = 3;
    /// <summary>
    /// Server list of spawned spheres, so that SetDeadlyState can destroy any still alive.
    /// </summary>
    private List<SwordSphere> spawnedSwordSphereList = new List<SwordSphere>();

    // Sunken Pattern
    [Header("Pattern : Sunken")]
    public Animator2D_SpriteRenderer sunkenFxAnimator;
    public GameObject sunkenAttackPrefab;
    public GameObject sunkenAttackWidePrefab;
    /// <summary>
    /// Exact server-side aim of the sunken strip. Update and Anim_Sunken_StopAim move one axis of
    /// it to follow sunkenTarget.
    /// </summary>
    public Vector3 sunkenTargetPosition = Vector3.zero;

    [SyncVar]
    public Vector2Int sunkenTargetPositionClientSide = Vector2Int.zero;

    [SyncVar]
    public Vector3 sunkenSize = Vector3.zero;

    /// <summary>
    /// Corners of the sunken area passed to Sunken. The strip is centred between them on one axis
    /// and sized from them.
    /// </summary>
    private Vector2 sunkenAreaBoundBottomLeft = Vector2.zero;
    private Vector2 sunkenAreaBoundTopRight = Vector2.zero;
    /// <summary>
    /// Say which axis of sunkenTargetPosition keeps tracking the target. RpcCreateSunkenWarning
    /// sets them and Anim_Sunken_Fire clears them, while the server-side tracking in Update and
    /// Anim_Sunken_StopAim reads them, so tracking depends on that client RPC having run on the
    /// server's own instance.
    /// </summary>
    private bool followSunkenTargetXAxis;
    private bool followSunkenTargetYAxis;
    public Trigger sunkenAnimationTrigger = new Trigger();
    /// <summary>
    /// Set to null in Anim_Sunken_StopAim, which freezes the strip position for the real attack.
    /// </summary>
    UnitAvatar sunkenTarget;

    [SyncVar]
    public int sunkenType = -1; // 0: Whole Horizon Area   1: Whole Sunken Area   -1: NONE (Two Sunken Rects)

    /// <summary>
    /// Refilled on each Sunken call. Each collider's position and size become one rectangle warning
    /// and one attack.
    /// </summary>
    private List<BoxCollider2D> sunkenAreaColliders = new List<BoxCollider2D>();
    /// <summary>
    /// Only true for collider index 1 when sunkenType is -1. That attack uses
    /// sunkenAttackWidePrefab.
    /// </summary>
    bool isWideSunken;

    //Dash Pattern
    [Header("Pattern : Dash")]
    [SyncVar(hook = nameof(OnIsDashingChanged))]
    public bool isDashing;
    public float dashAttackSpeed = 2f;
    [SyncVar]
    public bool hideInvulnerable;
    public Trigger dashAnimationTrigger = new Trigger();
    public Trigger dashEndAnimationTrigger = new Trigger();
    /// <summary>
    /// Length of one dash. DashStart restarts it, and Update ends the dash early by forcing its
    /// Ratio to 1 when a target position is near.
    /// </summary>
    public Timer dashTimer = new Timer(1f);

    [SyncVar]
    public Vector2 dashVelocity = Vector2.zero;

    /// <summary>
    /// When this is false, Update ends the dash once the next step would land within 1 unit of
    /// targetDashPosition. Movement itself still follows dashVelocity.
    /// </summary>
    bool ignoreTargetPosition = true;
    Vector2 targetDashPosition = Vector2.zero;
    /// <summary>
    /// Set when the forward wall raycast hits. Every later frame of the same dash then moves by
    /// zero.
    /// </summary>
    bool isCrashWall;

    [SyncVar]
    public int curDashIndex;

    // Dash Slash Area Pattern
    [Header("Pattern : Dash Slash Area")]
    public GameObject[] dashSlashAreaPrefabs = new GameObject[0];
    public float dashSlashAreaLifeTime = 3f;
    public float dashSlashAreaDamageRatio = 0.4f;
    public float dashSlashCreateDistance = 1.5f;
    public float dashSlashCreateRandomRadius = 2f;

    /// <summary>
    /// Enables spawning a slash area for each dashSlashCreateDistance travelled. The head smash
    /// dashes pass false.
    /// </summary>
    private bool onDashSlashAreaCreate;
    private Vector3 prevDashPosition = Vector3.zero;
    /// <summary>
    /// Increases by one for every slash area and is never reset. SafeRandomAccess with Repeat mode
    /// maps it onto dashSlashAreaPrefabs.
    /// </summary>
    private int prevDashSlashAreaPrefabIndex = 0;
    /// <summary>
    /// Shared by every melee hit spawned during one dash. DashStart and CancelCurrentAction clear
    /// it.
    /// </summary>
    private List<CombatBehaviour> dashAttackedList = new List<CombatBehaviour>();
    /// <summary>
    /// Per-target cooldown in seconds for SlashAreaAttack. Update counts each entry down and
    /// removes it at zero.
    /// </summary>
    private Dictionary<CombatBehaviour, float> dashSlashAreaAttackedTimerList = new Dictionary<CombatBehaviour, float>();
    /// <summary>
    /// Client-side record of slash areas, so that RpcCheckDeadlyDamage can destroy them.
    /// </summary>
    private List<LizardDemonSlashArea> dashSlashAreaList = new List<LizardDemonSlashArea>();

    // Dash Attack Bullet
    [Header("Pattern : Dash Attack Bullet")]
    public Timer dashAttackBulletTimer = new Timer(0.1f);

    public GameObject[] dashAttackSwingFxPrefabs = new GameObject[0];
    public GameObject[] dashAttackMeleeCollisionPrefabs = new GameObject[0];
    /// <summary>
    /// Alternates between 1 and 0 with each swing fx. OnIsDashingChanged resets it to 1 at the
    /// start of each dash.
    /// </summary>
    int dashAttackSwingFxDir;

    public UI_LizardDemonWarning inAndOutSecondAttackWarningPrefab;
    [Header("Warnings")]
    UI_AOEWarning basicAttackWarning;
    UI_AOEWarning_Arc headSmashWarning;
    UI_AOEWarning_MeleeAttackLine dashAttackWarning;
    UI_AOEWarning_Rectangle sunkenFollowWarning;
    List<UI_AOEWarning_Rectangle> sunkenWarningList = new List<UI_AOEWarning_Rectangle>();
    UI_AOEWarning inAndOutWarning;
    UI_LizardDemonWarning inAndOutSecondAttackWarning;

    // InAndOut Pattern
    private List<CombatBehaviour> sharedTarget = new List<CombatBehaviour>();

    [Header("Pattern : InAndOut")]
    public float inAndOutAttackDamageRatio = 1f;
    public float inAndOutSecondAttackDamageRatio = 0.5f;
    /// <summary>
    /// Server sequence for InAndOut: the cycle timer runs for the whole animation and raises the
    /// circle warning halfway through. After the first hit, the delay timer leads into a phase in
    /// which the area is checked every interval until the end timer runs out. With the defaults,
    /// that is a 2 s cycle, a 0.5 s delay, then checks every 0.2 s for 1.5 s.
    /// </summary>
    public Timer inAndOutCycleTimer = new Timer(2f);
    public Timer inAndOutSecondAttackDelayTimer = new Timer(0.5f);
    public Timer inAndOutSecondAttackCheckIntervalTimer = new Timer(0.2f);
    public Timer inAndOutSecondAttackEndTimer = new Timer(1.5f);

    [SyncVar]
    public Vector2 inAndOutAreaBoundBottomLeft = Vector2.zero;

    [SyncVar]
    public Vector2 inAndOutAreaBoundTopRight = Vector2.zero;

    /// <summary>
    /// Makes sure RpcCreateInAndOutWarning is sent only once per cycle. InAndOut resets it.
    /// </summary>
    bool inAndOutWarningCreated;
    [SyncVar]
    public bool isInAndOutSecondAttackStarted;
    [SyncVar]
    public bool isInAndOutSecondAttackChecking;
    /// <summary>
    /// Client flag that keeps InAndOutSecondAttackFxCoroutine looping. The two fx RPCs and
    /// RpcCheckDeadlyDamage set it.
    /// </summary>
    public bool isInAndOutSecondAttackFxRunningClientside;
    [SyncVar]
    public bool isInAndOutAnimationRunning;

    [Header("Pattern : InAndOut Fx")]
    public GameObject inAndOutFxPrefab;
    public GameObject inAndOutAttackFxPrefab;
    public float inAndOutAttackFxTime = 0.04f;
    public Vector2 inAndOutCameraShaking = Vector2.right;
    public float inAndOutCameraShakingTime = 0.6f;
    Coroutine inAndOutAttackFxCoroutine;
    Coroutine inAndOutSecondAttackFxCoroutine;

    /// <summary>
    /// While the InAndOut animation runs, clients play a weak radial distortion and a short camera
    /// shake each time this timer completes.
    /// </summary>
    public Timer inAndOutDistortionTimer = new Timer(0.5f);

    [Header("Appear")]
    private Trigger appearTrigger = new Trigger(false);

    [Header("True Die")]
    [SyncVar(hook = nameof(OnTrueDiePhaseChanged))]
    public int trueDiePhase = 0;

    /// <summary>
    /// Assigning the phase through this property, not the field, hands the value, the field and
    /// OnTrueDiePhaseChanged to Mirror's SyncVar setter. The change is then marked for sync and the
    /// hook can run.
    /// </summary>
    public int NetworktrueDiePhase
    {
        get => trueDiePhase;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref trueDiePhase, 1152921504606846976uL, OnTrueDiePhaseChanged);
    }

    public GameObject trueDieFxPrefab;
    /// <summary>
    /// Fragments shown and detached from this unit when trueDiePhase becomes 2.
    /// </summary>
    public Unit_LibraryLivingStatue_Fragment[] trueDiePartsObject = new Unit_LibraryLivingStatue_Fragment[0];

    [Header("Sound")]
    public StudioEventEmitter inAndOutFirstAttackSound;

    public StudioEventEmitter inAndOutSecondAttackSound;
    public StudioEventEmitter trueDieSound;
    public bool TestSunken;
    public int testIndex;
    /// <summary>
    /// Radii, in units around the unit, between which the first InAndOut hit scatters its fx
    /// points.
    /// </summary>
    public float randomInAndOutAttackFxStartRadius = 1f;
    public float randomInAndOutAttackFxEndRadius = 5.5f;
    public float timeLimitForInAndOutAttackFx = 0.2f;
    public int inAndOutAttackFxCountPerTick = 10;
    /// <summary>
    /// Client fx for the second InAndOut attack avoid this radius around the unit. The server's
    /// damage check uses its own 3.5 radius, so the fx and the damage match only while this value
    /// stays 3.5.
    /// </summary>
    public float randomInAndOutSecondAttackSafeAreaRadius = 3.5f;
    public int inAndOutSecondAttackFxCountPerTick = 10;

    /// <summary>
    /// Most pattern timing lives here rather than in coroutines. Server blocks advance cooldowns,
    /// the InAndOut cycle, the twister spheres, sunken tracking and dash movement, and client
    /// blocks keep warnings in place and play distortion. The second InAndOut attack runs last,
    /// because its start flag is synced and so is seen on both sides.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        if (isServer)
        {
            if (dashSlashAreaAttackedTimerList.Count > 0)
            {
                // The keys are copied with ToList, because entries are removed inside the loop and
                // a Dictionary cannot be changed while its live key collection is being
                // enumerated.
                foreach (var key in dashSlashAreaAttackedTimerList.Keys.ToList())
                {
                    dashSlashAreaAttackedTimerList[key] -= Time.deltaTime;
                    if (dashSlashAreaAttackedTimerList[key] <= 0f)
                        dashSlashAreaAttackedTimerList.Remove(key);
                }
            }

            if (isInAndOutAnimationRunning)
            {
                if (inAndOutCycleTimer.Update(Time.deltaTime))
                {
                    isInAndOutAnimationRunning = false;
                }

                // Halfway through the cycle, a warning is sent that lasts half the cycle plus 0.5
                // s. With the default 2 s timer it appears 1 s in and lasts 1.5 s.
                if (inAndOutWarningCreated == false && inAndOutCycleTimer.Ratio >= 0.5f)
                {
                    inAndOutWarningCreated = true;
                    RpcCreateInAndOutWarning(inAndOutCycleTimer.time * 0.5f + 0.5f);
                }
            }

            if (isTwisterCollisionActive)
            {
                // Sphere limit is twisterSwordSphereCount, plus one when the hard pattern is
                // active, so 3 or 4 with the default count. After the last sphere the outer check
                // fails, and nothing more spawns until Twister resets the count.
                if (currentTwisterSwordSphereCount < (twisterSwordSphereCount + (HardPatternActivated ? 1 : 0)))
                {
                    if (twisterSwordSphereTimer.Update(Time.deltaTime))
                    {
                        if (twisterTarget)
                        {
                            // Each sphere gets a random target inside a circle of
                            // twisterSwordSphereRandomRadius around the target, so the spheres
                            // spread instead of stacking on one spot.
                            CreateSwordSphere(twisterTarget.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * twisterSwordSphereRandomRadius);
                        }
                        else
                        {
                            CreateSwordSphere((Vector3)CurrentLookingPosition + (Vector3)UnityEngine.Random.insideUnitCircle * twisterSwordSphereRandomRadius);
                        }
                        currentTwisterSwordSphereCount++;
                    }

                    // Checked on the same frame the last sphere spawns, so the twister ends at
                    // once. Clearing the synced running flag moves clients from TWISTER_LOOP to
                    // TWISTER_END, and resetting the timer Ratio leaves it clean for the next
                    // twister.
                    if (currentTwisterSwordSphereCount >= (twisterSwordSphereCount + (HardPatternActivated ? 1 : 0)))
                    {
                        Debug.Log("TwisterCollisionTimer End");
                        isTwisterAnimationRunning = false;
                        currentAction = EAnimation.None;
                        steeringSpeed = 1f;
                        Stop();
                        twisterSwordSphereTimer.Ratio = 0f;
                    }
                }
            }

            // Only the axis picked by the follow flags tracks the target, and the synced integer
            // copy is refreshed at the same time, so remote clients see the strip slide.
            if (sunkenTarget)
            {
                if (followSunkenTargetXAxis)
                {
                    sunkenTargetPosition.x = sunkenTarget.transform.position.x;
                    sunkenTargetPositionClientSide = new Vector2Int((int)(sunkenTargetPosition.x * 100), (int)(sunkenTargetPosition.y * 100));
                }

                if (followSunkenTargetYAxis)
                {
                    sunkenTargetPosition.y = sunkenTarget.transform.position.y;
                    sunkenTargetPositionClientSide = new Vector2Int((int)(sunkenTargetPosition.x * 100), (int)(sunkenTargetPosition.y * 100));
                }
            }

            // On the frame dashTimer completes, isDashing becomes false, but the movement block
            // below still runs once for that frame.
            if (isDashing)
            {
                if (dashTimer.Update(Time.deltaTime))
                {
                    isDashing = false;
                }
                else if (onDashSlashAreaCreate)
                {
                    // Slash areas are spaced by distance, not time. For example, with
                    // dashSlashCreateDistance 1.5, an area spawns each time the unit is more than
                    // 1.5 units from the last spawn point.
                    var deltaVector = transform.position - prevDashPosition;
                    if (deltaVector.magnitude > dashSlashCreateDistance)
                    {
                        RpcCreateSlashArea(prevDashSlashAreaPrefabIndex++, transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * dashSlashCreateRandomRadius);
                        prevDashPosition = transform.position;
                    }
                }

                if (hideInvulnerable)
                {
                    if (transformAuthority)
                    {
                        // The frame on which the raycast first hits still moves. Only later frames
                        // are scaled to zero, so the unit stops about one step after detecting a
                        // wall within 1.5 units ahead.
                        var dashDeltaPosition = dashVelocity * Time.deltaTime;
                        if (isCrashWall)
                        {
                            dashDeltaPosition *= 0;
                        }
                        else if (Physics2D.Raycast(transform.position + (Vector3)TopdownRigidbody.MovementCollider.offset, dashVelocity.normalized, 1.5f, CombatManager.TileLayerMask))
                        {
                            isCrashWall = true;
                        }

                        if (ignoreTargetPosition == false)
                        {
                            // nextPosition is used only to test how close the dash will get to its
                            // target. Forcing the dashTimer Ratio to 1 makes the next timer update
                            // end the dash through the usual path.
                            var nextPosition = Vector2.MoveTowards(transform.position, targetDashPosition, dashVelocity.magnitude * Time.deltaTime);

                            if ((targetDashPosition - nextPosition).magnitude < 1f)
                            {
                                dashTimer.Ratio = 1f;
                            }
                        }

                        TopdownRigidbody.RequestMove(dashDeltaPosition);
                    }

                    // While hidden, a random melee collision prefab is spawned at the unit every
                    // timer tick, 0.1 s by default. It is aimed along the dash direction and
                    // shares dashAttackedList, and a matching swing fx is sent to clients.
                    if (dashAttackBulletTimer.Update(Time.deltaTime))
                    {
                        if (dashAttackMeleeCollisionPrefabs.Length > 0)
                        {
                            var prefab = dashAttackMeleeCollisionPrefabs[UnityEngine.Random.Range(0, dashAttackMeleeCollisionPrefabs.Length)];
                            if (prefab)
                            {
                                MeleeCollision.Pool.Spawn(prefab, transform.position, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 25, 1f, this,
                                    GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.5f, (Vector2)transform.position, (Vector2)(transform.position + (Vector3)dashVelocity.normalized),
                                    dashAttackedList, null, 0f, EDamageElementalType.Physical, true);

                                RpcCreateDashAttackSwingFx(transform.position, 0.5f);
                            }
                        }
                    }
                }
            }
        }

        if (isClient)
        {
            // Warnings can despawn on their own when their time runs out. These checks drop such
            // references, so the code below does not keep moving or despawning an object this unit
            // no longer holds.
            if (basicAttackWarning && basicAttackWarning.IsSpawned == false)
                basicAttackWarning = null;

            if (headSmashWarning && headSmashWarning.IsSpawned == false)
                headSmashWarning = null;

            if (dashAttackWarning && dashAttackWarning.IsSpawned == false)
                dashAttackWarning = null;

            if (sunkenFollowWarning && sunkenFollowWarning.IsSpawned == false)
                sunkenFollowWarning = null;

            if (inAndOutWarning && inAndOutWarning.IsSpawned == false)
                inAndOutWarning = null;

            if (basicAttackWarning)
                basicAttackWarning.transform.position = transform.position + (Vector3.up * TopdownActor.CenterYPos);

            if (sunkenFollowWarning)
            {
                // The host reads the exact server position, while remote clients decode the synced
                // value in hundredths of a unit.
                if (isServer)
                {
                    sunkenFollowWarning.transform.position = sunkenTargetPosition;
                }
                else
                {
                    var syncPosition = new Vector3(sunkenTargetPositionClientSide.x / 100f, sunkenTargetPositionClientSide.y / 100f, 0);
                    sunkenFollowWarning.transform.position = syncPosition;
                }
            }

            if (isInAndOutAnimationRunning)
            {
                if (inAndOutDistortionTimer.Update(Time.deltaTime))
                {
                    GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Weak);
                    GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, Vector2.one * 0.125f, 0.2f);
                }
            }
        }

        // Runs on clients too, because the flag is synced, but only the server moves into the
        // checking phase. It presets the interval timer Ratio to 1 and restarts the end timer,
        // then starts the client fx.
        if (isInAndOutSecondAttackStarted)
        {
            if (inAndOutSecondAttackDelayTimer.Update(Time.deltaTime))
            {
                if (isServer)
                {
                    isInAndOutSecondAttackStarted = false;
                    isInAndOutSecondAttackChecking = true;
                    inAndOutSecondAttackCheckIntervalTimer.Ratio = 1f;
                    inAndOutSecondAttackEndTimer.Ratio = 0f;

                    RpcInAndOutSecondAttackFxStart();
                }
            }
        }

        if (isInAndOutSecondAttackChecking && isServer)
        {
            if (inAndOutSecondAttackCheckIntervalTimer.Update(Time.deltaTime))
            {
                // The box covers the whole InAndOut area. Only targets at least 3.5 units from the
                // unit take damage, which leaves a safe ring around it. Example: a target 4 units
                // away has a squared distance of 16, which is at least 12.25, so it is hit.
                Vector2 center = (inAndOutAreaBoundBottomLeft + inAndOutAreaBoundTopRight) / 2f;
                Vector2 size = inAndOutAreaBoundTopRight - inAndOutAreaBoundBottomLeft;

                var overlapSize = BratavexPhysics2D.OverlapBox(center, size, 0, colliders, CombatManager.Topdown1FLayerMask);
                for (var i = 0; i < overlapSize; ++i)
                {
                    if (colliders[i].TryGetComponent(out Hitbox hitbox))
                    {
                        var target = hitbox.GetCombatBehaviour();
                        if (target)
                        {
                            float inAndOutPlayerTargetRadius = 3.5f;
                            var diff = target.transform.position - transform.position;
                            if (diff.sqrMagnitude >= inAndOutPlayerTargetRadius * inAndOutPlayerTargetRadius)
                            {
                                var damage = DamageInstance.GetDamage(this, "BasicAttack", target.transform.position, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                                    (RequestStandardDamage() * inAndOutSecondAttackDamageRatio), EDamageType.Slice, EDamageFromType.DirectAttack,
                                (target.transform.position - transform.position).normalized);

                                // There is no per-target cooldown here, so a target that stays
                                // outside the safe ring is damaged again on every interval tick
                                // until the end timer stops the checks.
                                target.ApplyDamage(damage);
                            }
                        }
                    }
                }
            }

            if (inAndOutSecondAttackEndTimer.Update(Time.deltaTime))
            {
                isInAndOutSecondAttackChecking = false;
                RpcInAndOutSecondAttackFxEnd();
            }
        }
    }

    /// <summary>
    /// Runs on every client, the host included. Stopping a previous fx coroutine first makes sure
    /// only one scatter loop runs, and that loop goes on until RpcInAndOutSecondAttackFxEnd clears
    /// the flag.
    /// </summary>
    [ClientRpc]
    private void RpcInAndOutSecondAttackFxStart()
    {
        isInAndOutSecondAttackFxRunningClientside = true;
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, inAndOutCameraShaking, inAndOutCameraShakingTime);
        if (inAndOutSecondAttackFxCoroutine != null)
            StopCoroutine(inAndOutSecondAttackFxCoroutine);
        inAndOutSecondAttackFxCoroutine = StartCoroutine(InAndOutSecondAttackFxCoroutine());
    }

    [ClientRpc]
    private void RpcInAndOutSecondAttackFxEnd()
    {
        isInAndOutSecondAttackFxRunningClientside = false;
    }

    [ClientRpc]
    private void RpcCreateDashAttackSwingFx(Vector3 position, float height)
    {
        if (dashAttackSwingFxPrefabs.Length > 0)
        {
            var dashAttackSwingFxPrefab = dashAttackSwingFxPrefabs[UnityEngine.Random.Range(0, dashAttackSwingFxPrefabs.Length)];
            if (dashAttackSwingFxPrefab)
            {
                var instance = SpriteFx.Pool.Spawn(dashAttackSwingFxPrefab, position, null);
                instance.SetBodyYPos(height);
                instance.Direction = dashAttackSwingFxDir == 1 ? 1 : -1;
                dashAttackSwingFxDir++;
                dashAttackSwingFxDir %= 2;
            }
        }
    }

    /// <summary>
    /// Adds this unit's states to the base table. Single-shot patterns leave IDLE on a trigger.
    /// Twister and InAndOut hold in a loop state until their synced running flag turns false.
    /// TRUE_DIE can be entered from IDLE and from the airborne and fall states once trueDiePhase is
    /// above 0.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var ret = base.SetAnimationTransition();

        ret.Add(new FSMTransitionMetadata("IDLE", "APPEAR", new FSMTransitionCriteria(() => { return appearTrigger.IsTriggered(); }), false));
        ret.Add(new FSMTransitionMetadata("APPEAR", "IDLE", new FSMTransitionCriteria(() => { return IsAppeared; }), false));
        ret.Add(new FSMTransitionMetadata("APPEAR", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        // BasicAttack
        ret.Add(new FSMTransitionMetadata("IDLE", "BASICATTACK", new FSMTransitionCriteria(basicAttackAnimationTrigger.IsTriggered), false));
        ret.Add(new FSMTransitionMetadata("BASICATTACK", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));
        ret.Add(new FSMTransitionMetadata("IDLE", "BASICATTACK_DOUBLE", new FSMTransitionCriteria(basicAttackDoubleAnimationTrigger.IsTriggered), false));
        ret.Add(new FSMTransitionMetadata("BASICATTACK_DOUBLE", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        // HeadSmash
        ret.Add(new FSMTransitionMetadata("IDLE", "HEADSMASH", new FSMTransitionCriteria(headSmashAnimationTrigger.IsTriggered), false));
        ret.Add(new FSMTransitionMetadata("HEADSMASH", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));
        ret.Add(new FSMTransitionMetadata("IDLE", "HEADSMASH_DOUBLE", new FSMTransitionCriteria(headSmashDoubleAnimationTrigger.IsTriggered), false));
        ret.Add(new FSMTransitionMetadata("HEADSMASH_DOUBLE", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        // Twister
        ret.Add(new FSMTransitionMetadata("IDLE", "TWISTER", new FSMTransitionCriteria(() => { return isTwisterAnimationRunning; }), false));
        ret.Add(new FSMTransitionMetadata("TWISTER", "TWISTER_LOOP", new FSMTransitionCriteria(() => { return true; }), true));
        ret.Add(new FSMTransitionMetadata("TWISTER_LOOP", "TWISTER_END", new FSMTransitionCriteria(() => { return !isTwisterAnimationRunning; }), false));
        ret.Add(new FSMTransitionMetadata("TWISTER_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        // Sunken
        ret.Add(new FSMTransitionMetadata("IDLE", "SUNKEN", new FSMTransitionCriteria(sunkenAnimationTrigger.IsTriggered), false));
        ret.Add(new FSMTransitionMetadata("SUNKEN", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        // Dash
        ret.Add(new FSMTransitionMetadata("IDLE", "DASH", new FSMTransitionCriteria(dashAnimationTrigger.IsTriggered), false));
        ret.Add(new FSMTransitionMetadata("DASH", "DASH_END", new FSMTransitionCriteria(dashEndAnimationTrigger.IsTriggered), false));
        ret.Add(new FSMTransitionMetadata("DASH_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        // InAndOut
        ret.Add(new FSMTransitionMetadata("IDLE", "INANDOUT", new FSMTransitionCriteria(() => { return isInAndOutAnimationRunning; }), false));
        ret.Add(new FSMTransitionMetadata("INANDOUT", "INANDOUTCYCLE", new FSMTransitionCriteria(() => { return true; }), true));
        ret.Add(new FSMTransitionMetadata("INANDOUTCYCLE", "INANDOUTEND", new FSMTransitionCriteria(() => { return !isInAndOutAnimationRunning; }), false));
        ret.Add(new FSMTransitionMetadata("INANDOUTEND", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        // True Die
        ret.Add(new FSMTransitionMetadata("IDLE", "TRUE_DIE", new FSMTransitionCriteria(() => { return trueDiePhase > 0; }), false));
        ret.Add(new FSMTransitionMetadata("AIRBORNE", "TRUE_DIE", new FSMTransitionCriteria(() => { return trueDiePhase > 0; }), false));
        ret.Add(new FSMTransitionMetadata("DEADAIRBORNE", "TRUE_DIE", new FSMTransitionCriteria(() => { return trueDiePhase > 0; }), false));
        ret.Add(new FSMTransitionMetadata("FALL", "TRUE_DIE", new FSMTransitionCriteria(() => { return trueDiePhase > 0; }), false));
        ret.Add(new FSMTransitionMetadata("DEADFALL", "TRUE_DIE", new FSMTransitionCriteria(() => { return trueDiePhase > 0; }), false));

        return ret;
    }

    /// <summary>
    /// sunkenFxAnimator gets its own twister loop, driven by isTwisterCollisionActive rather than
    /// the body's running flag, so the effect matches the window in which spheres spawn.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        if (sunkenFxAnimator)
        {
            sunkenFxAnimator.SetTransition(new List<FSMTransitionMetadata>()
            {
                new FSMTransitionMetadata("IDLE", "TWISTER", new FSMTransitionCriteria(() => { return isTwisterCollisionActive; }), false),
                new FSMTransitionMetadata("TWISTER", "TWISTER_LOOP", new FSMTransitionCriteria(() => { return true; }), true),
                new FSMTransitionMetadata("TWISTER_LOOP", "TWISTER_END", new FSMTransitionCriteria(() => { return !isTwisterCollisionActive; }), false),
                new FSMTransitionMetadata("TWISTER_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true),
            });
        }
    }

    /// <summary>
    /// Server-side cleanup for a deadly hit. Client slash areas and fx are stopped through the RPC,
    /// every sword sphere is destroyed on the network, and the second InAndOut check is halted so
    /// it cannot deal damage later.
    /// </summary>
    public void SetDeadlyState()
    {
        RpcCheckDeadlyDamage();

        foreach (var swordSphere in spawnedSwordSphereList)
        {
            if (swordSphere != null)
                NetworkServer.Destroy(swordSphere.gameObject);
        }
        spawnedSwordSphereList.Clear();

        if (isInAndOutSecondAttackChecking)
        {
            isInAndOutSecondAttackChecking = false;
        }
    }

    /// <summary>
    /// Client half of SetDeadlyState. It removes the slash areas this client created, stops the
    /// twister fx loop and ends the second-attack fx coroutine.
    /// </summary>
    [ClientRpc]
    private void RpcCheckDeadlyDamage()
    {
        foreach (var dashSlashArea in dashSlashAreaList)
        {
            if (dashSlashArea != null)
                Destroy(dashSlashArea.gameObject);
        }
        dashSlashAreaList.Clear();

        isTwisterCollisionActive = false;

        if (inAndOutSecondAttackFxCoroutine != null)
            StopCoroutine(inAndOutSecondAttackFxCoroutine);
        inAndOutSecondAttackFxCoroutine = null;
        isInAndOutSecondAttackFxRunningClientside = false;
    }

    /// <summary>
    /// Server reset of all pattern state. The canBeTarget increment is made only while
    /// hideInvulnerable is set, which balances the decrement from Anim_Dash_StartHide. Stopping
    /// headSmashCoroutine keeps a cancelled head smash from dashing again.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        currentAction = EAnimation.None;

        steeringSpeed = 1f;

        ignoreTargetPosition = true;
        targetDashPosition = Vector2.zero;
        onDashSlashAreaCreate = false;
        currentTwisterSwordSphereCount = 0;

        isInAndOutAnimationRunning = false;

        isTwisterAnimationRunning = false;

        if (hideInvulnerable)
        {
            hideInvulnerable = false;
            StopInvulnerable();
            canBeTarget = (sbyte)(canBeTarget + 1);
        }

        isInAndOutSecondAttackStarted = false;
        isRunningHeadSmashAnimation = false;

        if (headSmashCoroutine != null)
            StopCoroutine(headSmashCoroutine);
        headSmashCoroutine = null;

        dashAttackedList.Clear();
        isDashing = false;
    }

    /// <summary>
    /// Client counterpart. It clears every animation trigger, stops the first InAndOut fx and shows
    /// the shadow hidden by a dash. It despawns each warning still alive, and destroys the
    /// second-attack warning outright because that one is instantiated, not spawned.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        isTwisterCollisionActive = false;
        basicAttackAnimationTrigger.SetValue(false);
        basicAttackDoubleAnimationTrigger.SetValue(false);
        headSmashAnimationTrigger.SetValue(false);
        headSmashDoubleAnimationTrigger.SetValue(false);
        dashAnimationTrigger.SetValue(false);
        dashEndAnimationTrigger.SetValue(false);
        sunkenAnimationTrigger.SetValue(false);

        if (inAndOutAttackFxCoroutine != null)
            StopCoroutine(inAndOutAttackFxCoroutine);
        inAndOutAttackFxCoroutine = null;

        if (TopdownActor.Shadow)
            TopdownActor.Shadow.gameObject.SetActive(true);

        if (headSmashWarning)
        {
            if (headSmashWarning.IsSpawned)
                headSmashWarning.Despawn();
            headSmashWarning = null;
        }

        if (basicAttackWarning)
        {
            if (basicAttackWarning.IsSpawned)
                basicAttackWarning.Despawn();
            basicAttackWarning = null;
        }

        if (dashAttackWarning)
        {
            if (dashAttackWarning.IsSpawned)
                dashAttackWarning.Despawn();
            dashAttackWarning = null;
        }

        if (sunkenFollowWarning)
        {
            if (sunkenFollowWarning.IsSpawned)
                sunkenFollowWarning.Despawn();
            sunkenFollowWarning = null;
        }

        foreach (var warning in sunkenWarningList)
        {
            if (warning != null && warning.IsSpawned)
                warning.Despawn();
        }
        sunkenWarningList.Clear();

        if (inAndOutWarning)
        {
            if (inAndOutWarning.IsSpawned)
                inAndOutWarning.Despawn();
            inAndOutWarning = null;
        }

        if (this.inAndOutSecondAttackWarning)
        {
            GameObject.Destroy(this.inAndOutSecondAttackWarning.gameObject);
            this.inAndOutSecondAttackWarning = null;
        }
    }

    #region Basic Attack

    /// <summary>
    /// Server
    /// </summary>
    public void BasicAttack(bool doubleAttack = false)
    {
        // Only one pattern at a time. The call is ignored unless currentAction is None, and
        // steering is frozen until Anim_BasicAttack_End restores it on the server.
        if (currentAction != EAnimation.None)
            return;

        sharedTarget.Clear();

        if (doubleAttack)
        {
            currentAction = EAnimation.BasicAttackDouble;
        }
        else
        {
            currentAction = EAnimation.BasicAttack;
        }

        RpcBasicAttack(doubleAttack);

        steeringSpeed = 0f;
    }

    [ClientRpc]
    private void RpcBasicAttack(bool doubleAttack)
    {
        if (doubleAttack)
        {
            basicAttackDoubleAnimationTrigger.SetValue(true);
        }
        else
        {
            basicAttackAnimationTrigger.SetValue(true);
        }
    }

    /// <summary>
    /// Runs on every peer: the server creates the hit from basicAttackFireData toward
    /// CurrentLookingPosition, and clients play a small shake and the swing fx rotated to the
    /// facing angle at body-centre height.
    /// </summary>
    public void Anim_BasicAttack_Fire()
    {
        var lookDiff = (Vector2)(CurrentLookingPosition) - (Vector2)transform.position;

        // Server
        if (isServer)
        {
            basicAttackFireData.CreateAttack(
                EDamageFromType.DirectAttack,
                RequestStandardDamage(),
                "BasicAttack",
                false,
                this,
                (Vector2)(transform.position),
                CurrentLookingPosition,
                0.5f
            );
        }

        // Client
        if (isClient)
        {
            if (GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position,
                    EShakeCameraType.Impact,
                    Vector2.up * 0.125f,
                    0.12f);
            }

            basicAttackFireData.CreateSwingFx(false, transform,
                transform.position,
                new Vector3(0, 0, BratavexUtility.GetAngleFromVector(lookDiff)),
                1, -1, TopdownActor.CenterYPos);
        }
    }

    public void Anim_BasicAttack_FireSecond()
    {
        var lookDiff = (Vector2)(CurrentLookingPosition) - (Vector2)transform.position;

        // Server
        if (isServer)
        {
            basicAttackSecondFireData.CreateAttack(
                EDamageFromType.DirectAttack,
                RequestStandardDamage(),
                "BasicAttack",
                false,
                this,
                (Vector2)(transform.position),
                CurrentLookingPosition,
                0.5f
            );
        }

        // Client
        if (isClient)
        {
            if (GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position,
                    EShakeCameraType.Impact,
                    Vector2.up * 0.125f,
                    0.12f);
            }

            basicAttackSecondFireData.CreateSwingFx(false, transform,
                transform.position,
                new Vector3(0, 0, BratavexUtility.GetAngleFromVector(lookDiff)),
                1, -1, TopdownActor.CenterYPos);
        }
    }

    /// <summary>
    /// Same as the other swing methods but with the third fire data, and with no camera shake.
    /// </summary>
    public void Anim_BasicAttack_FireThird()
    {
        var lookDiff = (Vector2)(CurrentLookingPosition) - (Vector2)transform.position;

        // Server
        if (isServer)
        {
            basicAttackThirdFireData.CreateAttack(
                EDamageFromType.DirectAttack,
                RequestStandardDamage(),
                "BasicAttack",
                false,
                this,
                (Vector2)(transform.position),
                CurrentLookingPosition,
                0.5f
            );
        }

        // Client
        if (isClient)
        {
            basicAttackThirdFireData.CreateSwingFx(false, transform,
                transform.position,
                new Vector3(0, 0, BratavexUtility.GetAngleFromVector(lookDiff)),
                1, -1, TopdownActor.CenterYPos);
        }
    }

    /// <summary>
    /// The three warnings differ in the size mode given to the circle and in their duration. The
    /// third stays 0.5 s rather than 0.2 s.
    /// </summary>
    public void Anim_BasicAttack_Warning()
    {
        CreateMeleeAttackWarning(basicAttackFireData, "112x112", 0.2f);
    }

    public void Anim_BasicAttack_WarningSecond()
    {
        CreateMeleeAttackWarning(basicAttackSecondFireData, "180x180", 0.2f);
    }

    public void Anim_BasicAttack_WarningThird()
    {
        CreateMeleeAttackWarning(basicAttackThirdFireData, "180x180", 0.5f);
    }

    /// <summary>
    /// Releases the pattern lock and steering on the server. Until this runs, no other pattern can
    /// start.
    /// </summary>
    public void Anim_BasicAttack_End()
    {
        if (isServer)
        {
            currentAction = EAnimation.None;
            steeringSpeed = 1f;
        }
    }
    #endregion Basic Attack

    /// <summary>
    /// Client only. Any previous basic-attack warning is despawned first, so at most one exists.
    /// The new circle starts at body-centre height, and Update keeps moving it with the unit for as
    /// long as it is spawned. The size string is passed to SetCustomMode when the created warning
    /// is a circle.
    /// </summary>
    public void CreateMeleeAttackWarning(NewWeaponFireData fireData, string size, float time)
    {
        if (isClient)
        {
            if (basicAttackWarning)
            {
                if (basicAttackWarning.IsSpawned)
                    basicAttackWarning.Despawn();
                basicAttackWarning = null;
            }

            var lookDiff = (Vector2)(CurrentLookingPosition) - (Vector2)transform.position;
            if (CombatManager.Instance == false || CombatManager.Instance.CheckAttackWarningVisible(this))
            {
                Vector2 matsize = new Vector2(0, fireData.CalculateAttackDashDistance());

                float angle = BratavexUtility.GetAngleFromVector(lookDiff);
                var projSize = fireData.GetProjectileSize(angle);
                matsize.x += projSize.x;
                matsize.y += projSize.y * 0.5f;

                basicAttackWarning = AOEWarningFactory.CreateAoe_Circle(transform.position, transform.position + Vector3.up * TopdownActor.CenterYPos, AOEWarningFactory.HostileWarningColor, 0f, time);
                if (basicAttackWarning is UI_AOEWarning_Circle circleWarning)
                {
                    circleWarning.SetCustomMode(size);
                }
            }
        }
    }

    #region Head Smash

    /// <summary>
    /// Server
    /// </summary>
    public void HeadSmash()
    {
        // HardPatternActivated picks the double animation. steeringSpeed is restored by
        // Anim_HeadSmash_End, but currentAction is released only at the end of
        // headSmashEndDashCoroutine.
        if (currentAction != EAnimation.None)
            return;

        sharedTarget.Clear();

        if (HardPatternActivated == false)
        {
            currentAction = EAnimation.HeadSmash;
        }
        else
        {
            currentAction = EAnimation.HeadSmash_Double;
        }

        steeringSpeed = 0;

        headSmashCoroutine = StartCoroutine(headSmashEndDashCoroutine());
    }

    /// <summary>
    /// Server sequence of three smashes with a dash before each of the last two. Each smash is
    /// awaited by seeing isRunningHeadSmashAnimation rise and then fall. DashStart sets isDashing
    /// at once, so the first dash wait only matters if a dash was already running. currentAction
    /// stays HeadSmash during the dashes, which stops Anim_Dash_End from releasing it.
    /// </summary>
    private IEnumerator headSmashEndDashCoroutine()
    {
        var attackCount = 2;

        this.headSmashTargetPosition = CurrentLookingPosition;
        RpcHeadSmash(currentAction == EAnimation.HeadSmash_Double, headSmashTargetPosition);
        while (isRunningHeadSmashAnimation == false)
        {
            yield return null;
        }

        while (isRunningHeadSmashAnimation == true)
        {
            yield return null;
        }

        while (attackCount > 0)
        {
            DashStart(CurrentLookingPosition, false, true);

            while (isDashing == false)
            {
                yield return null;
            }

            while (isDashing == true)
            {
                yield return null;
            }

            // After a dash the aim is snapped to AimedPosition and given 0.3 s before the next
            // smash target is taken from CurrentLookingPosition.
            ForceAimToPosition(AimedPosition);
            yield return new WaitForSeconds(0.3f);

            this.headSmashTargetPosition = CurrentLookingPosition;
            RpcHeadSmash(currentAction == EAnimation.HeadSmash_Double, headSmashTargetPosition);
            attackCount--;

            while (isRunningHeadSmashAnimation == false)
            {
                yield return null;
            }

            while (isRunningHeadSmashAnimation == true)
            {
                yield return null;
            }
        }

        currentAction = EAnimation.None;
    }

    /// <summary>
    /// The animation trigger is set before the warning code, so a failure while building the
    /// warning is only logged and the smash still plays. The arc warning is drawn only when
    /// headSmashFireData is a bullet-spread type, using its spreadAngle.
    /// </summary>
    [ClientRpc]
    private void RpcHeadSmash(bool doubleAttack, Vector3 targetPosition)
    {
        if (doubleAttack)
        {
            headSmashDoubleAnimationTrigger.SetValue(true);
        }
        else
        {
            headSmashAnimationTrigger.SetValue(true);
        }

        if (headSmashWarning)
        {
            if (headSmashWarning.IsSpawned)
                headSmashWarning.Despawn();
            headSmashWarning = null;
        }

        try
        {
            if (CombatManager.Instance == false || CombatManager.Instance.CheckAttackWarningVisible(this))
            {
                if (headSmashFireData is NewWeaponFireData_BulletSpread bulletSpreadData)
                {
                    var angle = (bulletSpreadData.spreadAngle);

                    headSmashWarning = AOEWarningFactory.CreateAoe_Arc(transform.position, targetPosition, angle, AOEWarningFactory.HostileWarningColor, headSmashWarningTime);
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    [AnimatorEvent]
    public void Anim_HeadSmash_Start()
    {
        if (isServer)
        {
            isRunningHeadSmashAnimation = true;
        }
    }

    /// <summary>
    /// Server and clients both aim at the synced headSmashTargetPosition, not the current look
    /// position, so the hit and the swing fx line up with the warning.
    /// </summary>
    public void Anim_HeadSmash_Fire()
    {
        Vector2 vecFromHead2Target = headSmashTargetPosition - (Vector2)transform.position;

        if (isServer)
        {
            var v2List = new List<CombatBehaviour>();
            headSmashFireData.CreateAttack(
                EDamageFromType.DirectAttack,
                RequestStandardDamage(),
                "HeadSmash",
                false,
                this,
                (Vector2)transform.position,
                headSmashTargetPosition,
                0.5f,
                null,
                v2List
            );
        }

        if (isClient)
        {
            if (GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position,
                    EShakeCameraType.Impact,
                    Vector2.up * 0.08f,
                    0.1f);
            }

            headSmashFireData.CreateSwingFx(false, transform,
                transform.position,
                new Vector3(0, 0, BratavexUtility.GetAngleFromVector(vecFromHead2Target)),
                1, -1, 0f);
        }
    }

    /// <summary>
    /// Clearing the flag is what lets headSmashEndDashCoroutine move on to its next dash or finish.
    /// </summary>
    public void Anim_HeadSmash_End()
    {
        if (isServer)
        {
            isRunningHeadSmashAnimation = false;
            steeringSpeed = 1f;
        }
    }
    #endregion Head Smash

    #region Twister

    /// <summary>
    /// Server entry for the twister. Half steering lets the unit keep turning. Sphere spawning
    /// waits for Anim_Twister_StartCollision, and the end comes from Update once the sphere count
    /// is reached.
    /// </summary>
    public void Twister(UnitAvatar target)
    {
        if (currentAction != EAnimation.None)
            return;

        currentAction = EAnimation.Twister;
        steeringSpeed = 0.5f;
        isTwisterAnimationRunning = true;
        twisterTarget = target;
        currentTwisterSwordSphereCount = 0;
    }

    /// <summary>
    /// On the server the sphere timer starts at a full Ratio when collision begins.
    /// </summary>
    public void Anim_Twister_StartCollision()
    {
        isTwisterCollisionActive = true;
        if (isServer)
        {
            twisterSwordSphereTimer.Ratio = 1f;
        }
    }

    public void Anim_Twister_EndCollision()
    {
        isTwisterCollisionActive = false;
    }

    /// <summary>
    /// Server only. The sphere is spawned at this unit's position and initialised with its target
    /// before NetworkServer.Spawn, then recorded so SetDeadlyState can destroy it.
    /// </summary>
    void CreateSwordSphere(Vector3 targetPosition)
    {
        if (isServer)
        {
            var go = Instantiate(swordSpherePrefab, transform.position, Quaternion.identity);
            var swordSphere = go.GetComponent<SwordSphere>();
            swordSphere.Initialize(this, targetPosition);
            NetworkServer.Spawn(go);

            spawnedSwordSphereList.Add(swordSphere);
        }
    }
    #endregion Twister

    #region Sunken

    /// <summary>
    /// Server entry for sunken. The colliders are copied into sunkenAreaColliders, so later changes
    /// to the array passed in have no effect. sunkenType sets whether a target-following strip is
    /// added to the collider rectangles.
    /// </summary>
    public void Sunken(Vector2 areaBoundBottomLeft, Vector2 areaBoundTopRight, int sunkenType, BoxCollider2D[] colliders, UnitAvatar target)
    {
        if (currentAction != EAnimation.None)
            return;

        this.sunkenAreaBoundBottomLeft = areaBoundBottomLeft;
        this.sunkenAreaBoundTopRight = areaBoundTopRight;
        this.sunkenTarget = target;

        sunkenAreaColliders.Clear();
        sunkenAreaColliders.AddRange(colliders);

        this.sunkenType = sunkenType;

        currentAction = EAnimation.Sunken;
        steeringSpeed = 0f;

        RpcSunken();
    }

    [ClientRpc]
    private void RpcSunken()
    {
        sunkenAnimationTrigger.SetValue(true);
    }

    /// <summary>
    /// Server picks the starting strip position before warning clients. For type 0 the strip is
    /// centred on the area's x and placed at the target's y; for type 1 it is the reverse. Without
    /// a target the free axis is 0. Example: bounds x from -10 to 10 give a centre x of 0.
    /// </summary>
    public void Anim_Sunken_CreateWarning()
    {
        // Step 1: Server -> Client : Sunken Warning
        // Server
        if (isServer)
        {
            if (sunkenType != -1)
            {
                switch (sunkenType)
                {
                    // 0 : X-Axis line warning
                    case 0:
                        sunkenTargetPosition.x = (sunkenAreaBoundTopRight.x + sunkenAreaBoundBottomLeft.x) / 2f;
                        sunkenTargetPosition.y = sunkenTarget ? sunkenTarget.transform.position.y : 0;
                        break;

                    // 1 : Y-Axis line warning
                    case 1:
                        sunkenTargetPosition.x = sunkenTarget ? sunkenTarget.transform.position.x : 0;
                        sunkenTargetPosition.y = (sunkenAreaBoundTopRight.y + sunkenAreaBoundBottomLeft.y) / 2f;
                        break;
                }
            }

            // Client
            RpcCreateSunkenWarning(sunkenAreaColliders.Select(c => c.transform.position).ToArray(), sunkenAreaColliders.Select(c => c.size).ToArray(), sunkenType,
                sunkenAreaBoundBottomLeft, sunkenAreaBoundTopRight, sunkenTargetPosition);
        }
    }

    /// <summary>
    /// Client side. Old warnings are removed, one rectangle is drawn for each collider, and for
    /// type 0 or 1 a follow strip is added: full area width by 4 for type 0, or 5 by full area
    /// height for type 1. The follow flags picked here let the strip track the target on one axis.
    /// </summary>
    [ClientRpc]
    private void RpcCreateSunkenWarning(Vector3[] positions, Vector2[] sizes, int type, Vector2 areaBoundBottomLeft, Vector2 areaBoundTopRight, Vector2 followWarningPosition)
    {
        if (sunkenFollowWarning)
        {
            if (sunkenFollowWarning.IsSpawned)
                sunkenFollowWarning.Despawn();
            sunkenFollowWarning = null;
        }

        foreach (var warning in sunkenWarningList)
        {
            if (warning != null && warning.IsSpawned)
                warning.Despawn();
        }
        sunkenWarningList.Clear();

        if (CombatManager.Instance == false || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            try
            {
                for (int i = 0; i < positions.Length; i++)
                {
                    var position = positions[i];
                    var size = sizes[i];

                    AOEWarningFactory.CreateAoe_Rectangle(position, position, AOEWarningFactory.HostileWarningColor, size, 0.9f);
                }

                Vector2 followWarningSize = new Vector2(0, 0);

                switch (type)
                {
                    // 0 : X-Axis line warning
                    case 0:
                        followWarningSize = new Vector2((areaBoundTopRight.x - areaBoundBottomLeft.x), 4);

                        followSunkenTargetXAxis = false;
                        followSunkenTargetYAxis = true;
                        break;

                    // 1 : Y-Axis line warning
                    case 1:
                        followWarningSize = new Vector2(5, (areaBoundTopRight.y - areaBoundBottomLeft.y));

                        followSunkenTargetXAxis = true;
                        followSunkenTargetYAxis = false;
                        break;
                }

                if (type != -1)
                    sunkenFollowWarning = AOEWarningFactory.CreateAoe_Rectangle(followWarningPosition, followWarningPosition, AOEWarningFactory.HostileWarningColor, followWarningSize, 0.9f);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
    }

    /// <summary>
    /// Takes the final sample of the tracked axis, then drops the target so Update stops moving the
    /// strip before the attack fires.
    /// </summary>
    public void Anim_Sunken_StopAim()
    {
        if (isServer)
        {
            if (sunkenTarget)
            {
                if (followSunkenTargetXAxis)
                {
                    sunkenTargetPosition.x = sunkenTarget.transform.position.x;
                }

                if (followSunkenTargetYAxis)
                {
                    sunkenTargetPosition.y = sunkenTarget.transform.position.y;
                }
            }

            sunkenTarget = null;
        }
    }

    /// <summary>
    /// One attack per collider, wide only for index 1 when sunkenType is -1. For types 0 and 1 a
    /// strip attack follows, centred on the area along its long axis and matching the warning size.
    /// Clearing the follow flags stops any further tracking.
    /// </summary>
    public void Anim_Sunken_Fire()
    {
        // Step 2 : Server -> Client : Real attack

        // Server
        if (isServer)
        {
            for (int i = 0; i < sunkenAreaColliders.Count; ++i)
            {
                isWideSunken = false;
                if (sunkenType == -1)
                    isWideSunken = i == 1;

                CreateSunkenAttack(sunkenAreaColliders[i].transform.position, sunkenAreaColliders[i].size, isWideSunken);
            }

            if (sunkenType != -1)
            {
                switch (sunkenType)
                {
                    case 0:
                        sunkenSize = new Vector2(sunkenAreaBoundTopRight.x - sunkenAreaBoundBottomLeft.x, 4);
                        sunkenTargetPosition.x = (sunkenAreaBoundTopRight.x + sunkenAreaBoundBottomLeft.x) / 2;
                        followSunkenTargetXAxis = false;
                        followSunkenTargetYAxis = false;
                        break;

                    case 1:
                        sunkenSize = new Vector2(5, sunkenAreaBoundTopRight.y - sunkenAreaBoundBottomLeft.y);
                        sunkenTargetPosition.y = (sunkenAreaBoundTopRight.y + sunkenAreaBoundBottomLeft.y) / 2;
                        followSunkenTargetXAxis = false;
                        followSunkenTargetYAxis = false;
                        break;
                }

                CreateSunkenAttack(sunkenTargetPosition, sunkenSize, false);
            }
        }
    }

    /// <summary>
    /// Server only. Owner, faction, damage and size are set before NetworkServer.Spawn, so they are
    /// in place when the object reaches clients.
    /// </summary>
    void CreateSunkenAttack(Vector3 position, Vector2 size, bool isWide)
    {
        if (isServer)
        {
            GameObject prefab = (isWide) ? sunkenAttackWidePrefab : sunkenAttackPrefab;

            var instance = GameObject.Instantiate(prefab, position, Quaternion.identity, null);
            var wideAttack = instance.GetComponent<WideAreaExplosion>();
            wideAttack.Networkowner = this;
            wideAttack.attackFaction = GetHostileFactionLayers(EDamageFromType.DirectAttack);
            wideAttack.damage = RequestStandardDamage();
            wideAttack.Networksize = size;

            NetworkServer.Spawn(instance);
        }
    }

    public void Anim_Sunken_End()
    {
        if (isServer)
        {
            currentAction = EAnimation.None;
            steeringSpeed = 1f;
        }
    }
    #endregion Sunken

    #region Dash Attack

    /// <summary>
    /// Server entry for a standalone dash. currentAction is set to Dash only here, so Anim_Dash_End
    /// releases the lock for this path but not for the head smash's dashes.
    /// </summary>
    public void Dash(Vector2 targetPosition, bool onDashSlashAreaCreate = false, bool ignoreTargetPosition = true)
    {
        if (currentAction != EAnimation.None)
            return;

        currentAction = EAnimation.Dash;
        DashStart(targetPosition, onDashSlashAreaCreate, ignoreTargetPosition);
    }

    /// <summary>
    /// Starts the movement of one dash without touching currentAction. A call made while a dash is
    /// running is ignored. The timer, wall state and hit list are reset, and dashVelocity is fixed
    /// from the current position, so the dash does not steer afterwards.
    /// </summary>
    public void DashStart(Vector2 targetPosition, bool onDashSlashAreaCreate = false, bool ignoreTargetPosition = true)
    {
        if (isDashing)
            return;

        dashTimer.Ratio = 0f;
        steeringSpeed = 0f;
        isDashing = true;
        isCrashWall = false;

        prevDashPosition = transform.position;

        System.Random random = new System.Random(RandomID);
        curDashIndex = random.Next();

        var diff = (targetPosition - (Vector2)transform.position);
        dashVelocity = diff.normalized * dashAttackSpeed;

        this.ignoreTargetPosition = ignoreTargetPosition;
        this.targetDashPosition = targetPosition;
        this.onDashSlashAreaCreate = onDashSlashAreaCreate;

        dashAttackedList.Clear();
    }

    /// <summary>
    /// Hook for the dashing SyncVar on clients. The rising edge starts the dash animation and
    /// resets the swing direction, and the falling edge triggers DASH_END.
    /// </summary>
    private void OnIsDashingChanged(bool oldValue, bool newValue)
    {
        if (isClient)
        {
            if (newValue)
            {
                dashAnimationTrigger.SetValue(true);
                dashEndAnimationTrigger.SetValue(false);

                dashAttackSwingFxDir = 1;
            }
            else
            {
                dashEndAnimationTrigger.SetValue(true);
            }
        }
    }

    /// <summary>
    /// The warning length is half the distance a full dash covers. With the defaults that is 2 × 1
    /// × 0.5 = 1 unit. The width comes from the capsule of the first melee prefab, so that array
    /// must have at least one entry with a MeleeCollision_Capsule.
    /// </summary>
    public void Anim_Dash_CreateWarning()
    {
        if (dashAttackWarning)
        {
            if (dashAttackWarning.IsSpawned)
                dashAttackWarning.Despawn();
            dashAttackWarning = null;
        }

        if (CombatManager.Instance == false || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector2 velocity = dashVelocity.normalized;
            var rectSize = dashAttackMeleeCollisionPrefabs[0].GetComponent<MeleeCollision_Capsule>().size;
            Vector2 size = new Vector2(rectSize.x, dashAttackSpeed * dashTimer.time * 0.5f);

            dashAttackWarning = AOEWarningFactory.CreateAoe_MeleeAttackLine(transform.position, size, BratavexUtility.GetAngle(velocity), 0.65f, 0.2f, AOEWarningFactory.HostileWarningColor);
        }
    }

    /// <summary>
    /// The guard on hideInvulnerable keeps a repeated event from lowering canBeTarget twice. Hiding
    /// the shadow on clients pairs with the show in EndHide and in OnRpcCancelCurrentAction.
    /// </summary>
    public void Anim_Dash_StartHide()
    {
        if (isServer && hideInvulnerable == false)
        {
            hideInvulnerable = true;

            StartInvulnerable();
            canBeTarget = (sbyte)(canBeTarget - 1);
        }

        if (isClient)
        {
            if (TopdownActor.Shadow)
                TopdownActor.Shadow.gameObject.SetActive(false);
        }
    }

    public void Anim_Dash_EndHide()
    {
        if (isServer && hideInvulnerable == true)
        {
            hideInvulnerable = false;

            StopInvulnerable();
            canBeTarget = (sbyte)(canBeTarget + 1);
        }

        if (isClient)
        {
            if (TopdownActor.Shadow)
                TopdownActor.Shadow.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// steeringSpeed is restored for every dash. currentAction is released only when a standalone
    /// Dash owns it.
    /// </summary>
    public void Anim_Dash_End()
    {
        if (isServer)
        {
            if (currentAction == EAnimation.Dash)
            {
                currentAction = EAnimation.None;
            }

            steeringSpeed = 1f;
        }
    }

    #region Slash Area

    /// <summary>
    /// Client Side
    /// </summary>
    [ClientRpc]
    public void RpcCreateSlashArea(int prefabIndex, Vector3 position)
    {
        var instance = Instantiate(dashSlashAreaPrefabs.SafeRandomAccess(prefabIndex, ArrayExtensions.ERandomAccessType.Repeat), position, Quaternion.identity);
        var dashSlashArea = instance.GetComponent<LizardDemonSlashArea>();
        dashSlashArea.Initialize(this, curDashIndex, dashSlashAreaLifeTime, isServer);
        dashSlashAreaList.Add(dashSlashArea);
    }

    /// <summary>
    /// Server only
    /// </summary>
    public void SlashAreaAttack(int dashAttackIndex, Vector2 slashPosition, CombatBehaviour target)
    {
        if (isServer && target)
        {
            if (dashSlashAreaAttackedTimerList.ContainsKey(target))
                return;

            var damage = DamageInstance.GetDamage(this, "DashSlashArea", slashPosition, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                (RequestStandardDamage() * dashSlashAreaDamageRatio), EDamageType.Slice, EDamageFromType.DirectAttack,
            ((Vector2)target.transform.position - slashPosition).normalized);

            target.ApplyDamage(damage);
            dashSlashAreaAttackedTimerList[target] = 0.5f;
        }
    }
    #endregion Slash Area

    #endregion Dash Attack

    #region InAndOut

    /// <summary>
    /// Server entry for InAndOut. The area corners are synced for client fx and warnings, and the
    /// running flag plus the reset cycle timer start the sequence that Update drives.
    /// </summary>
    public void InAndOut(Vector2 areaBoundBottomLeft, Vector2 areaBoundTopRight)
    {
        if (currentAction != EAnimation.None)
            return;

        inAndOutAreaBoundBottomLeft = areaBoundBottomLeft;
        inAndOutAreaBoundTopRight = areaBoundTopRight;

        currentAction = EAnimation.InAndOut;
        steeringSpeed = 0f;

        isInAndOutAnimationRunning = true;

        inAndOutWarningCreated = false;

        inAndOutCycleTimer.Ratio = 0f;
    }

    /// <summary>
    /// Runs on every peer. Clients get the shake, fx, spiral burst and a second-attack warning
    /// placed at the area centre relative to the unit. Its fade time is the delay minus 0.5, which
    /// is 0 with the defaults. The server damages everything with a hitbox within 5.25 units, then
    /// starts the synced second-attack delay.
    /// </summary>
    public void Anim_InAndOut_StartAttack()
    {
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, inAndOutCameraShaking, inAndOutCameraShakingTime);

        if (inAndOutFxPrefab != null)
        {
            SpriteFx.Pool.Spawn(inAndOutFxPrefab, transform.position, null);
        }

        if (inAndOutAttackFxCoroutine != null)
            StopCoroutine(inAndOutAttackFxCoroutine);
        inAndOutAttackFxCoroutine = StartCoroutine(InAndOutAttackFxCoroutine());

        if (this.inAndOutSecondAttackWarning)
        {
            GameObject.Destroy(this.inAndOutSecondAttackWarning.gameObject);
            this.inAndOutSecondAttackWarning = null;
        }

        if (CombatManager.Instance != null && CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            var parent = UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.GroundWorld);
            if (parent != null)
            {
                this.inAndOutSecondAttackWarning = Instantiate(inAndOutSecondAttackWarningPrefab, transform.position, Quaternion.identity, parent.transform);
                this.inAndOutSecondAttackWarning.SetFadeTime(inAndOutSecondAttackDelayTimer.time - 0.5f);
                this.inAndOutSecondAttackWarning.SetColor(AOEWarningFactory.HostileWarningColor);

                var areaCenter = (inAndOutAreaBoundBottomLeft + inAndOutAreaBoundTopRight) / 2f;
                var diff = areaCenter - (Vector2)transform.position;

                this.inAndOutSecondAttackWarning.SetBoxPosition(diff);
            }
        }

        inAndOutSecondAttackDelayTimer.Ratio = 0f;

        if (isServer)
        {
            Vector2 center = (Vector2)transform.position;
            float distance = 5.25f;

            var overlapSize = BratavexPhysics2D.OverlapCircle(center, distance, colliders, CombatManager.Topdown1FLayerMask);
            for (var i = 0; i < overlapSize; ++i)
            {
                if (colliders[i].TryGetComponent(out Hitbox hitbox))
                {
                    var target = hitbox.GetCombatBehaviour();
                    if (target)
                    {
                        var damage = DamageInstance.GetDamage(this, "BasicAttack", target.transform.position, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                                    (RequestStandardDamage() * inAndOutAttackDamageRatio), EDamageType.Slice, EDamageFromType.DirectAttack,
                                (target.transform.position - transform.position).normalized);

                        target.ApplyDamage(damage);
                    }
                }
            }

            isInAndOutSecondAttackStarted = true;
        }
    }

    public void Anim_InAndOut_End()
    {
        if (isServer)
        {
            currentAction = EAnimation.None;
            steeringSpeed = 1f;
        }
    }

    /// <summary>
    /// Client circle warning centred on the unit. On the host this runs from the server's own call
    /// in Update.
    /// </summary>
    [ClientRpc]
    private void RpcCreateInAndOutWarning(float time)
    {
        if (inAndOutWarning)
        {
            if (inAndOutWarning.IsSpawned)
                inAndOutWarning.Despawn();
            inAndOutWarning = null;
        }

        if (CombatManager.Instance != null && CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            inAndOutWarning = AOEWarningFactory.CreateAoe_Circle(transform.position, transform.position, AOEWarningFactory.HostileWarningColor, 1, time);
            if (inAndOutWarning.TryGetComponent(out UI_AOEWarning_Circle warning))
            {
                warning.SetCustomMode("180x180");
            }
        }
    }

    /// <summary>
    /// Builds fxCount spiral points ahead of time by turning 137.508 degrees (the golden angle) per
    /// point while the radius grows from min toward max. Random points are then spent in batches
    /// each tick. The int cast truncates, so with the defaults fxCount is the tick count (0.2 /
    /// 0.04, about 5) times 10.
    /// </summary>
    private IEnumerator InAndOutAttackFxCoroutine()
    {
        var timer = 0f;

        var fxCount = (int)(timeLimitForInAndOutAttackFx / inAndOutAttackFxTime) * inAndOutAttackFxCountPerTick;

        List<Vector2> fxPointList = new List<Vector2>();

        float angle = 0f;
        float angleDegree = 137.508f;
        float minRadius = randomInAndOutAttackFxStartRadius;
        float maxRadius = randomInAndOutAttackFxEndRadius;

        float distance = minRadius;
        for (int i = 0; i < fxCount; ++i)
        {
            var point = transform.position + (Vector3)BratavexUtility.GetVector2FromAngle(angle) * distance;
            fxPointList.Add(point);
            angle += angleDegree;
            // The radius used for point i is the one from the previous step. Points 0 and 1 both
            // sit at minRadius, and the last point stays short of maxRadius.
            distance = Mathf.Lerp(minRadius, maxRadius, (float)i / (float)fxCount);
        }

        while (timer < timeLimitForInAndOutAttackFx)
        {
            for (int i = 0; i < inAndOutAttackFxCountPerTick; ++i)
            {
                if (fxPointList.Count <= 0)
                {
                    break;
                }

                var randomIndex = UnityEngine.Random.Range(0, fxPointList.Count);

                var randomPoint = fxPointList[randomIndex];
                SpriteFx.Pool.Spawn(inAndOutAttackFxPrefab, randomPoint, null);

                fxPointList.RemoveAt(randomIndex);
            }

            yield return new WaitForSeconds(inAndOutAttackFxTime);
            timer += inAndOutAttackFxTime;
        }
    }

    /// <summary>
    /// Client loop that scatters fx at random points in the InAndOut area, 10 per tick by default,
    /// and rejects points within safeAreaRadius of the unit to match the safe ring of the damage
    /// check. It runs until the end RPC clears the flag, and rejection stops with an error log
    /// after too many misses.
    /// </summary>
    private IEnumerator InAndOutSecondAttackFxCoroutine()
    {
        if (inAndOutSecondAttackSound != null)
        {
            inAndOutSecondAttackSound.Play();
        }

        var areaLB = inAndOutAreaBoundBottomLeft;
        var areaRT = inAndOutAreaBoundTopRight;

        float safeAreaRadius = randomInAndOutSecondAttackSafeAreaRadius;
        int errorCount = 0;

        while (isInAndOutSecondAttackFxRunningClientside)
        {
            for (int i = 0; i < inAndOutSecondAttackFxCountPerTick; ++i)
            {
                var randomPosition = Vector2.zero;

                while (true)
                {
                    Vector2 testPosition = new Vector2(UnityEngine.Random.Range(areaLB.x, areaRT.x), UnityEngine.Random.Range(areaLB.y, areaRT.y));

                    if ((testPosition - (Vector2)transform.position).sqrMagnitude >= safeAreaRadius * safeAreaRadius)
                    {
                        randomPosition = testPosition;
                        break;
                    }

                    errorCount++;

                    if (errorCount > 100)
                    {
                        Debug.LogError("InAndOutSecondAttackFxCoroutine Error");
                        break;
                    }
                }

                SpriteFx.Pool.Spawn(inAndOutAttackFxPrefab, randomPosition, null);
            }

            yield return new WaitForSeconds(inAndOutAttackFxTime);
        }
    }

    #endregion InAndOut

    #region Appear

    /// <summary>
    /// Server setup before the appear animation: the unit is held 20 units up with no gravity and
    /// no shadow until SetGround or SkipAppear brings it back.
    /// </summary>
    public void ReadyAppear()
    {
        if (isServer)
        {
            TopdownRigidbody.SetGravityScale(0);
            TopdownRigidbody.YPosition = 20;
            TopdownActor.SetActiveShadow(false);
        }
    }

    /// <summary>
    /// Server
    /// </summary>
    public void Appear()
    {
        if (isServer)
        {
            RpcAppearTrigger();
        }
    }

    /// <summary>
    /// Server
    /// </summary>
    public void SetGround()
    {
        if (isServer)
        {
            TopdownRigidbody.SetGravityScale(1);
            TopdownRigidbody.YPosition = 0;
        }
    }

    [ClientRpc]
    public void RpcAppearTrigger()
    {
        appearTrigger.SetValue(true);
    }

    /// <summary>
    /// Server
    /// </summary>
    public void SkipAppear()
    {
        RpcSkipAppear();

        TopdownRigidbody.SetGravityScale(1);
        TopdownRigidbody.YPosition = 0;
    }

    /// <summary>
    /// Client
    /// </summary>
    [ClientRpc]
    public void RpcSkipAppear()
    {
        TopdownActor.SetActiveShadow(true);
        EndAppear();
    }

    public void EndAppear()
    {
        IsAppeared = true;
    }

    /// <summary>
    /// Client-side effects only.
    /// </summary>
    public void AppearShout()
    {
        GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Weak);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0.0625f, 0.0625f), 0.2f);
    }

    #endregion

    #region TrueDie

    /// <summary>
    /// Hook on clients for the true-death phase. Phase 1 only drives the FSM into TRUE_DIE. Phase 2
    /// hides the body, disables the rigidbody, removes the shadow, plays the sound, shake and fx,
    /// and turns on each fragment. Unparenting a fragment keeps its world position and frees it
    /// from this unit's transform.
    /// </summary>
    private void OnTrueDiePhaseChanged(int oldValue, int newValue)
    {
        if (newValue == 2)
        {
            if (TopdownActor.bodyRenderer)
                TopdownActor.bodyRenderer.enabled = false;

            if (TopdownRigidbody)
                TopdownRigidbody.enabled = false;

            TopdownActor.DestoryShadow();

            if (trueDieSound)
            {
                trueDieSound.Play();
            }

            GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0.0625f, 0.0625f), 0.2f);

            if (trueDieFxPrefab)
            {
                SpriteFx.Pool.Spawn(trueDieFxPrefab, transform.position, null).SetBodyYPos(0.5f);
            }

            foreach (var parts in trueDiePartsObject)
            {
                if (parts)
                {
                    parts.gameObject.SetActive(true);
                    parts.transform.SetParent(null);
                }
            }
        }
    }

    #endregion
}
