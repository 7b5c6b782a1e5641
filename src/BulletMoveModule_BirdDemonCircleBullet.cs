/*
 * Drives a bullet that first follows a speed schedule along its launch heading, then flies
 * straight or homes at the last scheduled speed. SetMotionData fixes the heading and resets the
 * speed. OnMove plays the circleBulletData entries in order, sweeps a tile-layer circle cast over
 * each step, and returns the hit count. Bounce reflects the velocity, and ClientMove spawns
 * rotated tail effects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class BulletMoveModule_BirdDemonCircleBullet : BulletMoveModule
{   
    private float curSpeed = 1;
    private bool circleBulletMoving = true;
    [Header("Moving")]
    public float startSpeed = 1f;
    public float maxSpeed = 15;

    //돌기시
    [Header("Circle Bullet")]
    public List<CircleBulletData> circleBulletData = new List<CircleBulletData>();
    /// <summary>
    /// Heading in degrees. The schedule never changes it; only homing or a bounce does.
    /// </summary>
    private float moveAngle = 0;
    private Vector3 moveVelocity;
    private int dataIndex = 0;
    private float lifeTimer = 0;

    [Header("Homing")]
    public float homingAngleSpeed = 200;
    [Header("Tail Fx")] 
    public GameObject[] tailFxPrefabs = new GameObject[0];
    public Timer tailFxTimer = new Timer(0.1f);
    public float tailFxErrorRadius = 0;
    private int currentTailFxIdx = 0;

    public override int OnMove(RaycastHit2D[] hits)
    {
        int hitCount = 0;
        if(CanMove)
        {
            if(circleBulletMoving == false)
            {
                if (Bullet.isHomingTargetEnabled && Bullet.homingPower > 0)
                {
                    float targetAngle = BratavexUtility.GetAngleFromVector(Bullet.HomingTargetPos - transform.position);
                    // The turn rate in degrees per second is homingAngleSpeed scaled by
                    // homingPower. With 200 and a power of 0.5, the heading turns at most 100
                    // degrees per second toward the target.
                    moveAngle = Mathf.MoveTowardsAngle(moveAngle, targetAngle, homingAngleSpeed * Bullet.homingPower * Time.deltaTime);
                    moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
                }
                else
                {
                    moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
                }
            }
            else
            {
                // Each entry ramps from the previous entry's targetSpeed (startSpeed for the first
                // entry) to its own targetSpeed over dataLifeTime. Example: startSpeed 1, target
                // 5, life 2 gives a speed of 3 at lifeTimer 1. The list needs at least one entry.
                float firstSpeed = dataIndex <= 0 ? startSpeed : circleBulletData[dataIndex - 1].targetSpeed;
                curSpeed = Mathf.Lerp(firstSpeed, circleBulletData[dataIndex].targetSpeed, lifeTimer / circleBulletData[dataIndex].dataLifeTime);
                
                // Speed is sampled before time is added, so each entry's first frame starts
                // exactly at the previous entry's target.
                lifeTimer += Time.deltaTime;

                if(lifeTimer >= circleBulletData[dataIndex].dataLifeTime)
                {
                    lifeTimer = 0;
                    dataIndex++;
                    if(dataIndex >= circleBulletData.Count)
                    {
                        // After the last entry the schedule is left for good, and the last
                        // computed speed is kept.
                        circleBulletMoving = false;
                        dataIndex = 0;
                    }
                }

                moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
            }

            CurMovingDirection = moveVelocity.normalized;

            Vector3 speed = Bullet.speedScale * Time.deltaTime * moveVelocity;
            Vector2 direction = speed.normalized;
            float distance = speed.magnitude;
            ContactFilter2D filter2D = new ContactFilter2D();
            filter2D.useLayerMask = true;
            filter2D.layerMask = CombatManager.TileLayerMask;
            filter2D.useTriggers = true;
            // Sweeps a circle of radius 0.33 over this frame's step against tiles only, triggers
            // included. The position advances by the full step whatever is hit, and the caller
            // handles the hits.
            hitCount = Physics2D.CircleCast(Bullet.transform.position, 0.33f, direction, filter2D, hits, distance);
            transform.position += speed;
        }
        return hitCount;
    }
    public override void ClientMove()
    {
        base.ClientMove();
        if (tailFxPrefabs.Length > 0 && tailFxTimer.Update(Time.deltaTime))
        {
            // A null prefab spawns nothing but still advances the index. The index wraps to 0 past
            // the end.
            if (tailFxPrefabs[currentTailFxIdx])
            {
                Vector3 position = transform.position;
                if (tailFxErrorRadius > 0f)
                    position += ((Vector3)UnityEngine.Random.insideUnitCircle) * this.tailFxErrorRadius;

                SpriteFx spriteFx = SpriteFx.Pool.Spawn(tailFxPrefabs[currentTailFxIdx], position, null);
                spriteFx.SetBodyYPos(this.Bullet.TopdownActor.YPos);

                float angle = BratavexUtility.GetAngleFromVector(this.moveVelocity);
                spriteFx.SetRotation(new Vector3(0, 0, angle));
                spriteFx.SetTransparentOnMultiplayer(this.Bullet.isTransparentRenderMode, this.Bullet.ownerIndex);
            }
            currentTailFxIdx++;
                
            if (currentTailFxIdx >= tailFxPrefabs.Length) currentTailFxIdx = 0;
        }
    }
    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
        CanMove = true;

        curSpeed = startSpeed;
        moveAngle = BratavexUtility.GetAngleFromVector(end - begin);
        moveVelocity = BratavexUtility.GetVector3FromAngle(moveAngle) * curSpeed;
        destroyTimer.SetTimer(0);
    }
    public override void Bounce(RaycastHit2D hit)
    {
        base.Bounce(hit);
        Vector2 direction = moveVelocity.normalized;
        // No change when the dot product is non-negative, meaning the bullet is already moving
        // away from the surface.
        if (Vector2.Dot(direction, hit.normal) >= 0)
            return;

        // The reflection r = d - 2(d·n)n turns d (1,0) against normal (-1,0) into (-1,0), at
        // maxSpeed. During the schedule the next OnMove recomputes speed from the ramp, so
        // maxSpeed only lasts once the schedule has ended.
        curSpeed = maxSpeed;
        moveVelocity = (direction - 2 * Vector2.Dot(direction, hit.normal) * hit.normal) * curSpeed;
        moveAngle = BratavexUtility.GetAngleFromVector(moveVelocity);
    }

    [Serializable]
    public struct CircleBulletData
    {
        public float targetSpeed;
        public float dataLifeTime;
    }
}
