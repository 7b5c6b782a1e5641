using UnityEngine;

/// <summary>
/// Melee hitbox shaped as a capsule reaching forward from the swing point: size.x is its width and
/// size.y its reach along the swing direction, both grown by the range bonus.
/// </summary>
public class MeleeCollision_Capsule : MeleeCollision
{
    [Header("Capsule")]
    public Vector2 size = new Vector2(1f, 1.5f);

    // Width of the capsule after the range bonus; 1 with a bonus of 0.25 gives 1.25.
    public Vector2 ScaledSize => size * (1f + rangeBonus);

    public override Vector2 GetSize(float degree)
    {
        return ScaledSize;
    }

    protected override int CheckCollision(Collider2D[] hits)
    {
        Vector2 scaledSize = ScaledSize;
        float angle = transform.eulerAngles.z;
        // The capsule starts at the hitbox and reaches forward, so its centre sits half its reach
        // ahead along the swing direction.
        Vector2 center = (Vector2)transform.position + (Vector2)BratavexUtility.GetVector3FromAngle(angle) * (scaledSize.y * 0.5f);
        // The capsule's length runs along local y, which points along the swing after turning it
        // by angle - 90.
        return BratavexPhysics2D.OverlapCapsule(center, scaledSize, CapsuleDirection2D.Vertical, angle - 90f, hits, CombatManager.Topdown1FLayerMask);
    }
}
