/*
 * Draws a shadow sprite matched to an actor's width and fades it as the actor's YPos rises.
 * LateUpdate does nothing until Initialize sets topdownActor. Initialize picks one of five sprites
 * by width unless a custom sprite is requested.
 */
using UnityEngine;

public class Shadow : MonoBehaviour
{
    public SpriteRenderer SpriteRenderer { get; private set; }

    public float defaultAlpha = 1;

    private TopdownActorRenderingMetadata topdownActor;

    public Sprite shadow4;
    public Sprite shadow8;
    public Sprite shadow16;
    public Sprite shadow32;
    public Sprite shadow64;

    private void Awake()
    {
        SpriteRenderer = GetComponent<SpriteRenderer>();
    }

    private void LateUpdate()
    {
        if (topdownActor)
        {
            Color oc = SpriteRenderer.color;
            float ypos = topdownActor.YPos;

            if (ypos <= 4) oc.a = defaultAlpha;
            else
            {
                // Example: ypos 6 with defaultAlpha 1 gives 1 - 2 * 0.15 = 0.7. Alpha reaches zero
                // near ypos 10.67 and is clamped at zero beyond that.
                oc.a = (1 - (ypos - 4) * .15f) * defaultAlpha;
                if (oc.a < 0) oc.a = 0;
            }

            SpriteRenderer.color = oc;
        }
    }

    public void Initialize(TopdownActorRenderingMetadata actor, bool createCustomShadow, Sprite customShadow) {
        topdownActor = actor;
        if (!createCustomShadow) {
            if (actor.size.x <= 0.15625f) 
            SpriteRenderer.sprite = shadow4;
            else if (actor.size.x <= 0.3125f)
            SpriteRenderer.sprite = shadow8;
            else if (actor.size.x <= 0.625f) 
            SpriteRenderer.sprite = shadow16;
            else if (actor.size.x <= 1.4f)
            SpriteRenderer.sprite = shadow32;
            else
            SpriteRenderer.sprite = shadow64;
        }
        else
        SpriteRenderer.sprite = customShadow;
    }

    /// <summary>
    /// Applies on the next LateUpdate, which multiplies this into the alpha. Before Initialize,
    /// nothing writes it to the sprite.
    /// </summary>
    public void SetAlpha(float alpha) {
        defaultAlpha = alpha;
    }
}
