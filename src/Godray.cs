/*
 * On Awake, hides whichever of the ray and ground sprite renderers are assigned.
 */
using UnityEngine;

public class Godray : MonoBehaviour
{
    public SpriteRenderer raySpriteRenderer;
    public SpriteRenderer groundSpriteRenderer;
    public void Awake()
    {
        if (raySpriteRenderer != null)
        {
            raySpriteRenderer.enabled = false;
        }

        if (groundSpriteRenderer != null)
        {
            groundSpriteRenderer.enabled = false;
        }
    }
}
