/*
 * Teleports the bullet at launch to the target point, or to maxDistance along the line from begin
 * to end when the target is farther. The transform's current z is kept.
 */
using Mirror;
using UnityEngine;

public class BulletMoveModule_BlinkToTargetPosition : BulletMoveModule
{
    public EShapeOfAttack shape = EShapeOfAttack.Point;
    [Header("Max Distance")]
    public float maxDistance;
    public override EShapeOfAttack ShapeOfAttack { get => shape; }
    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
        Vector3 offset = new Vector3(0, 0, this.transform.position.z);
        if (maxDistance <= 0)
        {
            this.transform.position = end + offset;
            return;
        }
        Vector3 dist = end - begin;
        if (dist.magnitude < maxDistance)
        {
            this.transform.position = end + offset;
            return;
        }

        // Example: begin (0,0), end (10,0) and maxDistance 4 place it at (4,0). A maxDistance of
        // zero or less means no limit.
        this.transform.position = begin + dist.normalized * maxDistance + offset;
    }
}
