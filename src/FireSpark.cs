/*
 * A pooled ember that rises with a sine sway and fades out. OnSpawn draws a random lifetime, rise
 * speed and sway phase. Update moves and fades it each frame until its age passes the lifetime,
 * then sends it back to the pool. Alpha is always worked out from the colour taken at Awake, so a
 * reused ember starts at full strength.
 */
using UnityEngine;

/// <summary>
/// One ember of the fire-spark weather: it drifts upward with a little sway, fades out over its
/// life and goes back to the pool.
/// </summary>
public class FireSpark : ObjectPoolable
{
    /// <summary>
    /// Set by outside code; this class only returns itself to the pool through Despawn.
    /// </summary>
    public static ObjectPoolingFactory<FireSpark> Pool { get; set; }

    public SpriteRenderer spriteRenderer;

    [Header("Motion")]
    public Vector2 lifetimeRange = new Vector2(1.5f, 3f);
    /// <summary>
    /// x and y are the lower and upper bounds of the random draw, as with lifetimeRange.
    /// </summary>
    public Vector2 riseSpeedRange = new Vector2(0.5f, 1.5f);
    public float swayAmount = 0.5f;
    public float swayFrequency = 1.5f;

    private float lifetime;
    private float age;
    private float riseSpeed;
    private float swayOffset;
    private Color baseColor = Color.white;

    /// <summary>
    /// Gates Update, so an ember sitting in the pool neither moves nor fades.
    /// </summary>
    private bool isSpawned;

    private void Awake()
    {
        if (!spriteRenderer)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        // The renderer's colour is read once, so SetAlpha scales the colour it had at Awake rather
        // than whatever alpha it was last given.
        if (spriteRenderer)
        {
            baseColor = spriteRenderer.color;
        }
    }

    public override void OnSpawn()
    {
        isSpawned = true;
        age = 0f;
        lifetime = Random.Range(lifetimeRange.x, lifetimeRange.y);
        riseSpeed = Random.Range(riseSpeedRange.x, riseSpeedRange.y);
        // A random phase keeps sparks spawned together from swaying in step.
        swayOffset = Random.Range(0f, Mathf.PI * 2f);
        SetAlpha(1f);
    }

    public override void OnDespawn()
    {
        isSpawned = false;
        // Alpha is reset on despawn, so a pooled ember is not left faded.
        SetAlpha(1f);
    }

    private void Update()
    {
        if (!isSpawned)
        {
            return;
        }

        age += Time.deltaTime;
        if (age >= lifetime)
        {
            Despawn();
            return;
        }

        // The sway is a sideways speed, not an offset: swayFrequency is in cycles per second, and
        // swayAmount is the peak speed in units per second.
        float sway = Mathf.Sin(age * swayFrequency * Mathf.PI * 2f + swayOffset) * swayAmount;
        transform.position += new Vector3(sway, riseSpeed, 0f) * Time.deltaTime;

        // Full brightness for the first half, then a linear fade.
        float ratio = age / lifetime;
        // For example, at 75 percent of its life the alpha is 1 - 0.25 * 2 = 0.5, and it reaches 0
        // at the end.
        SetAlpha(ratio < 0.5f ? 1f : 1f - (ratio - 0.5f) * 2f);
    }

    private void SetAlpha(float alpha)
    {
        if (spriteRenderer)
        {
            Color c = baseColor;
            // The authored alpha is multiplied, not replaced, so a half-transparent sprite peaks
            // at half alpha.
            c.a = baseColor.a * alpha;
            spriteRenderer.color = c;
        }
    }
}
