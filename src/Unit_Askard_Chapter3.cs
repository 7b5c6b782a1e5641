/*
 * A server-driven boss unit runs one attack pattern at a time as a coroutine and mirrors it to
 * clients through ClientRpcs and SyncVars. The Start methods for Darkness and for the tentacle,
 * homing, laser and stomp patterns record the target and start a coroutine. That coroutine sets
 * CurrentAction and sends animation trigger indices that feed the state machine built in
 * SetAnimationTransition; most of these coroutines then wait for the animation events
 * AttackReadyEndAnimation and AttackAnimation to fire the onPatternReady and onPatternAttack
 * callbacks before spawning their attack. Tentacle patterns only queue TentaclePointData entries,
 * and the server Update counts each one down and turns it into a lasting tentacle or a one-shot
 * bullet. Repositioning goes through StartFastMove plus the steering block in Update.
 * CancelCurrentAction and OnRpcCancelCurrentAction undo the server and client state of whatever
 * pattern was interrupted.
 */
using FMODUnity;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Runtime.InteropServices;

/// <summary>
/// Unity adds a UnitAI_Askard_Chapter3 component alongside this one and will not let it be removed
/// while this component exists.
/// </summary>
[RequireComponent(typeof(UnitAI_Askard_Chapter3))]
public class Unit_Askard_Chapter3 : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// Captured in Start from the spawn position; LaserCoroutine fast-moves back here once the beam
    /// is finished.
    /// </summary>
    [Header("Askard")]
    private Vector3 defaultPosition = Vector3.zero;
    /// <summary>
    /// Tentacle Point clamps its dash target to ±11 on x and ±5.5 on y around this point, and
    /// LaserCoroutine clamps its aim to ±7 on x and ±4 on y.
    /// </summary>
    [SyncVar] public Vector3 centerPoint = Vector3.zero; // Set maixmum range

    /// <summary>
    /// These triggers are set on clients by RpcSetAnimationTrigger and read by the transition
    /// criteria built in SetAnimationTransition; OnRpcCancelCurrentAction resets the attack ones so
    /// a cancelled pattern leaves no pending transition.
    /// </summary>
    private Trigger attackReadyTrigger = new Trigger();
    private Trigger attackDoingTrigger = new Trigger();
    private Trigger attackDoingCycleTrigger = new Trigger();
    private Trigger attackDoingCycleEndTrigger = new Trigger();
    private Trigger attackSecondTrigger = new Trigger();
    private Trigger laserAttackTrigger = new Trigger();
    private Trigger laserFireTrigger = new Trigger();
    private Trigger laserEndTrigger = new Trigger();
    private Trigger rangeAttackTrigger = new Trigger();
    private Trigger stompAttackTrigger = new Trigger();
    private Trigger stompStartTrigger = new Trigger();
    /// <summary>
    /// Set only by RpcSkipDramaticDieAnimation; its edge leaves from ANY state, so it can cut the
    /// death sequence short from wherever the animator is.
    /// </summary>
    private Trigger skipDramaticDieTrigger = new Trigger();

    /// <summary>
    /// One-shot server callbacks. A pattern installs one just before a wait loop, and
    /// AttackReadyEndAnimation or AttackAnimation invokes it and then nulls it, which flips the
    /// coroutine's local flag and lets it continue.
    /// </summary>
    private System.Action onPatternReady;
    private System.Action onPatternAttack;

    [Header("Fx")]
    public GameObject ImpactFxPrefab;
    public GameObject hoveringFxPrefab;
    public GameObject hoveringDustFxPrefab;
    /// <summary>
    /// Update advances this timer faster while the boss is moving, scaled by
    /// fastMoveHoveringFxTimeMult, so with the default of 4 the 0.2 s period shrinks to an
    /// effective 0.05 s.
    /// </summary>
    public Timer hoveringDustFxTimer = new Timer(0.2f);
    /// <summary>
    /// Both lists are indexed by hoveringFxPointIndex, which alternates between 0 and 1, so each
    /// list needs at least two offsets.
    /// </summary>
    public List<Vector3> hoveringDustFxPoints_L = new List<Vector3>();
    public List<Vector3> hoveringDustFxPoints_R = new List<Vector3>();

    /// <summary>
    /// Server-side index sent to RpcCreateHoveringDust; it is wrapped back into the range 0 to 1
    /// right after each send.
    /// </summary>
    private int hoveringFxPointIndex = 0;

    public GameObject attackFxPrefab;
    public GameObject smallAttackFxPrefab;
    public GameObject rangeAttackFxPrefab;
    public GameObject secondAttackFxPrefab;
    public GameObject attackPointFxPrefab;
    public GameObject attackPointCycleFxPrefab;
    public GameObject attackPointDoingFxPrefab;
    public GameObject selectedAttackFxPrefab;

    /// <summary>
    /// Client-side handle to the attack fx last spawned by RpcOnCreateAttackFx; RpcRemoveAttackFx
    /// despawns it, and a newer spawn overwrites the handle.
    /// </summary>
    private SpriteFx curAttackFx;

    /// <summary>
    /// Darkness, the stomp lift and StartDead clear this flag, and the end of darkness, the stomp
    /// landing and cancel set it again; Update emits dust only while it is true.
    /// </summary>
    private bool isHovering = true;  // Server val

    /// <summary>
    /// Static buffer shared by every instance for the tile overlap checks in the tentacle builders;
    /// the loops read only the count the overlap call returns.
    /// </summary>
    private static Collider2D[] hits = new Collider2D[5];

    [Header("Fast Move")]
    public float fastMoveSpeed = 60f;
    /// <summary>
    /// Floor on the per-second step speed, so the eased approach in Update cannot stall as the
    /// remaining distance shrinks.
    /// </summary>
    public float fastMoveMinimumSpeed = 1f;
    public float fastMoveHoveringFxTimeMult = 4f;
    private float curFastMoveSpeed = 0f;

    public Material fastMoveMaterial;

    /// <summary>
    /// Interval between silhouette afterimages, which are only emitted while more than 0.5 units
    /// remain to the target.
    /// </summary>
    public Timer movingFxTimer = new Timer(0.1f);
    /// <summary>
    /// The wind-up before a fast move starts. StartFastMove resets this timer, Update holds the
    /// boss in place until it completes and plays the move sound on that frame, and LaserCoroutine
    /// waits for its time before toggling invulnerability.
    /// </summary>
    public Timer movingDelayTimer = new Timer(0.25f, false, false);

    /// <summary>
    /// Only the server ever sets this, because StartFastMove, EndFastMove and ForceEndFastMove all
    /// return on clients; patterns poll it to know when a move has finished.
    /// </summary>
    public bool IsMoving { get; private set; }
    private Vector3 curMovePoint = Vector3.zero;
    /// <summary>
    /// EndFastMove invokes this callback on arrival, while ForceEndFastMove discards it without
    /// calling it, so timeouts and cancels skip the callback.
    /// </summary>
    private System.Action onEndFastMove;
    /// <summary>
    /// Replaces the firing positions wholesale. LaserCoroutine picks one at random, and that
    /// point's index in this list keys the client warnings grouped by RpcCreateLaserWarning and
    /// fired by RpcFireLaserWarning.
    /// </summary>
    public void SetLaserPoints(Transform[] points)
    {
        laserPoints.Clear();
        laserPoints.AddRange(points);
    }

    /// <summary>
    /// Draws the tentacle points still waiting to spawn. The list is filled only on the server, so
    /// the spheres appear only where the server runs.
    /// </summary>
    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();
        Gizmos.color = Color.black;

        foreach (TentaclePointData data in tentaclePointDataList)
        {
            Gizmos.DrawWireSphere(data.point, 0.25f);
        }
    }

    /// <summary>
    /// Builds the animator edges. Each criteria lambda reads a client-side trigger or a synced
    /// flag; where a state has several exits, ATTACK_END lists ATTACK_READY and ATTACK_SECOND
    /// before its always-true IDLE edge, and ATTACK_SECOND lists ATTACK_READY before IDLE.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        List<FSMTransitionMetadata> metadataList = new List<FSMTransitionMetadata>();

        #region √Ê¿Ã∆Æ ¡∂∞«
        // State => State
        // Idle => Die
        metadataList.Add(new FSMTransitionMetadata("IDLE", "DIE",
            new FSMTransitionCriteria(() => { return isRuningDyingAnimation; })));
        // Any => DieEnd
        metadataList.Add(new FSMTransitionMetadata("ANY", "DIE_END",
            new FSMTransitionCriteria(() => { return skipDramaticDieTrigger.IsTriggered(); })));

        // State => State
        metadataList.Add(new FSMTransitionMetadata("IDLE", "ATTACK_READY",
            new FSMTransitionCriteria(() => { return attackReadyTrigger.IsTriggered(); })));
        // After the ready pose, trigger index 3 leads to the single strike, and index 1 leads to
        // the looping strike used between dashes in Tentacle Point.
        metadataList.Add(new FSMTransitionMetadata("ATTACK_READY", "ATTACK_DOING",
            new FSMTransitionCriteria(() => { return attackDoingTrigger.IsTriggered(); }), true));
        metadataList.Add(new FSMTransitionMetadata("ATTACK_READY", "ATTACK_DOING_CYCLE",
            new FSMTransitionCriteria(() => { return attackDoingCycleTrigger.IsTriggered(); }), true));
        // Index 2 ends the looping strike; TentaclePointCoroutine sends it after the dash and
        // attack delay, and the cycle end then falls through to ATTACK_END.
        metadataList.Add(new FSMTransitionMetadata("ATTACK_DOING_CYCLE", "ATTACK_DOING_CYCLE_END",
            new FSMTransitionCriteria(() => { return attackDoingCycleEndTrigger.IsTriggered(); })));
        metadataList.Add(new FSMTransitionMetadata("ATTACK_DOING", "ATTACK_END",
            new FSMTransitionCriteria(() => { return true; }), true));
        metadataList.Add(new FSMTransitionMetadata("ATTACK_DOING_CYCLE_END", "ATTACK_END",
            new FSMTransitionCriteria(() => { return true; }), true));
        // Index 4 enters the second strike straight from IDLE without a ready pose; Tentacle Line
        // uses it on its odd lines.
        metadataList.Add(new FSMTransitionMetadata("IDLE", "ATTACK_SECOND",
            new FSMTransitionCriteria(() => { return attackSecondTrigger.IsTriggered(); })));
        // Attack End => Attack | Idle
        metadataList.Add(new FSMTransitionMetadata("ATTACK_END", "ATTACK_READY",
            new FSMTransitionCriteria(() => { return attackReadyTrigger.IsTriggered(); }), true));
        // Lets chained strikes go on from ATTACK_END without returning to IDLE, which the
        // multi-line tentacle patterns rely on.
        metadataList.Add(new FSMTransitionMetadata("ATTACK_END", "ATTACK_SECOND",
            new FSMTransitionCriteria(() => { return attackSecondTrigger.IsTriggered(); }), true));
        metadataList.Add(new FSMTransitionMetadata("ATTACK_END", "IDLE",
            new FSMTransitionCriteria(() => { return true; }), true));

        metadataList.Add(new FSMTransitionMetadata("ATTACK_SECOND", "ATTACK_READY",
            new FSMTransitionCriteria(() => { return attackReadyTrigger.IsTriggered(); }), true));
        metadataList.Add(new FSMTransitionMetadata("ATTACK_SECOND", "IDLE",
            new FSMTransitionCriteria(() => { return true; }), true));

        // RangeAttack
        metadataList.Add(new FSMTransitionMetadata("IDLE", "RANGEATTACK",
            new FSMTransitionCriteria(() => { return rangeAttackTrigger.IsTriggered(); })));
        // Index 5 plays the ranged cast used by HomingBulletCoroutine; the edge back to IDLE has
        // no condition.
        metadataList.Add(new FSMTransitionMetadata("RANGEATTACK", "IDLE",
            new FSMTransitionCriteria(() => { return true; }), true));

        // BeamAttack_Laser
        metadataList.Add(new FSMTransitionMetadata("IDLE", "LASER_BEGIN",
            new FSMTransitionCriteria(() => { return laserAttackTrigger.IsTriggered(); })));
        // LASER_LOOP holds until LaserCoroutine sends index 11 after the beam has despawned or
        // finished its sweep.
        metadataList.Add(new FSMTransitionMetadata("LASER_BEGIN", "LASER_LOOP",
            new FSMTransitionCriteria(() => { return true; }), true));
        metadataList.Add(new FSMTransitionMetadata("LASER_LOOP", "LASER_END",
            new FSMTransitionCriteria(() => { return laserEndTrigger.IsTriggered(); })));
        metadataList.Add(new FSMTransitionMetadata("LASER_END", "IDLE",
            new FSMTransitionCriteria(() => { return true; }), true));

        // WaveAttack_Stomp
        metadataList.Add(new FSMTransitionMetadata("IDLE", "WAVE_BEGIN",
            new FSMTransitionCriteria(() => { return stompAttackTrigger.IsTriggered(); })));
        metadataList.Add(new FSMTransitionMetadata("WAVE_BEGIN", "WAVE_FALL",
            new FSMTransitionCriteria(() => { return stompStartTrigger.IsTriggered(); })));
        // Landing is keyed to the rigidbody's grounded flag instead of a trigger, matching the
        // server loop in StompCoroutine that waits on the same flag before spawning the impact.
        metadataList.Add(new FSMTransitionMetadata("WAVE_FALL", "WAVE_LANDING",
            new FSMTransitionCriteria(() => { return TopdownRigidbody.IsGrounded; })));
        metadataList.Add(new FSMTransitionMetadata("WAVE_LANDING", "IDLE",
            new FSMTransitionCriteria(() => { return true; })));

        // Darkness
        metadataList.Add(new FSMTransitionMetadata("IDLE", "DARKNESS",
            new FSMTransitionCriteria(() => { return isRuningDarknessAnimation; })));
        // Entered and left through the synced isRuningDarknessAnimation flag, which the Darkness
        // coroutine raises after clearing the arena and lowers during teardown.
        metadataList.Add(new FSMTransitionMetadata("DARKNESS", "DARKNESS_END",
            new FSMTransitionCriteria(() => { return !isRuningDarknessAnimation; }), true));
        metadataList.Add(new FSMTransitionMetadata("DARKNESS_END", "IDLE",
            new FSMTransitionCriteria(() => { return true; }), true));
        #endregion

        return metadataList;
    }

    protected override void Start()
    {
        base.Start();

        // Recorded after base.Start so LaserCoroutine has a home point to return to.
        defaultPosition = this.transform.position;
    }

    /// <summary>
    /// Runs on every peer to keep the laser warning aimed, then only on the server for dust,
    /// tentacle spawning and fast-move steering.
    /// </summary>
    protected override void Update()
    {
        base.Update();

        // Until the server locks the aim through laserTargetLocked, the warning line is rotated
        // each frame toward the current looking position, measured from the laser origin.
        if (laserWarningInstance && !laserTargetLocked)
        {
            Vector3 delta = (Vector3)CurrentLookingPosition - laserReadyFxPoint.position;
            laserWarningInstance.SetAngle(BratavexUtility.GetAngleFromVector(delta.normalized));
        }

        // Everything below changes gameplay state, so clients stop here.
        if (!isServer)
            return;

        if (isHovering)
        {
            // Scales the elapsed time while moving, so the dust puffs come faster during dashes.
            if (hoveringDustFxTimer.Update(Time.deltaTime * (IsMoving ? fastMoveHoveringFxTimeMult : 1f)))
            {
                // The post-increment sends the current index, then the modulo wraps it, so
                // successive puffs use offsets 0, 1, 0, 1 and so on.
                RpcCreateHoveringDust(hoveringFxPointIndex++);
                hoveringFxPointIndex %= 2;
            }
        }

        // Tentacle Spawn Check
        if (tentaclePointDataList.Count > 0)
        {
            // Each queued point counts down its own delay. When it expires, clients get a warning
            // fx, and the server spawns either a lasting tentacle for points marked remain or a
            // single bullet otherwise.
            for (int i = 0; i < tentaclePointDataList.Count; i++)
            {
                if (tentaclePointDataList[i].Update(Time.deltaTime))
                {
                    var data = tentaclePointDataList[i];

                    RpcCreateTentacleFx(data.point);

                    if (data.IsRemain)
                    {
                        // The tentacle is parented like the boss and spawned on the network. It is
                        // given the AI found on this object and damages scaled from the standard
                        // damage, and it is tracked so that cancel and Darkness can break it
                        // later.
                        AskardTentacle tentacle = Instantiate(tentaclePrefab, data.point, Quaternion.identity, transform.parent);
                        NetworkServer.Spawn(tentacle.gameObject);
                        tentacle.ownerAI = GetComponent<UnitAI_BossBasic>();
                        tentacle.SetDamage(RequestStandardDamage() * tentacleMeleeDamage, RequestStandardDamage() * tentacleRangeDamage);

                        tentacleList.Add(tentacle);
                    }
                    else
                    {
                        // Picks a random prefab from tentacleBulletPrefabs; the integer
                        // Random.Range excludes its upper bound, so any entry can be chosen, and
                        // the list must hold at least one entry whenever a non-remain point fires.
                        Bullet.Pool.Spawn(tentacleBulletPrefabs[Random.Range(0, tentacleBulletPrefabs.Count)], data.point, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * tentacleDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                            0, data.point, data.point).SetOwner(this);
                    }

                    // RemoveAt(i--) keeps the index on the element that shifts into the freed
                    // slot, so no point is skipped in the same frame.
                    tentaclePointDataList.RemoveAt(i--);
                }
            }
        }

        #region Fast Move
        // Fast-move steering. Each frame the boss moves toward curMovePoint at a speed
        // proportional to the remaining distance, eased toward the target rather than moving at a
        // constant speed.
        if (IsMoving)
        {
            // While the wind-up timer has not finished, the boss does not move; the frame on which
            // the timer completes plays the move sound on every client.
            if (movingDelayTimer.Check() == false)
            {
                if (movingDelayTimer.Update(Time.deltaTime))
                {
                    RpcPlayMoveSoundEvent();
                }
                return;
            }

            Vector3 delta = curMovePoint - transform.position;

            // Afterimages appear only while more than 0.5 units remain, so none are spawned during
            // the final creep before arrival.
            if (delta.magnitude > 0.5f)
            {
                if (movingFxTimer.Update(Time.deltaTime))
                {
                    RpcCreateSilFx();
                }
            }

            // The step is 10% of the remaining distance per second times curFastMoveSpeed, with a
            // floor of fastMoveMinimumSpeed. At 8 units away and speed 60 the speed is 0.8 × 60 =
            // 48 units/s; at 1 unit away it is 0.1 × 60 = 6 units/s.
            Vector3 moveDelta = Vector3.Lerp(transform.position, curMovePoint, 0.1f) - transform.position;
            this.TopdownRigidbody.RequestMove(moveDelta.normalized * Mathf.Clamp(moveDelta.magnitude * curFastMoveSpeed, fastMoveMinimumSpeed, float.MaxValue) * Time.deltaTime);

            // The arrival radius of 0.75 is wider than the 0.5 afterimage cutoff, and arrival goes
            // through EndFastMove, so the end callback runs.
            if (delta.magnitude <= 0.75f)
            {
                EndFastMove();
            }
        }
        #endregion
    }

    /// <summary>
    /// Server teardown of any running pattern. It frees confined players, ends flight and movement,
    /// breaks tentacles, kills the laser and bullets, stops the coroutines, rolls back darkness
    /// according to darknessStage, and clears the callbacks and the action.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();

        #region Darkness
        // Releases the players that Darkness confined to the arena box, so a cancel mid-darkness
        // does not leave them locked in.
        if (darknessPlayerPrevent)
        {
            darknessPlayerPrevent = false;
            foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
            {
                if (playerSpawner && playerSpawner.PlayerAvatar.TopdownRigidbody.preventPositionServer)
                {
                    playerSpawner.PlayerAvatar.TopdownRigidbody.preventPositionServer.ResetPreventPositionServerAuthority();
                }
            }
        }
        #endregion

        #region Tentacle
        // SetFlyState is called only when the state is actually changing, and tile pass-through is
        // switched off either way.
        if (isFlying)
        {
            this.TopdownRigidbody.SetFlyState(false);
        }
        isFlying = false;
        this.TopdownRigidbody.canMoveThroughTileLayer = false;
        // Unlocking the aim makes client Updates resume rotating a laser warning if one is still
        // shown.
        NetworklaserTargetLocked = false;


        if (IsMoving)
        {
            ForceEndFastMove();
        }

        // Points still counting down are discarded before they can spawn; the tentacles that
        // already exist are broken one by one, skipping destroyed entries.
        tentaclePointDataList.Clear();
        foreach (AskardTentacle tentacle in tentacleList)
        {
            if (tentacle != null)
            {
                tentacle.BreakForce();
            }
        }
        tentacleList.Clear();

        #endregion

        #region Laser
        // Destroys the beam only if its bullet is still spawned; curLaser is dropped in either
        // case so a later pattern starts clean.
        if (curLaser && curLaser.Bullet.IsSpawned)
        {
            curLaser.Bullet.DestroySelf(true);
        }
        curLaser = null;


        // Homing bullets that are still spawned get their explode module's bulletPrefab set to
        // null, and the tracking list is then emptied.
        foreach (Bullet bullet in createdHomingBulletList)
        {
            if (bullet != null && bullet.IsSpawned)
            {
                if (bullet.DestroyModule is BulletDestroyModule_Explode module)
                    module.bulletPrefab = null;
            }
        }
        createdHomingBulletList.Clear();

        #endregion

        DespawnAllBullet();

        // Coroutine Reset
        if (currentPatternCoroutine != null)
        {
            StopCoroutine(currentPatternCoroutine);
            currentPatternCoroutine = null;
        }

        // darknessStage records how far Darkness got. At stage 2, invulnerability and the client
        // darkness were started and are undone; at stage 1 or above, the canBeTarget counter was
        // lowered by one and is raised back. A cancel during the 0.5 s wait after RpcStartDarkness
        // is at stage 2, so both are undone.
        if (curDarknessCoroutine != null)
        {
            StopCoroutine(curDarknessCoroutine);
            curDarknessCoroutine = null;

            if (darknessStage >= 2)
            {
                StopInvulnerable();
                RpcOnEndDarkness();
            }
            if (darknessStage >= 1)
            {
                NetworkcanBeTarget = (sbyte)(canBeTarget + 1);
            }
            darknessStage = 0;

            // Only when the darkness animation flag had been raised do the shadow, the flag and
            // hovering need restoring.
            if (isRuningDarknessAnimation)
            {
                RpcSetShadow(true);
                NetworkisRuningDarknessAnimation = false;
                isHovering = true;
            }
        }

        if (bloodyRainCoroutine != null)
        {
            StopCoroutine(bloodyRainCoroutine);
            bloodyRainCoroutine = null;
        }

        // Stage 1 means StompCoroutine has zeroed gravity and disabled hovering while lifted, so
        // gravity scale 1 is restored to let the boss come down.
        if (stompPhase == 1)
        {
            stompPhase = 0;

            this.TopdownRigidbody.SetGravityVelocityAndScale(0f, 1f);
            isHovering = true;
        }

        // Clearing the callbacks means an animation event that arrives after the cancel invokes
        // nothing.
        selectedAttackFxPrefab = null;
        onPatternReady = null;
        onPatternAttack = null;

        CurrentAction = Unit_Askard.EAction.None;
        RpcRemoveAttackFx();
    }

    /// <summary>
    /// Client-side counterpart of the cancel. It resets the attack triggers so the animator does
    /// not take a stale edge, and it despawns every warning and ready fx this instance is holding.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();

        attackReadyTrigger.SetValue(false);
        attackDoingTrigger.SetValue(false);
        rangeAttackTrigger.SetValue(false);
        laserAttackTrigger.SetValue(false);
        laserFireTrigger.SetValue(false);
        laserEndTrigger.SetValue(false);
        stompAttackTrigger.SetValue(false);
        stompStartTrigger.SetValue(false);
        attackDoingCycleTrigger.SetValue(false);
        attackDoingCycleEndTrigger.SetValue(false);
        attackSecondTrigger.SetValue(false);


        // These warning instances are per client and created by RpcCreateHomingAttackWarning; each
        // is despawned before the list is cleared.
        if (homingWarningInstances.Count > 0)
        {
            for (int i = 0; i < homingWarningInstances.Count; ++i)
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
    /// Disables the movement collider on each client once death runs there.
    /// </summary>
    protected override void DieClientside()
    {
        base.DieClientside();

        TopdownRigidbody.MovementCollider.enabled = false;
    }

    #region Fast Move
    /// <summary>
    /// Ignored while a move is already running, so a second call cannot redirect a move in flight.
    /// Callers wait on IsMoving or time out and use ForceEndFastMove instead.
    /// </summary>
    public void StartFastMove(Vector3 movePos, System.Action endAction = null)
    {
        if (IsMoving)
            return;

        if (!isServer)
            return;

        IsMoving = true;
        curMovePoint = movePos;

        // Restarts the wind-up, so every move begins with the delay unless ChangeFastMoveInfo
        // skips it.
        movingDelayTimer.SetTimer(0f);
        curFastMoveSpeed = fastMoveSpeed;

        onEndFastMove = endAction;
    }

    [ClientRpc]
    public void RpcPlayMoveSoundEvent()
    {
        move_SoundEvent.Play();
    }

    /// <summary>
    /// Only affects a move already started: call it right after StartFastMove. Tentacle Point
    /// passes speed 150 with ignoreDelay set so the dash starts at once.
    /// </summary>
    public void ChangeFastMoveInfo(float speed, bool ignoreDelay)
    {
        if (!IsMoving)
            return;

        if (!isServer)
            return;

        if (ignoreDelay)
        {
            // Setting the ratio to 1 marks the wind-up as done, so the next Update begins steering
            // immediately.
            movingDelayTimer.Ratio = 1f;
        }

        curFastMoveSpeed = speed;
    }

    /// <summary>
    /// Normal arrival path from Update; IsMoving is cleared before the callback runs, so the
    /// callback sees the move as finished.
    /// </summary>
    private void EndFastMove()
    {
        if (!IsMoving)
            return;

        if (!isServer)
            return;

        IsMoving = false;

        onEndFastMove?.Invoke();
        onEndFastMove = null;
    }

    /// <summary>
    /// Used for timeouts and cancels; it stops the move without running the end callback.
    /// </summary>
    private void ForceEndFastMove()
    {
        if (!IsMoving)
            return;

        if (!isServer)
            return;

        IsMoving = false;
        onEndFastMove = null;
    }
    #endregion

    #region Darkness
    /// <summary>
    /// Tracked separately from currentPatternCoroutine because StartDarkness does not set the
    /// pattern handle, and CancelCurrentAction stops each one on its own.
    /// </summary>
    private Coroutine curDarknessCoroutine;

    /// <summary>
    /// Set by each pattern Start method. CreateTentacle_Point aims its first ray at it, and
    /// CreateImpactAttack fires at it, falling back to a random point when it is null.
    /// </summary>
    private Transform currentTarget;
    /// <summary>
    /// Corners of the rectangle in which PickRemainTentacle may keep a lasting tentacle; it is set
    /// from outside through SetTentacleRemainArea.
    /// </summary>
    private Vector2 remainArea_lb;
    private Vector2 remainArea_rt;
    private Coroutine currentPatternCoroutine;

    /// <summary>
    /// Server only; it overwrites currentTarget and starts the darkness sequence without checking
    /// whether another pattern is running.
    /// </summary>
    public void StartDarkness(Transform target)
    {
        if (!isServer)
            return;

        currentTarget = target;
        curDarknessCoroutine = StartCoroutine(Darkness());
    }

    /// <summary>
    /// Client side of darkness start. It hides the movement collider, plays the sound, locks the
    /// camera 2 units below the teleport point, dims the light, and replaces any existing player
    /// light with a fresh one attached to the local player.
    /// </summary>
    [ClientRpc]
    public void RpcStartDarkness()
    {
        TopdownRigidbody.MovementCollider.enabled = false;

        darknessAnimationTrigger.SetValue(true);
        if (darknessSoundEvent)
            darknessSoundEvent.Play();

        // darknessTeleportPoint is a SyncVar, so every client locks the camera to the same spot
        // the server uses as the arena centre.
        GameCamera.Instance.targetTracker.LockPosition(darknessTeleportPoint + Vector3.down * 2.0f);
        GameCamera.Instance.sunAndMoon.dayCycle.SetCustomLightColor(new Color(0.12f, 0.05f, 0.05f, 1f), false, 0.75f);
        GameCamera.Instance.SetCameraAmbientLightColor(new Color(1f, 1f, 1f, 0.25f));

        // The light follows only this client's own player, and any previous instance is destroyed
        // first so repeated starts do not stack lights.
        if (CombatManager.Instance && CombatManager.Instance.CurrentPlayer)
        {
            if (darknessPlayerLightInstance)
            {
                Destroy(darknessPlayerLightInstance);
                darknessPlayerLightInstance = null;
            }

            darknessPlayerLightInstance = Instantiate(darknessPlayerLightPrefab, CombatManager.Instance.CurrentPlayer.transform);
            darknessPlayerLightInstance.transform.localPosition = Vector3.zero;
        }
    }

    /// <summary>
    /// Reverses RpcStartDarkness: the collider is re-enabled, the player light is destroyed, and
    /// the camera lock, light colour and ambient colour are reset.
    /// </summary>
    [ClientRpc]
    public void RpcOnEndDarkness()
    {
        TopdownRigidbody.MovementCollider.enabled = true;

        if (darknessPlayerLightInstance)
        {
            Destroy(darknessPlayerLightInstance);
            darknessPlayerLightInstance = null;
        }

        GameCamera.Instance.targetTracker.UnlockPosition();
        GameCamera.Instance.sunAndMoon.dayCycle.ResetCustomLightColor();
        GameCamera.Instance.SetCameraAmbientLightColor(new Color(1f, 1f, 1f, 1f));
    }

    [ClientRpc]
    public void RpcSetShadow(bool value)
    {
        TopdownActor.SetActiveShadow(value);
    }

    /// <summary>
    /// If the server stops mid-darkness, the confined players are released here, since the
    /// coroutine will never reach its own release.
    /// </summary>
    public override void OnStopServer()
    {
        base.OnStopServer();

        if (darknessPlayerPrevent)
        {
            darknessPlayerPrevent = false;
            foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
            {
                if (playerSpawner && playerSpawner.PlayerAvatar.TopdownRigidbody.preventPositionServer)
                {
                    playerSpawner.PlayerAvatar.TopdownRigidbody.preventPositionServer.ResetPreventPositionServerAuthority();
                }
            }
        }
    }

    /// <summary>
    /// Mirrors RpcOnEndDarkness when this client stops, so a disconnect during darkness leaves no
    /// locked camera or dim light behind.
    /// </summary>
    public override void OnStopClient()
    {
        base.OnStopClient();

        if (darknessPlayerLightInstance)
        {
            Destroy(darknessPlayerLightInstance);
            darknessPlayerLightInstance = null;
        }
        GameCamera.Instance.targetTracker.UnlockPosition();
        GameCamera.Instance.sunAndMoon.dayCycle.ResetCustomLightColor();
        GameCamera.Instance.SetCameraAmbientLightColor(new Color(1f, 1f, 1f, 1f));
    }

    /// <summary>
    /// True while players are confined to the darkness box. It guards against applying the
    /// confinement twice and tells cancel and OnStopServer whether there is anything to release.
    /// </summary>
    private bool darknessPlayerPrevent = false;
    /// <summary>
    /// 0 none, 1 targetable counter lowered, 2 also invulnerable with client darkness started.
    /// </summary>
    private int darknessStage = 0;
    /// <summary>
    /// Sequence: fast move to the teleport point (cut off after 0.75 s), become untargetable,
    /// confine players to the box, become invulnerable and start client darkness, clear tentacles
    /// and bullets, run timed line lasers, then a closing wall of lines and a centre bullet, and
    /// finally restore everything over about 5 s.
    /// </summary>
    IEnumerator Darkness()
    {
        CurrentAction = Unit_Askard.EAction.Darkness;

        // A pending blood drop is stopped, and BloodyRainCoroutine also checks for the Darkness
        // action before spawning.
        if (bloodyRainCoroutine != null)
        {
            StopCoroutine(bloodyRainCoroutine);
            bloodyRainCoroutine = null;
        }

        // Move
        StartFastMove(darknessTeleportPoint);
        // If the move has not finished within 0.75 s it is force-ended, so darkness proceeds even
        // when the target cannot be reached.
        float timer = 0f;
        while (IsMoving)
        {
            timer += Time.deltaTime;
            if (timer > 0.75f)
            {
                ForceEndFastMove();
                break;
            }
            yield return null;
        }

        // Ready
        NetworkcanBeTarget = (sbyte)(canBeTarget - 1);
        // Stage 1 tells CancelCurrentAction that canBeTarget was just lowered and must be raised
        // back.
        darknessStage = 1;

        Vector2 delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));

        // Arena box around the teleport point: 10 units to each side, 3.625 up and 7.625 down. For
        // a point at (0, 0) it spans x from −10 to 10 and y from −7.625 to 3.625.
        float top = darknessTeleportPoint.y + 3.625f;
        float bottom = darknessTeleportPoint.y - 7.625f;
        float right = darknessTeleportPoint.x + 10f;
        float left = darknessTeleportPoint.x - 10f;

        // Prevent Player
        if (!darknessPlayerPrevent)
        {
            // Each player whose rigidbody has a preventPositionServer component is held inside the
            // box corners by the server.
            darknessPlayerPrevent = true;
            foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
            {
                if (playerSpawner && playerSpawner.PlayerAvatar.TopdownRigidbody.preventPositionServer)
                {
                    playerSpawner.PlayerAvatar.TopdownRigidbody.preventPositionServer.PreventPositionServerAuthority(new Vector3(left, bottom), new Vector3(right, top));
                }
            }
        }

        // Start
        StartInvulnerable();
        // Stage 2 is set before the client darkness RPC, so a cancel from this point on also
        // undoes invulnerability and the client effect.
        darknessStage = 2;
        RpcStartDarkness();
        yield return new WaitForSeconds(0.5f);

        // Existing tentacles and bullets are cleared after the 0.5 s wait, just before the arena
        // goes dark.
        foreach (AskardTentacle tentacle in tentacleList)
        {
            if (tentacle != null)
            {
                tentacle.BreakForce();
            }
        }
        tentacleList.Clear();

        DespawnAllBullet();

        // Raising this synced flag moves every client's animator from IDLE into DARKNESS.
        NetworkisRuningDarknessAnimation = true;
        isHovering = false;
        RpcSetShadow(false);
        yield return new WaitForSeconds(1.5f);

        // Attack
        int patternCount = 0;
        // The condition lets the volley block run exactly once; patternCount is incremented at its
        // end.
        while (patternCount < 1)
        {
            timer = 0f;
            while (timer < darknessLineBulletTime)
            {
                // One side is chosen per volley and shared by every player, and each player gets
                // their own line laser from that side.
                int pickLine = Random.Range(0, 4);

                foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
                {
                    if (playerSpawner)
                    {
                        // The spawn point is within one unit of the player, clamped into the box,
                        // and then snapped onto the chosen edge. It keeps the player's other
                        // coordinate, so the line runs through the player's column or row.
                        Vector3 spawnPos = playerSpawner.transform.position + (Vector3)Random.insideUnitCircle * Random.Range(0f, 1f);

                        spawnPos.x = Mathf.Clamp(spawnPos.x, left, right);
                        spawnPos.y = Mathf.Clamp(spawnPos.y, bottom, top);
                        Vector3 pos = spawnPos;
                        float angle = 0;

                        // Edge and angle pairs: 0 is the bottom edge at 0°, 1 the left edge at
                        // −90°, 2 the top edge at 180°, and 3 the right edge at 90°.
                        switch (pickLine)
                        {
                            case 0:
                                pos.y = bottom;
                                angle = 0;
                                break;
                            case 1:
                                pos.x = left;
                                angle = -90f;
                                break;
                            case 2:
                                pos.y = top;
                                angle = 180f;
                                break;
                            case 3:
                                pos.x = right;
                                angle = 90f;
                                break;
                        }

                        AskardDarknessLaser darknessLine = Instantiate(darknessLaserPrefab, pos, Quaternion.identity);
                        darknessLine.Initialize(this, darknessLaserDamage, angle, 0.4f);

                        // Spawned with that player's GameObject as owner, unlike the closing wall
                        // below, which is spawned without an owner and uses the _AllPlayer prefab.
                        NetworkServer.Spawn(darknessLine.gameObject, playerSpawner.gameObject);
                    }
                }


                // The gap between volleys shrinks linearly from 1.25 s to 0.45 s as the
                // accumulated timer reaches 85% of darknessLineBulletTime. With 5 s: at timer 0
                // the gap is 1.25; at 2.125 the ratio is 0.5, giving 0.85; from 4.25 onward it is
                // 0.45. The timer advances by these gaps, not by real frame time.
                float pRatio = timer / darknessLineBulletTime;
                float delay = Mathf.Lerp(1.25f, 0.45f, Mathf.Clamp(pRatio / 0.85f, 0f, 1f));
                timer += delay;
                yield return new WaitForSeconds(delay);
            }

            yield return new WaitForSeconds(1f);

            // Last
            int lastDir = Random.Range(0, 4);
            // The centre of the closing wall sits on one of the four box edges; the side edges use
            // a point 2 units below the teleport point's y.
            Vector3 lineCenterPos = Vector3.zero;

            switch (lastDir)
            {
                case 0:
                    lineCenterPos = new Vector3(darknessTeleportPoint.x, bottom);
                    break;
                case 1:
                    lineCenterPos = new Vector3(left, darknessTeleportPoint.y - 2f);
                    break;
                case 2:
                    lineCenterPos = new Vector3(darknessTeleportPoint.x, top);
                    break;
                case 3:
                    lineCenterPos = new Vector3(right, darknessTeleportPoint.y - 2f);
                    break;
            }

            // lineDir runs along the chosen edge, so pairs of lines spread sideways from the
            // centre while sharing that edge's angle.
            int lineCount = 4;
            Vector3 lineDir = Vector3.zero;
            float spawnAngle = 0f;
            switch (lastDir)
            {
                case 0:
                    lineDir = Vector3.right;
                    spawnAngle = 0f;
                    break;
                case 1:
                    lineDir = Vector3.up;
                    spawnAngle = -90f;
                    break;
                case 2:
                    lineDir = Vector3.right;
                    spawnAngle = 180f;
                    break;
                case 3:
                    lineDir = Vector3.up;
                    spawnAngle = 90f;
                    break;
            }

            // Pairs are spawned from the outermost inward. For each i, two mirrored lines sit at
            // ±(i·lastLineDistance + lastLineCenterArea); with the 1.5 defaults the offsets are 6,
            // 4.5, 3 and 1.5.
            for (int i = lineCount - 1; i >= 0; i--)
            {
                for (int add = 1; add >= -1; add -= 2)
                {
                    Vector3 createPos = lineCenterPos + (lineDir * i * lastLineDistance + lineDir * lastLineCenterArea) * add;
                    AskardDarknessLaser darknessLine = Instantiate(darknessLaserPrefab_AllPlayer, createPos, Quaternion.identity);
                    // The last argument is lastLineDelay·i + 1. With the 0.2 default the pairs are
                    // spawned at 0, 0.2, 0.4 and 0.6 s with values 1.6, 1.4, 1.2 and 1.0, so spawn
                    // time plus value is 1.6 s for every pair.
                    darknessLine.Initialize(this, darknessLaserDamage, spawnAngle, lastLineDelay * i + 1f);
                    NetworkServer.Spawn(darknessLine.gameObject);
                }
                yield return new WaitForSeconds(lastLineDelay);
            }

            yield return new WaitForSeconds(0.5f);

            // CreateBullet
            switch (lastDir)
            {
                // The centre bullet starts one unit outside the chosen edge, pushed away from the
                // arena's middle.
                case 0:
                    lineCenterPos = lineCenterPos + Vector3.down;
                    break;
                case 1:
                    lineCenterPos = lineCenterPos + Vector3.left;
                    break;
                case 2:
                    lineCenterPos = lineCenterPos + Vector3.up;
                    break;
                case 3:
                    lineCenterPos = lineCenterPos + Vector3.right;
                    break;
            }

            // The bullet's direction point is built from the angle −90·lastDir, placed 5 units
            // from the start.
            Bullet.Pool.Spawn(darknessCenterBulletPrefab, lineCenterPos, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * darknessCenterBulletDamage, 75, 8.5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                0, lineCenterPos, lineCenterPos + BratavexUtility.GetVector3FromAngle(-90f * lastDir) * 5);
            patternCount++;
        }

        // The boss is snapped back onto the teleport point before teardown, in case the opening
        // move was cut off early.
        ReqSetPosition(darknessTeleportPoint, true);
        yield return new WaitForSeconds(3f);
        RpcOnEndDarkness();

        if (darknessPlayerPrevent)
        {
            foreach (var playerSpawner in PlayerSpawner.MultiplayerList)
            {
                if (playerSpawner && playerSpawner.PlayerAvatar.TopdownRigidbody.preventPositionServer)
                {
                    playerSpawner.PlayerAvatar.TopdownRigidbody.preventPositionServer.ResetPreventPositionServerAuthority();
                }
            }

            darknessPlayerPrevent = false;
        }

        // Invulnerability, targetability, the shadow, the darkness animation and hovering are
        // restored only 2 s after the players are released, and darknessStage returns to 0 so a
        // later cancel does nothing for darkness.
        yield return new WaitForSeconds(2f);
        StopInvulnerable();
        NetworkcanBeTarget = (sbyte)(canBeTarget + 1);
        darknessStage = 0;
        RpcSetShadow(true);
        NetworkisRuningDarknessAnimation = false;
        isHovering = true;
        CurrentAction = Unit_Askard.EAction.None;
    }
    #endregion

    #region Pattern : Tentacle Point
    /// <summary>
    /// Sets the rectangle used by PickRemainTentacle; until it is called, both corners are zero
    /// vectors.
    /// </summary>
    public void SetTentacleRemainArea(Vector2 lb, Vector2 rt)
    {
        remainArea_lb = lb;
        remainArea_rt = rt;
    }

    /// <summary>
    /// Works on a copy of the list but marks the shared TentaclePointData objects, so the marks
    /// reach the original list. It first drops points outside the rectangle or within
    /// noRemainTentacleRadius of the boss in 2D, then marks up to remainCount random survivors; if
    /// none survive, nothing is marked.
    /// </summary>
    private void PickRemainTentacle(List<TentaclePointData> tentacleList, int remainCount)
    {
        int i = 0;
        while (i < tentacleList.Count)
        {
            Vector3 point = tentacleList[i].point;

            // The comparisons are strict, so a point lying exactly on the rectangle's border is
            // kept.
            if (remainArea_lb.x > point.x
                || remainArea_lb.y > point.y
                || remainArea_rt.x < point.x
                || remainArea_rt.y < point.y)
            {
                tentacleList.RemoveAt(i);
                continue;
            }

            // The index only advances when nothing was removed, because RemoveAt shifts the next
            // element into slot i.
            bool condition = true;

            if (((Vector2)(tentacleList[i].point - transform.position)).magnitude < noRemainTentacleRadius)
            {
                tentacleList.RemoveAt(i);
                condition = false;
            }

            if (condition)
                i++;
        }

        // Each chosen point is removed from the copy, so the same point is never picked twice.
        for (int q = 0; q < remainCount && tentacleList.Count > 0; ++q)
        {
            var data = tentacleList.GetRandom();
            data.SetRemain();
            tentacleList.Remove(data);
        }
    }

    [ClientRpc]
    public void RpcCreateTentacleFx(Vector3 pos)
    {
        SpriteFx.Pool.Spawn(tentacleWarningFxPrefab, pos);
    }

    public Vector3 tentacleAttackPoint;

    public AskardTentacle tentaclePrefab;
    public GameObject tentacleWarningFxPrefab;
    [Header("Tentacle")]
    public List<GameObject> tentacleBulletPrefabs = new List<GameObject>();
    public float tentacleOffset = 0.6f;

    /// <summary>
    /// Fill and wave lines extend from each line anchor: up by tentacleAreaTop and down by
    /// tentacleAreaBottom for group 0, right by tentacleAreaRight and left by tentacleAreaLeft for
    /// group 1.
    /// </summary>
    public float tentacleAreaTop = 7f;
    public float tentacleAreaBottom = 6f;
    public float tentacleAreaLeft = 11f;
    public float tentacleAreaRight = 11f;
    /// <summary>
    /// Lasting tentacles are not placed closer to the boss than this distance.
    /// </summary>
    public float noRemainTentacleRadius = 2f;

    private List<AskardTentacle> tentacleList = new List<AskardTentacle>();
    private List<TentaclePointData> tentaclePointDataList = new List<TentaclePointData>();
    [Header("Tentacle Pattern : Point")]
    public float tentaclePointDistance = 1.5f;
    public float tentaclePointMoveDelay = 0.5f;
    public float tentaclePointAttackDelay = 0.2f;
    public float tentaclePointRandomAngle = 5f;
    /// <summary>
    /// Server only; it stores the target used to aim the first ray in CreateTentacle_Point and
    /// starts the three-round dash-and-burst pattern.
    /// </summary>
    public void StartTentacle_Point(Transform target)
    {
        if (!isServer)
            return;

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(TentaclePointCoroutine());
    }

    /// <summary>
    /// Three rounds. Each plays the ready pose, enters the looping strike, dashes to the clamped
    /// looking position at speed 150 (cut off after 1 s), ends the loop, and on the attack event
    /// queues a burst of rays around the boss. The second round leaves one lasting tentacle.
    /// </summary>
    public IEnumerator TentaclePointCoroutine()
    {
        CurrentAction = Unit_Askard.EAction.Tentacle_Point;
        #region Pattern

        int attackCount = 3;
        int count = 0;
        while (count < attackCount)
        {
            if (count != 0)
            {
                yield return new WaitForSeconds(tentaclePointMoveDelay);
            }

            Vector2 delta = CurrentLookingPosition - (Vector2)transform.position;
            RpcSetDir(Mathf.Sign(delta.x));
            RpcSetAnimationTrigger(0);

            bool isReady = false;
            // The lambda captures the local flag, so AttackReadyEndAnimation invoking it releases
            // this wait loop.
            onPatternReady = () => { isReady = true; };
            while (!isReady)
            {
                yield return null;
            }

            RpcSetAnimationTrigger(1);
            // The first round gets a longer 0.5 s wind-up and the opening fx; later rounds use the
            // cycle fx and wait 0.25 s.
            if (count == 0)
            {
                selectedAttackFxPrefab = attackPointFxPrefab;
                yield return new WaitForSeconds(0.5f);
            }
            else
            {
                selectedAttackFxPrefab = attackPointCycleFxPrefab;
                yield return new WaitForSeconds(0.25f);
            }

            // The dash target is the current looking position clamped to the box around
            // centerPoint.
            Vector3 targetPoint = CurrentLookingPosition;

            targetPoint.x = Mathf.Clamp(targetPoint.x, centerPoint.x - 11f, centerPoint.x + 11f);
            targetPoint.y = Mathf.Clamp(targetPoint.y, centerPoint.y - 5.5f, centerPoint.y + 5.5f);

            StartFastMove(targetPoint);
            // This must follow StartFastMove: it skips the wind-up and raises the speed for this
            // dash only.
            ChangeFastMoveInfo(150f, true);
            // If the dash takes longer than 1 s, it is force-ended so the round continues even if
            // the point is unreachable.
            float moveTime = 0f;
            while (IsMoving)
            {
                moveTime += Time.deltaTime;
                if (moveTime > 1f)
                {
                    ForceEndFastMove();
                    break;
                }
                yield return null;
            }

            yield return new WaitForSeconds(tentaclePointAttackDelay);

            RpcSetAnimationTrigger(2);
            bool isStartAttack = false;
            // On the attack event the loop fx is swapped for the doing fx, but only when a doing
            // prefab is assigned.
            onPatternAttack = () => {
                isStartAttack = true;

                if (attackPointDoingFxPrefab != null)
                {
                    RpcRemoveAttackFx();
                    RpcCreateAttackPointDoingFx();
                }
            };
            while (!isStartAttack)
            {
                yield return null;
            }

            // The middle round (count 1) asks for one lasting tentacle; the other two rounds spawn
            // bullets only.
            int remainCount = (count == 1) ? 1 : 0;
            CreateTentacle_Point(remainCount);
            RpcPlayPointSoundEvent();
            count++;
        }
        #endregion

        yield return new WaitForSeconds(1f);
        CurrentAction = Unit_Askard.EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcCreateAttackPointDoingFx()
    {
        SpriteFx shockFx = SpriteFx.Pool.Spawn(attackPointDoingFxPrefab, transform.position + Vector3.down * 0.0001f);
        shockFx.Direction = TopdownRigidbody.Direction;
    }

    [ClientRpc]
    public void RpcPlayPointSoundEvent()
    {
        point_SoundEvent.Play();
    }

    /// <summary>
    /// Casts straight rays of points outward from the boss. There are 4 rays at 90° spacing, or 6
    /// at 60° in hard mode, each up to 15 steps of tentaclePointDistance, and a ray stops at the
    /// first tile. Each point's delay is its step index × 0.05 s, so the burst spreads outward.
    /// </summary>
    public void CreateTentacle_Point(int remainCount)
    {
        int randomFixDir = Random.Range(0, 2);

        int radius = 15;

        List<Vector3> lastCastPoints = new List<Vector3>();
        List<TentaclePointData> pointList = new List<TentaclePointData>();
        Dictionary<int, Vector3> lastAddPoints = new Dictionary<int, Vector3>();
        Dictionary<int, bool> checkPoints = new Dictionary<int, bool>();

        // This list holds only the boss position, so the outer loop runs a single time.
        lastCastPoints.Add(transform.position);

        // With no target, the ray fan starts at 0° or 45° at random; with a target, the first ray
        // points at it.
        float angleOffset = 45f * randomFixDir;

        if (currentTarget != null)
        {
            angleOffset = BratavexUtility.GetAngle(currentTarget.position - transform.position);
        }

        // With 4 rays at 90° or 6 at 60°, the fan covers the full circle either way.
        int count = 4;
        float angleDistance = 90f;

        if (HardPatternActivated)
        {
            count = 6;
            angleDistance = 60f;
        }

        // Create Point 
        for (int i = 0; i < lastCastPoints.Count; i++)
        {
            for (int q = 0; q < count; q++)
            {
                if (!checkPoints.ContainsKey(q))
                {
                    checkPoints.Add(q, false);
                }

                if (!lastAddPoints.ContainsKey(q))
                {
                    lastAddPoints.Add(q, lastCastPoints[i]);
                }

                float randomOffset = 0;
                // Each ray's base angle is its index times the spacing, added to angleOffset, and
                // grows from its own last placed point stored in lastAddPoints.
                float fixAngle = q * angleDistance;
                for (int j = 0; j < radius; j++)
                {
                    // Once a ray has hit a tile, its remaining steps are skipped.
                    if (checkPoints[q])
                    {
                        break;
                    }

                    Vector3 castDir = BratavexUtility.GetVector3FromAngle(angleOffset + fixAngle + Random.Range(-randomOffset, randomOffset));
                    Vector3 castPos = lastAddPoints[q] + (castDir) * tentaclePointDistance;

                    // The first point sits half a step out, so with a distance of 1.5 the points
                    // fall at 0.75, 2.25, 3.75 and so on from the boss.
                    if (j == 0)
                    {
                        castPos = castPos - castDir * tentaclePointDistance * 0.5f;
                    }

                    bool isCast = true;
                    int castCount = BratavexPhysics2D.OverlapCircle(castPos, 0.1f, hits, CombatManager.TileLayerMask);
                    for (int z = 0; z < castCount; z++)
                    {
                        if (CombatManager.Instance.IsTile(hits[z].transform.gameObject))
                        {
                            isCast = false;
                            checkPoints[q] = true;
                            break;
                        }
                    }

                    // Jitter widens by a fifth of tentaclePointRandomAngle per step up to the cap.
                    // With 5°, the first step uses 0 and later steps allow ±1, ±2, ±3, ±4 and then
                    // ±5.
                    randomOffset += tentaclePointRandomAngle / 5.0f;
                    if (randomOffset >= tentaclePointRandomAngle)
                    {
                        randomOffset = tentaclePointRandomAngle;
                    }

                    // A blocked position adds no point; the flag set above ends that ray on the
                    // next step.
                    if (isCast)
                    {
                        TentaclePointData data = new TentaclePointData(castPos, j * 0.05f);
                        pointList.Add(data);

                        lastAddPoints[q] = castPos;
                    }
                }
            } 
        }

        if (remainCount > 0)
        {
            // Copying keeps PickRemainTentacle's removals out of pointList while its remain marks
            // still apply to the shared objects.
            List<TentaclePointData> pickortentaclePointDataList = new List<TentaclePointData>(pointList.ToArray());
            PickRemainTentacle(pickortentaclePointDataList, remainCount);
        }

        // Queued for the server Update, which spawns each point when its own delay expires.
        tentaclePointDataList.AddRange(pointList);
    }
    #endregion

    #region Pattern : Tentacle Line
    [Header("Tentacle Pattern : Line")]
    public float tentacleLineDelay = 0.2f;
    public float tentacleLineMoveDelay = 0.2f;
    public float tentacleLineMoveLength = 1.5f;
    public float tentacleLineDistance = 0.75f;

    private Vector3 savedTargetPosition = Vector3.zero;

    public void StartTentacle_Line(Transform target)
    {
        if (!isServer)
            return;

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(TentacleLineCoroutine());
    }

    /// <summary>
    /// Three lines. Even lines play the ready pose and main strike, odd lines play the second
    /// strike. Each line marches up to 20 steps from the boss toward the looking position, stopping
    /// at a tile, and places three points around every step; the middle line leaves one lasting
    /// tentacle.
    /// </summary>
    public IEnumerator TentacleLineCoroutine()
    {
        CurrentAction = Unit_Askard.EAction.Tentacle_Line;
        #region Pattern
        int lineCount = 3;
        int count = 0;
        while (count < lineCount)
        {
            if (count != 0)
            {
                yield return new WaitForSeconds(tentacleLineDelay);
            }


            Vector2 delta = CurrentLookingPosition - (Vector2)transform.position;
            RpcSetDir(Mathf.Sign(delta.x));

            // Odd lines skip the ready pose and use ATTACK_SECOND, whose edge leaves IDLE or
            // ATTACK_END directly.
            if (count % 2 == 0)
            {
                RpcSetAnimationTrigger(0);

                bool isReady = false;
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
            onPatternAttack = () => {
                isStartAttack = true;
            };
            while (!isStartAttack)
            {
                yield return null;
            }
            // Spawn

            Vector3 curSpawnPos = transform.position;
            // The aim is fixed once from the boss to the looking position; the per-step jitter
            // below bends the path randomly around it.
            float angle = BratavexUtility.GetAngleFromVector((CurrentLookingPosition - (Vector2)curSpawnPos).normalized);
            List<Vector3> cashList = new List<Vector3>();

            float randomOffset = 0;
            // The path is at most 20 steps of tentacleLineMoveLength; the first step that overlaps
            // a tile ends it without being added.
            for (int i = 0; i < 20; i++)
            {
                bool block = false;
                curSpawnPos = curSpawnPos + BratavexUtility.GetVector3FromAngle(angle + Random.Range(-randomOffset, randomOffset)) * tentacleLineMoveLength;

                int castCount = BratavexPhysics2D.OverlapCircle(curSpawnPos, 0.1f, hits, CombatManager.TileLayerMask);
                for (int q = 0; q < castCount; q++)
                {
                    if (CombatManager.Instance.IsTile(hits[q].transform.gameObject))
                    {
                        block = true;
                        break;
                    }
                }

                // Jitter grows by a tenth of tentaclePointRandomAngle per step, so with 5° it
                // reaches the ±5° cap after 10 steps.
                randomOffset += tentaclePointRandomAngle / 10.0f;

                if (randomOffset >= tentaclePointRandomAngle)
                {
                    randomOffset = tentaclePointRandomAngle;
                }

                if (block)
                {
                    break;
                }

                cashList.Add(curSpawnPos);
            }

            List<TentaclePointData> pointList = new List<TentaclePointData>();
            float lineDistance = tentacleLineDistance;

            // With the 0.75 default this gives 1.0125: side points sit 1.0125 + 0.1·cycle away, so
            // they widen along the path, and the forward point sits at half of it, 0.50625.
            lineDistance *= 1.35f;

            Vector3 lastPoint = transform.position;
            int cycle = 0;
            foreach (Vector3 castPos in cashList)
            {
                cycle++;
                // The heading is measured from the previous step, so the side points follow each
                // bend of the path.
                angle = BratavexUtility.GetAngle(castPos - lastPoint);

                // The offsets −90, 0 and 90 give a left point, a forward point and a right point
                // for each step.
                for (int i = -90; i <= 90; i += 90)
                {
                    Vector3 point = castPos + BratavexUtility.GetVector3FromAngle(angle + i) * ((i != 0) ? (lineDistance + 0.1f * cycle) : lineDistance * 0.5f);

                    bool isCast = true;
                    int castCount = BratavexPhysics2D.OverlapCircle(point, 0.25f, hits, CombatManager.TileLayerMask);
                    for (int j = 0; j < castCount; j++)
                    {
                        if (CombatManager.Instance.IsTile(hits[j].transform.gameObject))
                        {
                            isCast = false;
                            break;
                        }
                    }

                    if (isCast)
                    {
                        // The delay is tentacleLineMoveDelay times the step's index, so with 0.2
                        // the steps fire at 0, 0.2, 0.4 s and so on, running outward from the
                        // boss.
                        TentaclePointData data = new TentaclePointData(point, tentacleLineMoveDelay * cashList.IndexOf(castPos));
                        pointList.Add(data);
                    }
                }

                lastPoint = castPos;
            }

            if (pointList.Count > 0)
            {
                // The lasting tentacle is chosen only on the second line (count 1).
                if (count == 1)
                {
                    List<TentaclePointData> pickortentaclePointDataList = new List<TentaclePointData>(pointList.ToArray());
                    PickRemainTentacle(pickortentaclePointDataList, 1);
                }

                tentaclePointDataList.AddRange(pointList);
            }
            RpcPlayLineSoundEventOnPatternChap2();
            count++;
        }
        #endregion

        yield return new WaitForSeconds(0.5f);
        CurrentAction = Unit_Askard.EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcPlayLineSoundEventOnPatternChap2()
    {
        Line_SoundEvent.Play();
    }
    #endregion

    #region Pattern : Tentacle Fill
    [Header("Tentacle Pattern : Fill")]
    public int tentacleCountFillLine = 7;
    public int tentacleCountFillLine_H = 16;
    public float tentacleFillDelay = 1f;
    private List<List<Transform>> tentacleFillLines = new List<List<Transform>>();
    /// <summary>
    /// Each call adds one anchor group: the full list for Fill, the even indices to wave group A
    /// and the odd indices to group B. The first call becomes group 0 and the second group 1, and
    /// Fill and Wave index groups 0 and 1, so both calls must happen before those patterns run.
    /// </summary>
    public void SetTentacleLine(Transform[] lines)
    {
        List<Transform> lineList = new List<Transform>();
        lineList.AddRange(lines);
        List<Transform> aFill = new List<Transform>();
        List<Transform> bFill = new List<Transform>();

        for (int i = 0; i < lines.Length; i++)
        {
            if (i % 2 == 0)
            {
                aFill.Add(lines[i]);
            }
            else
            {
                bFill.Add(lines[i]);
            }
        }

        // Wave group A takes indices 0, 2, 4 and so on, and group B takes 1, 3, 5 and so on,
        // matching the parity split Fill uses.
        tentacleWaveLines_A.Add(aFill);
        tentacleWaveLines_B.Add(bFill);
        tentacleFillLines.Add(lineList);
    }
    public void StartTentacle_Fill(Transform target)
    {
        if (!isServer)
            return;

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(TentacleFillCoroutine());
    }
    /// <summary>
    /// After the ready pose and strike, four volleys fire 1 s apart and alternate between the two
    /// anchor groups. Each volley finds the line nearest the looking position and fills every other
    /// line of that parity, and one random volley among the first three leaves a lasting tentacle.
    /// </summary>
    private IEnumerator TentacleFillCoroutine()
    {
        CurrentAction = Unit_Askard.EAction.Tentacle_Fill;
        #region Pattern
        Vector2 delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));
        RpcSetAnimationTrigger(0);

        bool isReady = false;
        onPatternReady = () => { isReady = true; };
        while (!isReady)
        {
            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForSeconds(0.5f);

        RpcSetAnimationTrigger(3);
        selectedAttackFxPrefab = attackFxPrefab;

        bool isStartAttack = false;
        onPatternAttack = () => {
            isStartAttack = true;
        };

        while (!isStartAttack)
        {
            yield return new WaitForEndOfFrame();
        }
        // Spawn

        // Range
        // Use Line
        int dir = Random.Range(0, 2);   // 0 = Horizontal Fill, 1 = Veritcal Fill

        // This random start is overwritten in every volley by the parity of the nearest line.
        int startIndex = Random.Range(0, 2); // 0 = Odd, 1 = Even

        // The values 0 to 2 pick which volley leaves a lasting tentacle; the fourth volley (count
        // 3) never does.
        int remainChance = Random.Range(0, 3);

        int lineCount = 4;
        int count = 0;

        while (count < lineCount)
        {
            int minLineIndex = -1;
            
            if (count != 0)
            {
                yield return new WaitForSeconds(tentacleFillDelay);
            }

            #region Pick Index
            // Finds the line nearest the looking position: group 0 compares x distance, group 1
            // compares y distance. Ties keep the earlier line.
            for (int i = 0; i < tentacleFillLines[dir].Count; i++)
            {
                if (minLineIndex == -1)
                {
                    minLineIndex = i;
                    continue;
                }

                Vector3 deltae = tentacleFillLines[dir][minLineIndex].position - (Vector3)CurrentLookingPosition;
                Vector3 deltaNext = tentacleFillLines[dir][i].position - (Vector3)CurrentLookingPosition;

                if (dir == 0) // Hori
                {
                    if (Mathf.Abs(deltae.x) > Mathf.Abs(deltaNext.x))
                    {
                        minLineIndex = i;
                    }
                }
                else // Vert
                {
                    if (Mathf.Abs(deltae.y) > Mathf.Abs(deltaNext.y))
                    {
                        minLineIndex = i;
                    }
                }
            }

            // Starting from the nearest line's parity guarantees that line is included in this
            // volley.
            startIndex = minLineIndex % 2;
            #endregion

            // If a cancel or another pattern changed the action during the wait, the coroutine
            // stops before queuing more points.
            if (CurrentAction != Unit_Askard.EAction.Tentacle_Fill)
                yield break;

            List<TentaclePointData> pointList = new List<TentaclePointData>();

            for (int i = startIndex; i < tentacleFillLines[dir].Count; i+=2)
            {
                Vector3 startPointA;
                if (dir == 0)
                {
                    startPointA = tentacleFillLines[dir][i].position + Vector3.up * tentacleAreaTop;
                }
                else
                {
                    startPointA = tentacleFillLines[dir][i].position + Vector3.right * tentacleAreaRight;
                }

                Vector3 startPointB;
                if (dir == 0)
                {
                    startPointB = tentacleFillLines[dir][i].position + Vector3.down * tentacleAreaBottom;
                }
                else
                {
                    startPointB = tentacleFillLines[dir][i].position + Vector3.left * tentacleAreaLeft;
                }

                int lineTotalPoint;
                float lerp;
                if (dir == 0)
                {
                    lineTotalPoint = tentacleCountFillLine;
                }
                else
                {
                    lineTotalPoint = tentacleCountFillLine_H;
                }
                // Points sit at the centres of equal segments along the line. With 7 points, lerp
                // is 1/7 and t = 1/14 + q/7; over the default 13-unit span (7 up, 6 down) they are
                // about 1.86 apart, starting about 0.93 from the top.
                lerp = 1f / (float)lineTotalPoint;

                for (int q = 0; q < lineTotalPoint; q++)
                {
                    // The interpolation runs from the A end to the B end: from top to bottom in
                    // group 0, and from right to left in group 1.
                    Vector3 point = Vector3.Lerp(startPointA, startPointB, lerp * 0.5f + (lerp * q));

                    Vector3 tentacleOFFSETDir;
                    if (dir == 0) // Hori
                    {
                        tentacleOFFSETDir = Vector3.right;
                    }
                    else
                    {
                        tentacleOFFSETDir = Vector3.up;
                    }

                    // Each point is jittered by up to ±tentacleOffset across the line, with the
                    // default 0.6, so rows are not perfectly straight.
                    TentaclePointData data = new TentaclePointData(point + tentacleOFFSETDir * Random.Range(-tentacleOffset, tentacleOffset), 0f);
                    pointList.Add(data);
                }
            }

            if (count == remainChance)
            {
                List<TentaclePointData> pickortentaclePointDataList = new List<TentaclePointData>(pointList.ToArray());
                PickRemainTentacle(pickortentaclePointDataList, 1);
            }

            tentaclePointDataList.AddRange(pointList);
            RpcPlayFillSoundEvent();

            // Groups alternate each volley, so the fill switches between the two line directions.
            dir++;
            dir %= 2;
            count++;
        }


        yield return new WaitForSeconds(0.5f);
        #endregion

        CurrentAction = Unit_Askard.EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcPlayFillSoundEvent()
    {
        fill_SoundEvent.Play();
    }
    #endregion

    #region Pattern : Tentacle Wave
    [Header("Tentacle Pattern : Wave")]
    public int tentacleCountWaveLine = 7;
    public int tentacleCountWaveLine_H = 16;
    public float tentacleWaveDelay = 0.25f;
    private List<List<Transform>> tentacleWaveLines_A = new List<List<Transform>>();
    private List<List<Transform>> tentacleWaveLines_B = new List<List<Transform>>();
    public void StartTentacle_Wave(Transform target)
    {
        if (!isServer)
            return;

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(CreateTentacleWave());
    }

    /// <summary>
    /// After the ready pose and strike, four passes run 0.75 s apart, all in one random anchor
    /// group. Each pass sweeps one parity set line by line with tentacleWaveDelay between lines,
    /// and the parity set and sweep direction flip after every pass.
    /// </summary>
    private IEnumerator CreateTentacleWave()
    {
        CurrentAction = Unit_Askard.EAction.Tentacle_Wave;
        #region Pattern
        Vector2 delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));
        RpcSetAnimationTrigger(0);

        bool isReady = false;
        onPatternReady = () => { isReady = true; };
        while (!isReady)
        {
            yield return new WaitForEndOfFrame();
        }
        yield return new WaitForSeconds(0.5f);
        RpcSetAnimationTrigger(3);
        selectedAttackFxPrefab = attackFxPrefab;

        bool isStartAttack = false;
        onPatternAttack = () => {
            isStartAttack = true;
        };

        while (!isStartAttack)
        {
            yield return new WaitForEndOfFrame();
        }
         

        // Spawn
        savedTargetPosition = CurrentLookingPosition;

        // Unlike Fill, the group chosen here stays the same for all four passes.
        int dir = Random.Range(0, 2);   // 0 = Horizontal Fill, 1 = Veritcal Fill
        // 0 starts the sweeps with wave group A (even indices), 1 with group B (odd indices).
        int startLineIndex = Random.Range(0, 2); // 0 = Odd, 1 = Even
        // +1 sweeps from index 0 upward and −1 from the last index downward; the sign is also the
        // step added to i.
        int startWaveDir = (Random.Range(0, 2) == 0) ? 1 : -1; // 0 = Left Start, Else = Right Start

        // The values 0 to 2 choose the pass that may leave a lasting tentacle, so the fourth pass
        // never does.
        int remainChance = Random.Range(0, 3);

        int lineCount = 4;
        int count = 0;

        while (count < lineCount)
        {
            if (count != 0)
            {
                yield return new WaitForSeconds(0.75f);
            }

            // Checked only between passes; the per-line waits inside a pass run without this
            // check.
            if (CurrentAction != Unit_Askard.EAction.Tentacle_Wave)
                yield break;

            List<Transform> pickedLine;
            if (startLineIndex == 0)
            {
                pickedLine = tentacleWaveLines_A[dir];
            }
            else
            {
                pickedLine = tentacleWaveLines_B[dir];
            }

            // Within the chosen pass, only the line at this index leaves a lasting tentacle.
            int remainCheckLineIndex = Random.Range(0, pickedLine.Count);

            // The start index depends on the sweep direction, and the loop below exits once i
            // leaves the range 0 to Count−1 on the side it is heading toward.
            int i = -1;
            if (startWaveDir > 0) // L TO R
            {
                i = 0;
            }
            else
            {
                i = pickedLine.Count - 1;
            }
            
            while (true)
            {
                if (startWaveDir > 0) // L TO R
                {
                    if (i >= pickedLine.Count)
                        break;
                }
                else
                {
                    if (i < 0)
                        break;
                }

                Vector3 startPointA;
                if (dir == 0)
                {
                    startPointA = pickedLine[i].position + Vector3.up * tentacleAreaTop;
                }
                else
                {
                    startPointA = pickedLine[i].position + Vector3.right * tentacleAreaRight;
                }

                Vector3 startPointB;
                if (dir == 0)
                {
                    startPointB = pickedLine[i].position + Vector3.down * tentacleAreaBottom;
                }
                else
                {
                    startPointB = pickedLine[i].position + Vector3.left * tentacleAreaLeft;
                }

                List<TentaclePointData> pointList = new List<TentaclePointData>();

                int lineTotalPoint;
                float lerp;
                if (dir == 0)
                {
                    lineTotalPoint = tentacleCountWaveLine;
                }
                else
                {
                    lineTotalPoint = tentacleCountWaveLine_H;
                }
                lerp = 1f / (float)lineTotalPoint;

                for (int q = 0; q < lineTotalPoint; q++)
                {
                    Vector3 point = Vector3.Lerp(startPointA, startPointB, lerp * 0.5f + lerp * q);

                    Vector3 tentacleOFFSETDir;
                    if (dir == 0) // Hori
                    {
                        tentacleOFFSETDir = Vector3.right;
                    }
                    else
                    {
                        tentacleOFFSETDir = Vector3.up;
                    }

                    TentaclePointData data = new TentaclePointData(point + tentacleOFFSETDir * Random.Range(-tentacleOffset, tentacleOffset), 0f);
                    pointList.Add(data);
                }

                if (count == remainChance && i == remainCheckLineIndex)
                {
                    List<TentaclePointData> pickortentaclePointDataList = new List<TentaclePointData>(pointList.ToArray());
                    PickRemainTentacle(pickortentaclePointDataList, 1);
                }

                tentaclePointDataList.AddRange(pointList);
                RpcPlayWaveSoundEvent();
                // Each line is queued separately, so a pass over n lines takes n ×
                // tentacleWaveDelay; with 4 lines and 0.25 s that is 1 s.
                yield return new WaitForSeconds(tentacleWaveDelay);
                i += startWaveDir;
            }

            // Alternating the parity set and reversing the direction make consecutive passes cover
            // the lines the previous pass skipped, sweeping back the other way.
            startLineIndex++;
            startLineIndex %= 2;
            startWaveDir *= -1;
            count++;
        }

        yield return new WaitForSeconds(1f);
        #endregion

        CurrentAction = Unit_Askard.EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcPlayWaveSoundEvent()
    {
        wave_SoundEvent.Play();
    }
    #endregion


    #region Pattern : HomingBullet
    [Header("Homing Bullet")]
    public GameObject homingBulletPrefab;
    public GameObject bulletCreateFxPrefab;

    public float homingBulletWarningTime = 1f;
    private List<UI_AOEWarning> homingWarningInstances = new List<UI_AOEWarning>();
    private List<Bullet> createdHomingBulletList = new List<Bullet>();

    public void StartHomingBullet(Transform target, Vector2 centerPos)
    {
        if (!isServer)
            return;

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(HomingBulletCoroutine(centerPos));
    }

    /// <summary>
    /// Runs per client and is skipped when the combat manager hides this unit's warnings. It
    /// replaces any earlier warnings with five ellipses at 72° steps, 3 units out, with y squashed
    /// to 0.75, matching the regular bullet spawn points used by the server.
    /// </summary>
    [ClientRpc]
    private void RpcCreateHomingAttackWarning()
    {
        if (CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(this))
            return;

        if (homingWarningInstances.Count > 0)
        {
            for (int i = 0; i < homingWarningInstances.Count; ++i)
            {
                homingWarningInstances[i].Despawn();
            }
            homingWarningInstances.Clear();
        }

        int bulletCount = 5;

        for (int i = 0; i < bulletCount; ++i)
        {
            // Angles 0, 72, 144, 216 and 288 degrees; scaling y by 0.75 makes the ring an ellipse.
            Vector3 delta = BratavexUtility.GetVector3FromAngle((360f / bulletCount) * i);
            delta.y *= 0.75f;

            Vector3 targetPos = transform.position + delta * 3f;
            homingWarningInstances.Add(AOEWarningFactory.CreateAoe_Ellipse(transform.position, targetPos + Vector3.down * 0.01f, AOEWarningFactory.HostileWarningColor, 0.5f, homingBulletWarningTime));
        }
    }

    /// <summary>
    /// Faces the target, waits 1 s, plays the ranged cast with its warning, and on the attack event
    /// spawns the bullets. Hard mode adds three inner bullets; five outer ones follow 0.05 s apart,
    /// then the coroutine waits 2 s before ending.
    /// </summary>
    private IEnumerator HomingBulletCoroutine(Vector2 centerPos)
    {
        CurrentAction = Unit_Askard.EAction.HomingBullet;
        Vector2 delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));
        yield return new WaitForSeconds(1f);

        RpcSetAnimationTrigger(5);
        selectedAttackFxPrefab = attackFxPrefab;

        bool isStartAttack = false;
        onPatternAttack = () => {
            isStartAttack = true;
        };

        RpcCreateHomingAttackWarning();
        while (!isStartAttack)
        {
            yield return new WaitForEndOfFrame();
        }

        // Attack
        savedTargetPosition = CurrentLookingPosition;

        // Hard mode adds three bullets at 120° steps, 1.2 units out, each with a homing value of
        // 0.75.
        if (HardPatternActivated)
        {
            for (int q = 0; q < 3; q++)
            {
                Vector3 delta2 = BratavexUtility.GetVector3FromAngle(120 * q);
                delta2.y *= 0.75f;

                Vector3 spawnPos = transform.position + delta2 * 1.2f;

                RpcOnCreateBulletFx(spawnPos);

                Bullet homingBullet = Bullet.Pool.Spawn(homingBulletPrefab, spawnPos + Vector3.down * 0.01f, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * homingBulletDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                0.6f, spawnPos, spawnPos + delta2 * 3);
                // Every homing bullet is recorded so CancelCurrentAction can strip its explode
                // module's bullet prefab.
                homingBullet.TurnOnHoming(true, null, 3.0f * 0.25f);
                createdHomingBulletList.Add(homingBullet);
            }
        }


        int bulletCount = 5;
        for (int i = 0; i < bulletCount; i++)
        {
            Vector3 delta2 = BratavexUtility.GetVector3FromAngle((360.0f / bulletCount) * i);
            delta2.y *= 0.75f;

            Vector3 spawnPos = transform.position + delta2 * 3f;

            RpcOnCreateBulletFx(spawnPos);
            GameObject prefab = homingBulletPrefab;

            Bullet homingBullet = Bullet.Pool.Spawn(prefab, spawnPos + Vector3.down * 0.01f, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * homingBulletDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                0.6f, spawnPos, spawnPos + delta2 * 3);
            // The outer bullets get a random homing value between 1 and 2, so they do not all
            // behave identically.
            homingBullet.TurnOnHoming(true, null, Random.Range(1f, 2f));
            createdHomingBulletList.Add(homingBullet);
            yield return new WaitForSeconds(0.05f);
        }

        float waitTimer = 0f;
        // 3 × 2/3 means the coroutine waits about 2 s after the last bullet before the action
        // ends.
        while (waitTimer < 3f * (2f/3f))
        {
            waitTimer += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        CurrentAction = Unit_Askard.EAction.None;
        currentPatternCoroutine = null;
    }

    [ClientRpc]
    public void RpcOnCreateBulletFx(Vector3 createPos)
    {
        SpriteFx.Pool.Spawn(bulletCreateFxPrefab, createPos).SetBodyYPos(0.6f);
    }
    #endregion

    #region Pattern : LaserBullet
    [Header("Laser Bullet")]
    public GameObject laserBulletPrefab;
    public GameObject laserReadyFxPrefab;
    public Transform laserReadyFxPoint;
    private SpriteFx laserReadyFx;

    public AskardLaserWarning laserWarningPrefab;
    public float laserFireWaitTime = 2f;
    public float laserWarningTime = 1f;
    public float laserStartAngle = 30f;
    public float laserMoveSpeedAngle = 200f;
    private Dictionary<int, List<AskardLaserWarning>> laserWarnings = new Dictionary<int, List<AskardLaserWarning>>();
    public List<Transform> laserPoints = new List<Transform>();

    private BulletMoveModule_Laser curLaser;
    private UI_AOEWarning_MeleeAttackLine laserWarningInstance;


    /// <summary>
    /// Synced to clients, where Update stops rotating the laser warning once it is true; the server
    /// sets it when the aim is fixed and clears it on return or cancel.
    /// </summary>
    [SyncVar] public bool laserTargetLocked = false; // to Client

    /// <summary>
    /// Server writes go through this property rather than the field so that the change is synced to
    /// clients.
    /// </summary>
    public bool NetworklaserTargetLocked
    {
        get => laserTargetLocked;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref laserTargetLocked, 140737488355328uL, null);
    }

    /// <summary>
    /// The aim point is kept only on the server and is clamped around centerPoint before the sweep
    /// angles are derived from it.
    /// </summary>
    private Vector3 laserTargetPoint = Vector3.zero;    // To Server

    public void StartLaser(Transform target)
    {
        if (!isServer)
            return;

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(LaserCoroutine());
    }

    /// <summary>
    /// Server relay; the index is the chosen laser point's position in laserPoints, passed on to
    /// every client.
    /// </summary>
    public void CreateLaserWarning(int idx)
    {
        if (isServer)
            RpcCreateLaserWarning(idx);
    }

    /// <summary>
    /// Creates a warning on each client anchored to the camera observer, grouped under the index so
    /// RpcFireLaserWarning can fire every warning for that laser point together.
    /// </summary>
    [ClientRpc]
    public void RpcCreateLaserWarning(int idx)
    {
        AskardLaserWarning newWarning = Instantiate(laserWarningPrefab, GameCamera.Instance.Observer.transform.position, Quaternion.identity);
        newWarning.Initialize(GameCamera.Instance.Observer.transform, idx);

        if (laserWarnings.ContainsKey(idx))
        {
            laserWarnings[idx].Add(newWarning);
        }
        else
        {
            laserWarnings.Add(idx, new List<AskardLaserWarning>() { newWarning });
        }
    }

    /// <summary>
    /// The area warning is rotated to the start angle, plus 90° when moveDir is 1, spans twice
    /// laserStartAngle, and runs at 75% of the beam's acceleration setting, clockwise unless
    /// moveDir is 1.
    /// </summary>
    [ClientRpc]
    public void RpcCreateLaserAreaWarning(float startAngle, int moveDir)
    {
        UI_AOEWarning_AskardLaser areaWarning = UIManager.Pool.Spawn<UI_AOEWarning_AskardLaser>(laserReadyFxPoint.position);
        areaWarning.transform.localEulerAngles = new Vector3(0f, 0f, (startAngle + ((moveDir == 1) ? 90f : 0)));
        areaWarning.SetAngle(laserStartAngle * 2, laserMoveSpeedAngle * 0.75f);
        areaWarning.SetColor(AOEWarningFactory.HostileWarningColor);
        areaWarning.SetClockwise(moveDir != 1);
    }

    public void FireLaserWarning(int idx)
    {
        if (isServer)
            RpcFireLaserWarning(idx);
    }

    /// <summary>
    /// A missing key means no warning for this index was created on this client, so nothing
    /// happens.
    /// </summary>
    [ClientRpc]
    public void RpcFireLaserWarning(int idx)
    {
        if (!laserWarnings.ContainsKey(idx))
            return;

        foreach (AskardLaserWarning a in laserWarnings[idx])
        {
            if (a != null)
            {
                a.Fire();
            }
        }

        // The list is emptied but its key stays, so later warnings for the same index are added to
        // it.
        laserWarnings[idx].Clear();
    }

    /// <summary>
    /// Flies to a random laser point through tiles, turns invulnerable after the wind-up, locks the
    /// aim, shows warnings, then sweeps an accelerating beam across 2 × laserStartAngle. Afterwards
    /// it flies back to defaultPosition, drops invulnerability after the wind-up, and lands.
    /// </summary>
    private IEnumerator LaserCoroutine()
    {
        CurrentAction = Unit_Askard.EAction.LaserBullet;
        
        // laserPoints must contain at least one entry, because a point is taken from the copy
        // without a count check.
        List<Transform> laserPointList = laserPoints.ToList();

        laserPointList.Shuffle();
        Transform point = laserPointList.GetRandom();
        laserPointList.Remove(point);
        // The index in the original list, not in the shuffled copy, is what ties the server's
        // warning fire call to the warnings the clients created.
        int laserPointIndex = laserPoints.IndexOf(point);

        StartFastMove(point.position);

        // Flight plus tile pass-through lets the dash cross walls; both are undone on the return
        // path and in CancelCurrentAction.
        if (!isFlying)
        {
            TopdownRigidbody.SetFlyState(true);
        }
        isFlying = true;
        this.TopdownRigidbody.canMoveThroughTileLayer = true;
        // Waiting the wind-up length means invulnerability starts just as the boss begins to move.
        yield return new WaitForSeconds(movingDelayTimer.time);
        StartInvulnerable();

        while (IsMoving)
        {
            yield return null;
        }


        // Ready
        laserTargetPoint = CurrentLookingPosition;
        // The aim stays within ±7 on x and ±4 on y around centerPoint, however far the target is.
        laserTargetPoint.x = Mathf.Clamp(laserTargetPoint.x, centerPoint.x - 7f, centerPoint.x + 7f);
        laserTargetPoint.y = Mathf.Clamp(laserTargetPoint.y, centerPoint.y - 4f, centerPoint.y + 4f);
        Vector3 delta = laserTargetPoint - transform.position;

        // moveDir acts as a sign: the sweep starts on the −moveDir side of the aim and ends on the
        // +moveDir side.
        int moveDir = BratavexUtility.GetRandomSign(0);

        NetworklaserTargetLocked = true;
        Vector3 delta2 = laserTargetPoint - laserReadyFxPoint.position;
        // For an aim at 0°, a start angle of 30 and moveDir 1, the beam starts at −30° and ends at
        // +30°.
        float curAngle = BratavexUtility.GetAngle(delta2) + laserStartAngle * -moveDir;

        CreateLaserWarning(laserPointIndex);

        RpcSetDir(Mathf.Sign(delta.x));
        RpcSetAnimationTrigger(9);

        // The locked aim and screen warnings are shown for laserFireWaitTime before the area
        // warning appears.
        float timer = 0f;
        while (timer <= laserFireWaitTime)
        {
            timer += Time.deltaTime;
            yield return null;
        }

        RpcCreateLaserAreaWarning(curAngle, moveDir);

        // Together the two waits last laserWarningTime, which is how long the area warning shows
        // before the beam fires.
        yield return new WaitForSeconds(laserWarningTime - 0.1f);

        yield return new WaitForSeconds(0.1f);

        // Fire
        RpcSetAnimationTrigger(10);

        // Turn speed starts at zero and grows by laserMoveSpeedAngle each second, so the angle
        // covered after t seconds is about ½ × 200 × t². A 60° sweep takes about 0.77 s.
        float turnAngleSpeed = 0f;

        Bullet laserBullet = Bullet.Pool.Spawn(laserBulletPrefab, laserReadyFxPoint.position, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage() * laserBulletDamage, 5, 5f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
            0, laserReadyFxPoint.position, laserReadyFxPoint.position + BratavexUtility.GetVector3FromAngle(curAngle));
        curLaser = laserBullet.GetComponent<BulletMoveModule_Laser>();

        FireLaserWarning(laserPointIndex);

        // The loop also ends if the beam bullet despawns on its own before finishing the sweep.
        while (curLaser.Bullet.IsSpawned)
        {
            float endAngle = BratavexUtility.GetAngle(delta2) + laserStartAngle * moveDir;
            curAngle = Mathf.MoveTowardsAngle(curAngle, endAngle, turnAngleSpeed * Time.deltaTime);

            curLaser.SetLaserAngle(curAngle);
            turnAngleSpeed += laserMoveSpeedAngle * Time.deltaTime;

            // Mathf.MoveTowardsAngle returns the target exactly once it is within one step, so
            // this equality test detects the end of the sweep.
            if (Mathf.Abs(curAngle - endAngle) <= Mathf.Epsilon)
            {
                curLaser.Bullet.DestroySelf(false);
                RpcDespawnLaserReadyFx();
                break;
            }
            yield return new WaitForEndOfFrame();
        }

        // Index 11 lets client animators leave LASER_LOOP.
        RpcSetAnimationTrigger(11);

        yield return new WaitForSeconds(1f);
        // Return


        StartFastMove(defaultPosition);
        // Invulnerability ends as the return flight starts, so the boss can be hit on the way
        // home.
        yield return new WaitForSeconds(movingDelayTimer.time);
        StopInvulnerable();
        while (IsMoving)
        {
            yield return null;
        }
        // Flight, tile pass-through and the aim lock are cleared only after the boss arrives home.
        if (isFlying)
        {
            TopdownRigidbody.SetFlyState(false);
        }
        isFlying = false;
        this.TopdownRigidbody.canMoveThroughTileLayer = false;
        NetworklaserTargetLocked = false;
        CurrentAction = Unit_Askard.EAction.None;
        currentPatternCoroutine = null;
    }

    /// <summary>
    /// Creates the warning line that Update rotates toward the looking position until
    /// laserTargetLocked is set; it is skipped when warnings for this unit are hidden.
    /// </summary>
    [ClientRpc]
    public void RpcCreateLaserWarning(Vector3 targetPos)
    {
        if (CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(this))
            return;

        Vector3 startPos = laserReadyFxPoint.position;

        Vector3 delta = targetPos - startPos;
        Vector2 parameter = new Vector2(2.0f, 10f);
        laserWarningInstance = AOEWarningFactory.CreateAoe_MeleeAttackLine(startPos, parameter, BratavexUtility.GetAngleFromVector(delta.normalized), laserWarningTime - 0.25f, 1f, AOEWarningFactory.HostileWarningColor);
        laserWarningInstance.TurnOffScale();
    }

    /// <summary>
    /// Server relay that makes every client spawn the ready fx at the laser origin, facing the
    /// boss's current direction.
    /// </summary>
    public void CreateLaserReadyFx()
    {
        if (isServer)
            RpcCreateLaserFx();
    }

    [ClientRpc]
    public void RpcCreateLaserFx()
    {

        laserReadyFx = SpriteFx.Pool.Spawn(laserReadyFxPrefab, laserReadyFxPoint.position);
        laserReadyFx.Direction = TopdownRigidbody.Direction;
    }

    /// <summary>
    /// Called on the server when the sweep completes; cancel also removes the fx through
    /// OnRpcCancelCurrentAction.
    /// </summary>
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

    #region Pattern : Wave Attack
    [Header("Stomp")]
    public MeleeCollision stompCollisionPrefab;
    public float stompWaitTime = 2f;

    public float stompPosition = 4f;
    public float stompPositionAccelSpeed = 5f;
    public GameObject stompReadyFxPrefab;
    public GameObject stompReadyBackFxPrefab;
    public GameObject stompFxPrefab;
    private SpriteFx stompReadyFx;
    private SpriteFx stompReadyBackFx;

    public Transform stompReadyFxPoint;
    public Transform stompFxPoint;

    /// <summary>
    /// 0 means not started, 1 means lifted with gravity off, and 2 means landed.
    /// CancelCurrentAction restores gravity and hovering only in phase 1.
    /// </summary>
    private int stompPhase = 0;

    public GameObject stompBulletPrefab;
    public int stompBulletCount = 8;

    /// <summary>
    /// Server only; centerPos defines the box within which the stomp may land.
    /// </summary>
    public void StartStomp(Transform target, Vector3 centerPos)
    {
        if (!isServer)
            return;

        currentTarget = target;
        currentPatternCoroutine = StartCoroutine(StompCoroutine(centerPos));
    }

    /// <summary>
    /// Lifts the boss to stompPosition over the clamped looking position with gravity off, warns
    /// for stompWaitTime, then drops at −40 until grounded. On landing it spawns a melee hit and a
    /// ring of stompBulletCount bullets.
    /// </summary>
    private IEnumerator StompCoroutine(Vector3 centerPos)
    {
        CurrentAction = Unit_Askard.EAction.stompAttack;
        stompPhase = 0;

        RpcSetAnimationTrigger(12);
        Vector2 delta = CurrentLookingPosition - (Vector2)transform.position;
        RpcSetDir(Mathf.Sign(delta.x));

        // Phase 1 is set before gravity is zeroed, so a cancel from here on restores gravity scale
        // 1 and hovering.
        stompPhase = 1;
        RpcOnCreateHoveringFx(this.transform.position, TopdownActor.CenterYPos);
        isHovering = false;

        Vector3 pos = CurrentLookingPosition;
        pos.x = Mathf.Clamp(pos.x, centerPos.x - 10.5f, centerPos.x + 10.5f);
        pos.y = Mathf.Clamp(pos.y, centerPos.y - 5f, centerPos.y + 5f);

        // The landing point stays within ±10.5 on x and ±5 on y of centerPos, and the z component
        // carries stompPosition into ReqSetPosition.
        pos.z = stompPosition;

        ReqSetPosition(pos, true);
        // Zero gravity velocity and scale keep the boss suspended for the whole warning.
        this.TopdownRigidbody.SetGravityVelocityAndScale(0f, 0f);

        yield return null;

        RpcCreateStompReadyFx();
        RpcCreateImpactAttackFx();
        RpcCreateStompAttackWarning(pos, stompWaitTime);


        // The ellipse warning lasts 0.5 s less than this wait, so it disappears just before the
        // drop.
        yield return new WaitForSeconds(stompWaitTime);
        RpcDespawnStompReadyFx();


        // Drop
        this.TopdownRigidbody.SetGravityVelocityAndScale(-40f, 1f);


        // Index 13 moves client animators to WAVE_FALL; WAVE_LANDING follows on their own grounded
        // check.
        RpcSetAnimationTrigger(13);
        
        // The boss keeps falling until grounded; there is no timeout, so the pattern only
        // continues once ground is reached.
        while(!this.TopdownRigidbody.IsGrounded)
        {
            yield return null;
        }

        

        RpcCreateStompFx();
        isHovering = true;

        // YPosition is zeroed on landing so the hit and bullets spawn at ground level.
        stompPhase = 2;
        this.TopdownRigidbody.YPosition = 0f;
        MeleeCollision.Pool.Spawn(stompCollisionPrefab.gameObject, this.transform.position, false, EDamageFromType.None, null, RequestStandardDamage() * stompDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.None)
            , 0f, transform.position, transform.position
            );

        RpcStompShakeCamera();

        // Bullets are spaced evenly at 360 / stompBulletCount with a random rotation plus half a
        // step. With 8 bullets they sit 45° apart, starting at 22.5° plus the random offset.
        float stompBulletDegree = (360f / stompBulletCount * 0.5f) + Random.Range(0f, 360f);
        float angle = 0f;
        
        while (angle < 360f)
        {
            Vector3 dir3 = BratavexUtility.GetVector3FromAngle(stompBulletDegree + angle);
            dir3.y *= 0.75f;

            Bullet.Pool.Spawn(stompBulletPrefab, this.transform.position + dir3 * 1f, false, EDamageFromType.None, null, RequestStandardDamage() * stompDamage, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.None)
            , 0.3f, transform.position, transform.position + dir3);

            // The angle steps by 360 / count until it reaches 360, giving one bullet per step.
            angle += 360f / stompBulletCount;
        }

        yield return new WaitForSeconds(1f);
        CurrentAction = Unit_Askard.EAction.None;
        currentPatternCoroutine = null;

    }

    [ClientRpc]
    public void RpcCreateStompFx()
    {
        GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Strong);
        SpriteFx.Pool.Spawn(stompFxPrefab, stompFxPoint.position);
    }

    [ClientRpc]
    private void RpcCreateStompAttackWarning(Vector3 pos, float time)
    {
        if (CombatManager.Instance && !CombatManager.Instance.CheckAttackWarningVisible(this))
            return;

        // The warning's duration is 0.5 s shorter than the wait, and 8 is passed as its size
        // argument.
        AOEWarningFactory.CreateAoe_Ellipse(pos, pos, AOEWarningFactory.HostileWarningColor, 8f, time - 0.5f);
    }

    [ClientRpc]
    public void RpcCreateStompReadyFx()
    {
        // x comes from the fx anchor and y from the boss, nudged slightly. The body height is the
        // actor's YPos plus the anchor's local y, so the fx follows the lifted boss.
        Vector3 fixPos = new Vector3(stompReadyFxPoint.position.x, transform.position.y + 0.0001f);
        stompReadyFx = SpriteFx.Pool.Spawn(stompReadyFxPrefab, fixPos);
        stompReadyFx.SetBodyYPos(TopdownActor.YPos + stompReadyFxPoint.localPosition.y);

        stompReadyBackFx = SpriteFx.Pool.Spawn(stompReadyBackFxPrefab, fixPos);
        stompReadyBackFx.SetBodyYPos(TopdownActor.YPos + stompReadyFxPoint.localPosition.y);
    }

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
        GameCamera.Instance.targetTracker.CreateCameraShaking( this.transform.position, EShakeCameraType.Impact, Vector2.up * 0.1875f, 0.2f, 1f);
    }
    #endregion

    #region Pattern : Bloody Rain
    [Header("Pattern : Bloody Rain")]
    public GameObject bloodRainBulletPrefab;
    private Coroutine bloodyRainCoroutine;
    /// <summary>
    /// Only one drop is pending at a time: a new call stops the previous one before it fires. The
    /// spawn inside the coroutine happens only on the server.
    /// </summary>
    public void StartBloodyRain(Vector3 pos, float xDir)
    {
        if (bloodyRainCoroutine != null)
        {
            StopCoroutine(bloodyRainCoroutine);
            bloodyRainCoroutine = null;
        }

        bloodyRainCoroutine = StartCoroutine(BloodyRainCoroutine(pos, xDir));
    }

    /// <summary>
    /// Shows a 1 × 13 rectangle warning for 1 s, then drops one bullet at the point; a drop that
    /// comes due during Darkness is skipped.
    /// </summary>
    IEnumerator BloodyRainCoroutine(Vector3 pos, float xDir)
    {
        RpcCreateBloodyRainWarning(pos);
        yield return new WaitForSeconds(1f);

        // Damage is four times the standard damage, and the bullet is aimed along xDir from the
        // point.
        if (isServer && CurrentAction != Unit_Askard.EAction.Darkness)
            Bullet.Pool.Spawn(bloodRainBulletPrefab, pos, false, EDamageFromType.None, null, RequestStandardDamage() * 4, 25, 5f, this, GetHostileFactionLayers(EDamageFromType.None)
            , 0.3f, pos, pos + new Vector3(xDir, 0f, 0f));
        bloodyRainCoroutine = null;
    }

    [ClientRpc]
    public void RpcCreateBloodyRainWarning(Vector3 pos)
    {
        AOEWarningFactory.CreateAoe_Rectangle(pos, pos, AOEWarningFactory.HostileWarningColor, new Vector2(1f, 13f), 1f);
    }
    #endregion

    #region Speech Bubble
    [ClientRpc]
    public void RpcSetSpeechBubbleType(ESpeechBubbleType type)
    {
        speechBubbleType = type;
    }
    #endregion

    #region State
    #region Trigger
    /// <summary>
    /// Index map: 0 ready, 1 strike loop, 2 loop end, 3 strike, 4 second strike, 5 ranged cast, 9
    /// to 11 laser begin, fire and end, 12 and 13 stomp begin and fall. Any other index does
    /// nothing.
    /// </summary>
    [ClientRpc]
    public void RpcSetAnimationTrigger(int idx)
    {
        switch (idx)
        {
            case 0:
                attackReadyTrigger.SetValue(true);
                break;
            case 1:
                attackDoingCycleTrigger.SetValue(true);
                break;
            case 2:
                attackDoingCycleEndTrigger.SetValue(true);
                break;
            case 3:
                attackDoingTrigger.SetValue(true);
                break;
            case 4:
                attackSecondTrigger.SetValue(true);
                break;
            case 5:
                rangeAttackTrigger.SetValue(true);
                break;
            case 9:
                laserAttackTrigger.SetValue(true);
                break;
            case 10:
                laserFireTrigger.SetValue(true);
                break;
            case 11:
                laserEndTrigger.SetValue(true);
                break;
            case 12:
                stompAttackTrigger.SetValue(true);
                break;
            case 13:
                stompStartTrigger.SetValue(true);
                break;
        }
    }

    /// <summary>
    /// Sets facing on every client, and the sign of the x offset to the target is what patterns
    /// pass in.
    /// </summary>
    [ClientRpc]
    public void RpcSetDir(float dir)
    {
        TopdownRigidbody.Direction = dir;
    }
    #endregion
    #region Fx
    /// <summary>
    /// Sends an index rather than the prefab; each client resolves it against its own fields in
    /// RpcOnCreateAttackFx.
    /// </summary>
    public void CreateAttackFx()
    {
        if (!isServer)
            return;

        RpcOnCreateAttackFx(GetAttackFxIdx(selectedAttackFxPrefab));
    }

    /// <summary>
    /// Must stay in step with the switch in RpcOnCreateAttackFx. Null or an unknown prefab gives
    /// −1, for which clients spawn nothing.
    /// </summary>
    public int GetAttackFxIdx(GameObject fxPrefab)
    {
        if (fxPrefab == null)
        {
            return -1;
        }

        if (fxPrefab == attackFxPrefab)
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
    /// Spawns the fx at the boss, facing its direction, and parents it to the boss, so it moves
    /// with dashes until RpcRemoveAttackFx despawns it.
    /// </summary>
    [ClientRpc]
    public void RpcOnCreateAttackFx(int idx)
    {
        GameObject fxPrefab = null;
        switch (idx)
        {
            case 0:
                fxPrefab = attackFxPrefab;
                break;
            case 1:
                fxPrefab = smallAttackFxPrefab;
                break;
            case 2:
                fxPrefab = rangeAttackFxPrefab;
                break;
            case 3:
                fxPrefab = secondAttackFxPrefab;
                break;
            case 4:
                fxPrefab = attackPointFxPrefab;
                break;
            case 5:
                fxPrefab = attackPointCycleFxPrefab;
                break;
            case 6:
                fxPrefab = attackPointDoingFxPrefab;
                break;
        }

        if (fxPrefab != null)
        {
            // A newer fx replaces the stored handle without despawning the previous one.
            curAttackFx = SpriteFx.Pool.Spawn(fxPrefab, this.transform.position + Vector3.down * 0.0001f);
            curAttackFx.Direction = TopdownRigidbody.Direction;
            curAttackFx.SetParent(this.transform);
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

    #endregion
    #region Anim

    /// <summary>
    /// Animation event that releases a pattern waiting for the ready pose; it acts only on the
    /// server, and clearing the callback makes each installed callback fire once.
    /// </summary>
    public void AttackReadyEndAnimation()
    {
        if (!isServer)
            return;

        onPatternReady?.Invoke();
        onPatternReady = null;
    }

    /// <summary>
    /// Animation event that releases a pattern waiting for the strike and runs any extra work the
    /// pattern put in the callback, such as the fx swap in Tentacle Point.
    /// </summary>
    public void AttackAnimation()
    {
        if (!isServer)
            return;

        onPatternAttack?.Invoke();
        onPatternAttack = null;
    }

    /// <summary>
    /// Ends the current action directly when its animation finishes, without touching any running
    /// coroutine.
    /// </summary>
    public void EndSimpleBulletAnimation()
    {
        if (!isServer)
            return;

        CurrentAction = Unit_Askard.EAction.None;
    }
    #endregion
    #endregion

    /// <summary>
    /// The index must be valid for both offset lists; the server alternates it between 0 and 1.
    /// </summary>
    [ClientRpc]
    public void RpcCreateHoveringDust(int index)
    {
        SpriteFx.Pool.Spawn(hoveringDustFxPrefab, this.transform.position + hoveringDustFxPoints_R[index]).Direction = 1;
        SpriteFx.Pool.Spawn(hoveringDustFxPrefab, this.transform.position + hoveringDustFxPoints_L[index]).Direction = -1;
    }

    /// <summary>
    /// Afterimage of the current body sprite at the boss's position and scale, spawned by Update
    /// during fast moves.
    /// </summary>
    [ClientRpc]
    public void RpcCreateSilFx()
    {
        SilhouetteFx.Pool.Spawn(this.transform.position + Vector3.up * 0.001f).SetSprite(TopdownActor.bodyRenderer.sprite, Color.white, this.transform.localScale, 0.4f);
    }

    public void CameraEffect()
    {
        if (!isServer)
            return;

        RpcOnCameraEffect();
    }

    [ClientRpc]
    public void RpcOnCameraEffect()
    {
        if (!isServer)
            return;

        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.one * 0.075f, 0.2f, 1f);
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 1f, 1f, 0.25f), 0.25f, EFlashScreenTImeType.SCALED);
    }

    /// <summary>
    /// Server-side helper, presumably for an animation event, that emits a hovering fx at the
    /// boss's body centre height.
    /// </summary>
    public void CreateHoveringFxAnimation()
    {
        if (!isServer)
            return;

        CreateHoveringFx(this.transform.position, TopdownActor.CenterYPos);
    }
    public void CreateHoveringFx(Vector3 pos, float yPos)
    {
        if (!isServer)
            return;

        RpcOnCreateHoveringFx(pos, yPos);
    }
    [ClientRpc]
    public void RpcOnCreateHoveringFx(Vector3 pos, float yPos)
    {
        SpriteFx.Pool.Spawn(hoveringFxPrefab, pos).SetBodyYPos(yPos);
    }


    #region Impact Attack
    [Header("Impact")]
    public NewWeaponFireData impactFireData;
    /// <summary>
    /// Plays the impact fx on clients, then fires impactFireData at the current target, or at a
    /// random point within 5 units when there is no target.
    /// </summary>
    public void CreateImpactAttack()
    {
        if (!isServer)
            return;

        RpcCreateImpactAttackFx();


        Vector3 targetPos = transform.position + (Vector3)Random.insideUnitCircle * 5f;

        if (currentTarget)
        {
            targetPos = currentTarget.position;
        }


        impactFireData.CreateAttack(EDamageFromType.DirectAttack, 0f, null, false, this, transform.position, targetPos);
    }
    [ClientRpc]
    public void RpcCreateImpactAttackFx()
    {
        SpriteFx.Pool.Spawn(ImpactFxPrefab, this.transform.position + Vector3.down * 0.0001f).SetBodyYPos(TopdownActor.CenterYPos);
    }
    #endregion

    #region Dying
    /// <summary>
    /// Server start of the death sequence. The synced dying flag drives the animator's IDLE to DIE
    /// edge, the targetable counter is lowered, and steering and movement are stopped.
    /// </summary>
    public void StartDead()
    {
        if (!isServer)
            return;

        isHovering = false;
        NetworkisRuningDyingAnimation = true;
        NetworkcanBeTarget = (sbyte)(canBeTarget - 1);

        useSteeringAim = false;
        CanMove = false;
    }

    /// <summary>
    /// Read by the animator's DARKNESS edges on every client; the server changes it through the
    /// Network property.
    /// </summary>
    [SyncVar]
    public bool isRuningDarknessAnimation = false;

    public bool NetworkisRuningDarknessAnimation
    {
        get => isRuningDarknessAnimation;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isRuningDarknessAnimation, 281474976710656uL, null);
    }

    /// <summary>
    /// Read by the IDLE to DIE edge; it is set through the Network property in StartDead.
    /// </summary>
    [SyncVar]
    public bool isRuningDyingAnimation = false;

    public bool NetworkisRuningDyingAnimation
    {
        get => isRuningDyingAnimation;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isRuningDyingAnimation, 562949953421312uL, null);
    }

    #endregion

    [ClientRpc]
    public void RpcPlayGlitchEffect(int type)
    {
        GameCamera.Instance.glitch.Play(type);
    }

    #region debug
    /// <summary>
    /// Server relay that sends every client straight to DIE_END and removes the actor's shadow.
    /// </summary>
    public void SkipDramaticDieAnimation()
    {
        if (!isServer)
            return;

        RpcSkipDramaticDieAnimation();
    }

    [ClientRpc]
    public void RpcSkipDramaticDieAnimation()
    {
        skipDramaticDieTrigger.SetValue(true);
        TopdownActor.InactiveShadow();
    }
    #endregion


    #region Parameters
    /// <summary>
    /// Each damage multiplier is applied to RequestStandardDamage() when the matching attack is
    /// spawned.
    /// </summary>
    [Header("Damage Multiplier")]
    public float tentacleDamage = 1f;
    public float tentacleMeleeDamage = 1f;
    public float tentacleRangeDamage = 1f;
    public float darknessLaserDamage = 1f;
    public float darknessCenterBulletDamage = 1f;
    public float homingBulletDamage = 1f;
    public float laserBulletDamage = 1f;
    public float stompDamage = 1f;
    public float stompCircleDamage = 1f;

    // Darkness
    public float darknessLineBulletTime = 5f;

    /// <summary>
    /// Shape of the closing darkness wall: the spacing between pairs, the extra offset from the
    /// centre, and the stagger between pair spawns.
    /// </summary>
    public float lastLineDistance = 1.5f;
    public float lastLineCenterArea = 1.5f;
    public float lastLineDelay = 0.2f;

    /// <summary>
    /// Synced so clients lock the camera at the same centre the server uses for the darkness box.
    /// </summary>
    [SyncVar] public Vector3 darknessTeleportPoint = Vector3.zero;

    public AskardDarknessLaser darknessLaserPrefab;
    /// <summary>
    /// Used for the closing wall, which is spawned without an owning player, unlike the per-player
    /// volley lasers.
    /// </summary>
    public AskardDarknessLaser darknessLaserPrefab_AllPlayer;
    public GameObject darknessLineBulletPrefab;
    public GameObject darknessCenterBulletPrefab;
    public GameObject darknessPlayerLightPrefab;
    private GameObject darknessPlayerLightInstance;

    [Header("Darkness")]
    public StudioEventEmitter darknessSoundEvent;

    [Header("Sound")]
    public StudioEventEmitter fill_SoundEvent;
    public StudioEventEmitter wave_SoundEvent;
    public StudioEventEmitter Line_SoundEvent;
    public StudioEventEmitter point_SoundEvent;
    public StudioEventEmitter move_SoundEvent;
    
    private Trigger darknessAnimationTrigger = new Trigger();
    #endregion

    /// <summary>
    /// Mirrors the rigidbody's fly state so SetFlyState is only called when the state actually
    /// changes.
    /// </summary>
    bool isFlying = false;

    /// <summary>
    /// When set, Tentacle Point casts 6 rays instead of 4, and the homing pattern adds three inner
    /// bullets.
    /// </summary>
    public bool HardPatternActivated { get; set; }
    /// <summary>
    /// Patterns set this at their start and clear it at their end; Fill and Wave check it between
    /// volleys to stop if something else replaced them.
    /// </summary>
    public Unit_Askard.EAction CurrentAction { get; private set; }

    /// <summary>
    /// A reference type, so the copies made for PickRemainTentacle mark the same objects that sit
    /// in the spawn queue.
    /// </summary>
    private class TentaclePointData
    {
        public Vector3 point;
        /// <summary>
        /// Counts down the point's spawn delay; the server Update removes the point on the first
        /// frame this timer reports done.
        /// </summary>
        private Timer delayTimer;

        public bool IsRemain { get; private set; }

        /// <summary>
        /// Every call site in this class passes an explicit delay, so the 0.35 default is not used
        /// here.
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
        /// Returns the timer's own result for this frame's delta; Update removes the point on the
        /// first true, so the result is never read again.
        /// </summary>
        public bool Update(float deltaTime)
        {
            return delayTimer.Update(deltaTime);
        }
    }
}
