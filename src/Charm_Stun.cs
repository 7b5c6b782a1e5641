/*
 * Gives the owner a chance to stun the units they hit. While the effect is enabled, each direct
 * attack rolls against the current level's stun percentage. A hit that passes the roll stuns the
 * target for one second, stretched by the owner's debuff-duration stat.
 */
using static Loc;
using Mirror;
using UnityEngine;

public class Charm_Stun : Charm_Basic
{
	// ==============================================================
	// Unique Parameter
	public int[] stunPercent = new int[0];	// 기절시킬 확률

	// ==============================================================
	// BasicKeyword
	// STUN_PERCENT : 기절시킬 확률
	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string max;
		if (showAllLevel == false)
		{
			max = stunPercent.SafeRandomAccess(LevelToIdx(level)).ToString();
		}
		else
		{
			max = stunPercent.SafeRandomAccess(0).ToString() + "→" + stunPercent.SafeRandomAccess(maxLevel);
		}
		string possibleCoin = max;

		return new Loc.KeywordValue[]
		{
			new KeywordValue(
				"STUN_PERCENT",
				possibleCoin,
				GetPositiveColor(virtualLevelOffset)
			)
		};
	}
	// ==============================================================
	// Monobehavior

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		// Removed again in OnDisabledEffect, so the stun roll only runs while the effect is on.
		NetworkAvatar.OnAttackUnitBeforeOperation += CheckStun;
	}
	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnAttackUnitBeforeOperation -= CheckStun;
	}

	private void CheckStun(UnitAvatar arg1, DamageInstance arg2)
	{
		if (arg2.fromType == EDamageFromType.DirectAttack)
		{
			float percent = stunPercent.SafeRandomAccess(CurrentLevelToIdx());

			// The roll is on a 0–100 scale: a table value of 0 never stuns, and 25 stuns about one
			// hit in four.
			if (Random.Range(0f, 100f) < percent)
			{
				int delay = NetworkAvatar.GetCustomStat(ECustomStat.DebuffDuration);
				// Dividing by 100f turns the integer stat into a fraction, so a DebuffDuration of
				// 50 gives 1 × (1 + 0.5) = 1.5 seconds.
				arg1.StartStun(1f * (1 + delay / 100f));
			}
		}
	}
}
