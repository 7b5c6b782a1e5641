/*
 * Marks the bullet destroyed and broadcasts the destroy right away, but holds off despawning. On
 * the server, Update then runs delayTimer and returns the bullet to the pool once the timer
 * reports completion.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class BulletDestroyModule_DelayDespawn : BulletDestroyModule
{
    public Timer delayTimer = new Timer(2);

    private void Update()
    {
        if (!Bullet.isServer)
        {
            return;
        }

        // The timer only advances after a destroy request and while the bullet is spawned.
        if (!IsDestroyed||!Bullet.IsSpawned)
        {
            return;
        }
        if (delayTimer.Update(Time.deltaTime))
        {
            Bullet.Pool.Despawn(Bullet);
        }
    }

    /// <summary>
    /// forceDestroy is not consulted here, so forced destroys broadcast as well. The owner id is
    /// always the owner's own netId, and the range bonus is fixed at 1.
    /// </summary>
    public override void OnDestroyRequestReceived(bool forceDestroy)
    {
        IsDestroyed = true;
        uint ownerId = 0;
        if (Bullet&&Bullet.NetworkOwner)
        {
            ownerId = Bullet.NetworkOwner.netId;
        }
        DungeonManager.Instance.BroadcastDestroyBullet(ownerId, Bullet.canBeTransparentOnMultiplayer, 
            Bullet.spawnedPrefabName, transform.position, Bullet.TopdownActor.YPos, Bullet.TopdownActor.body.eulerAngles.z, 1);
    }

    public override void OnSpawn()
    {
        base.OnSpawn();
        // Resets the delay for each pooled use.
        delayTimer.SetTimer(0);
    }
}
