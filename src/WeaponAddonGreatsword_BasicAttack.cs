/*
 * Shifts damage from special attacks to basic attacks through two custom stats. For a great sword
 * parent it also doubles sweepTimer.time while enabled. Disable reverses both, subtracting the
 * recorded amount.
 */
using UnityEngine;

public class WeaponAddonGreatsword_BasicAttack : WeaponAddon
{
    public int basicAttackDamage = 25;
    /// <summary>
    /// This value is negative, so enabling lowers the special attack bonus by 50 while the basic
    /// attack bonus gains 25.
    /// </summary>
    public int specialAttackDamage = -50;

    private float added = 0;
    
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        if (parent is WeaponSimple_GreatSword)
        {
            WeaponSimple_GreatSword greatSword = (WeaponSimple_GreatSword)parent;

            // Records the original time so that disable removes exactly what was added: 0.6
            // becomes 1.2, then returns to 0.6.
            added = greatSword.sweepTimer.time;

            greatSword.sweepTimer.time += added;
        }
        
        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, basicAttackDamage);
        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, specialAttackDamage);
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        if (parent is WeaponSimple_GreatSword)
        {
            WeaponSimple_GreatSword greatSword = (WeaponSimple_GreatSword)parent;

            greatSword.sweepTimer.time -= added;
            
            added = 0;
        }

        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, -basicAttackDamage);
        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, -specialAttackDamage);
    }
}
