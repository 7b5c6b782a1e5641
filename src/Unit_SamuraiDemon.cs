/*
 * Runs a networked boss unit that moves, aims a separate arm object and runs five attack patterns:
 * a grab and combo swing, big lightning strikes, timed waves of rectangular lightning, a thrust
 * followed by bullet volleys, and a jump slam. A server-side entry method such as ComboAttack sets
 * IsAttacking and sends a clip name through RpcPlayAnimation. On every client that RPC sets the
 * Trigger that the animation state machine from SetAnimationTransition reads, and it passes the
 * clip on to the arm. The arm reports its animation events back through OnArmMessageReceived,
 * which only the server acts on; those events drive the warning, damage and coroutine steps.
 * Shared fields such as attackDir, previousTargetPosition and the per-pattern coroutine handles
 * link these steps, and CancelCurrentAction together with OnRpcCancelCurrentAction resets them on
 * the server and on clients.
 */
using FMODUnity;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Per-frame work in Update is split. Aiming, warning tracking, the aura and the death burst run on
/// every instance, while target tracking, movement, jump travel and damage timing run only after
/// the isServer check.
/// </summary>
public class Unit_SamuraiDemon : UnitAvatar
{
    [Header("Samurai Demon")]
    public Timer auraFxTimer = new Timer(0.1f);
    public Color auraColor = Color.black;

    /// <summary>
    /// Fragment objects that stay inactive until the death burst in Update moves them to this
    /// unit's parent and activates them. The list is then cleared, so the release happens once.
    /// </summary>
    public List<Unit_LibraryLivingStatue_Fragment> boneFragments = new List<Unit_LibraryLivingStatue_Fragment>();
    /// <summary>
    /// Set to false on the first grounded frame after death, so the burst, the body hide and the
    /// fragment release run only once.
    /// </summary>
    bool canDieExplosion = true;
    public GameObject dieExplosionFxPrefab;

    [Header("Arm")]
    public SamuraiDemonArm arm;
    /// <summary>
    /// Degrees per second that armAimedAngle may turn in Update through Mathf.MoveTowards.
    /// </summary>
    public float armAimSpeed = 60f;
    /// <summary>
    /// When aiming is off and the arm is more than this many degrees from the resting -90, Update
    /// snaps it back at once instead of rotating. For example, at 120 an angle of 60 (150 away)
    /// snaps, while -20 (70 away) eases back at armAimSpeed.
    /// </summary>
    public float armAimMoveAngleLimit = 120f;
    /// <summary>
    /// Current arm angle, passed to arm.Aim every frame. -90 is the resting angle that Update
    /// returns to when aiming is off.
    /// </summary>
    float armAimedAngle = -90f;
    /// <summary>
    /// Synced from server to clients, so every copy of the arm follows CurrentLookingPosition
    /// between the arm's TurnOnAim and TurnOffAim events.
    /// </summary>
    [SyncVar]
    public bool useLookingPositionForArmAim;

    /// <summary>
    /// Guards BeginAttackAnimation and EndAttackAnimation so that blockMoveByInput goes up and down
    /// only once per attack, which keeps the counter balanced.
    /// </summary>
    bool isAttackingAnimation;

    [Header("Fast Move")]
    public float fastMoveSpeed = 60f;
    /// <summary>
    /// Floor on fast-move speed. It applies only when 0.1 times the remaining distance times
    /// fastMoveSpeed drops below this value.
    /// </summary>
    public float fastMoveMinimumSpeed = 1f;
    /// <summary>
    /// Body radius used by CanMeleeAttackFastMove. Half of it is used for the cast out from the
    /// target, and the full value for the path cast and as clearance from blockers.
    /// </summary>
    public float circleCastRadius = 0.5f;

    [Header("Combo Attack")]
    public float tryGrabDistance = 3f;
    /// <summary>
    /// Radius of the spatial-hash query that RpcPullTarget uses to collect bodies.
    /// </summary>
    public float pullRadius = 5f;
    /// <summary>
    /// Pull force equals distance times (multiplier + Lerp(0, decrease, distance / pullRadius)).
    /// With 1, 1 and radius 5, a body 2.5 away gets 2.5 * 1.5 = 3.75 toward this unit.
    /// </summary>
    public float pullForceMultiplier = 1f;
    public float pullForceDistanceDecrease = 1f;
    /// <summary>
    /// Extra time added both to the turn-swing warning and to the wait in PullTargetCoroutine when
    /// a pull happens.
    /// </summary>
    public float pullEndTime = 1f;
    public Color grabWarningColor = Color.gray;
    public float grabWarningOuterCircleAlpha = 0.5f;
    /// <summary>
    /// CreateComboAttack indexes this with 0, 1 and 2 for the two swings and the last hit, so it
    /// must hold at least three entries.
    /// </summary>
    public NewWeaponFireData[] comboAttackFireDatas = new NewWeaponFireData[0];
    /// <summary>
    /// Distance along attackDir, from the raised body point, at which the first two swings and the
    /// combo warning are placed.
    /// </summary>
    public float comboAttackOffsetDistance = 1.375f;
    public float comboAttackWarningTime = .75f;
    public float comboAttackTurnSwingWarningTime = .75f;
    public float comboAttackTurnSwingDelayTime = .4f;
    public GameObject grabFxPrefab;
    /// <summary>
    /// Each Trigger here is set by RpcPlayAnimation on every client and read by a transition that
    /// leaves IDLE or MOVE or ends a pattern state.
    /// </summary>
    Trigger comboAttackTrigger = new Trigger();
    Trigger comboAttackLastTrigger = new Trigger();

    [Header("Drop Mini Lightning")]
    public float miniLightningDamageRatio = 0.5f;
    /// <summary>
    /// Each qualifying combo swing queues this many strikes. Strike i lands
    /// dropMiniLightningRandomRadius * i away in a random direction from the target's last
    /// position, so the first lands right on it.
    /// </summary>
    public int dropMiniLightningCount = 3;
    public float dropMiniLightningRandomRadius = 1.5f;
    /// <summary>
    /// Strike i shows its warning 0.1 + delay * i seconds after the swing. With 0.3 and three
    /// strikes that is 0.1, 0.4 and 0.7 seconds.
    /// </summary>
    public float dropMiniLightningDelayTime = 0.3f;
    /// <summary>
    /// Warning length. DropMiniLightningData deals the damage once this time plus 0.4 seconds has
    /// run after the warning.
    /// </summary>
    public float dropMiniLightningWarningTime = 0.5f;
    public GameObject dropMiniLightningFxPrefab;
    public EventReference miniLightningSoundEvent;
    /// <summary>
    /// Pending strikes. Only the server advances and prunes them in Update.
    /// </summary>
    List<DropMiniLightningData> dropMiniLightningDataList = new List<DropMiniLightningData>();
    /// <summary>
    /// Client-side warnings, kept so DieClientside can despawn them. Update drops any entry that is
    /// null or no longer spawned.
    /// </summary>
    List<UI_AOEWarning> dropMiniLightningWarningObjects = new List<UI_AOEWarning>();

    [Header("Call Big Lightning")]
    public int bigLightningAttackCount = 3;
    public float bigLightningWarningTime = 1f;
    /// <summary>
    /// Damage tick. Each time it fires in Update, every active strike point runs
    /// CheckBigLightningAttack.
    /// </summary>
    public Timer bigLightningAttackIntervalTimer = new Timer(0.5f);
    public float bigLightningDamageRatio = 0.5f;
    /// <summary>
    /// Lifetime of the active strike points. When it fires, Update ends their fx and clears the
    /// list.
    /// </summary>
    public Timer bigLightningAttackEndTimer = new Timer(10f);
    /// <summary>
    /// Full width and height of the area around worldCenterPosition (raised by the Y offset) where
    /// extra strike points are drawn. Each point falls within half these sizes on each axis.
    /// </summary>
    public Vector2 bigLightningAttackWorldBoundary = new Vector2(20f, 20f);
    public float bigLightningAttackWorldBoundaryYOffset;
    public GameObject bigLightningFxPrefab;
    List<UI_AOEWarning> bigLightningWarningObjects = new List<UI_AOEWarning>();
    /// <summary>
    /// Points chosen by CreateBigLightningWarning and used up by CreateBigLightningCoroutine.
    /// Cancel clears them so stale points are not fired later.
    /// </summary>
    List<Vector2> bigLightningAttackPositions = new List<Vector2>();
    /// <summary>
    /// Server-side points that are currently dealing damage.
    /// </summary>
    List<Vector2> activatedBigLightningAttacks = new List<Vector2>();
    /// <summary>
    /// Client-side magic circle fx for the active points. Ending them sets EndRequest rather than
    /// despawning them directly.
    /// </summary>
    List<SpriteFxAnimation_MagicCircle> activatedBigLightningAttackObjects = new List<SpriteFxAnimation_MagicCircle>();
    public float callBigLightningEndTime = 1f;
    Trigger callBigLightningTrigger = new Trigger();
    Trigger callBigLightningEndTrigger = new Trigger();

    [Header("Call Many Lightning")]
    public float manyLightningAttackDamageRatio = 0.5f;
    /// <summary>
    /// Warning time before each wave's explosions spawn in CreateOrderedExplosion.
    /// </summary>
    public float lightningAreaAttackWarningTime = 1.25f;
    /// <summary>
    /// Delay between waves in CreateManyLightningCoroutine.
    /// </summary>
    public float lightningAreaAttackInterval = 2.0f;
    /// <summary>
    /// Each entry is a group of rects placed relative to worldCenterPosition, with a second list
    /// used on alternate waves. One group is chosen at random per cast.
    /// </summary>
    public List<ManyLightningAttackData> lightningAreaAttackDataList = new List<ManyLightningAttackData>();
    /// <summary>
    /// Prefab carrying a WideAreaExplosion component. One copy is instantiated per box and spawned
    /// on the network.
    /// </summary>
    public GameObject lightningAreaAttackAreaPrefab;
    public float callManyLightningEndTime = 1f;
    Trigger callManyLightningTrigger = new Trigger();
    Trigger callManyLightningEndTrigger = new Trigger();

