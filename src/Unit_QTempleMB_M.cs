/*
 * Runs a networked enemy with three attack patterns: a basic swing, a jump-and-dash slash, and a
 * spinning chase that fires volleys. The server starts a pattern only from the idle state and
 * writes the synced pattern state. The synced state's hook, and two synced flags, feed the
 * animation state machine on clients. Server-side Update advances the jump state machine and the
 * spin's hits, volleys and steering. Animator events then fire attacks, show warnings and end
 * patterns. Cancelling resets the server fields, and the cancel RPC clears triggers, warnings,
 * sound and effects on clients.
 */
using Febucci.UI;
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using FMODUnity;
using Random = UnityEngine.Random;
public class Unit_QTempleMB_M : UnitAvatar
{
    /// <summary>
    /// None means the unit is free for a new pattern. The hook reacts to BasicAttack, Issen and
    /// IssenAttack only. Tornado animation is driven by isTornatoAnimationActive instead.
    /// </summary>
    public enum EPatternState
    {
        None = 0,
        BasicAttack = 1,
        Issen = 2,
        IssenAttack = 3,
        Tornado = 4,
    }

    /// <summary>
    /// Multiplies RequestStandardDamage for the extra projectile that FireBasicAttackAnimation
    /// launches when tornadoVolleyFireData is assigned.
    /// </summary>
    public float basicAttackAirSlashDamageRatio = 0.5f;

    /// <summary>
    /// Written only by server code. On each synced change, the hook raises the animation trigger
    /// matching the new value.
    /// </summary>
    [SyncVar(hook = nameof(HookPatternStateChanged))]
    public EPatternState patternState = default;

    /// <summary>
    /// Raised when a basic attack ends, after the Issen damage is applied, when the tornado
    /// movement ends, and on cancel if a pattern was active.
    /// </summary>
    public System.Action OnPatternEnd;

    public Trigger basicAttackAnimationTrigger = new Trigger();
    [Header("Pattern : Basic Attack")]
    public NewWeaponFireData basicAttackFireData;
    /// <summary>
    /// Kept so a new warning can replace the previous one and a cancel can despawn it.
    /// </summary>
    UI_AOEWarning_MeleeAttackLine_Windmill currentBasicAttackWarning = null;

    [Header("Pattern : Issen")]
    public float issenAttackDistance = 5f;
    public Trigger issenAnimationTrigger = new Trigger();
    public Trigger issenAttackAnimationTrigger = new Trigger();
    public GameObject issenFxPrefab;
    public GameObject issenAttackFxPrefab;
    public Vector2 issenAttackSize = new Vector2(1.5f, 5f);
    /// <summary>
    /// Restarted when the dash is requested and ticked only in the IssenAttack state, so damage
    /// lands this long after that state begins. Its length is also the on-screen duration of the
    /// rectangle warning.
    /// </summary>
    public Timer issenAttackDelayTimer = new Timer(0.5f);

    /// <summary>
    /// Holds the normalized direction from the unit to the target, taken when Issen starts. It is
    /// used for the airborne drift and as the dash direction if the target is gone on landing.
    /// </summary>
    private Vector2 randomIssenJumpDirection = Vector2.zero;
    /// <summary>
    /// Bounds the airborne drift phase of state 0.
    /// </summary>
    private Timer issenJumpTimer = new Timer(0.6f);
    /// <summary>
    /// 0 drifts while rising, 1 waits for landing and dashes, 2 switches to IssenAttack and sends
    /// effects, 3 idles until the pattern state changes.
    /// </summary>
    private int issenJumpState = 0;
    private UnitAvatar issenTarget = null;
    /// <summary>
    /// Start, center and angle are fixed at dash time and read later by DoIssenAttack and the
    /// effect RPCs.
    /// </summary>
    private Vector2 issenAttackStart = Vector2.zero;
    private Vector2 issenAttackCenter = Vector2.zero;
    private float issenAttackAngle = 0f;
    /// <summary>
    /// Set at dash time and cleared when the damage fires, so DoIssenAttack runs once per Issen.
    /// </summary>
    private bool issenAttackPending = false;
    private List<SpriteFxAnimation_MagicCircle> issenFxList = new List<SpriteFxAnimation_MagicCircle>();
    private UI_AOEWarning_Rectangle currentIssenAttackWarning = null;
    /// <summary>
    /// Synced so the client state machine leaves ISSEN_JUMP_CYCLE for ISSEN_JUMP_DOWN once the
    /// server sees the jump start falling.
    /// </summary>
    [SyncVar] public bool isIssenFalling = false;

