/*
 * Adds one edge, from IDLE to SHOOT, taken once the move module reports CanMove. The criterion
 * reads Bullet.MoveModule each time it is evaluated, so it follows whichever module is assigned at
 * that moment.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulletAnimationTransitionController_Needle : BulletAnimationTransionController
{
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        metadata.Add(new FSMTransitionMetadata("IDLE", "SHOOT", new FSMTransitionCriteria(() =>
        {
            return Bullet.MoveModule.CanMove;
        })));
        return metadata;
    }
}
