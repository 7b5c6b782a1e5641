/*
 * Applies a list of enum-keyed custom stats to the owner's avatar while the addon is enabled. On
 * disable it removes them by adding each value negated, so each enable must be paired with one
 * disable. BuildKeywords exposes the values as VAL0, VAL1 and so on for description text.
 */
using System;
using UnityEngine;
using static Loc;

public class WeaponAddonCommon_Status : WeaponAddon
{
    public Stat[] status = new Stat[0];

    [Serializable]
    public class Stat
    {
        public ECustomStat statId = ECustomStat.AttackSpeed;
        public int value;
    }

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        foreach (var stat in status)
        {
            parent.Networkowner.unitAvatar.AddCustomStat(stat.statId, stat.value);
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        
        foreach (var stat in status)
        {
            parent.Networkowner.unitAvatar.AddCustomStat(stat.statId, -stat.value);
        }
    }
    
    public override KeywordValue[] BuildKeywords()
    {
        var keywords = new System.Collections.Generic.List<KeywordValue>();

        for (int i = 0; i < status.Length; i++)
        {
            // The keyword index is the array position, so reordering status changes which VALn a
            // description shows.
            keywords.Add(new KeywordValue("VAL" + i, status[i].value.ToString()));
        }

        return keywords.ToArray();
    }
}
