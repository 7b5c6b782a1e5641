/*
 * Builds a laser animation sequence only when the bullet's move module is a
 * BulletMoveModule_AskardLaser. The sequence goes from IDLE to FIRE once the laser's isStart is
 * set, from FIRE to LOOP unconditionally, and from FIRE or LOOP to END once the destroy module
 * reports IsDestroyed.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulletAnimationTransitionController_DarknessLine : BulletAnimationTransionController
{
    BulletMoveModule_AskardLaser laser;
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        // The cast result is kept in a field so the FIRE criterion can read isStart later; each
        // call reassigns it from the same bullet.
        laser = Bullet.MoveModule as BulletMoveModule_AskardLaser;
        // With any other move module, the returned list stays empty.
        if (laser)
        {
            metadata.Add(new FSMTransitionMetadata("IDLE", "FIRE", new FSMTransitionCriteria(() =>
        {
            return laser.isStart;
        })));
            metadata.Add(new FSMTransitionMetadata("FIRE", "LOOP", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true));
            metadata.Add(new FSMTransitionMetadata("FIRE", "END", new FSMTransitionCriteria(() =>
            {
                return Bullet.DestroyModule.IsDestroyed;
            })));
            metadata.Add(new FSMTransitionMetadata("LOOP", "END", new FSMTransitionCriteria(() =>
            {
                return Bullet.DestroyModule.IsDestroyed;
            })));
        }
        return metadata;
    }

}
