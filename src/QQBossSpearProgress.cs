/*
 * Drives a spear indicator's 2D animator through three triggers set by LightUp, Shoot and Disable.
 * It goes straight from IDLE to LOOP, can go to LIGHTUP and then LIGHTUP_LOOP, and from either
 * loop state can go to SHOOT or DISABLE. The DestroySelf animator event removes the object.
 */
using UnityEngine;

public class QQBossSpearProgress : MonoBehaviour
{
    private Trigger lightupTrigger = new Trigger();
    private Trigger shootTrigger = new Trigger();
    private Trigger disableTrigger = new Trigger();

    public Animator2D_Basic animator2D;
    private void Start()
    {
        var transitions = new System.Collections.Generic.List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "LOOP", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true),
            new FSMTransitionMetadata("LOOP", "DISABLE", new FSMTransitionCriteria(disableTrigger.IsTriggered), false),
            new FSMTransitionMetadata("LIGHTUP_LOOP","DISABLE", new FSMTransitionCriteria(disableTrigger.IsTriggered), false),

            new FSMTransitionMetadata("LOOP", "LIGHTUP",new FSMTransitionCriteria(lightupTrigger.IsTriggered), false),
            new FSMTransitionMetadata("LIGHTUP", "LIGHTUP_LOOP", new FSMTransitionCriteria(() =>
            {
                return true;
            }), true),

            new FSMTransitionMetadata("LOOP", "SHOOT", new FSMTransitionCriteria(shootTrigger.IsTriggered), false),
            new FSMTransitionMetadata("LIGHTUP_LOOP", "SHOOT", new FSMTransitionCriteria(shootTrigger.IsTriggered), false),
        };

        animator2D.SetTransition(transitions);
    }

    /// <summary>
    /// The only LIGHTUP transition starts from LOOP, so this has no edge to follow from
    /// LIGHTUP_LOOP, SHOOT or DISABLE.
    /// </summary>
    public void LightUp()
    {
        lightupTrigger.SetValue(true);
    }

    public void Shoot()
    {
        shootTrigger.SetValue(true);
    }

    public void Disable()
    {
        disableTrigger.SetValue(true);
    }

    /// <summary>
    /// Uses Object.Destroy, so the object is removed only locally.
    /// </summary>
    [AnimatorEvent]
    public void DestroySelf()
    {
        Destroy(gameObject);
    }
}
