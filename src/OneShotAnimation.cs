/*
 * Plays a sprite animation once and then deactivates its object. Start gives the animator a single
 * end-triggered IDLE to EXIT transition and subscribes to its exit event, and re-enabling the
 * object restarts from the entry state.
 */
using System.Collections.Generic;
using UnityEngine;

public class OneShotAnimation : MonoBehaviour
{
    public Animator2D_Basic animator;

    void Start()
    {
        List<FSMTransitionMetadata> t = new List<FSMTransitionMetadata>();
        t.Add(new FSMTransitionMetadata("IDLE", "EXIT", new FSMTransitionCriteria(() => { return true; }), true));

        animator.SetTransition(t);
        animator.onExit += HandleExit;
    }

    private void OnDestroy()
    {
        animator.onExit -= HandleExit;
    }

    void OnEnable()
    {
        // On the first enable, OnEnable runs before Start has set the transitions, so IsReady
        // keeps it from restarting too early.
        if(animator.IsReady)
        {
            animator.SetEntryState();
        }
    }

    private void HandleExit()
    {
        gameObject.SetActive(false);
    }
}
