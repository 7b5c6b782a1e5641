/*
 * Moves a bullet in a straight or homing line while its speed ramps from a start speed to a max
 * speed, with optional random spread on both speeds and on the launch angle. OnMove turns toward
 * the homing target, casts a circle along the step against tiles to fill hits, and then moves.
 * ClientMove handles rotation, an optional glide in height and a cycling trail of effects.
 * Direction is kept as moveAngle, and visualAngle is synced so clients can rotate the body and the
 * trail. Bounce reflects the velocity off a hit normal and keeps the speed.
 */
using System;
using Mirror;
using UnityEngine;
using System.Runtime.InteropServices;

public class BulletMoveModule_AccelerationVector3 : BulletMoveModule
{
    [Header("Moving")]
    public float startSpeed = 1f;
    public float maxSpeed = 15f;
    public float targetHeight = 0.33f;
    private float curSpeed;
    private float curStartSpeed;
    private float curMaxSpeed;
    public float startSpeedError;
    public float maxSpeedError;

    [Header("Homing")]
    public float homingAngleSpeed = 200f;

    [Header("Move Height")]
    public bool moveHeight = false;
    bool moveSpeedSet = false;
    float moveHeightSpeed;

    [Header("Tail Fx")]
    public GameObject[] tailFxPrefabs = new GameObject[0];
    public Timer tailFxTimer = new Timer(0.1f);
    public float moveErrorAngle;
    private float moveAngle;
    private Vector3 moveVelocity;

    [Header("Rotation")]
    public bool lookAtDirection = true;
    [SyncVar]
    float visualAngle;

