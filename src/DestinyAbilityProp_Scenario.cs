/*
 * Plays an FMOD one-shot at the object's position on start. PlayParticles flashes the screen
 * faintly white and plays a second one-shot. Destroy removes the whole GameObject. Any event left
 * unassigned is skipped.
 */
using FMODUnity;
using UnityEngine;

public class DestinyAbilityProp_Scenario : MonoBehaviour
{
    public EventReference startFxEvent;
    public EventReference particleFxEvent;

    public ParticleSystem[] particleSystems = new ParticleSystem[0];

    private void Start()
    {
        if (!startFxEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(startFxEvent, transform.position);
        }
    }

    public void PlayParticles()
    {
        if (UIManager.Instance)
        {
            var flash = UIManager.Instance.GetElement<UI_FlashScreen>();

            if (flash)
            {
                // Alpha 0.0625 keeps the flash faint; it lasts 1.6 in scaled time.
                flash.Flash(new Color(1f, 1f, 1f, 0.0625f), 1.6f, EFlashScreenTImeType.SCALED);
            }
        }

        if (!particleFxEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(particleFxEvent, transform.position);
        }
    }

    public void Destroy()
    {
        Destroy(gameObject);
    }
}
