/*
 * Turns damage the owner deals into mana. Direct-attack and magic hits add their damage to a
 * running counter. Each update that finds the counter above the level's cut heals one MP and
 * subtracts the cut. The attack handler is attached while the effect is enabled and detached when
 * it is disabled. Each change to the counter or level refreshes the HUD text as the truncated
 * counter over the cut.
 */
using FMODUnity;
using UnityEngine;

public class Charm_GainMPByDamage : Charm_Basic
{
	public int[] damageCutByLevel = new int[] { 200 };

	private float mpGainByDamageCounter;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string damageCutText;
		if (!showAllLevel)
		{
			damageCutText = damageCutByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
		}
		else
		{
			damageCutText = damageCutByLevel.SafeRandomAccess(0).ToString() + "→" + damageCutByLevel.SafeRandomAccess(maxLevel).ToString();
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("GAIN", damageCutText, GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		int levelIdx = CurrentLevelToIdx();
		// The test is strictly greater, so with a cut of 200 a counter of exactly 200 waits for
		// more damage. Only one MP is granted per update, so a counter of 450 pays out over two
		// frames and keeps 50.
		if (mpGainByDamageCounter > (float)damageCutByLevel.SafeRandomAccess(levelIdx))
		{
			NetworkAvatar.HealMp(1);
			mpGainByDamageCounter -= (float)damageCutByLevel.SafeRandomAccess(levelIdx);
			NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{(int)mpGainByDamageCounter}/{damageCutByLevel.SafeRandomAccess(CurrentLevelToIdx())}");
			NetworkAvatar.SetEffectHUDFlash(GetCharmHUDID());
		}
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnAttackUnit += OnAttackUnit;
		NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{(int)mpGainByDamageCounter}/{damageCutByLevel.SafeRandomAccess(CurrentLevelToIdx())}");
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnAttackUnit -= OnAttackUnit;
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{(int)mpGainByDamageCounter}/{damageCutByLevel.SafeRandomAccess(CurrentLevelToIdx())}");
	}

	private void OnAttackUnit(UnitAvatar unit, DamageInstance damage)
	{
		if (!NetworkAvatar.IsDead && (damage.fromType == EDamageFromType.DirectAttack || damage.fromType == EDamageFromType.Magic))
		{
			mpGainByDamageCounter += damage.damage;
			NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), $"{(int)mpGainByDamageCounter}/{damageCutByLevel.SafeRandomAccess(CurrentLevelToIdx())}");
		}
	}
}