    public float NetworkvisualAngle
    {
        get => visualAngle;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref visualAngle, 2uL, null);
    }

    public bool ignoreHomingScaleBySpeed = false;

    [Header("Shape Of Attack")]
    public EShapeOfAttack shape;
    public override EShapeOfAttack ShapeOfAttack { get { return shape; } }
    public float tailFxErrorRadius;
    private int currentTailFxIdx;


    public override int OnMove(RaycastHit2D[] hits)
    {
        int result = 0;

        if (CanMove)
        {
            // The step is deltaTime times the whole speed span, so max speed is reached after one
            // second of moving: start 1 and max 15 give 8 after half a second.
            curSpeed = Mathf.MoveTowards(curSpeed, curMaxSpeed, Time.deltaTime * Mathf.Abs(curMaxSpeed - curStartSpeed));
            if (Bullet.isHomingTargetEnabled && Bullet.homingPower > 0)
            {
                float homingAngle = BratavexUtility.GetAngleFromVector(Bullet.HomingTargetPos - transform.position);
                // Homing turn speed grows with how far the acceleration has come: 0 at start
                // speed, 1 at max speed. If start and max are equal the scale is 1.
                float speedRange = curMaxSpeed - curStartSpeed;
                float homingSpeedScale = speedRange != 0 ? Mathf.Abs((curSpeed - curStartSpeed) / speedRange) : 1;
                if (ignoreHomingScaleBySpeed)
                {
                    homingSpeedScale = 1;
                }
                // Example: at speed 8 on a 1 to 15 ramp the scale is 0.5, so with homingPower 1
                // the turn rate is 100 degrees per second.
                moveAngle = Mathf.MoveTowardsAngle(moveAngle, homingAngle, homingAngleSpeed * Bullet.homingPower * homingSpeedScale * Time.deltaTime);
                moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
                CurMovingDirection = moveVelocity.normalized;
                NetworkvisualAngle = moveAngle;
            }
            // Velocity is rebuilt from the angle every step, so shots without homing also pick up
            // the new speed.
            moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
            var moveVec = Bullet.speedScale * Time.deltaTime * moveVelocity;
            var findDir = (Vector2)moveVec.normalized;
            var distance = moveVec.magnitude;

            var findFilter = new ContactFilter2D
            {
                useLayerMask = true,
                layerMask = CombatManager.TileLayerMask,
                useTriggers = true
            };
            // The circle of radius 0.33 is cast along this step before the move. The position
            // changes whatever is hit, and the result is the number of hits written into hits.
            result = Physics2D.CircleCast(Bullet.transform.position, 0.33f, findDir, findFilter, hits, distance);
            transform.position += moveVec;
        }
        return result;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        UpdateDirection();
    }
    public override void ClientMove()
    {
        base.ClientMove();
        UpdateDirection();

        if (moveHeight)
        {
            if (!moveSpeedSet)
            {
                moveSpeedSet = true;
                // Height speed is chosen so that, without slowing, the current height would reach
                // zero within destroyTimer.time. It is set once per shot.
                moveHeightSpeed = Mathf.Abs(Bullet.TopdownActor.YPos / destroyTimer.time);
            }
            if (Bullet.TopdownActor)
            {
                // Each frame the height speed loses deltaTime times itself, so the glide toward
                // targetHeight slows down: YPos 1.5 with a lifetime of 3 starts at 0.5 units per
                // second.
                moveHeightSpeed = Mathf.MoveTowards(moveHeightSpeed, 0, Time.deltaTime * Mathf.Abs(0 - moveHeightSpeed));
                var cur = Bullet.TopdownActor.YPos;
                cur = Mathf.MoveTowards(cur, targetHeight, moveHeightSpeed * Time.deltaTime);

                Bullet.TopdownActor.YPos = cur;
            }

        }

        if (tailFxPrefabs.Length > 0 && tailFxTimer.Update(Time.deltaTime))
        {
            // Empty slots spawn nothing but still advance the index, which keeps the cycle in
            // order.
            if (tailFxPrefabs[currentTailFxIdx])
            {
                Vector3 pos = transform.position;

                if (tailFxErrorRadius > 0)
                {
                    pos += (Vector3)UnityEngine.Random.insideUnitCircle * tailFxErrorRadius;
                }
                var fx = SpriteFx.Pool.Spawn(tailFxPrefabs[currentTailFxIdx], pos);
                fx.SetBodyYPos(Bullet.TopdownActor.YPos);
                fx.SetRotation(new Vector3(0, 0, visualAngle));
                fx.SetTransparentOnMultiplayer(Bullet.isTransparentRenderMode, Bullet.ownerIndex);
            }

            currentTailFxIdx++;
            if (currentTailFxIdx >= tailFxPrefabs.Length)
            {
                currentTailFxIdx = 0;
            }
        }
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);

        CanMove = true;
        moveSpeedSet = false;
        // Errors are split evenly around the base value: startSpeed 1 with error 0.4 gives 0.8 to
        // 1.2, and max speed and angle work the same way.
        curStartSpeed = curSpeed = startSpeed + UnityEngine.Random.Range(-startSpeedError / 2, startSpeedError / 2);
        curMaxSpeed = maxSpeed + UnityEngine.Random.Range(-maxSpeedError / 2, maxSpeedError / 2);

        moveAngle = BratavexUtility.GetAngleFromVector(end - begin) + UnityEngine.Random.Range(-moveErrorAngle / 2, moveErrorAngle / 2);
        moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;

        if (moveHeight && Bullet.TopdownActor)
        {
            // With height movement, the sprite is tilted along the line from the current height to
            // where the launch velocity would be after destroyTimer.time at targetHeight, so it
            // appears to dive or climb.
            var start = BeginPosition + new Vector3(0, Bullet.TopdownActor.YPos);
            var visualEnd = BeginPosition + moveVelocity * destroyTimer.time
                + new Vector3(0, targetHeight);
            NetworkvisualAngle = BratavexUtility.GetAngle(visualEnd, start);
        }
        else
        {
            NetworkvisualAngle = moveAngle;
        }

        destroyTimer.SetTimer(0);
    }

    void UpdateDirection()
    {
        if (!Bullet.TopdownActor)
        {
            return;
        }
        if (lookAtDirection)
        {
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, visualAngle);
        }
    }

    public override void Bounce(RaycastHit2D hit)
    {
        base.Bounce(hit);

        var forwardDirection = (Vector2)moveVelocity.normalized;
        // A negative dot means the bullet is moving into the surface; zero or positive means it is
        // already leaving it, so nothing changes.
        var normalDot = Vector2.Dot(forwardDirection, hit.normal);
        //여기 normal 노멀인데 tilemap에 따라 달라짐. tilemap에 Inspector - 노멀 방향 에 Up으로 설정해야 함.
        if (normalDot >= 0)
        {
            return;
        }

        // The reflection d - 2(d·n)n keeps the speed: moving (1,0) into a wall with normal (-1,0)
        // gives a dot of -1 and a new direction of (-1,0).
        moveVelocity = (forwardDirection - 2 * normalDot * hit.normal) * curSpeed;
        moveAngle = BratavexUtility.GetAngleFromVector(moveVelocity);
        NetworkvisualAngle = moveAngle;
        CurMovingDirection = moveVelocity.normalized;

        if (lookAtDirection)
        {
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);
        }
    }
}
