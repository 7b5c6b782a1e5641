/*
 * Raises target stats in proportion to another custom stat of the avatar. For each full
 * perBaseStatByLevel units of the base stat, every target stat gains its addByLevel amount for the
 * current level. The StatusInstances that carry the bonus are created when the effect is enabled.
 * Paired RemoveStat and AddStat calls reapply the bonus when the base value changes, checked once
 * a second in OnUpdate, and whenever the charm is refreshed. valueForFlag holds the base value
 * last applied, so an unchanged value causes no rework.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Charm_AddStatByAnotherStat : Charm_StatusInstance
{
    [Serializable]
    public struct TargetStat
    {
        public string statID;
        public int[] addByLevel;
    }

    public string baseStatNameUnsafe = "EVASION";
    public string baseStatID = "EVASION";
    public int[] perBaseStatByLevel = new[] { 500, 400, 300, 200, 100 };
    public TargetStat[] targetStats = new TargetStat[0];

    private int valueForFlag;
    private Timer refreshTimer = new Timer(1f);
    private StatusInstance[] statusInstances;
    private bool[] added;
    private int[] addedValues;

    private void Awake()
    {
        // All three per-target arrays are sized from targetStats here, so their indexes stay in
        // step with it.
        added = new bool[targetStats.Length];
        addedValues = new int[targetStats.Length];
        statusInstances = new StatusInstance[targetStats.Length];
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        var list = new List<Loc.KeywordValue>();
        // The tooltip's base stat entity uses the level's divisor as its value, which shows how
        // much base stat buys one step.
        var baseStats = StatusDatabase.CreateStatusEntity(baseStatID, perBaseStatByLevel.SafeRandomAccess(LevelToIdx(level)));
        if (baseStats != null)
        {
            list.Add(new Loc.KeywordValue(Loc.Key.BASE_STAT, baseStats.ToNameString()));
            list.Add(new Loc.KeywordValue(Loc.Key.BASE_PER, baseStats.ValueToString(false, false), GetPositiveColor(virtualLevelOffset)));
        }

        for (var i = 0; i < targetStats.Length; i++)
        {
            var statusInstance = StatusDatabase.CreateStatusEntity(targetStats[i].statID, targetStats[i].addByLevel.SafeRandomAccess(LevelToIdx(level)));
            if (statusInstance == null)
                continue;
                
            // Keys are offset by the target index, and a target whose entity is null is skipped,
            // leaving a gap in the numbering.
            list.Add(new Loc.KeywordValue(Loc.Key.STAT + i, statusInstance.ToNameString()));
            list.Add(new Loc.KeywordValue(Loc.Key.VAL + i, statusInstance.ValueToString(false, false)));
        }
        
        return list.ToArray();
    }
    
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        
        for (var i = 0; i < targetStats.Length; i++)
        {
            // Fresh instances bound to the avatar are created on each enable; AddStat below
            // depends on them existing.
            statusInstances[i] = StatusDatabase.CreateStatusEntity(targetStats[i].statID);
            statusInstances[i].SetTarget(NetworkAvatar);
        }
        
        var amount = NetworkAvatar.GetCustomStatUnsafe(baseStatNameUnsafe);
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
            var amount = NetworkAvatar.GetCustomStatUnsafe(baseStatNameUnsafe);
            // The bonus is rebuilt only when the base stat differs from the value last applied.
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

        // A failure during the rebuild is logged rather than thrown, so it does not stop the
        // refresh.
        try
        {
            RemoveStat();
            
            if (IsEffectEnabled)
            {
                var amount = NetworkAvatar.GetCustomStatUnsafe(baseStatNameUnsafe);
                AddStat(amount);
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Error in UpdateCustomStat: " + ex.Message);
        }
    }

    private void AddStat(int baseStat)
    {
        valueForFlag = baseStat;
        var level = CurrentLevelToIdx();

        for (var i = 0; i < targetStats.Length; i++)
        {
            // The added flag stops a target from being applied twice without a RemoveStat in
            // between.
            if (added[i])
                continue;
                
            added[i] = true;
            var amountPerValue = perBaseStatByLevel.SafeRandomAccess(level);
            // Example: a base stat of 1250 with a divisor of 500 gives floor(2.5) = 2, and an
            // addByLevel of 3 then adds 6.
            var timesAmount = Mathf.FloorToInt((float)baseStat / amountPerValue);
            addedValues[i] = targetStats[i].addByLevel.SafeRandomAccess(level) * timesAmount;
            statusInstances[i].SetValue(addedValues[i]);
            statusInstances[i].ApplyStatus();
        }
    }

    private void RemoveStat()
    {
        for (var i = 0; i < targetStats.Length; i++)
        {
            if (!added[i])
                continue;
            
            // The status is removed before its value is zeroed and its flag cleared, so the next
            // AddStat starts from a clean state.
            statusInstances[i].RemoveStatus();
            statusInstances[i].SetValue(0);
            added[i] = false;
            addedValues[i] = 0;
        }
        
        valueForFlag = 0;
    }
}
