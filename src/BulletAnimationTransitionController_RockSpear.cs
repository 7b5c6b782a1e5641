/*
 * Adds a single IDLE to SHOOT edge with an always-true criterion and the extra true flag, so SHOOT
 * follows IDLE whatever the bullet's state.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulletAnimationTransitionController_RockSpear : BulletAnimationTransionController
{
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        metadata.Add(new FSMTransitionMetadata("IDLE", "SHOOT", new FSMTransitionCriteria(() =>
        {
            return true;
        }),true));
        return metadata;
    }
}