    [Header("Stinger")]
    public NewWeaponFireData stingerFireData;
    public float stingerWarningTime = 1f;
    /// <summary>
    /// Left and right bullet data, indexed by the arm's fire point index. Each array needs at least
    /// as many entries as arm.GetBulletFirePoints returns.
    /// </summary>
    public NewWeaponFireData[] stingerBullet_L = new NewWeaponFireData[0];
    public NewWeaponFireData[] stingerBullet_R = new NewWeaponFireData[0];
    public float stingerBulletFireIntervalTime = 0.1f;
    /// <summary>
    /// The bullets from fire point i aim stingerBulletTargetOffset + stingerBulletOffset * i along
    /// attackDir. With 5 and 2 that is 5, 7 and 9 units for the first three points.
    /// </summary>
    public float stingerBulletTargetOffset = 5f;
    public float stingerBulletOffset = 2f;
    /// <summary>
    /// Number of fx sprites that RpcCreateStingerFx spaces evenly along the thrust length.
    /// </summary>
    public int stingerFxCount = 15;
    /// <summary>
    /// Pause between the thrust and the first bullets. Zero or less skips the wait.
    /// </summary>
    public float stingerBulletFireWaitTime;
    public GameObject stingerFxPrefab;
    public float stingerEndTime = 1f;
    Trigger stingerTrigger = new Trigger();
    Trigger stingerEndTrigger = new Trigger();

    [Header("Jump Swing")]
    public float jumpVelocity = 8f;
    /// <summary>
    /// Gravity scale while rising. JumpCoroutine also folds it into jumpMoveVelocity, so horizontal
    /// speed grows with it.
    /// </summary>
    public float jumpUpGravityScale = 2;
    /// <summary>
    /// Gravity scale that EndJump sets for the fall after the swing.
    /// </summary>
    public float jumpDownGravityScale = 0.25f;
    /// <summary>
    /// Horizontal per-second movement that Update applies only while airborne during the jump.
    /// </summary>
    Vector2 jumpMoveVelocity = Vector2.zero;
    public float jumpSwingWaitTime = 1f;
    /// <summary>
    /// Size of each slam rectangle. jumpSwingAttackAreaCount of them are rotated 180 / count
    /// degrees apart, so with 2 they cross at right angles.
    /// </summary>
    public Vector2 jumpSwingAttackAreaSize = new Vector2(12f, 1f);
    public int jumpSwingAttackAreaCount = 2;
    public float jumpSwingWarningTime = 1f;
    public GameObject jumpSwingAttackAreaPrefab;
    /// <summary>
    /// Landing point recorded from the target in JumpSwing. Both the warnings and the spawned slam
    /// areas use it.
    /// </summary>
    Vector2 jumpSwingAttackAreaPosition = Vector2.zero;
    float jumpSwingAttackAreaTargetAngle;

    Trigger jumpSwingTrigger = new Trigger();
    Trigger jumpSwingSwingTrigger = new Trigger();

    [Header("Sound")]
    public EventReference fastMoveSoundEvent;
    public EventReference grabSoundEvent;
    public EventReference callBigLightningSoundEvent;
    public EventReference jumpSoundEvent;
    public EventReference jumpSwingSoundEvent;
    public EventReference chargingSoundEvent;
    public EventReference stingerChargingSoundEvent;
    public EventReference stingerFireSoundEvent;

    [Header("Debug")]
    public bool manyLightningAttackGizmos = true;

    public bool IsAttacking { get; private set; }
    public bool IsMoving { get; private set; }
    public bool IsJumping => isJumping;

    Vector2 worldCenterPosition = Vector2.zero; //텔레포트 사용하지 않는 이 유닛을 월드의 중심으로 가정

    /// <summary>
    /// Last position read from currentTargetTransform in the server part of Update. It is kept
    /// after the target is cleared, so later steps still have a point to use.
    /// </summary>
    Vector2 previousTargetPosition = Vector2.zero;
    /// <summary>
    /// Reused result buffers for the pull and damage queries, so those checks do not allocate new
    /// arrays.
    /// </summary>
    TopdownRigidbody[] rigidbodies = new TopdownRigidbody[20];
    Collider2D[] colliders = new Collider2D[20];

    /// <summary>
    /// Shared attack direction. The warnings, ForceAim and the warning-tracking code in Update
    /// write it; the swings, the stinger and their fx read it. CreateComboAttackWarning leaves it
    /// scaled by the dash distance, while the other writes store a unit vector.
    /// </summary>
    Vector2 attackDir = Vector2.zero;

    /// <summary>
    /// Set by each pattern entry except ManyLightningAttack, and cleared in EndAttackAnimation.
    /// </summary>
    Transform currentTargetTransform;
    Coroutine curPatternCoroutine;

