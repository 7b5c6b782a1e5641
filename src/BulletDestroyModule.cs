/*
 * Runs a bullet's destruction. OnDestroyRequestReceived marks the bullet destroyed and, unless the
 * destroy is forced, broadcasts an event through DungeonManager. That event carries an owner id, a
 * transparency flag, the prefab name, position, height, body angle and range bonus; the bullet is
 * then returned to the pool. CreateDestroyVisualOnClient takes the same values apart from the
 * prefab name, and plays the sound, spawns pooled effects and instantiates fragment effects.
 * OnSpawn, SetMoveModule and OnDespawn reset per-use state for pooled reuse, and subclasses
 * override these hooks to add or replace behaviour.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

[DisallowMultipleComponent]
[RequireComponent(typeof(Bullet))]
public class BulletDestroyModule : NetworkBehaviour
{

    [Header("Destroy Fx")] 
    public EventReference destroySound;
    public GameObject destroyFxPrefab;
    public List<GameObject> destroyFxPrefabList = new List<GameObject>();
    /// <summary>
    /// Number of effect instances spawned per destroy; zero or less spawns none.
    /// </summary>
    public int destroyFxCount = 1;
    public bool lookAtBulletDirection;
    public float randomFxAngleError;
    public bool randomFxScaleX;
    public float destroyFxErrorRadius;
    /// <summary>
    /// Applies only to the fragment effects, not to the pooled sprite effects.
    /// </summary>
    public bool useCurrentHeight;
    public Bullet Bullet { get; private set; }
    public BulletMoveModule MoveModule { get; private set; }
    /// <summary>
    /// Polled by animation transition criteria to detect destruction.
    /// </summary>
    public bool IsDestroyed { get; protected set; }

    [Header("Destroy Fx Fragments")]
    public List<Unit_LibraryLivingStatue_Fragment> breakFxFragments = new List<Unit_LibraryLivingStatue_Fragment>();

    public virtual void Initialize(Bullet bullet)
    {
        this.Bullet = bullet;
    }
    
    /// <summary>
    /// The loop below only runs when destroyFxPrefab is set; destroyFxPrefabList is consulted only
    /// inside it.
    /// </summary>
    public virtual void CreateDestroyVisualOnClient(uint ownerNetId, bool canBeTransparentOnMultiplayer,
        Vector3 position, float height, float angle, float rangeBonus)
    {
        if (!destroySound.IsNull)
        {
            RuntimeManager.PlayOneShot(destroySound, position);
        }
        if (destroyFxPrefab)
        {
            for (int i = 0; i < destroyFxCount; i++)
            {
                GameObject fxPrefab = destroyFxPrefab;
                if (destroyFxPrefabList.Count>0)
                {
                    // A non-empty list overrides destroyFxPrefab with a random pick for each
                    // instance.
                    fxPrefab = destroyFxPrefabList[Random.Range(0, destroyFxPrefabList.Count)];
                }
                // Scatters each effect uniformly inside a circle of destroyFxErrorRadius; a radius
                // of 0 places every effect exactly at position.
                Vector2 error = Random.insideUnitCircle*destroyFxErrorRadius;
                SpriteFx fx = SpriteFx.Pool.Spawn(fxPrefab, position+(Vector3)error);
                fx.SetBodyYPos(height);
                // Jitter spans half the error on each side; randomFxAngleError 30 gives an angle
                // from -15 to 15 degrees.
                float fxAngle = Random.Range(-randomFxAngleError * 0.5f, randomFxAngleError * 0.5f);
                if (lookAtBulletDirection)
                {
                    fx.SetRotation(new Vector3(0,0,angle+ fxAngle));
                }
                else
                {
                    fx.SetRotation(new Vector3(0,0,fxAngle));
                }
                
                if (randomFxScaleX)
                {
                    // The int overload Random.Range(-1, 1) returns -1 or 0, and Mathf.Sign(0) is
                    // 1, so the x scale comes out as -1 or 1.
                    fx.transform.localScale = new Vector3(Mathf.Sign(Random.Range(-1, 1)), 1, 1);
                }
                
                // The base GetDestroyFxRangeBonus returns 1, which leaves the scale at 1.
                fx.SetScale(new Vector3(rangeBonus, rangeBonus, rangeBonus));
                if (canBeTransparentOnMultiplayer&&GameCamera.Instance&&GameCamera.Instance.Observer)
                {
                    // isOwner is 1 only when the local observer's netId matches ownerNetId.
                    var isOwner = GameCamera.Instance.Observer.netId != ownerNetId? 0:1;
                    fx.SetTransparentOnMultiplayer(true, isOwner);
                }
            }
        }
        if (breakFxFragments.Count > 0)
        {
            foreach (var source in breakFxFragments)
            {
                // Each fragment copy is placed at position offset by its source's local position,
                // with no rotation.
                var fragment = Instantiate(source.gameObject, position + source.transform.localPosition, Quaternion.identity);
                
                if (useCurrentHeight)
                {
                    var floating = fragment.GetComponent<Unit_LibraryLivingStatue_Fragment>();
                    if (floating)
                    {
                        floating.SetYPos(height);
                    }
                }

                // Activated only after its height is set.
                fragment.SetActive(true);
            }
        }
    }

    public virtual float GetDestroyFxRangeBonus()
    {
        return 1;
    }

    public virtual void OnDestroyRequestReceived(bool forceDestroy)
    {
        // Set first, even for forced destroys, so criteria polling IsDestroyed see it.
        IsDestroyed = true;
        
        // Forced destroys skip the broadcast and go straight to despawning.
        if (!forceDestroy)
        {
            uint ownerId = 0;
            bool forceOwner = false;
            // ownerId becomes the leader's netId when the owner has a leader, the owner's own
            // netId otherwise, and 0 with no owner. forceOwner is true if either the owner or its
            // leader is a PlayerAvatar.
            if (Bullet&&Bullet.NetworkOwner)
            {
                if (Bullet.NetworkOwner is PlayerAvatar)
                {
                    forceOwner = true;
                }
                if (Bullet.NetworkOwner.NetworkLeader)
                {
                    if (Bullet.NetworkOwner.NetworkLeader is PlayerAvatar)
                    {
                        forceOwner = true;
                    }
                    ownerId = Bullet.NetworkOwner.NetworkLeader.netId;
                }
                else
                {
                    ownerId = Bullet.NetworkOwner.netId;
                }

            }
            else
            {
                ownerId = 0;
            }

            // Without a TopdownActor, height and angle are sent as 0.
            if (Bullet.TopdownActor)
            {
                DungeonManager.Instance.BroadcastDestroyBullet(ownerId, 
                    Bullet.canBeTransparentOnMultiplayer&&forceOwner, 
                    Bullet.spawnedPrefabName, transform.position, Bullet.TopdownActor.YPos, Bullet.TopdownActor.body.eulerAngles.z, GetDestroyFxRangeBonus());
            }
            else
            {
                DungeonManager.Instance.BroadcastDestroyBullet(ownerId, 
                    Bullet.canBeTransparentOnMultiplayer&&forceOwner, 
                    Bullet.spawnedPrefabName, transform.position, 0,0, GetDestroyFxRangeBonus());
            }
        }
        
        // Comes last, after every read of Bullet and transform has been made for the broadcast.
        Bullet.Pool.Despawn(Bullet);
    }

    public virtual void OnSpawnFinalized()
    {
        
    }
    public virtual void OnSpawn()
    {
        // Cleared so a pooled bullet starts each use undestroyed.
        IsDestroyed = false;
    }

    public virtual void SetMoveModule(BulletMoveModule moveModule)
    {
        this.MoveModule = moveModule;
    }

    public virtual void OnDespawn()
    {
        // After a respawn, SetMoveModule must be called again before MoveModule is non-null.
        MoveModule = null;
    }
}
