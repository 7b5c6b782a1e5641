/*
 * Adds damageReduction to the owner's DamageReduction stat while owned and subtracts it on
 * removal; the tooltip shows it signed, so 10 appears as "+10".
 */
using UnityEngine;

public class Miracle_AegisOfTree : Miracle
{
    public int damageReduction = 10;

    public override Loc.KeywordValue[] CreateEffectKeyword()
    {
        return new Loc.KeywordValue[]
{
            new Loc.KeywordValue("DAMAGE_REDUCTION", damageReduction.ToString("+0;-#"))
};
    }

    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        owner.AddCustomStat(ECustomStat.DamageReduction, damageReduction);
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();

        Owner.AddCustomStat(ECustomStat.DamageReduction, -damageReduction);
    }
}
