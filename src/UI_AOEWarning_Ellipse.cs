/*
 * Picks an animator state for a flattened, elliptical ground warning from a radius or a named
 * custom mode. Start connects each idle state to its end state through the base CanFadeOut check.
 * SetRadius and SetCustomMode set the matching trigger and an image size whose height is mostly
 * half its width. Since DespawnByAnimator is true, the base Update never despawns it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class UI_AOEWarning_Ellipse : UI_AOEWarning
{
    private Trigger animationTrigger24 = new Trigger();
    private Trigger animationTrigger32 = new Trigger();
    private Trigger animationTrigger100Pixel = new Trigger();
    private Trigger animationTrigger112Pixel = new Trigger();
    private Trigger animationTrigger180Pixel = new Trigger();
    private Trigger animationTriggerQTempleMBLIdle = new Trigger();

    public Animator2D_UI animator;

    public override bool DespawnByAnimator => true;

    private void Start()
    {
        List<FSMTransitionMetadata> metadatas = new List<FSMTransitionMetadata>();

        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE24", new FSMTransitionCriteria(animationTrigger24.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE32", new FSMTransitionCriteria(animationTrigger32.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE112PIXEL", new FSMTransitionCriteria(animationTrigger112Pixel.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE100PIXEL", new FSMTransitionCriteria(animationTrigger100Pixel.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "IDLE180PIXEL", new FSMTransitionCriteria(animationTrigger180Pixel.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE", "QTEMPLE_MB_L_IDLE", new FSMTransitionCriteria(animationTriggerQTempleMBLIdle.IsTriggered)));
        metadatas.Add(new FSMTransitionMetadata("IDLE24", "END24", new FSMTransitionCriteria(CanFadeOut)));
        // IDLE32 uses END24 as its end state, the same one IDLE24 uses.
        metadatas.Add(new FSMTransitionMetadata("IDLE32", "END24", new FSMTransitionCriteria(CanFadeOut)));
        metadatas.Add(new FSMTransitionMetadata("IDLE112PIXEL", "END112PIXEL", new FSMTransitionCriteria(CanFadeOut)));
        metadatas.Add(new FSMTransitionMetadata("IDLE100PIXEL", "END100PIXEL", new FSMTransitionCriteria(CanFadeOut)));
        metadatas.Add(new FSMTransitionMetadata("IDLE180PIXEL", "END180PIXEL", new FSMTransitionCriteria(CanFadeOut)));
        metadatas.Add(new FSMTransitionMetadata("QTEMPLE_MB_L_IDLE", "QTEMPLE_MB_L_END", new FSMTransitionCriteria(CanFadeOut)));

        animator.SetTransition(metadatas);
    }
    
    public override void SetToPosition(Vector3 to)
    {
        base.SetToPosition(to);
        // The warning moves onto the target point as well as recording it.
        transform.position = to;
    }

    public void SetRadius(float radius)
    {
        // Both radius triggers are cleared first, so only the one chosen below stays set; custom
        // triggers are left untouched.
        animationTrigger24.SetValue(false);
        animationTrigger32.SetValue(false);

        // A radius of 1.5 gives the 48x24 image with the 24 state, while 1.50625 or more gives
        // 64x32 with the 32 state.
        if(radius < 1.50625f)
        {
            animationTrigger24.SetValue(true);
            areaImage.rectTransform.sizeDelta = new Vector2(48, 24);
        }
        else
        {
            animationTrigger32.SetValue(true);
            areaImage.rectTransform.sizeDelta = new Vector2(64, 32);
        }
    }

    public override void OnSpawn()
    {
        base.OnSpawn();
        // The base call restores timerScale to 1, and then the animator goes back to IDLE for the
        // next choice.
        animator.SetEntryState();
    }

    public void SetCustomMode(string mode)
    {
        bool customModeSet = false;

        // Mode names map to image sizes: "112" gives 112x56, "100" gives 100x50 and "180" gives
        // 180x90, each keeping a 2:1 shape. Any other string sets nothing.
        switch (mode)
        {
            case "112":
                animationTrigger112Pixel.SetValue(true);
                areaImage.rectTransform.sizeDelta = new Vector2(112, 56);
                customModeSet = true;
                break;

            case "100":
                animationTrigger100Pixel.SetValue(true);
                areaImage.rectTransform.sizeDelta = new Vector2(100, 50);
                customModeSet = true;
                break;

            case "180":
                animationTrigger180Pixel.SetValue(true);
                areaImage.rectTransform.sizeDelta = new Vector2(180, 90);
                customModeSet = true;
                break;

            case "QTEMPLE_MB_L":
                animationTriggerQTempleMBLIdle.SetValue(true);
                // This mode is 120x90, the one size here that isn't 2:1.
                areaImage.rectTransform.sizeDelta = new Vector2(120, 90);
                customModeSet = true;
                break;

            default:
                break;
        }

        // A custom mode wins over a radius choice, so both radius triggers are cleared.
        if (customModeSet)
        {
            animationTrigger24.SetValue(false);
            animationTrigger32.SetValue(false);
        }
    }
}
