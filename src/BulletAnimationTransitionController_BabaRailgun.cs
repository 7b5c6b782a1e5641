/*
 * Adds one IDLE to END animation edge, taken once the destroy module reports IsDestroyed, which
 * BulletDestroyModule sets when a destroy request arrives.
 */
using System.Collections.Generic;

public class BulletAnimationTransitionController_BabaRailgun : BulletAnimationTransionController
{
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        metadata.Add(new FSMTransitionMetadata("IDLE", "END", new FSMTransitionCriteria(() =>
        {
            return Bullet.DestroyModule.IsDestroyed;
        })));
        return metadata;
    }
}
