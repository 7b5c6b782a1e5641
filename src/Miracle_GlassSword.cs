/*
 * Trades defense for damage: while owned, DamageReduction drops by defenseDecrease and
 * AllDamageBonus rises by damageBonusPercent, and removal reverses both.
 */
using UnityEngine;

public class Miracle_GlassSword : Miracle
{
    public int defenseDecrease = 30;
    public int damageBonusPercent = 20;

    public override Loc.KeywordValue[] CreateEffectKeyword()
    {
        // Both sections of "-0.#;-#.#" print a minus, so the defense always shows as a loss, with
        // 30 appearing as "-30"; the bonus shows as "+20".
        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("DEFENSE", defenseDecrease.ToString("-0.#;-#.#")),
            new Loc.KeywordValue("DAMAGE_BONUS", damageBonusPercent.ToString("+0.#;-#.#"))
        };
    }

    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        owner.AddCustomStat(ECustomStat.DamageReduction, -defenseDecrease);
        owner.AddCustomStat(ECustomStat.AllDamageBonus, damageBonusPercent);
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();

        Owner.AddCustomStat(ECustomStat.DamageReduction, defenseDecrease);
        Owner.AddCustomStat(ECustomStat.AllDamageBonus, -damageBonusPercent);
    }
}
