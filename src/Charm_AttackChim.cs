/*
 * Makes a charm that, while enabled, listens for debuffs its avatar applies and may copy the same
 * debuff onto the nearest other hostile creature near the debuffed target. Each debuff event
 * starts a cooldown whether or not the chance roll succeeds. OnUpdate clears that cooldown once
 * the timer's Update returns true. A spread looks up the debuff in UnitDatabase by the event's
 * string, applies it, and then calls a client RPC that plays the effect and sound at the new
 * target.
 */
using Febucci.UI;
using FMODUnity;
using Mirror;
using System;
using UnityEngine;

public class Charm_AttackChim : Charm_StatusInstance
{
	private bool cooldown;

	/// <summary>
	/// Chance per level index, checked against a roll from 0 to 100, so at index 0 a roll of 20 or
	/// less spreads the debuff.
	/// </summary>
	public float[] chancePercentByLevel = new float[4] { 20f, 30f, 40f, 50f };

	public Timer cooldownTimer = new Timer(1f);

	public float sightRadius = 3f;

	public GameObject chimFxPrefab;

	public EventReference chimFxEvent;

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string s;
		if (!showAllLevel)
		{
			int idx = LevelToIdx(level);
			s = chancePercentByLevel.SafeRandomAccess(idx).ToString();
		}
		else
		{
			// Range text joins the first entry with the entry at maxLevel, e.g. "20→50" when
			// maxLevel is 3.
			s = chancePercentByLevel.SafeRandomAccess(0).ToString() + "→" + chancePercentByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[2]
		{
			new Loc.KeywordValue("PERCENT", s + "%", GetPositiveColor(virtualLevelOffset)),
			new Loc.KeywordValue("TIME", cooldownTimer.time.ToString("0.#"))
		};
	}

	protected override void OnUpdate()
	{
		base.OnUpdate();
		if (cooldown && cooldownTimer.Update(Time.deltaTime))
		{
			cooldown = false;
		}
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		NetworkAvatar.OnAddedDebuffOnTarget += HandleAddedDebuffOnTarget;
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		// Matches the subscription made on enable, so the handler stops firing once the charm is
		// turned off.
		NetworkAvatar.OnAddedDebuffOnTarget -= HandleAddedDebuffOnTarget;
	}

	private void HandleAddedDebuffOnTarget(CharacterDebuff debuff, string arg2)
	{
		if (!(bool)NetworkAvatar || NetworkAvatar.IsDead || cooldown)
		{
			return;
		}
		// The cooldown is set before the roll, so a failed roll still blocks further attempts
		// until OnUpdate clears it.
		cooldown = true;
		if (UnityEngine.Random.Range(0f, 100f) <= chancePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) && (bool)debuff && (bool)debuff.NetworkTarget)
		{
			UnitAvatar unitAvatar = SearchTarget(debuff.NetworkTarget, debuff.NetworkTarget.transform.position);
			if ((bool)unitAvatar)
			{
				// The debuff to spread is looked up again by the event's string rather than
				// reusing the instance that was applied.
				CharacterDebuff spreadDebuff = UnitDatabase.GetDebuff(arg2);
				if ((bool)spreadDebuff)
				{
					unitAvatar.ApplyDebuff(spreadDebuff, NetworkAvatar);
					RpcChimFx(unitAvatar.transform.position);
				}
			}
		}
	}

	[ClientRpc]
	private void RpcChimFx(Vector3 pos)
	{
		if ((bool)chimFxPrefab)
		{
			SpriteFx spriteFx = SpriteFx.Pool.Spawn(chimFxPrefab, pos);
			spriteFx.SetBodyYPos(1f);
		}
		if (!chimFxEvent.IsNull)
		{
			RuntimeManager.PlayOneShot(chimFxEvent, pos);
		}
	}

	private UnitAvatar SearchTarget(UnitAvatar target, Vector3 aimPosition)
	{
		UnitAvatar unitAvatar = null;
		foreach (UnitAvatar creature in CombatManager.Instance.AllCreatures)
		{
			// Skips missing, dead or inactive creatures, the wearer, the original target,
			// untargetable creatures, those with YPos above 5, and any whose hostile factions do
			// not include the wearer's faction.
			if (!(bool)creature || creature.IsDead || creature == NetworkAvatar || creature == target || creature.canBeTarget.IsFalse() || creature.TopdownActor.YPos > 5f || !creature.gameObject.activeSelf || !CombatManager.ContainsAttackableFaction(creature.GetHostileFactionLayers(), NetworkAvatar.faction))
			{
				continue;
			}
			float distance = Vector3.Distance(creature.transform.position, aimPosition);
			if (distance > sightRadius)
			{
				continue;
			}
			if (!unitAvatar)
			{
				unitAvatar = creature;
				continue;
			}
			float closestDistance = Vector3.Distance(unitAvatar.transform.position, aimPosition);
			if (distance < closestDistance)
			{
				unitAvatar = creature;
			}
		}
		return unitAvatar;
	}
}
