/*
 * Gives each animator one IDLE to LOOP edge with an always-true criterion and the extra true flag,
 * the same edge as BulletAnimationTransitionController_IdleToLoop.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulletAnimationTransitionController_GravityBall : BulletAnimationTransionController
{
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        metadata.Add(new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() =>
        {
            return true;
        }), true));
        return metadata;
    }
}
