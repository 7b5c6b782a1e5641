/*
 * Turns each frostbite debuff the owner applies into an application of the frost-touch buff on the
 * owner, and keeps that buff's maximum stack in step with the charm level. The debuff subscription
 * is made on connect, so the handler checks IsEffectEnabled itself. Enabling, a level change and
 * every new application set the maximum stack from stackByLevel, while disabling sets it back to
 * the first entry.
 */
using Mirror;
using UnityEngine;

public class Charm_FrozenMemory : Charm_Basic
{
    public CharacterDebuff frostbiteDebuffPrefab;
    public CharacterBuff frostTouchBuffPrefab;
    /// <summary>
    /// Maximum frost-touch stacks per level index; for example, index 3 gives 20.
    /// </summary>
    public int[] stackByLevel = { 5, 10, 15, 20 };
    
    
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string str;
        
        if (!showAllLevel)
        {
            str = stackByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        else
        {
            str = stackByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString() + "→" +
                  stackByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        

        return new[]
        {
            new Loc.KeywordValue("TIME", frostTouchBuffPrefab.defaultDuration.ToString()),
            new Loc.KeywordValue("STACK", str, GetPositiveColor(virtualLevelOffset)),
        };
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);
        NetworkAvatar.OnAddedDebuffOnTarget += OnAddedDebuffOnTarget;
    }

    protected override void OnDisconnected()
    {
        base.OnDisconnected();
        NetworkAvatar.OnAddedDebuffOnTarget -= OnAddedDebuffOnTarget;
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        var instance = NetworkAvatar.GetBuffInstanceByPrefab(frostTouchBuffPrefab);
        if (instance != null)
        {
            // Only the FrostTouch buff type has SetMaxStack; any other buff instance is left
            // unchanged.
            if (instance is CharacterBuff_StatusInstance_FrostTouch frostTouch)
            {
                frostTouch.SetMaxStack(stackByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp));
            }
        }
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        var instance = NetworkAvatar.GetBuffInstanceByPrefab(frostTouchBuffPrefab);
        if (instance != null)
        {
            if (instance is CharacterBuff_StatusInstance_FrostTouch frostTouch)
            {
                // This reads index 0 directly rather than through Clamp, so the array needs at
                // least one entry; with the defaults the cap returns to 5.
                frostTouch.SetMaxStack(stackByLevel[0]);
            }
        }
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
        var instance = NetworkAvatar.GetBuffInstanceByPrefab(frostTouchBuffPrefab);
        if (instance != null)
        {
            if (instance is CharacterBuff_StatusInstance_FrostTouch frostTouch)
            {
                // This uses newLevel because the level being applied is passed in here.
                frostTouch.SetMaxStack(stackByLevel.SafeRandomAccess(LevelToIdx(newLevel), ArrayExtensions.ERandomAccessType.Clamp));
            }
        }
    }

    private void OnAddedDebuffOnTarget(CharacterDebuff debuff, string id)
    {
        if (NetworkAvatar.IsDead)
            return;
        if (!IsEffectEnabled)
            return;

        // With no prefab assigned, only a debuff carrying this literal ID would match.
        var id_frostbite = "UNKNOWNDEBUFF";
        if (frostbiteDebuffPrefab != null)
        {
            id_frostbite = frostbiteDebuffPrefab.ID;
        }
        
        if (debuff && debuff.CompareID(id_frostbite))
        {
            // The cap is set again after every application, so a newly created buff instance also
            // gets the current level's stack limit.
            var instance =  NetworkAvatar.ApplyBuff<CharacterBuff>(frostTouchBuffPrefab);
            if (instance != null)
            {
                if (instance is CharacterBuff_StatusInstance_FrostTouch frostTouch)
                {
                    frostTouch.SetMaxStack(stackByLevel.SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp));
                }
            }
        }
    }
    
    public override bool Weaved() => true;
}
