/*
 * After the base gizmos, draws a red wire sphere of radius 1 at each fire start point and an arrow
 * 3 units along that point's local up.
 */
using UnityEngine;

public class BossEnvironment_SimpleBoss : BossEnvironment
{
    public Transform[] fireStartPoints = new Transform[0];

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.red;

        foreach (Transform point in fireStartPoints)
        {
            Gizmos.DrawWireSphere(point.position, 1f);
            GizmosExtensions.DrawArrowLine(point.position, point.position + (point.up * 3f));
        }
    }
}
