/*
 * Gives the avatar an AP bonus by charm level: it is added on enable, removed on disable and
 * swapped on a level change.
 */
using UnityEngine;

public class Charm_IncreaseAP : Charm_Basic
{
    /// <summary>
    /// AP bonus for each level index.
    /// </summary>
    public int[] apBonusByLevel = { 5, 14, 20 };
    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string ap;
        if (!showAllLevel)
        {
            // The format '+0;-#' prints a sign: 5 shows '+5', -5 shows '-5' and 0 shows '+0'.
            ap = apBonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
        }
        else
        {
            // Range text: the first entry, an arrow, then the entry at maxLevel without the sign
            // format.
            ap = apBonusByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + apBonusByLevel.SafeRandomAccess(maxLevel).ToString();
        }

        return new[] { new Loc.KeywordValue("AP", ap, GetPositiveColor(virtualLevelOffset))};
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        int idx = CurrentLevelToIdx();
        NetworkAvatar.AddCustomStat(ECustomStat.AP, apBonusByLevel[idx]);
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        int idx = CurrentLevelToIdx();
        // Subtracts the current level's bonus; OnUpdatedLevel keeps the applied amount equal to
        // that bonus.
        NetworkAvatar.AddCustomStat(ECustomStat.AP, -apBonusByLevel[idx]);
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);

        {
            // Takes the old bonus out and puts the new one in, so index 0 to 1 adds 9 AP overall.
            var oldIndex = LevelToIdx(oldLevel);
            NetworkAvatar.AddCustomStat(ECustomStat.AP, -apBonusByLevel[oldIndex]);
        }

        {
            var newIndex = LevelToIdx(newLevel);
            NetworkAvatar.AddCustomStat(ECustomStat.AP, apBonusByLevel[newIndex]);
        }
    }
}
