/*
 * Turns on the greatsword's superQuickSweep flag and grants flat SpecialAttackDamageBonus and
 * SpecialAttackSpeed stats while enabled; disable reverses all three.
 */
using UnityEngine;

public class WeaponAddonGreatsword_SuperQuick : WeaponAddon
{
    public int specialAttackDamage = 20;
    public int specialAttackSpeed = 50;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.superQuickSweep = true;
        }
        // The stats are added regardless of weapon type. Disable subtracts the fields' current
        // values, so the fields must stay unchanged while enabled for the add and subtract to
        // cancel.
        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, specialAttackDamage);
        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackSpeed, specialAttackSpeed);
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.superQuickSweep = false;
        }

        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackDamageBonus, -specialAttackDamage);
        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.SpecialAttackSpeed, -specialAttackSpeed);
    }
}
