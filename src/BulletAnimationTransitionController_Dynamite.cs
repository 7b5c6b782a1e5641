/*
 * Sends animators from IDLE to BURNING, either straight away or, with isBurningOnlyOnGround set,
 * only while the move module's TopdownRigidbody reports IsGrounded.
 */
using System.Collections.Generic;
using UnityEngine;

public class BulletAnimationTransitionController_Dynamite : BulletAnimationTransionController
{
    public bool isBurningOnlyOnGround;

    /// <summary>
    /// Switches the ground-only option off when there is no move module or rigidbody, so the
    /// BURNING criterion doesn't reach into a missing TopdownRigidbody.
    /// </summary>
    private void Start()
    {
        if (isBurningOnlyOnGround && Bullet)
        {
            if (Bullet.MoveModule == null || Bullet.MoveModule.TopdownRigidbody == null)
            {
                isBurningOnlyOnGround = false;
            }
        }
    }

    protected override List<FSMTransitionMetadata> GetTransition(Animator2D_Basic animator)
    {
        List<FSMTransitionMetadata> metadata = base.GetTransition(animator);
        metadata.Add(new FSMTransitionMetadata("IDLE", "BURNING", new FSMTransitionCriteria(() =>
        {
            return isBurningOnlyOnGround?Bullet.MoveModule.TopdownRigidbody.IsGrounded:true;
        }), true));
        return metadata;
    }
}
