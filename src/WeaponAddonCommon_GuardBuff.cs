/*
 * Gives the owner a buff, with a percent chance, each time it guards successfully; perfect and
 * ordinary guards count alike. The handler is subscribed to the guard event on enable and removed
 * on disable. The keyword list adds the chance and a tag for the buff name.
 */
using System.Collections.Generic;
using UnityEngine;

public class WeaponAddonCommon_GuardBuff : WeaponAddon
{
    public CharacterBuff buffPrefab;
    public float buffPercent = 100;
    public string buffName = "";
    public bool hudFlashWhenBuffed = true;

    public override Loc.KeywordValue[] BuildKeywords()
    {
        var keywords = new List<Loc.KeywordValue>(base.BuildKeywords());
        keywords.Add(new Loc.KeywordValue("PERCENT", buffPercent.ToString()));
        keywords.Add(new Loc.KeywordValue("BUFF", "<tag=" + buffName + ">"));
        return keywords.ToArray();
    }

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();
        parent.Networkowner.unitAvatar.OnGuardSucceeded += InflictDebuff;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();
        parent.Networkowner.unitAvatar.OnGuardSucceeded -= InflictDebuff;
    }

    private void InflictDebuff(DamageInstance instance, bool isPerfectGuard)
    {
        // The roll runs only while the owner's avatar exists, and 100 always passes because the
        // end of the range is included.
        if (parent.Networkowner.unitAvatar && Random.Range(0f, 100f) <= buffPercent)
        {
            parent.Networkowner.unitAvatar.ApplyBuff(buffPrefab, hudFlash: hudFlashWhenBuffed);
        }
    }
}
