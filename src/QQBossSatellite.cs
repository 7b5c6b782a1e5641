/*
 * A server-driven satellite that the boss initializes with a target and damage. It waits one
 * second, then homes toward the target while it repeatedly damages grounded units inside an
 * ellipse beneath it and cracks tiles there. attackingPhase is the synced state that the server
 * loop and both animators share: 0 waits, 1 attacks, 2 is finished. The animators go
 * IDLE→START→FIRE_LOOP on phase 1 and FIRE_LOOP→END on phase 2, or IDLE→END when an end was
 * requested. Animator events spawn and end the laser effect and destroy the object on the server.
 */
using Mirror;
using System.Collections;
using UnityEngine;

public class QQBossSatellite : NetworkBehaviour
{
    [Header("Ground Attack")]
    [SyncVar]
    public int attackingPhase = 0;

    private Unit_QQBoss owner;
    private UnitAvatar target;
    private float damage;

    public float groundAttackRadius = 2f;
    public Timer attackTimer = new Timer(0.5f);


    [Header("Create Tile Crack")]
    public Timer createCrackTimer = new Timer(0.5f);

    public Timer activeTimer = new Timer(5f);

    [Header("Movement")]
    public float minMoveSpeed = 0.5f;
    public float moveSpeed = 1.5f;
    public float accelerationTime = 1.5f;
    public float accelerationPower = 4f;
    public float homingTurnSpeed = 360f;
    public float minHomingPowerAtMaxSpeed = 0.05f;

    private Vector2 moveDirection = Vector2.right;
    private float moveElapsedTime;
    private float currentMoveSpeed;
    private bool endRequested;

    public Animator2D_Basic satelliteHeadAnimator;
    public Animator2D_Basic satelliteBodyAnimator;


    [Header("Satellite Laser")]
    public Transform satelliteLaserParent;
    public GameObject satelliteLaserPrefab;
    private AnimatorLoopLifecycle satelliteLaserInstance;

    private void OnDrawGizmos()
    {
        GizmosExtensions.DrawEllipse(transform.position, groundAttackRadius, 1f / 2f);
    }
    public void Initialize(Unit_QQBoss owner, UnitAvatar target, float damage)
    {
        this.owner = owner;
        this.target = target;
        this.damage = damage;
        moveDirection = GetTargetDirection();
        moveElapsedTime = 0f;
        // Starts at minMoveSpeed clamped into zero..moveSpeed, so with the defaults it starts at
        // 0.5, and a negative moveSpeed gives 0.
        currentMoveSpeed = Mathf.Clamp(minMoveSpeed, 0f, Mathf.Max(0f, moveSpeed));

        // Phase 1 starts after one second unless RequestEnd came first; the StartAttacking
        // animator event can also set it.
        StartCoroutine(AttackStartCoroutine());
    }

    private IEnumerator AttackStartCoroutine()
    {
        yield return new WaitForSeconds(1f);
        if (endRequested)
        {
            yield break;
        }
        attackingPhase = 1;
    }

