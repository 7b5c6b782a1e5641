/*
 * Sets or resets the animationSpeedMultiplier of an optional SimpleAnimator2D target; both calls
 * do nothing when no target is assigned.
 */
using UnityEngine;

public class ScriptableFxModule_SimpleAnimator2DSpeed : MonoBehaviour
{
    public SimpleAnimator2D target;

    public void SetAnimationMultiplier(float multiplier)
    {
        if (!target)
        {
            return;
        }

        target.animationSpeedMultiplier = multiplier;
    }

    public void ResetSpeed()
    {
        if (!target)
        {
            return;
        }

        target.animationSpeedMultiplier = 1f;
    }
}
