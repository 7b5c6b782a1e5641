/*
 * Controls a particle trail attached to a bullet. Detach releases it from the bullet, stops new
 * emission and destroys it after 2.5 s so the existing particles can play out.
 * SetTransparentOnMultiplayer dims the trail to an FX level read from the player's options.
 */
using UnityEngine;

public class BulletChildParticle : MonoBehaviour {
    private ParticleSystem particle;
    public Material transparentMaterial;

    private void Awake() {
        particle = GetComponent<ParticleSystem>();
    }

    public void Detach()
    {
        // Unparenting keeps the trail alive and in place when the bullet object goes away.
        transform.SetParent(null);
        var emission = particle.emission;
        emission.enabled = false;
        Destroy(gameObject, 2.5f);
    }
    
    public void SetTransparentOnMultiplayer(int ownerIndex) {
        if (!OptionsBinding.Instance) { return; }
        // Any ownerIndex other than 0 or 1 keeps level 0, which leaves the particles unchanged.
        var fxLevel = 0;
        
        // Index 0 reads the PartyMemberFX option, which defaults to 1; index 1 reads MyFX, which
        // defaults to 0.
        if (ownerIndex == 0) {
            fxLevel = OptionsBinding.Instance.Options.GetInt("PartyMemberFX", 1);
        }
        else if (ownerIndex == 1) {
            fxLevel = OptionsBinding.Instance.Options.GetInt("MyFX", 0);
        }
        
        // Levels 1, 2 and 3 swap in transparentMaterial and set the start alpha to 0.5, 0.15 and 0
        // respectively; other values change nothing.
        switch (fxLevel) {
            case 0:
                break;
            case 1:
                if (particle != null) {
                    var particleSystemRenderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (particleSystemRenderer != null) {
                        particleSystemRenderer.material = transparentMaterial;
                    }

                    var mainModule = particle.main;
                    // The start color keeps its RGB, and only the alpha is replaced.
                    var color = mainModule.startColor.color;
                    mainModule.startColor = new Color(color.r, color.g, color.b, 0.5f);
                }

                break;
            case 2:
                if (particle != null) {
                    var particleSystemRenderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (particleSystemRenderer != null) {
                        particleSystemRenderer.material = transparentMaterial;
                    }

                    var mainModule = particle.main;
                    var color = mainModule.startColor.color;
                    mainModule.startColor = new Color(color.r, color.g, color.b, 0.15f);
                }

                break;
            case 3:
                if (particle != null) {
                    var particleSystemRenderer = particle.GetComponent<ParticleSystemRenderer>();
                    if (particleSystemRenderer != null) {
                        particleSystemRenderer.material = transparentMaterial;
                    }

                    var mainModule = particle.main;
                    var color = mainModule.startColor.color;
                    mainModule.startColor = new Color(color.r, color.g, color.b, 0f);
                }

                break;
        }
    }
}
