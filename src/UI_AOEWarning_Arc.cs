/*
 * Draws a pooled arc warning out of two half-arc images and two half-line images. While its timer
 * runs, the line group grows from 80% to 100% scale. Once the timer reports completion, it fades
 * the whole group and despawns it. SetTime and SetArcAngle configure it, and OnSpawn restores the
 * timer, fade state and alpha for reuse.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_AOEWarning_Arc : UI_ObjectPoolable
{
    public CanvasGroup canvasGroup;
    public Image arcImage_L;
    public Image arcImage_R;
    public Image lineImage_L;
    public Image lineImage_R;

    public RectTransform lineParent;

    private Timer timer = new Timer(0);
    private Color defaultColor;

    public override EUIObjectPoolingParent GetParent() => EUIObjectPoolingParent.GroundWorld;

    private int fadingState = 0; // 0 = Not Fading, 1 = Fading

    void Update()
    {
        if (fadingState == 0)
        {
            // Once this reports the timer as finished, later frames take the fade branch.
            if (timer.Update(Time.deltaTime))
            {
                fadingState = 1;
            }
            else
            {
                float ratio = timer.Ratio;
                // The scale runs linearly from 0.8 at ratio 0 to 1.0 at ratio 1, for example 0.9
                // at ratio 0.5.
                Vector3 scale = (0.8f + ratio * 0.2f) * Vector3.one;
                lineParent.localScale = scale;
            }
        }
        else
        {
            float alpha = CanvasGroup.alpha;
            // Alpha drops by 4 per second, so a full fade from 1 takes about a quarter of a
            // second.
            alpha -= Time.deltaTime * 4;
            if (alpha <= 0)
            {
                Despawn();
            }
            else
            {
                CanvasGroup.alpha = alpha;
            }
        }
    }

    public void SetTime(float time)
    {
        timer.time = time;
    }

    public void SetColor(Color color)
    {
        defaultColor = color;

        arcImage_L.color = color;
        arcImage_R.color = color;
        lineImage_L.color = color;
        lineImage_R.color = color;
    }

    public void SetArcAngle(float angle)
    {
        // Each side covers half the angle: 90 degrees gives 45/180 = 0.25 fill on each of the four
        // images.
        float fillAmount = angle / 2 / 180;
        arcImage_L.fillAmount = fillAmount;
        arcImage_R.fillAmount = fillAmount;
        lineImage_L.fillAmount = fillAmount;
        lineImage_R.fillAmount = fillAmount;
    }

    public override void OnSpawn()
    {
        timer.SetTimer(0);
        fadingState = 0;
        canvasGroup.alpha = 1f;
    }

    public override void OnDespawn() 
    {
        // Resets the fills to full, so the next spawn doesn't start with the old angle before
        // SetArcAngle runs.
        arcImage_L.fillAmount = 1;
        arcImage_R.fillAmount = 1;
        lineImage_L.fillAmount = 1;
        lineImage_R.fillAmount = 1;
    }
}
