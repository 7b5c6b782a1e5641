using UnityEngine;

/// <summary>
/// Fog over the view: its sprites take the floor's fog colour and show while active.
/// </summary>
public class FogControl : MonoBehaviour
{
    public SpriteRenderer[] fogRenderers = new SpriteRenderer[0];

    public void SetActive(bool value, Color color)
    {
        foreach (SpriteRenderer r in fogRenderers)
        {
            if (r)
            {
                r.color = color;
                r.enabled = value;
            }
        }
    }
}
