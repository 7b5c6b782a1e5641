/*
 * Adds the gold-drop entry for the current level to the avatar's MoneyDrop stat while enabled,
 * removes it when disabled, and swaps old for new entries on every level change.
 */
using UnityEngine;

public class Charm_IncreaseGoldDropRate : Charm_Basic
{
	public int[] goldDropBonusByLevel = new int[4] { 20, 30, 40, 50 };

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			// Single-level text is signed, e.g. index 1 gives "+30".
			value = goldDropBonusByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = goldDropBonusByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + goldDropBonusByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("RATE", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.AddCustomStat(ECustomStat.MoneyDrop, goldDropBonusByLevel.SafeRandomAccess(CurrentLevelToIdx()));
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.AddCustomStat(ECustomStat.MoneyDrop, -goldDropBonusByLevel.SafeRandomAccess(CurrentLevelToIdx()));
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// Going from index 0 to 3 subtracts 20 and adds 50, a net +30 to MoneyDrop.
		NetworkAvatar.AddCustomStat(ECustomStat.MoneyDrop, -goldDropBonusByLevel.SafeRandomAccess(LevelToIdx(oldLevel)));
		NetworkAvatar.AddCustomStat(ECustomStat.MoneyDrop, goldDropBonusByLevel.SafeRandomAccess(LevelToIdx(newLevel)));
	}

	public override bool Weaved()
	{
		return true;
	}
}
