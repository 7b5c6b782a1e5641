/*
 * Fades a sprite and its sub-sprites with coroutines, at most one at a time because each public
 * call stops the previous one first. Play fades in from the current alpha and Stop fades out from
 * it. PlayOnce runs 0 to 1, an optional hold, then 1 to 0. Both fade-outs raise OnFadeOutComplete
 * when they finish, and every written alpha is multiplied by baseAlpha.
 */
using System;
using System.Collections;
using UnityEngine;

public class ScriptableFxModule_FadeInAndOutSprite : MonoBehaviour
{
    [Header("Fade")]
    public float fadeInDuration = 0.3f;
    public float fadeOutDuration = 0.5f;

    public SpriteRenderer spriteRenderer;
    public SpriteRenderer[] subSpriteRenderers;

    public float baseAlpha = 1f;

    public event Action OnFadeOutComplete;

    private Coroutine _coroutine;

    public void Play()
    {
        StopActive();
        _coroutine = StartCoroutine(FadeInRoutine());
    }

    public void Stop()
    {
        StopActive();
        _coroutine = StartCoroutine(FadeOutRoutine());
    }

    public void PlayOnce(float holdDuration = 0f)
    {
        StopActive();
        _coroutine = StartCoroutine(PlayOnceRoutine(holdDuration));
    }

    private void StopActive()
    {
        if (_coroutine != null)
        {
            StopCoroutine(_coroutine);
            _coroutine = null;
        }
    }

    private IEnumerator FadeInRoutine()
    {
        float current = GetAlpha();
        yield return FadeAlpha(current, 1f, fadeInDuration);
    }

    private IEnumerator FadeOutRoutine()
    {
        float current = GetAlpha();
        yield return FadeAlpha(current, 0f, fadeOutDuration);
        // An interrupted fade-out never reaches this line, so the event is raised only after a
        // completed fade.
        OnFadeOutComplete?.Invoke();
    }

    private IEnumerator PlayOnceRoutine(float holdDuration)
    {
        yield return FadeAlpha(0f, 1f, fadeInDuration);

        if (holdDuration > 0f)
        {
            yield return new WaitForSeconds(holdDuration);
        }

        yield return FadeAlpha(1f, 0f, fadeOutDuration);
        OnFadeOutComplete?.Invoke();
    }

    private IEnumerator FadeAlpha(float from, float to, float duration)
    {
        // A zero or negative duration jumps straight to the target, which also avoids dividing by
        // zero below.
        if (duration <= 0f)
        {
            SetAlpha(to);
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Fading from 1 to 0 over 0.5 s gives 0.5 after 0.25 s; if elapsed overshoots, Lerp
            // clamps it to the target.
            SetAlpha(Mathf.Lerp(from, to, elapsed / duration));
            yield return null;
        }

        SetAlpha(to);
    }

    private float GetAlpha()
    {
        if (!spriteRenderer)
        {
            return 0f;
        }

        return spriteRenderer.color.a;
    }

    private void SetAlpha(float alpha)
    {
        // Without the main renderer nothing is written, not even the sub-sprites.
        if (!spriteRenderer)
        {
            return;
        }

        Color color = spriteRenderer.color;
        color.a = alpha * baseAlpha;
        spriteRenderer.color = color;

        foreach (SpriteRenderer subSprite in subSpriteRenderers)
        {
            if (subSprite)
            {
                Color subColor = subSprite.color;
                subColor.a = alpha * baseAlpha;
                subSprite.color = subColor;
            }
        }
    }

    /// <summary>
    /// Only baseAlpha changes and isTransparent is ignored; shown colours stay as they are until
    /// the next fade writes alpha.
    /// </summary>
    public void SetTransparent(bool isTransparent, float alpha)
    {
        baseAlpha = alpha;
    }
}
