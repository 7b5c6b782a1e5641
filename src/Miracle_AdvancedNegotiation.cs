/*
 * Raises the owner's Negotiation by negoBonus and adds one to the ADVANCED_NEGOTIATION stat while
 * owned, then reverses both by the same amounts on removal.
 */
using Mirror;
using UnityEngine;

public class Miracle_AdvancedNegotiation : Miracle
{
    public int negoBonus = 20;

    /// <summary>
    /// The format "+0;-#" always shows a sign: 20 gives "+20", -5 gives "-5", and 0 gives "+0".
    /// </summary>
    public override Loc.KeywordValue[] CreateEffectKeyword()
    {
        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("NEGOTIATION", negoBonus.ToString("+0;-#"))
        };
    }

    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        Owner.AddCustomStat(ECustomStat.ADVANCED_NEGOTIATION, 1);
        Owner.AddCustomStat(ECustomStat.Negotiation, negoBonus);
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();

        Owner.AddCustomStat(ECustomStat.ADVANCED_NEGOTIATION, -1);
        Owner.AddCustomStat(ECustomStat.Negotiation, -negoBonus);
    }
}
