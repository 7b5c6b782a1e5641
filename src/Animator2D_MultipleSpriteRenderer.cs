/*
 * Spreads each Animator2D_Basic operation over a list of SpriteRenderers. Frames, material, colour
 * and size are written to every live entry, and reads come from the first renderer that has not
 * been destroyed. Null or destroyed entries are skipped, not removed, so the list can change while
 * the animation plays. The colour is kept locally, so GetColor keeps giving the last set value
 * even if the first renderer changes.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Animator2D that shows the same frame on several SpriteRenderers; renderers may be added and
/// removed while it plays (e.g. a unit's overlay effects).
/// </summary>
public class Animator2D_MultipleSpriteRenderer : Animator2D_Basic
{
    /// <summary>
    /// Public and editable at runtime; entries may be null or destroyed, and every loop below
    /// checks each one.
    /// </summary>
    public List<SpriteRenderer> spriteRenderers = new List<SpriteRenderer>();

    // The colour last set, so renderers added later still read back the same colour.
    private Color color = Color.white;
    /// <summary>
    /// Until the first SetColor, GetColor reads the first live renderer instead of the stored
    /// colour.
    /// </summary>
    private bool hasColor;

    /// <summary>
    /// Adds the object's own SpriteRenderer only when the list is empty, so a list filled in the
    /// inspector is kept as it is.
    /// </summary>
    protected override void FindRenderers()
    {
        if (spriteRenderers == null)
        {
            spriteRenderers = new List<SpriteRenderer>();
        }

        if (spriteRenderers.Count == 0 && TryGetComponent(out SpriteRenderer own))
        {
            spriteRenderers.Add(own);
        }
    }

    protected override void ApplySprite(Sprite sprite)
    {
        foreach (SpriteRenderer r in spriteRenderers)
        {
            if (r)
            {
                r.sprite = sprite;
            }
        }
    }

    /// <summary>
    /// Unity's bool check on a renderer is false for destroyed ones too, so reads skip destroyed
    /// renderers as well as null ones.
    /// </summary>
    private SpriteRenderer First()
    {
        foreach (SpriteRenderer r in spriteRenderers)
        {
            if (r)
            {
                return r;
            }
        }
        return null;
    }

    protected override Material GetRenderMaterial()
    {
        SpriteRenderer first = First();
        // Reads sharedMaterial, which is what SetRenderMaterial writes, so no per-renderer
        // material copy is created.
        return first ? first.sharedMaterial : null;
    }

    protected override void SetRenderMaterial(Material material)
    {
        foreach (SpriteRenderer r in spriteRenderers)
        {
            if (r)
            {
                r.sharedMaterial = material;
            }
        }
    }

    public override void SetColor(Color color)
    {
        EnsureReady();
        this.color = color;
        hasColor = true;
        foreach (SpriteRenderer r in spriteRenderers)
        {
            if (r)
            {
                r.color = color;
            }
        }
    }

    public override Color GetColor()
    {
        EnsureReady();
        if (hasColor)
        {
            return color;
        }
        SpriteRenderer first = First();
        return first ? first.color : Color.white;
    }

    public override void SetSize(Vector2 size)
    {
        EnsureReady();
        foreach (SpriteRenderer r in spriteRenderers)
        {
            if (r)
            {
                r.size = size;
            }
        }
    }

    public override Vector2 GetSize()
    {
        EnsureReady();
        SpriteRenderer first = First();
        // Gives Vector2.zero when no live renderer remains.
        return first ? first.size : Vector2.zero;
    }
}
