/*
 * Runs a networked boss unit with five attack patterns (jumping smashes, a fan push, a circle
 * push, dashes and a steering chase) plus a stagger meter. Each pattern entry point acts only on
 * the server. It starts a coroutine kept in curPatternCoroutine and mirrors its phases to clients
 * through ClientRpc calls, which set Trigger fields or SyncVars that the animation transition
 * criteria read. Update carries the per-frame parts on the server: fast moves, jump travel, dash
 * end checks, chase steering and the stagger timers. Every peer also re-aims warnings, places
 * circle push effects and applies the circle push force. Zone crashes stack toward a stagger that
 * calls CancelCurrentAction, which resets all pattern state.
 */
using System.Collections;
using System.Collections.Generic;

using FMOD.Studio;
using FMODUnity;

using UnityEngine;

using Mirror;

/// <summary>
/// Game logic runs where isServer holds, while the Rpc-prefixed methods run on clients and mostly
/// set triggers or play sound, camera and sprite effects.
/// </summary>
public class Unit_DemonBook : UnitAvatar
{
    [Header("Demon Book")]
    public Transform attackPoint;
    /// <summary>
    /// Enabled by HideShadow at the same moment the actor's own shadow is switched off.
    /// </summary>
    public GameObject dieShadow;
    /// <summary>
    /// Second animator for the unlit effect layer; Start gives it transitions that follow the main
    /// animator's state names.
    /// </summary>
    public Animator2D_Basic unlitFxAnimator;

    /// <summary>
    /// The hit volume a pattern currently owns (smash hit, dash collision or chase collision); the
    /// dash end, forced stop, chase end and CancelCurrentAction paths despawn it and null the
    /// field.
    /// </summary>
    private ProjectileBase currentAttack;

    public bool IsAttacking { get; private set; } = false;

    /// <summary>
    /// True only while no pattern holds IsAttacking, the body is on the ground, no fast move is
    /// running and the boss is not staggered.
    /// </summary>
    public bool CanAttack
    {
        get
        {
            bool canAttack = IsAttacking == false;
            canAttack = canAttack && TopdownRigidbody.IsGrounded;
            canAttack = canAttack && isMoving == false;
            canAttack = canAttack && isGroggy == false;
            return canAttack;
        }
    }

    /// <summary>
    /// Reused result buffer for the circle push body query, so Update allocates nothing per frame;
    /// its length of 10 bounds what one query can fill in.
    /// </summary>
    private TopdownRigidbody[] rigidbodies = new TopdownRigidbody[10];

    /// <summary>
    /// Handle of the running pattern coroutine so CancelCurrentAction can stop it; each pattern
    /// start overwrites it.
    /// </summary>
    private Coroutine curPatternCoroutine;

    /// <summary>
    /// Arena object found by OnStartServer; only assigned on the server, and Die and OnStopServer
    /// deactivate its zone through it.
    /// </summary>
    public Environment_Demonbook bossEnvironmentOnServer;
    public UI_SubBar_DemonBook groggyBarPrefab;
    public StudioEventEmitter groggyHitSound;
    public StudioEventEmitter groggyStunSound;
    public GameObject zoneCrashFxPrefab;
    public StudioEventEmitter zoneCrashSoundEvent;
    public EventReference attackSucceededSoundEvent;

    /// <summary>
    /// Stagger flag, synced so clients' animation transitions see it; CrashZone sets it when the
    /// stack fills and the server's groggyTimer clears it.
    /// </summary>
    [SyncVar] public bool isGroggy;
    /// <summary>
    /// Crashes needed to stagger: with 3, the third CrashZone before any stack decays sets
    /// isGroggy.
    /// </summary>
    public int groggyStackCount = 3;
    [SyncVar] public int groggyStackCounter;
    /// <summary>
    /// Length of a stagger; when it elapses Update clears isGroggy and empties the stack in one
    /// step.
    /// </summary>
    public Timer groggyTimer = new Timer(2.0f);
    /// <summary>
    /// Removes one stack each time it elapses while the counter is above zero; CrashZone zeroes its
    /// ratio, so decay restarts after every crash.
    /// </summary>
    public Timer groggyDecreaseTimer = new Timer(10.0f);
    private Trigger groggyTrigger = new Trigger();
    /// <summary>
    /// HUD bar instance made in Start, positioned in LateUpdate and destroyed in OnDestroy.
    /// </summary>
    UI_SubBar_DemonBook groggyBar;

    [Header("Move")]
    public Timer movingTimer = new Timer(2.0f);
    /// <summary>
    /// Cooldown between fast moves: zeroed when a move starts or ends and advanced every frame in
    /// Update; CanFastMove waits on its Check.
    /// </summary>
    public Timer moveDelayTimer = new Timer(1.0f, false, false);
    /// <summary>
    /// Paces silhouette trail spawns; fast moves and dashes share this one timer.
    /// </summary>
    public Timer movingFxTimer = new Timer(0.1f);
    public bool CanFastMove => moveDelayTimer.Check() && isGroggy == false;

    /// <summary>
    /// Destination of the current fast move; Update eases the body toward it on the server.
    /// </summary>
    Vector3 targetMovePoint = Vector3.zero;
    public Material fastMoveMaterial;

    public StudioEventEmitter moveSoundEvent;
    public bool IsMoving => isMoving;
    bool isMoving = false;
    /// <summary>
    /// Callbacks run once when a fast move finishes; Update clears the delegate after invoking it,
    /// and CancelCurrentAction drops it without invoking.
    /// </summary>
    System.Action onMoveEnd;

    [Header("Pattern : Smash")]
    public NewWeaponFireData smashFireData;
    public StudioEventEmitter smashJumpSound;
    /// <summary>
    /// Upward velocity of the first smash jump; each later jump in one pattern loses another 20
    /// percent of it, so 8, 6.4, 4.8 and 3.2 for four jumps.
    /// </summary>
    public float jumpForce = 8.0f;
    /// <summary>
    /// Seconds the forced drop from the hover height should take; SmashCoroutine sets a downward
    /// velocity of current height divided by this.
    /// </summary>
    public float smashDownTime = 0.1f;
    public GameObject lastSmashBulletPrefab;
    public int lastSmashBulletCount = 8;
    /// <summary>
    /// While true, the server's Update carries the boss horizontally toward the jump target;
    /// SmashCoroutine clears it after each landing.
    /// </summary>
    bool isJump = false;
    /// <summary>
    /// Airtime estimate from Jump; SmashCoroutine reuses it for the warning length and the hover
    /// pause.
    /// </summary>
    float jumpTime = 0.0f;
    float jumpMoveSpeed = 0.0f;
    Vector2 jumpDir = Vector2.zero;
    /// <summary>
    /// Rectangle warning from RpcCreateSmashWarning, kept so CancelCurrentAction can despawn it.
    /// </summary>
    UI_AOEWarning_Rectangle curSamshWarning;
    /// <summary>
    /// Set by RpcBeginSmash and read by the IDLE or MOVE to SMASH_BEGIN transitions;
    /// smashFallTigger, set by RpcSmashFall, drives SMASH_BEGIN to SMASH_FALL.
    /// </summary>
    Trigger smashTrigger = new Trigger();
    Trigger smashFallTigger = new Trigger();

    public GameObject pushBulletPrefab;
    public GameObject pushBulletCreatePrefab;
    public StudioEventEmitter pushAttackSound;
    [Header("Pattern : Push")]
    public int pushBulletCount = 3;
    public float pushBulletForce = 7.0f;
    /// <summary>
    /// Fan width input: bullets sit pushAngle / pushBulletCount apart, centred on the aim, so 90
    /// and 3 give offsets of -30, 0 and +30 degrees.
    /// </summary>
    public float pushAngle = 90.0f;
    public float pushRadius = 5.0f;
    public float pushForce = 5.0f;
    /// <summary>
    /// Synced; while true the clients' PUSH_ATTACK state repeats, and PushCoroutine clears it once
    /// enough pushes have fired.
    /// </summary>
    [SyncVar] public bool isPushAttack = false;
    /// <summary>
    /// Set when a direct attack is reported through HandleAttackUnit; it sends PUSH_ATTACK straight
    /// to PUSH_END.
    /// </summary>
    [SyncVar] public bool isPushAttackForceEnd = false;
    public float pushAttackDelay = 0.3f;
    /// <summary>
    /// Pushes fired in the current push pattern; Push increments it on the server and PushCoroutine
    /// resets it.
    /// </summary>
    int pushAttackCount = 0;
    /// <summary>
    /// Live line warnings from PushReady; Update re-aims them each frame and drops those that have
    /// despawned.
    /// </summary>
    List<UI_AOEWarning_RangeAttackLine> curPushWarnings = new List<UI_AOEWarning_RangeAttackLine>();

