/*
 * When the move module is a BulletMoveModule_UniformVector2, each animator goes from IDLE to LOOP
 * unconditionally. It goes to FIRED, from either IDLE or LOOP, once the module's CanMove is true.
 */
using System.Collections.Generic;

public class BulletAnimationTransitionController_DelayedAutoArrow : BulletAnimationTransionController
{
    BulletMoveModule_UniformVector2 uniform;
    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        uniform = Bullet.MoveModule as BulletMoveModule_UniformVector2;
        
        // Any other move module leaves the list empty.
        if (uniform)
        {
            metadata.Add(new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true));
            metadata.Add(new FSMTransitionMetadata("IDLE", "FIRED", new FSMTransitionCriteria(() =>
            {
                // Unity's bool conversion is false for a destroyed module, so this check stops the
                // criterion reading CanMove from a destroyed object.
                return uniform && uniform.CanMove;
            })));
            metadata.Add(new FSMTransitionMetadata("LOOP", "FIRED", new FSMTransitionCriteria(() =>
            {
                return uniform && uniform.CanMove;
            })));
        }
        
        return metadata;
    }
}
