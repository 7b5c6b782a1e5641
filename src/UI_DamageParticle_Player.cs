/*
 * A player damage number that first fades in and then uses the base class's hold and fade. Its
 * scale follows alpha.
 */
using UnityEngine;

public class UI_DamageParticle_Player : UI_DamageParticle
{
    private int entryState = 0;
    protected override void Update()
    {
        Move();

        if (entryState == 0)
        {
            // Fading in at 7.5 per second takes about 0.13 seconds to reach a baseAlpha of 1. Only
            // then does the hold timer start.
            alpha += Time.deltaTime * 7.5f;
            if (alpha > baseAlpha)
            {
                alpha = baseAlpha;
                entryState = 1;
            }
        }
        else
        {

            if (destroyTimer.Update(Time.deltaTime))
            {
                alpha -= Time.deltaTime * alphaSpeed;

                if (alpha <= 0.0f)
                {
                    alpha = 0.0f;
                    UIManager.Pool.Despawn(this);
                }
            }
        }

        var ratio = alpha / baseAlpha;
        // The scale follows alpha relative to baseAlpha: 0.5 at full opacity, shrinking toward
        // 0.25 as it fades in or out.
        float scale = Mathf.Lerp(0.25f, 0.5f, ratio) ;
        rectTransform.localScale = new Vector3(scale, scale, 1);

        // text의 알파값 변경
        var color = text.color;
        color.a = alpha;
        text.color = color;
    }

    public override void OnSpawn()
    {
        base.OnSpawn();
        entryState = 0;
        // Overrides the alpha that base.OnSpawn set to baseAlpha, so the fade-in starts from
        // invisible.
        alpha = 0.0f;
        rectTransform.localScale = new Vector3(0.25f, 0.25f, 1);
    }
}
