using UnityEngine;

/// <summary>
/// Ends a looping effect softly: its particle systems stop emitting, its sprites fade out, and the
/// object is destroyed once both are done.
/// </summary>
public class VfxFadeDestroy : MonoBehaviour
{
    public float fadeTime = 0.5f;
    // Upper bound on the wait for the last particles.
    public float maxLifetime = 3f;

    private ParticleSystem[] particleSystems;
    private SpriteRenderer[] spriteRenderers;
    private Color[] startColors;
    private float timer = -1f;

    private bool IsStopping => timer >= 0f;

    public void StopAndDestroy()
    {
        if (IsStopping)
        {
            return;
        }

        particleSystems = GetComponentsInChildren<ParticleSystem>();
        spriteRenderers = GetComponentsInChildren<SpriteRenderer>();
        startColors = new Color[spriteRenderers.Length];
        for (int i = 0; i < spriteRenderers.Length; i++)
        {
            startColors[i] = spriteRenderers[i].color;
        }

        foreach (ParticleSystem ps in particleSystems)
        {
            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        // The effect is usually parented to its target; it stays where it is when the target goes.
        transform.SetParent(null, true);
        timer = 0f;
    }

    private void Update()
    {
        if (!IsStopping)
        {
            return;
        }

        timer += Time.deltaTime;
        float alpha = fadeTime > 0f ? 1f - Mathf.Clamp01(timer / fadeTime) : 0f;
        for (int i = 0; i < spriteRenderers.Length; i++)
        {
            if (spriteRenderers[i])
            {
                Color c = startColors[i];
                c.a *= alpha;
                spriteRenderers[i].color = c;
            }
        }

        bool particlesAlive = false;
        foreach (ParticleSystem ps in particleSystems)
        {
            if (ps && ps.IsAlive(true))
            {
                particlesAlive = true;
                break;
            }
        }

        if ((alpha <= 0f && !particlesAlive) || timer >= maxLifetime)
        {
            Destroy(gameObject);
        }
    }
}
