/*
 * Snaps local x and y toward zero to multiples of snap, in edit mode too: with 0.5, -1.3 becomes
 * -1.0.
 */
using UnityEngine;

[ExecuteAlways]
public class PositionSnap : MonoBehaviour
{
    public float snap = .5f;
    private void Update()
    {
        var pos = transform.localPosition;

        Vector2 remainder = new Vector2(pos.x % snap, pos.y % snap);

        pos.x = pos.x - remainder.x;
        pos.y = pos.y - remainder.y;
        
        transform.localPosition = pos;
    }
}
