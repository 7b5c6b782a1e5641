/*
 * Adds basicDamage to the owner's FinalWeaponDamage and lowers the Critical stat by 99999 while
 * owned. Removal adds back exactly the same amounts, so crit values from other sources are kept.
 */
using UnityEngine;

public class Miracle_BasicAttackDamage : Miracle
{
    public int basicDamage = 30;

    public override Loc.KeywordValue[] CreateEffectKeyword()
    {
        return new Loc.KeywordValue[]
{
            new Loc.KeywordValue("DAMAGE", basicDamage.ToString("+0;-#"))
};
    }

    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        owner.AddCustomStat(ECustomStat.FinalWeaponDamage, basicDamage);
        owner.AddCustomStat(ECustomStat.Critical, -99999);// 크리티컬을 억제
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();

        Owner.AddCustomStat(ECustomStat.FinalWeaponDamage, -basicDamage);
        Owner.AddCustomStat(ECustomStat.Critical, 99999);// 크리티컬 억제 제거
    }
}