    /// <summary>
    /// Synced flag for TORNADO_START and TORNADO_END. It clears when the movement timer elapses or
    /// on cancel, ahead of patternState.
    /// </summary>
    [SyncVar] public bool isTornatoAnimationActive = false;
    [Header("Pattern : Tornado")]
    public Vector2 tornadoAttackOffset = new Vector2(0f, 0.5f);
    public float tornadoAttackDamageRatio = 0.5f;
    /// <summary>
    /// Length of the chase. When it elapses, movement and the animation flag both stop, and the
    /// pattern itself ends through EndTornadoMovement.
    /// </summary>
    public Timer tornadoMovementTimer = new Timer(5f);
    /// <summary>
    /// Interval between capsule hit checks while the spin is moving.
    /// </summary>
    public Timer tornadoAttackTimer = new Timer(0.4f);
    public float tornadoMaxMoveSpeed = 6f;
    public float tornadoAcceleration = 8f;
    public Vector2 tornadoAttackSize = new Vector2(2f, 1f);
    public float tornadoWarningTime = 0.6f;
    /// <summary>
    /// Restarted by StartTornadoMovement. Acceleration toward the target is applied only on frames
    /// where its Update reports true.
    /// </summary>
    public Timer tornadoMoveDelayTimer = new Timer(0.5f, false, false);
    private Vector2 tornadoVelocity = Vector2.zero;
    private bool isTornadoMoving = false;
    private UnitAvatar tornadoTarget = null;
    public FMODUnity.StudioEventEmitter tornadoSoundEmitter;

    public Vector2 tornadoVolleySpawnOffset = new Vector2(0f, 1.25f);
    /// <summary>
    /// Directions per volley. Enhanced mode fires all of them at once per set timer. Otherwise one
    /// shot fires per single timer, rotating through the same evenly spaced angles.
    /// </summary>
    public int tornadoVolleyWayCount = 3;
    public float tornadoVolleyDamageRatio = 0.5f;
    public Timer tornadoVolleySetTimer = new Timer(1.2f);
    public Timer tornadoVolleySingleTimer = new Timer(0.5f);
    [Header("Pattern : Tornado (Enhanced Volley)")]
    public NewWeaponFireData tornadoVolleyFireData;
    /// <summary>
    /// Chosen on each Tornado call and read by Update to pick the volley mode.
    /// </summary>
    private bool tornadoEnhancedOnServer = false;
    private float tornadoVolleyBaseAngle = 0f;
    private int tornadoVolleyShotIndex = 0;
    /// <summary>
    /// Recently hit targets with their age. Entries older than one second are dropped each server
    /// frame. With the 0.4 s check interval, a target hit at 0.0 is skipped at 0.4 and 0.8 and can
    /// be hit again at 1.2.
    /// </summary>
    public List<Attacked> attackedList = new List<Attacked>();
    /// <summary>
    /// Shared non-allocating result buffer for the overlap queries. It holds at most ten colliders
    /// per query and is read right after each query.
    /// </summary>
    private static readonly Collider2D[] cachedColliders = new Collider2D[10];

    public class Attacked
    {
        public float timer = 0f;
        public CombatBehaviour combatBehaviour;
    }

    /// <summary>
    /// Draws the same horizontal capsule the spin's hit check uses. With size (2, 1): radius 0.5,
    /// end circles 0.5 left and right of center, joined by top and bottom lines.
    /// </summary>
    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Vector2 attackSize = tornadoAttackSize;
        float capsuleRadius = Mathf.Max(0f, attackSize.y * 0.5f);
        float halfEdgeDistance = Mathf.Max(0f, attackSize.x - attackSize.y) * 0.5f;
        Vector2 center = (Vector2)transform.position + tornadoAttackOffset;
        Vector2 leftCenter = center + Vector2.left * halfEdgeDistance;
        Vector2 rightCenter = center + Vector2.right * halfEdgeDistance;
        Vector2 upOffset = Vector2.up * capsuleRadius;
        Vector2 downOffset = Vector2.down * capsuleRadius;

