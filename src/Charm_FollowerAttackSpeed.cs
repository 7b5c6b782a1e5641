/*
 * Gives each of the owner's followers a level-scaled attack-speed bonus while the effect is
 * enabled, and later takes back exactly what was given. Every grant goes through AddCustomStat and
 * is recorded per unit in a history list, so removal subtracts the recorded amount. Enabling
 * applies the bonus to the current followers and subscribes to the server-side follower added and
 * removed events. Disabling takes every recorded bonus back and then unsubscribes. A level change
 * clears all bonuses and reapplies them at the new value.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Charm_FollowerAttackSpeed : Charm_StatusInstance
{
    /// <summary>
    /// Percent added per level index, read with Clamp access; for example, index 2 gives 60.
    /// </summary>
    public int[] attackSpeedPercentByLevel = { 20, 40, 60, 80, 100 };
    public GameObject fxPrefab;
    
    /// <summary>
    /// Each unit appears here at most once, because AddUnit returns early for a unit it already
    /// holds.
    /// </summary>
    private List<ApplyHistory> attackSpeedAdded = new List<ApplyHistory>();

    private class ApplyHistory
    {
        public UnitAvatar Unit { get; }
        public int AttackSpeedPercent { get; }

        public ApplyHistory(UnitAvatar unit, int attackSpeedPercent)
        {
            Unit = unit;
            AttackSpeedPercent = attackSpeedPercent;
        }
    }
    
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string str;
        
        if (!showAllLevel)
        {
            // The format puts a sign on positive values, so 20 shows as "+20"; in the all-levels
            // branch only the first value is signed, giving "+20→100%".
            str = attackSpeedPercentByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString("+0.#;-#.#");
        }
        else
        {
            str = attackSpeedPercentByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("+0.#;-#.#") + "→" +
                  attackSpeedPercentByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString("0.#");
        }
        

        return new[]
        {
            new Loc.KeywordValue("ATTACK_SPEED", $"{str}%", GetPositiveColor(virtualLevelOffset)),
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        // Followers that already exist never raise the added event, so they are handled here
        // before subscribing.
        foreach (var follower in NetworkAvatar.Followers)
        {
            AddUnit(follower);
        }
        NetworkAvatar.OnFollowerAddedServerside += OnFollowerAdded;
        NetworkAvatar.OnFollowerRemovedServerside += OnFollowerRemoved;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        Clear();
        NetworkAvatar.OnFollowerAddedServerside -= OnFollowerAdded;
        NetworkAvatar.OnFollowerRemovedServerside -= OnFollowerRemoved;
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
        // Clear must come first, because AddUnit skips units already in the history, and without
        // it every follower would keep the old level's amount.
        Clear();
        foreach (var follower in NetworkAvatar.Followers)
        {
            AddUnit(follower);
        }
    }

    void OnFollowerAdded(UnitAvatar follower)
    {
        AddUnit(follower);
    }
    
    void OnFollowerRemoved(UnitAvatar follower)
    {
        RemoveUnit(follower);
    }

    private void AddUnit(UnitAvatar unit)
    {
        foreach (var history in attackSpeedAdded)
        {
            if (history.Unit == unit)
            {
                return;
            }
        }
        
        // The effect plays only for units that actually get a new bonus, since duplicates returned
        // above.
        SpriteFx.Pool.Spawn(fxPrefab, unit.transform.position).SetBodyYPos(unit.TopdownActor.CenterYPos);

        // The amount is read at the current level and stored with the unit, so a later level
        // change cannot make removal subtract a different value.
        var attackSpeedPercent = attackSpeedPercentByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
        
        unit.AddCustomStat(ECustomStat.AttackSpeed, attackSpeedPercent);
        
        attackSpeedAdded.Add(new ApplyHistory(unit, attackSpeedPercent));
        
    }

    private void RemoveUnit(UnitAvatar unit)
    {
        ApplyHistory removeTarget = null;
        foreach (var history in attackSpeedAdded)
        {
            if (history.Unit == unit)
            {
                removeTarget = history;
                break;
            }
        }

        if (removeTarget == null)
        {
            return;
        }

        // Subtracting the recorded amount returns the unit's stat to what it was before this charm
        // touched it.
        unit.AddCustomStat(ECustomStat.AttackSpeed, -removeTarget.AttackSpeedPercent);
        attackSpeedAdded.Remove(removeTarget);
    }

    public void Clear()
    {
        foreach (var history in attackSpeedAdded)
        {
            history.Unit.AddCustomStat(ECustomStat.AttackSpeed, -history.AttackSpeedPercent);
        }
        
        attackSpeedAdded.Clear();
    }
    
    
    public override bool Weaved() => true;
}
