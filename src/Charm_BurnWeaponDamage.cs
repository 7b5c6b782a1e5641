/*
 * Raises the owner's final weapon damage by a per-level amount for each debuff stack it has on any
 * creature. On every check-timer tick, the bonus added last time is taken back and a new one, the
 * per-stack amount times the total stacks, is applied, so added always matches what sits in the
 * stat. Applying any debuff to a target resets durationTimer. Once the bonus has stayed non-zero
 * for defaultDuration seconds with no new debuff, it is removed and the checks stop until the next
 * debuff.
 */
using UnityEngine;

public class Charm_BurnWeaponDamage : Charm_Basic
{
	public int[] addDamageByStackedBurn = new int[5] { 2, 4, 6, 8, 10 };

	public Timer checkTimer = new Timer(0.2f);

	public float defaultDuration = 15f;

	private float durationTimer;

	private int added;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = addDamageByStackedBurn.SafeRandomAccess(LevelToIdx(level)).ToString();
		}
		else
		{
			value = addDamageByStackedBurn.SafeRandomAccess(0).ToString() + "→" + addDamageByStackedBurn.SafeRandomAccess(maxLevel);
		}

		return new Loc.KeywordValue[2]
		{
			new Loc.KeywordValue("TIME", defaultDuration.ToString("0.#")),
			new Loc.KeywordValue("COUNT", value, GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnAddedDebuffOnTarget += OnAddedDebuffOnTarget;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnAddedDebuffOnTarget -= OnAddedDebuffOnTarget;
		NetworkAvatar.AddCustomStat(ECustomStat.FinalWeaponDamage, -added);
		added = 0;
	}

	protected override void OnUpdatedLevel(int oldLevel, int newLevel)
	{
		base.OnUpdatedLevel(oldLevel, newLevel);
		// Pushes the check timer far past its interval, so the bonus is recalculated with the new
		// level's amount at the next check.
		checkTimer.AddTimer(99f);
	}

	private void OnAddedDebuffOnTarget(CharacterDebuff debuff, string id)
	{
		durationTimer = 0f;
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if (added != 0)
		{
			durationTimer += Time.deltaTime;
			if (durationTimer >= defaultDuration)
			{
				NetworkAvatar.AddCustomStat(ECustomStat.FinalWeaponDamage, -added);
				added = 0;
				// Clamping at defaultDuration keeps the early return below in force until
				// OnAddedDebuffOnTarget resets the timer to zero.
				durationTimer = defaultDuration;
			}
		}

		// checkTimer.Update is evaluated first, so the timer advances every frame even when the
		// other conditions skip the recalculation.
		if (!checkTimer.Update(Time.deltaTime) || !NetworkAvatar || !IsEffectEnabled || durationTimer >= defaultDuration)
		{
			return;
		}

		int burnStacks = 0;
		var allCreatures = CombatManager.Instance.AllCreatures;
		foreach (UnitAvatar unitAvatar in allCreatures)
		{
			if (unitAvatar == null)
			{
				continue;
			}

			foreach (CharacterDebuff debuff in unitAvatar.Debuffs)
			{
				if (debuff.NetworkAttacker == NetworkAvatar)
				{
					// Counts the stacks of every debuff the owner inflicted, not only burns.
					burnStacks += debuff.CurrentStack;
				}
			}
		}

		NetworkAvatar.AddCustomStat(ECustomStat.FinalWeaponDamage, -added);
		// For example, level index 2 gives 6 per stack, so 3 stacks make added 18.
		added = addDamageByStackedBurn.SafeRandomAccess(CurrentLevelToIdx()) * burnStacks;
		NetworkAvatar.AddCustomStat(ECustomStat.FinalWeaponDamage, added);
	}
}
