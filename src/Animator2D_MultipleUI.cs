/*
 * Shows one Animator2D frame on several UI Images. Writes go to every live Image, and reads come
 * from the first one that has not been destroyed. Size is the RectTransform sizeDelta rather than
 * a sprite size. No colour is kept here, so GetColor always reads the first live Image, and falls
 * back to white.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Animator2D that shows the same frame on several UI Images.
/// </summary>
public class Animator2D_MultipleUI : Animator2D_Basic
{
    public List<Image> images = new List<Image>();

    /// <summary>
    /// Uses the object's own Image only when the list is empty; a list set in the inspector is
    /// kept.
    /// </summary>
    protected override void FindRenderers()
    {
        if (images == null)
        {
            images = new List<Image>();
        }

        if (images.Count == 0 && TryGetComponent(out Image own))
        {
            images.Add(own);
        }
    }

    private Image First()
    {
        foreach (Image i in images)
        {
            if (i)
            {
                return i;
            }
        }
        return null;
    }

    protected override void ApplySprite(Sprite sprite)
    {
        foreach (Image i in images)
        {
            if (i)
            {
                i.sprite = sprite;
            }
        }
    }

    protected override Material GetRenderMaterial()
    {
        Image first = First();
        // Uses Image.material, which SetRenderMaterial writes in turn.
        return first ? first.material : null;
    }

    protected override void SetRenderMaterial(Material material)
    {
        foreach (Image i in images)
        {
            if (i)
            {
                i.material = material;
            }
        }
    }

    public override void SetColor(Color color)
    {
        EnsureReady();
        foreach (Image i in images)
        {
            if (i)
            {
                i.color = color;
            }
        }
    }

    public override Color GetColor()
    {
        EnsureReady();
        Image first = First();
        return first ? first.color : Color.white;
    }

    public override void SetSize(Vector2 size)
    {
        EnsureReady();
        foreach (Image i in images)
        {
            if (i)
            {
                // sizeDelta equals the visible rect size only when the Image's anchors meet at one
                // point.
                i.rectTransform.sizeDelta = size;
            }
        }
    }

    public override Vector2 GetSize()
    {
        EnsureReady();
        Image first = First();
        // Gives Vector2.zero when no live Image remains.
        return first ? first.rectTransform.sizeDelta : Vector2.zero;
    }
}
