/*
 * Flashes a hit-warning overlay for the player connected through Connect. Damage and snare events
 * open the overlay, play a sound and tint the image by what was hit. Update then fades the canvas
 * group out and closes the overlay. Disconnect unsubscribes from the avatar, so Connect must have
 * been called first.
 */
using UnityEngine;
using UnityEngine.UI;
using FMODUnity;

public class UI_HitWarning : UIBase, IUIPlayerSettable
{
    public Color colorHP = new Color32(0xe0, 0x38, 0x38, 0xff);
    public Color colorMP = new Color32(0x47, 0x8d, 0xfb, 0xff);
    public Color colorShield = new Color32(0xb3, 0xb3, 0xb3, 0xff);

    public StudioEventEmitter hitOpenSound;
    public StudioEventEmitter hitOpenSoundMP;
    public StudioEventEmitter hitOpenSoundShield;

    public Image hitWarningImage;

    UnitAvatar unitAvatar;
    public void Connect(GameObject playerObject)
    {
        unitAvatar = playerObject.GetComponent<UnitAvatar>();
        unitAvatar.OnDamagedClientside += HandlePlayerDamaged;
        unitAvatar.OnSnaredClientside += HandlePlayerSnared;
    }
    public void Disconnect()
    {
        unitAvatar.OnDamagedClientside -= HandlePlayerDamaged;
        unitAvatar.OnSnaredClientside -= HandlePlayerSnared;
        unitAvatar = null;
    }
    private void Update()
    {
        if (IsOpened)
        {

            // Alpha drops by 3 per second, so from 1 it reaches 0 and closes in about a third of a
            // second.
            CanvasGroup.alpha -= Time.deltaTime * 3f;

            if (CanvasGroup.alpha <= 0)
            {
                CanvasGroup.alpha = 0;
                Close();
            }
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        CanvasGroup.alpha = 1;
    }

    private void HandlePlayerSnared(bool showSnareFx)
    {
        // A snare without the effect flag shows nothing. A snare with it reuses the HP sound and
        // color.
        if (showSnareFx)
        {
            Open();
            hitOpenSound.Play();
            hitWarningImage.color = colorHP;
        }
    }


    private void HandlePlayerDamaged(DamageData damage)
    {
        // Open runs before the checks, so an event with none of the three flags still shows the
        // overlay with its previous color and no sound.
        Open();
        // When several flags are set, only one applies, in the order HP, then MP shield, then
        // shield.
        if (damage.IsHPDamaged)
        {
            hitOpenSound.Play();
            hitWarningImage.color = colorHP;
        }
        else if (damage.IsMPShieldDamaged)
        {
            hitOpenSoundMP.Play();
            hitWarningImage.color = colorMP;
        }
        else if (damage.IsShieldDamaged)
        {
            hitOpenSoundShield.Play();
            hitWarningImage.color = colorShield;
        }
    }
}
