/*
 * Raises the avatar's max HP by the entry for the current level while enabled and lowers it by the
 * same entry when disabled; a level change removes the old entry, then adds the new.
 */
using UnityEngine;

public class Charm_IncreaseHP : Charm_Basic
{
	/// <summary>
	/// Starts empty; each level index reached needs an entry, since it is indexed directly.
	/// </summary>
	public int[] addHPByLevel = new int[0];

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string addHPText;
		if (!showAllLevel)
		{
			addHPText = addHPByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			addHPText = addHPByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + addHPByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("HP", addHPText, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddMaxHp(addHPByLevel[idx], true);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddMaxHp(-addHPByLevel[idx], true);
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// E.g. entries 50 then 80 leave max HP 30 higher than before the level change.
		NetworkAvatar.AddMaxHp(-addHPByLevel[LevelToIdx(oldLevel)], true);
		NetworkAvatar.AddMaxHp(addHPByLevel[LevelToIdx(newLevel)], true);
	}

	public override bool Weaved()
	{
		return true;
	}
}
