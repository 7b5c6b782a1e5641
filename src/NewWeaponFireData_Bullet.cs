using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fire data of a shot: the bullet flies along the aimed direction for fireDistance (or to the
/// aimed point when fireDistance is 0).
/// </summary>
[CreateAssetMenu(fileName = "NewWeaponFireData_Bullet", menuName = "Bratavex/NewWeaponFireData_Bullet")]
public class NewWeaponFireData_Bullet : NewWeaponFireData
{
    [Header("Bullet")]
    public float fireDistance = 0f;

    protected override List<Vector3> GetTargetPositions(Vector3 startPosition, Vector3 endPosition)
    {
        return new List<Vector3> { GetAimedEnd(startPosition, endPosition) };
    }

    /// <summary>
    /// The end point of a shot toward endPosition.
    /// </summary>
    protected Vector3 GetAimedEnd(Vector3 startPosition, Vector3 endPosition)
    {
        Vector3 delta = endPosition - startPosition;
        if (fireDistance > 0f && delta.sqrMagnitude > 0f)
        {
            return startPosition + delta.normalized * fireDistance;
        }
        return endPosition;
    }
}
