/*
 * Raises the damage ratio of each basic-attack projectile by the owner's FOLLOWERDAMAGE custom
 * stat, read as a percent.
 */
using UnityEngine;

public class WeaponAddomCommon_BasicAttackWithFollowerDamage : WeaponAddonCommon_Status
{
    public override void OnCreatedBasicAttackProjectile(ProjectileBase projectile)
    {
        base.OnCreatedBasicAttackProjectile(projectile);

        if (parent && parent.Networkowner && parent.Networkowner.unitAvatar && projectile)
        {
            int result = parent.Networkowner.unitAvatar.GetCustomStatUnsafe("FOLLOWERDAMAGE");

            // For example, a stat of 25 multiplies the ratio by 1.25; zero or negative values
            // leave it unchanged.
            if (result > 0)
                projectile.defaultDamageRatio *= 1 + result / 100f;
        }
    }
}
