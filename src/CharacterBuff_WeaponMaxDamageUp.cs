/*
 * Reserves extra mana on the target and raises its weapon's maximum damage while the status is
 * applied, then undoes both on removal. Applying adds the bonus to the currently equipped weapon
 * and subscribes to equip and unequip events, so the bonus moves with weapon changes. Removal
 * unsubscribes and subtracts the bonus from whatever weapon is equipped at that moment.
 */
using UnityEngine;

public class CharacterBuff_WeaponMaxDamageUp : CharacterBuff
{
    public override string ID => "WEAPONMAXDAMAGEUP";

    [Header("Mana Reserve")]
    public int mana;
    private WeaponController weaponController;
    private float additionalDamage;

    protected override void ApplyStatusInner()
    {
        base.ApplyStatusInner();
        
        // Stored so that removal subtracts exactly what was added; with Amplified 1.5, each weapon
        // gains and later loses 1.5 maximum damage.
        additionalDamage = 1 * Amplified;
        
        NetworkTarget.NetworkreservedMp = NetworkTarget.reservedMp + mana;
        
        weaponController = NetworkTarget.GetComponent<WeaponController>();

        if (weaponController)
        {
            weaponController.OnWeaponEquippedForClient += OnWeaponEquipped;
            weaponController.OnWeaponUnequipped += OnWeaponUnequipped;
            
            WeaponBasic weapon = weaponController.GetWeapon();
            if (weapon != null)
            {
                weapon.additionalMaximumDamage += additionalDamage;
            }
        }
    }
    
    protected override void RemoveStatusInner()
    {
        base.RemoveStatusInner();
        
        // Gives back the same mana amount that applying reserved.
        NetworkTarget.NetworkreservedMp = NetworkTarget.reservedMp - mana;
        
        if (weaponController)
        {
            weaponController.OnWeaponEquippedForClient -= OnWeaponEquipped;
            weaponController.OnWeaponUnequipped -= OnWeaponUnequipped;

            WeaponBasic weapon = weaponController.GetWeapon();
            if (weapon != null)
            {
                weapon.additionalMaximumDamage -= additionalDamage;
            }
        }
    }
    
    private void OnWeaponEquipped(WeaponBasic weapon)
    {
        weapon.additionalMaximumDamage += additionalDamage;
    }

    private void OnWeaponUnequipped(WeaponBasic weapon)
    {
        weapon.additionalMaximumDamage -= additionalDamage;
    }
}
