/*
 * Gives a PlayerAvatar owner dice extra dice on acquisition; any other owner gets nothing. Removal
 * runs only the base class's cleanup.
 */
using UnityEngine;

public class Miracle_Gambler : Miracle_StatusInstance
{
    public int dice = 8;

    public override Loc.KeywordValue[] CreateEffectKeyword()
    {
        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("DICE", dice.ToString())
        };
    }


    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);

        if (owner is PlayerAvatar player)
            player.AddDice(dice);
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();
    }
}
