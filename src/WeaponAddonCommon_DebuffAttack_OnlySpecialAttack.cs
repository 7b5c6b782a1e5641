/*
 * Applies the debuff several times to a living unit struck by the weapon's special attack, unless
 * the hit ignores debuffs. The keyword list adds the count and a tag for the debuff name.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAddonCommon_DebuffAttack_OnlySpecialAttack : WeaponAddonCommon_Status
{
    public CharacterDebuff debuffPrefab;
    public float debuffCount = 2;
    public string debuffKeywordName = "Debuff_Wound";

    public override Loc.KeywordValue[] BuildKeywords()
    {
        var keywords = new List<Loc.KeywordValue>(base.BuildKeywords());
        keywords.Add(new Loc.KeywordValue("COUNT", debuffCount.ToString()));
        keywords.Add(new Loc.KeywordValue("DEBUFF", "<tag=" + debuffKeywordName + ">"));
        return keywords.ToArray();
    }

    public override void OnSpecialAttacked(CombatBehaviour victim, DamageInstance damage, ProjectileBase projectile)
    {
        base.OnSpecialAttacked(victim, damage, projectile);
        if (victim)
        {
            UnitAvatar kThing = victim as UnitAvatar;
            if (kThing != null && !kThing.IsDead && !damage.ignoreDebuff)
            {
                // The loop compares an int against the float count, so 2 applies the debuff twice
                // and 2.5 would apply it three times.
                for (var i = 0; i < debuffCount; i++)
                {
                    kThing.ApplyDebuff(debuffPrefab, parent.Networkowner.unitAvatar);
                }
            }
        }
    }
}
