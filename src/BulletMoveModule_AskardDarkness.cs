/*
 * Moves a bullet in a fixed direction that stops and then restarts faster. It travels at
 * startSpeed until stopTimer fires, stands still, and jumps to maxSpeed when maxSpeedTimer fires.
 * Both timers start together in SetMotionData and each fires once per shot, so with the defaults
 * the shot moves for 1.4 seconds, pauses for 0.6 and then flies at 15. OnMove casts a circle along
 * each step against tiles, ClientMove drops a cycling trail while moving, and Bounce reflects the
 * direction off tile normals.
 */
using UnityEngine;

public class BulletMoveModule_AskardDarkness : BulletMoveModule
{
    [Header("Moving")]
    public float startSpeed = 1f;
    public float maxSpeed = 15f;

    public Timer stopTimer = new Timer(1.4f);
    public Timer maxSpeedTimer = new Timer(2f);
    private float curSpeed;
    /// <summary>
    /// Cleared when their timer fires, so each speed change happens only once per shot.
    /// </summary>
    bool stopCheck = true;
    bool maxSpeedCheck = true;

    [Header("Tail Fx")]
    public GameObject[] tailFxPrefabs = new GameObject[0];
    public Timer tailFxTimer = new Timer(0.1f);

    private float moveAngle;
    private Vector3 moveVelocity;
    public float tailFxErrorRadius;
    private int currentTailFxIdx;

    public override int OnMove(RaycastHit2D[] hits)
    {
        int result = 0;

        if (CanMove)
        {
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
            result = Physics2D.CircleCast(Bullet.transform.position, 0.33f, findDir, findFilter, hits, distance);
            transform.position += moveVec;
        }

        // The timers run outside the CanMove check and keep counting while movement is off;
        // whichever of the two fires later decides the final speed.
        if (stopCheck)
        {
            if (stopTimer.Update(Time.deltaTime))
            {
                curSpeed = 0;
                stopCheck = false;
            }
        }
        if (maxSpeedCheck)
        {
            if (maxSpeedTimer.Update(Time.deltaTime))
            {
                curSpeed = maxSpeed;
                maxSpeedCheck = false;
            }
        }



        return result;
    }

    public override void ClientMove()
    {
        base.ClientMove();

        // The trail stops whenever the bullet cannot move, unlike the speed timers.
        if (CanMove && tailFxPrefabs.Length > 0 && tailFxTimer.Update(Time.deltaTime))
        {
            if (tailFxPrefabs[currentTailFxIdx])
            {
                Vector3 pos = transform.position;

                if (tailFxErrorRadius > 0)
                {
                    pos += (Vector3)UnityEngine.Random.insideUnitCircle * tailFxErrorRadius;
                }
                var fx = SpriteFx.Pool.Spawn(tailFxPrefabs[currentTailFxIdx], pos);
                fx.SetBodyYPos(Bullet.TopdownActor.YPos);

                fx.SetRotation(new Vector3(0, 0, moveAngle));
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
        curSpeed = startSpeed;

        stopTimer.SetTimer();
        maxSpeedTimer.SetTimer();
        maxSpeedCheck = true;
        stopCheck = true;

        moveAngle = BratavexUtility.GetAngleFromVector(end - begin);
        moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
        Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);

        destroyTimer.SetTimer(0);
    }

    public override void Bounce(RaycastHit2D hit)
    {
        base.Bounce(hit);

        var forwardDirection = (Vector2)moveVelocity.normalized;
        // Once the pause has zeroed the velocity, forwardDirection is zero and so is the dot, so
        // bounces are ignored until the speed returns.
        var normalDot = Vector2.Dot(forwardDirection, hit.normal);
        //여기 normal 노멀인데 tilemap에 따라 달라짐. tilemap에 Inspector - 노멀 방향 에 Up으로 설정해야 함.
        if (normalDot >= 0)
        {
            return;
        }

        // moveAngle takes the reflected direction. The next OnMove rebuilds velocity from this
        // angle, so after a bounce the shot keeps moving along the reflection.
        var reflectedDirection = forwardDirection - 2 * normalDot * hit.normal;
        moveAngle = BratavexUtility.GetAngleFromVector(reflectedDirection);
        moveVelocity = reflectedDirection * curSpeed;

        // The body is turned to face the reflected direction.
        var angle = BratavexUtility.GetAngleFromVector(moveVelocity);
        Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, angle);
        
    }
}
