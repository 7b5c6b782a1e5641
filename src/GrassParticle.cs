/*
 * Animates a grass sprite at a random idle speed between 0.5 and 3, with a random horizontal flip,
 * until its local y reaches 0 or below. It then sets isGround, which the IDLE to GROUND transition
 * reads, and disables the animator.
 */
using System.Collections.Generic;
using UnityEngine;

public class GrassParticle : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;

    public Animator2D_SpriteRenderer spriteAnimator;

    private bool isGround;
    private void Start()
    {
        spriteAnimator.SetTransition(new List<FSMTransitionMetadata>
        {
            new("IDLE", "GROUND", new FSMTransitionCriteria(() => isGround))
        });
        spriteAnimator.SetAnimationSpeed("Idle", () => Random.Range(0.5f, 3f));
        spriteAnimator.spriteRenderer.flipX = BratavexUtility.GetRandomSign(Random.Range(0, 10000)) == 1;
    }

    private void Update()
    {
        if (!isGround && transform.localPosition.y <= 0f)
        {
            spriteAnimator.enabled = false;
            isGround = true;
        }
    }
}
