/*
 * Moves each animator from IDLE to LOOP through an always-true criterion that also passes the
 * extra true flag. From LOOP, or straight from IDLE, it moves to END once the destroy module
 * reports IsDestroyed.
 */
using System.Collections.Generic;

public class BulletAnimationTransitionController_Capybara : BulletAnimationTransionController
{
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        metadata.Add(new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() =>
        {
            return true;
        }), true));
        metadata.Add(new FSMTransitionMetadata("LOOP", "END", new FSMTransitionCriteria(() =>
        {
            return Bullet.DestroyModule.IsDestroyed;
        })));
        // This edge lets a bullet destroyed while still in IDLE reach END without passing through
        // LOOP.
        metadata.Add(new FSMTransitionMetadata("IDLE", "END", new FSMTransitionCriteria(() =>
        {
            return Bullet.DestroyModule.IsDestroyed;
        })));
        return metadata;
    }
}
