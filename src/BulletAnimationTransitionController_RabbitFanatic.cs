/*
 * Defines a repeating cycle. It runs IDLE to READY, then READY to SHOOT when the move module's
 * CanMove is true, then SHOOT to SHOOT_LOOP, then SHOOT_LOOP to TRANSFORM once CanMove turns
 * false, and finally TRANSFORM back to READY. The always-true edges carry the extra true flag, and
 * only the two CanMove checks decide when the cycle advances.
 */
using System.Collections.Generic;

public class BulletAnimationTransitionController_RabbitFanatic : BulletAnimationTransionController
{
    BulletMoveModule_RabbitFanatic fanatic;

    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        // The CanMove criteria dereference this field with no null check, so this controller
        // expects a BulletMoveModule_RabbitFanatic on the bullet.
        fanatic = Bullet.MoveModule as BulletMoveModule_RabbitFanatic;
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        metadata.Add(new FSMTransitionMetadata("IDLE", "READY", new FSMTransitionCriteria(() =>
        {
            return true;
        }),true));
        metadata.Add(new FSMTransitionMetadata("READY", "SHOOT", new FSMTransitionCriteria(() =>
        {
            return fanatic.CanMove;
        })));
        metadata.Add(new FSMTransitionMetadata("SHOOT", "SHOOT_LOOP", new FSMTransitionCriteria(() =>
        {
            return true;
        }), true));
        metadata.Add(new FSMTransitionMetadata("SHOOT_LOOP", "TRANSFORM", new FSMTransitionCriteria(() =>
        {
            return !fanatic.CanMove;
        })));
        metadata.Add(new FSMTransitionMetadata("TRANSFORM", "READY", new FSMTransitionCriteria(() =>
        {
            return true;
        }),true));
        return metadata;
    }
}
