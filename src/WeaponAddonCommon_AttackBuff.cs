/*
 * While enabled, gives the add-on's owner a chance on every direct attack to apply buffPrefab to
 * its own unitAvatar, not to the unit it hit. The handler is added to and removed from the owner's
 * OnAttackUnit event in the enable and disable hooks.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAddonCommon_AttackBuff : WeaponAddon
{
    public CharacterBuff buffPrefab;
    public float buffPercent = 100f;
    public string buffName = "";

    public bool hudFlashWhenBuffed = true;

    public override Loc.KeywordValue[] BuildKeywords()
    {
        List<Loc.KeywordValue> keywordValues = new List<Loc.KeywordValue>(base.BuildKeywords());

        // buffPercent is printed with float formatting, so 100 shows as "100".
        keywordValues.AddRange(new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("PERCENT", buffPercent.ToString()),
            new Loc.KeywordValue("BUFF", $"<tag={buffName}>")
        });

        return keywordValues.ToArray();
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
        if (parent.Networkowner.unitAvatar 
            && instance.fromType == EDamageFromType.DirectAttack &&
            Random.Range(0, 100f) <= buffPercent)
        {
            parent.Networkowner.unitAvatar.ApplyBuff(buffPrefab, 1, null, hudFlashWhenBuffed);
        }
    }
}
