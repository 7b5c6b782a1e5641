/*
 * Picks a size-specific animator state for a circular ground warning. Start wires each idle state
 * to its end state, which is entered when the base fade timer allows fading. SetRadius or
 * SetCustomMode raise the trigger that leaves IDLE for one sized idle state and set the image size
 * to match. Since DespawnByAnimator is true, the base Update never despawns this warning itself.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UI_AOEWarning_Circle : UI_AOEWarning
{
    private Trigger animationTrigger24 = new Trigger();
    private Trigger animationTrigger32 = new Trigger();
    private Trigger animationTrigger100Pixel = new Trigger();
    private Trigger animationTrigger112Pixel = new Trigger();
    private Trigger animationTrigger180Pixel = new Trigger();
    private Trigger animationTrigger150Pixel = new Trigger();

    public Animator2D_UI animator;

    public override bool DespawnByAnimator => true;

    private void Start()
    {
        // Start runs once for each instance, so pooled reuse keeps these transitions and OnSpawn
        // only returns the animator to its entry state.
        List<FSMTransitionMetadata> metadatas = new List<FSMTransitionMetadata>();

        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE24", new FSMTransitionCriteria(animationTrigger24.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE32", new FSMTransitionCriteria(animationTrigger32.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE100PIXEL", new FSMTransitionCriteria(animationTrigger100Pixel.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE112PIXEL", new FSMTransitionCriteria(animationTrigger112Pixel.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE180PIXEL", new FSMTransitionCriteria(animationTrigger180Pixel.IsTriggered)));
		metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE150PIXEL", new FSMTransitionCriteria(animationTrigger150Pixel.IsTriggered)));
		// Every sized idle state ends through the same CanFadeOut check, which needs both a
		// finished timer and a positive timerScale.
		metadatas.Add(new FSMTransitionMetadata("IDLE24", "END24", new FSMTransitionCriteria(CanFadeOut)));
        metadatas.Add(new FSMTransitionMetadata("IDLE32", "END32", new FSMTransitionCriteria(CanFadeOut)));
        metadatas.Add(new FSMTransitionMetadata("IDLE100PIXEL", "END100PIXEL", new FSMTransitionCriteria(CanFadeOut)));
        metadatas.Add(new FSMTransitionMetadata("IDLE112PIXEL", "END112PIXEL", new FSMTransitionCriteria(CanFadeOut)));
        metadatas.Add(new FSMTransitionMetadata("IDLE180PIXEL", "END180PIXEL", new FSMTransitionCriteria(CanFadeOut)));
		metadatas.Add(new FSMTransitionMetadata("IDLE150PIXEL", "END150PIXEL", new FSMTransitionCriteria(CanFadeOut)));

		animator.SetTransition(metadatas);
    }
    
    public override void SetToPosition(Vector3 to)
    {
        base.SetToPosition(to);
        // The base class only stores the position; here the warning is also moved onto the target
        // point.
        transform.position = to;
    }

    public void SetRadius(float radius)
    {
        // Only the 24 and 32 triggers are cleared here; custom-mode triggers keep whatever value
        // they already had.
        animationTrigger24.SetValue(false);
        animationTrigger32.SetValue(false);

        // A radius of 1.5 picks the 48x48 image with the 24 state, and 1.6 picks 64x64 with the 32
        // state.
        if(radius <= 1.5f)
        {
            animationTrigger24.SetValue(true);
            areaImage.rectTransform.sizeDelta = new Vector2(48, 48);
        }
        else
        {
            animationTrigger32.SetValue(true);
            areaImage.rectTransform.sizeDelta = new Vector2(64, 64);
        }
    }

    public void SetCustomMode(string mode)
    {
        bool customModeSet = false;

        // An unrecognized mode changes nothing: no trigger, no size, and the radius triggers are
        // left as they were.
        switch (mode)
        {
		case "100x100Donut":
				animationTrigger100Pixel.SetValue(true);
				areaImage.rectTransform.sizeDelta = new Vector2(100, 100);
                customModeSet = true;
                break;

		case "112x112":
				animationTrigger112Pixel.SetValue(true);
				areaImage.rectTransform.sizeDelta = new Vector2(112, 112);
                customModeSet = true;
                break;

		case "180x180":
				animationTrigger180Pixel.SetValue(true);
				areaImage.rectTransform.sizeDelta = new Vector2(180, 180);
                customModeSet = true;
                break;

		case "150x150":
				animationTrigger150Pixel.SetValue(true);
				areaImage.rectTransform.sizeDelta = new Vector2(150, 150);
                customModeSet = true;
                break;

        default:
                break;
        }

        // A custom mode replaces any radius choice, so both radius triggers are switched off and
        // only the custom idle state can be taken.
        if(customModeSet)
        {
            animationTrigger24.SetValue(false);
            animationTrigger32.SetValue(false);
        }
    }

    public override void OnSpawn()
    {
        // The base call resets timerScale before the animator returns to its entry state.
        base.OnSpawn();
        animator.SetEntryState();
    }
}