    /// <summary>
    /// Length of the pushing phase; when it elapses the server moves circlePushState to End, which
    /// CirclePushCoroutine is waiting for.
    /// </summary>
    public Timer circlePushPatternTimer = new Timer(3.0f);
    [Space(5.0f)]
    public float circlePushRadius = 8.0f;
    public float circlePushForce = 3.0f;
    public float circlePushCloseDistance = 2.0f;
    public float circlePushCloseForce = 14.0f;
    public StudioEventEmitter circlePushEventSound;
    ShakeCamera circlePushShake = null;
    /// <summary>
    /// Interval between volleys of four rotating bullets during the pushing phase.
    /// </summary>
    public Timer circlePushBulletTimer = new Timer(1.75f);
    /// <summary>
    /// Pace of the extra aimed shots that only a boss with HasEnhancedMiniBossBonus fires.
    /// </summary>
    public Timer circlePushAimedBulletTimer = new Timer(0.75f);
    public GameObject circlePushBulletPrefab;
    public GameObject circlePushBulletAimedPrefab;
    /// <summary>
    /// Spin of the bullet volley direction in degrees per second; the enhanced boss uses the slower
    /// _Hard value of 75.
    /// </summary>
    public float circlePushBulletAngleSpeed = 120.0f;
    public float circlePushBulletAngleSpeed_Hard = 75.0f;
    bool isCirclePushBullet;
    /// <summary>
    /// +1 or -1, picked at random in StartCirclePush to choose which way the volley direction
    /// spins.
    /// </summary>
    int circlePushBulletAngleDir;
    float circlePushBulletAngle;

    /// <summary>
    /// One effect prefab per sector around the boss; with 8 entries each sector spans 45 degrees,
    /// and the index picks both the prefab and its sector angle.
    /// </summary>
    public GameObject[] circlePushFxPrefabsByDirection = new GameObject[0];
    public Timer circlePushFxTimer = new Timer(0.25f);
    /// <summary>
    /// Circle push phases: Idle, Start (wind-up requested), Pushing (bullets and push force active)
    /// and End (server wrapping up).
    /// </summary>
    public const sbyte CirclePushStateIdle = 0x0;
    public const sbyte CirclePushStateStart = 0x1;
    public const sbyte CirclePushStatePushing = 0x2;
    public const sbyte CirclePushStateEnd = 0x3;
    /// <summary>
    /// Synced phase; on each change the hook turns selected phase changes into animation triggers.
    /// </summary>
    [Header("Pattern : Circle Push")]
    [SyncVar(hook = nameof(HookCirclePushStateChanged))]
    public sbyte circlePushState = CirclePushStateIdle;
    Timer circlePushCheckTimer = new Timer(0.2f);
    Timer circlePushCloseCheckTimer = new Timer(0.2f);
    /// <summary>
    /// Fired by the hook and read by the IDLE or MOVE to CIRCLE_PUSH_BEGIN transitions;
    /// circlePushEndTrigger releases CIRCLE_PUSH_LOOP.
    /// </summary>
    Trigger circlePushTrigger = new Trigger();
    Trigger circlePushEndTrigger = new Trigger();
    /// <summary>
    /// Only two kinds of change fire triggers: leaving Idle for Start or Pushing begins the
    /// animation, and leaving Pushing for End or Idle ends it. A normal run Idle, Start, Pushing,
    /// End, Idle fires begin once (Idle to Start) and end once (Pushing to End); Start to Pushing
    /// and End to Idle fire nothing.
    /// </summary>
    private void HookCirclePushStateChanged(sbyte oldValue, sbyte newValue)
    {
        if (oldValue == CirclePushStateIdle && (newValue == CirclePushStatePushing || newValue == CirclePushStateStart))
        {
            circlePushTrigger.SetValue(true);
        }
        else if(oldValue == CirclePushStatePushing && (newValue == CirclePushStateEnd || newValue == CirclePushStateIdle))
        {
            circlePushEndTrigger.SetValue(true);
        }
    }
    /// <summary>
    /// Raycast buffer for circle push effect placement; only the first hit is read.
    /// </summary>
    RaycastHit2D[] results = new RaycastHit2D[5];

    /// <summary>
    /// Dash hit volume prefab; its GetSize also gives the dash warning's width for a given angle.
    /// </summary>
    public MeleeCollision moveCollisionPrefab;
    [Header("Pattern : Dash")]
    public float dashMoveMinDistance = 3;
    public float dashMoveMaxDistance = 7;
    public float dashReadyMoveMaxDistnace = 1.25f;
    public float dashReadyTimeRatio = 0.9f;
    /// <summary>
    /// Wind-up before each dash; when it elapses Update clears isDashReady, which releases
    /// dashAttackCoroutine.
    /// </summary>
    public Timer dashReadyTimer = new Timer(1.5f);
    bool isDashReady = false;
    /// <summary>
    /// Synced; true from StartDash until the dash ends or is forced to stop, and DASH_ATTACK_LOOP
    /// moves to DASH_ATTACK_END once it clears.
    /// </summary>
    [SyncVar] public bool isDashStart = false;
    /// <summary>
    /// Set by ForceStopDash; sends the dash animation to DASH_ATTACK_END and makes
    /// dashAttackCoroutine wait for landing.
    /// </summary>
    [SyncVar] public bool isForcedStop = false;
    Trigger dashReadyTrigger = new Trigger();
    Trigger dashTrigger = new Trigger();
    /// <summary>
    /// Seconds spent touching a tile wall during a dash; above 0.08 the dash is ended.
    /// </summary>
    float wallHitTimer = 0.0f;
    public bool IsDash => isDashStart;
    Vector3 dashReadyPos = Vector2.zero;
    float dashMoveDistance = 0.0f;
    /// <summary>
    /// Client warning from RpcCreateDashWarning; Update keeps it aimed during the wind-up and drops
    /// the reference after.
    /// </summary>
    UI_AOEWarning_MeleeAttackLine dashWarningInstance;

    [Header("Pattern : Pacman")]
    public Timer packmanMoveTimer = new Timer(5.0f);
    public float packmanMoveSpeed = 5.0f;
    /// <summary>
    /// Steering floor during the chase and the value StartPackmanMove starts from.
    /// </summary>
    public float packmanMoveSteeringMinSpeed = 0.25f;
    public MeleeCollision packmanMoveCollisionPrefab;
    bool isPackmanMove = false;
    Trigger packmanMoveTrigger = new Trigger();
    /// <summary>
    /// Last chase direction, compared with the aim each frame to pick how fast to steer.
    /// </summary>
    Vector2 prevMoveVector = Vector2.zero;
    /// <summary>
    /// Static, so every instance shares this one buffer for the arena search in OnStartServer.
    /// </summary>
    static Collider2D[] environmentSearch = new Collider2D[25];
    /// <summary>
    /// Cached 0.1 second wait reused by PushCoroutine's polling loop instead of allocating one per
    /// poll.
    /// </summary>
    WaitForSeconds wfs = new WaitForSeconds(0.1f);

    protected override void Awake()
    {
        base.Awake();

        // Subscribes so a direct attack can cut the push pattern short; OnDestroy removes the
        // handler.
        OnAttackUnit += HandleAttackUnit;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        OnAttackUnit -= HandleAttackUnit;

        // The bar was instantiated without a parent, so it does not go away with the boss unless
        // destroyed here.
        if (groggyBar != null)
        {
            GameObject.Destroy(groggyBar.gameObject);
            groggyBar = null;
        }
    }

    /// <summary>
    /// Only direct attacks count: clearing isPushAttack makes PushCoroutine stop at its next 0.1
    /// second poll, and isPushAttackForceEnd takes PUSH_ATTACK to PUSH_END at once.
    /// </summary>
    private void HandleAttackUnit(UnitAvatar avatar, DamageInstance instance)
    {
        if (instance.fromType == EDamageFromType.DirectAttack)
        {
            isPushAttack = false;
            isPushAttackForceEnd = true;
        }
    }

