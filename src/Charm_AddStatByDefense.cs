/*
 * Turns the avatar's DamageReduction custom stat into equal Fire, Ice and Lightning damage
 * bonuses: each full 10 points gives the current level's addByLevel. The bonus is added on enable
 * and removed on disable. It is also rechecked every second in OnUpdate and rebuilt when the charm
 * is refreshed. The added and addedValue fields record exactly what was granted, so removal takes
 * back that amount.
 */
using System;
using UnityEngine;

public class Charm_AddStatByDefense : Charm_StatusInstance
{
    public int[] addByLevel = new[] { 1, 1, 2 };
    private bool added;
    private int addedValue;

    private int valueForFlag;
    private Timer refreshTimer = new Timer(1f);

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string valueString;

        if (!showAllLevel)
            valueString = addByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        else
            valueString = $"{addByLevel.SafeRandomAccess(0).ToString("+0;-#")}→{addByLevel.SafeRandomAccess(maxLevel)}";
        
        return new Loc.KeywordValue[]
        {
            new(Loc.Key.VALUE, valueString, GetPositiveColor(virtualLevelOffset))
        };
    }
    
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        
        var amount = NetworkAvatar.GetCustomStat(ECustomStat.DamageReduction);
        AddStat(amount);
    }
    
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        
        RemoveStat();
    }
    
    protected override void OnUpdate()
    {
        base.OnUpdate();

        if (NetworkAvatar.IsDead || !IsEffectEnabled)
            return;
        
        if (refreshTimer.Update(Time.deltaTime))
        {
            var amount = NetworkAvatar.GetCustomStat(ECustomStat.DamageReduction);
            if (valueForFlag != amount)
            {
                RemoveStat();
                AddStat(amount);
            }
        }
    }

    public override void OnCharmEffectRefreshed()
    {
        base.OnCharmEffectRefreshed();

        try
        {
            RemoveStat();
            
            if (IsEffectEnabled)
            {
                var amount = NetworkAvatar.GetCustomStat(ECustomStat.DamageReduction);
                AddStat(amount);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Error in UpdateCustomStat: " + ex.Message);
        }
    }

    private void AddStat(int defense)
    {
        // A bonus already in place is left alone; RemoveStat must run first to change it.
        if (added)
            return;

        valueForFlag = defense;
        added = true;
        // Example: a defense of 37 gives floor(3.7) = 3, and at a level entry of 2 each element
        // gains 6.
        addedValue = addByLevel.SafeRandomAccess(CurrentLevelToIdx()) * Mathf.FloorToInt(defense / 10f);
        Debug.Log("AddStat: " + addedValue);
        NetworkAvatar.AddCustomStat(ECustomStat.FireDamage, addedValue);
        NetworkAvatar.AddCustomStat(ECustomStat.IceDamage, addedValue);
        NetworkAvatar.AddCustomStat(ECustomStat.LightningDamage, addedValue);
    }

    private void RemoveStat()
    {
        if (added)
        {
            // The stored addedValue is subtracted rather than a recomputed one, so a level change
            // in between cannot leave a remainder.
            NetworkAvatar.AddCustomStat(ECustomStat.FireDamage, -addedValue);
            NetworkAvatar.AddCustomStat(ECustomStat.IceDamage, -addedValue);
            NetworkAvatar.AddCustomStat(ECustomStat.LightningDamage, -addedValue);
            added = false;
            addedValue = 0;
            valueForFlag = 0;
        }
    }
}
