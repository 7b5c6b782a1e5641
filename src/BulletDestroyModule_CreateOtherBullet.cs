/*
 * On an unforced destroy, spawns one bulletPrefab at this bullet's position, carrying the same
 * owner, faction layers and damage times defaultDamageRatio. It also moves both ends of an AOE
 * warning object to this bullet each LateUpdate and despawns that object along with the bullet.
 */
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using UnityEngine;

[RequireComponent(typeof(Bullet))]
public class BulletDestroyModule_CreateOtherBullet : BulletDestroyModule
{
    RaycastHit2D[] allocatedHits = new RaycastHit2D[20];
    [Header("Bullet")] 
    public GameObject bulletPrefab;
    public float damageMultiplier = 1;

    public enum EExplosionShape
    {
        Circle,
        Ellipse
    }

    UI_AOEWarning aoeWarningObject;

    void LateUpdate()
    {
        if (aoeWarningObject)
        {
            aoeWarningObject.SetFromPosition(transform.position);
            aoeWarningObject.SetToPosition(transform.position);
            // Once the warning reports it is no longer spawned, the reference is dropped so it
            // isn't moved or despawned again.
            if (!aoeWarningObject.IsSpawned)
            {
                aoeWarningObject = null;
            }
        }
    }

    public override void OnDestroyRequestReceived(bool forceDestroy)
    {
        // The spawn runs before base, because base despawns this bullet and its fields are read
        // here.
        if (!forceDestroy)
        {
            if (bulletPrefab)
            {
                // The target position equals the spawn position.
                Bullet.Pool.Spawn(bulletPrefab, transform.position, Bullet.canBeTransparentOnMultiplayer, Bullet.FromType, Bullet.damageId, 
                    Bullet.Damage * Bullet.defaultDamageRatio, 0, 0, Bullet.NetworkOwner,
                    Bullet.NetworkOwner.GetHostileFactionLayers(Bullet.FromType), 0, transform.position, transform.position);
            }
        }
        base.OnDestroyRequestReceived(forceDestroy);
    }

    public override void OnDespawn()
    {
        base.OnDespawn();
        // Despawns the warning with the bullet so it doesn't outlive it.
        if (aoeWarningObject)
        {
            aoeWarningObject.Despawn();
            aoeWarningObject = null;
        }
    }
}
