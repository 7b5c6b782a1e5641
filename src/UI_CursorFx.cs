/*
 * A one-shot cursor effect that plays its animation once and then deactivates itself. Start sets a
 * single IDLE to EXIT transition and hooks the animator's exit to Despawn. Spawn reactivates the
 * object and restarts the animation, so one instance can be reused instead of recreated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UI_CursorFx : MonoBehaviour
{
    public Animator2D_UI animator;

    void Start()
    {
        List<FSMTransitionMetadata> animatorTransitions = new List<FSMTransitionMetadata>() {
                    new FSMTransitionMetadata("IDLE", "EXIT", new FSMTransitionCriteria(() => { return true; }), true)
                };

        animator.SetTransition(animatorTransitions);

        animator.onExit += Despawn;
    }

    /// <summary>
    /// Removes the handler added in Start so the animator keeps no reference to a destroyed object.
    /// </summary>
    void OnDestroy()
    {
        animator.onExit -= Despawn;
    }

    public void SetMaskable(bool maskable)
    {
        animator.image.maskable = maskable;
    }

    public void Spawn()
    {
        gameObject.SetActive(true);
        animator.SetEntryState();
    }

    void Despawn()
    {
        gameObject.SetActive(false);
    }
}
