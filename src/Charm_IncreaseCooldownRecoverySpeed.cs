/*
 * Raises the CooldownRecoverySpeed stat by the entry for the charm's current level while the
 * effect is enabled. OnConnected caches the avatar's SkillController, and a level change replaces
 * the old entry with the new one only when that component exists.
 */
using Mirror;
using UnityEngine;

public class Charm_IncreaseCooldownRecoverySpeed : Charm_Basic
{
	/// <summary>
	/// Percent per level index; the plain indexing below throws for an index outside these four
	/// entries.
	/// </summary>
	public int[] cooldownSpeedByLevel = new int[4] { 5, 10, 15, 20 };

	private SkillController skillController;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = cooldownSpeedByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			value = cooldownSpeedByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + cooldownSpeedByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("COOLDOWN_RECOVERY_SPEED", value, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnConnected(int instanceID)
	{
		base.OnConnected(instanceID);
		skillController = base.NetworkAvatar.GetComponent<SkillController>();
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.AddCustomStat(ECustomStat.CooldownRecoverySpeed, cooldownSpeedByLevel[CurrentLevelToIdx()]);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.AddCustomStat(ECustomStat.CooldownRecoverySpeed, -cooldownSpeedByLevel[CurrentLevelToIdx()]);
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// E.g. level index 1 to 2 removes 10 and adds 15, a net +5.
		if ((bool)skillController)
		{
			NetworkAvatar.AddCustomStat(ECustomStat.CooldownRecoverySpeed, -cooldownSpeedByLevel[LevelToIdx(oldLevel)]);
			NetworkAvatar.AddCustomStat(ECustomStat.CooldownRecoverySpeed, cooldownSpeedByLevel[LevelToIdx(newLevel)]);
		}
	}

	public override bool Weaved()
	{
		return true;
	}
}
