/*
 * Sets the dagger's passFury flag and raises passFuryDamageBonus by specialAttackDamage while the
 * addon is enabled, then reverses both on disable. Parents that are not daggers are unaffected.
 */
using UnityEngine;

public class WeaponAddonDagger_PassFury : WeaponAddon
{
    public int specialAttackDamage = 20;
    
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        if (parent is WeaponSimple_Dagger)
        {
            WeaponSimple_Dagger dagger = (WeaponSimple_Dagger)parent;

            dagger.passFury = true;
            
            // The bonus is added to rather than set, and disable subtracts the same amount.
            dagger.passFuryDamageBonus += specialAttackDamage;
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        if (parent is WeaponSimple_Dagger)
        {
            WeaponSimple_Dagger dagger = (WeaponSimple_Dagger)parent;

            dagger.passFury = false;
            
            dagger.passFuryDamageBonus -= specialAttackDamage;
        }
    }
}
