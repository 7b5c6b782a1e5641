/*
 * Only extends the inherited keyword text with an element tag and a reduction percent; neither
 * field is used anywhere else in this class.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAddonCommon_ElementalBased : WeaponAddonCommon_StatusUnsafe
{
    public EDamageElementalType elementalType = EDamageElementalType.Fire;

    public int decreasedDamagePercent = 20;

    public override Loc.KeywordValue[] BuildKeywords()
    {
        var prev = base.BuildKeywords();
        var list = new List<Loc.KeywordValue>();
        if (prev != null)
            list.AddRange(prev);

        // The enum name is formatted into the tag, so Fire becomes <tag=FireDamage>.
        list.Add(new Loc.KeywordValue("ELEMENTAL", string.Format("<tag={0}Damage>", elementalType)));
        list.Add(new Loc.KeywordValue("DECREASED_PERCENT", decreasedDamagePercent.ToString()));

        return list.ToArray();
    }
}