    protected override void Start()
    {
        base.Start();

        // Starts empty (0 of 1); LateUpdate corrects it with the real stack counts every frame.
        groggyBar = Object.Instantiate(groggyBarPrefab, transform.position, Quaternion.identity);
        groggyBar.UpdateValue(0, 1);
        groggyBar.gameObject.SetActive(true);

        TopdownRigidbody.hiddenType = TopdownRigidbody.EHiddenType.Ghost;

        // Transitions for the unlit effect animator: it enters PUSH_ATTACK, DASH_ATTACK and
        // DASH_ATTACK_END only once the main animator's CurrentStateName already shows them. It
        // falls back to IDLE on DASH_ATTACK_STUN, IDLE or a stagger, so the effect layer trails
        // the body's states.
        List<FSMTransitionMetadata> curTransitionMetadatas = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "PUSH_ATTACK", new FSMTransitionCriteria(() => { return TopdownActor.animator.CurrentStateName == "PUSH_ATTACK"; })),
            new FSMTransitionMetadata("PUSH_ATTACK", "IDLE", new FSMTransitionCriteria(() => { return TopdownActor.animator.CurrentStateName == "DASH_ATTACK_STUN" || TopdownActor.animator.CurrentStateName == "IDLE"; })),
            new FSMTransitionMetadata("PUSH_ATTACK", "IDLE", new FSMTransitionCriteria(() => { return true; }), true),

            new FSMTransitionMetadata("IDLE", "DASH_ATTACK", new FSMTransitionCriteria(() => { return TopdownActor.animator.CurrentStateName == "DASH_ATTACK"; })),
            new FSMTransitionMetadata("DASH_ATTACK", "IDLE", new FSMTransitionCriteria(() => { return TopdownActor.animator.CurrentStateName == "DASH_ATTACK_STUN" || TopdownActor.animator.CurrentStateName == "IDLE"; })),
            new FSMTransitionMetadata("DASH_ATTACK", "DASH_ATTACK_LOOP", new FSMTransitionCriteria(() => { return TopdownActor.animator.CurrentStateName == "DASH_ATTACK_LOOP"; }), true),
            new FSMTransitionMetadata("DASH_ATTACK_LOOP", "IDLE", new FSMTransitionCriteria(() => { return TopdownActor.animator.CurrentStateName == "DASH_ATTACK_STUN" || TopdownActor.animator.CurrentStateName == "IDLE"; })),
            new FSMTransitionMetadata("DASH_ATTACK_LOOP", "DASH_ATTACK_END", new FSMTransitionCriteria(() => { return TopdownActor.animator.CurrentStateName == "DASH_ATTACK_END"; })),
            new FSMTransitionMetadata("DASH_ATTACK_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true),

            new FSMTransitionMetadata("ANY", "IDLE", new FSMTransitionCriteria(() => { return isGroggy == true; })),
        };

