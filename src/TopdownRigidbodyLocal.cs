using UnityEngine;

/// <summary>
/// The local (not networked) counterpart of TopdownRigidbody for scenario props and other
/// objects every peer moves by itself: the moves requested during the frame are applied in
/// LateUpdate, along x then y, each stopped short of the walls, cliffs and pits.
/// </summary>
public class TopdownRigidbodyLocal : MonoBehaviour
{
    private const float SkinWidth = 0.015f;

    [Header("Movement")]
    public Collider2D movementCollider;
    public bool canMoveThroughTileLayer;

    private readonly RaycastHit2D[] castResults = new RaycastHit2D[16];
    private Vector2 requestedMove;

    private void Awake()
    {
        if (!movementCollider)
        {
            foreach (Collider2D c in GetComponents<Collider2D>())
            {
                if (!c.isTrigger)
                {
                    movementCollider = c;
                    break;
                }
            }
        }
    }

    /// <summary>Moves this frame by the given displacement (not a velocity).</summary>
    public void RequestMove(Vector2 delta)
    {
        requestedMove += delta;
    }

    private void LateUpdate()
    {
        Vector2 delta = requestedMove;
        requestedMove = Vector2.zero;

        if (delta.sqrMagnitude < 1E-12f)
        {
            return;
        }

        int mask = LayerMask.GetMask("Tile", "Cliff", "Pit", "Pit_Water", "Blockable");
        if (canMoveThroughTileLayer)
        {
            mask &= ~LayerMask.GetMask("Tile");
        }

        Vector3 position = transform.position;
        if (Mathf.Abs(delta.x) > 0f)
        {
            position.x += Mathf.Sign(delta.x) * Sweep(new Vector2(Mathf.Sign(delta.x), 0f), Mathf.Abs(delta.x), mask);
            transform.position = position;
        }
        if (Mathf.Abs(delta.y) > 0f)
        {
            position.y += Mathf.Sign(delta.y) * Sweep(new Vector2(0f, Mathf.Sign(delta.y)), Mathf.Abs(delta.y), mask);
            transform.position = position;
        }
    }

    private float Sweep(Vector2 dir, float distance, int mask)
    {
        if (!movementCollider || !movementCollider.enabled)
        {
            return distance;
        }

        ContactFilter2D filter = new ContactFilter2D();
        filter.useTriggers = false;
        filter.SetLayerMask(mask);

        int count = movementCollider.Cast(dir, filter, castResults, distance + SkinWidth);
        float allowed = distance;
        for (int i = 0; i < count; i++)
        {
            RaycastHit2D hit = castResults[i];
            if (!hit.collider || hit.collider.transform.IsChildOf(transform))
            {
                continue;
            }
            // Already touching: only a move into the collider is stopped.
            if (hit.distance <= 0f && Vector2.Dot(hit.normal, dir) >= 0f)
            {
                continue;
            }
            allowed = Mathf.Min(allowed, Mathf.Max(0f, hit.distance - SkinWidth));
        }
        return allowed;
    }
}
