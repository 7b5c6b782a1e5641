/*
 * Moves a set of 2D animators through IDLE, HIDE and SHOW, back to IDLE, using two request flags
 * read by the transition criteria. PlayHide and PlayShow each set one flag and clear the other, so
 * the latest call wins. OnEnable clears both and returns ready animators to their entry state, so
 * a re-enabled hand starts idle.
 */
using System.Collections.Generic;
using UnityEngine;

public class QQQBossDarknessHand : MonoBehaviour
{
    public Animator2D_Basic[] animators = System.Array.Empty<Animator2D_Basic>();

    private bool hideRequested;
    private bool showRequested;

    private void Start()
    {
        List<FSMTransitionMetadata> transitions = new List<FSMTransitionMetadata>
        {
            new FSMTransitionMetadata("IDLE", "HIDE", new FSMTransitionCriteria(() => hideRequested), false),
            new FSMTransitionMetadata("HIDE", "SHOW", new FSMTransitionCriteria(() => showRequested), false),
            new FSMTransitionMetadata("SHOW", "IDLE", new FSMTransitionCriteria(() => true), true),
        };

        foreach (Animator2D_Basic animator in animators)
        {
            if (animator)
            {
                animator.SetTransition(transitions);
            }
        }
    }

    private void OnEnable()
    {
        hideRequested = false;
        showRequested = false;

        foreach (Animator2D_Basic animator in animators)
        {
            // On the first enable OnEnable runs before Start has set transitions, so animators not
            // yet ready are skipped.
            if (animator && animator.IsReady)
            {
                animator.SetEntryState();
            }
        }
    }

    public void PlayHide()
    {
        hideRequested = true;
        showRequested = false;
    }

    public void PlayShow()
    {
        showRequested = true;
        hideRequested = false;
    }
}
