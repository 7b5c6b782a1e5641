using UnityEngine;

/// <summary>
/// The game's overlap queries: Physics2D overlaps into a caller-owned buffer, filtered by layer
/// mask, triggers included (hitboxes are triggers). Each returns how many slots of the buffer it
/// filled; hits beyond the buffer's length are dropped.
/// </summary>
public static class BratavexPhysics2D
{
    private static ContactFilter2D MakeFilter(int layerMask)
    {
        ContactFilter2D filter = new ContactFilter2D();
        filter.useTriggers = true;
        filter.SetLayerMask(layerMask);
        return filter;
    }

    public static int OverlapCircle(Vector2 point, float radius, Collider2D[] results, int layerMask = Physics2D.AllLayers)
    {
        return Physics2D.OverlapCircle(point, radius, MakeFilter(layerMask), results);
    }

    public static int OverlapBox(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask = Physics2D.AllLayers)
    {
        return Physics2D.OverlapBox(point, size, angle, MakeFilter(layerMask), results);
    }

    public static int OverlapCapsule(Vector2 point, Vector2 size, CapsuleDirection2D direction, float angle, Collider2D[] results, int layerMask = Physics2D.AllLayers)
    {
        return Physics2D.OverlapCapsule(point, size, direction, angle, MakeFilter(layerMask), results);
    }

    /// <summary>Colliders touching the given collider (the collider itself left out).</summary>
    public static int Overlap(Collider2D collider, Collider2D[] results, int layerMask = Physics2D.AllLayers)
    {
        return Physics2D.Overlap(collider, MakeFilter(layerMask), results);
    }
}
