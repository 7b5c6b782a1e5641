/*
 * Shows an Animator2D_Basic's frames, material, colour and size on a UI Image, using the Image on
 * this object when none is assigned. Each override does nothing, or returns white or zero, while
 * there is no Image. The public colour and size methods call EnsureReady before they touch the
 * Image.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Animator2D that shows its frames on a UI Image (the one on this object when none is set).
/// </summary>
public class Animator2D_UI : Animator2D_Basic
{
    public Image image;

    protected override void FindRenderers()
    {
        if (!image)
        {
            image = GetComponent<Image>();
        }
    }

    protected override void ApplySprite(Sprite sprite)
    {
        if (image)
        {
            image.sprite = sprite;
        }
    }

    protected override Material GetRenderMaterial()
    {
        return image ? image.material : null;
    }

    protected override void SetRenderMaterial(Material material)
    {
        if (image)
        {
            image.material = material;
        }
    }

    public override void SetColor(Color color)
    {
        EnsureReady();
        if (image)
        {
            image.color = color;
        }
    }

    public override Color GetColor()
    {
        EnsureReady();
        return image ? image.color : Color.white;
    }

    /// <summary>
    /// The image's rect size.
    /// </summary>
    public override void SetSize(Vector2 size)
    {
        EnsureReady();
        if (image)
        {
            // sizeDelta equals the on-screen size only when the anchors meet at one point; with
            // stretched anchors it is the difference from the anchored area.
            image.rectTransform.sizeDelta = size;
        }
    }

    public override Vector2 GetSize()
    {
        EnsureReady();
        return image ? image.rectTransform.sizeDelta : Vector2.zero;
    }
}
