/*
 * Keeps a smoke area around the cast start on the server. Each update it finds living units within
 * smokeRadius, gives each new one an evade allowance of 3, applies the smoke buff to the caster's
 * allies and removes it from allies that left. Each evade by a buffed unit lowers its allowance,
 * and reaching zero ends its buff. The skill ends when the timer completes or the caster's own
 * allowance hits zero, and on despawn it stops the particle and ends the buff on every tracked
 * unit.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActiveSkill_Smokescreen : ActiveSkill
{
	[Header("Smokescreen")]
	public CharacterBuff smokeBuffPrefab;
	public Timer smokescreenTimer = new Timer(10f, resetOnTime: false, autoStart: false);
	public float smokeRadius = 1.5f;

	public SmokescreenParticle particle;
	
	/// <summary>
	/// Entries are never removed while the skill lives, so a unit that leaves and re-enters keeps
	/// its remaining count instead of getting a fresh 3.
	/// </summary>
	private Dictionary<CombatBehaviour, int> evadeCheckList = new Dictionary<CombatBehaviour, int>(); // <unit, remaining evade count>

	/// <summary>
	/// Static, so shared by all instances; at most 20 colliders are read per update.
	/// </summary>
	private static Collider2D[] cachedHits = new Collider2D[20];
	private List<UnitAvatar> unitInSmokeList = new List<UnitAvatar>();

	protected override void OnServerUpdate()
	{
		base.OnServerUpdate();
		
		if (smokescreenTimer.Update(Time.deltaTime) || (evadeCheckList.ContainsKey(NetworkCaster) && evadeCheckList[NetworkCaster] == 0))
		{
			Despawn();
			return;
		}

		// [1] Smoke range area update
		List<UnitAvatar> tempUnitList = new List<UnitAvatar>();
		int cachedHitsCount = BratavexPhysics2D.OverlapCircle(CastStartPos, smokeRadius, cachedHits, CombatManager.Topdown1FLayerMask);
		for (int i = 0; i < cachedHitsCount; i++)
		{
			if (cachedHits[i] == null)
				continue;
			Hitbox hitbox = cachedHits[i].GetComponent<Hitbox>();
			CombatBehaviour cb = hitbox != null ? hitbox.GetCombatBehaviour(0) : null;
			if (cb)
			{
				UnitAvatar unit = cb as UnitAvatar;
				if (unit != null && !unit.IsDead)
				{
					// Every living unit in range gets an entry, whatever its faction; only allies
					// below get the buff.
					if (!evadeCheckList.ContainsKey(cb))	// new unit enters smoke range
					{
						int checkCount = 3;
						evadeCheckList.Add(cb, checkCount);
					}
					else if(evadeCheckList[unit] == 0)
					{
						// A unit at 0 is not added to tempUnitList, so the cleanup below ends its
						// buff.
						continue;
					}

					if (NetworkCaster.faction == unit.faction)
					{
						// Handlers are attached only when the buff is newly applied;
						// Buff_OnDestroy detaches OnEvade when that buff goes away, keeping one
						// subscription per buff.
						if (!unit.GetBuffInstanceByPrefab(smokeBuffPrefab))
						{
							
							var smokeBuff = unit.ApplyBuff(smokeBuffPrefab);
							smokeBuff.onDestroy += Buff_OnDestroy;
							unit.OnEvade += TargetUnit_OnEvade;
							
							unitInSmokeList.Add(unit);
						}
						
						tempUnitList.Add(unit);
					}
				}
			}
		}

		// clear the smokeBuff for the units who left from smoke range
		foreach (var unit in unitInSmokeList)
		{
			if (unit == null)
				continue;
			if (!tempUnitList.Contains(unit))
			{
				unit.ForcedEndBuff(smokeBuffPrefab);
			}
		}

		// The list now holds only the allies found this update, and it is used as the leaving
		// check next time.
		unitInSmokeList.Clear();
		unitInSmokeList.AddRange(tempUnitList);
	}

	private void TargetUnit_OnEvade(DamageInstance evadedDamage)
	{
		if (evadedDamage.victim == null)
			return;
		
		// server logic

		if (evadeCheckList.ContainsKey(evadedDamage.victim) && evadeCheckList[evadedDamage.victim] > 0)
		{
			evadeCheckList[evadedDamage.victim] -= 1; // remove 1 time (dodge count)

			if (evadeCheckList[evadedDamage.victim] == 0)
			{
				UnitAvatar unit = evadedDamage.victim as UnitAvatar;
				if (unit != null)
					unit.ForcedEndBuff(smokeBuffPrefab);
			}
		}
	}

	private void Buff_OnDestroy(CharacterBuff buff)
	{
		buff.NetworkTarget.OnEvade -= TargetUnit_OnEvade;
	}

	protected override void OnStartMagic() {
		base.OnStartMagic();

		// particle object should not be destroyed by parent destroy 
		if (particle)
		{
			// Moved to the skill's parent so it survives the skill being destroyed and can still
			// be stopped in OnDespawn.
			particle.transform.parent = transform.parent;
		}
	}

	public override void OnDespawn()
	{
		base.OnDespawn();

		if (particle)
		{
			particle.Stop();
		}

		foreach (var kvp in evadeCheckList)
		{
			if(kvp.Key != null)
				((UnitAvatar)kvp.Key).ForcedEndBuff(smokeBuffPrefab);
		}
		evadeCheckList.Clear();
		
	}

	public override Loc.KeywordValue[] BuildKeywords(int level)
	{
		// A 10-second timer gives "10"; 2.5 gives "2.5".
		var durationRound = smokescreenTimer.time.ToString("#.#"); //#.# for decimal point 1
		return new[]
		{
			new Loc.KeywordValue("DURATION", durationRound)
		};
	}
}
