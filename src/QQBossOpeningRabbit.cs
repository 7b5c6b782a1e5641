/*
 * Plays the rabbit's dive in the opening: PlayDive sets a trigger that moves the animator from
 * IDLE to DOWN, and it hides the top-down shadow at the same moment.
 */
using UnityEngine;

public class QQBossOpeningRabbit : MonoBehaviour
{
    private Trigger diveTrigger = new Trigger();
    public Animator2D_Basic rabbitAnimator;

    public TopdownActorRenderingMetadata topdownActor;

    private void Start()
    {
        rabbitAnimator.SetTransition(new System.Collections.Generic.List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "DOWN", new FSMTransitionCriteria(() =>
            {
                return diveTrigger.IsTriggered();
            }), false),
        });
    }

    public void PlayDive()
    {
        // The IDLE to DOWN criterion polls this trigger, so DOWN is reached only after this call.
        diveTrigger.SetValue(true);
        topdownActor.SetActiveShadow(false);
    }
}
