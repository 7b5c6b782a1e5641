/*
 * At Start, reads the _UVTex texture of this sprite's material. It then loops forever, setting
 * that texture's offset to a random value and waiting a random time from timeRange between jumps.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class TexGlitch : MonoBehaviour
{
    public Vector2 timeRange;
    public SpriteRenderer SpriteRenderer { get; set; }

    private const string texName = "_UVTex";

    private System.Collections.IEnumerator Start()
    {
        SpriteRenderer = GetComponent<SpriteRenderer>();
        var tex = SpriteRenderer.material.GetTexture(texName);

        var texSize = new Vector2(tex.width, tex.height);

        var unit = Vector2.one / SpriteRenderer.sprite.textureRect.size;
        var count = texSize / SpriteRenderer.sprite.textureRect.size;

        while (true)
        {
            // The product is a float, so the float Random.Range is used. E.g. a 32-pixel-wide
            // sprite rect on a 128-pixel texture gives a unit of 1/32 and a count of 4, so x is a
            // random float from 0 to 4.
            var offsetX = unit.x * Random.Range(0, (int)SpriteRenderer.sprite.textureRect.size.x * count.x);
            var offsetY = unit.y * Random.Range(0, (int)SpriteRenderer.sprite.textureRect.size.y * count.y);

            SpriteRenderer.material
                .SetTextureOffset(texName, new Vector2(offsetX, offsetY));

            yield return new WaitForSeconds(Random.Range(timeRange.x, timeRange.y));
        }
    }
}
