/*
 * Drives a donut-shaped ground warning through a two-step animator path: IDLE moves to IDLE100
 * when its trigger is set, and IDLE100 moves to END100 once the base fade timer allows fading.
 * SetSize sizes the image and raises that trigger, and the base Update never despawns it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UI_AOEWarning_Donut : UI_AOEWarning
{
    private Trigger animationTrigger100 = new Trigger();
    public Animator2D_UI animator;

    public override bool DespawnByAnimator => true;

    private void Start()
    {
        List<FSMTransitionMetadata> metadatas = new List<FSMTransitionMetadata>();

        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE100", new FSMTransitionCriteria(animationTrigger100.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE100", "END100", new FSMTransitionCriteria(CanFadeOut)));

        animator.SetTransition(metadatas);
    }
    
    public override void SetToPosition(Vector3 to)
    {
        base.SetToPosition(to);
        // The warning is placed on the target point, not only recorded in ToPosition.
        transform.position = to;
    }

    public void SetSize(int size)
    {
        animationTrigger100.SetValue(false);

        // The image becomes a square of the given size, for example 100 gives 100x100.
        Vector2 sizeDelta = new Vector2(size, size);

        // Both branches raise the same trigger and set the same size, so every size leads into
        // IDLE100.
        if(size == 100)
        {
            animationTrigger100.SetValue(true);
            areaImage.rectTransform.sizeDelta = sizeDelta;
        }
        else
        {
            animationTrigger100.SetValue(true);
            areaImage.rectTransform.sizeDelta = sizeDelta;
        }
    }

    public override void OnSpawn()
    {
        base.OnSpawn();
        animator.SetEntryState();
    }
}
