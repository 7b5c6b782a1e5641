using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fire data of a fan of bullets: bulletCount shots spread evenly over spreadAngle degrees around
/// the aimed direction (3 bullets over 60 degrees fly at -30, 0 and +30).
/// </summary>
[CreateAssetMenu(fileName = "NewWeaponFireData_BulletSpread", menuName = "Bratavex/NewWeaponFireData_BulletSpread")]
public class NewWeaponFireData_BulletSpread : NewWeaponFireData_Bullet
{
    [Header("Spread")]
    public int bulletCount = 3;
    public float spreadAngle = 60f;

    protected override List<Vector3> GetTargetPositions(Vector3 startPosition, Vector3 endPosition)
    {
        var targets = new List<Vector3>();
        Vector3 aimedEnd = GetAimedEnd(startPosition, endPosition);
        Vector3 delta = aimedEnd - startPosition;
        float distance = delta.magnitude;
        float forwardAngle = BratavexUtility.GetAngleFromVector(delta);

        if (bulletCount <= 1)
        {
            targets.Add(aimedEnd);
            return targets;
        }

        float step = spreadAngle / (bulletCount - 1);
        for (int i = 0; i < bulletCount; i++)
        {
            float angle = forwardAngle - spreadAngle * 0.5f + step * i;
            targets.Add(startPosition + BratavexUtility.GetVector3FromAngle(angle) * distance);
        }
        return targets;
    }
}
