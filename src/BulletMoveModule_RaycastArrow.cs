/*
 * Fires an instant ray on the server from the launch point toward the aim point, damages the
 * hitboxes it crosses, and syncs the angle and drawn length to clients. SetMotionData casts the
 * ray, runs the attacks and stores the length. OnSpawnFinalized then sends that length by RPC, so
 * it has to run after SetMotionData.
 */
using UnityEngine;
using Mirror;
using System.Runtime.InteropServices;

/// <summary>
/// Server-side hitscan: one ray hits every hitbox along its path up to the nearest tile, and the
/// drawn length stops at that tile.
/// </summary>
public class BulletMoveModule_RaycastArrow : BulletMoveModule
{
    public GameObject hitFxPrefab;
    public SpriteRenderer sprite;

    /// <summary>
    /// These fixed buffers avoid an allocation per shot. A cast keeps at most 30 contacts, and at
    /// most 10 of them can be hitboxes; any hitboxes beyond that are dropped.
    /// </summary>
    private RaycastHit2D[] cachedHits = new RaycastHit2D[30];
    private Transform[] hitBoxes = new Transform[10];
    private float[] hitBoxDistances = new float[10];
    
    /// <summary>
    /// The drawn length is filled by SetMotionData and read later by OnSpawnFinalized. It stays 0
    /// if the cast never ran.
    /// </summary>
    private float dist;
    [SyncVar]
    public float rayAngle;

    public float NetworkrayAngle
    {
        get => rayAngle;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref rayAngle, 2uL, null);
    }

    /// <summary>
    /// When clients set the height themselves, the body is rotated here from the synced angle.
    /// Otherwise SetMotionData has already rotated it.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        if(Bullet.setHeightOnClient)
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, rayAngle);
    }

    public override void SetMotionData(Vector3 begin, Vector3 end)
    {
        base.SetMotionData(begin, end);

        float rayDist = 15f;

        transform.position = begin;

        NetworkrayAngle = BratavexUtility.GetAngle(end, begin);

        if (!Bullet.setHeightOnClient) 
        {
            Bullet.TopdownActor.body.eulerAngles = new Vector3(0, 0, rayAngle);
        }

        var dir = (end - begin).normalized;
        var hitCount = Physics2D.RaycastNonAlloc(begin, dir, cachedHits, rayDist, CombatManager.Topdown1FLayerMask | CombatManager.TileLayerMask);

        RaycastHit2D? contactToTile = null;
        int hitBoxCount = 0;
        for (int i = 0; i < hitCount; i++)
        {
            // Tiles and hitboxes come from the same cast, and among the tiles only the nearest one
            // is kept.
            if (CombatManager.Instance.IsTile(cachedHits[i].transform.gameObject))
            {
                if(contactToTile == null || contactToTile.Value.distance > cachedHits[i].distance)
                    contactToTile = cachedHits[i];
            }
            else
            {
                if(hitBoxCount < hitBoxes.Length)
                {
                    hitBoxDistances[hitBoxCount] = cachedHits[i].distance;
                    hitBoxes[hitBoxCount++] = cachedHits[i].transform;
                }
            }
        }

        // Every hitbox found is attacked, except those behind the nearest tile.
        for (int i = 0; i < hitBoxCount; i++)
        {
            // Only hitboxes strictly farther than the tile are skipped, so a hitbox at exactly the
            // tile's distance is still attacked.
            if (contactToTile != null && hitBoxDistances[i] > contactToTile.Value.distance)
                continue;
            if (Bullet.AttackOnServer(hitBoxes[i].transform) && hitFxPrefab)
            {
                SpriteFx.Pool.Spawn(hitFxPrefab, hitBoxes[i].transform.position);
            }
        }

        if (contactToTile != null)
        {
            dist = contactToTile.Value.distance;
        }
        else
        {
            dist = rayDist;
        }
    }

    public override void OnSpawnFinalized()
    {
        RpcSetSprite(dist);
    }

    [ClientRpc]
    void RpcSetSprite(float distance)
    {
        sprite.size = new Vector2(sprite.size.x, distance);
        Bullet.TopdownActor.size = sprite.size;
    }
}
