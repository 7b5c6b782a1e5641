/*
 * Destroys its object once the particle system, children included, has no live particles.
 */
using UnityEngine;

public class AutoDestroyParticleSystem : MonoBehaviour {
    public ParticleSystem partlcle;

    void Update() {
        if (!partlcle.IsAlive(true)) {
            Destroy(gameObject);
        }
    }
}
