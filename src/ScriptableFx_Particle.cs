/*
 * Particle effect for ScriptableFx. Stop halts emission only, waits until the system and its
 * children have no live particles, then destroys the whole game object. Transparency requests are
 * ignored.
 */
using System.Collections;
using UnityEngine;

public class ScriptableFx_Particle : ScriptableFx
{
    public ParticleSystem particle;

    public override void Play()
    {
        particle.Play();
    }

    public override void Stop()
    {
        particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        StartCoroutine(WaitAndDestroy());
    }

    private IEnumerator WaitAndDestroy()
    {
        while (particle.IsAlive(true))
        {
            yield return null;
        }

        Destroy(gameObject);
    }

    protected override void SetTransparent(bool isTransparent, float alpha)
    {
    }
}
