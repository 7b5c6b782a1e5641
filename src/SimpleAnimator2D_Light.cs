/*
 * Cycles Light2D cookie sprites on a timer, one frame per tick. At the end it loops, holds the
 * last frame, or holds it and deactivates the object. Start can pick a random first frame, and
 * ResetAnimation rewinds to frame zero.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class SimpleAnimator2D_Light : MonoBehaviour
{
    public Light2D[] lights = new Light2D[0];
    public Sprite[] sprites = new Sprite[0];
    public enum EAnimationType
    {
        Loop,
        Once,
        OnceAndDisable
    }
    public EAnimationType animationType = EAnimationType.Loop;

    public Timer animationTimer = new Timer(0.05f);
    private int currentIdx = 0;

    public bool randomStartIdx;

    // Start is called before the first frame update
    void Start()
    {
        if (randomStartIdx)
        {
            // The integer Random.Range excludes its maximum, so the start index falls in 0 to
            // Length-1.
            currentIdx = UnityEngine.Random.Range(0, sprites.Length);
        }
    }

    // Update is called once per frame
    void Update()
    {
        if (animationTimer.Update(Time.deltaTime))
        {
            currentIdx = currentIdx + 1;
            if(currentIdx >= sprites.Length)
            {
                if(animationType == EAnimationType.Once)
                {
                    // Once holds the last frame; every later tick steps past it and snaps back, so
                    // the same cookie is reassigned.
                    currentIdx = sprites.Length - 1;
                }
                else if (animationType == EAnimationType.OnceAndDisable)
                {
                    currentIdx = sprites.Length - 1;
                    // The object is deactivated, yet the last cookie is still assigned in this
                    // same tick.
                    gameObject.SetActive(false);
                }
                else if (animationType == EAnimationType.Loop)
                {
                    currentIdx = 0;
                }
            }

            foreach (var l in lights)
            {
                l.lightCookieSprite = sprites[currentIdx];
            }
        }
    }

    /// <summary>
    /// Sets frame zero right away instead of waiting for the next timer tick.
    /// </summary>
    public void ResetAnimation()
    {
        currentIdx = 0;
        foreach (var l in lights)
        {
            l.lightCookieSprite = sprites[currentIdx];
        }
    }
}
