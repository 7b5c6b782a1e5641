/*
 * Miracle whose owner hooks only call the base class. Its effect text lists each configured effect
 * on its own line, colored by effect type.
 */
using System.Text;
using UnityEngine;

public class Miracle_Prologue : Miracle
{
    protected override void SetOwnerInner(UnitAvatar owner)
    {
        base.SetOwnerInner(owner);
    }

    protected override void DestroyInner()
    {
        base.DestroyInner();
    }

    public override string GetEffectString()
    {
        StringBuilder stringBuilder = new StringBuilder();

        for (int k = 0; k < effects.Length; k++)
        {
            string startTag = "";
            string endTag = "";
            // Effect types other than the three checked here get no color tag.
            if (effects[k].effectType == EEffectType.Positive)
            {
                startTag = "<color=green>";
                endTag = "</color>";
            }
            else if (effects[k].effectType == EEffectType.Negative)
            {
                startTag = "<color=red>";
                endTag = "</color>";
            }
            else if (effects[k].effectType == EEffectType.Neutral)
            {
                startTag = "<color=yellow>";
                endTag = "</color>";
            }

            stringBuilder.AppendLine($"{startTag}{BuildEffectString(k)}{endTag}");
        }
        
        // Trim drops the newline after the last line, and gives an empty string when there are no
        // effects.
        return stringBuilder.ToString().Trim();
    }
}
