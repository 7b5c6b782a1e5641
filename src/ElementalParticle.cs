/*
 * Runs a main particle effect and an optional burst over a rectangle. SetMatrix places and sizes
 * both emitters and starts them, Stop halts emission, and LateUpdate destroys the object once the
 * stopped main emitter has no live particles left. ParticlePhase is 0 before setup, 1 while
 * playing and 2 after Stop.
 */
using UnityEngine;

public class ElementalParticle : MonoBehaviour
{
    public ParticleSystem particle;
    public ParticleSystem burstParticle;

    public int ParticlePhase { get; private set; } = 0;

    private bool autoDestroy = true;
    public bool flexibleFireRateBySize = true;

    private void LateUpdate()
    {
        // Waiting for particleCount to reach zero lets particles already emitted finish before the
        // object goes. With autoDestroy false, the object stays.
        if (ParticlePhase == 2 && particle.particleCount == 0)
        {
            if (autoDestroy)
            {
                Destroy(gameObject);
            }
        }
    }

    public void SetMatrix(bool autoDestroy, Vector2 position, Vector2 size)
    {
        this.autoDestroy = autoDestroy;

        ParticlePhase = 1;
        transform.position = position;
        particle.transform.localPosition = Vector2.zero;

        var shapeModule = particle.shape;
        shapeModule.scale = size;

        if (flexibleFireRateBySize == true)
        {
            var emissionModule = particle.emission;
            var fireRate = emissionModule.rateOverTime.constant;
            float size2 = size.x * size.y;
            // The rate scales with the area, with a floor of a quarter of the base rate. E.g. a
            // base of 10 on a 0.2 by 0.5 area gives 1, which is raised to 2.5.
            float newFireRate = fireRate * size2;
            if (newFireRate < fireRate * 0.25f)
            {
                newFireRate = fireRate * 0.25f;
            }
            emissionModule.rateOverTime = newFireRate;
            emissionModule.rateOverDistanceMultiplier = size2;
        }

        particle.Play();

        if (burstParticle)
        {
            var burstShapeModule = burstParticle.shape;
            burstShapeModule.scale = size;

            if (flexibleFireRateBySize == true)
            {
                var burstEmissionModule = burstParticle.emission;
                // Only the first burst entry is scaled, by the area, and it has no lower bound.
                var burst = burstEmissionModule.GetBurst(0);
                var count = burst.count.constant;
                burst.count = count * size.x * size.y;
                burstEmissionModule.SetBurst(0, burst);
            }

            burstParticle.Play();
        }
    }

    public void Stop()
    {
        ParticlePhase = 2;
        particle.Stop();
        if (burstParticle)
        {
            burstParticle.Stop();
        }
    }
}
