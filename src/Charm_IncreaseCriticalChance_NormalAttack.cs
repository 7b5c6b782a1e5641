/*
 * Hooks the avatar's pre-damage attack event while enabled and raises the critical chance of its
 * direct attacks by the percent for the current level.
 */
using UnityEngine;

public class Charm_IncreaseCriticalChance_NormalAttack : Charm_Basic
{
	public float[] criticalBonusPercentByLevel = new float[5] { 2f, 4f, 8f, 14f, 20f };

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string text;
		if (!showAllLevel)
		{
			// The "+0" format rounds to whole numbers, so an entry of 2.4 would show as +2.
			text = criticalBonusPercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("+0;-#");
		}
		else
		{
			text = criticalBonusPercentByLevel.SafeRandomAccess(0).ToString("+0;-#") + "→" + criticalBonusPercentByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("CRITICAL", text, Charm_Basic.GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnAttackUnitBeforeOperation += OnAttackTarget;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnAttackUnitBeforeOperation -= OnAttackTarget;
	}

	private void OnAttackTarget(UnitAvatar target, DamageInstance damage)
	{
		// Skipped once the attacker is dead or the damage is not a direct attack; at level index 2
		// the chance grows by 8 points.
		if (!NetworkAvatar.IsDead && damage.fromType == EDamageFromType.DirectAttack)
		{
			int idx = CurrentLevelToIdx();
			damage.criticalChancePercent += criticalBonusPercentByLevel[idx];
		}
	}

	public override bool Weaved()
	{
		return true;
	}
}
