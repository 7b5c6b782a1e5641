/*
 * Pins the bullet each move at the owner's position plus an offset in the aim direction. The angle
 * is set only in SetMotionData, so the offset stays fixed, and OnMove reports no hits.
 */
using UnityEngine;
using Mirror;

public class BulletMoveModule_Revolution : BulletMoveModule
{
    public float speed;

    float angle = 0f;
    
    public override int OnMove(RaycastHit2D[] hits)
    {
        // 원 둘레를 이동
        Vector3 dir = BratavexUtility.GetVector3FromAngle(angle);
        transform.position = Bullet.NetworkOwner.transform.position + dir;

        return 0;
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
        // 원 둘레로부터의 각도를 저장
        angle = BratavexUtility.GetAngle(end, begin);
    }
}
