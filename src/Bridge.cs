/*
 * Turns the ground under a bridge into fake water when the bridge starts. It rounds its local
 * position to a cell and, for the 2x2 block that ends at that cell, clears the upper ground tile
 * and sets the ground tile to fakeWaterTile on the root's TileFloorGenerator. Without that
 * generator on the root it does nothing.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

public class Bridge : MonoBehaviour
{
    [Header("Fake Water")]
    public TileBase fakeWaterTile;

    void Start()
    {
        if (transform.root.TryGetComponent<TileFloorGenerator>(out var flr))
        {
            Vector3Int basePos = new Vector3Int(Mathf.RoundToInt(transform.localPosition.x), Mathf.RoundToInt(transform.localPosition.y));
            // x and y take only -1 and 0. A local position of (5.4, 2.6) rounds to (5,3), so the
            // cells changed are (4,2), (5,2), (4,3) and (5,3).
            for (int x = -1; x < 1; x++)
            {
                for (int y = -1; y < 1; y++)
                {
                    Vector3Int nPos = basePos + new Vector3Int(x, y, 0);
                    flr.SetUpperGroundTile(nPos, null);
                    flr.SetGroundTile(nPos, fakeWaterTile);
                }
            }
        }
    }
}
