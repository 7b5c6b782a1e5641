/*
 * Switches a greatsword to MP-consuming basic attacks, with the MP cost read from the constant
 * "GreatSwordTwinMPCost". Each melee basic attack then gets extra damage percent from
 * "GreatSwordTwinDamageBonus" when the owner reports an MP-consumed attack. Disable restores
 * normal attacks with cost 0 and unsubscribes.
 */
using UnityEngine;

public class WeaponAddonGreatsword_UseMPBasicAttack : WeaponAddon
{
    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        if(parent is WeaponSimple_GreatSword w)
        {
            w.SetUseMPBasicAttack(true, KeywordDatabase.GetConstValue("GreatSwordTwinMPCost"));
        }
        parent.onBasicAttackCreated += OnBasicAttackCreated;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        if (parent is WeaponSimple_GreatSword w)
        {
            w.SetUseMPBasicAttack(false, 0);
        }

        parent.onBasicAttackCreated -= OnBasicAttackCreated;
    }

    private void OnBasicAttackCreated(int arg1, ProjectileBase projectile)
    {
        if(parent == null || parent.Networkowner == null)
        {
            return;
        }

        if(projectile)
        {
            if(projectile is MeleeCollision collision)
            {
                // The bonus is added only when the owner reports that this attack used MP.
                if(parent.Networkowner.IsMpConsumedAttack())
                {
                    collision.additionalDamagePercent += KeywordDatabase.GetConstValue("GreatSwordTwinDamageBonus");
                }
            }
        }

    }
}
