/*
 * Adds the attack-speed entry for the charm's current level to the avatar's AttackSpeed stat while
 * enabled and takes the same entry back when disabled, swapping old for new on a level change.
 */
using UnityEngine;

public class Charm_IncreaseAttackSpeed : Charm_Basic
{
	/// <summary>
	/// Starts empty and needs one entry per level index.
	/// </summary>
	public int[] atkSpeedByLevel = new int[0];

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = atkSpeedByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = atkSpeedByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + atkSpeedByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("ATTACK_SPEED", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.AddCustomStat(ECustomStat.AttackSpeed, atkSpeedByLevel.SafeRandomAccess(CurrentLevelToIdx()));
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.AddCustomStat(ECustomStat.AttackSpeed, -atkSpeedByLevel.SafeRandomAccess(CurrentLevelToIdx()));
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// The level swap runs only when a WeaponController is present; index 0 to 1 subtracts
		// entry 0 and adds entry 1.
		if ((bool)WeaponController)
		{
			int idx = LevelToIdx(oldLevel);
			NetworkAvatar.AddCustomStat(ECustomStat.AttackSpeed, -atkSpeedByLevel.SafeRandomAccess(idx));
			int idx2 = LevelToIdx(newLevel);
			NetworkAvatar.AddCustomStat(ECustomStat.AttackSpeed, atkSpeedByLevel.SafeRandomAccess(idx2));
		}
	}

	public override bool Weaved()
	{
		return true;
	}
}
