using UnityEngine;

/// <summary>
/// Animator2D that shows its frames on one SpriteRenderer (the one on this object when none is
/// set).
/// </summary>
public class Animator2D_SpriteRenderer : Animator2D_Basic
{
    public SpriteRenderer spriteRenderer;

    protected override void FindRenderers()
    {
        if (!spriteRenderer)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
        }
    }

    protected override void ApplySprite(Sprite sprite)
    {
        if (spriteRenderer)
        {
            spriteRenderer.sprite = sprite;
        }
    }

    protected override Material GetRenderMaterial()
    {
        return spriteRenderer ? spriteRenderer.sharedMaterial : null;
    }

    protected override void SetRenderMaterial(Material material)
    {
        if (spriteRenderer)
        {
            spriteRenderer.sharedMaterial = material;
        }
    }

    public override void SetColor(Color color)
    {
        EnsureReady();
        if (spriteRenderer)
        {
            spriteRenderer.color = color;
        }
    }

    public override Color GetColor()
    {
        EnsureReady();
        return spriteRenderer ? spriteRenderer.color : Color.white;
    }

    /// <summary>
    /// The renderer's size, used by sliced and tiled sprites.
    /// </summary>
    public override void SetSize(Vector2 size)
    {
        EnsureReady();
        if (spriteRenderer)
        {
            spriteRenderer.size = size;
        }
    }

    public override Vector2 GetSize()
    {
        EnsureReady();
        return spriteRenderer ? spriteRenderer.size : Vector2.zero;
    }
}
