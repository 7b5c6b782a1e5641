using UnityEngine;

/// <summary>
/// Tooltip for a level-based range bonus; the overrides below only forward to the base class.
/// </summary>
public class Charm_Lightning_Range : Charm_StatusInstance
{
    public float[] rangeByLevel = new float[] { 1f, 2f, 3f };

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string text;
        if (!showAllLevel)
        {
            text = rangeByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0.#;-#.#");
        }
        else
        {
            // The max-level value uses "0.#" without a plus sign, e.g. "+1→3".
            text = rangeByLevel.SafeRandomAccess(0).ToString("+0.#;-#.#") + "→" + rangeByLevel.SafeRandomAccess(maxLevel).ToString("0.#");
        }
        return new Loc.KeywordValue[1]
        {
            new Loc.KeywordValue("RANGE", text, Charm_Basic.GetPositiveColor(virtualLevelOffset))
        };
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
    }
}
