using UnityEngine;

/// <summary>
/// The Mad Armadillo's arena. Its missile barrages are kept inside the zone whose sides are given
/// here as distances from this transform (left and bottom negative).
/// </summary>
public class BossEnvironment_MadArmadillo : BossEnvironment
{
    [Header("Mad Armadillo Zone")]
    public float bossZoneLeftSide = -10f;
    public float bossZoneRightSide = 10f;
    public float bossZoneTopSide = 2f;
    public float bossZoneBottomSide = -10f;

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = Color.red;
        Vector3 center = transform.position + new Vector3((bossZoneLeftSide + bossZoneRightSide) * 0.5f, (bossZoneTopSide + bossZoneBottomSide) * 0.5f);
        Gizmos.DrawWireCube(center, new Vector3(bossZoneRightSide - bossZoneLeftSide, bossZoneTopSide - bossZoneBottomSide));
    }
}
