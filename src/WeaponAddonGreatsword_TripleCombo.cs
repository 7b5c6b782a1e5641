/*
 * Turns on the greatsword's tripleCombo flag and adds a fixed 10 to BasicAttackDamageBonus while
 * enabled; disable clears the flag and removes the same 10.
 */
using UnityEngine;

public class WeaponAddonGreatsword_TripleCombo : WeaponAddon
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.tripleCombo = true;
        }

        // The stat bonus applies even when the weapon is not a greatsword.
        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, 10);
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if (parent is WeaponSimple_GreatSword w)
        {
            w.tripleCombo = false;
        }

        parent.Networkowner.unitAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, -10);
    }

}
