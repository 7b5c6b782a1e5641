using UnityEngine;

/// <summary>
/// The arena of a boss fight, on the same object as its BossSpawner. The boss AI gets it through
/// ActivateDramaticDie and reads the boss zone from it; the subclasses add each arena's own points.
/// </summary>
public class BossEnvironment : MonoBehaviour
{
    /// <summary>
    /// Corners of the boss zone, relative to this transform.
    /// </summary>
    [Header("Boss Zone")]
    public Vector2 bossZoneBottomLeftOffset = new Vector2(-8f, -5f);
    public Vector2 bossZoneTopRightOffset = new Vector2(8f, 5f);
    public Color bossZoneGizmoColor = Color.yellow;

    public Vector2 BossZoneBottomLeft => (Vector2)transform.position + bossZoneBottomLeftOffset;
    public Vector2 BossZoneTopRight => (Vector2)transform.position + bossZoneTopRightOffset;

    /// <summary>
    /// The boss zone in world space.
    /// </summary>
    public Rect BossZone => Rect.MinMaxRect(BossZoneBottomLeft.x, BossZoneBottomLeft.y, BossZoneTopRight.x, BossZoneTopRight.y);

    public Vector3 BossZoneCenter => (Vector3)((BossZoneBottomLeft + BossZoneTopRight) * 0.5f);

    protected virtual void OnDrawGizmos()
    {
        Gizmos.color = bossZoneGizmoColor;
        Rect zone = BossZone;
        Gizmos.DrawWireCube(zone.center, zone.size);
    }
}
