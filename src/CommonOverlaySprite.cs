using UnityEngine;

/// <summary>
/// Overlay sprite over a prop (a totem charging, for example): its strength follows ratio, 0 is
/// invisible and 1 full.
/// </summary>
public class CommonOverlaySprite : MonoBehaviour
{
    public float ratio;
    public SpriteRenderer overlayRenderer;
    public float maxAlpha = 1f;

    private void LateUpdate()
    {
        if (!overlayRenderer) return;

        Color color = overlayRenderer.color;
        color.a = Mathf.Clamp01(ratio) * maxAlpha;
        overlayRenderer.color = color;
    }
}