        Gizmos.color = new Color(0.2f, 0.9f, 1f, 0.9f);
        Gizmos.DrawWireSphere(leftCenter, capsuleRadius);
        Gizmos.DrawWireSphere(rightCenter, capsuleRadius);
        Gizmos.DrawLine(leftCenter + upOffset, rightCenter + upOffset);
        Gizmos.DrawLine(leftCenter + downOffset, rightCenter + downOffset);
    }

    /// <summary>
    /// True only while no pattern is active.
    /// </summary>
    public bool CanAttack()
    {
        return patternState == EPatternState.None;
    }

    /// <summary>
    /// None and Tornado raise no trigger. Cancelling clears the triggers in
    /// OnRpcCancelCurrentAction.
    /// </summary>
    void HookPatternStateChanged(EPatternState oldValue, EPatternState newValue)
    {
        if (newValue == EPatternState.BasicAttack)
        {
            basicAttackAnimationTrigger.SetValue(true);
        }
        else if (newValue == EPatternState.Issen)
        {
            issenAnimationTrigger.SetValue(true);
        }
        else if (newValue == EPatternState.IssenAttack)
        {
            issenAttackAnimationTrigger.SetValue(true);
        }
    }

    protected override void Update()
    {
        base.Update();

        // All pattern progression below is server-only. Clients follow through synced values and
        // RPCs.
        if (isServer)
        {
            if (patternState == EPatternState.Issen)
            {
                // Latched once gravity velocity turns negative, which is past the apex of the jump
                // started in Issen.
                if (!isIssenFalling && TopdownRigidbody.GravityVelocity < 0f)
                {
                    isIssenFalling = true;
                }

                if (issenJumpState == 0)
                {
                    // Drifts at one unit per second toward the jump direction until issenJumpTimer
                    // elapses.
                    TopdownRigidbody.RequestMove(randomIssenJumpDirection.normalized * 1f * Time.deltaTime);
                    if (issenJumpTimer.Update(Time.deltaTime))
                    {
                        issenJumpState = 1;
                    }
                }
                else if (issenJumpState == 1)
                {
                    // After landing, the dash aims at the target's current position, or at the
                    // initial direction if the target no longer exists. The dash is requested as a
                    // single move of issenAttackDistance.
                    if (TopdownRigidbody.IsGrounded == true)
                    {
                        Vector2 direction;
                        if (issenTarget)
                        {
                            direction = ((Vector2)(issenTarget.transform.position - transform.position)).normalized * issenAttackDistance;
                        }
                        else
                        {
                            direction = randomIssenJumpDirection.normalized * issenAttackDistance;
                        }

                        issenAttackStart = transform.position;
                        issenAttackAngle = BratavexUtility.GetAngleFromVector(direction);
                        issenAttackPending = true;
                        // Restarting here gives the full delay after the state switches to
                        // IssenAttack.
                        issenAttackDelayTimer.SetTimer(0f);
                        TopdownRigidbody.RequestMove(direction);
                        issenJumpState = 2;
                    }
                }
                else if (issenJumpState == 2)
                {
                    // Runs on the frame after the dash request. Entering IssenAttack makes clients
                    // raise the landing trigger.
                    patternState = EPatternState.IssenAttack;

                    Vector2 attackVector = (Vector2)transform.position - issenAttackStart;
                    // The angle is re-aimed along the actual displacement if the unit moved more
                    // than about 0.32 units (squared length 0.1). A blocked dash keeps the aimed
                    // angle.
                    if (attackVector.sqrMagnitude > 0.1f)
                    {
                        issenAttackAngle = BratavexUtility.GetAngleFromVector(attackVector);
                    }

                    // Midpoint of the dash path, so the rotated box of issenAttackSize is centered
                    // on the path it covers.
                    issenAttackCenter = Vector2.Lerp(issenAttackStart, transform.position, 0.5f);
                    RpcPlayIssenFx(issenAttackCenter, issenAttackStart, issenAttackAngle);
                    issenJumpState = 3;
                }
            }
            else if (patternState == EPatternState.IssenAttack)
            {
                // This pattern ends here after the delay, not through an animator event. The
                // falling flag resets so the next jump can latch it again.
                if (issenAttackPending && issenAttackDelayTimer.Update(Time.deltaTime))
                {
                    issenAttackPending = false;
                    DoIssenAttack();
                    patternState = EPatternState.None;
                    isIssenFalling = false;
                    OnPatternEnd?.Invoke();
                }
            }
            else if (patternState == EPatternState.Tornado && isTornadoMoving)
            {
                // Hit checks run only while the spin is moving, once per tornadoAttackTimer tick.
                if (tornadoAttackTimer.Update(Time.deltaTime))
                {
                    int hitCount = BratavexPhysics2D.OverlapCapsule((Vector2)transform.position + tornadoAttackOffset, tornadoAttackSize, CapsuleDirection2D.Horizontal, 0f, cachedColliders, CombatManager.Topdown1FLayerMask);
                    for (int i = 0; i < hitCount; i++)
                    {
                        if (cachedColliders[i].TryGetComponent(out Hitbox hitbox))
                        {
                            CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);
                            if (combatBehaviour)
                            {
                                // Linear search of the recent-hit list, so each target takes at
                                // most one hit per cooldown.
                                bool alreadyAttacked = false;
                                foreach (Attacked attackedData in attackedList)
                                {
                                    if (attackedData.combatBehaviour == combatBehaviour)
                                    {
                                        alreadyAttacked = true;
                                        break;
                                    }
                                }

                                if (!alreadyAttacked)
                                {
                                    Vector3 direction = combatBehaviour.transform.position - transform.position;
                                    // The damage direction points from the unit to the target.
                                    DamageInstance damageInstance = DamageInstance.GetDamage(this, "SpinDash", transform.position, GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage() * tornadoAttackDamageRatio, EDamageType.Slice, EDamageFromType.DirectAttack, direction.normalized);
                                    combatBehaviour.ApplyDamage(damageInstance);
                                    attackedList.Add(new Attacked()
                                    {
                                        timer = 0f,
                                        combatBehaviour = combatBehaviour
                                    });
                                }
                            }
                        }
                    }
                }

                // Volleys need tornadoVolleyFireData. They keep firing on their own timers for as
                // long as the spin moves.
                if (tornadoVolleyFireData)
                {
                    if (tornadoEnhancedOnServer)
                    {
                        if (tornadoVolleySetTimer.Update(Time.deltaTime))
                        {
                            FireTornadoVolley(UnityEngine.Random.Range(0f, 360f), tornadoVolleyWayCount);
                        }
                    }
                    else if (tornadoVolleySingleTimer.Update(Time.deltaTime))
                    {
                        // A new random base angle starts each cycle of single shots. With three
                        // ways and base 40, shots go to 40, 160, 280, and then a new base is
                        // drawn.
                        if (tornadoVolleyShotIndex == 0)
                        {
                            tornadoVolleyBaseAngle = UnityEngine.Random.Range(0f, 360f);
                        }

                        FireTornadoVolley(tornadoVolleyBaseAngle + (360f / tornadoVolleyWayCount) * tornadoVolleyShotIndex, 1);
                        tornadoVolleyShotIndex = (tornadoVolleyShotIndex + 1) % tornadoVolleyWayCount;
                    }
                }

                // Stops the chase and clears the animation flag. The pattern state is left for
                // EndTornadoMovement.
                if (tornadoMovementTimer.Update(Time.deltaTime))
                {
                    isTornadoMoving = false;
                    isTornatoAnimationActive = false;
                }
            }

            // Steering accumulates velocity rather than setting it. With acceleration 8 and max
            // speed 6, a straight chase reaches top speed in 0.75 s, and turns curve gradually.
            if (isTornadoMoving && tornadoTarget)
            {
                if (tornadoMoveDelayTimer.Update(Time.deltaTime))
                {
                    Vector2 direction = ((Vector2)(tornadoTarget.transform.position - transform.position)).normalized;
                    tornadoVelocity += direction * (tornadoAcceleration * Time.deltaTime);
                    tornadoVelocity = Vector2.ClampMagnitude(tornadoVelocity, tornadoMaxMoveSpeed);
                    TopdownRigidbody.RequestMove(tornadoVelocity * Time.deltaTime);
                }
            }

            // Ages the recent-hit entries every server frame, whatever the current pattern.
            for (int i = attackedList.Count - 1; i >= 0; --i)
            {
                attackedList[i].timer += Time.deltaTime;
                if (attackedList[i].timer > 1f)
                {
                    attackedList.RemoveAt(i);
                }
            }
        }
    }

    /// <summary>
    /// Issen runs as a chain: jump up, then cycle, then down once isIssenFalling is set, then
    /// landing on the IssenAttack trigger, then attack, then idle. Tornado goes start, loop, then
    /// end when the synced flag clears.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var transitions = new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "MOVE", new FSMTransitionCriteria(() => IsAvailableMoveByInput), false),
            new FSMTransitionMetadata("MOVE", "IDLE", new FSMTransitionCriteria(() => !IsAvailableMoveByInput), false),

            new FSMTransitionMetadata("IDLE", "BASICATTACK", new FSMTransitionCriteria(() => basicAttackAnimationTrigger.IsTriggered()), false),
            new FSMTransitionMetadata("MOVE", "BASICATTACK", new FSMTransitionCriteria(() => basicAttackAnimationTrigger.IsTriggered()), false),
            new FSMTransitionMetadata("BASICATTACK", "IDLE", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("IDLE", "ISSEN_JUMP_UP", new FSMTransitionCriteria(() => issenAnimationTrigger.IsTriggered()), false),
            new FSMTransitionMetadata("MOVE", "ISSEN_JUMP_UP", new FSMTransitionCriteria(() => issenAnimationTrigger.IsTriggered()), false),
            new FSMTransitionMetadata("ISSEN_JUMP_UP", "ISSEN_JUMP_CYCLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("ISSEN_JUMP_CYCLE", "ISSEN_JUMP_DOWN", new FSMTransitionCriteria(() => isIssenFalling), false),
            new FSMTransitionMetadata("ISSEN_JUMP_DOWN", "ISSEN_LANDING", new FSMTransitionCriteria(() => issenAttackAnimationTrigger.IsTriggered()), false),
            new FSMTransitionMetadata("ISSEN_LANDING", "ISSEN_ATTACK", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("ISSEN_ATTACK", "IDLE", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("IDLE", "TORNADO_START", new FSMTransitionCriteria(() => isTornatoAnimationActive), false),
            new FSMTransitionMetadata("MOVE", "TORNADO_START", new FSMTransitionCriteria(() => isTornatoAnimationActive), false),
            new FSMTransitionMetadata("TORNADO_START", "TORNADO_LOOP", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("TORNADO_LOOP", "TORNADO_END", new FSMTransitionCriteria(() => !isTornatoAnimationActive), false),
            new FSMTransitionMetadata("TORNADO_END", "IDLE", new FSMTransitionCriteria(() => true), true),
        };

        return transitions;
    }

    /// <summary>
    /// Notifies listeners only if a pattern was actually interrupted. It then resets every server
    /// field a pattern uses, so the next Issen or Tornado starts from state 0 with no target,
    /// velocity or pending damage.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        if (patternState != EPatternState.None)
        {
            OnPatternEnd?.Invoke();
        }

        patternState = EPatternState.None;
        steeringSpeed = 1f;

        issenTarget = null;
        issenJumpState = 0;
        issenAttackPending = false;
        isIssenFalling = false;
        issenAttackDelayTimer.SetTimer(0f);
        tornadoTarget = null;
        isTornadoMoving = false;
        isTornatoAnimationActive = false;
        tornadoMovementTimer.SetTimer(0f);
        tornadoVelocity = Vector2.zero;
    }

    /// <summary>
    /// Client-side cleanup. Triggers are cleared so a stale one cannot start an animation later.
    /// Warnings are despawned, the spin sound stops, and still-spawned Issen effects are asked to
    /// finish before the list is emptied.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        basicAttackAnimationTrigger.SetValue(false);
        issenAnimationTrigger.SetValue(false);
        issenAttackAnimationTrigger.SetValue(false);
        if (currentBasicAttackWarning)
        {
            currentBasicAttackWarning.Despawn();
            currentBasicAttackWarning = null;
        }
        if (currentIssenAttackWarning && currentIssenAttackWarning.IsSpawned)
        {
            currentIssenAttackWarning.Despawn();
            currentIssenAttackWarning = null;
        }
        if (tornadoSoundEmitter)
        {
            tornadoSoundEmitter.Stop();
        }

        foreach (var item in issenFxList)
        {
            if (item.FX != null && item.FX.IsSpawned)
            {
                item.EndRequest = true;
            }
        }
        issenFxList.Clear();
    }

    /// <summary>
    /// Spawns the death effect at body-center height and hides the shadow and body renderer.
    /// </summary>
    protected override void DieClientside()
    {
        base.DieClientside();

        Vector3 fxSpawnPosition = transform.position;
        SpriteFx newFx = SpriteFx.Pool.Spawn(dieFxPrefab, fxSpawnPosition);
        newFx.SetBodyYPos(TopdownActor.CenterYPos);

        TopdownActor.InactiveShadow();
        TopdownActor.bodyRenderer.gameObject.SetActive(false);
    }

    /// <summary>
    /// Ignored unless idle. Steering is locked until EndBasicAttackAnimation, and firing is left to
    /// animator events.
    /// </summary>
    [Server]
    public void BasicAttack()
    {
        if (patternState != EPatternState.None)
        {
            return;
        }

        patternState = EPatternState.BasicAttack;
        steeringSpeed = 0f;
    }

    /// <summary>
    /// Replaces any warning still spawned. The warning size comes from the fire data's projectile
    /// size.
    /// </summary>
    [AnimatorEvent]
    public void CreateBasicAttackWarning()
    {
        if (currentBasicAttackWarning && currentBasicAttackWarning.IsSpawned)
        {
            currentBasicAttackWarning.Despawn();
        }

        Vector2 size = basicAttackFireData.GetProjectileSize(0f);
        currentBasicAttackWarning = AOEWarningFactory.CreateAoe_MeleeAttackLine_Windmill(transform.position, size, 0f, 0.3f, 0.2f, AOEWarningFactory.HostileWarningColor);
    }

    [AnimatorEvent]
    public void FireBasicAttackAnimation()
    {
        // Aim points toward CurrentLookingPosition, scaled to length 2, and is used for both the
        // attack end point and the swing rotation.
        Vector2 direction = CurrentLookingPosition - (Vector2)transform.position;
        direction = direction.normalized * 2;

        if (isServer)
        {
            // Damage is created only on the server. The swing effect below runs only on clients,
            // so a host runs both.
            basicAttackFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage(), "BasicAttack", false, this, transform.position, transform.position + (Vector3)direction, 0f);

            if (tornadoVolleyFireData)
            {
                Vector2 spawnPosition = (Vector2)transform.position + tornadoVolleySpawnOffset;
                // Extra projectile from the volley data at the volley spawn offset, aimed 10 units
                // along the swing direction.
                tornadoVolleyFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage() * basicAttackAirSlashDamageRatio, "BasicAttackAirSlash", false, this, spawnPosition, spawnPosition + direction.normalized * 10f, 0f);
            }
        }

        if (isClient)
        {
            basicAttackFireData.CreateSwingFx(false, transform, transform.position, new Vector3(0f, 0f, BratavexUtility.GetAngleFromVector(direction)));
        }
    }

    /// <summary>
    /// Ends the basic attack on the server and restores steering.
    /// </summary>
    [AnimatorEvent]
    public void EndBasicAttackAnimation()
    {
        if (isServer)
        {
            patternState = EPatternState.None;
            steeringSpeed = 1f;
            OnPatternEnd?.Invoke();
        }
    }

    /// <summary>
    /// Ignored unless idle. The target is dereferenced here, so it must be non-null. An upward
    /// gravity velocity of 8 starts the jump that Update then advances.
    /// </summary>
    [Server]
    public void Issen(UnitAvatar target)
    {
        if (patternState != EPatternState.None)
        {
            return;
        }

        issenTarget = target;
        patternState = EPatternState.Issen;
        isIssenFalling = false;
        TopdownRigidbody.SetGravityVelocity(8f);
        issenJumpState = 0;

        Vector3 direction = issenTarget.transform.position - transform.position;
        randomIssenJumpDirection = direction.normalized;
    }

    /// <summary>
    /// Restores steering after the Issen animation on the server.
    /// </summary>
    [AnimatorEvent]
    public void EndIssenAnimation()
    {
        if (isServer)
        {
            steeringSpeed = 1f;
        }
    }

    /// <summary>
    /// Box overlap along the dash. The HashSet makes a unit with several hitboxes take damage once.
    /// Damage direction follows the dash angle.
    /// </summary>
    [Server]
    private void DoIssenAttack()
    {
        int hitCount = BratavexPhysics2D.OverlapBox(issenAttackCenter, issenAttackSize, issenAttackAngle, cachedColliders, CombatManager.Topdown1FLayerMask);
        HashSet<CombatBehaviour> damagedTargets = new HashSet<CombatBehaviour>();
        for (int i = 0; i < hitCount; i++)
        {
            if (cachedColliders[i].TryGetComponent(out Hitbox hitbox))
            {
                CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour(0);
                if (combatBehaviour && damagedTargets.Add(combatBehaviour))
                {
                    DamageInstance damageInstance = DamageInstance.GetDamage(this, "Issen", issenAttackCenter, GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage(), EDamageType.Slice, EDamageFromType.DirectAttack, BratavexUtility.GetVector2FromAngle(issenAttackAngle));
                    combatBehaviour.ApplyDamage(damageInstance);
                }
            }
        }

        RpcPlayIssenAttackFx(issenAttackCenter, issenAttackAngle);
    }

    /// <summary>
    /// Places ten effects on a golden-angle spiral inside an ellipse of 45% of the attack size,
    /// rotated to the dash angle. For size (1.5, 5) the radii are (0.675, 2.25). The first point
    /// has t = sqrt(1/11) ≈ 0.30 at angle 0, so it sits about 0.20 along the rotated x axis. Each
    /// effect gets up to 25 degrees of random tilt.
    /// </summary>
    [ClientRpc]
    private void RpcPlayIssenFx(Vector3 centerPosition, Vector3 startPosition, float angle)
    {
        if (issenFxPrefab != null)
        {
            int fxCount = 10;
            Vector2 ellipseRadius = issenAttackSize * 0.45f;
            Quaternion rotation = Quaternion.Euler(0f, 0f, angle);
            float GoldenAngle = Mathf.PI * (3f - Mathf.Sqrt(5f));

            for (int i = 0; i < fxCount; i++)
            {
                float t = Mathf.Sqrt((i + 1f) / (fxCount + 1f));
                float a = i * GoldenAngle;
                Vector2 unitOffset = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * t;
                Vector2 ellipseOffset = Vector2.Scale(unitOffset, ellipseRadius);
                Vector2 rotatedOffset = rotation * new Vector3(ellipseOffset.x, ellipseOffset.y, 0f);
                Vector2 fxPosition = (Vector2)centerPosition + rotatedOffset;

                SpriteFx newFx = SpriteFx.Pool.Spawn(issenFxPrefab, fxPosition);
                newFx.SetRotation(new Vector3(0f, 0f, angle + UnityEngine.Random.Range(-25f, 25f)));
                var magicCircleAnimation = newFx.GetComponent<SpriteFxAnimation_MagicCircle>();
                issenFxList.Add(magicCircleAnimation);
            }
        }

        // The warning is shown when no CombatManager exists or it allows warnings for this unit.
        // It spans from the dash start to the center and lasts the attack delay.
        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            AOEWarningFactory.CreateAoe_Rectangle(startPosition, centerPosition, angle, AOEWarningFactory.HostileWarningColor, issenAttackSize, issenAttackDelayTimer.time);
        }
    }

    /// <summary>
    /// Asks the lingering spiral effects to end, then spawns the slash effect if a prefab is set.
    /// </summary>
    [ClientRpc]
    private void RpcPlayIssenAttackFx(Vector3 position, float angle)
    {
        foreach (var item in issenFxList)
        {
            if (item.FX != null && item.FX.IsSpawned)
            {
                item.EndRequest = true;
            }
        }
        issenFxList.Clear();

        if (issenAttackFxPrefab == null)
        {
            return;
        }

        SpriteFx newFx = SpriteFx.Pool.Spawn(issenAttackFxPrefab, position);
        newFx.SetRotation(new Vector3(0f, 0f, angle));
    }

    /// <summary>
    /// Uses the enhanced volley mode when HasEnhancedMiniBossBonus is true.
    /// </summary>
    [Server]
    public void Tornado(UnitAvatar target)
    {
        Tornado(target, HasEnhancedMiniBossBonus);
    }

    /// <summary>
    /// Ignored unless idle. It resets volley timers, shot index and velocity, so each spin starts
    /// fresh. Movement waits for the StartTornadoMovement animator event.
    /// </summary>
    [Server]
    public void Tornado(UnitAvatar target, bool useEnhancedPattern)
    {
        if (patternState != EPatternState.None)
        {
            return;
        }

        tornadoEnhancedOnServer = useEnhancedPattern;
        tornadoTarget = target;
        isTornadoMoving = false;
        tornadoVelocity = Vector2.zero;
        tornadoVolleySetTimer.Ratio = 0f;
        tornadoVolleySingleTimer.Ratio = 0f;
        tornadoVolleyShotIndex = 0;

        patternState = EPatternState.Tornado;
        isTornatoAnimationActive = true;
        steeringSpeed = 0f;
    }

    /// <summary>
    /// Evenly spaced shots, each aimed 10 units out. Base 30 with three ways fires at 30, 150 and
    /// 270 degrees.
    /// </summary>
    [Server]
    private void FireTornadoVolley(float baseAngle, int wayCount)
    {
        float angleStep = 360f / wayCount;
        Vector2 spawnPosition = (Vector2)transform.position + tornadoVolleySpawnOffset;
        for (int i = 0; i < wayCount; ++i)
        {
            float angle = baseAngle + angleStep * i;
            tornadoVolleyFireData.CreateAttack(EDamageFromType.DirectAttack, RequestStandardDamage() * tornadoVolleyDamageRatio, "TornadoVolley", false, this, spawnPosition, spawnPosition + BratavexUtility.GetVector2FromAngle(angle) * 10f, 0f);
        }
    }

    /// <summary>
    /// Enables the chase and restarts the delay before acceleration begins.
    /// </summary>
    [AnimatorEvent]
    public void StartTornadoMovement()
    {
        if (isServer)
        {
            isTornadoMoving = true;
            tornadoMoveDelayTimer.Ratio = 0f;
        }
    }

    /// <summary>
    /// Client-only ellipse warning at the current position, with radius half the capsule width.
    /// </summary>
    [AnimatorEvent]
    public void CreateTornadoAttackWarning()
    {
        if (isClient)
        {
            AOEWarningFactory.CreateAoe_Ellipse(transform.position, transform.position, AOEWarningFactory.HostileWarningColor, tornadoAttackSize.x / 2, tornadoWarningTime);
        }
    }

    /// <summary>
    /// Ends the spin pattern on the server, restores steering and notifies listeners.
    /// </summary>
    [AnimatorEvent]
    public void EndTornadoMovement()
    {
        if (isServer)
        {
            isTornadoMoving = false;
            patternState = EPatternState.None;
            steeringSpeed = 1f;
            OnPatternEnd?.Invoke();
        }
    }

    /// <summary>
    /// Skips Play when the emitter is already playing, so repeated events do not restart the sound.
    /// </summary>
    [AnimatorEvent]
    public void StartTornatoSound()
    {
        if (tornadoSoundEmitter && !tornadoSoundEmitter.IsPlaying())
        {
            tornadoSoundEmitter.Play();
        }
    }

    [AnimatorEvent]
    public void StopTornatoSound()
    {
        if (tornadoSoundEmitter)
        {
            tornadoSoundEmitter.Stop();
        }
    }
}
