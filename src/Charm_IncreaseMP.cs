/*
 * Raises the avatar's max MP by the current level's entry while enabled, removes it when disabled,
 * and exchanges the old entry for the new one on each level change.
 */
using UnityEngine;

public class Charm_IncreaseMP : Charm_Basic
{
	/// <summary>
	/// Empty by default; the direct indexing below needs an entry for every level index used.
	/// </summary>
	public int[] addMPByLevel = new int[0];

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = addMPByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = addMPByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + addMPByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("MP", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddMaxMp(addMPByLevel[idx]);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddMaxMp(-addMPByLevel[idx]);
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// Withdraw-then-add keeps exactly one level's amount applied; e.g. 10 then 25 nets +15.
		int idx = LevelToIdx(oldLevel);
		NetworkAvatar.AddMaxMp(-addMPByLevel[idx]);
		int idx2 = LevelToIdx(newLevel);
		NetworkAvatar.AddMaxMp(addMPByLevel[idx2]);
	}

	public override bool Weaved()
	{
		return true;
	}
}
