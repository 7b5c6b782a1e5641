/*
 * Raises the avatar's invincibleTime by a per-level number of seconds while the charm is enabled,
 * and subtracts it again on disable. When the level changes, OnUpdatedLevel swaps the old level's
 * amount for the new one so the total stays balanced.
 */
using UnityEngine;

public class Charm_HitInvincible : Charm_Basic
{
    public float[] addTimeByLevel = new float[] { 0.3f, 0.8f, 1.5f };

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string valueFormat;
        if (!showAllLevel)
            valueFormat = addTimeByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0.#;-#.#");
        else
            valueFormat = addTimeByLevel.SafeRandomAccess(0).ToString("+0.#;-#.#") + "→" + addTimeByLevel.SafeRandomAccess(maxLevel).ToString();
        return new Loc.KeywordValue[]
        {
                new Loc.KeywordValue("TIME", valueFormat,GetPositiveColor(virtualLevelOffset)),
        };
    }
    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();
        NetworkAvatar.invincibleTime += addTimeByLevel.SafeRandomAccess(CurrentLevelToIdx());
    }
    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();
        NetworkAvatar.invincibleTime -= addTimeByLevel.SafeRandomAccess(CurrentLevelToIdx());
    }

    protected override void OnUpdatedLevel(int oldLevel, int newLevel)
    {
        base.OnUpdatedLevel(oldLevel, newLevel);
        NetworkAvatar.invincibleTime -= addTimeByLevel.SafeRandomAccess(LevelToIdx(oldLevel));
        // Going from 0.3 s to 0.8 s gives a net change of +0.5 s, so a later disable subtracts the
        // right amount for the current level.
        NetworkAvatar.invincibleTime += addTimeByLevel.SafeRandomAccess(LevelToIdx(newLevel));
    }
}
