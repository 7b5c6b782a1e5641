/*
 * Shows a per-level movement speed bonus as a signed percentage. The overrides here only defer to
 * Charm_Basic, and this class reads speedByLevel only to build that text.
 */
using UnityEngine;

public class Charm_Lightning_Faster : Charm_Basic
{
    public float[] speedByLevel = new float[] { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f };

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string text;
        if (!showAllLevel)
        {
            // Fractions become percent text. The 0.2 at index 1 gives 20, which the format prints
            // as "+20"; a negative value would print with a minus sign.
            text = (speedByLevel.SafeRandomAccess(LevelToIdx(level)) * 100f).ToString("+0.#;-#.#");
        }
        else
        {
            text = (speedByLevel.SafeRandomAccess(0) * 100f).ToString("+0.#;-#.#") + "→" + (speedByLevel.SafeRandomAccess(maxLevel) * 100f).ToString();
        }
        return new Loc.KeywordValue[1]
        {
            new Loc.KeywordValue("SPEED", text, Charm_Basic.GetPositiveColor(virtualLevelOffset))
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
