/*
 * Builds axis-aligned world rectangles for RectTransforms and tests two of them for overlap.
 */
using UnityEngine;

public static class RectTransformExtensions
{
    public static bool Overlaps(this RectTransform a, RectTransform b)
    {
        return a.WorldRect().Overlaps(b.WorldRect());
    }
    /// <summary>
    /// With allowInverse, negative widths or heights from flipped scales still compare correctly.
    /// </summary>
    public static bool Overlaps(this RectTransform a, RectTransform b, bool allowInverse)
    {
        return a.WorldRect().Overlaps(b.WorldRect(), allowInverse);
    }
     
    /// <summary>
    /// Centres a box of sizeDelta times lossyScale on the world position of the rect's centre. A
    /// size of (100, 50) at scale 0.01 gives a 1 × 0.5 rect.
    /// </summary>
    public static Rect WorldRect(this RectTransform rectTransform)
    {
        Vector2 size = rectTransform.sizeDelta;
        Vector2 pivot = rectTransform.pivot;
        float lossyScaleX = size.x * rectTransform.lossyScale.x;
        float lossyScaleY = size.y * rectTransform.lossyScale.y;
        Vector3 worldPosition = rectTransform.TransformPoint(rectTransform.rect.center);
        float worldPositionX = worldPosition.x - lossyScaleX * 0.5f;
        float worldPositionY = worldPosition.y - lossyScaleY * 0.5f;
        return new Rect(worldPositionX, worldPositionY, lossyScaleX, lossyScaleY);
    }
}
