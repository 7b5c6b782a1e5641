/*
 * Each server frame, removes bullets overlapping a box centred on the position plus offset, with
 * width and height taken from size. It calls DestroySelf(true) on every Bullet among the returned
 * hits, skipping this object's own collider.
 */
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using UnityEngine;

public class BulletBreaker : NetworkBehaviour
{
    /// <summary>
    /// Draws the same box that Update tests, for tuning offset and size in the editor.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.DrawWireCube(transform.position+(Vector3)offset, size);
    }

    /// <summary>
    /// A static buffer of ten entries, shared by every BulletBreaker.
    /// </summary>
    static Collider2D[] hits = new Collider2D[10];
    public Vector2 offset = Vector2.zero;
    public Vector2 size = new Vector2(1, 4);

    [ServerCallback]
    void Update()
    {
        if (!NetworkServer.active)
        {
            return;
        }
        int hitCount = BratavexPhysics2D.OverlapBox((Vector2)transform.position + offset, size, 0, hits, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < hitCount; i++)
        {
            // Skips empty slots and this object's own collider.
            if (hits[i] == null || hits[i].transform == transform)
            {
                continue;
            }

            Bullet bullet = hits[i].GetComponent<Bullet>();
            if (bullet)
            {
                bullet.DestroySelf(true);
            }
        }
    }
}
