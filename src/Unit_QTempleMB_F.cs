/*
 * Drives a networked enemy that walks with a server-eased speed multiplier and attacks in one of
 * two patterns: bursts of bouncing bullets along a centre lane and one or two side lanes, or a
 * laser that keeps turning toward its target. StartAttack runs a server coroutine that records the
 * target's position into a synced field. The coroutine sends client RPCs for ready effects and
 * warning lines, then spawns the bullets. Update on every instance keeps the warning lines and the
 * laser's angle pointed at that recorded position. CancelCurrentAction clears the server-side
 * attack state, and OnRpcCancelCurrentAction removes the client-side warnings and effects.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using FMODUnity;
using System.Runtime.InteropServices;

public class Unit_QTempleMB_F : UnitAvatar
{
    #region Movement

    [Header("Move")]
    [SyncVar] public float squidMoveSpeedMultiplier;
    public float squidMoveBust = 1.5f;
    /// <summary>
    /// Acceleration applies only while the multiplier is below 1, while deceleration brings a boost
    /// back down to 1 and also the fall to 0; e.g. from 1.5 at 10 per second and 60 fps, each frame
    /// drops about 0.167, reaching 1 after three frames.
    /// </summary>
    public float squidMoveSpeedAccleration = 10;
    public float squidMoveSpeedDeceleration = 10;

    [Header("Fox")]
    public Trigger attackAnimationTrigger = new Trigger();

    public override bool IsInputReceived { get { return isInputReceived; } }
    public override float GetMoveSpeedMultiplier()
    {
        // Scales the base speed, so a multiplier of 0 stops movement even while the base speed is
        // unchanged.
        return base.GetMoveSpeedMultiplier() * squidMoveSpeedMultiplier;
    }
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        var _TransitionList = base.SetAnimationTransition();
        // IDLE, MOVE_READY and MOVE_CYCLE all jump to ATTACK while isAttacking is set, and ATTACK
        // leaves only to IDLE once it clears.
        _TransitionList.Add(new FSMTransitionMetadata("IDLE", "ATTACK", new FSMTransitionCriteria(() => isAttacking)));
        _TransitionList.Add(new FSMTransitionMetadata("MOVE_READY", "ATTACK", new FSMTransitionCriteria(() => isAttacking)));
        _TransitionList.Add(new FSMTransitionMetadata("MOVE_CYCLE", "ATTACK", new FSMTransitionCriteria(() => isAttacking)));
        _TransitionList.Add(new FSMTransitionMetadata("ATTACK", "IDLE", new FSMTransitionCriteria(() => !isAttacking)));
        _TransitionList.Add(new FSMTransitionMetadata("IDLE", "MOVE_READY", new FSMTransitionCriteria(() => IsAvailableMoveByInput)));
        // MOVE_READY and MOVE_END have always-true criteria, so a move runs READY, CYCLE, END,
        // IDLE, with CYCLE held only while move input is available.
        _TransitionList.Add(new FSMTransitionMetadata("MOVE_READY", "MOVE_CYCLE", new FSMTransitionCriteria(() => true), true));
        _TransitionList.Add(new FSMTransitionMetadata("MOVE_CYCLE", "MOVE_END", new FSMTransitionCriteria(() => !IsAvailableMoveByInput)));
        _TransitionList.Add(new FSMTransitionMetadata("MOVE_END", "IDLE", new FSMTransitionCriteria(() => true), true));

        return _TransitionList;
    }

    protected override void Update()
    {
        // While moving or attacking, the unit stops facing its aim; when moving, it faces the
        // horizontal input instead.
        if (IsAvailableMoveByInput || isAttacking)
        {
            lookAtAimedDir = false;
            if (IsAvailableMoveByInput)
            {
                // Flip Direction
                TopdownRigidbody.Direction = Input.x;
            }
        }
        else
        {
            lookAtAimedDir = true;
        }        

        base.Update();

        // Only the server changes the multiplier and the tracked position; both are SyncVars, so
        // clients receive the results.
        if (isServer)
        {
            if (IsInputReceivedWithoutMoveSpeedMultiplier)
            {
                if (squidMoveSpeedMultiplier < 1)
                {
                    squidMoveSpeedMultiplier = Mathf.MoveTowards(squidMoveSpeedMultiplier, 1, squidMoveSpeedAccleration * Time.deltaTime);
                }
                else
                {
                    squidMoveSpeedMultiplier = Mathf.MoveTowards(squidMoveSpeedMultiplier, 1, squidMoveSpeedDeceleration * Time.deltaTime);
                }
            }
            else
            {
                squidMoveSpeedMultiplier = Mathf.MoveTowards(squidMoveSpeedMultiplier, 0, squidMoveSpeedDeceleration * Time.deltaTime);
            }
            if (targetTransform)
            {
                // While recording, the synced position follows the target every frame; the
                // coroutine turns recording off shortly before firing, so shots go where the
                // target was at that moment.
                if (recordTargetPosition)
                    previousTargetPosition = targetTransform.position;
            }
        }

        // Runs on every instance and re-aims the centre warning from attackPoint toward the
        // tracked position at a fixed length chosen by attackType; e.g. length 5, attackPoint
        // (0,0): a target at (3,4) or at (6,8) both give an end at (3,4).
        if (bulletWarning != null)
        {
            if (bulletWarning.IsSpawned)
            {
                float warningLength = 0f;
                switch (attackType)
                {
                    case 0: warningLength = bounceBulletWarningLength; break;
                    case 1: warningLength = laserBulletWarningLength; break;
                }
                Vector2 dir = previousTargetPosition - (Vector2)attackPoint.position;
                Vector2 targetPosition = (Vector2)attackPoint.position + dir.normalized * warningLength;
                bulletWarning.SetFromTo(attackPoint.position, targetPosition);
            }
            else
            {
                // Once the warning has despawned on its own, the reference is dropped so the next
                // pattern can create a fresh one.
                bulletWarning = null;
            }
        }

        for (int i = 0; i < sideBulletWarnings.Length; i++)
        {
            if (sideBulletWarnings[i] == null)
            {
                continue;
            }

            if (sideBulletWarnings[i].IsSpawned)
            {
                Vector2 delta = previousTargetPosition - (Vector2)attackPoint.position;
                // Slot 0 rotates the centre angle by minus the spread and slot 1 by plus it,
                // matching isRight mapping to slot 1; e.g. centre 40 and spread 15 give 25 and 55.
                float laneSign = i == 0 ? -1f : 1f;
                Vector2 dir = BratavexUtility.GetVector2FromAngle(BratavexUtility.GetAngle(delta) + bounceBulletSpreadAngle * laneSign).normalized;
                sideBulletWarnings[i].SetFromTo(attackPoint.position, (Vector2)attackPoint.position + dir * bounceBulletWarningLength);
            }
            else
            {
                sideBulletWarnings[i] = null;
            }
        }

        // Laser steering: while isLaserMoving the turn speed ramps toward laserBulletMoveSpeed,
        // and afterwards it falls at laserBulletMoveSpeed per second, so a full 20 reaches 0 in
        // one second.
        if (laserBullet != null && laserBullet.IsSpawned && laserBulletMoveModule != null)
        {
            if (isLaserMoving)
                currentlaserBulletMoveSpeed = Mathf.MoveTowards(currentlaserBulletMoveSpeed, laserBulletMoveSpeed, laserBulletMoveSpeedAccleration * Time.deltaTime);
            else
                currentlaserBulletMoveSpeed = Mathf.MoveTowards(currentlaserBulletMoveSpeed, 0, laserBulletMoveSpeed * Time.deltaTime);

            Vector2 dir = previousTargetPosition - (Vector2)attackPoint.position;
            float currentAngle = laserBulletMoveModule.GetBodyAngle();
            Vector2 currentDir = BratavexUtility.GetVector2FromAngle(currentAngle).normalized;
            Vector2 targetDir = dir.normalized;
            // perpendicular is currentDir rotated a quarter turn clockwise, so the dot's sign
            // tells which side the target lies on; e.g. currentDir (1,0) gives (0,-1), a target at
            // (0,1) gives -1, and after negation the angle increases.
            Vector2 perpendicular = new Vector2(currentDir.y, -currentDir.x);
            float signedDot = Vector2.Dot(targetDir, perpendicular);
            // When the target is almost straight ahead or behind, the dot is near zero, so the
            // side is taken from the signed angle difference instead.
            float sign = Mathf.Abs(signedDot) > 0.001f ? Mathf.Sign(signedDot) : -Mathf.Sign(Mathf.DeltaAngle(currentAngle, BratavexUtility.GetAngle(dir)));
            sign = -sign;
            // Angular velocity eases toward the signed speed with a step that also scales with the
            // current speed, so switching sides sweeps smoothly rather than snapping.
            currentlaserBulletAngleMoveVelocity = Mathf.MoveTowards(currentlaserBulletAngleMoveVelocity, currentlaserBulletMoveSpeed * sign, currentlaserBulletMoveSpeed * Time.deltaTime);
            float targetAngle = currentAngle + currentlaserBulletAngleMoveVelocity * Time.deltaTime;
            laserBulletMoveModule.SetLaserAngle(targetAngle, false);
        }
    }
    #endregion

    protected override void DieClientside()
    {
        base.DieClientside();
        SpriteFx.Pool.Spawn(dieFxPrefab, transform.position, null).SetBodyYPos(TopdownActor.CenterYPos);
        TopdownActor.InactiveShadow();
        TopdownActor.bodyRenderer.gameObject.SetActive(false);
    }

    public override void Die(int hitLevel, DamageInstance diedFrom)
    {
        // Bullets are despawned after the base death handling.
        base.Die(hitLevel, diedFrom);
        DespawnAllBullet();
    }

    public override void CancelCurrentAction()
    {
        // The emitter flag is a hooked SyncVar, so clearing it on the server stops the ready sound
        // on clients.
        base.CancelCurrentAction();
        laserBulletReadyEmitterEnabled = false;
        // OnPatternEnd fires here only if a pattern was still running, since a finished coroutine
        // has already fired it and nulled attackCoroutine.
        if (attackCoroutine != null)
        {
            OnPatternEnd?.Invoke();
            StopCoroutine(attackCoroutine);
            attackCoroutine = null;
        }
        if (laserBullet != null)
        {
            laserBullet.DestroySelf();
            laserBullet = null;
        }
        isLaserMoving = false;
        laserBulletMoveModule = null;
        currentlaserBulletMoveSpeed = 0;
        currentlaserBulletAngleMoveVelocity = 0;
        targetTransform = null;
        recordTargetPosition = false;
        // Clearing isAttacking lets the FSM leave ATTACK and lets StartAttack accept a new
        // pattern.
        isAttacking = false;
    }

    protected override void OnRpcCancelCurrentAction()
    {
        base.OnRpcCancelCurrentAction();
        if (bulletWarning != null)
        {
            if (bulletWarning.IsSpawned)
            {
                bulletWarning.Despawn();
            }
            bulletWarning = null;
        }
        DespawnSideBulletWarnings();
        if (bounceBulletReadyFx != null)
        {
            bounceBulletReadyFx.Despawn();
            bounceBulletReadyFx = null;
        }

        if (laserReadyFx != null)
        {
            laserReadyFx.Despawn();
            laserReadyFx = null;
        }
    }

    #region Animation Event
    [AnimatorEvent]
    public void AnimatorEvent_StartMove()
    {
        if (isServer)
        {
            squidMoveSpeedMultiplier = squidMoveBust;
        }
    }
    #endregion

    #region Attack

    [Header("Attack")]
    public Transform attackPoint;
    [SyncVar] public bool isAttacking;

    public bool NetworkisAttacking
    {
        // Reads isAttacking; the setter goes through GeneratedSyncVarSetter so the change is
        // marked for replication.
        get => isAttacking;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isAttacking, 140737488355328uL, null);
    }

    /// <summary>
    /// 0 selects the bounce pattern and 1 the laser; synced so clients can pick the matching
    /// warning length in Update.
    /// </summary>
    [SyncVar] public int attackType;
    /// <summary>
    /// Server-only choice of the wider bounce pattern, fixed for one attack.
    /// </summary>
    private bool attackEnhancedOnServer;
    private Transform targetTransform;
    private bool recordTargetPosition;

    public void StartAttack(int type, Transform targetTransform)
    {
        // Uses HasEnhancedMiniBossBonus to decide the pattern variant.
        StartAttack(type, targetTransform, HasEnhancedMiniBossBonus);
    }

    public void StartAttack(int type, Transform targetTransform, bool useEnhancedPattern)
    {
        // Ignored on clients, during an attack, or without a target; seeding the position first
        // makes the first warning aim at the target.
        if (!isServer) return;
        if (isAttacking) return;
        if (targetTransform == null) return;
        attackEnhancedOnServer = useEnhancedPattern;
        this.targetTransform = targetTransform;
        previousTargetPosition = targetTransform.position;
        recordTargetPosition = true;
        isAttacking = true;
        attackCoroutine = StartCoroutine(AttackCoroutine(type));
    }

    IEnumerator AttackCoroutine(int type)
    {
        attackType = type;
        switch (type)
        {
            case 0:
                // Fires bounceBulletCount bursts, the first at once and later ones after
                // bounceBulletInterval; with 2 and 0.75 the second burst starts 0.75s after the
                // first volley.
                for (int burstIndex = 0; burstIndex < bounceBulletCount; burstIndex++)
                {
                    if (burstIndex != 0)
                        yield return new WaitForSeconds(bounceBulletInterval);
                    Vector2 delta = previousTargetPosition - (Vector2)attackPoint.position;
                    Vector2 dir = delta.normalized;
                    Vector2 targetPosition = (Vector2)attackPoint.position + dir * bounceBulletWarningLength;

                    // Lane 0 is always fired; the enhanced pattern adds both sides, so 3 bullets,
                    // otherwise one random side, so 2.
                    var attackLanes = new List<int> { 0 };
                    if (attackEnhancedOnServer)
                    {
                        attackLanes.Add(-1);
                        attackLanes.Add(1);
                    }
                    else
                    {
                        attackLanes.Add(UnityEngine.Random.value < 0.5f ? -1 : 1);
                    }

                    RpcCreateBounceBulletReadyFx();
                    // The centre warning RPC also clears the side warnings, so the side warnings
                    // must be sent after it.
                    RpcCreateBulletWarning(attackPoint.position, targetPosition, bounceBulletWarningTime);
                    float centerAngle = BratavexUtility.GetAngle(delta);
                    foreach (int lane in attackLanes)
                    {
                        if (lane != 0)
                        {
                            Vector2 sideDir = BratavexUtility.GetVector2FromAngle(centerAngle + this.bounceBulletSpreadAngle * lane).normalized;
                            Vector2 sideTarget = (Vector2)attackPoint.position + sideDir * bounceBulletWarningLength;
                            RpcCreateSideBulletWarning(attackPoint.position, sideTarget, bounceBulletWarningTime, lane > 0);
                        }
                    }
                    recordTargetPosition = true;
                    // Tracking runs for the warning time minus 0.25s, then the aim is frozen for
                    // 0.25s; with 0.5 that is 0.25s each.
                    yield return new WaitForSeconds(bounceBulletWarningTime - 0.25f);
                    recordTargetPosition = false;
                    yield return new WaitForSeconds(0.25f);

                    // Fisher–Yates shuffle so the lanes fire in a random order.
                    for (int i = attackLanes.Count - 1; i > 0; i--)
                    {
                        int swapIndex = UnityEngine.Random.Range(0, i + 1);
                        (attackLanes[i], attackLanes[swapIndex]) = (attackLanes[swapIndex], attackLanes[i]);
                    }

                    Vector2 fireDelta = previousTargetPosition - (Vector2)attackPoint.position;
                    float fireBaseAngle = BratavexUtility.GetAngle(fireDelta);
                    for (int laneIndex = 0; laneIndex < attackLanes.Count; laneIndex++)
                    {
                        if (laneIndex != 0)
                        {
                            // Staggers shots within a burst; three lanes with 0.15 spread the
                            // volley over 0.3s.
                            yield return new WaitForSeconds(bounceBulletShotDelay);
                        }
                        RpcFireBounceBullet();
                        Vector2 fireDir = BratavexUtility.GetVector2FromAngle(fireBaseAngle + bounceBulletSpreadAngle * attackLanes[laneIndex]).normalized;
                        // Each shot targets a point at the target's distance, rotated by its
                        // lane's spread.
                        Vector2 fireTargetPosition = (Vector2)attackPoint.position + fireDir * fireDelta.magnitude;
                        SpawnBounceBullet(fireTargetPosition);
                    }
                }
                break;
            case 1:
                Vector2 laserDelta = previousTargetPosition - (Vector2)attackPoint.position;
                Vector2 laserDir = laserDelta.normalized;
                Vector2 laserWarningTarget = (Vector2)attackPoint.position + laserDir * laserBulletWarningLength;
                RpcCreateLaserBulletReadyFx();
                RpcCreateBulletWarning(attackPoint.position, laserWarningTarget, laserBulletWarningTime);
                // Same track-then-freeze timing as the bounce pattern, using the laser warning
                // time.
                recordTargetPosition = true;
                yield return new WaitForSeconds(laserBulletWarningTime - 0.25f);
                recordTargetPosition = false;
                yield return new WaitForSeconds(0.25f);

                laserBullet = Bullet.Pool.Spawn(laserBulletPrefab, attackPoint.position, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 25, 5, this as UnitAvatar, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0, attackPoint.position, previousTargetPosition);
                laserBulletMoveModule = laserBullet.GetComponent<BulletMoveModule_Laser>();
                // Tracking is turned back on so Update can steer the laser toward a moving target.
                recordTargetPosition = true;
                laserBullet.MoveModule.SetDestroyTime(laserLifeTime);
                isLaserMoving = true;
                currentlaserBulletMoveSpeed = 0;
                currentlaserBulletAngleMoveVelocity = 0;
                // The laser steers for its life minus one second, then slows while the loop waits
                // for it to despawn; with 5 that is 4s of steering.
                yield return new WaitForSeconds(laserLifeTime - 1.0f);
                isLaserMoving = false;
                while (laserBullet != null && laserBullet.IsSpawned)
                {
                    yield return new WaitForEndOfFrame();
                }
                laserBullet = null;
                laserBulletMoveModule = null;
                break;
        }
        // Short recovery before isAttacking clears and the FSM can leave ATTACK.
        yield return new WaitForSeconds(0.25f);
        isAttacking = false;
        attackCoroutine = null;
        OnPatternEnd?.Invoke();
    }

    private void SpawnBounceBullet(Vector2 fireTargetPosition)
    {
        Bullet bullet = Bullet.Pool.Spawn(bounceBulletPrefab, attackPoint.position, false, EDamageFromType.DirectAttack, "BasicAttack", RequestStandardDamage(), 25, 5, this as UnitAvatar, GetHostileFactionLayers(EDamageFromType.DirectAttack), 0, attackPoint.position, fireTargetPosition);
        bullet.onDespawn += OnBounceBulletDespawn;
        activeBounceBullets.Add(bullet);
        while (activeBounceBullets.Count > bounceBulletAliveCap)
        {
            Bullet oldestBullet = activeBounceBullets[0];
            activeBounceBullets.RemoveAt(0);
            // Unsubscribing before expiring the oldest bullet stops OnBounceBulletDespawn from
            // removing it a second time.
            oldestBullet.onDespawn -= OnBounceBulletDespawn;
            if (oldestBullet.IsSpawned)
            {
                oldestBullet.MoveModule.SetDestroyTime(0f);
            }
        }
    }

    private void OnBounceBulletDespawn(Bullet bullet)
    {
        bullet.onDespawn -= OnBounceBulletDespawn;
        activeBounceBullets.Remove(bullet);
    }

    [ClientRpc]
    public void RpcFireBounceBullet()
    {
        if (!bounceBulletFireEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(bounceBulletFireEvent, attackPoint.position);
        }
    }

    [ClientRpc]
    public void RpcCreateBounceBulletReadyFx()
    {
        var spriteFx = SpriteFx.Pool.Spawn(bounceBulletReadyFxPrefab, attackPoint.position, null);
        spriteFx.SetParent(this.transform);
        bounceBulletReadyFx = spriteFx;
    }

    [ClientRpc]
    public void RpcCreateLaserBulletReadyFx()
    {
        var spriteFx = SpriteFx.Pool.Spawn(laserReadyFxPrefab, attackPoint.position, null);
        spriteFx.SetParent(this.transform);
        laserReadyFx = spriteFx;

        if (!laserBulletReadyEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(laserBulletReadyEvent, attackPoint.position);
        }
    }
    #endregion

    #region BulletWarning

    [ClientRpc]
    public void RpcCreateBulletWarning(Vector3 from, Vector3 to, float warningTime)
    {
        if (bulletWarning != null)
        {
            bulletWarning.Despawn();
            bulletWarning = null;
        }

        DespawnSideBulletWarnings();

        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            bulletWarning = AOEWarningFactory.CreateAoe_RangeAttackLine(from, to, AOEWarningFactory.HostileWarningColor, warningTime);
        }
    }

    [ClientRpc]
    public void RpcCreateSideBulletWarning(Vector3 from, Vector3 to, float warningTime, bool isRight)
    {
        // lane > 0 arrives as isRight, so the right lane uses slot 1 and the left uses slot 0.
        int index = isRight ? 1 : 0;
        if (sideBulletWarnings[index] != null)
        {
            if (sideBulletWarnings[index].IsSpawned)
            {
                sideBulletWarnings[index].Despawn();
            }
            sideBulletWarnings[index] = null;
        }

        if (!CombatManager.Instance || CombatManager.Instance.CheckAttackWarningVisible(this))
        {
            sideBulletWarnings[index] = AOEWarningFactory.CreateAoe_RangeAttackLine(from, to, AOEWarningFactory.HostileWarningColor, warningTime);
        }
    }

    private void DespawnSideBulletWarnings()
    {
        for (int i = 0; i < sideBulletWarnings.Length; i++)
        {
            if (sideBulletWarnings[i] != null)
            {
                if (sideBulletWarnings[i].IsSpawned)
                {
                    sideBulletWarnings[i].Despawn();
                }
                sideBulletWarnings[i] = null;
            }
        }
    }

    void OnLaserBulletReadyEmitterEnabledChanged(bool oldValue, bool newValue)
    {
        if (laserBulletReadyEmitter != null)
        {
            if (newValue)
            {
                laserBulletReadyEmitter.Play();
            }
            else
            {
                laserBulletReadyEmitter.Stop();
            }
        }
    }

    #endregion

    #region Add
    /// <summary>
    /// Shared by both patterns; a new warning replaces the previous one.
    /// </summary>
    private UI_AOEWarning_RangeAttackLine bulletWarning;
    [Header("Bounce Bullet")]
    public GameObject bounceBulletReadyFxPrefab;
    public GameObject bounceBulletPrefab;
    private SpriteFx bounceBulletReadyFx;
    /// <summary>
    /// Synced so every client aims warnings and laser steering at the same recorded point.
    /// </summary>
    [SyncVar] public Vector2 previousTargetPosition = Vector2.zero;
    public EventReference bounceBulletFireEvent;
    private Coroutine attackCoroutine;

    // 좌우 두 갈래 공격 경고선
    private UI_AOEWarning_RangeAttackLine[] sideBulletWarnings = new UI_AOEWarning_RangeAttackLine[2];

    // Bounce Bullet Settings
    public float bounceBulletInterval = 0.75f;   // 연발 간격
    public int bounceBulletCount = 2;             // 연발 횟수
    public float bounceBulletWarningLength = 5f;
    public float bounceBulletWarningTime = 0.5f;
    public float bounceBulletSpreadAngle = 15f;   // 좌우 두 갈래 각도
    public float bounceBulletShotDelay = 0.15f;   // 좌우 순차 발사 간격
    public int bounceBulletAliveCap = 10;

    /// <summary>
    /// Ordered oldest first, so index 0 is the next bullet to expire when over the cap.
    /// </summary>
    private readonly List<Bullet> activeBounceBullets = new List<Bullet>();

    [Header("Laser Bullet")]
    public GameObject laserReadyFxPrefab;
    public GameObject laserBulletPrefab;
    public float laserMoveDelayTime = 1.5f;
    public float laserLifeTime = 5f;
    public float laserBulletWarningLength = 20f;
    public float laserBulletWarningTime = 0.5f;
    public float laserBulletMoveSpeed = 20;
    public float laserBulletMoveSpeedAccleration = 10;
    /// <summary>
    /// Reset to zero when each laser is spawned and on cancel.
    /// </summary>
    private float currentlaserBulletMoveSpeed;
    private float currentlaserBulletAngleMoveVelocity;
    private bool isLaserMoving;
    private Bullet laserBullet;
    private BulletMoveModule_Laser laserBulletMoveModule;
    private SpriteFx laserReadyFx;
    
    public EventReference laserBulletReadyEvent;
    public StudioEventEmitter laserBulletReadyEmitter;
    [SyncVar(hook = nameof(OnLaserBulletReadyEmitterEnabledChanged))] public bool laserBulletReadyEmitterEnabled;
    public EventReference laserBulletReadyEmitterEvent;

    /// <summary>
    /// Invoked when a pattern finishes, or when a cancel stops one still running.
    /// </summary>
    public Action OnPatternEnd;
    #endregion
}
