/*
 * Moves a projectile that launches at a randomised speed and angle. It is then pulled toward the
 * bullet's homing target by an acceleration that can grow with distance, damped by drag and capped
 * at a per-shot maximum speed. SetMotionData rolls these values and enables movement. OnMove
 * applies the pull, casts a circle along the frame's displacement against the tile layer and
 * moves, and Bounce reflects the velocity. ClientMove can ease the body's height toward
 * targetHeight and spawns trail effects rotated to the travel angle.
 */
using UnityEngine;

/// <summary>
/// 자기장 서리 투사체용
/// </summary>
public class BulletMoveModule_IceScythe : BulletMoveModule
{
    [Header("Shape Of Attack")]
    public EShapeOfAttack shape;
    public override EShapeOfAttack ShapeOfAttack => shape;

    [Header("Moving")]
    public float startSpeed = 8.0f;
    public float startSpeedError;
    public float maxSpeed = 18.0f;
    public float maxSpeedError;
    public float targetHeight = 0.33f;
    [Header("Move Height")]
    public bool moveHeight;
    /// <summary>
    /// Set on the first ClientMove with moveHeight enabled, so the height speed is computed only
    /// once.
    /// </summary>
    private bool moveSpeedSet;
    private float moveHeightSpeed;
    public float moveErrorAngle;
    private float moveAngle;
    private Vector3 moveVelocity;
    private float curMaxSpeed;

    [Header("Gravity Homing")]
    public float gravityPower = 60.0f;
    public float gravityPowerPerDistance;
    public float drag;

    [Header("Tail Fx")]
    public GameObject[] tailFxPrefabs = new GameObject[0];
    public float tailFxErrorRadius;
    public Timer tailFxTimer = new Timer(0.1f);
    private int currentTailFxIdx;

    public override int OnMove(RaycastHit2D[] hits)
    {
        int result = 0;

        if (CanMove)
        {
            if (Bullet.isHomingTargetEnabled && Bullet.homingPower > 0.0f)
            {
                var direction = Bullet.HomingTargetPos - transform.position;
                direction.z = 0.0f;

                float distance = direction.magnitude;
                
                // The guard avoids dividing by a near-zero length when the bullet sits on its
                // target.
                if (distance > 0.001f)
                {

                    // Example: gravityPower 60, gravityPowerPerDistance 5, distance 4 and
                    // homingPower 1 give an acceleration of 80 toward the target.
                    float gravity = (gravityPower + (gravityPowerPerDistance * distance))  *  Bullet.homingPower;
                    
                        moveVelocity += (direction / distance) * gravity * Time.deltaTime;
                }

                if (drag > 0.0f)
                {
                    // Clamp01 keeps the factor from going negative on long frames; e.g. drag 2 and
                    // deltaTime 0.02 multiply the velocity by 0.96.
                    moveVelocity *= Mathf.Clamp01(1.0f - (drag * Time.deltaTime));
                }

                // The speed cap is applied only inside the homing branch; without homing the
                // launch velocity is kept as it is.
                moveVelocity = Vector3.ClampMagnitude(moveVelocity, curMaxSpeed);
                moveAngle = BratavexUtility.GetAngleFromVector((Vector2)moveVelocity);

                CurMovingDirection = moveVelocity.normalized;
            }

            var move = Bullet.speedScale * Time.deltaTime * moveVelocity;
            var moveDir = (Vector2)move.normalized;
            var maxDistance = move.magnitude;

            var filter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = CombatManager.TileLayerMask,
                useTriggers = true
            };

            result = Physics2D.CircleCast((Vector2)Bullet.transform.position, 0.33f, moveDir, filter, hits, maxDistance);
            transform.position += move;
        }
        return result;
    }

    public override void ClientMove()
    {
        base.ClientMove();

        if (moveHeight)
        {
            if (!moveSpeedSet)
            {
                moveSpeedSet = true;
                // Chosen so the body would cover its current height over the destroy timer's
                // duration.
                moveHeightSpeed = Mathf.Abs(Bullet.TopdownActor.YPos / destroyTimer.time);
            }

            var body = Bullet.TopdownActor;
            if (body)
            {
                // Moving toward zero by its own size times deltaTime shrinks the speed by a factor
                // of (1 - deltaTime) each frame, e.g. 0.98 at 0.02-second frames.
                moveHeightSpeed = Mathf.MoveTowards(moveHeightSpeed, 0.0f, Time.deltaTime * Mathf.Abs(0.0f - moveHeightSpeed));

                float newY = body.YPos;
                newY = Mathf.MoveTowards(newY, targetHeight, moveHeightSpeed * Time.deltaTime);
                body.YPos = newY;
            }

        }

        if (tailFxPrefabs.Length > 0)
        {
            if (tailFxTimer.Update(Time.deltaTime))
            {
                if (tailFxPrefabs[currentTailFxIdx])
                {
                    Vector3 pos = transform.position;
                    {
                        if (tailFxErrorRadius > 0.0f)
                        {
                            pos += (Vector3)Random.insideUnitCircle * tailFxErrorRadius;
                        }
                    }

                    var fx = SpriteFx.Pool.Spawn(tailFxPrefabs[currentTailFxIdx], pos, null);
                    fx.SetBodyYPos(Bullet.TopdownActor.YPos);
                    fx.SetRotation(new Vector3(0.0f, 0.0f, moveAngle));
                    fx.SetTransparentOnMultiplayer(Bullet.isTransparentRenderMode, Bullet.ownerIndex);
                }

                // Wrapping keeps the index inside the array, which is indexed directly here.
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

        CanMove = true;

        // The errors are total spreads: startSpeed 8 with startSpeedError 2 gives 7 to 9.
        float curSpeed = startSpeed + Random.Range(-startSpeedError * 0.5f, startSpeedError * 0.5f);
        curMaxSpeed = maxSpeed + Random.Range(-maxSpeedError * 0.5f, maxSpeedError * 0.5f);
        moveAngle = BratavexUtility.GetAngleFromVector((Vector2)(end - begin)) + Random.Range(-moveErrorAngle * 0.5f, moveErrorAngle * 0.5f);
        moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;

        destroyTimer.SetTimer();
    }

    public override void Bounce(RaycastHit2D hit)
    {
        base.Bounce(hit);

        Vector2 velocity = moveVelocity.normalized;

        if (Vector2.Dot(velocity, hit.normal) < 0)
        {
            moveVelocity = (velocity - 2 * Vector2.Dot(velocity, hit.normal) * hit.normal) * moveVelocity.magnitude;
            moveAngle = BratavexUtility.GetAngleFromVector((Vector2)moveVelocity);
            CurMovingDirection = moveVelocity.normalized;
        }
    }

    public override bool Weaved() { return true; }
}
