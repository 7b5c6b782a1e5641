/*
 * Gives each animator a single IDLE to LOOP edge whose criterion is always true and carries the
 * extra true flag, so leaving IDLE does not depend on bullet state.
 */
using System.Collections.Generic;

public class BulletAnimationTransitionController_IdleToLoop : BulletAnimationTransionController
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
