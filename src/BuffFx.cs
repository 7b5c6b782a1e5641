/*
 * Shows a buff effect that can fade in and can play an intro, a loop and an ending through its
 * sprite animator. With a loop animation, Destroy only sets endTrigger; the animator then moves
 * from the loop to the end state and the object is destroyed when it exits. Without one, Destroy
 * removes the object at once.
 */
using System.Collections.Generic;
using UnityEngine;

public class BuffFx : MonoBehaviour
{
    public bool hasLoopAnimation;

    private Animator2D_SpriteRenderer animator2D_SpriteRenderer;

    public bool useFadeIn;
    public float fadeInDuration = 0.5f;
    private SpriteRenderer spriteRenderer;

    private float fadeInTimer;
    
    Trigger endTrigger = new Trigger(false);
    
    public void Destroy() {
        if (hasLoopAnimation) {
            endTrigger.SetValue(true);
        }
        else {
            Destroy(gameObject);
        }
    }

    void Start()
    {
        if (useFadeIn)
        {
            spriteRenderer = GetComponent<SpriteRenderer>();
            if (spriteRenderer != null)
            {
                var color = spriteRenderer.color;
                // The sprite starts fully transparent and Update raises its alpha.
                color.a = 0f;
                spriteRenderer.color = color;
                fadeInTimer = 0f;
            }
        }
        
        if (hasLoopAnimation) {
            animator2D_SpriteRenderer = GetComponent<Animator2D_SpriteRenderer>();
            if (animator2D_SpriteRenderer != null)
            {
                // IDLE goes straight to LOOP, LOOP holds until endTrigger is set, and END passes
                // straight to EXIT, which destroys the object.
                animator2D_SpriteRenderer.SetTransition(new List<FSMTransitionMetadata>() {
                    new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() => true), true), 
                    new FSMTransitionMetadata("LOOP", "END", new FSMTransitionCriteria(() => endTrigger.IsTriggered()), false),
                    new FSMTransitionMetadata("END", "EXIT", new FSMTransitionCriteria(() => true), true)
                });
                animator2D_SpriteRenderer.onExit += () => {
                    Destroy(gameObject);
                };
            }
        }
    }

    public void Update()
    {
        // Fading stops once the timer reaches fadeInDuration, so later changes to the alpha are
        // left alone.
        if (useFadeIn && spriteRenderer != null && fadeInTimer < fadeInDuration)
        {
            fadeInTimer += Time.deltaTime;
            // With fadeInDuration 0.5, alpha is 0.5 after 0.25 s; Lerp clamps, so the frame that
            // passes the duration sets exactly 1.
            var alpha = Mathf.Lerp(0f, 1f, fadeInTimer / fadeInDuration);
            var color = spriteRenderer.color;
            color.a = alpha;
            spriteRenderer.color = color;
        }
    }
}
