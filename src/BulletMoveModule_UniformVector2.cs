/*
 * Moves a bullet in a straight line on the server, with optional waiting, homing, bouncing and
 * destruction on arrival, and drives its visuals on clients. SetMotionData jitters the speed and
 * the synced angle, builds the velocity and arrival point, and then either frees movement at once
 * or starts the wait timer. OnMove steps the position and circle-casts against tiles; while
 * waiting, it instead follows the owner until the timer frees it. Bounce reflects the velocity.
 * ClientMove spawns tail effects and turns or flips the body from the synced angle.
 */
using System.Collections.Generic;
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

public class BulletMoveModule_UniformVector2 : BulletMoveModule
{
    [Header("Moving")]
    public float movementCollisionRadius = 0.33f;
    public float randomErrorRangeRadius = 5f;
    public float speed = 15f;

    [Header("Waiting Option")]
    public bool maintainOwnerOffsetWhileWaiting;
    public float randomSpeedError;
    public float followOwnerSpeedWhileWaiting = 5f;
    public float stopDistanceWhileFollowing = 0.5f;

    [Header("Waiting Option")]
    public bool waitUntilOnTime;
    public Timer waitingTimer = new Timer(1.66f);
    public float waitingTimeError;
    public GameObject waitEndFxPrefab;

    [Header("DestroyInArrive")]
    public bool destroyInArrive;

    [Header("Rotate Body")]
    public bool lookAtDirection;
    public bool lookAtDirection_Smooth;
    public float lookAtDirection_SmoothSpeed = 30f;

    [Header("Body Flip")]
    public bool enableBodyFlip;
    // 움직이는 방향의 x 180도를 몸체에 적용함.
    Vector3 savedScale = Vector3.one;


    [SyncVar]
    public float moveAngle = 0f;

