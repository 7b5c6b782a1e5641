using UnityEngine;

/// <summary>
/// Rescans the path grid under this prop's colliders after they are switched on or off (gates,
/// doors), so units path through or around it.
/// </summary>
public class UpdateAstarProp : MonoBehaviour
{
    /// <summary>
    /// Colliders whose area is rescanned; empty means every collider on this object and its
    /// children.
    /// </summary>
    public Collider2D[] colliders = new Collider2D[0];

    public void UpdateAstarPath()
    {
        PathGrid grid = PathGrid.Current;
        if (grid == null)
        {
            return;
        }

        Collider2D[] targets = colliders != null && colliders.Length > 0 ? colliders : GetComponentsInChildren<Collider2D>(true);
        foreach (Collider2D col in targets)
        {
            if (col)
            {
                grid.UpdateRegion(col.bounds);
            }
        }
    }
}
