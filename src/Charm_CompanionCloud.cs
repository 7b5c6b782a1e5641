/*
 * Makes the dark cloud combo release extra clouds when one of the owner's followers attacks with
 * the matching element. For each qualifying attack, if the DARKCLOUD combo effect is found and
 * enabled, it calls UseCloud once for each cloud of the current level and puts that follower on a
 * minCooldown timer. OnUpdate counts those timers down and drops expired ones, and disabling the
 * effect clears them all.
 */
using System.Collections.Generic;
using UnityEngine;

public class Charm_CompanionCloud : Charm_StatusInstance
{
	public int[] cloudCountByLevel = new int[4] { 1, 1, 1, 2 };

	public EDamageElementalType elementalType = EDamageElementalType.Lightning;

	public float minCooldown = 0.1f;

	/// <summary>
	/// Remaining cooldown for each follower; a follower with no entry, or with a value at or below
	/// float.Epsilon, can trigger again.
	/// </summary>
	private Dictionary<UnitAvatar, float> timerByUnitId = new Dictionary<UnitAvatar, float>();

	private List<UnitAvatar> keysToRemove = new List<UnitAvatar>();

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string value;
		if (!showAllLevel)
		{
			value = cloudCountByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
		}
		else
		{
			value = cloudCountByLevel.SafeRandomAccess(0).ToString() + "→" + cloudCountByLevel.SafeRandomAccess(maxLevel);
		}

		List<Loc.KeywordValue> keywords = new List<Loc.KeywordValue>
		{
			new Loc.KeywordValue("ELEMENTAL", string.Format("<tag=Elemental_{0}>", elementalType)),
			new Loc.KeywordValue("CLOUD", value),
			new Loc.KeywordValue("COOLDOWN", minCooldown.ToString("0.#"))
		};
		// Base keywords are appended after this charm's own three.
		Loc.KeywordValue[] baseKeywords = base.BuildKeywords(avatar, level, virtualLevelOffset, showAllLevel, ignoreAvatarStatus);
		if (baseKeywords != null)
		{
			keywords.AddRange(baseKeywords);
		}

		return keywords.ToArray();
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if (timerByUnitId.Count == 0)
		{
			return;
		}

		keysToRemove.Clear();
		foreach (KeyValuePair<UnitAvatar, float> entry in timerByUnitId)
		{
			// An entry whose remaining time is no more than this frame's delta expires now instead
			// of going negative, e.g. 0.01 left with a 0.016 s frame.
			if (entry.Value <= Time.deltaTime)
			{
				keysToRemove.Add(entry.Key);
			}
		}

		foreach (UnitAvatar expiredUnit in keysToRemove)
		{
			timerByUnitId.Remove(expiredUnit);
		}

		if (keysToRemove.Count >= timerByUnitId.Count)
		{
			return;
		}

		// Values are decremented through a copy of the keys, since writing to the dictionary while
		// enumerating it can invalidate the enumerator.
		List<UnitAvatar> units = new List<UnitAvatar>(timerByUnitId.Keys);
		foreach (UnitAvatar unit in units)
		{
			timerByUnitId[unit] -= Time.deltaTime;
		}
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnAttackUnitAsLeader += HandleAttackUnitAsLeader;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		NetworkAvatar.OnAttackUnitAsLeader -= HandleAttackUnitAsLeader;
		timerByUnitId.Clear();
	}

	private void HandleAttackUnitAsLeader(UnitAvatar follower, UnitAvatar target, DamageInstance instance)
	{
		if (!instance.IsSameElementalType(elementalType))
		{
			return;
		}

		if (timerByUnitId.TryGetValue(follower, out var value) && value > float.Epsilon)
		{
			return;
		}

		if (NetworkAvatar == null || NetworkAvatar.Inventory == null || NetworkAvatar.IsDead)
		{
			return;
		}

		ComboEffect_DarkCloud darkCloud = NetworkAvatar.Inventory.FindComboEffect("DARKCLOUD") as ComboEffect_DarkCloud;
		if (!(darkCloud == null) && darkCloud.isEnabled)
		{
			// For example, level index 3 yields 2 clouds and the lower levels yield 1.
			int cloudCount = cloudCountByLevel.SafeRandomAccess(CurrentLevelToIdx());
			for (int i = 0; i < cloudCount; i++)
			{
				darkCloud.UseCloud(true);
			}

			timerByUnitId[follower] = minCooldown;
		}
	}
}