    /// <summary>
    /// Server writes go through this setter so Mirror marks the angle dirty and sends it to
    /// clients. Clients use moveAngle for body rotation, flipping and tail effects.
    /// </summary>
    public float NetworkmoveAngle
    {
        get => moveAngle;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref moveAngle, 2uL, null);
    }

    [Header("Homing")]
    public float homingAngleSpeed = 400f;
    public bool ignoreHomingScaleBySpeed;

    [Header("Tail Fx")]
    public GameObject[] tailFxPrefabs = new GameObject[0];
    public float tailFxErrorRadius;
    /// <summary>
    /// This is a round-robin index into tailFxPrefabs. It advances at every tail tick, even when
    /// the entry is null.
    /// </summary>
    int currentTailFxIdx = 0;
    public Timer tailFxTimer = new Timer(0.1f);
    public bool useTailFxRotation = true;

    [Header("Tail Fx Fragments")]
    public List<Unit_LibraryLivingStatue_Fragment> tailFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();
    public float tailFxFragmentPosOffset;
    int currentTailFxFragmentIdx = 0;
    public Timer tailFxFragmentTimer = new Timer(0.2f);

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (Bullet.setHeightOnClient && lookAtDirection)
        {
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);
        }
    }

    [Header("Arrow Rain Particle")]
    public ParticleSystem arrowRainParticle;
    public bool arrowRainParticleMovementPrediction;

    public override int OnMove(RaycastHit2D[] hits)
    {
        int hitCount = 0;

        // When ignoreHomingScaleBySpeed is set, homing can steer while the bullet is still
        // waiting, but the straight move below still needs CanMove.
        if (ignoreHomingScaleBySpeed || CanMove)
        {
            // 호밍 기능
            if (Bullet.isHomingTargetEnabled && Bullet.homingPower > 0)
            {
                var targetAngle = BratavexUtility.GetAngleFromVector(Bullet.HomingTargetPos - transform.position);
                // The turn rate is homingAngleSpeed*homingPower degrees per second. For example,
                // 400 with power 0.5 turns at most 200 degrees per second, which is 4 degrees in a
                // 0.02 s frame. The velocity is then rebuilt at finalSpeed along the new angle.
                NetworkmoveAngle = Mathf.MoveTowardsAngle(moveAngle, targetAngle, homingAngleSpeed * Bullet.homingPower * Time.deltaTime);
                moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * finalSpeed;
                CurMovingDirection = moveVelocity.normalized;

                // 호밍으로 몸체 회전이 필요한 경우
                if (Bullet.TopdownActor && !Bullet.setHeightOnClient && lookAtDirection)
                {
                    Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);
                }
            }
        }

        if (CanMove)
        {
            if(destroyInArrive)
            {
                var dist = EndPosition - transform.position;
                // Arrival counts within 0.25 units of EndPosition, and the move below still runs
                // in the same frame.
                if (dist.magnitude < 0.25f)
                {
                    Bullet.DestroySelf(false);
                }
            }

            var velocity = Bullet.speedScale * Time.deltaTime * moveVelocity;

            var dirVec2 = (Vector2)velocity.normalized;
            var distance = velocity.magnitude;

            var contactFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = CombatManager.TileLayerMask,
                useTriggers = true
            };

            // The cast sweeps this frame's step from the current position before moving, so tile
            // hits along the step are returned to the caller. The position advances regardless.
            hitCount = Physics2D.CircleCast(Bullet.transform.position, movementCollisionRadius, dirVec2, 
                contactFilter, hits, distance);

            transform.position += velocity;
        }
        // 이동속도가 0인 대기 상태인 경우
        else if (waitUntilOnTime)
        {
            if (maintainOwnerOffsetWhileWaiting && Bullet.NetworkOwner != null) 
            {
                // Pulls the bullet toward the owner plus the offset captured at launch, at
                // followOwnerSpeedWhileWaiting per second. It moves only while the gap exceeds
                // stopDistanceWhileFollowing, which leaves a dead zone around that point.
                var dist = Bullet.NetworkOwner.transform.position + initialOwnerOffset - transform.position;
                if (dist.magnitude > stopDistanceWhileFollowing)
                {
                    var move = dist.normalized * followOwnerSpeedWhileWaiting * Time.deltaTime;
                    transform.position += move;
                }
            }

            // Setting CanMove here starts straight motion from the next OnMove.
            if(waitingTimer.Update(Time.deltaTime))
            {
                CanMove = true;
            }
        }

        return hitCount;
    }

    public override void ClientMove()
    {
        base.ClientMove();

        // arrowRainParticle 기능
        if (arrowRainParticleMovementPrediction && arrowRainParticle)
        {
            // The offset is half a second of travel at unscaled velocity, for example 7.5 units
            // ahead at speed 15.
            arrowRainParticle.transform.localPosition = moveVelocity * 0.5f;
        }

        if (tailFxPrefabs.Length > 0 && CanMove && tailFxTimer.Update(Time.deltaTime))
        {
            if (tailFxPrefabs[currentTailFxIdx])
            {
                // With no error radius the effect spawns at the bullet; otherwise it spawns at a
                // random point within tailFxErrorRadius of it.
                var pos = transform.position + Vector3.up * 0.0001f;
                if (tailFxErrorRadius > 0)
                {
                    var vec2 = Random.insideUnitCircle * tailFxErrorRadius;
                    pos = transform.position + new Vector3(vec2.x, vec2.y) + Vector3.up * 0.0001f;
                }

                var spawnedObject = SpriteFx.Pool.Spawn(tailFxPrefabs[currentTailFxIdx],
                    pos);

                // height of current object
                if (Bullet.TopdownActor)
                {
                    spawnedObject.SetBodyYPos(Bullet.TopdownActor.YPos);
                }

                if (lookAtDirection && useTailFxRotation)
                {
                    spawnedObject.SetRotation(new Vector3(0, 0, moveAngle));
                }

                // set layer of fx
                spawnedObject.SetTransparentOnMultiplayer(Bullet.isTransparentRenderMode, Bullet.ownerIndex);
            }

            currentTailFxIdx += 1;
            if (currentTailFxIdx >= tailFxPrefabs.Length)
            {
                currentTailFxIdx = 0;
            }
        }

        if (tailFxFragments.Count > 0 && CanMove && tailFxFragmentTimer.Update(Time.deltaTime))
        {
            // Fragments are instantiated rather than pooled and placed tailFxFragmentPosOffset
            // ahead along moveAngle. They are activated explicitly, so an inactive template still
            // shows.
            var fragment = Instantiate(tailFxFragments[currentTailFxFragmentIdx].gameObject, 
                transform.position + BratavexUtility.GetVector3FromAngle(moveAngle) * tailFxFragmentPosOffset, Quaternion.identity);
            fragment.SetActive(true);
            currentTailFxFragmentIdx += 1;
            if (currentTailFxFragmentIdx >= tailFxFragments.Count)
            {
                currentTailFxFragmentIdx = 0;
            }
        }

        // body에 움직이는 방향에 따라 화살 꼬리 회전
        if (Bullet.TopdownActor)
        {
            // 회전값의 x 뷰는 180도.
            if (enableBodyFlip)
            {
                // 이동 방향에 따라 회전
                // rotation value using by view of 180 degree in 180 degree cutted value
                Vector3 saveScale = savedScale;
                // Mathf.Sign returns 1 for zero, so travel straight up or down keeps the saved
                // scale unflipped.
                saveScale.x *= Mathf.Sign(BratavexUtility.GetVector3FromAngle(moveAngle).x);
                Bullet.TopdownActor.body.localScale = saveScale;
            }
        }

        // 이동 객체 회전
        if (Bullet.setHeightOnClient && lookAtDirection)
        {
            // 부드러운 회전 지원
            if (lookAtDirection_Smooth)
            {
                // Each step is lookAtDirection_SmoothSpeed*deltaTime degrees. Its sign flips when
                // moveAngle exceeds the current z rotation by more than 180.
                int sign = moveAngle - (Bullet.TopdownActor.body.eulerAngles.z) > 180 ? -1 : 1;
                Bullet.TopdownActor.body.eulerAngles = 
                    new Vector3(0, 0, 
                    Mathf.MoveTowardsAngle(Bullet.TopdownActor.body.eulerAngles.z, moveAngle, lookAtDirection_SmoothSpeed * Time.deltaTime * sign));
            }
            else
            {
                Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);
            }
        }
    }

    /// <summary>
    /// The speed is picked per launch as speed plus or minus randomSpeedError, and Bounce keeps
    /// this magnitude.
    /// </summary>
    float finalSpeed;

    /// <summary>
    /// This is the velocity per second before speedScale. It is set at launch, by homing and by
    /// Bounce.
    /// </summary>
    Vector3 moveVelocity;
    Vector3 initialOwnerOffset;

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);

        finalSpeed = speed + Random.Range(-randomSpeedError, randomSpeedError);

        var dist = end - begin;
        // The aim angle is jittered by up to randomErrorRangeRadius degrees either way.
        NetworkmoveAngle = BratavexUtility.GetAngleFromVector(dist) + Random.Range(-randomErrorRangeRadius, randomErrorRangeRadius);
        var moveDir = BratavexUtility.GetVector3FromAngle(moveAngle);
        moveVelocity = moveDir * finalSpeed;

        // The arrival point is the launch distance measured along the jittered direction, so it
        // differs from end whenever the angle was jittered.
        EndPosition = begin + moveDir * dist.magnitude;

        if (maintainOwnerOffsetWhileWaiting && Bullet.NetworkOwner != null)
        {
            // The offset is captured here so the waiting follow keeps the bullet at the same spot
            // relative to the owner while the owner moves.
            initialOwnerOffset = transform.position - Bullet.NetworkOwner.transform.position;
        }

        if(Bullet.TopdownActor)
        {
            // The scale is captured before any flip, so every later flip starts from the unflipped
            // scale and flips never compound.
            savedScale = Bullet.TopdownActor.body.localScale;
            if (!Bullet.setHeightOnClient && lookAtDirection)
            {
                // 부드러운 회전 지원
                if (lookAtDirection_Smooth)
                {
                    int sign = moveAngle - (Bullet.TopdownActor.body.eulerAngles.z) > 180 ? -1 : 1;
                    Bullet.TopdownActor.body.eulerAngles =
                        new Vector3(0, 0, 
                        Mathf.MoveTowardsAngle(Bullet.TopdownActor.body.eulerAngles.z, moveAngle, lookAtDirection_SmoothSpeed * Time.deltaTime * sign));
                }
                else
                {
                    Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);
                }
            }
            if (enableBodyFlip)
            {
                // 이동 방향에 따라 회전
                // rotation value using by view of 180 degree in 180 degree cutted value
                Vector3 saveScale = savedScale;
                saveScale.x *= Mathf.Sign(moveVelocity.x);
                Bullet.TopdownActor.body.localScale = saveScale;
            }
        }

        // Without waiting, motion starts at once. With waiting, the timer restarts and its time is
        // shifted by up to waitingTimeError, so bullets launched together finish waiting at
        // different moments.
        if (waitUntilOnTime == false)
        {
            CanMove = true;
        }
        else
        {
            waitingTimer.SetTimer(0);
            waitingTimer.time += Random.Range(-waitingTimeError, waitingTimeError);
        }

        // Each launch restarts the inherited destroy timer.
        destroyTimer.SetTimer(0);
    }

    public override void Bounce(RaycastHit2D hit)
    {
        base.Bounce(hit);

        var curVelocity = (Vector2)moveVelocity.normalized;
        // The velocity is reflected only when moving into the surface. A contact reported while
        // already moving away leaves it alone, so a lingering contact cannot flip it back. For
        // example, direction (1,0) against normal (-1,0) gives dot -1 and reflects to (-1,0),
        // keeping finalSpeed.
        if (Vector2.Dot(curVelocity, hit.normal) < 0)
        {
            moveVelocity = (curVelocity - 2 * Vector2.Dot(curVelocity, hit.normal) * hit.normal) * finalSpeed;
            NetworkmoveAngle = BratavexUtility.GetAngleFromVector(moveVelocity);
            CurMovingDirection = moveVelocity.normalized;

            if (lookAtDirection)
            {
                var angle = BratavexUtility.GetAngleFromVector(moveVelocity);
                Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, angle);
            }

            if (enableBodyFlip)
            {
                // 이동 방향에 따라 회전
                // rotation value using by view of 180 degree in 180 degree cutted value
                Vector3 saveScale = savedScale;
                saveScale.x *= Mathf.Sign(moveVelocity.x);
                Bullet.TopdownActor.body.localScale = saveScale;
            }
        }
    }

    /// <summary>
    /// Lets other code switch the body to turn gradually toward the travel direction.
    /// </summary>
    public void TurnOnSmoothLook()
    {
        lookAtDirection = true;
        lookAtDirection_Smooth = true;
    }

    public override void OnCanMoveCountChanged(int oldValue, int newValue)
    {
        // The wait-end effect spawns only when the count rises from zero or below to above zero.
        // It uses the bullet's height, travel angle and render mode.
        if (oldValue <= 0 && newValue > 0 && waitEndFxPrefab)
        {
            // wait end
            var fx = SpriteFx.Pool.Spawn(waitEndFxPrefab, transform.position);
            fx.SetBodyYPos(Bullet.TopdownActor.YPos);
            fx.SetRotation(new Vector3(0, 0, moveAngle));
            fx.SetTransparentOnMultiplayer(Bullet.isTransparentRenderMode, Bullet.ownerIndex);
        }
    }

    public override EShapeOfAttack ShapeOfAttack => shape;
    [Header("Shape Of Attack")]
    public EShapeOfAttack shape;
}
