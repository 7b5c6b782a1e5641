/*
 * Adds a level-based critical damage bonus to the owner's stats while the effect is enabled and
 * removes it on disable. On a level change it swaps the old amount for the new one, so the running
 * total stays balanced.
 */
using Mirror;
using UnityEngine;

public class Charm_WarmStone : Charm_Basic
{
    public int[] criticalDamageByLevel = { 5, 10, 15, 20 };

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        // Indexes the array directly, so the current level index must fall within its four
        // entries.
        NetworkAvatar.AddCustomStat(ECustomStat.CriticalDamageBonus, criticalDamageByLevel[CurrentLevelToIdx()]);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.AddCustomStat(ECustomStat.CriticalDamageBonus, -criticalDamageByLevel[CurrentLevelToIdx()]);
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
        // Removes the old level's amount before adding the new one; if the old level maps to index
        // 1 and the new one to index 2, this subtracts 10 and adds 15, a net +5.
        NetworkAvatar.AddCustomStat(ECustomStat.CriticalDamageBonus, -criticalDamageByLevel[LevelToIdx(oldLevel)]);
        NetworkAvatar.AddCustomStat(ECustomStat.CriticalDamageBonus, criticalDamageByLevel[LevelToIdx(newLevel)]);
    }

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string statusStr;
        if (!showAllLevel)
            statusStr = criticalDamageByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        else
            statusStr = criticalDamageByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + criticalDamageByLevel.SafeRandomAccess(maxLevel).ToString();

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("CRITICAL_DAMAGE", statusStr, GetPositiveColor(virtualLevelOffset))
        };
    }
}
