/*
 * Counts damage from the wearer's basic and dash attacks on units and turns it into bones. Every
 * third bone raises a skeleton. Damage and bones are SyncVars. SyncBoneObj mirrors the bone count
 * as networked bone objects kept in a SyncList, and it runs whenever bones changes and with 0 on
 * disable. The HUD shows the collected damage as text and bone progress as a fill amount. Summoned
 * skeletons stay in a list until they die.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

public class Charm_AttackSummon : Charm_Basic, IAttackableCharm
{
	/// <summary>
	/// Damage needed per bone at each level index, so bones come faster at higher levels.
	/// </summary>
	public int[] damageCutByLevel = new int[4] { 400, 300, 200, 100 };

	public GameObject castFxPrefab;

	public GameObject raiseFxPrefab;

	public GameObject skeletonPrefab;

	private List<UnitAvatar> summoned = new List<UnitAvatar>();

	[SyncVar]
	public float damage;

	[SyncVar]
	public sbyte bones;

	public AttackSummonBone bonePrefab;

	private readonly SyncList<AttackSummonBone> boneObjects = new SyncList<AttackSummonBone>();

	public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
	{
		string damageCutText;
		if (!showAllLevel)
		{
			int idx = LevelToIdx(level);
			damageCutText = damageCutByLevel.SafeRandomAccess(idx).ToString();
		}
		else
		{
			damageCutText = damageCutByLevel.SafeRandomAccess(0).ToString() + "→" + damageCutByLevel.SafeRandomAccess(maxLevel);
		}
		return new Loc.KeywordValue[1]
		{
			new Loc.KeywordValue("DAMAGE", damageCutText, GetPositiveColor(virtualLevelOffset))
		};
	}

	protected override void OnEnabledEffect()
	{
		base.OnEnabledEffect();
		if ((bool)WeaponController)
		{
			WeaponController.OnBasicAttack += HandleBasicAttack;
			WeaponController.OnDashAttack += HandleDashAttack;
		}
		// Fill is 1 minus bones/3, so 0 bones shows 1 and 2 bones shows about 0.33.
		NetworkAvatar.SetEffectHUDFillAmount(GetCharmHUDID(), 1f - (float)(int)bones / 3f);
		NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), ((int)damage).ToString());
		SyncBoneObj(bones);
	}

	protected override void OnDisabledEffect()
	{
		base.OnDisabledEffect();
		if ((bool)WeaponController)
		{
			WeaponController.OnBasicAttack -= HandleBasicAttack;
			WeaponController.OnDashAttack -= HandleDashAttack;
		}
		// Destroys every bone object while the charm is off. The bones counter itself is kept, so
		// enabling the charm again respawns the objects.
		SyncBoneObj(0);
	}

	private void HandleBasicAttack(CombatBehaviour arg1, DamageInstance arg2, ProjectileBase arg3)
	{
		if (arg1 is UnitAvatar)
		{
			damage = damage + arg2.damage;
			if (damage >= damageCutByLevel.SafeRandomAccess(CurrentLevelToIdx()))
			{
				// Reaching the threshold resets damage to zero and drops any excess: with a
				// threshold of 400, a total of 550 gives one bone and 0, not 150.
				damage = 0f;
				bones = (sbyte)(bones + 1);
				if (bones >= 3)
				{
					// Bones rise by one per threshold, so this takes the count from 3 back to 0 as
					// one skeleton is raised.
					bones = (sbyte)(bones - 3);
					Summon();
				}
				NetworkAvatar.SetEffectHUDFillAmount(GetCharmHUDID(), 1f - (float)(int)bones / 3f);
				SyncBoneObj(bones);
			}
			NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), ((int)damage).ToString());
		}
	}

	private void HandleDashAttack(CombatBehaviour arg1, DamageInstance arg2, ProjectileBase arg3)
	{
		if (arg1 is UnitAvatar)
		{
			damage = damage + arg2.damage;
			if (damage >= damageCutByLevel.SafeRandomAccess(CurrentLevelToIdx()))
			{
				damage = 0f;
				bones = (sbyte)(bones + 1);
				if (bones >= 3)
				{
					bones = (sbyte)(bones - 3);
					Summon();
				}
				NetworkAvatar.SetEffectHUDFillAmount(GetCharmHUDID(), 1f - (float)(int)bones / 3f);
				SyncBoneObj(bones);
			}
			NetworkAvatar.SetEffectHUDValue(GetCharmHUDID(), ((int)damage).ToString());
		}
	}

	private void Summon()
	{
		NetworkAvatar.SetEffectHUDFlash(GetCharmHUDID());
		Vector3 spawnPos = base.NetworkAvatar.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle;
		SpriteFx.Pool.Spawn(raiseFxPrefab, spawnPos);
		// Turns the multiplier from CalculateDamage into a whole-percent bonus: 1.25 becomes 25,
		// and anything below 1 is clamped to 0.
		int damageBonus = (int)(CalculateDamage(this) * 100f) - 100;
		if (damageBonus < 0)
		{
			damageBonus = 0;
		}
		GameObject skeletonObject = UnityEngine.Object.Instantiate(skeletonPrefab, spawnPos, Quaternion.identity);
		UnitAvatar skeleton = skeletonObject.GetComponent<UnitAvatar>();
		skeleton.ChangeFaction(NetworkAvatar.faction);
		skeleton.SetLeader(NetworkAvatar);
		skeleton.AddCustomStat(ECustomStat.AllDamageBonus, damageBonus);
		skeletonObject.AddComponent<UnitAddon_CorpseRemover>();
		// Faction, leader, stat bonus and corpse remover are all set before the skeleton is
		// spawned on the network.
		NetworkServer.Spawn(skeletonObject);
		skeleton.OnDie += HandleUnitDie;
		summoned.Add(skeleton);
	}

	public float GetDamage(UnitAvatar avatar)
	{
		return 1f;
	}

	private void HandleUnitDie(DamageInstance obj)
	{
		// Walks backwards so RemoveAt does not skip entries, and clears the leader of every dead
		// skeleton, not only the one whose death fired.
		for (int i = summoned.Count - 1; i >= 0; i--)
		{
			if (summoned[i].IsDead)
			{
				summoned[i].SetLeader(null);
				summoned.RemoveAt(i);
			}
		}
	}

	private void SyncBoneObj(int bones)
	{
		if (bones > boneObjects.Count)
		{
			for (int i = boneObjects.Count; i < bones; i++)
			{
				Vector3 spawnPos = base.NetworkAvatar.transform.position + (Vector3)(UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2f, 4f));
				AttackSummonBone attackSummonBone = UnityEngine.Object.Instantiate(bonePrefab, spawnPos, Quaternion.identity);
				NetworkServer.Spawn(attackSummonBone.gameObject);
				attackSummonBone.parent = NetworkAvatar;
				boneObjects.Add(attackSummonBone);
			}
		}
		else if (bones < boneObjects.Count)
		{
			for (int i = boneObjects.Count; i > bones; i--)
			{
				// Removes from the front, so the oldest bones go first. The loop runs Count minus
				// bones times, e.g. going from 3 to 1 removes two.
				NetworkServer.Destroy(boneObjects[0].gameObject);
				boneObjects.RemoveAt(0);
			}
		}
		for (int j = 0; j < boneObjects.Count; j++)
		{
			// Renumbers the remaining bones from 1 so each bone's r matches its place in the list.
			boneObjects[j].r = j + 1;
		}
	}
}
