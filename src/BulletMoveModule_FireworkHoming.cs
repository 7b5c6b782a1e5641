/*
 * Moves a firework projectile that starts along the fired direction and then steers toward the
 * bullet's homing target. It can first steer toward a randomised decoy point for a short timed
 * phase. SetMotionData must run before movement: it rolls the per-shot speed, sets the launch
 * velocity, orients or flips the body, places the decoy and starts its timer. OnMove steers, casts
 * a circle against the tile layer into the caller's hit array and advances the position. Bounce
 * reflects the velocity, and ClientMove spawns cycling trail effects on a timer.
 */
using UnityEngine;

/// <summary>
/// 유도 폭죽 투사체용
/// </summary>
public class BulletMoveModule_FireworkHoming : BulletMoveModule
{
    [Header("Moving")]
    public float speed = 15.0f;
    public float homingPower = 1.0f;
    public float startSpeedMultiplier = 1.0f;
    public float randomSpeedError;
    private float finalSpeed;
    private float moveAngle;
    private Vector3 moveVelocity;

    public float movementCollisionRadius = 0.33f;

    [Header("DestroyInArrive")]
    public bool destroyInArrive;

    [Header("Rotate Body")]
    public bool lookAtDirection;

    [Header("Body Flip")]
    public bool enableBodyFlip;
    /// <summary>
    /// Body scale captured in SetMotionData; every flip starts from it, so repeated sign changes
    /// never compound.
    /// </summary>
    private Vector3 savedScale = Vector3.one;

    [Header("Homing")]
    public Timer fakeTargetHomingTimer = new Timer(0.3f);
    public float fakeTargetHomingTimerError = 0.1f;
    public float fakeTargetAngleError;
    public float fakeTargetDistance = 3.0f;
    public float fakeTargetAngle = 60.0f;
    /// <summary>
    /// While true, OnMove aims at fakeTargetPos instead of the real homing target, until
    /// fakeTargetHomingTimer's Update returns true.
    /// </summary>
    private bool fakeTargetHoming = true;
    public bool ignoreHomingScaleBySpeed;
    private Vector3 fakeTargetPos;

    [Header("Tail Fx")]
    public GameObject[] tailFxPrefabs = new GameObject[0];
    public float tailFxErrorRadius;
    public Timer tailFxTimer = new Timer(0.1f);
    private int currentTailFxIdx;

    public override int OnMove(RaycastHit2D[] hits)
    {
        int result = 0;

        // Steering runs while CanMove is set, or whenever ignoreHomingScaleBySpeed is set; the
        // position update below still needs CanMove.
        if (ignoreHomingScaleBySpeed || CanMove)
        {
            if (Bullet.isHomingTargetEnabled && Bullet.homingPower > 0.0f)
            {
                EndPosition = Bullet.HomingTargetPos;
                Vector3 direction = Bullet.HomingTargetPos - transform.position;
                if (fakeTargetHoming)
                {
                    if (fakeTargetHomingTimer.Update(Time.deltaTime))
                    {
                        fakeTargetHoming = false;
                    }
                    else
                    {
                        direction = fakeTargetPos - transform.position;
                    }
                }

                // Steering is the gap between the desired velocity (finalSpeed toward the target)
                // and the current one, scaled by both homing powers and the frame time. Example:
                // finalSpeed 15, velocity (15,0), target straight up, both powers 1, deltaTime
                // 0.02: the gap is (-15,15) and the velocity becomes (14.7,0.3).
                var homingVelocity = (Vector3)(direction.normalized * finalSpeed - moveVelocity) * Bullet.homingPower;
                moveVelocity += (homingVelocity * Time.deltaTime) * homingPower;
                moveAngle = BratavexUtility.GetAngleFromVector((Vector2)moveVelocity);

                CurMovingDirection = moveVelocity.normalized;

                if (lookAtDirection)
                {
                    Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, moveAngle);
                }

                if (enableBodyFlip)
                {
                    var scale = savedScale;
                    // Mathf.Sign returns 1 for zero, so a purely vertical velocity keeps the
                    // unflipped scale.
                    scale.x *= Mathf.Sign(moveVelocity.x);
                    Bullet.TopdownActor.body.localScale = scale;
                }
            }
        }

        if (CanMove)
        {
            if (destroyInArrive)
            {
                Vector3 rest = (EndPosition - transform.position);
                // EndPosition follows the homing target while homing runs, and arrival is tested
                // before this frame's move is applied.
                if (rest.magnitude < 0.25f)
                {
                    Bullet.DestroySelf(false);
                }
            }

            Vector3 move = Bullet.speedScale * Time.deltaTime * moveVelocity;
            var moveDir = (Vector2)move.normalized;
            var maxDistance = move.magnitude;

            var filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = CombatManager.TileLayerMask,
                useTriggers = true
            };

