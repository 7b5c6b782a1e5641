/*
 * Full-screen colour fade that runs through phases: 0 fades in, 1 holds for waitTime, 2 fades out,
 * and 3 is finished and closes the panel. Open(color, speed, wait) restarts the sequence, and
 * StopFading skips straight to fading out.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_FadeScreen : UIBase
{
    public Image fadeImage;
    
    private float fadeSpeed;
    private float waitTime;
    
    private float alpha = 0;

    private int phase = 0;
    
    private void Update()
    {
        if (phase == 0)
        {
            // Alpha changes by fadeSpeed per second, so a speed of 2 fades in or out in 0.5 s.
            // Alpha is not clamped, so it can overshoot 1 or 0 by one frame's step.
            alpha += fadeSpeed * Time.deltaTime;

            if (alpha >= 1f)
            {
                phase = 1;
            }
        }
        else if (phase == 1)
        {
            waitTime -= Time.deltaTime;

            if (waitTime <= 0f)
            {
                phase = 2;
            }
        }
        else if (phase == 2)
        {
            alpha -= fadeSpeed * Time.deltaTime;

            if (alpha <= 0f)
            {
                phase = 3;
                Close();
            }
        }
        // Only the alpha is driven here; the colour channels keep the values set by Open.
        fadeImage.color = new Color(fadeImage.color.r, fadeImage.color.g, fadeImage.color.b, alpha);
    }
    
    public void Open(Color color, float fadeSpeed, float waitTime)
    {
        Open();

        fadeImage.color = new Color(color.r, color.g, color.b, 0f);
        alpha = 0f;
        this.fadeSpeed = fadeSpeed;
        this.waitTime = waitTime;

        phase = 0;
    }

    public void StopFading()
    {
        if (IsOpened)
        {
            // Jumps to fade-out from the current alpha, so stopping mid fade-in fades out from a
            // partial value.
            phase = 2;
        }
    }
}
