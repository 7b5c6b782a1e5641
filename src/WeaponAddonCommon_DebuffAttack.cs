/*
 * Gives a percent chance to put a debuff on a unit the owner hits with a direct attack, unless the
 * hit is flagged to ignore debuffs. The handler is attached to the owner's attack event on enable
 * and detached on disable. The keyword list adds the chance and a tag for the debuff.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAddonCommon_DebuffAttack : WeaponAddonCommon_Status
{
    public CharacterDebuff debuffPrefab;
    public float debuffPercent = 100;
    public string debuffKeywordName = "Debuff_Wound";

    public override Loc.KeywordValue[] BuildKeywords()
    {
        var keywords = new List<Loc.KeywordValue>(base.BuildKeywords());
        keywords.Add(new Loc.KeywordValue("PERCENT", debuffPercent.ToString()));
        keywords.Add(new Loc.KeywordValue("DEBUFF", "<tag="+debuffKeywordName+">"));
        return keywords.ToArray();
    }

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        parent.Networkowner.unitAvatar.OnAttackUnit += InflictDebuff;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        parent.Networkowner.unitAvatar.OnAttackUnit -= InflictDebuff;
    }

    private void InflictDebuff(UnitAvatar avatar, DamageInstance instance)
    {
        // The roll includes both ends of the range, so a debuffPercent of 100 always passes.
        if (avatar && instance.fromType == EDamageFromType.DirectAttack && !instance.ignoreDebuff && Random.Range(0f, 100f) <= debuffPercent)
        {
            avatar.ApplyDebuff(debuffPrefab, parent.Networkowner.unitAvatar);
        }
    }
}
