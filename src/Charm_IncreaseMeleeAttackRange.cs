/*
 * Extends the avatar's WeaponRange stat by the current level's entry while enabled, removes it
 * when disabled, and swaps old for new entries on a level change.
 */
using UnityEngine;

public class Charm_IncreaseMeleeAttackRange : Charm_Basic
{
	/// <summary>
	/// Empty by default; each level index reached needs an entry, as it is indexed directly.
	/// </summary>
	public int[] rangeByLevel = new int[0];

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = rangeByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = rangeByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + rangeByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("RANGE", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddCustomStat(ECustomStat.WeaponRange, rangeByLevel[idx]);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddCustomStat(ECustomStat.WeaponRange, -rangeByLevel[idx]);
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// Removing the old entry before adding the new keeps one level's range applied; e.g. 1
		// then 3 nets +2.
		int idx = LevelToIdx(oldLevel);
		NetworkAvatar.AddCustomStat(ECustomStat.WeaponRange, -rangeByLevel[idx]);
		int idx2 = LevelToIdx(newLevel);
		NetworkAvatar.AddCustomStat(ECustomStat.WeaponRange, rangeByLevel[idx2]);
	}

	public override bool Weaved()
	{
		return true;
	}
}
