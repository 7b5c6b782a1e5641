/*
 * Drops the bullet's homing target once the bullet is within removeDistance of it, checking every
 * frame after the updates.
 */
using UnityEngine;

public class BulletHomingTargetRemover : MonoBehaviour
{
    public float removeDistance = 1f;
    private Bullet bullet;
    private void Awake()
    {
        bullet = GetComponent<Bullet>();
    }
    void LateUpdate()
    {
        if (bullet.HomingTarget)
        {
            var targetVec = bullet.HomingTarget.transform.position - transform.position;
            float distance = targetVec.magnitude;
            // At exactly removeDistance the target is dropped too.
            if (removeDistance >= distance)
            {
                bullet.RemoveHomingTarget();
            }
        }
    }
}