    /// <summary>
    /// The head and body animators share one list, so they switch states together from the same
    /// attackingPhase.
    /// </summary>
    private void Start()
    {
        var transitions = new System.Collections.Generic.List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "START", new FSMTransitionCriteria(() =>
            {
                return attackingPhase == 1;
            }), true),
            new FSMTransitionMetadata("START", "FIRE_LOOP", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true),
            new FSMTransitionMetadata("FIRE_LOOP", "END", new FSMTransitionCriteria(() =>
            {
                return attackingPhase == 2;
            }), false),

            
            new FSMTransitionMetadata("IDLE", "END", new FSMTransitionCriteria(() =>
            {
                return endRequested;
            }), true),
        };

        if (satelliteHeadAnimator)
            satelliteHeadAnimator.SetTransition(transitions);
        if (satelliteBodyAnimator)
            satelliteBodyAnimator.SetTransition(transitions);
    }

    /// <summary>
    /// Static, so every satellite uses this same scratch buffer of 10 for its circle casts.
    /// </summary>
    private static TopdownRigidbody[] cachedColliders = new TopdownRigidbody[10];
    private void Update()
    {
        // Movement, damage, cracks and timers all run only on the server; clients follow
        // attackingPhase through the animators.
        if (!isServer)
            return;

        // Once finished, the satellite stops moving, hitting and ticking its timers.
        if (attackingPhase == 2)
            return;

        // activeTimer already ticks during the one-second wait in phase 0, so with its 5 s default
        // the attack lasts roughly 4 s.
        if (activeTimer.Update(Time.deltaTime))
        {
            attackingPhase = 2;
        }

        if (attackingPhase == 1)
        {
            if (attackTimer.Update(Time.deltaTime))
            {
                // The circle cast is a broad pass; the ellipse test below narrows it to an area
                // half as tall as it is wide, matching the gizmo.
                int colliderCount = TopdownSpatialHash.CircleCastNonAlloc(transform.position, groundAttackRadius, cachedColliders);

                for (int i = 0; i < colliderCount; i++)
                {
                    if (!cachedColliders[i] || !cachedColliders[i].IsGrounded)
                    {
                        continue;
                    }

                    Vector3 position = cachedColliders[i].transform.position;
                    if (!ContainsGroundAttackEllipse(position))
                    {
                        continue;
                    }

                    CombatBehaviour combatBehaviour = cachedColliders[i].GetComponent<CombatBehaviour>();
                    if (!combatBehaviour)
                    {
                        continue;
                    }

                    // Combat behaviours that are not UnitAvatars still take damage; dead units and
                    // the boss itself are skipped.
                    UnitAvatar unitAvatar = combatBehaviour as UnitAvatar;
                    if (unitAvatar != null && (unitAvatar.IsDead || unitAvatar == owner))
                    {
                        continue;
                    }

                    // The hit direction points from the satellite's centre to the victim; a victim
                    // exactly at the centre gives a zero vector.
                    DamageInstance instance = DamageInstance.GetDamage(owner, "SatelliteAttack", position, owner.GetHostileFactionLayers(EDamageFromType.DirectAttack), damage, EDamageType.Projectile, EDamageFromType.DirectAttack, ((Vector2)position - (Vector2)transform.position).normalized);

                    combatBehaviour.ApplyDamage(instance);
                }
            }

            UpdateHomingMovement();

            // Cracks use the same radii as the damage ellipse, so they mark the area being hit.
            if (createCrackTimer.Update(Time.deltaTime))
                owner.CreateTileCracksInEllipse(transform.position, groundAttackRadius, groundAttackRadius * 0.5f);
        }
    }

    /// <summary>
    /// Turning slows as speed rises. With the defaults at the starting 0.5 speed, rate is 0.333 and
    /// homingPower is about 0.68, so it turns about 246 degrees per second; at 1.5 speed,
    /// homingPower is 0.05, which is 18 degrees per second.
    /// </summary>
    private void UpdateHomingMovement()
    {
        UpdateMoveSpeed();

        if (target != null)
        {
            Vector2 desiredDirection = GetTargetDirection();
            float speedRate = moveSpeed > 0f ? Mathf.Clamp01(currentMoveSpeed / moveSpeed) : 1f;
            float homingPower = Mathf.Lerp(1f, minHomingPowerAtMaxSpeed, speedRate);
            float currentAngle = Mathf.Atan2(moveDirection.y, moveDirection.x) * Mathf.Rad2Deg;
            float targetAngle = Mathf.Atan2(desiredDirection.y, desiredDirection.x) * Mathf.Rad2Deg;
            // MoveTowardsAngle takes the shorter way around the circle and does not overshoot the
            // target angle.
            float nextAngle = Mathf.MoveTowardsAngle(currentAngle, targetAngle, homingTurnSpeed * homingPower * Time.deltaTime);

            moveDirection = new Vector2(Mathf.Cos(nextAngle * Mathf.Deg2Rad), Mathf.Sin(nextAngle * Mathf.Deg2Rad));
        }

        // Moves even with no target, along the last direction.
        transform.position += (Vector3)(moveDirection * currentMoveSpeed * Time.deltaTime);
    }

    /// <summary>
    /// Eased acceleration: with accelerationTime 1.5 and power 4, after 0.75 s the rate is 0.5^4 =
    /// 0.0625 and the speed is 0.5625, and after 1.5 s it reaches 1.5. A power below 1 is raised to
    /// 1, so the curve never eases out.
    /// </summary>
    private void UpdateMoveSpeed()
    {
        moveElapsedTime += Time.deltaTime;

        if (moveSpeed <= 0f)
        {
            currentMoveSpeed = 0f;
            return;
        }

        float rate = accelerationTime > 0f ? Mathf.Clamp01(moveElapsedTime / accelerationTime) : 1f;
        rate = Mathf.Pow(rate, Mathf.Max(1f, accelerationPower));
        float minSpeed = Mathf.Clamp(minMoveSpeed, 0f, moveSpeed);
        currentMoveSpeed = Mathf.Lerp(minSpeed, moveSpeed, rate);
    }

    /// <summary>
    /// With no target, or with the target exactly underneath, it keeps the current direction,
    /// falling back to right if that is zero.
    /// </summary>
    private Vector2 GetTargetDirection()
    {
        if (target == null)
        {
            return moveDirection.sqrMagnitude > 0f ? moveDirection.normalized : Vector2.right;
        }

        Vector2 toTarget = (Vector2)target.transform.position - (Vector2)transform.position;
        return toTarget.sqrMagnitude > 0f ? toTarget.normalized : (moveDirection.sqrMagnitude > 0f ? moveDirection.normalized : Vector2.right);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        if (satelliteLaserInstance)
        {
            satelliteLaserInstance.RequestEnd();
        }
    }

    /// <summary>
    /// Standard ellipse test with x radius R and y radius R/2: for R = 2, the point (0, 1) gives
    /// exactly 1 and is inside, while (0, 1.1) is outside.
    /// </summary>
    private bool ContainsGroundAttackEllipse(Vector2 position)
    {
        if (groundAttackRadius <= 0f)
        {
            return false;
        }

        Vector2 offset = position - (Vector2)transform.position;
        float radiusX = groundAttackRadius;
        float radiusY = groundAttackRadius * 0.5f;

        return (offset.x * offset.x) / (radiusX * radiusX) + (offset.y * offset.y) / (radiusY * radiusY) <=1f;
    }

    #region Timeline Event
    /// <summary>
    /// Server only, and it cannot restart the attack after an end was requested.
    /// </summary>
    [AnimatorEvent]
    public void StartAttacking()
    {
        if (!isServer)
            return;

        if (endRequested)
            return;

        attackingPhase = 1;
    }

    /// <summary>
    /// Setting phase 2 directly stops Update's work at once; endRequested blocks the start
    /// coroutine and StartAttacking from setting phase 1 again. endRequested is not synced, so it
    /// is true only on the server.
    /// </summary>
    [Server]
    public void RequestEnd()
    {
        endRequested = true;
        attackingPhase = 2;
    }

    /// <summary>
    /// Clients ignore the event; the server's NetworkServer.Destroy removes the object everywhere.
    /// </summary>
    [AnimatorEvent]
    public void DestroySelf()
    {
        if (!isServer)
            return;

        NetworkServer.Destroy(gameObject);
    }


    /// <summary>
    /// No server check, so each instance that plays this event makes its own local laser, which is
    /// not network-spawned; an optional FollowTarget is pointed at the laser parent.
    /// </summary>
    [AnimatorEvent]
    public void CreateSatelliteLaser()
    {
        var laserObject = Instantiate(satelliteLaserPrefab, satelliteLaserParent.position, Quaternion.identity);
        laserObject.transform.position = satelliteLaserParent.position;
        Debug.Log("CreateSatelliteLaser", laserObject);

        satelliteLaserInstance = laserObject.GetComponent<AnimatorLoopLifecycle>();
        FollowTarget followTarget = laserObject.GetComponent<FollowTarget>();
        if (followTarget != null)
        {
            followTarget.target = satelliteLaserParent;
        }
    }

    /// <summary>
    /// Only the most recently created laser is tracked and ended here.
    /// </summary>
    [AnimatorEvent]
    public void DestroySatelliteLaser()
    {
        if (satelliteLaserInstance)
            satelliteLaserInstance.RequestEnd();
    }
    #endregion
}
