/*
 * Marks the railcar positions in the editor as offsets from this object's position, drawing the
 * bomb railcar in red and the others in white.
 */
using UnityEngine;

public class BossEnvironment_Stage1_Mole : BossEnvironment
{
    public Vector2[] railcarPositions;
    public Vector2 bombRailcarPosition;


    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position + (Vector3)bombRailcarPosition, 0.2f);

        Gizmos.color = Color.white;

        foreach (Vector2 point in railcarPositions)
        {
            Gizmos.DrawWireSphere(transform.position + (Vector3)point, 0.2f);
        }
    }
}
