/*
 * While the Eclipse buff is active on a katana, raises elemental damage percent and boosts basic
 * elemental damage instances using four custom stats read by name. It hooks the events of every
 * AdditionalElementalDamage addon present on the parent at enable time. Addons added later are not
 * hooked.
 */
using UnityEngine;

public class WeaponAddonKatana_FlameSword_Eclipse : WeaponAddon
{
    /// <summary>
    /// Set only when enabled on a katana; disable uses it to tell whether there are subscriptions
    /// to undo, and the handlers check it before acting.
    /// </summary>
    WeaponSimple_Katana katana;

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if (parent is WeaponSimple_Katana w)
        {
            katana = w;
            foreach (var i in parent.addons)
            {
                if (i is WeaponAddonCommon_AdditionalElementalDamage damage)
                {
                    damage.onCalculateExternalDamagePercent += CalculateExternalDamagePercent;
                    damage.onModifyExternalDamage_Basic += ModifyExternalDamage;
                }
            }
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        if(katana)
        {

            katana = null;
            foreach (var i in parent.addons)
            {
                if (i is WeaponAddonCommon_AdditionalElementalDamage damage)
                {
                    damage.onCalculateExternalDamagePercent -= CalculateExternalDamagePercent;
                    damage.onModifyExternalDamage_Basic -= ModifyExternalDamage;
                }
            }
        }
    }

    private void CalculateExternalDamagePercent(ref int result)
    {
        if(!katana)
        {
            return;
        }

        if(katana.isEclipseBuffActivated)
        {
            var amount = KeywordDatabase.GetConstValue("katanaEclipseElementalDamageBonusPercent");
            // Adds the constant percentage to the running result passed by reference, so each
            // subscriber can stack its own amount.
            result += amount;
        }
    }

    private void ModifyExternalDamage(DamageInstance damage)
    {
        if (!katana)
        {
            return;
        }

        if (katana.isEclipseBuffActivated)
        {
            var unit = parent.Networkowner.unitAvatar;
            // Damage grows by FLAMESWORDDAMAGE percent, so 200 with a stat of 25 becomes 250; the
            // other three stats are added as flat amounts.
            damage.damage += damage.damage * unit.GetCustomStatUnsafe("FLAMESWORDDAMAGE") / 100f;
            damage.criticalChancePercent += unit.GetCustomStatUnsafe("FLAMESWORDCRITICAL");
            damage.criticalDamageRate += unit.GetCustomStatUnsafe("FLAMESWORDCRITICALDAMAGERATE");
            damage.ignoreDefense += unit.GetCustomStatUnsafe("FLAMESWORDIGNOREDEFENSE");
        }
    }
}
