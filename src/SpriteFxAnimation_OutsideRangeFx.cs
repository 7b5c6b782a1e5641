/*
 * Fades a SpriteFx in as white at alphaSpeed per second while spawned. Once EndRequest is set it
 * fades out and exits when alpha reaches 0.01 or less; with alphaSpeed 2 each full fade takes 0.5
 * s. Spawn and despawn both reset alpha to 0, and despawn also clears EndRequest.
 */
using System.Collections.Generic;
using UnityEngine;

public class SpriteFxAnimation_OutsideRangeFx : OverrideSpriteFxAnimationTransition
{
    public float alphaSpeed = 2f;

    float alpha;

    public bool EndRequest { get; set; }

    public override List<FSMTransitionMetadata> GetAnimationTransition()
    {
        return new List<FSMTransitionMetadata>()
        {
            new FSMTransitionMetadata("IDLE", "EXIT", new FSMTransitionCriteria(() => { return EndRequest && alpha <= 0.01f; }), false),
        };
    }

    public void Update()
    {
        if (FX.IsSpawned)
        {
            if (!EndRequest)
            {
                alpha += Time.deltaTime * alphaSpeed;
                alpha = Mathf.Clamp01(alpha);
                // Colour is overwritten as white each frame, so a tint set through SetColor
                // elsewhere does not last while spawned.
                FX.SetColor(new Color(1f, 1f, 1f, alpha));
            }
            else
            {
                alpha -= Time.deltaTime * alphaSpeed;
                alpha = Mathf.Clamp01(alpha);
                FX.SetColor(new Color(1f, 1f, 1f, alpha));
            }
        }
    }

    protected override void OnSpawned()
    {
        alpha = 0f;
        FX.SetColor(new Color(1f, 1f, 1f, alpha));
    }

    protected override void OnDespawned()
    {
        EndRequest = false;

        alpha = 0f;
        FX.SetColor(new Color(1f, 1f, 1f, alpha));
    }
}
