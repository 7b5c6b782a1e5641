/*
 * Circles the bullet around its owner, starting at the aim angle and advancing the angle by speed
 * every second.
 */
using UnityEngine;
using Mirror;

public class BulletMoveModule_RevolutionAroundOwner : BulletMoveModule
{
    [Header("Movement")]
    public float radius = 2f;
    public float speed = 200f;


    float angle = 0f;

    public override int OnMove(RaycastHit2D[] hits)
    {
        // 원 둘레를 이동
        Vector3 dir = BratavexUtility.GetVector3FromAngle(angle);
        // Scaling y by 0.66 turns the circle into an ellipse whose vertical offset is 0.66 of the
        // horizontal one at the same radius.
        dir.y *= 0.66f;
        transform.position = Bullet.NetworkOwner.transform.position + dir * radius;
        angle += Time.deltaTime * speed;

        return 0;
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);
        transform.position = begin;
        // 원 둘레로부터의 각도를 저장
        angle = BratavexUtility.GetAngle(end, begin);
    }
}