    /// <summary>
    /// Server-only setup: subscribes to the arm's events, raises a static counter on
    /// TopdownRigidbody and records the spawn point.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        arm.OnSendBody += OnArmMessageReceived;
        ++TopdownRigidbody.externalForceAirborneControl;
        // The spawn position becomes the fixed origin for the big lightning quadrants and the
        // many-lightning boxes.
        worldCenterPosition = transform.position;
    }

    /// <summary>
    /// Editor view of the ranges: fast-move radius, big lightning area, grab distance, pull radius,
    /// and the boxes of one many-lightning group.
    /// </summary>
    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(transform.position, circleCastRadius);
        Gizmos.color = Color.blue;
        Gizmos.DrawWireCube(transform.position + new Vector3(0, bigLightningAttackWorldBoundaryYOffset), bigLightningAttackWorldBoundary);
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, tryGrabDistance);
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, pullRadius);

        if (manyLightningAttackGizmos && lightningAreaAttackDataList.Count > 0)
        {
            Gizmos.color = Color.cyan;
            // manyLightningAttackGizmosIndex selects which group is drawn, through the Clamp
            // access mode.
            List<Rect> boxs = lightningAreaAttackDataList.SafeRandomAccess(manyLightningAttackGizmosIndex, ArrayExtensions.ERandomAccessType.Clamp).boxs;
            List<Rect> boxsReverse = lightningAreaAttackDataList.SafeRandomAccess(manyLightningAttackGizmosIndex, ArrayExtensions.ERandomAccessType.Clamp).boxsReverse;
            float angle = lightningAreaAttackDataList.SafeRandomAccess(manyLightningAttackGizmosIndex, ArrayExtensions.ERandomAccessType.Clamp).angle;

            foreach (var box in boxs)
            {
                // Boxes are drawn around the current position, which matches worldCenterPosition
                // only while the unit stands at its spawn point.
                Gizmos.DrawWireCube(transform.position + (Vector3)box.center, box.size);
            }

            Gizmos.color = Color.magenta;
            foreach (var box in boxsReverse)
            {
                Gizmos.DrawWireCube(transform.position + (Vector3)box.center, box.size);
            }
        }
    }

    #region Animation

    /// <summary>
    /// Editor field that picks which lightningAreaAttackDataList group OnDrawGizmos shows.
    /// </summary>
    public int manyLightningAttackGizmosIndex;
    /// <summary>
    /// Adds this unit's states on top of the base transitions. IDLE and MOVE switch on
    /// IsAvailableMoveByInput, and each pattern leaves IDLE or MOVE when its start Trigger fires.
    /// Always-true transitions with the final flag set chain one state into the next, such as
    /// COMBOATTACK into COMBOATTACK2. The others wait for an end Trigger set by a later RPC.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var transitions = base.SetAnimationTransition();

        transitions.Add(new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => { return IsAvailableMoveByInput; }), false));
        transitions.Add(new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => { return !IsAvailableMoveByInput; }), false));

        transitions.Add(new FSMTransitionMetadata("MOVE", "COMBOATTACK", new FSMTransitionCriteria(() => { return comboAttackTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("IDLE", "COMBOATTACK", new FSMTransitionCriteria(() => { return comboAttackTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("COMBOATTACK", "COMBOATTACK2", new FSMTransitionCriteria(() => { return true; }), true));
        // COMBOATTACK2 holds until PullTargetCoroutine sends ComboAttack_Last.
        transitions.Add(new FSMTransitionMetadata("COMBOATTACK2", "COMBOATTACKLAST", new FSMTransitionCriteria(() => { return comboAttackLastTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("COMBOATTACKLAST", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "CALLBIGLIGHTNING_BEGIN", new FSMTransitionCriteria(() => { return callBigLightningTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("MOVE", "CALLBIGLIGHTNING_BEGIN", new FSMTransitionCriteria(() => { return callBigLightningTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("CALLBIGLIGHTNING_BEGIN", "CALLBIGLIGHTNING_CYCLE", new FSMTransitionCriteria(() => { return true; }), true));
        transitions.Add(new FSMTransitionMetadata("CALLBIGLIGHTNING_CYCLE", "CALLBIGLIGHTNING_END", new FSMTransitionCriteria(() => { return callBigLightningEndTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("CALLBIGLIGHTNING_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "CALLMANYLIGHTNING_BEGIN", new FSMTransitionCriteria(() => { return callManyLightningTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("MOVE", "CALLMANYLIGHTNING_BEGIN", new FSMTransitionCriteria(() => { return callManyLightningTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("CALLMANYLIGHTNING_BEGIN", "CALLMANYLIGHTNING_CYCLE", new FSMTransitionCriteria(() => { return true; }), true));
        transitions.Add(new FSMTransitionMetadata("CALLMANYLIGHTNING_CYCLE", "CALLMANYLIGHTNING_END", new FSMTransitionCriteria(() => { return callManyLightningEndTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("CALLMANYLIGHTNING_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "STINGER_BEGIN", new FSMTransitionCriteria(() => { return stingerTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("MOVE", "STINGER_BEGIN", new FSMTransitionCriteria(() => { return stingerTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("STINGER_BEGIN", "STINGER_CYCLE", new FSMTransitionCriteria(() => { return true; }), true));
        transitions.Add(new FSMTransitionMetadata("STINGER_CYCLE", "STINGER_END", new FSMTransitionCriteria(() => { return stingerEndTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("STINGER_END", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        transitions.Add(new FSMTransitionMetadata("IDLE", "JUMP_BEGIN", new FSMTransitionCriteria(() => { return jumpSwingTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("MOVE", "JUMP_BEGIN", new FSMTransitionCriteria(() => { return jumpSwingTrigger.IsTriggered(); }), false));
        // The jump stays in JUMP_BEGIN until JumpSwingWaitCoroutine sends JumpAttack_Swing.
        transitions.Add(new FSMTransitionMetadata("JUMP_BEGIN", "JUMP_SWING", new FSMTransitionCriteria(() => { return jumpSwingSwingTrigger.IsTriggered(); }), false));
        transitions.Add(new FSMTransitionMetadata("JUMP_SWING", "IDLE", new FSMTransitionCriteria(() => { return true; }), true));

        return transitions;
    }

    /// <summary>
    /// Runs on every client. It maps a clip name to the Trigger the state machine waits for and
    /// plays the charging sound for the lightning and stinger starts. It passes every name to the
    /// arm, including names that have no case here.
    /// </summary>
    [ClientRpc]
    public void RpcPlayAnimation(string clipName)
    {
        switch (clipName)
        {
            case "ComboAttack":
                comboAttackTrigger.SetValue(true);
                break;
            case "ComboAttack_Last":
                comboAttackLastTrigger.SetValue(true);
                break;
            case "CallBigLightning":
                callBigLightningTrigger.SetValue(true);
                if (!chargingSoundEvent.IsNull)
                    RuntimeManager.PlayOneShot(chargingSoundEvent, transform.position);
                break;
            case "CallBigLightning_End":
                callBigLightningEndTrigger.SetValue(true);
                break;
            case "CallManyLightning":
                callManyLightningTrigger.SetValue(true);
                if (!chargingSoundEvent.IsNull)
                    RuntimeManager.PlayOneShot(chargingSoundEvent, transform.position);
                break;
            case "CallManyLightning_End":
                callManyLightningEndTrigger.SetValue(true);
                break;
            case "Stinger":
                stingerTrigger.SetValue(true);
                if (!stingerChargingSoundEvent.IsNull)
                    RuntimeManager.PlayOneShot(stingerChargingSoundEvent, transform.position);
                break;
            case "Stinger_End":
                stingerEndTrigger.SetValue(true);
                break;
            case "JumpAttack_Begin":
                jumpSwingTrigger.SetValue(true);
                break;
            case "JumpAttack_Swing":
                jumpSwingSwingTrigger.SetValue(true);
                break;
        }
        arm.PlayAnimation(clipName);
    }

    /// <summary>
    /// Dispatcher for the arm's animation events. It is ignored off the server, so damage, random
    /// choices and coroutines run in one place and reach clients only through RPCs.
    /// </summary>
    public void OnArmMessageReceived(string message)
    {
        if (!isServer) return;

        switch (message)
        {
            case "BeginAttackAnimation":
                BeginAttackAnimation();
                break;
            case "EndAttackAnimation":
                EndAttackAnimation();
                break;
            case "TurnOnAim":
                useLookingPositionForArmAim = true;
                break;
            case "TurnOffAim":
                useLookingPositionForArmAim = false;
                break;
            // Snaps the arm to the target's last known spot and sets attackDir to a unit vector
            // toward it, so the next swing uses that direction.
            case "ForceAim":
                ForceAimToPosition(previousTargetPosition);
                attackDir = (previousTargetPosition - (Vector2)transform.position).normalized;
                break;
            // The three combo events map to fire data indices 0, 1 and 2.
            case "CreateAttackCombo":
                CreateComboAttack(0);
                break;
            case "CreateAttackCombo2":
                CreateComboAttack(1);
                break;
            case "CreateAttackComboLast":
                CreateComboAttack(2);
                break;
            case "CreateAttackComboWarning":
                CreateComboAttackWarning();
                break;
            case "CreateGrabWarning":
                CreateGrabWarning();
                break;
            // Ends the grab warning and decides whether a pull will follow.
            case "CheckComboAttackDistance":
                CheckGrabDistance();
                break;
            case "CheckPullTarget":
                CheckPullTarget();
                break;
            case "CreateBigLightningWarning":
                CreateBigLightningWarning();
                break;
            case "CreateBigLightning":
                CreateBigLightning();
                break;
            case "CreateManyLightning":
                CreateManyLightning();
                break;
            case "CreateAttackStinger":
                CreateAttackStinger();
                break;
            case "CreateStingerWarning":
                CreateStingerWarning();
                break;
            case "JumpSwingWait":
                JumpSwingWait();
                break;
            case "CreateAttackJumpSwing":
                CreateJumpSwingAttackArea();
                break;
            case "EndSwing":
                EndJump();
                break;
        }
    }

    /// <summary>
    /// Server-side entry to RpcPlayAnimation. Calls made on a client do nothing.
    /// </summary>
    public void SendAnimationPlayInfo(string clipName)
    {
        if (!isServer) return;
        RpcPlayAnimation(clipName);
    }

    #endregion

    protected override void Update()
    {
        base.Update();

        #region Warning object locate

        // The grab warning follows the body at the same raised 0.3125 point used by the grab and
        // the swings. A despawned object is dropped.
        if (grabWarningObject)
        {
            if (!grabWarningObject.IsSpawned)
                grabWarningObject = null;
            else grabWarningObject.transform.position = transform.position + new Vector3(0, 0.3125f);
        }

        // While the combo warning exists, both it and attackDir track CurrentLookingPosition, so
        // the swing direction keeps following until the warning is gone.
        if (comboAttackWarningObject)
        {
            if (!comboAttackWarningObject.IsSpawned)
                comboAttackWarningObject = null;
            else
            {
                var dir = CurrentLookingPosition - (Vector2)transform.position;
                comboAttackWarningObject.transform.position = transform.position + (Vector3)dir.normalized * comboAttackOffsetDistance;
                comboAttackWarningObject.SetAngle(BratavexUtility.GetAngle(dir));
                attackDir = dir.normalized;
            }
        }

        if (dropMiniLightningWarningObjects.Count > 0)
        {
            dropMiniLightningWarningObjects.RemoveAll((warningObject) => { return warningObject == null || !warningObject.IsSpawned; });
        }

        // Same tracking for the stinger warning, except it is placed at the arm's swing point
        // rather than at an offset from the body.
        if (stingerWarning)
        {
            if (!stingerWarning.IsSpawned)
                stingerWarning = null;
            else
            {
                var dir = CurrentLookingPosition - (Vector2)transform.position;
                stingerWarning.transform.position = arm.GetSwingPointPosition();
                stingerWarning.SetAngle(BratavexUtility.GetAngle(dir));
                attackDir = dir.normalized;
            }
        }

        #endregion

        #region ArmController

        // Aiming on: the arm turns toward the looking position at armAimSpeed degrees per second,
        // with the target angle multiplied by TopdownRigidbody.Direction.
        if (useLookingPositionForArmAim)
        {
            var dir = CurrentLookingPosition - (Vector2)transform.position;
            armAimedAngle = Mathf.MoveTowards(armAimedAngle, BratavexUtility.GetAngle(dir) * TopdownRigidbody.Direction, armAimSpeed * Time.deltaTime);
        }
        else
        {
            // Aiming off: the arm returns toward -90. With defaults, from 0 it turns 60 degrees
            // per second and reaches -90 in 1.5 seconds.
            float defaultAngle = -90f;
            if (Mathf.Abs(armAimedAngle - defaultAngle) > armAimMoveAngleLimit)
            {
                armAimedAngle = defaultAngle;
            }
            else armAimedAngle = Mathf.MoveTowards(armAimedAngle, defaultAngle, armAimSpeed * Time.deltaTime);
        }

        arm.Aim(armAimedAngle);

        #endregion

        #region Aura

        if (!IsDead)
        {
            // Each tick spawns a pooled silhouette copy of the current body sprite in auraColor,
            // with sorting order -5.
            if (auraFxTimer.Update(Time.deltaTime))
            {
                var fx = SilhouetteFx.Pool.Spawn(transform.position + new Vector3(0, TopdownActor.YPos + 0.001f));
                fx.SetSprite(TopdownActor.bodyRenderer.sprite, auraColor, transform.localScale, 0.4f);
                fx.SetSortingOrder(-5);
            }
        }

        #endregion

        // The death burst waits for the first grounded frame after death, so a death mid-jump
        // bursts on landing. It runs on every instance, not only on the server.
        if (IsDead && canDieExplosion && TopdownRigidbody.IsGrounded)
        {
            canDieExplosion = false;
            arm.StopWeapon();
            TopdownActor.InactiveShadow();
            TopdownActor.bodyRenderer.gameObject.SetActive(false);
            SpriteFx.Pool.Spawn(dieExplosionFxPrefab, transform.position);
            if (boneFragments.Count > 0)
            {
                foreach (var fragment in boneFragments.ToArray())
                {
                    if (fragment)
                    {
                        fragment.transform.SetParent(transform.parent);
                        fragment.gameObject.SetActive(true);
                    }
                }
                boneFragments.Clear();
            }
        }

        // Everything below is server-only: target tracking, fast move, jump travel and damage
        // timing.
        if (!isServer) return;

        #region Info

        if (currentTargetTransform)
        {
            previousTargetPosition = currentTargetTransform.position;
        }

        #endregion

        // Each frame the step is 10% of the remaining vector, times fastMoveSpeed, clamped below
        // by the minimum, times deltaTime. At 5 units away the step is 0.5, so the speed is 0.5 *
        // 60 = 30 units per second, about 0.5 units per frame at 60 fps. The move ends within 0.75
        // units of the point.
        if (IsMoving)
        {
            Vector3 dist = curMovePoint - transform.position;
            Vector3 movePoint = Vector3.Lerp(transform.position, curMovePoint, 0.1f);
            Vector3 dir = movePoint - transform.position;
            TopdownRigidbody.RequestMove(dir.normalized * Mathf.Clamp(dir.magnitude * fastMoveSpeed, fastMoveMinimumSpeed, float.MaxValue) * Time.deltaTime);
            if (dist.magnitude <= 0.75f)
                EndFastMove();
        }

        #region Jump 좌표이동

        // Horizontal jump travel is applied only while airborne, and only where this instance has
        // transform authority.
        if (IsJumping)
        {
            if (!TopdownRigidbody.IsGrounded)
            {
                if (transformAuthority)
                {
                    TopdownRigidbody.RequestMove(Time.deltaTime * jumpMoveVelocity);
                }
            }
        }

        #endregion

        #region DropMiniLightning

        // Iterates a copy of the list, then removes strikes that have already dropped.
        if (dropMiniLightningDataList.Count > 0)
        {
            foreach (var data in dropMiniLightningDataList.ToArray())
            {
                if (data != null)
                {
                    data.Update(Time.deltaTime);
                }
            }
            dropMiniLightningDataList.RemoveAll((data) => { return data == null || data.IsDropped; });
        }

        #endregion

        #region Big Lightning

        // Both big-lightning timers tick only while points are active. The interval timer damages
        // all points; the end timer removes the points and their fx.
        if (activatedBigLightningAttacks.Count > 0)
        {
            if (bigLightningAttackIntervalTimer.Update(Time.deltaTime))
            {
                foreach (var attackPos in activatedBigLightningAttacks.ToArray())
                {
                    CheckBigLightningAttack(attackPos);
                }
            }

            if (bigLightningAttackEndTimer.Update(Time.deltaTime))
            {
                RpcClearBigLightningFx();
                activatedBigLightningAttacks.Clear();
            }
        }

        #endregion
    }

    #region Abnormal Cancel

    /// <summary>
    /// Server-side abort of any pattern. It stops every pattern coroutine, ends a fast move without
    /// its callback, resets jump gravity and flags, releases the attack lock and drops queued big
    /// lightning points. Strikes already active, pending mini lightning and spawned explosions are
    /// left to run out.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        useLookingPositionForArmAim = false;
        isPullingTarget = false;

        if (pullTargetCoroutine != null)
        {
            StopCoroutine(pullTargetCoroutine);
            pullTargetCoroutine = null;
        }

        if (createBigLightningCoroutine != null)
        {
            StopCoroutine(createBigLightningCoroutine);
            createBigLightningCoroutine = null;
        }

        if (createManyLightningCoroutine != null)
        {
            StopCoroutine(createManyLightningCoroutine);
            createManyLightningCoroutine = null;
        }

        if (stingerCoroutine != null)
        {
            StopCoroutine(stingerCoroutine);
            stingerCoroutine = null;
        }

        if (jumpSwingWaitCoroutine != null)
        {
            StopCoroutine(jumpSwingWaitCoroutine);
            jumpSwingWaitCoroutine = null;
        }

        if (jumpCoroutine != null)
        {
            StopCoroutine(jumpCoroutine);
            jumpCoroutine = null;
        }

        {
            // Passing true skips onEndFastMove.
            EndFastMove(true);

            // Gravity velocity 0 with scale 1 undoes jump physics whether the unit was rising or
            // held at the apex.
            TopdownRigidbody.SetGravityVelocityAndScale(0, 1);
            jumpPhase = 0;
            isJumping = false;

            IsAttacking = false;
            // Decrements blockMoveByInput only if BeginAttackAnimation had run.
            EndAttackAnimation();

            if (curPatternCoroutine != null)
            {
                StopCoroutine(curPatternCoroutine);
                curPatternCoroutine = null;
            }

            bigLightningAttackPositions.Clear();

            arm.CancelCurrentAction_Server();
        }
    }

    /// <summary>
    /// Client half of the cancel. It clears every start and end Trigger so the state machine cannot
    /// enter a stale pattern, cancels the arm, and despawns the combo, turn-swing, stinger, big
    /// lightning and grab warnings. Mini-lightning warnings are not touched here.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        comboAttackTrigger.SetValue(false);
        comboAttackLastTrigger.SetValue(false);
        callBigLightningTrigger.SetValue(false);
        callBigLightningEndTrigger.SetValue(false);
        callManyLightningTrigger.SetValue(false);
        callManyLightningEndTrigger.SetValue(false);
        stingerTrigger.SetValue(false);
        stingerEndTrigger.SetValue(false);
        jumpSwingTrigger.SetValue(false);
        jumpSwingSwingTrigger.SetValue(false);

        arm.CancelCurrentAction_Client();

        if (comboAttackWarningObject)
        {
            comboAttackWarningObject.Despawn();
            comboAttackWarningObject = null;
        }

        if (comboAttackTurnSwingWarningObject)
        {
            comboAttackTurnSwingWarningObject.Despawn();
            comboAttackTurnSwingWarningObject = null;
        }

        if (stingerWarning)
        {
            stingerWarning.Despawn();
            stingerWarning = null;
        }

        foreach (var bigLight in bigLightningWarningObjects.ToArray())
        {
            bigLight.Despawn();
        }
        bigLightningWarningObjects.Clear();

        if (grabWarningObject)
        {
            grabWarningObject.Despawn();
            grabWarningObject = null;
        }
    }

    #endregion

    /// <summary>
    /// Server-side: drops pending mini lightning and ends active big lightning, so no strike deals
    /// damage after death.
    /// </summary>
    public override void Die(int hitLevel, DamageInstance diedFrom)
    {
        base.Die(hitLevel, diedFrom);

        dropMiniLightningDataList.Clear();

        RpcClearBigLightningFx();
        activatedBigLightningAttacks.Clear();
    }

    /// <summary>
    /// Asks every active magic circle to end, and despawns the grab warning if it is still spawned.
    /// </summary>
    public override void OnStopClient()
    {
        base.OnStopClient();

        foreach (var circle in activatedBigLightningAttackObjects.ToArray())
        {
            circle.EndRequest = true;
        }
        activatedBigLightningAttackObjects.Clear();

        if (grabWarningObject)
        {
            if (grabWarningObject.IsSpawned) grabWarningObject.Despawn();
            grabWarningObject = null;
        }
    }

    /// <summary>
    /// Plays the arm's Die clip and removes mini-lightning warnings. The grab warning is ended
    /// through forceEnd rather than despawned directly.
    /// </summary>
    protected override void DieClientside()
    {
        base.DieClientside();

        arm.PlayAnimation("Die");

        foreach (var warning in dropMiniLightningWarningObjects.ToArray())
        {
            if (warning) warning.Despawn();
        }
        dropMiniLightningWarningObjects.Clear();

        if (grabWarningObject)
        {
            if (grabWarningObject.IsSpawned) grabWarningObject.forceEnd();
            grabWarningObject = null;
        }
    }

    #region Fast Move

    /// <summary>
    /// Destination of the current fast move, read by Update.
    /// </summary>
    Vector3 curMovePoint;
    /// <summary>
    /// Callback run once when a fast move reaches its point. A cancel skips it.
    /// </summary>
    Action onEndFastMove;

    /// <summary>
    /// Server-only. A new request is ignored while a move is in progress, so the first destination
    /// and callback stay in effect.
    /// </summary>
    public void FastMove(Vector3 movePos, Action endAction = null)
    {
        if (!isServer)
            return;
        if (IsMoving)
            return;
        IsMoving = true;
        curMovePoint = movePos;
        onEndFastMove = endAction;

        RpcPlayMoveSound();
    }

    /// <summary>
    /// The callback is cleared on both paths, so it can never fire twice.
    /// </summary>
    public void EndFastMove(bool isCancel = false)
    {
        if (!IsMoving) return;
        if (!isServer)
            return;

        IsMoving = false;

        if (!isCancel)
            onEndFastMove?.Invoke();
        onEndFastMove = null;
    }

    /// <summary>
    /// Finds a point near targetPos to strike from. Key k gives the angle (45 + (|k| - 1) * 5) *
    /// sign(k), so the candidates run from ±45 to ±130 in 5-degree steps. A clear direction is
    /// taken at once. Otherwise the blocked direction whose shortened distance is closest to
    /// attackDistance wins. The method returns false when no direction reached minDistance.
    /// </summary>
    public bool CanMeleeAttackFastMove(Vector2 targetPos, float attackDistance, float minDistance, out Vector2 finalMovePos, out float moveDistance)
    {
        var dir = targetPos - (Vector2)transform.position;

        finalMovePos = targetPos;
        moveDistance = attackDistance;
        List<int> checkAngleList = new List<int>();
        {
            int count = 18;
            for (int i = 1; i <= count; i++)
            {
                checkAngleList.Add(i);
                checkAngleList.Add(-i);
            }
        }
        // The list is shuffled and GetRandom also picks at random, so the order in which
        // directions are tried is random.
        checkAngleList.Shuffle();

        //공격 위치 판단
        Dictionary<int, float> possibleAngleDistancePairs = new Dictionary<int, float>();
        bool findFinalMovePos = false;
        while (checkAngleList.Count > 0)
        {
            int randAngle = checkAngleList.GetRandom();
            int randDir = randAngle > 0 ? 1 : -1;

            moveDistance = attackDistance;
            float angle = (45f + (Mathf.Abs(randAngle) - 1) * 5f) * randDir;
            // Half-radius cast outward from the target along the candidate direction.
            RaycastHit2D hit2D = Physics2D.CircleCast(targetPos, circleCastRadius * 0.5f, BratavexUtility.GetVector2FromAngle(angle), moveDistance, CombatManager.BlockCharacterLayerMask);
            if (hit2D)
            {
                // Stops circleCastRadius short of the hit. A hit at 2.0 with radius 0.5 gives 1.5;
                // any hit under 0.5 gives 0.
                moveDistance = Mathf.Max(0f, hit2D.distance - circleCastRadius);
            }
            else findFinalMovePos = true;

            var newMovePoint = targetPos + BratavexUtility.GetVector2FromAngle(angle) * moveDistance;
            var dirToNewMovePoint = newMovePoint - (Vector2)transform.position;
            // Path check from this unit to the candidate point. A blocked path discards the
            // direction entirely, even if the area around the target was clear.
            RaycastHit2D checkHit2D = Physics2D.CircleCast(transform.position, circleCastRadius, dirToNewMovePoint.normalized, dirToNewMovePoint.magnitude, CombatManager.BlockCharacterLayerMask);
            if (checkHit2D)
            {
                findFinalMovePos = false;
                checkAngleList.Remove(randAngle);
                continue;
            }

            if (findFinalMovePos)
            {
                finalMovePos = newMovePoint;
                break;
            }
            else
            {
                checkAngleList.Remove(randAngle);

                if (moveDistance > 0 && moveDistance >= minDistance)
                {
                    // Each key is removed after one try, so Add never sees a duplicate.
                    possibleAngleDistancePairs.Add(randAngle, moveDistance);
                }
            }
        }


        if (possibleAngleDistancePairs.Count == 0 && !findFinalMovePos) return false;

        if (findFinalMovePos == false && possibleAngleDistancePairs.Count > 0)
        {
            // For example, with attackDistance 3 and candidates of 1.5 and 2.5, 2.5 is nearer, so
            // that direction and distance are used.
            var nearestKey = possibleAngleDistancePairs.OrderBy((x) => Mathf.Abs(x.Value - attackDistance)).First().Key;
            var randDir = nearestKey > 0 ? 1 : -1;
            finalMovePos = targetPos + BratavexUtility.GetVector2FromAngle((45f + (Mathf.Abs(nearestKey) - 1) * 5f) * randDir) * possibleAngleDistancePairs[nearestKey];
        }

        return true;
    }

    [ClientRpc]
    public void RpcPlayMoveSound()
    {
        if (!fastMoveSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(fastMoveSoundEvent, transform.position);
    }

    #endregion
    #region ComboAttack

    /// <summary>
    /// Set by CheckGrabDistance when the target is out of grab range. PullTargetCoroutine reads it
    /// to choose the longer pull sequence.
    /// </summary>
    bool isPullingTarget;
    UI_AOEWarning_SamuraiGrab grabWarningObject;
    UI_AOEWarning_MeleeAttackLine_Center comboAttackWarningObject;
    UI_AOEWarning_Circle comboAttackTurnSwingWarningObject;

    /// <summary>
    /// Pattern entry. It is ignored while another attack runs. It resets the pull flag and starts
    /// the combo clip, whose arm events drive the rest.
    /// </summary>
    public void ComboAttack(Transform targetTransform)
    {
        if (IsAttacking)
            return;

        IsAttacking = true;

        currentTargetTransform = targetTransform;
        isPullingTarget = false;

        SendAnimationPlayInfo("ComboAttack");
    }

    void CreateGrabWarning()
    {
        RpcCreateGrabWarning();
    }

    /// <summary>
    /// Replaces any existing grab warning. A new one is created only when CombatManager is absent
    /// or lets this unit's warnings show.
    /// </summary>
    [ClientRpc]
    public void RpcCreateGrabWarning()
    {
        if (grabWarningObject)
        {
            grabWarningObject.Despawn();
            grabWarningObject = null;
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
            grabWarningObject = AOEWarningFactory.CreateAoe_SamuraiGrab(transform.position + new Vector3(0f, 0.3125f), tryGrabDistance * 2, grabWarningColor, grabWarningOuterCircleAlpha);
    }

    /// <summary>
    /// Distance is measured from the raised body point. With tryGrabDistance 3, a target 4 away
    /// sets isPullingTarget.
    /// </summary>
    void CheckGrabDistance()
    {
        RpcGrabWarningEnd();

        if ((previousTargetPosition - ((Vector2)(transform.position + new Vector3(0f, 0.3125f)))).magnitude > tryGrabDistance)
        {
            isPullingTarget = true;
        }
    }

    /// <summary>
    /// Restarts the pull sequence, stopping any earlier run first.
    /// </summary>
    void CheckPullTarget()
    {
        if (pullTargetCoroutine != null)
        {
            StopCoroutine(pullTargetCoroutine);
            pullTargetCoroutine = null;
        }
        pullTargetCoroutine = StartCoroutine(PullTargetCoroutine());
    }

    Coroutine pullTargetCoroutine;

    /// <summary>
    /// Both branches end by sending ComboAttack_Last. With a pull, the pull fires 0.2 s in and
    /// defaults give 0.2 + 1.95 = 2.15 s before the last hit; without a pull it is 0.75 + 0.4 =
    /// 1.15 s.
    /// </summary>
    IEnumerator PullTargetCoroutine()
    {
        if (isPullingTarget)
        {
            RpcCreateTurnSwingAttackWarning(comboAttackTurnSwingWarningTime + pullEndTime);
            yield return new WaitForSeconds(0.2f);
            RpcPullTarget();
            yield return new WaitForSeconds(pullEndTime + comboAttackTurnSwingWarningTime - 0.2f + comboAttackTurnSwingDelayTime);
        }
        else
        {
            RpcCreateTurnSwingAttackWarning(comboAttackTurnSwingWarningTime);
            yield return new WaitForSeconds(comboAttackTurnSwingWarningTime + comboAttackTurnSwingDelayTime);
        }
        SendAnimationPlayInfo("ComboAttack_Last");
    }

    [ClientRpc]
    public void RpcGrabWarningEnd()
    {
        if (grabWarningObject)
        {
            grabWarningObject.forceEnd();
            grabWarningObject = null;
        }
    }

    /// <summary>
    /// Runs on every client but pulls only bodies this instance has authority over, so each body is
    /// moved by the instance that owns it. Force and strength follow the formula noted on
    /// pullForceMultiplier.
    /// </summary>
    [ClientRpc]
    public void RpcPullTarget()
    {
        GameCamera.Instance.reverseRadialDistortion.PlayReverse(transform, 0.4f);
        if (grabFxPrefab != null)
            SpriteFx.Pool.Spawn(grabFxPrefab, transform.position);
        if (!grabSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(grabSoundEvent, transform.position);

        int length = TopdownSpatialHash.CircleCastNonAlloc(transform.position, pullRadius, rigidbodies);
        for (int i = 0; i < length; ++i)
        {
            if (rigidbodies[i] == TopdownRigidbody)
                continue;
            if (!rigidbodies[i].authority)
                continue;
            Vector3 dist = transform.position - rigidbodies[i].transform.position;
            float magnitude = dist.magnitude;
            float value = magnitude / pullRadius;
            rigidbodies[i].SetPushForce(dist.normalized * magnitude * (pullForceMultiplier + Mathf.Lerp(0f, pullForceDistanceDecrease, value)), 0.125f);
        }
    }

    /// <summary>
    /// Sized for fire data 0: x is the projectile width, and y is the dash distance plus the
    /// projectile length. Nothing happens unless an attack is in progress.
    /// </summary>
    public void CreateComboAttackWarning()
    {
        if (!IsAttacking)
            return;

        Vector2 comboAttackSwingArea = new Vector2(0f, comboAttackFireDatas[0].CalculateAttackDashDistance());
        attackDir = (CurrentLookingPosition - (Vector2)transform.position).normalized * comboAttackSwingArea.y;
        float angle = BratavexUtility.GetAngleFromVector(attackDir);
        var weaponSize = comboAttackFireDatas[0].GetProjectileSize(angle);
        comboAttackSwingArea.x += weaponSize.x;
        comboAttackSwingArea.y += weaponSize.y;

        RpcCreateSwingAttackWarning(attackDir, comboAttackSwingArea);
    }

    /// <summary>
    /// Replaces the previous combo warning. Update then keeps it aimed at CurrentLookingPosition.
    /// </summary>
    [ClientRpc]
    public void RpcCreateSwingAttackWarning(Vector2 attackDir, Vector2 attackArea)
    {
        if (comboAttackWarningObject != null)
        {
            comboAttackWarningObject.Despawn();
            comboAttackWarningObject = null;
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            float angle = BratavexUtility.GetAngleFromVector(attackDir);
            Vector3 sourcePoint = transform.position + new Vector3(0f, 0.3125f);
            comboAttackWarningObject = AOEWarningFactory.CreateAoe_MeleeAttackLine_Center(sourcePoint, attackArea, angle, comboAttackWarningTime, 0.5f, AOEWarningFactory.HostileWarningColor);
        }
    }

    /// <summary>
    /// Circle warning around the raised body point for the last hit, lasting time seconds.
    /// </summary>
    [ClientRpc]
    public void RpcCreateTurnSwingAttackWarning(float time)
    {
        if (comboAttackTurnSwingWarningObject != null)
        {
            comboAttackTurnSwingWarningObject.Despawn();
            comboAttackTurnSwingWarningObject = null;
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            Vector3 sourcePoint = transform.position + new Vector3(0f, 0.3125f);
            comboAttackTurnSwingWarningObject = AOEWarningFactory.CreateAoe_Circle(sourcePoint, sourcePoint, AOEWarningFactory.HostileWarningColor, 0f, time) as UI_AOEWarning_Circle;
            comboAttackTurnSwingWarningObject.SetCustomMode("150x150");
        }
    }

    /// <summary>
    /// Indices 0 and 1 strike at an offset along attackDir; index 2 is centered on the raised body
    /// point. Swings 0 and 1 always queue mini lightning around the target's last position. The
    /// last hit does so only with HasEnhancedMiniBossBonus.
    /// </summary>
    void CreateComboAttack(int index)
    {
        var createPos = transform.position + new Vector3(0f, 0.3125f);
        if (index < 2)
        {
            createPos += (Vector3)attackDir.normalized * comboAttackOffsetDistance;
        }

        RpcCreateComboAttackSwingFx(createPos, index);

        comboAttackFireDatas[index].CreateAttack(
            EDamageFromType.DirectAttack,
            RequestStandardDamage(),
            "BasicAttack",
            false,
            this,
            createPos,
            createPos + (Vector3)attackDir);

        //기믹 : 낙뢰
        if (index < 2 || HasEnhancedMiniBossBonus)
        {
            for (int i = 0; i < dropMiniLightningCount; i++)
            {
                // Strike i lies i * radius from the target in a random direction, so with defaults
                // the three strikes lie 0, 1.5 and 3 units away.
                dropMiniLightningDataList.Add(new DropMiniLightningData(previousTargetPosition + UnityEngine.Random.insideUnitCircle.normalized * dropMiniLightningRandomRadius * i, 
                                                                        0.1f + dropMiniLightningDelayTime * i, 
                                                                        dropMiniLightningWarningTime, 
                                                                        CreateMiniLightningWarning, 
                                                                        CreateMiniLightning));
            }
        }
    }

    [ClientRpc]
    public void RpcCreateComboAttackSwingFx(Vector2 createPos, int index)
    {
        comboAttackFireDatas[index].CreateSwingFx(false, transform, createPos, new Vector3(0, 0, BratavexUtility.GetAngleFromVector(attackDir)));
    }

    /// <summary>
    /// Two-stage timer per strike. After delayTime it calls onDelayEnd, which creates the warning.
    /// After warningTime + 0.4 more it calls onDropEnd, which deals the damage, once, and then
    /// marks itself dropped.
    /// </summary>
    [Serializable]
    class DropMiniLightningData
    {
        public Vector2 position;

        Timer delayTimer;
        Timer dropTimer;

        bool isDropped;
        public bool IsDropped => isDropped;

        Action<Vector2> onDelayEnd;
        Action<Vector2> onDropEnd;

        public DropMiniLightningData(Vector2 position, float delayTime, float warningTime, Action<Vector2> onDelayEnd, Action<Vector2> onDropEnd)
        {
            this.position = position;
            this.delayTimer = new Timer(delayTime, false, false);
            this.dropTimer = new Timer(warningTime + 0.4f, false, false);
            this.onDelayEnd = onDelayEnd;
            this.onDropEnd = onDropEnd;
        }
        public void Update(float deltaTime)
        {
            if (isDropped)
                return;
            if (!delayTimer.Check())
            {
                if (delayTimer.Update(deltaTime))
                    onDelayEnd?.Invoke(position);
            }
            else
            {
                if (dropTimer.Update(deltaTime))
                {
                    isDropped = true;
                    onDropEnd?.Invoke(position);
                }
            }
        }
    }
    /// <summary>
    /// Rect lists in coordinates relative to worldCenterPosition. CreateManyLightningCoroutine
    /// alternates between boxs and boxsReverse from wave to wave.
    /// </summary>
    [Serializable]
    public class ManyLightningAttackData
    {
        public List<Rect> boxs;
        public List<Rect> boxsReverse;
        public float angle;
    }

    void CreateMiniLightningWarning(Vector2 position)
    {
        RpcCreateMiniLightningWarning(position);
    }

    /// <summary>
    /// Stored so DieClientside can remove it.
    /// </summary>
    [ClientRpc]
    public void RpcCreateMiniLightningWarning(Vector2 position)
    {
        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
            dropMiniLightningWarningObjects.Add(AOEWarningFactory.CreateAoe_Ellipse(position, position, AOEWarningFactory.HostileWarningColor, 1.5f, dropMiniLightningWarningTime));
    }

    /// <summary>
    /// Server-side: sends the fx, then damages each hitbox whose transform lies inside an ellipse
    /// around the point with half-width 1.5 and half-height 0.75. That ellipse fits inside the 1.5
    /// circle query.
    /// </summary>
    void CreateMiniLightning(Vector2 position)
    {
        RpcCreateMiniLightningFx(position);

        int length = BratavexPhysics2D.OverlapCircle(position, 1.5f, colliders, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < length; i++)
        {
            var dist = (Vector2)colliders[i].transform.position - position;
            // For example, offset (1, 0.5) gives 1/2.25 + 0.25/0.5625 = 0.44 + 0.44 = 0.89, so it
            // is inside. Offset (0, 1) gives 1.78 and is skipped.
            if (dist.x * dist.x / (1.5f * 1.5f) + dist.y * dist.y / (0.75f * 0.75f) > 1)
                continue;
            if (colliders[i].TryGetComponent(out Hitbox hitbox))
            {
                var behaviour = hitbox.GetCombatBehaviour(0);
                if (behaviour)
                {
                    // Standard damage scaled by miniLightningDamageRatio, with the direction
                    // running from the strike center to the target.
                    var dmgInstance = DamageInstance.GetDamage(
                    this,
                    "BasicAttack",
                    behaviour.transform.position,
                    GetHostileFactionLayers(EDamageFromType.DirectAttack),
                    RequestStandardDamage() * miniLightningDamageRatio,
                    EDamageType.Projectile,
                    EDamageFromType.DirectAttack,
                    ((Vector2)behaviour.transform.position - position).normalized,
                    staggeringLevel: 25);
                    behaviour.ApplyDamage(dmgInstance);
                }
            }
        }
    }

    [ClientRpc]
    public void RpcCreateMiniLightningFx(Vector2 position)
    {
        if (!miniLightningSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(miniLightningSoundEvent, position);
        if (dropMiniLightningFxPrefab != null)
            SpriteFx.Pool.Spawn(dropMiniLightningFxPrefab, position);
    }

    #endregion
    #region Big Lightning

    public void BigLightningAttack(Transform targetTransform)
    {
        if (IsAttacking)
            return;

        IsAttacking = true;
        currentTargetTransform = targetTransform;

        SendAnimationPlayInfo("CallBigLightning");
    }

    /// <summary>
    /// Picks the strike points. The first is the target's last position. Each other point is drawn
    /// in a quadrant of the boundary rectangle, avoiding the target's quadrant and quadrants
    /// already used while any remain. A candidate within 6.25 of an earlier point is redrawn, up to
    /// 50 tries; after that the last candidate is kept anyway.
    /// </summary>
    void CreateBigLightningWarning()
    {
        var dir = previousTargetPosition - (worldCenterPosition + new Vector2(0f, bigLightningAttackWorldBoundaryYOffset));
        int prevQuadrant = -1;

        // Quadrant 0 has x and y both non-negative, 1 is left and up, 2 is left and down, 3 is the
        // rest. Zero counts as positive, so offset (0, -2) falls in quadrant 3.
        if (dir.x >= 0 && dir.y >= 0)
        {
            prevQuadrant = 0;
        }
        else if (dir.x < 0 && dir.y >= 0)
        {
            prevQuadrant = 1;
        }
        else if (dir.x < 0 && dir.y < 0)
        {
            prevQuadrant = 2;
        }
        else
        {
            prevQuadrant = 3;
        }

        List<int> quadrants = new List<int>() { 0, 1, 2, 3 };
        quadrants.Remove(prevQuadrant);

        List<Vector2> checkPos = new List<Vector2>();
        for (int i = 0; i < bigLightningAttackCount; i++)
        {
            Vector2 randomTargetPos;
            if (i == 0)
            {
                randomTargetPos = previousTargetPosition;
            }
            else
            {
                bool isPossiblePos = false;
                int retryCount = 0;
                do
                {
                    // Once every quadrant has been used, any of the four may be picked.
                    int randomQuadrantIndex = quadrants.Count > 0 ? quadrants.GetRandom() : UnityEngine.Random.Range(0, 4);
                    var halfBoundary = bigLightningAttackWorldBoundary * 0.5f;
                    Vector2 posInQuadrant;
                    switch (randomQuadrantIndex)
                    {
                        //0,0 기준 1 사분면
                        case 0:
                            posInQuadrant = new Vector2(UnityEngine.Random.Range(0f, halfBoundary.x), UnityEngine.Random.Range(0f, halfBoundary.y));
                            break;
                        //0,0 기준 2 사분면
                        case 1:
                            posInQuadrant = new Vector2(UnityEngine.Random.Range(-halfBoundary.x, 0f), UnityEngine.Random.Range(0f, halfBoundary.y));
                            break;
                        //0,0 기준 3 사분면
                        case 2:
                            posInQuadrant = new Vector2(UnityEngine.Random.Range(-halfBoundary.x, 0f), UnityEngine.Random.Range(-halfBoundary.y, 0f));
                            break;
                        //0,0 기준 4 사분면
                        default:
                            posInQuadrant = new Vector2(UnityEngine.Random.Range(0f, halfBoundary.x), UnityEngine.Random.Range(-halfBoundary.y, 0f));
                            break;
                    }
                    randomTargetPos = worldCenterPosition + new Vector2(0f, bigLightningAttackWorldBoundaryYOffset) + posInQuadrant;

                    isPossiblePos = true;
                    foreach (var check in checkPos)
                    {
                        // Centers at least 6.25 apart keep two damage areas of radius 3.125 from
                        // overlapping.
                        if (Vector2.Distance(randomTargetPos, check) < 6.25f)
                        {
                            isPossiblePos = false;
                            break;
                        }
                    }
                    retryCount++;
                }
                while (!isPossiblePos && retryCount < 50);

                if (!isPossiblePos)
                {
                    quadrants.Remove(prevQuadrant);
                }
                else if (quadrants.Count > 0)
                {
                    // The candidate's quadrant is measured from worldCenterPosition without the Y
                    // offset and then retired, so later points spread to other quadrants.
                    int currentQuadrantIndex = -1;
                    var dirForQuadrantCheck = randomTargetPos - worldCenterPosition;
                    if (dirForQuadrantCheck.x >= 0 && dirForQuadrantCheck.y >= 0)
                    {
                        currentQuadrantIndex = 0;
                    }
                    else if (dirForQuadrantCheck.x < 0 && dirForQuadrantCheck.y >= 0)
                    {
                        currentQuadrantIndex = 1;
                    }
                    else if (dirForQuadrantCheck.x < 0 && dirForQuadrantCheck.y < 0)
                    {
                        currentQuadrantIndex = 2;
                    }
                    else
                    {
                        currentQuadrantIndex = 3;
                    }
                    quadrants.Remove(currentQuadrantIndex);
                }
            }

            bigLightningAttackPositions.Add(randomTargetPos);
            checkPos.Add(randomTargetPos);
        }


        // The points go to clients for the warnings and stay in bigLightningAttackPositions until
        // CreateBigLightning fires them.
        RpcCreateBigLightningWarning(checkPos.ToArray());
    }

    /// <summary>
    /// Replaces all previous big-lightning warnings with one ellipse per point.
    /// </summary>
    [ClientRpc]
    public void RpcCreateBigLightningWarning(Vector2[] positions)
    {
        foreach (var bigLight in bigLightningWarningObjects.ToArray())
        {
            if (bigLight)
                bigLight.Despawn();
        }
        bigLightningWarningObjects.Clear();

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            foreach (var pos in positions)
            {
                var warning = AOEWarningFactory.CreateAoe_Ellipse(pos, pos, AOEWarningFactory.HostileWarningColor, 6.25f, bigLightningWarningTime);
                if (warning is UI_AOEWarning_Ellipse ellipseWarning)
                {
                    ellipseWarning.SetCustomMode("100");
                }
                bigLightningWarningObjects.Add(warning);
            }
        }
    }

    Coroutine createBigLightningCoroutine;

    /// <summary>
    /// Restarts the firing coroutine, stopping any earlier run first.
    /// </summary>
    void CreateBigLightning()
    {
        if (createBigLightningCoroutine != null)
        {
            StopCoroutine(createBigLightningCoroutine);
            createBigLightningCoroutine = null;
        }
        createBigLightningCoroutine = StartCoroutine(CreateBigLightningCoroutine());
    }

    /// <summary>
    /// Ends any strikes still active, moves the queued points into the active list and sets both
    /// timers' Ratio to 0. After callBigLightningEndTime it sends the end clip. The strikes keep
    /// ticking in Update after the animation ends, every 0.5 s for 10 s with defaults.
    /// </summary>
    IEnumerator CreateBigLightningCoroutine()
    {
        RpcClearBigLightningFx();
        activatedBigLightningAttacks.Clear();

        RpcCreateBigLightningFx(bigLightningAttackPositions.ToArray());

        foreach (var attackPos in bigLightningAttackPositions)
        {
            activatedBigLightningAttacks.Add(attackPos);
        }
        bigLightningAttackPositions.Clear();

        bigLightningAttackEndTimer.Ratio = 0f;
        bigLightningAttackIntervalTimer.Ratio = 0f;

        yield return new WaitForSeconds(callBigLightningEndTime);
        SendAnimationPlayInfo("CallBigLightning_End");
    }

    [ClientRpc]
    public void RpcCreateBigLightningFx(Vector2[] positions)
    {
        foreach (var pos in positions)
        {
            var fx = SpriteFx.Pool.Spawn(bigLightningFxPrefab, pos);
            var circle = fx.GetComponent<SpriteFxAnimation_MagicCircle>();
            activatedBigLightningAttackObjects.Add(circle);
        }

        if (!callBigLightningSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(callBigLightningSoundEvent, transform.position);
    }

    [ClientRpc]
    public void RpcClearBigLightningFx()
    {
        foreach (var circle in activatedBigLightningAttackObjects.ToArray())
        {
            if (circle) circle.EndRequest = true;
        }
        activatedBigLightningAttackObjects.Clear();
    }

    /// <summary>
    /// Same ellipse test as mini lightning at a larger scale: half-width 3.125 and half-height
    /// 1.5625 inside a 3.125 circle. For example, offset (2, 1) gives 4/9.77 + 1/2.44 = 0.41 + 0.41
    /// = 0.82, which is a hit.
    /// </summary>
    public void CheckBigLightningAttack(Vector2 position)
    {
        int length = BratavexPhysics2D.OverlapCircle(position, 6.25f * 0.5f, colliders, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < length; i++)
        {
            var dist = (Vector2)colliders[i].transform.position - position;
            if (dist.x * dist.x / (3.125f * 3.125f) + dist.y * dist.y / (1.5625f * 1.5625f) > 1)
                continue;
            if (colliders[i].TryGetComponent(out Hitbox hitbox))
            {
                var behaviour = hitbox.GetCombatBehaviour(0);
                if (behaviour)
                {
                    var dmgInstance = DamageInstance.GetDamage(
                    this,
                    "BasicAttack",
                    behaviour.transform.position,
                    GetHostileFactionLayers(EDamageFromType.DirectAttack),
                    RequestStandardDamage() * bigLightningDamageRatio,
                    EDamageType.Projectile,
                    EDamageFromType.DirectAttack,
                    ((Vector2)behaviour.transform.position - position).normalized,
                    staggeringLevel: 25);
                    behaviour.ApplyDamage(dmgInstance);
                }
            }
        }
    }

    #endregion

    #region Many Lightning

    /// <summary>
    /// Unlike the other entries, no target is recorded, because the boxes are fixed around
    /// worldCenterPosition.
    /// </summary>
    public void ManyLightningAttack()
    {
        if (IsAttacking)
            return;

        IsAttacking = true;
        SendAnimationPlayInfo("CallManyLightning");
    }

    Coroutine createManyLightningCoroutine;

    void CreateManyLightning()
    {
        if (createManyLightningCoroutine != null)
        {
            StopCoroutine(createManyLightningCoroutine);
            createManyLightningCoroutine = null;
        }
        createManyLightningCoroutine = StartCoroutine(CreateManyLightningCoroutine());
    }

    /// <summary>
    /// Picks one group and a starting list at random. With HasEnhancedMiniBossBonus it runs two
    /// waves, lightningAreaAttackInterval apart, the second using the other list. Each wave runs in
    /// its own coroutine, so stopping this one does not stop a wave already started.
    /// </summary>
    IEnumerator CreateManyLightningCoroutine()
    {
        var groupIndex = UnityEngine.Random.Range(0, lightningAreaAttackDataList.Count);
        var boxDir = UnityEngine.Random.Range(0, 2);

        int waveCount = HasEnhancedMiniBossBonus ? 2 : 1;
        for (int i = 0; i < waveCount; i++)
        {
            var data = lightningAreaAttackDataList[groupIndex];
            var boxes = boxDir == 0 ? data.boxs : data.boxsReverse;

            StartCoroutine(CreateOrderedExplosion(boxes, lightningAreaAttackWarningTime));
            // Flips 0 to 1 or 1 to 0 for the next wave.
            boxDir = (boxDir + 1) % 2;

            yield return new WaitForSeconds(lightningAreaAttackInterval);
        }

        yield return new WaitForSeconds(callManyLightningEndTime);
        SendAnimationPlayInfo("CallManyLightning_End");
    }

    /// <summary>
    /// Converts the rects to world positions around worldCenterPosition and shows warnings for time
    /// seconds. It then spawns one networked explosion per box, and all boxes of the wave are given
    /// one shared target list.
    /// </summary>
    IEnumerator CreateOrderedExplosion(List<Rect> boxList, float time)
    {
        Vector2[] warningPositions = new Vector2[boxList.Count];
        Vector2[] warningSizes = new Vector2[boxList.Count];
        for (int i = 0; i < boxList.Count; i++)
        {
            warningPositions[i] = boxList[i].center + worldCenterPosition;
            warningSizes[i] = boxList[i].size;
        }


        RpcCreateOrderedExplosionWarning(warningPositions, warningSizes, time);

        yield return new WaitForSeconds(time);

        List<CombatBehaviour> sharedTarget = new List<CombatBehaviour>();

        for (int i = 0; i < warningPositions.Length; i++)
        {
            GameObject attackObjectInstance = GameObject.Instantiate(
                lightningAreaAttackAreaPrefab,
                warningPositions[i],
                Quaternion.identity);
            var wideAreaExplosion = attackObjectInstance.GetComponent<WideAreaExplosion>();
            wideAreaExplosion.owner = this;
            wideAreaExplosion.attackFaction = GetHostileFactionLayers(EDamageFromType.DirectAttack);
            wideAreaExplosion.damage = RequestStandardDamage() * manyLightningAttackDamageRatio;
            wideAreaExplosion.size = warningSizes[i];
            wideAreaExplosion.SetSharedTarget(sharedTarget);
            NetworkServer.Spawn(attackObjectInstance);
        }
    }

    [ClientRpc]
    public void RpcCreateOrderedExplosionWarning(Vector2[] pos, Vector2[] size, float time)
    {
        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
            for (int i = 0; i < pos.Length; i++)
            {
                AOEWarningFactory.CreateAoe_Rectangle(pos[i], pos[i], AOEWarningFactory.HostileWarningColor, size[i], time);
            }
    }

    #endregion

    #region Stinger

    public void StingerAttack(Transform targetTransform)
    {
        if (IsAttacking)
            return;
        IsAttacking = true;

        currentTargetTransform = targetTransform;

        SendAnimationPlayInfo("Stinger");
    }

    /// <summary>
    /// Sizes the warning as projectile width by dash distance plus projectile length. It then aims
    /// attackDir at CurrentLookingPosition, and Update keeps both following until the warning ends.
    /// </summary>
    public void CreateStingerWarning()
    {
        if (!IsAttacking)
            return;

        Vector2 stingerWeaponSize = new Vector2(0f, stingerFireData.CalculateAttackDashDistance());
        float angle = BratavexUtility.GetAngleFromVector(attackDir);
        var weaponSize = stingerFireData.GetProjectileSize(angle);
        stingerWeaponSize.x += weaponSize.x;
        stingerWeaponSize.y += weaponSize.y;

        attackDir = (CurrentLookingPosition - (Vector2)transform.position).normalized;

        RpcCreateStingerWarning(attackDir, stingerWeaponSize);
    }

    /// <summary>
    /// Drawn from the arm's swing point, replacing any earlier stinger warning.
    /// </summary>
    [ClientRpc]
    public void RpcCreateStingerWarning(Vector2 attackDir, Vector2 attackArea)
    {
        if (stingerWarning != null)
        {
            stingerWarning.Despawn();
            stingerWarning = null;
        }

        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            float angle = BratavexUtility.GetAngleFromVector(attackDir);
            Vector3 sourcePoint = arm.GetSwingPointPosition();
            stingerWarning = AOEWarningFactory.CreateAoe_MeleeAttackLine(sourcePoint, attackArea, angle, stingerWarningTime, 0.5f, AOEWarningFactory.HostileWarningColor);
        }

    }

    Coroutine stingerCoroutine;
    UI_AOEWarning_MeleeAttackLine stingerWarning;

    /// <summary>
    /// Restarts the stinger sequence, stopping any earlier run first.
    /// </summary>
    void CreateAttackStinger()
    {
        if (stingerCoroutine != null)
        {
            StopCoroutine(stingerCoroutine);
            stingerCoroutine = null;
        }
        stingerCoroutine = StartCoroutine(CreateAttackStingerCoroutine());
    }

    /// <summary>
    /// Fires the thrust from the arm's swing point along attackDir. Then, for each arm fire point
    /// in turn, it fires a left and a right bullet and waits stingerBulletFireIntervalTime. All
    /// bullets share one target list. After stingerEndTime it sends Stinger_End.
    /// </summary>
    IEnumerator CreateAttackStingerCoroutine()
    {
        Vector2 stingerWeaponSize = new Vector2(0f, stingerFireData.CalculateAttackDashDistance());
        float angle = BratavexUtility.GetAngleFromVector(attackDir);
        var weaponSize = stingerFireData.GetProjectileSize(angle);
        stingerWeaponSize.y += weaponSize.y;

        // Only the length (y) is needed for the fx line.
        RpcCreateStingerFx(arm.GetSwingPointPosition(), attackDir, stingerWeaponSize.y);

        stingerFireData.CreateAttack(
            EDamageFromType.DirectAttack,
            RequestStandardDamage(),
            "BasicAttack",
            false,
            this,
            arm.GetSwingPointPosition(),
            arm.GetSwingPointPosition() + (Vector3)attackDir);

        if (stingerBulletFireWaitTime > 0)
        {
            yield return new WaitForSeconds(stingerBulletFireWaitTime);
        }

        List<CombatBehaviour> sharedTarget = new List<CombatBehaviour>();
        var firePoints = arm.GetBulletFirePoints();
        for (int i = 0; i < firePoints.Length; i++)
        {
            var firePoint = firePoints[i];

            for (int j = 0; j < 2; j++)
            {
                NewWeaponFireData fireData = j == 0 ? stingerBullet_L[i] : stingerBullet_R[i];
                fireData.CreateAttack(
                    EDamageFromType.DirectAttack,
                    RequestStandardDamage(),
                    "BasicAttack",
                    false,
                    this,
                    firePoint,
                    firePoint + (Vector3)attackDir * (stingerBulletTargetOffset + stingerBulletOffset * i),
                    0,
                    (int idx, ProjectileBase projectile) => { },
                    sharedTarget);
            }

            if (stingerBulletFireIntervalTime > 0)
            {
                yield return new WaitForSeconds(stingerBulletFireIntervalTime);
            }
        }

        yield return new WaitForSeconds(stingerEndTime);
        SendAnimationPlayInfo("Stinger_End");
    }

    /// <summary>
    /// Spaces the sprites along the thrust. Length 6 with count 15 puts one every 0.4 units, from 0
    /// to 5.6.
    /// </summary>
    [ClientRpc]
    public void RpcCreateStingerFx(Vector2 createPos, Vector2 attackDir, float length)
    {
        for (int i = 0; i < stingerFxCount; i++)
        {
            SpriteFx.Pool.Spawn(stingerFxPrefab, createPos + attackDir.normalized * length / stingerFxCount * i)
                .SetRotation(new Vector3(0, 0, BratavexUtility.GetAngleFromVector(attackDir)));
        }

        if (!stingerFireSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(stingerFireSoundEvent, transform.position);
    }

    #endregion
    #region Jump Swing

    public GameObject jumpUpFxPrefab;
    /// <summary>
    /// 0 while rising or idle, and 1 once JumpCoroutine has held the unit at the apex. EndJump
    /// restores gravity only in phase 1.
    /// </summary>
    float jumpPhase = 0;
    bool isJumping;

    /// <summary>
    /// Pattern entry. It records the target's position as the landing area, jumps toward it and
    /// shows the crossed warnings at once, using the angle from this unit to the target.
    /// </summary>
    public void JumpSwing(Transform targetTransform)
    {
        if (IsAttacking)
            return;
        IsAttacking = true;
        currentTargetTransform = targetTransform;

        SendAnimationPlayInfo("JumpAttack_Begin");

        jumpSwingAttackAreaPosition = targetTransform.position;

        Jump(jumpSwingAttackAreaPosition);

        var dir = targetTransform.position - transform.position;
        jumpSwingAttackAreaTargetAngle = BratavexUtility.GetAngle(dir);

        RpcCreateJumpSwingWarning(jumpSwingAttackAreaPosition, jumpSwingAttackAreaTargetAngle);
    }

    /// <summary>
    /// Ignored mid-jump. Otherwise it plays the jump fx and restarts JumpCoroutine toward
    /// targetPos.
    /// </summary>
    void Jump(Vector2 targetPos)
    {
        if (isJumping) return;

        RpcCreateJumpUpFx();

        if (jumpCoroutine != null)
        {
            StopCoroutine(jumpCoroutine);
            jumpCoroutine = null;
        }
        jumpCoroutine = StartCoroutine(JumpCoroutine(targetPos));
    }

    [ClientRpc]
    public void RpcCreateJumpUpFx()
    {
        if (jumpUpFxPrefab != null)
            SpriteFx.Pool.Spawn(jumpUpFxPrefab, transform.position);
        if (!jumpSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(jumpSoundEvent, transform.position);
    }

    /// <summary>
    /// Called from the arm's EndSwing event. In phase 1 the unit falls with gravity velocity 2 and
    /// jumpDownGravityScale, or with plain gravity when cancelled. It then stops the jump coroutine
    /// and clears the flags.
    /// </summary>
    void EndJump(bool isCancel = false)
    {
        if (!isJumping) return;
        if (jumpPhase == 1)
        {
            if (isCancel)
            {
                TopdownRigidbody.SetGravityVelocityAndScale(0, 1);
            }
            else TopdownRigidbody.SetGravityVelocityAndScale(2, jumpDownGravityScale);
        }

        if (jumpCoroutine != null)
        {
            StopCoroutine(jumpCoroutine);
            jumpCoroutine = null;
        }

        jumpPhase = 0;
        isJumping = false;
    }

    Coroutine jumpCoroutine;

    /// <summary>
    /// Rise phase. Horizontal velocity is twice the offset times the scale, so a target 3 units
    /// right with scale 2 gives 12 units per second. After 0.2 s it waits until gravity velocity is
    /// no longer positive, then holds the unit at the apex and stops horizontal travel.
    /// </summary>
    IEnumerator JumpCoroutine(Vector2 targetPos)
    {
        isJumping = true;

        jumpPhase = 0;

        TopdownRigidbody.SetGravityVelocityAndScale(jumpVelocity, jumpUpGravityScale);
        jumpMoveVelocity = (targetPos - (Vector2)transform.position) * 2 * jumpUpGravityScale;

        yield return new WaitForSeconds(0.2f);
        while (isJumping)
        {
            if (TopdownRigidbody.GravityVelocity > 0)
                yield return null;
            else break;
        }

        // EndJump may have cleared isJumping during the wait; in that case the apex hold is
        // skipped.
        if (!isJumping) yield break;

        TopdownRigidbody.SetGravityVelocityAndScale(0, 0);
        jumpMoveVelocity = Vector2.zero;
        jumpPhase = 1;
    }

    Coroutine jumpSwingWaitCoroutine;

    /// <summary>
    /// Acts only mid-jump. After jumpSwingWaitTime it sends JumpAttack_Swing, which moves the state
    /// machine to JUMP_SWING.
    /// </summary>
    void JumpSwingWait()
    {
        if (!isJumping) return;

        if (jumpSwingWaitCoroutine != null)
        {
            StopCoroutine(jumpSwingWaitCoroutine);
            jumpSwingWaitCoroutine = null;
        }
        jumpSwingWaitCoroutine = StartCoroutine(JumpSwingWaitCoroutine());
    }

    IEnumerator JumpSwingWaitCoroutine()
    {
        yield return new WaitForSeconds(jumpSwingWaitTime);
        SendAnimationPlayInfo("JumpAttack_Swing");
    }

    /// <summary>
    /// Draws the same rotated rectangles that CreateJumpSwingAttackArea spawns, at angle + 180 /
    /// count * i. With count 2 that is angle and angle + 90.
    /// </summary>
    [ClientRpc]
    public void RpcCreateJumpSwingWarning(Vector2 position, float angle)
    {
        if (CombatManager.Instance == null || CombatManager.Instance.CheckAttackWarningVisible(this))
            for (int i = 0; i < jumpSwingAttackAreaCount; i++)
            {
                AOEWarningFactory.CreateAoe_Rectangle(position, position, AOEWarningFactory.HostileWarningColor, jumpSwingAttackAreaSize, jumpSwingWarningTime).SetAngle(angle + 180f / jumpSwingAttackAreaCount * i);
            }
    }

    /// <summary>
    /// Server-side: spawns one networked WideAreaExplosion per rectangle at the recorded landing
    /// point with full standard damage, all sharing one target list. It does nothing if the jump
    /// has already ended.
    /// </summary>
    void CreateJumpSwingAttackArea()
    {
        if (!isJumping) return;

        if (jumpSwingAttackAreaPrefab != null)
        {
            List<CombatBehaviour> sharedTorget = new List<CombatBehaviour>();
            for (int i = 0; i < jumpSwingAttackAreaCount; i++)
            {
                var instance = GameObject.Instantiate(jumpSwingAttackAreaPrefab, jumpSwingAttackAreaPosition, Quaternion.identity);
                var wideAreaExplosion = instance.GetComponent<WideAreaExplosion>();
                wideAreaExplosion.owner = this;
                wideAreaExplosion.attackFaction = GetHostileFactionLayers(EDamageFromType.DirectAttack);
                wideAreaExplosion.damage = RequestStandardDamage();
                wideAreaExplosion.size = jumpSwingAttackAreaSize;
                wideAreaExplosion.SetAngle(jumpSwingAttackAreaTargetAngle + 180f / jumpSwingAttackAreaCount * i);
                wideAreaExplosion.SetSharedTarget(sharedTorget);
                NetworkServer.Spawn(instance);
            }
        }
        if (!jumpSwingSoundEvent.IsNull)
            RuntimeManager.PlayOneShot(jumpSwingSoundEvent, transform.position);
    }

    [ClientRpc]
    public void RpcPlayJumpSwingSound()
    {
        if (jumpSwingAttackAreaPrefab != null)
            SpriteFx.Pool.Spawn(jumpSwingAttackAreaPrefab, jumpSwingAttackAreaPosition);
    }

    #endregion
    #region Begin Animation Timing

    /// <summary>
    /// Locks movement for the attack by setting steeringSpeed to 0 and adding one block on input
    /// movement. Repeated calls are ignored, so the counter rises only once.
    /// </summary>
    public void BeginAttackAnimation()
    {
        if (isAttackingAnimation)
            return;
        isAttackingAnimation = true;
        steeringSpeed = 0;
        ++blockMoveByInput;
    }

    /// <summary>
    /// Undoes BeginAttackAnimation and also clears IsAttacking and the target, which lets the next
    /// pattern entry start. If no attack animation had begun, IsAttacking is not cleared here.
    /// </summary>
    public void EndAttackAnimation()
    {
        if (!isAttackingAnimation)
            return;
        isAttackingAnimation = false;
        steeringSpeed = 1;
        --blockMoveByInput;

        IsAttacking = false;

        currentTargetTransform = null;
    }

    #endregion
}
