using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Explodes where the bullet is destroyed: every unit inside the explosion ellipse (explodeRadius
/// wide, half as tall) takes the bullet's damage once, and bulletPrefab, when set, is fired outward
/// as a ring of bulletCount follow-up bullets. A forced destroy does neither.
/// </summary>
[RequireComponent(typeof(Bullet))]
public class BulletDestroyModule_Explode : BulletDestroyModule
{
    [Header("Explosion")]
    public float explodeRadius = 1.5f;
    // Percent added to the radius, e.g. 20 turns 1.5 into 1.8.
    public int explodeRadiusBonusPercent;
    public float explodeDamageRatio = 1f;

    [Header("Follow-up Bullets")]
    public GameObject bulletPrefab;
    public int bulletCount = 6;
    public float bulletDistance = 5f;

    private static TopdownRigidbody[] rigidbodies = new TopdownRigidbody[16];
    private readonly List<UnitAvatar> explodedUnits = new List<UnitAvatar>();

    public float ExplodeRadius => explodeRadius * (1f + explodeRadiusBonusPercent / 100f);

    public override float GetDestroyFxRangeBonus()
    {
        return 1f + explodeRadiusBonusPercent / 100f;
    }

    public override void OnSpawn()
    {
        base.OnSpawn();
        explodeRadiusBonusPercent = 0;
    }

    public override void OnDestroyRequestReceived(bool forceDestroy)
    {
        if (!forceDestroy && NetworkServer.active)
        {
            // Runs before the base despawns the bullet, so its owner and damage are still set.
            Explode();
            CreateFollowUpBullets();
        }
        base.OnDestroyRequestReceived(forceDestroy);
    }

    private void Explode()
    {
        float radius = ExplodeRadius;
        if (radius <= 0f)
        {
            return;
        }

        explodedUnits.Clear();
        Vector3 center = transform.position;
        int count = TopdownSpatialHash.CircleCastNonAlloc(center, radius, rigidbodies);
        for (int i = 0; i < count; i++)
        {
            // The explosion is an ellipse half as tall as wide, as the top-down view draws it.
            Vector3 separated = center - rigidbodies[i].transform.position;
            separated.y *= 2f;
            if (separated.magnitude > radius)
            {
                continue;
            }

            var unit = rigidbodies[i].GetComponent<UnitAvatar>();
            if (!unit || unit.IsDead || explodedUnits.Contains(unit))
            {
                continue;
            }
            if (!CombatManager.ContainsAttackableFaction(Bullet.AttackableFactionLayers, unit.faction))
            {
                continue;
            }
            explodedUnits.Add(unit);

            var damageInstance = DamageInstance.GetDamage(
                Bullet.NetworkOwner,
                Bullet.damageId,
                unit.transform.position,
                Bullet.AttackableFactionLayers,
                Bullet.Damage * Bullet.DamageMultiplier * Bullet.defaultDamageRatio * explodeDamageRatio,
                EDamageType.Projectile,
                Bullet.FromType,
                (Vector2)(unit.transform.position - center),
                Bullet.StaggeringLevel,
                Bullet.ExternalForcePower);
            damageInstance.elementalType = Bullet.ElementalType;
            damageInstance.flag = Bullet.swingId;
            damageInstance.damage += damageInstance.damage * Bullet.additionalDamagePercent / 100f;
            damageInstance.damageObject = Bullet.gameObject;

            // A unit the blast hurts is reported to the bullet's owner, as a direct hit is.
            if (unit.ApplyDamage(damageInstance) == EApplyDamageResult.Success)
            {
                Bullet.CallOnAttack(unit, damageInstance, Bullet);
            }
        }
    }

    private void CreateFollowUpBullets()
    {
        if (!bulletPrefab || bulletCount <= 0 || Bullet.Pool == null)
        {
            return;
        }

        UnitAvatar owner = Bullet.NetworkOwner;
        long targetTeam = owner ? owner.GetHostileFactionLayers(Bullet.FromType) : Bullet.AttackableFactionLayers;
        Vector3 center = transform.position;
        float step = 360f / bulletCount;
        for (int i = 0; i < bulletCount; i++)
        {
            Vector3 target = center + BratavexUtility.GetVector3FromAngle(step * i) * bulletDistance;
            Bullet.Pool.Spawn(bulletPrefab, center, Bullet.canBeTransparentOnMultiplayer, Bullet.FromType, Bullet.damageId,
                Bullet.Damage * Bullet.defaultDamageRatio, Bullet.StaggeringLevel, Bullet.ExternalForcePower, owner,
                targetTeam, 0f, center, target);
        }
    }
}
