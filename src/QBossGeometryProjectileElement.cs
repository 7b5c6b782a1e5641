/*
 * Gives the optional animator a single IDLE-to-LOOP transition whose condition always returns
 * true.
 */
using System.Collections.Generic;

using UnityEngine;

public class QBossGeometryProjectileElement : MonoBehaviour
{
    public Animator2D_Basic animator;

    private void Start()
    {
        if (animator)
        {
            animator.SetTransition(
                new List<FSMTransitionMetadata>() { 
                    new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() => { return true; }))
                }
            );
        }
    }
}
