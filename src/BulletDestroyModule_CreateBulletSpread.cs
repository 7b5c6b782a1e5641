/*
 * On an unforced destroy, spawns a ring of bullets, one every spreadDeltaAngle degrees starting
 * from 0, each jittered by up to half of angleError either way. Each ring bullet is aimed at a
 * point five units away from this bullet's position.
 */
using UnityEngine;

public class BulletDestroyModule_CreateBulletSpread : BulletDestroyModule
{
    [Header("Bullet Spread")]
    public GameObject bulletPrefab;
    public float spreadDeltaAngle = 120;
    public float angleError = 20;
    public bool isDamageDivided;
    public override void OnDestroyRequestReceived(bool forceDestroy)
    {
        base.OnDestroyRequestReceived(forceDestroy);
        
        if (!forceDestroy)
        {
            // Used only to divide damage; with spreadDeltaAngle 120 it is 3, and the loop spawns
            // at 0, 120 and 240 degrees.
            int spreadCount = (int)(360 / (float)spreadDeltaAngle);
            float angle = 0;
            while (angle < 360)
            {
                var spreadedVector3 = BratavexUtility.GetVector3FromAngle(angle + Random.Range(-angleError * 0.5f, angleError * 0.5f))*5;
                float damage = Bullet.Damage * Bullet.defaultDamageRatio;
                if (isDamageDivided)
                {
                    // Splits the damage across the ring; damage 30 at ratio 1 with three bullets
                    // gives 10 each, whereas undivided gives 30 each.
                    damage = Bullet.Damage * Bullet.defaultDamageRatio / spreadCount;
                }
                Bullet.Pool.Spawn(bulletPrefab, transform.position, Bullet.canBeTransparentOnMultiplayer, Bullet.FromType, Bullet.damageId, 
                    damage, 0, 0, Bullet.NetworkOwner,
                    Bullet.NetworkOwner.GetHostileFactionLayers(Bullet.FromType), 0, transform.position,
                    transform.position + spreadedVector3);
                angle += spreadDeltaAngle;
            }
        }
    }
    
    
}
