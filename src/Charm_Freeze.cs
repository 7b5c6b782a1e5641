/*
 * Watches the debuffs the owner places on targets, and when one of them is this owner's own
 * frostbite on a living target, adds a stack with a level-scaled percent chance. The handler is
 * subscribed only while the effect is enabled, and it also checks that the owner is alive and the
 * effect still enabled before acting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class Charm_Freeze : Charm_StatusInstance
{
    public int[] freezePercents = { 10, 22, 35, 50, 70 };
    
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string str;
        
        if (!showAllLevel)
        {
            str = freezePercents.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        else
        {
            str = freezePercents.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString() + "→" +
                  freezePercents.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        

        return new[]
        {
            new Loc.KeywordValue("PERCENT", $"{str}%", GetPositiveColor(virtualLevelOffset)),
        };
    }
    
    
    
    
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnAddedDebuffOnTarget += HandleAddedDebuffOnTarget;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnAddedDebuffOnTarget -= HandleAddedDebuffOnTarget;
    }
    
    private void HandleAddedDebuffOnTarget(CharacterDebuff debuff, string id)
    {
        if (NetworkAvatar.IsDead) 
            return;
        if (!IsEffectEnabled)
            return;
        

        if (debuff && debuff.CompareID("FROSTBITE"))
        {
            // Only frostbite applied by this avatar, on a target that is still alive, can gain a
            // stack.
            if (debuff && debuff.NetworkTarget && !debuff.NetworkTarget.IsDead && debuff.NetworkAttacker && debuff.NetworkAttacker == NetworkAvatar)
            {
                // A timer ratio that has reached 1 is treated as a frostbite that has already
                // ended, and it is left alone.
                if (debuff.BuffTimerRatio < 1f)
                {
                    // The roll is a float from 0 to 100, so at index 2 (35) a stack is added about
                    // 35% of the time.
                    if (UnityEngine.Random.Range(0f, 100f) < freezePercents.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp))
                    {
                        Debug.Log("Add Stack");
                        debuff.AddStack();
                    }
                }
                else
                {
                    Debug.Log("This is Ended Frostbite. ignore buff.");
                }
            }
        }
    }
    
    public override bool Weaved() => true;
}
