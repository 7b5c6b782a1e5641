/*
 * Pulls the bullet toward EndPosition each frame by a step proportional to the remaining distance,
 * with a minSpeed floor, and sweeps a tile-layer circle cast along that step.
 */
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class BulletMoveModule_FastMove : BulletMoveModule
{
    public override int OnMove(RaycastHit2D[] hits)
    {
        Vector3 dist = EndPosition - transform.position;
        // Example: with 10 units left, arriveTime 1 and a 0.02-second frame, the step is 0.2.
        // Under 4 units left with minSpeed 4, the step stays at 0.08, so the bullet always
        // arrives.
        float speed = Mathf.Max(dist.magnitude / arriveTime * Time.deltaTime, Time.deltaTime * minSpeed);

        ContactFilter2D filter2D = new ContactFilter2D();
        filter2D.useLayerMask = true;
        filter2D.layerMask = CombatManager.TileLayerMask;
        filter2D.useTriggers = true;
        int hitCount = Physics2D.CircleCast(Bullet.transform.position, 0.33f, dist.normalized, filter2D, hits, speed);

        transform.position = Vector3.MoveTowards(transform.position, EndPosition, speed);

        return hitCount;
    }

    [Header("Speed")]
    public float arriveTime = 1;
    public float minSpeed = 4;

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
    }
}
