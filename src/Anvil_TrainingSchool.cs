/*
 * Training variant of the anvil: any actor with a PlayerAvatar opens the enhancement panel with no
 * Anvil and this object as sound source, with no per-player limit, battle check or seeded list.
 */
using UnityEngine;
using FMODUnity;
using Mirror;

public class Anvil_TrainingSchool :
    MonoBehaviour,
    IAnvilSound
{
    private Interactable interactable;
    public FMODUnity.StudioEventEmitter enhanceSoundEvent;

    private void Awake()
    {
        interactable = GetComponent<Interactable>();
        interactable.OnInteraction += HandleInteraction;
    }

    private void OnDestroy()
    {
        interactable.OnInteraction -= HandleInteraction;
    }

    void HandleInteraction(GameObject actor)
    {
        if (!actor.TryGetComponent<PlayerAvatar>(out var player))
            return;

        // Passing null as the anvil leaves the panel without a seeded list or enhanced-state
        // owner.
        UIManager.Instance.GetElement<UI_WeaponEnhancementPanel>().Open(null, this);
    }

    public void PlayEnhanceSound()
    {
        if (UIManager.Instance)
        {
            var flash = UIManager.Instance.GetElement<UI_FlashScreen>();
            flash.Flash(new Color(1, 1, 1, 0.1f), 0.2f, EFlashScreenTImeType.SCALED);
        }
        if (enhanceSoundEvent)
        {
            enhanceSoundEvent.Play();
        }
    }
}
