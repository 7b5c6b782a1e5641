/*
 * Adds the current level's entry to the avatar's MPRegen stat while enabled, subtracts it when
 * disabled, and exchanges old for new entries on a level change.
 */
using UnityEngine;

public class Charm_IncreaseMPRegen : Charm_Basic
{
	/// <summary>
	/// Starts empty; direct indexing below needs an entry for each level index used.
	/// </summary>
	public int[] addMPRegenByLevel = new int[0];

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = addMPRegenByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = addMPRegenByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + addMPRegenByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("MPREGEN", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddCustomStat(ECustomStat.MPRegen, addMPRegenByLevel[idx]);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		// Subtracts the entry for the level at this moment, which matches what was added as long
		// as level changes went through OnUpdatedLevel.
		int idx = CurrentLevelToIdx();
		NetworkAvatar.AddCustomStat(ECustomStat.MPRegen, -addMPRegenByLevel[idx]);
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// E.g. entries 2 then 5 raise MPRegen by a net 3.
		int idx = LevelToIdx(oldLevel);
		NetworkAvatar.AddCustomStat(ECustomStat.MPRegen, -addMPRegenByLevel[idx]);
		int idx2 = LevelToIdx(newLevel);
		NetworkAvatar.AddCustomStat(ECustomStat.MPRegen, addMPRegenByLevel[idx2]);
	}

	public override bool Weaved()
	{
		return true;
	}
}
