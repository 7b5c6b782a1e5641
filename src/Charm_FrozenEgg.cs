/*
 * While enabled, adds a level-scaled flat amount to the critical chance of ice-elemental damage
 * before it is processed. This covers both the owner's own attacks and, through the _AsLeader
 * event, attacks linked to the owner as leader. Both handlers feed the same method, and the
 * follower argument is not used.
 */
using UnityEngine;

public class Charm_FrozenEgg : Charm_StatusInstance
{
    public int[] criticalChanceByLevel = { 5, 10, 15, 20 };

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string str;
        
        if (!showAllLevel)
        {
            // "+0;-#" shows index 2 as "+15"; no % is added here, and the all-levels text reads
            // "+5→20".
            str = criticalChanceByLevel.SafeRandomAccess(LevelToIdx(level), ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#");
        }
        else
        {
            str = criticalChanceByLevel.SafeRandomAccess(0, ArrayExtensions.ERandomAccessType.Clamp).ToString("+0;-#") + "→" +
                  criticalChanceByLevel.SafeRandomAccess(maxLevel, ArrayExtensions.ERandomAccessType.Clamp).ToString();
        }
        

        return new[]
        {
            new Loc.KeywordValue("CHANCE", str , GetPositiveColor(virtualLevelOffset)),
            
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.OnAttackUnitBeforeOperation += OnAttackTarget;
        NetworkAvatar.OnAttackUnitBeforeOperation_AsLeader += OnAttackTarget_AsLeader;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.OnAttackUnitBeforeOperation -= OnAttackTarget;
        NetworkAvatar.OnAttackUnitBeforeOperation_AsLeader -= OnAttackTarget_AsLeader;
    }

    private void OnAttackTarget(UnitAvatar target, DamageInstance damage)
    {
        ApplyCriticalChance(damage);
    }
    
    private void OnAttackTarget_AsLeader(UnitAvatar follower, UnitAvatar target, DamageInstance damage)
    {
        ApplyCriticalChance(damage);
    }
    
    
    private void ApplyCriticalChance(DamageInstance damage)
    {
        if (NetworkAvatar.IsDead)
            return;
        
        // Damage that is not ice passes through unchanged.
        if (damage.IsSameElementalType(EDamageElementalType.Ice))
        {
            // The value is added straight to the percent, so 10 here raises the chance by 10
            // points.
            damage.criticalChancePercent += criticalChanceByLevel
                .SafeRandomAccess(CurrentLevelToIdx(), ArrayExtensions.ERandomAccessType.Clamp);
        }
    }
    

    public override bool Weaved() => true;
}
