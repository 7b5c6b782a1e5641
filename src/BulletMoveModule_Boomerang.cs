/*
 * Moves a boomerang bullet through phases: outbound while braking to a stop, an optional pause,
 * then a return toward the launch position. SetMotionData resets the phase, timer and speed, and
 * faces the body along the launch direction. OnMove advances the phases, sweeps a tile-layer
 * circle cast over each step, and returns its hit count. Bounce moves the bullet into a phase that
 * keeps the reflected velocity, and ClientMove spawns tail effects.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class BulletMoveModule_Boomerang : BulletMoveModule
{
    /// <summary>
    /// Phases are 0 outbound, 1 stopped, 2 returning, and 3 after a bounce. No branch handles 3, so
    /// the velocity stays as Bounce left it.
    /// </summary>
    private int movePhase = 0;
    public float speed = 15;
    private float curSpeed = 15;
    private Vector3 moveVelocity;

    [Header("Stop")]
    public bool useStopTime = true;
    public Timer stopTimer = new Timer(2);

    [Header("Rotate Body")]
    public bool lookAtDirection = false;
    private float moveAngle = 0;
    
    [Header("Homing")]
    public float homingAngleSpeed = 400;

    [Header("Tail Fx")]
    public GameObject[] tailFxPrefabs = new GameObject[0];
    public Timer tailFxTimer = new Timer(0.1f);
    public float tailFxErrorRadius = 0;
    private int currentTailFxIdx = 0;

    public override int OnMove(RaycastHit2D[] hits)
    {
        int hitCount = 0;
        if (CanMove)
        {
            if(movePhase == 0)
            {
                // Slows by speed units per second starting from speed, so the outbound leg lasts
                // about one second. With speed 15 it covers about 7.5 units before speedScale is
                // applied.
                curSpeed = Mathf.MoveTowards(curSpeed, 0, speed * Time.deltaTime);

                if (Bullet.isHomingTargetEnabled && Bullet.homingPower > 0)
                {
                    float targetAngle = BratavexUtility.GetAngleFromVector(Bullet.HomingTargetPos - transform.position);
                    moveAngle = Mathf.MoveTowardsAngle(moveAngle, targetAngle, homingAngleSpeed * Bullet.homingPower * Time.deltaTime);

                    CurMovingDirection = moveVelocity.normalized;

                    if (lookAtDirection)
                        Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);
                }

                moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
                // MoveTowards lands exactly on zero, so this test ends the outbound leg.
                if(curSpeed <= float.Epsilon)
                {
                    movePhase = 1;
                }
            }
            else if (movePhase == 1)
            {
                bool isMoveToPhase2 = false;
                if (useStopTime)
                {
                    if (stopTimer.Update(Time.deltaTime))
                    {
                        isMoveToPhase2 = true;
                    }
                }
                else isMoveToPhase2 = true;

                if (isMoveToPhase2)
                {
                    movePhase = 2;

                    // The return heading is taken once, when leaving the stop, and is never
                    // re-aimed. The bullet flies straight on through and past the launch position.
                    Vector3 dist = BeginPosition - transform.position;
                    moveAngle = BratavexUtility.GetAngleFromVector(dist);

                    CurMovingDirection = moveVelocity.normalized;

                    if (lookAtDirection)
                        Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);
                }
            }
            else if (movePhase == 2)
            {
                // Accelerates from about zero back to speed over roughly one second.
                curSpeed = Mathf.MoveTowards(curSpeed, speed, speed * Time.deltaTime );
                moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
            }

            Vector3 moveScalar = Bullet.speedScale * Time.deltaTime * moveVelocity;
            Vector2 direction = moveScalar.normalized;
            float distance = moveScalar.magnitude;
            ContactFilter2D filter2D = new ContactFilter2D();
            filter2D.useLayerMask = true;
            filter2D.layerMask = CombatManager.TileLayerMask;
            filter2D.useTriggers = true;
            hitCount = Physics2D.CircleCast(Bullet.transform.position, 0.33f, direction, filter2D, hits, distance);
            transform.position += moveScalar;
        }
        return hitCount;
    }
    public override void ClientMove()
    {
        base.ClientMove();
        if (tailFxPrefabs.Length <= 0) return;
        if (tailFxTimer.Update(Time.deltaTime))
        {
            // Clamped access keeps the index in range. The index advances after a spawn and wraps
            // to 0 past the end.
            GameObject prefab = ArrayExtensions.SafeRandomAccess<GameObject>(tailFxPrefabs, currentTailFxIdx, ArrayExtensions.ERandomAccessType.Clamp);
            if (prefab)
            {
                Vector3 position = transform.position;
                if (tailFxErrorRadius > 0f)
                    position += ((Vector3)UnityEngine.Random.insideUnitCircle) * this.tailFxErrorRadius;

                SpriteFx spriteFx = SpriteFx.Pool.Spawn(prefab, position, null);
                spriteFx.SetBodyYPos(this.Bullet.TopdownActor.YPos);

                if (lookAtDirection)
                    spriteFx.SetRotation(new Vector3(0, 0, moveAngle));

                currentTailFxIdx++;
            }
                
            if (currentTailFxIdx >= tailFxPrefabs.Length) currentTailFxIdx = 0;
        }
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
        CanMove = true;
        // Resets the stop timer so a reused bullet pauses for the full time again.
        stopTimer.Ratio = 0;
        movePhase = 0;
        Vector3 dist = end - begin;
        moveAngle = BratavexUtility.GetAngleFromVector(dist);
        curSpeed = speed;
        moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
        EndPosition = begin + moveVelocity * dist.magnitude;
        if (lookAtDirection)
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, moveAngle);

        destroyTimer.SetTimer(0);
    }
    public override void Bounce(RaycastHit2D hit)
    {
        base.Bounce(hit);
        Vector2 direction = moveVelocity.normalized;
        // No bounce when the bullet is already moving away from the surface.
        if (Vector2.Dot(direction, hit.normal) >= 0)
            return;

        // moveAngle takes the surface normal's angle, and the tail effects use it for rotation.
        // The velocity becomes the reflected direction at full speed.
        moveAngle = BratavexUtility.GetAngleFromVector(hit.normal);
        moveVelocity = (direction - 2 * Vector2.Dot(direction, hit.normal) * hit.normal) * speed;
        if (lookAtDirection)
        {

            float angle = BratavexUtility.GetAngleFromVector(moveVelocity);
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, angle);
        }
        movePhase = 3;
    }
}
