using Mirror;
using UnityEngine;

/// <summary>
/// The companion ballista turret summoned by Charm_MiniBallista. While its AI has a hostile
/// target (the unit is in battle) it fires a volley of bulletCount bolts at its looking position
/// every interval; the charm also makes it fire at once on a successful guard.
/// </summary>
public class Unit_MiniBallista : UnitAvatar
{
    [Header("Mini Ballista")]
    public GameObject boltPrefab;
    public Transform firePoint;
    public float fireHeight = 0.5f;
    /// <summary>
    /// Bolts a volley, set by the charm from its level.
    /// </summary>
    public int bulletCount = 1;
    public float spreadAngle = 20f;
    public Timer attackTimer = new Timer(1.5f);

    protected override void Update()
    {
        base.Update();

        if (!isServer || IsDead || !IsInBattle)
        {
            return;
        }

        float attackSpeed = (100f + GetBonusAttackSpeed()) / 100f;
        if (attackTimer.Update(Time.deltaTime * attackSpeed))
        {
            Attack();
        }
    }

    /// <summary>
    /// Server only: one volley, spread evenly around the looking direction.
    /// </summary>
    public void Attack()
    {
        if (!isServer || IsDead || !boltPrefab || Bullet.Pool == null || bulletCount <= 0)
        {
            return;
        }

        Vector3 start = firePoint ? firePoint.position : transform.position;
        float centerAngle = BratavexUtility.GetAngleFromVector(CurrentLookingPosition - (Vector2)start);
        float step = bulletCount > 1 ? spreadAngle / (bulletCount - 1) : 0f;
        float firstAngle = centerAngle - (bulletCount > 1 ? spreadAngle * 0.5f : 0f);

        for (int i = 0; i < bulletCount; i++)
        {
            Vector3 end = start + BratavexUtility.GetVector3FromAngle(firstAngle + step * i);
            Bullet.Pool.Spawn(boltPrefab, start, true, EDamageFromType.DirectAttack, followerDamageId,
                RequestStandardDamage(), 1, 1f, this, GetHostileFactionLayers(EDamageFromType.DirectAttack),
                fireHeight, start, end);
        }
    }
}
