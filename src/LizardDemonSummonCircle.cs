/*
 * Plays a one-shot summon animation and then deactivates its object. StartSummon sets a trigger
 * that moves the animator from IDLE to SUMMON, SUMMON leads on to EXIT, and the animator's exit
 * event calls Hide.
 */
using UnityEngine;

public class LizardDemonSummonCircle : MonoBehaviour
{
    public Animator2D_Basic animator;
    Trigger summonTrigger = new Trigger();

    void Start()
    {
        System.Collections.Generic.List<FSMTransitionMetadata> transitions = new System.Collections.Generic.List<FSMTransitionMetadata>();

        transitions.Add(new FSMTransitionMetadata("IDLE", "SUMMON", new FSMTransitionCriteria(summonTrigger.IsTriggered), false));

        transitions.Add(new FSMTransitionMetadata("SUMMON", "EXIT", new FSMTransitionCriteria(() => true), true));

        animator.SetTransition(transitions);

        animator.onExit += Hide;
    }

    /// <summary>
    /// Unsubscribes so the animator no longer holds the Hide handler after this object is
    /// destroyed.
    /// </summary>
    void OnDestroy()
    {
        animator.onExit -= Hide;
    }

    public void StartSummon()
    {
        summonTrigger.SetValue(true);
    }

    void Hide()
    {
        gameObject.SetActive(false);
    }
}
