/*
 * Animates one light streak. Awake randomizes its sizes, speeds, rotater settings and rotation.
 * Update stretches the Y scale of lightLineObject up to a peak, then shrinks it toward a resting
 * size while fading the sprite's alpha to zero, with Perlin noise jitter on top.
 */
using UnityEngine;

public class QBossLightLine : MonoBehaviour
{
    public Transform lightLineObject;
    public SpriteRenderer lightLineSpriteRenderer;
    public AutoRotater autoRotater;

    public float baseSize = 2.0f;
    public float maximumSize = 3.0f;
    public float randomSizeError = 0.25f;
    [Header("Speed")]
    public float growSpeed = 5.0f;
    public float growSpeedError = 2.0f;
    public float shrinkSpeed = 3.0f;
    public float fadeSpeed = 1.0f;
    public float fadeSpeedError = 1.0f;
    [Header("Noise")]
    public float noiseAmount = 0.15f;
    public float noiseSpeed = 30.0f;

    private float targetSize = 2.0f;
    private float targetMaximumSize = 3.0f;

    private float currentSize;
    private float currentAlpha = 1.0f;
    private float noiseOffset;
    private bool reachedPeak;

    private void Awake()
    {
        // One factor scales both sizes. With randomSizeError 0.25 it lies between 0.75 and 1.25,
        // so baseSize 2 becomes 1.5 to 2.5.
        float randomError = 1.0f + Random.Range(-randomSizeError, randomSizeError);
        targetSize = baseSize * randomError;
        targetMaximumSize = maximumSize * randomError;

        currentSize = 0.0f;
        reachedPeak = false;
        currentAlpha = 1.0f;
        // A per-instance offset keeps streaks from jittering in step with each other.
        noiseOffset = Random.Range(0.0f, 1000.0f);

        autoRotater.speed *= Random.Range(0.9f, 1.4f);
        autoRotater.accelerationTime *= Random.Range(0.9f, 1.3f);
        fadeSpeed += Random.Range(0.0f, fadeSpeedError);
        growSpeed += Random.Range(-growSpeedError, growSpeedError);

        this.transform.localEulerAngles = new Vector3(0.0f, 0.0f, Random.Range(0.0f, 360.0f));
    }

    private void Update()
    {
        if (lightLineObject)
        {
            float targetLengthSize;

            if (!reachedPeak)
            {
                targetLengthSize = targetMaximumSize;
                currentSize = Mathf.MoveTowards(currentSize, targetLengthSize, growSpeed * Time.deltaTime);
                // MoveTowards lands exactly on its target, so the peak is detected. After that,
                // only the shrink branch runs.
                if (Mathf.Approximately(currentSize, targetMaximumSize)) reachedPeak = true;
            }
            else
            {
                targetLengthSize = targetSize;
                currentSize = Mathf.MoveTowards(currentSize, targetLengthSize, shrinkSpeed * Time.deltaTime);

                // Fading starts only after the peak. Alpha stops at 0, and the object is left in
                // place.
                currentAlpha = Mathf.MoveTowards(currentAlpha, 0.0f, fadeSpeed * Time.deltaTime);
                if (lightLineSpriteRenderer)
                {
                    var color = lightLineSpriteRenderer.color;
                    color.a = currentAlpha;

                    lightLineSpriteRenderer.color = color;
                }
            }

            float noiseT = Mathf.PerlinNoise(Time.time * noiseSpeed + noiseOffset, noiseOffset);
            // Maps the noise from about 0..1 to about ±noiseAmount. With 0.15, the length varies
            // by roughly 15% of currentSize.
            float randomNoise = (noiseT - 0.5f) * 2.0f * noiseAmount;

            // Max keeps the scale from going negative when noise pushes it below zero.
            float lengthSize = Mathf.Max(0.0f, currentSize + randomNoise * currentSize);

            lightLineObject.localScale = new Vector3(1.0f, lengthSize, 1.0f);
        }
    }
}
