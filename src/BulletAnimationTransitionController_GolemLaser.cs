/*
 * For bullets whose move module is a BulletMoveModule_Laser, animators go from IDLE to LOOP
 * unconditionally. They go to END, from either IDLE or LOOP, once the destroy module reports
 * IsDestroyed. Other move modules get no edges.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulletAnimationTransitionController_GolemLaser : BulletAnimationTransionController
{
    BulletMoveModule_Laser laser;
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        // The cast serves only as a type gate here; the criteria below read Bullet.DestroyModule,
        // not the laser.
        laser = Bullet.MoveModule as BulletMoveModule_Laser;
        if (laser)
        {
            metadata.Add(new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true));
            // Covers a bullet destroyed before its IDLE to LOOP edge is taken.
            metadata.Add(new FSMTransitionMetadata("IDLE", "END", new FSMTransitionCriteria(() =>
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
