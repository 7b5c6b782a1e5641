using UnityEngine;

/// <summary>
/// A piece of debris thrown out when something breaks. It waits inactive under its owner; once
/// activated (usually after being moved out from under the owner) it flies off with a random
/// push, falls onto the ground with a fake height, bounces, spins, and fades away.
/// </summary>
public class Unit_LibraryLivingStatue_Fragment : MonoBehaviour
{
    /// <summary>
    /// The drawn part; its local y is the fragment's height above the ground.
    /// </summary>
    [Header("Body")]
    public Transform body;
    public SpriteRenderer spriteRenderer;

    [Header("Launch")]
    public Vector2 minVelocity = new Vector2(-2f, -1f);
    public Vector2 maxVelocity = new Vector2(2f, 1f);
    public float minUpVelocity = 3f;
    public float maxUpVelocity = 6f;
    /// <summary>
    /// Scales the push on the next activation: 0.2 barely moves, 3 flies far.
    /// </summary>
    public float velocityMultiplier = 1f;
    public float spinSpeed = 360f;

    [Header("Fall")]
    public float gravity = 20f;
    public float bounciness = 0.35f;
    public float groundFriction = 4f;

    [Header("Life")]
    public float lifeTime = 2f;
    public float fadeTime = 0.5f;
    public bool destroyOnEnd = true;

    private Vector2 velocity;
    private float height;
    private float heightVelocity;
    private float spin;
    private float elapsed;

    void Awake()
    {
        if (!spriteRenderer)
        {
            spriteRenderer = GetComponentInChildren<SpriteRenderer>();
        }

        if (body)
        {
            height = body.localPosition.y;
        }
    }

    void OnEnable()
    {
        // The push is rolled on each activation, so a pooled copy flies differently each time.
        velocity = new Vector2(Random.Range(minVelocity.x, maxVelocity.x), Random.Range(minVelocity.y, maxVelocity.y)) * velocityMultiplier;
        heightVelocity = Random.Range(minUpVelocity, maxUpVelocity) * velocityMultiplier;
        spin = Random.Range(-spinSpeed, spinSpeed);
        elapsed = 0f;

        if (spriteRenderer)
        {
            Color color = spriteRenderer.color;
            color.a = 1f;
            spriteRenderer.color = color;
        }
    }

    /// <summary>
    /// Starts the fragment at this height above the ground, e.g. where a flying bullet broke.
    /// </summary>
    public void SetYPos(float y)
    {
        height = y;
        ApplyHeight();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        elapsed += dt;

        transform.position += (Vector3)(velocity * dt);

        heightVelocity -= gravity * dt;
        height += heightVelocity * dt;

        if (height <= 0f)
        {
            height = 0f;

            // Each bounce keeps a part of the fall speed; slow ones settle on the ground.
            heightVelocity = -heightVelocity * bounciness;
            if (heightVelocity < 0.5f)
            {
                heightVelocity = 0f;
            }

            velocity = Vector2.MoveTowards(velocity, Vector2.zero, groundFriction * dt);
            spin = Mathf.MoveTowards(spin, 0f, spinSpeed * 2f * dt);
        }

        ApplyHeight();

        if (body)
        {
            body.Rotate(0f, 0f, spin * dt);
        }

        float fadeStart = lifeTime - fadeTime;
        if (spriteRenderer && fadeTime > 0f && elapsed > fadeStart)
        {
            Color color = spriteRenderer.color;
            color.a = Mathf.Clamp01(1f - (elapsed - fadeStart) / fadeTime);
            spriteRenderer.color = color;
        }

        if (elapsed >= lifeTime && lifeTime > 0f)
        {
            if (destroyOnEnd)
            {
                Destroy(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }

    private void ApplyHeight()
    {
        if (body)
        {
            Vector3 local = body.localPosition;
            local.y = height;
            body.localPosition = local;
        }
    }
}
