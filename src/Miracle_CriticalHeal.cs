/*
 * Cuts the owner's maximum HP by hpDecreasepercent on acquisition and heals criticalHeal points on
 * every critical or execution hit the owner lands, through the OnAttackUnit subscription. Removal
 * unsubscribes and gives the HP back.
 */
using UnityEngine;

public class Miracle_CriticalHeal : Miracle
{
    public int criticalHeal = 3;

    public int hpDecreasepercent = 50;
    /// <summary>
    /// Stores the amount actually removed, so removal restores that amount even if MaxHp has
    /// changed since.
    /// </summary>
    float hpDecreased;

    public override Loc.KeywordValue[] CreateEffectKeyword()
    {
        return new Loc.KeywordValue[]
{
            new Loc.KeywordValue("CRITICAL_HEAL", criticalHeal.ToString()),
            new Loc.KeywordValue("HP_DECREASE", hpDecreasepercent.ToString())
};
    }

    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        owner.OnAttackUnit += AttackSomething;

        // For example, MaxHp 200 at 50 percent removes 100.
        hpDecreased = owner.MaxHp * (hpDecreasepercent / 100f);
        owner.AddMaxHp(-hpDecreased, true);
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();

        Owner.OnAttackUnit -= AttackSomething;

        Owner.AddMaxHp(hpDecreased, true);

        hpDecreased = 0;
    }

    private void AttackSomething(UnitAvatar target, DamageInstance damage)
    {
        if (damage.IsCriticalOrExecutionAttack)
            Owner.Heal(criticalHeal, false, false);
    }
}