            // The cast starts at the pre-move position and spans exactly this frame's
            // displacement, so hits along the path are found before the bullet passes them; it
            // returns how many hits were written.
            result = Physics2D.CircleCast((Vector2)Bullet.transform.position, movementCollisionRadius, moveDir, filter, hits, maxDistance);
            transform.position += move;
        }

        return result;
    }

    public override void ClientMove()
    {
        base.ClientMove();

        if (tailFxPrefabs.Length > 0)
        {
            if (tailFxTimer.Update(Time.deltaTime))
            {
                var Prefab = tailFxPrefabs.SafeRandomAccess(currentTailFxIdx, ArrayExtensions.ERandomAccessType.Clamp);
                if (Prefab)
                {
                    Vector3 pos = transform.position;
                    {
                        if (tailFxErrorRadius > 0.0f)
                        {
                            pos += (Vector3)Random.insideUnitCircle * tailFxErrorRadius;
                        }
                    }

                    var fx = SpriteFx.Pool.Spawn(Prefab, pos, null);
                    fx.SetBodyYPos(Bullet.TopdownActor.YPos);
                    if (lookAtDirection)
                    {
                        fx.SetRotation(new Vector3(0.0f, 0.0f, moveAngle));
                    }
                    fx.SetTransparentOnMultiplayer(Bullet.isTransparentRenderMode, Bullet.ownerIndex);
                }

                if (++currentTailFxIdx >= tailFxPrefabs.Length)
                {
                    currentTailFxIdx = 0;
                }
            }
        }
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);

        // Example: speed 15 and randomSpeedError 2 give a per-shot speed from 13 to 17.
        finalSpeed = speed + Random.Range(-randomSpeedError, randomSpeedError);

        Vector3 direction = (end - begin);
        moveAngle = BratavexUtility.GetAngleFromVector((Vector2)direction);

        Vector3 moveDirection = BratavexUtility.GetVector3FromAngle(moveAngle);
        // startSpeedMultiplier affects only this launch velocity; homing then pulls the speed
        // toward finalSpeed.
        moveVelocity = moveDirection * finalSpeed * startSpeedMultiplier;

        EndPosition = end;

        savedScale = Bullet.TopdownActor.body.localScale;
        if (lookAtDirection)
        {
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, moveAngle);
        }

        if (enableBodyFlip)
        {
            var scale = savedScale;
            scale.x *= Mathf.Sign(moveVelocity.x);
            Bullet.TopdownActor.body.localScale = scale;
        }

        if (fakeTargetHomingTimer.time > 0.0f)
        {


            // Example: fakeTargetAngle 60 with no error gives subAngle 30, so the random offset
            // below spans ±15 degrees around the launch angle, and the decoy sits
            // fakeTargetDistance from begin.
            float subAngle = (fakeTargetAngle + Random.Range(-fakeTargetAngleError, fakeTargetAngleError)) * 0.5f;

            fakeTargetPos = begin + BratavexUtility.GetVector3FromAngle(moveAngle + Random.Range(-subAngle * 0.5f, subAngle * 0.5f)) * fakeTargetDistance;

            fakeTargetHoming = true;

            fakeTargetHomingTimer.SetTimer();
            // Jitter is added to the timer's time; e.g. 0.3 with error 0.1 yields a value from 0.2
            // to 0.4.
            fakeTargetHomingTimer.time += Random.Range(-fakeTargetHomingTimerError, fakeTargetHomingTimerError);
        }
        else
        {
            // A zero-length timer skips the decoy phase, so homing aims at the real target from
            // the start.
            fakeTargetHoming = false;
        }

        CanMove = true;

        destroyTimer.SetTimer();
    }

    /// <summary>
    /// Starts a new decoy phase toward a caller-chosen point, restarting the timer without the
    /// jitter applied in SetMotionData.
    /// </summary>
    public void TurnOnFakeTarget(Vector3 pos)
    {
        fakeTargetHoming = true;
        fakeTargetHomingTimer.SetTimer();
        fakeTargetPos = pos;
    }

    public override void Bounce(RaycastHit2D hit)
    {
        base.Bounce(hit);

        Vector2 velocity = moveVelocity.normalized;

        // Reflects only when moving into the surface (negative dot with the normal); a bullet
        // already moving away is left alone.
        if (Vector2.Dot(velocity, hit.normal) < 0)
        {
            moveAngle = BratavexUtility.GetAngleFromVector(hit.normal);

            // Reflection v - 2(v·n)n on the unit direction, rescaled to finalSpeed, so a bounce
            // drops any speed built up by homing or startSpeedMultiplier.
            moveVelocity = (velocity - 2 * Vector2.Dot(velocity, hit.normal) * hit.normal) * finalSpeed;

            if (lookAtDirection)
            {
                float angleFromVector = BratavexUtility.GetAngleFromVector((Vector2)moveVelocity);
                Bullet.TopdownActor.body.eulerAngles = new Vector3(0.0f, 0.0f, angleFromVector);
            }

            if (enableBodyFlip)
            {
                var scale = savedScale;
                scale.x *= Mathf.Sign(moveVelocity.x);
                Bullet.TopdownActor.body.localScale = scale;
            }
        }
    }

    public override bool Weaved() { return true; }
}