        unlitFxAnimator.SetTransition(curTransitionMetadatas);       
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        // Searches a 10 by 10 box around the boss for arena objects; each one found is activated
        // with 20 percent of standard damage, and the last one found is kept for later
        // deactivation.
        int envCount = BratavexPhysics2D.OverlapBox(transform.position, new Vector2(10.0f, 10.0f), 0.0f, environmentSearch);
        for (int i = 0; i < envCount; i++)
        {
            if (environmentSearch[i] == null)
                continue;

            if (environmentSearch[i].TryGetComponent(out Environment_Demonbook bossEnv))
            {
                bossEnvironmentOnServer = bossEnv;
                bossEnv.ActivateZoneOnServer(this, RequestStandardDamage() * 0.2f);                
            }
        }
    }

    /// <summary>
    /// Deactivates the arena zone here as Die does, so it is not left active when the server stops.
    /// </summary>
    public override void OnStopServer()
    {
        base.OnStopServer();
        if(bossEnvironmentOnServer)
        {
            bossEnvironmentOnServer.DeactivateZoneOnServer();
        }
    }

    /// <summary>
    /// Server entry for a zone crash at pos: sends the material-tuned impact sound and the rotated
    /// impact effect to every client; on a client the call returns at once.
    /// </summary>
    public void CreateCrashEffect(int material,  Vector3 pos, float hitAngle)
    {
        if (isServer == false)
            return;

        RpcCreateCrashEffect(material, pos);
        RpcCreateFx(pos, hitAngle);
    }

    [ClientRpc]
    public void RpcCreateFx(Vector3 pos, float hitAngle)
    {
        if(zoneCrashFxPrefab)
        {
            // Spawned through the effect pool, then turned to the hit angle around the z axis.
            SpriteFx bossShockFx = SpriteFx.Pool.Spawn(zoneCrashFxPrefab, pos, null);
            bossShockFx.SetRotation(new Vector3(0.0f, 0.0f, hitAngle));
        }
    }

    [ClientRpc]
    public void RpcCreateCrashEffect(int material, Vector3 pos)
    {
        if (zoneCrashSoundEvent)
        {
            zoneCrashSoundEvent.transform.position = pos;
            zoneCrashSoundEvent.Play();
        }

        // One-shot pattern: set the body material parameter, place the event in 3D, start it and
        // release the handle so FMOD frees it after playback.
        if(!attackSucceededSoundEvent.IsNull)
        {
            EventInstance sfx = RuntimeManager.CreateInstance(attackSucceededSoundEvent);
            sfx.setParameterByName(BodyMaterialParameterID, material);
            sfx.set3DAttributes(pos.To3DAttributes());
            sfx.start();
            sfx.release();
        }
    }

    public override void Die(int hitLevel, DamageInstance diedFrom)
    {
        base.Die(hitLevel, diedFrom);
        // Clears the stagger so the dead boss leaves the stun state.
        isGroggy = false;

        if (bossEnvironmentOnServer)
        {
            bossEnvironmentOnServer.DeactivateZoneOnServer();
        }
    }
    
    /// <summary>
    /// Runs after movement so the bar follows this frame's position; positive z is added to y, so
    /// position (4, 2, 1.5) puts the bar at (4, 3.5, 0), while negative z adds nothing.
    /// </summary>
    private void LateUpdate()
    {
        if(groggyBar != null)
        {
            groggyBar.UpdateValue(groggyStackCounter, groggyStackCount);
            float h = transform.position.z;
            if(h < 0.0f)
            {
                h = 0.0f;
            }

            var hudPos = new Vector3(transform.position.x, transform.position.y + h, 0);
            groggyBar.transform.position = hudPos;
        }
    }

    protected override void Update()
    {
        base.Update();
        // Advances the fast move cooldown every frame on every peer, moving or not.
        moveDelayTimer.AddTimer(Time.deltaTime);

        // While the dash winds up, the warning is resized and turned toward the current aim each
        // frame; length uses the same rule as StartDash, so an aim 6 away gives 8.5, clamped to 7.
        if (dashWarningInstance != null)
        {
            if (dashWarningInstance.IsSpawned && isDashReady)
            {
                Debug.Log("Dash Warning Update");
                Vector3 dashDir = (Vector3)CurrentLookingPosition - transform.position;
                float angle = BratavexUtility.GetAngleFromVector(dashDir);
                Vector2 dashCastSize = moveCollisionPrefab.GetSize(angle);
                dashCastSize.y = dashDir.magnitude + 2.5f;
                dashCastSize.y = Mathf.Clamp(dashCastSize.y, dashMoveMinDistance, dashMoveMaxDistance);

                dashWarningInstance.SetMatrix(dashCastSize, angle);
                (dashWarningInstance).transform.position = transform.position;
            }
            else
            {
                // Once the warning has despawned or the wind-up ended, only the reference is
                // dropped; nothing is despawned here.
                dashWarningInstance = null;
            }
        }

        // Rebuilds the same fan as PushReady from the current aim so each warning line follows the
        // aim until it despawns.
        if (curPushWarnings.Count > 0)
        {
            Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;
            float bulletAngle = pushAngle / pushBulletCount;

            for (int i = 0; i < curPushWarnings.Count; i++)
            {
                if (curPushWarnings[i].IsSpawned)
                {
                    float angle = bulletAngle * (pushBulletCount - 1) * 0.5f;
                    Vector3 bulletDir = BratavexUtility.GetVector3FromAngle(BratavexUtility.GetAngle(dir) + (-angle + (bulletAngle * i)));
                    Vector3 startPos = transform.position + (bulletDir * 0.25f);
                    Vector3 endPos = transform.position + (bulletDir * pushRadius);

                    curPushWarnings[i].SetFromTo(startPos, endPos);
                }
                else
                {
                    // Stepping i back means the element that slides into slot i is checked in this
                    // same pass.
                    curPushWarnings.RemoveAt(i--);
                }
            }
        }

        if (circlePushState == CirclePushStatePushing)
        {
            if(isServer)
            {
                // The server ends the pushing phase when the pattern timer elapses;
                // CirclePushCoroutine picks up the End state.
                if(circlePushPatternTimer.Update(Time.deltaTime))
                {
                    circlePushState = CirclePushStateEnd;
                }

                if(isCirclePushBullet)
                {
                    // An enhanced boss also fires one aimed bullet at AimedPosition every 0.75
                    // seconds, along a path 5 units long.
                    if(HasEnhancedMiniBossBonus && circlePushAimedBulletTimer.Update(Time.deltaTime))
                    {
                        Vector3 dir = (Vector3)AimedPosition - transform.position;
                        Bullet.Pool.Spawn(circlePushBulletAimedPrefab, transform.position, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 0, 1.0f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, transform.position, transform.position + dir.normalized * 5.0f, null, null, 0.0f, EDamageElementalType.Physical, true);
                    }

                    if(circlePushBulletTimer.Update(Time.deltaTime))
                    {
                        // Four bullets at 90 degree steps from the current volley angle, starting
                        // 0.25 out and aimed at points 5 units away; a volley angle of 10 gives
                        // 10, 100, 190 and 280.
                        for(int i = 0; i < 4; i++)
                        {
                            Vector3 dir = BratavexUtility.GetVector3FromAngle(circlePushBulletAngle + (90.0f * i));
                            Vector3 startPos = transform.position + (dir * 0.25f);
                            Bullet.Pool.Spawn(circlePushBulletPrefab, startPos, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 0, 1.0f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, startPos, startPos + dir * 5.0f, null, null, 0.0f, EDamageElementalType.Physical, true);
                        }
                    }

                    // The volley angle turns every frame, so at 120 degrees per second the 1.75
                    // second interval shifts each volley by 210 degrees, or by 131.25 at the
                    // enhanced 75.
                    if (HasEnhancedMiniBossBonus)
                    {
                        circlePushBulletAngle += circlePushBulletAngleSpeed_Hard * Time.deltaTime * circlePushBulletAngleDir;
                    }
                    else
                    {
                        circlePushBulletAngle += circlePushBulletAngleSpeed * Time.deltaTime * circlePushBulletAngleDir;
                    }
                }
            }            
            
            // Client-only ambient effects; each tick spawns 3 or 4 (the integer Random.Range
            // excludes its upper bound) in random sectors, 180 degrees from the sector angle,
            // jittered by up to 10 degrees.
            if (isClient && circlePushFxPrefabsByDirection != null && circlePushFxPrefabsByDirection.Length > 0)
            {
                float delayAngle = 360.0f / circlePushFxPrefabsByDirection.Length;

                if (circlePushFxTimer.Update(Time.deltaTime))
                {
                    int random = Random.Range(3, 5);
                    for (int i = 0; i < random; i++)
                    {
                        int dirIndex = Random.Range(0, circlePushFxPrefabsByDirection.Length);
                        float curAngle = delayAngle * (dirIndex) + Random.Range(-10.0f, 10.0f) + 180.0f;
                        // Distance is a random point between 1.5 and circlePushRadius minus 3, so
                        // 1.5 to 5 with the default radius of 8.
                        float pos = Mathf.Lerp(1.5f, circlePushRadius - 3.0f, Random.Range(0.0f, 1.0f));
                        Vector3 curPos;

                        // If a tile wall lies within the radius on that ray, an effect farther
                        // than 2.5 is re-rolled between 2.5 and three units short of the wall, and
                        // a nearer one is dropped.
                        if (Physics2D.RaycastNonAlloc(transform.position, BratavexUtility.GetVector2FromAngle(curAngle), results, circlePushRadius, CombatManager.TileLayerMask) > 0)
                        {
                            Vector3 delta = (Vector3)results[0].point - transform.position;
                            if (pos > 2.5f)
                            {
                                pos = Mathf.Lerp(2.5f, delta.magnitude - 3.0f, Random.Range(0.0f, 1.0f));
                            }
                            else
                            {
                                continue;
                            }
                        }
                        curPos = transform.position + BratavexUtility.GetVector3FromAngle(curAngle) * pos;

                        SpriteFx fx = SpriteFx.Pool.Spawn(circlePushFxPrefabsByDirection[dirIndex], curPos);
                    }
                }
            }

            // Runs on every peer: pushes each body this peer has authority over straight away from
            // the boss at circlePushForce, skipping the boss's own body; other bodies are left to
            // their owners.
            int count = TopdownSpatialHash.CircleCastNonAlloc(transform.position, circlePushRadius, rigidbodies);
            for (int i = 0; i < count; i++)
            {
                if (rigidbodies[i] == TopdownRigidbody)
                    continue;

                if (rigidbodies[i].authority == false)
                    continue;

                Vector3 dir = rigidbodies[i].transform.position - transform.position;
                rigidbodies[i].SetExternalForce(dir.normalized * circlePushForce);
            }
        }

        if (isServer)
        {
            if (isGroggy)
            {
                // Stagger ends after groggyTimer; the stack empties with it so the next stagger
                // needs a full set of crashes.
                if (groggyTimer.Update(Time.deltaTime))
                {
                    groggyStackCounter = 0;
                    isGroggy = false;
                }
            }

            if(groggyStackCounter > 0)
            {
                // Decays one stack per elapsed decrease timer, so a stack of 2 left alone drops to
                // 0 after two intervals.
                if(groggyDecreaseTimer.Update(Time.deltaTime))
                {
                    groggyStackCounter = groggyStackCounter - 1;
                }
            }

            if(isMoving)
            {
                var delta = targetMovePoint - transform.position;
                // Trail silhouettes are spawned only while more than 0.5 units remain, so the
                // trail stops shortly before arrival.
                if(delta.magnitude > 0.5f)
                {
                    if(movingFxTimer.Update(Time.deltaTime))
                    {
                        RpcCreateSilFx(true);
                    }
                }

                // Lerp 0.2 toward the target, scaled by 60 times deltaTime: at 60 fps that factor
                // is 1, so a 10 unit gap shrinks to 8, 6.4, 5.12 and so on, easing out.
                var curPos = Vector3.Lerp(transform.position, targetMovePoint, 0.2f);
                TopdownRigidbody.RequestMove((curPos - transform.position) * 60.0f * Time.deltaTime);

                // Ends within 0.1 units or when movingTimer's 2 seconds run out, whichever comes
                // first; restarts the cooldown and runs the callbacks exactly once.
                if (delta.magnitude <= 0.1f || movingTimer.Update(Time.deltaTime))
                {                    
                    isMoving = false;
                    moveDelayTimer.Ratio = 0.0f;
                    onMoveEnd?.Invoke();
                    onMoveEnd = null;
                }
            }

            if(isJump)
            {
                // External force is cleared every jumping frame, leaving only the jump's own
                // horizontal travel of jumpMoveSpeed along jumpDir.
                TopdownRigidbody.SetExternalForce(Vector2.zero);
                TopdownRigidbody.RequestMove(jumpDir * jumpMoveSpeed * Time.deltaTime);
            }

            if (isDashReady)
            {
                // Wind-up ends when dashReadyTimer elapses; this releases dashAttackCoroutine's
                // first wait.
                if (dashReadyTimer.Update(Time.deltaTime))
                {
                    isDashReady = false;
                }
            }

            if (isDashStart)
            {
                // Counts time pressed against a tile wall on any side.
                if (TopdownRigidbody.collisions.collisionLayer == CombatManager.TileLayer)
                {
                    if (TopdownRigidbody.collisions.left || TopdownRigidbody.collisions.right || TopdownRigidbody.collisions.above || TopdownRigidbody.collisions.below)
                    {
                        wallHitTimer += Time.deltaTime;
                    }
                }

                if (movingFxTimer.Update(Time.deltaTime))
                {
                    RpcCreateSilFx(false);
                }
                // The dash ends when GetAttackDashState reports false or after more than 0.08
                // seconds against a wall; its hit volume is removed with it.
                if (GetAttackDashState() == false || wallHitTimer > 0.08f)
                {
                    ResetAttackDash();
                    isDashStart = false;

                    if(currentAttack != null)
                    {
                        currentAttack.Despawn();
                        currentAttack = null;
                    }
                }
            }

            // The chase runs only on the server and only on grounded frames, so the timer pauses
            // while airborne.
            if(isPackmanMove && TopdownRigidbody.IsGrounded)
            {
                if(packmanMoveTimer.Update(Time.deltaTime))
                {
                    RpcTurnoffPackmanMove();
                }

                // Signed gap in degrees between the aim direction and the last move direction.
                float uahAngle = Mathf.DeltaAngle(BratavexUtility.GetAngle((Vector3)AimedPosition - transform.position), BratavexUtility.GetAngle(prevMoveVector));
                float targetSteeringSpeed = 0.0f;
                if (Mathf.Abs(uahAngle) > Mathf.Epsilon)
                {
                    // A wider gap steers faster: 60 degrees clamps to 0.5 and gives 0.625, 120 or
                    // more gives 1, and no gap gives a target of 0.
                    targetSteeringSpeed = Mathf.Lerp(packmanMoveSteeringMinSpeed, 1.0f, Mathf.Clamp(Mathf.Abs(uahAngle) / 120.0f, 0.0f, 1.0f));
                }
                // Steering eases toward its target at 0.75 per second (1 divided by 4/3).
                steeringSpeed = Mathf.MoveTowards(steeringSpeed, targetSteeringSpeed, ( 1.0f / (4.0f / 3.0f)) * Time.deltaTime);

                Vector3 dir = (Vector3)CurrentLookingPosition - transform.position;
                // Moves at a constant packmanMoveSpeed toward CurrentLookingPosition whatever its
                // distance, then stores that direction for the next frame's comparison.
                TopdownRigidbody.RequestMove(packmanMoveSpeed * dir.normalized * Time.deltaTime);
                prevMoveVector = dir.normalized;
            }

        }
    }


    /// <summary>
    /// Client-side cleanup: stops the circle push sound, ends the long camera shake and returns the
    /// unlit effect animator to its entry state.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        if (circlePushEventSound != null)
        {
            circlePushEventSound.Stop();
        }

        if (circlePushShake != null)
        {
            circlePushShake.Deactivate();
            circlePushShake = null;
        }

        unlitFxAnimator.SetEntryState();
    }

    [ClientRpc]
    public void RpcCreateSilFx(bool changeMaterial)
    {
        // Silhouette placed 0.001 units above the body, using its current sprite with the x scale
        // mirrored; a fast move passes true to swap in fastMoveMaterial, while dashes pass false.
        Vector3 silDir = transform.position + Vector3.up * 0.001f;

        SilhouetteFx silFx = SilhouetteFx.Pool.Spawn(silDir);
        Vector3 curScale = transform.localScale;
        curScale.x *= -1.0f;
        silFx.SetSprite(TopdownActor.bodyRenderer.sprite, Color.white, curScale, 0.5f);
        if(changeMaterial)
        {
            silFx.SetMaterial(fastMoveMaterial);
        }
    }

    [ClientRpc]
    public void RpcPlayClosePushRadialDistortion()
    {
        if(GameCamera.Instance != null)
        {
            GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Normal);
        }
    }

    [ClientRpc]
    public void RpcTurnoffPackmanMove()
    {
        // Clearing the flag ends PACKMANMOVE_LOOP and satisfies PackmanMoveCoroutine's second
        // wait.
        isPackmanMove = false;
    }

    /// <summary>
    /// Main animator graph: every pattern's entry state is reachable only from IDLE or MOVE, and
    /// the stun only from IDLE, so one pattern's animation cannot begin inside another's.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> curTransitionMetadatas = base.SetAnimationTransition();

        curTransitionMetadatas.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => { return IsAvailableMoveByInput; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => { return IsAvailableMoveByInput == false; })));

        curTransitionMetadatas.Add(new FSMTransitionMetadata("IDLE", "DASH_ATTACK_STUN", new FSMTransitionCriteria(() => { return isGroggy == true; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("DASH_ATTACK_STUN", "IDLE", new FSMTransitionCriteria(() => { return isGroggy == false; })));

        curTransitionMetadatas.Add(new FSMTransitionMetadata("IDLE", "SMASH_BEGIN", new FSMTransitionCriteria(smashTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("MOVE", "SMASH_BEGIN", new FSMTransitionCriteria(smashTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("SMASH_BEGIN", "SMASH_FALL", new FSMTransitionCriteria(smashFallTigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("SMASH_FALL", "SMASH_END", new FSMTransitionCriteria(() => { return TopdownRigidbody.IsGrounded; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("SMASH_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        curTransitionMetadatas.Add(new FSMTransitionMetadata("IDLE", "PUSH_BEGIN", new FSMTransitionCriteria(() => { return isPushAttack; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("MOVE", "PUSH_BEGIN", new FSMTransitionCriteria(() => { return isPushAttack; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("PUSH_BEGIN", "PUSH_ATTACK", new FSMTransitionCriteria(() => { return true; }), true));
        // A forced end leaves the push loop at once; otherwise PUSH_ATTACK repeats while
        // isPushAttack holds and moves to PUSH_END once both flags are false.
        curTransitionMetadatas.Add(new FSMTransitionMetadata("PUSH_ATTACK", "PUSH_END", new FSMTransitionCriteria(() => { return isPushAttackForceEnd; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("PUSH_ATTACK", "PUSH_END", new FSMTransitionCriteria(() => { return isPushAttack == false && isPushAttackForceEnd == false; }), true));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("PUSH_ATTACK", "PUSH_ATTACK", new FSMTransitionCriteria(() => { return isPushAttack; }), true));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("PUSH_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        curTransitionMetadatas.Add(new FSMTransitionMetadata("IDLE", "CIRCLE_PUSH_BEGIN", new FSMTransitionCriteria(circlePushTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("MOVE", "CIRCLE_PUSH_BEGIN", new FSMTransitionCriteria(circlePushTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("CIRCLE_PUSH_BEGIN", "CIRCLE_PUSH_LOOP", new FSMTransitionCriteria(() => { return true; }), true));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("CIRCLE_PUSH_LOOP", "CIRCLE_PUSH_END", new FSMTransitionCriteria(circlePushEndTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("CIRCLE_PUSH_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        curTransitionMetadatas.Add(new FSMTransitionMetadata("IDLE", "DASH_READY", new FSMTransitionCriteria(dashReadyTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("MOVE", "DASH_READY", new FSMTransitionCriteria(dashReadyTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("DASH_READY", "DASH_LOOP", new FSMTransitionCriteria(() => { return true; }), true));
        // DASH_LOOP holds until RpcStartDash sets dashTrigger; the attack then leaves for
        // DASH_ATTACK_END on a forced stop or when isDashStart clears.
        curTransitionMetadatas.Add(new FSMTransitionMetadata("DASH_LOOP", "DASH_ATTACK", new FSMTransitionCriteria(dashTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("DASH_ATTACK", "DASH_ATTACK_LOOP", new FSMTransitionCriteria(() => { return true; }), true));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("DASH_ATTACK", "DASH_ATTACK_END", new FSMTransitionCriteria(() => { return isForcedStop; })));        
        curTransitionMetadatas.Add(new FSMTransitionMetadata("DASH_ATTACK_LOOP", "DASH_ATTACK_END", new FSMTransitionCriteria(() => { return isForcedStop; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("DASH_ATTACK_LOOP", "DASH_ATTACK_END", new FSMTransitionCriteria(() => { return isDashStart == false; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("DASH_ATTACK_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        curTransitionMetadatas.Add(new FSMTransitionMetadata("IDLE", "PACKMANMOVE_READY", new FSMTransitionCriteria(packmanMoveTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("MOVE", "PACKMANMOVE_READY", new FSMTransitionCriteria(packmanMoveTrigger.IsTriggered)));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("PACKMANMOVE_READY", "PACKMANMOVE_LOOP", new FSMTransitionCriteria(() => { return true; }), true));
        // The chase animation stays in its loop until isPackmanMove goes false.
        curTransitionMetadatas.Add(new FSMTransitionMetadata("PACKMANMOVE_LOOP", "PACKMANMOVE_END", new FSMTransitionCriteria(() => { return isPackmanMove == false; })));
        curTransitionMetadatas.Add(new FSMTransitionMetadata("PACKMANMOVE_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        return curTransitionMetadatas;
    }

    /// <summary>
    /// Resets every pattern's state so any pattern can start fresh; CrashZone also calls it when a
    /// stagger begins, cutting off whatever was running.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();
        isPushAttack = false;
        isPushAttackForceEnd = false;

        isMoving = false;
        onMoveEnd = null;
        // Only the server sends RPCs, so clients skip restoring aim-following here.
        if (isServer)
            RpcSetlookAtAimedDir(true);
        targetMovePoint = Vector3.zero;
        moveDelayTimer.Ratio = 0.0f;

        unlitFxAnimator.SetEntryState();
        // EndAttackAnimation clears IsAttacking, so CanAttack can pass again.
        EndAttackAnimation();
        if (curPatternCoroutine != null)
        {
            // Stops the running pattern coroutine before its hit volumes and warnings are torn
            // down below.
            StopCoroutine(curPatternCoroutine);
        }
        curPatternCoroutine = null;
        if (currentAttack != null)
        {
            currentAttack.Despawn();
            currentAttack = null;
        }
        SetSteeringSpeed(1.0f);
        isForcedStop = false;

        if(curSamshWarning != null)
        {
            curSamshWarning.Despawn();
            curSamshWarning = null;
        }

        isJump = false;
        // Restores normal gravity in case a smash hover zeroed it.
        TopdownRigidbody.SetGravityScale(1.0f);
        smashTrigger.SetValue(false);
        smashFallTigger.SetValue(false);

        // Despawns every push warning before emptying the list.
        foreach(var warning in curPushWarnings)
        {
            warning.Despawn();
        }
        curPushWarnings.Clear();

        circlePushTrigger.SetValue(false);
        circlePushEndTrigger.SetValue(false);
        circlePushState = CirclePushStateIdle;
        isCirclePushBullet = false;
        circlePushBulletTimer.Ratio = 0.0f;

        isDashStart = false;
        isDashReady = false;
        if(dashWarningInstance != null)
        {
            dashWarningInstance.Despawn();
            dashWarningInstance = null;
        }
        dashReadyTrigger.SetValue(false);
        dashTrigger.SetValue(false);
        dashReadyTimer.Ratio = 0;
        dashReadyPos = Vector2.zero;
        dashMoveDistance = 0.0f;
        wallHitTimer = 0.0f;

        packmanMoveTimer.Ratio = 0;
        isPackmanMove = false;
        packmanMoveTrigger.SetValue(false);
        prevMoveVector = Vector2.zero;
    }

    /// <summary>
    /// Begins an eased move to movePos that the server's Update advances: resets both timers and
    /// calls Stop before storing the callback. Callbacks are appended with +=, so a second call
    /// before the first move ends keeps both callbacks.
    /// </summary>
    public void StartFastMove(Vector3 movePos, System.Action onMoveEnd = null)
    {
        isMoving = true;
        targetMovePoint = movePos;
        movingTimer.Ratio = 0.0f;
        moveDelayTimer.Ratio = 0.0f;

        Stop();
        if (onMoveEnd != null)
        {
            this.onMoveEnd += onMoveEnd;
        }

        RpcCreateMoveVisualAndSound();
    }

    [ClientRpc]
    private void RpcCreateMoveVisualAndSound()
    {
        if (moveSoundEvent)
        {
            moveSoundEvent.Play();
        }
    }

    /// <summary>
    /// Marks a pattern as running, which blocks CanAttack, and freezes steering on clients through
    /// SetSteeringSpeed.
    /// </summary>
    public void BeginAttackAnimation()
    {
        IsAttacking = true;
        SetSteeringSpeed(0.0f);
    }

    public void EndAttackAnimation()
    {
        IsAttacking = false;
        SetSteeringSpeed(1.0f);
    }

    public void SmashPattern()
    {
        if (isServer)
        {
            BeginAttackAnimation();
            curPatternCoroutine = StartCoroutine(SmashCoroutine());
        }
    }

    /// <summary>
    /// Jump count is 2, or 3 below half HP, plus 1 for the enhanced boss, so at most 4.
    /// </summary>
    IEnumerator SmashCoroutine()
    {
        int smashCount = HpRatio < 0.5f ? 3 : 2;
        SetSteeringSpeed(3.0f);

        if (HasEnhancedMiniBossBonus)
        {
            smashCount++;
        }

        for (int i = 0; i < smashCount; i++)
        {
            // Target is captured at takeoff so the warning, the travel and the hit all use the
            // same point even if the aim moves.
            Vector3 targetPos = CurrentLookingPosition;
            float curJumpForce = jumpForce - (jumpForce * 0.2f) * i;
            Jump(targetPos, curJumpForce);
            // Waits for the apex (vertical velocity no longer positive) or for a cancel that
            // cleared isJump.
            yield return new WaitUntil(() => isJump == false || TopdownRigidbody.GravityVelocity <= 0.0f);

            RpcCreateSmashWarning(targetPos, jumpTime);

            // Hover: gravity is zeroed, then the pause is half the airtime minus the drop time,
            // 0.32 minus 0.1 gives 0.22 seconds for force 8 at scale 1.
            TopdownRigidbody.SetGravityVelocityAndScale(0.0f, 0.0f);
            yield return new WaitForSeconds(jumpTime * 0.5f - smashDownTime);
            RpcSmashFall();
            // Downward velocity of height over smashDownTime reaches the ground in about that
            // time; a height of 1.2 with 0.1 gives -12, and gravity scale returns to 1.
            TopdownRigidbody.SetGravityVelocityAndScale(-(TopdownRigidbody.YPosition / smashDownTime), 1.0f);
            yield return new WaitForSeconds(smashDownTime);

            yield return new WaitUntil(() => isJump == false || TopdownRigidbody.IsGrounded);
            RpcCreateSmashVisualAndSound();

            // Landing hit at the boss position aimed at the target; the callback stores the
            // created attack in currentAttack so a cancel can despawn it.
            smashFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this,
                                        transform.position,
                                        targetPos, 0.0f,
                                        (idx, createdAttack) => { currentAttack = createdAttack; },
                                        null, 1.0f, null, false, 0.0f, 1.0f, 0);

            // A ring of lastSmashBulletCount bullets evenly spaced from a random start: with 8,
            // bullets sit 45 degrees apart from a start in [0, 45), each aimed 4 to 6 units out.
            float angle = 360.0f / lastSmashBulletCount;
            float randomAngle = Random.Range(0.0f, angle);

            for (int j = 0; j < lastSmashBulletCount; j++)
            {
                Vector3 dir = BratavexUtility.GetVector3FromAngle((randomAngle) + (angle * j));
                Vector3 createPos = transform.position + dir * 0.25f;
                Vector3 targetPos2 = transform.position + dir * (5.0f + Random.Range(-1.0f, 1.0f));
                Bullet.Pool.Spawn(lastSmashBulletPrefab, createPos, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 0, 1.0f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, createPos, targetPos2, null, null, 0.0f, EDamageElementalType.Physical, true);
            }

            // Stops horizontal jump travel before the 0.2 second gap and the next jump.
            isJump = false;
            jumpMoveSpeed = 0.0f;
            jumpDir = Vector2.zero;

            yield return new WaitForSeconds(0.2f);
        }

        EndAttackAnimation();
    }

    [ClientRpc]
    private void RpcCreateSmashVisualAndSound()
    {
        smashFireData.CreateSwingFx(false, transform, transform.position, Vector3.zero, 1.0f, -1, 0.0f);

        if (GameCamera.Instance)
        {
            GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.up * 0.5f,
                                                                time: 0.3f);
        }
    }

    /// <summary>
    /// jumpTime of 2 times force over 25 times gravityScale is the up-and-down time of that launch:
    /// force 8 at scale 1 gives 0.64 seconds. The horizontal gap is spread over that time, so 4
    /// units gives 6.25 units per second, which Update applies while isJump.
    /// </summary>
    public void Jump(Vector3 targetPos, float force)
    {
        if(isServer)
            RpcBeginSmash();
        isJump = true;
        TopdownRigidbody.SetGravityVelocity(force);

        jumpTime = Mathf.Abs(force * 2.0f / (-25 * TopdownRigidbody.gravityScale));
        Vector3 delta = targetPos - transform.position;
        jumpMoveSpeed = delta.magnitude / jumpTime;
        jumpDir = delta.normalized;
    }

    public void LocalBeginSmash()
    {
        smashTrigger.SetValue(true);
    }

    [ClientRpc]
    public void RpcBeginSmash()
    {
        LocalBeginSmash();

        if (smashJumpSound != null)
        {
            smashJumpSound.Play();
        }

        if(GameCamera.Instance)
        {
            GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.up * 0.15f, 
                                                                    time: 0.15f);
        }
    }

    public void LocalSmashFall()
    {
        smashFallTigger.SetValue(true);
    }

    [ClientRpc]
    public void RpcSmashFall()
    {
        LocalSmashFall();
    }

    [ClientRpc]
    public void RpcCreateSmashWarning(Vector3 pos, float time)
    {
        Vector2 curSamshLastSize = smashFireData.GetProjectileSize();
        // Rectangle from the boss to the landing point, sized like the smash projectile and
        // lasting the time passed in, the jump's airtime.
        curSamshWarning = AOEWarningFactory.CreateAoe_Rectangle(transform.position, pos, AOEWarningFactory.HostileWarningColor, curSamshLastSize, time);
    }

    public void PushPattern()
    {
        if (isServer)
        {
            // Raises the synced flag that starts the clients' push animation, and clears any
            // earlier forced end.
            isPushAttack = true;
            isPushAttackForceEnd = false;
            curPatternCoroutine = StartCoroutine(PushCoroutine());
        }
    }

    /// <summary>
    /// Pushes wanted are 3 below half HP, else 2 or 3. The pushes themselves come from Push, which
    /// raises pushAttackCount; this loop polls every 0.1 seconds and clears the flag once the count
    /// is met or the flag was already cleared.
    /// </summary>
    IEnumerator PushCoroutine()
    {
        pushAttackCount = 0;
        int pushCount = HpRatio < 0.5f ? 3 : Random.Range(2, 4);
        while (true)
        {
            yield return wfs;
            if ((isPushAttack == true && pushAttackCount < pushCount) == false)
            {
                isPushAttack = false;
                break;
            }
        }
    }

    /// <summary>
    /// Lowers steering to 0.8 on this peer and, if warnings are visible for this unit or no
    /// CombatManager exists, adds one line warning per fan direction, the same fan Push fires
    /// along.
    /// </summary>
    public void PushReady()
    {
        steeringSpeed = 0.8f;

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this) == true)
        {
            Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;
            float bulletAngle = pushAngle / pushBulletCount;

            float angle = bulletAngle * (pushBulletCount - 1) * 0.5f;
            for (int i = 0; i < pushBulletCount; i++)
            {
                Vector3 bulletDir = BratavexUtility.GetVector3FromAngle(BratavexUtility.GetAngle(dir) + (-angle + (bulletAngle * i)));
                Vector3 startPos = transform.position + (bulletDir * 0.25f);
                Vector3 endPos = transform.position + (bulletDir * pushRadius);

                curPushWarnings.Add(AOEWarningFactory.CreateAoe_RangeAttackLine(startPos, endPos, AOEWarningFactory.HostileWarningColor, 0.6f));
            }
        }
    }

    public void LockStreering()
    {
        // Freezes steering on clients; the call has an effect only on the server.
        SetSteeringSpeed(0.0f);
    }

    /// <summary>
    /// Server-only: counts the push, fires pushBulletCount bullets along the fan, each at half
    /// standard damage and reaching pushRadius, then shows the muzzle effect 0.25 units along the
    /// aim.
    /// </summary>
    public void Push()
    {
        if(isServer)
        {
            pushAttackCount++;

            Vector2 dir = CurrentLookingPosition - (Vector2)transform.position;
            float bulletAngle = pushAngle / pushBulletCount;

            float angle = bulletAngle * (pushBulletCount - 1) * 0.5f;
            for (int i = 0; i < pushBulletCount; i++)
            {
                Vector3 bulletDir = BratavexUtility.GetVector3FromAngle(BratavexUtility.GetAngle(dir) + (-angle + (bulletAngle * i)));
                Vector3 startPos = transform.position + (bulletDir * 0.25f);
                Vector3 endPos = transform.position + (bulletDir * pushRadius);

                Bullet.Pool.Spawn(pushBulletPrefab, startPos, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * 0.5f, 100, pushBulletForce, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, startPos, endPos, null, null, 0.0f, EDamageElementalType.Physical, true);
            }

            RpcCreatePushBulletEffect(transform.position + (Vector3)dir.normalized * 0.25f);
        }
    }

    [ClientRpc]
    public void RpcCreatePushBulletEffect(Vector3 pos)
    {
        SpriteFx.Pool.Spawn(pushBulletCreatePrefab, pos);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, Vector2.down * 0.125f,
                                                            time: 0.2f);

        if (pushAttackSound != null)
        {
            pushAttackSound.Play();
        }
    }

    /// <summary>
    /// Setting Start makes the hook fire the begin trigger; the coroutine then waits for Update to
    /// reach End, and clients start the sound and a long shake.
    /// </summary>
    public void CirclePushPattern()
    {
        if(isServer)
        {
            circlePushState = CirclePushStateStart;
            curPatternCoroutine = StartCoroutine(CirclePushCoroutine());
            RpcStartCirclePush();
        }
    }

    IEnumerator CirclePushCoroutine()
    {
        // Cleanup waits until the pattern timer has moved the state to End.
        yield return new WaitUntil(() => circlePushState == CirclePushStateEnd);

        RpcSetlookAtAimedDir(true);
        RpcEndCirclePush();
        isCirclePushBullet = false;
        // Going from End to Idle fires no trigger in the hook; the end trigger already fired on
        // Pushing to End.
        circlePushState = CirclePushStateIdle;

        // IsAttacking stays set for one more second while the end animation plays.
        yield return new WaitForSeconds(1.0f);

        EndAttackAnimation();
    }

    /// <summary>
    /// Animation event opening the pushing phase: every peer gets a burst of 3 or 4 effects per
    /// sector, jittered up to 15 degrees, and a strong radial distortion. The server then moves to
    /// Pushing, restores steering, stops aim-following and seeds the volley angle at the aim with a
    /// random spin direction.
    /// </summary>
    [AnimatorEvent]
    public void StartCirclePush()
    {
        if (circlePushFxPrefabsByDirection != null && circlePushFxPrefabsByDirection.Length > 0)
        {
            float delayAngle = 360.0f / circlePushFxPrefabsByDirection.Length;

            for (int i = 0; i < circlePushFxPrefabsByDirection.Length; i++)
            {
                int random = Random.Range(3, 5);
                for (int j = 0; j < random; j++)
                {
                    float angle =  delayAngle * (i) + Random.Range(-15.0f, 15.0f) + 180.0f;
                    float pos = Mathf.Lerp(1.5f, circlePushRadius - 3.0f, Random.Range(0.0f, 1.0f));

                    if (Physics2D.RaycastNonAlloc(transform.position, BratavexUtility.GetVector2FromAngle(angle), results, circlePushRadius, CombatManager.TileLayerMask) > 0)
                    {
                        Vector3 delta = (Vector3)results[0].point - transform.position;
                        if (pos > 2.5f)
                        {
                            pos = Mathf.Lerp(2.5f, delta.magnitude - 3.0f, Random.Range(0.0f, 1.0f));
                        }
                        else
                        {
                            continue;
                        }
                    }
                    Vector3 curPos = transform.position + BratavexUtility.GetVector3FromAngle(angle) * pos;
                    SpriteFx fx = SpriteFx.Pool.Spawn(circlePushFxPrefabsByDirection[i], curPos);
                }
            }
        }

        if (GameCamera.Instance != null)
        {
            GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Strong);
        }

        if (isServer)
        {
            circlePushState = CirclePushStatePushing;
            SetSteeringSpeed(1.0f);
            RpcSetlookAtAimedDir(false);

            Vector3 dirToAim = (Vector3)CurrentLookingPosition - transform.position;
            circlePushBulletAngle = BratavexUtility.GetAngleFromVector(dirToAim);
            circlePushBulletAngleDir = Random.Range(0, 2) == 0 ? 1 : -1;

            isCirclePushBullet = true;
            circlePushPatternTimer.SetTimer(0.0f);
        }
    }

    /// <summary>
    /// Replaces any shake left from an earlier circle push with a new continuous one lasting 10
    /// seconds.
    /// </summary>
    [ClientRpc]
    public void RpcStartCirclePush()
    {
        if (circlePushShake != null)
        {
            circlePushShake.Deactivate();
            circlePushShake = null;
        }
        if (circlePushEventSound != null)
        {
            circlePushEventSound.Play();
        }
        if (GameCamera.Instance != null)
        {
            circlePushShake = GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, Vector2.one * 0.07f,
                                                                                    10.0f);
        }
    }

    [ClientRpc]
    public void RpcEndCirclePush()
    {
        if (circlePushShake != null)
        {
            circlePushShake.Deactivate();
            circlePushShake = null;
        }
        if (circlePushEventSound != null)
        {
            circlePushEventSound.Stop();
        }
    }

    public void DashPattern()
    {
        if (isServer)
        {
            curPatternCoroutine = StartCoroutine(dashAttackCoroutine());
        }
    }

    /// <summary>
    /// Dash count is 2, or 3 below half HP; each dash resets its per-dash state, winds up, launches
    /// and waits for its end.
    /// </summary>
    IEnumerator dashAttackCoroutine()
    {
        BeginAttackAnimation();
        SetSteeringSpeed(1.0f);

        int dashCount = HpRatio < 0.5f ? 3 : 2;
        for (int i = 0; i < dashCount; i++)
        {
            isForcedStop = false;

            SetSteeringSpeed(0.0f);
            dashReadyTimer.Ratio = 0;
            dashReadyPos = Vector2.zero;
            dashMoveDistance = 0.0f;
            wallHitTimer = 0.0f;

            // The ready animation is triggered first; setting isDashReady then starts the server's
            // wind-up countdown in Update.
            RpcReadyDash();

            isDashStart = false;
            isDashReady = true;
            dashReadyPos = transform.position;

            Vector3 dir = (Vector3)CurrentLookingPosition - transform.position;
            RpcCreateDashWarning(BratavexUtility.GetAngleFromVector(dir), dir.magnitude);

            yield return new WaitUntil(() => isDashReady == false);

            RpcStartDash();
            // StartDash sets isDashStart; this wait holds until it does.
            yield return new WaitUntil(() => isDashStart == true);

            // Waits for a normal end, when Update clears isDashStart, or for a forced stop; after
            // a forced stop it also waits until the boss lands.
            yield return new WaitUntil(() => isDashStart == false || isForcedStop == true);
            if (isForcedStop == true)
            {
                yield return new WaitUntil(() => isForcedStop == false || TopdownRigidbody.IsGrounded);
                isForcedStop = false;
            }

            // Raises steering to 3 so the boss re-aims quickly; the 0.25 second pause is skipped
            // after the last dash.
            SetSteeringSpeed(3.0f);
            if (i != dashCount - 1)
                yield return new WaitForSeconds(0.25f);

        }

        EndAttackAnimation();
    }

    [ClientRpc]
    public void RpcCreateDashWarning(float dashAngle, float dashDistance)
    {
        // Shown if warnings are visible for this unit or no CombatManager exists; sized like the
        // re-aim in Update and lasting twice the wind-up time.
        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this) == true)
        {
            Vector2 dashCastSize = moveCollisionPrefab.GetSize(dashAngle);
            dashCastSize.y = dashDistance + 2.5f;
            dashCastSize.y = Mathf.Clamp(dashCastSize.y, dashMoveMinDistance, dashMoveMaxDistance);
            dashWarningInstance = AOEWarningFactory.CreateAoe_MeleeAttackLine(transform.position, dashCastSize, dashAngle, dashReadyTimer.time * 2.0f, dashReadyTimer.time, AOEWarningFactory.HostileWarningColor);
        }
    }

    /// <summary>
    /// Distance d is the aim distance plus 2.5, clamped to 3 to 7; slow time t is Remap of d from
    /// 3..10 onto 0.3..0.5. A start speed of 2d over t falls linearly to zero over t covering
    /// exactly d: d 5 and t 0.4 give 25.
    /// </summary>
    public void StartDash()
    {
        isDashStart = true;
        if (isServer == true)
        {
            Vector3 dashDir = (Vector3)CurrentLookingPosition - transform.position;
            dashMoveDistance = Mathf.Clamp(dashDir.magnitude + 2.5f, dashMoveMinDistance, dashMoveMaxDistance);
            float curSlowTime = BratavexUtility.Remap(dashMoveDistance, dashMoveMinDistance, 10.0f, 0.3f, 0.5f);
            float targetSpeed = (2.0f * dashMoveDistance / curSlowTime);
            Vector3 startForce = dashDir.normalized * targetSpeed;
            SetAttackDash(startForce, EAttackDashCurveType.Deceleration, curSlowTime);
            // Spawns the dash hit volume and keeps it in currentAttack so the dash end or a forced
            // stop can despawn it.
            currentAttack = MeleeCollision.Pool.Spawn(moveCollisionPrefab.gameObject, transform.position, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 25, 5, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, transform.position, CurrentLookingPosition, null, null, 0.0f, EDamageElementalType.Physical, true);
        }
    }

    public void LocalReadyDash()
    {
        dashReadyTrigger.SetValue(true);
    }

    [ClientRpc]
    public void RpcReadyDash()
    {
        LocalReadyDash();
    }

    public void LocalStartDash()
    {
        dashTrigger.SetValue(true);
    }

    [ClientRpc]
    public void RpcStartDash()
    {
        LocalStartDash();
    }

    /// <summary>
    /// Despawns the dash hit volume on the server, then sets both flags on this peer; the synced
    /// values reach clients only when set on the server.
    /// </summary>
    public void ForceStopDash()
    {
        if(isServer)
        {
            if (currentAttack != null)
            {
                currentAttack.Despawn();
                currentAttack = null;
            }
        }

        isForcedStop = true;
        isDashStart = false;
    }

    public void PackmanMovePattern()
    {
        // Server starts the wait coroutine; clients get the trigger that starts the chase
        // animation.
        if (isServer == true)
        {
            curPatternCoroutine = StartCoroutine(PackmanMoveCoroutine());
            RpcPackmanMove();
        }
    }

    [ClientRpc]
    public void RpcPackmanMove()
    {
        packmanMoveTrigger.SetValue(true);
    }

    /// <summary>
    /// Waits for StartPackmanMove to set the flag, then for the chase to end, then removes the hit
    /// volume and restores full steering.
    /// </summary>
    IEnumerator PackmanMoveCoroutine()
    {
        yield return new WaitUntil(() => isPackmanMove == true);
        yield return new WaitUntil(() => isPackmanMove == false);

        if(currentAttack != null)
        {
            currentAttack.Despawn();
            currentAttack = null;
        }
        SetSteeringSpeed(1.0f);
    }

    /// <summary>
    /// Only the server sends the value; clients get it through the RPC, and a call made on a client
    /// changes nothing.
    /// </summary>
    public void SetSteeringSpeed(float speed)
    {
        if (isServer == true)
        {
            RpcSetSteeringSpeed(speed);
        }
    }

    [ClientRpc]
    public void RpcSetSteeringSpeed(float speed)
    {
        steeringSpeed = speed;
    }

    [ClientRpc]
    public void RpcSetlookAtAimedDir(bool value)
    {
        lookAtAimedDir = value;
    }

    /// <summary>
    /// Sets the flag and steering on this peer only; the chase itself moves only in the server's
    /// Update.
    /// </summary>
    public void StartPackmanMove()
    {
        isPackmanMove = true;
        steeringSpeed = packmanMoveSteeringMinSpeed;
    }

    /// <summary>
    /// Server-only: replaces the current hit volume with a fresh chase collision, spawned only
    /// while grounded.
    /// </summary>
    public void CreatePackmanAttack()
    {
        if(isServer == false)
            return;

        if(currentAttack != null)
        {
            currentAttack.Despawn();
            currentAttack = null;
        }

        if (TopdownRigidbody.IsGrounded)
        {
            currentAttack = MeleeCollision.Pool.Spawn(packmanMoveCollisionPrefab.gameObject, transform.position, false,
                                EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 25, 5.0f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0.0f, transform.position, CurrentLookingPosition, null, null, 0.0f, EDamageElementalType.Physical, true);
        }
    }

    public void HideShadow()
    {
        TopdownActor.SetActiveShadow(false);
        dieShadow.SetActive(true);
    }

    public void ChangeCorpseLayer()
    {
        TopdownActor.bodyWrapper.sortingLayerName = "Ground";
    }

    /// <summary>
    /// Server-only response to the boss striking the arena zone: any dash is stopped and the stack
    /// grows. Knockback is 0.75 of the hit distance, scaled by 0.75 again below the threshold, so a
    /// distance of 4 gives 2.25, or 3 on the staggering hit. The upward pop of 25 times half a
    /// 0.75..1.25 roll lands between 9.375 and 15.625.
    /// </summary>
    public void CrashZone(Vector2 hitDelta)
    {
        if (isServer)
        {
            if (IsDash)
            {
                ForceStopDash();
            }

            float rand = Random.Range(0.75f, 1.25f);
            float knockbackDist = hitDelta.magnitude * 0.75f;

            // Zeroing the decay timer makes the stack hold for a full interval after each crash.
            groggyDecreaseTimer.Ratio = 0.0f;
            groggyStackCounter = groggyStackCounter + 1;

            if(groggyStackCounter < groggyStackCount)
            {
                knockbackDist *= 0.75f;
            }
            else
            {
                isGroggy = true;
                // A full stack staggers the boss and cancels the running pattern.
                CancelCurrentAction();
            }

            RpcGroggyHit(groggyStackCounter);

            TopdownRigidbody.SetGravityVelocity(Mathf.Abs(-25.0f) * (rand * 0.5f));
            TopdownRigidbody.SetExternalForce(knockbackDist * hitDelta.normalized);

            RpcCreateFx(transform.position, BratavexUtility.GetAngle(hitDelta.normalized));
        }
    }

    /// <summary>
    /// The parameter shadows the field, so the stun sound check uses the count sent with this call.
    /// </summary>
    [ClientRpc]
    public void RpcGroggyHit(int groggyStackCounter)
    {
        if (groggyHitSound != null)
        {
            groggyHitSound.Play();
        }
        if (groggyStackCounter >= groggyStackCount)
        {
            if (groggyStunSound != null)
            {
                groggyStunSound.Play();
            }
        }

        // Shakes the camera toward the looking position for 0.4 seconds on each crash.
        Vector3 knockBackDir = (Vector3)CurrentLookingPosition - transform.position;
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, knockBackDir.normalized * 0.5f,
                                                            time: 0.4f);
    }
}
