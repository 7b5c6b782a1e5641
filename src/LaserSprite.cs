/*
 * Each frame after movement, stretches the sprite along its up axis to the first tile hit within
 * maxLength, or to maxLength when nothing is hit, and places the tail object at that end point.
 */
using UnityEngine;

public class LaserSprite : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
    public float maxLength = 20.0f;
    public Transform tailObject;
    void LateUpdate()
    {
        var cast = Physics2D.Raycast(transform.position, transform.up, maxLength, CombatManager.TileLayerMask);
        if (cast)
        {
            spriteRenderer.size = new Vector2(spriteRenderer.size.x, cast.distance);
            tailObject.position = cast.point;
            return;
        }
        spriteRenderer.size = new Vector2(spriteRenderer.size.x, maxLength);
        tailObject.position = transform.position + transform.up * maxLength;
    }
}
