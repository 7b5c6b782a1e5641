/*
 * Follows the same enable and disable pairing as WeaponAddonCommon_Status, but with string stat
 * ids passed to AddCustomStatUnsafe. Each entry also has display-only scaling and a suffix for
 * keyword text.
 */
using System;
using UnityEngine;
using static Loc;

public class WeaponAddonCommon_StatusUnsafe : WeaponAddon
{
    public Stat[] status = new Stat[0];

    [Serializable]
    public class Stat
    {
        public string statId = "NEGOTIATION";
        public int value = 10;
        /// <summary>
        /// displayMultiplier and displaySymbol only change the BuildKeywords text, never the
        /// applied stat.
        /// </summary>
        public float displayMultiplier = 1;
        public string displaySymbol = "";
    }

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        foreach (var stat in status)
        {
            parent.Networkowner.unitAvatar.AddCustomStatUnsafe(stat.statId, stat.value);
        }
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        
        foreach (var stat in status)
        {
            parent.Networkowner.unitAvatar.AddCustomStatUnsafe(stat.statId, -stat.value);
        }
    }
    
    public override KeywordValue[] BuildKeywords()
    {
        var keywords = new System.Collections.Generic.List<KeywordValue>();

        for (int i = 0; i < status.Length; i++)
        {
            // For example, value 3 with multiplier 0.5 and symbol "%" gives "1.5%"; value 10 with
            // multiplier 1 shows "10" with no decimal, because of the "0.#" format.
            float value = status[i].value * status[i].displayMultiplier;
            keywords.Add(new KeywordValue("VAL" + i, value.ToString("0.#") + status[i].displaySymbol));
        }

        return keywords.ToArray();
    }
}
