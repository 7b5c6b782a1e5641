/*
 * Registers one always-true IDLE to LOOP transition on the tile's animator at Start, so the tile
 * goes to LOOP without any outside call.
 */
using UnityEngine;

public class QQBossOpeningTile : MonoBehaviour
{
    public Animator2D_Basic tileAnimator;
    private void Start()
    {
        tileAnimator.SetTransition(new System.Collections.Generic.List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true),
        });
    }
}
