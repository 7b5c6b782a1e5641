/*
 * Keeps the avatar's BasicAttackDamageBonus raised by the current level's entry: added on enable,
 * removed on disable, exchanged on a level change.
 */
using UnityEngine;

public class Charm_IncreaseBasicAttackDamage : Charm_Basic
{
	/// <summary>
	/// Empty by default; every level index used must exist here, since the methods below index it
	/// directly and an out-of-range index throws.
	/// </summary>
	public int[] incrementByLevel = new int[0];

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = incrementByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = incrementByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + incrementByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("BASIC_ATTACK_DAMAGE", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, incrementByLevel[idx]);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, -incrementByLevel[idx]);
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// Withdrawing the old amount before adding the new keeps exactly one entry applied; e.g. 3
		// then 5 nets +2.
		int idx = LevelToIdx(oldLevel);
		NetworkAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, -incrementByLevel[idx]);
		int idx2 = LevelToIdx(newLevel);
		NetworkAvatar.AddCustomStat(ECustomStat.BasicAttackDamageBonus, incrementByLevel[idx2]);
	}

	public override bool Weaved()
	{
		return true;
	}
}
