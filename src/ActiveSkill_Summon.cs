/*
 * Summons units for the caster and keeps them only while the skill lives. OnStartMagic picks spawn
 * positions and creates each unit on the server with the caster's faction, the caster as leader,
 * and attack and max HP derived from the caster's stats and the skill level. Each server update
 * despawns the skill when summonTimer elapses, when no unit was created, or when every summoned
 * unit is dead or destroyed. Despawning, including through the desummon sequence action, first
 * clears each unit's leader and kills those still alive.
 */
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class ActiveSkill_Summon : ActiveSkill
{
	public enum ESummonType
	{
		CASTTARGET = 0,
		CASTERPOS = 1
	}
	
	[Header("Damage")]
	public int defaultDamage = 15;
	public float damagePercent;
	public string relatedDamage = "FireDamage";
	
	[Header("Level Related")]
	public float[] additionalHPByLevel = new float[1];	// 보조 유닛의 hp 를 증폭 시키는 배열
	public int[] additionalDamageByLevel = new int[1];	// 보조 유닛의 damage 증폭 시키는 배열

	[Header("Summon Data")]
	public ESummonType summonType;
	public GameObject summonFxPrefab;
	public EventReference summonSoundEvent;
	public GameObject unitPrefab;
	public int summonCount = 1;
	
	/// <summary>
	/// Synced to clients; the server's record of this cast's units, cleared in DesummonAll.
	/// </summary>
	public readonly SyncList<UnitAvatar> instantiated = new SyncList<UnitAvatar>();

	[Header("Follower Damage")]
	public string followerDamageId = "Skill_StoneRabbit";
	public bool addCorpseRemover = true;

	[Header("Summon Time")]
	public Timer summonTimer = new Timer(30f);

	[Header("Sequence Action : Desummon")]
	public Sprite desummonIcon;
	
	public override int GetPossibleMaxLevel()
	{
		return Mathf.Max(base.GetPossibleMaxLevel(), additionalHPByLevel.Length, additionalDamageByLevel.Length);
	}

	public override bool HasSequenceAction
	{
		get
		{
			return true;
		}
	}

	public override Sprite SequenceActionIcon
	{
		get
		{
			return desummonIcon;
		}
	}

	protected override void OnServerUpdate()
	{
		base.OnServerUpdate();
		
		if(summonTimer.Update(Time.deltaTime))
		{
			Despawn();
			return;
		}

		if(instantiated.Count == 0)
		{
			Despawn();
			return;
		}
		
		// Check if every summoned unit is dead
		int deadCount = 0;
		foreach (var inst in instantiated)
		{
			if (!inst || inst.IsDead) deadCount++;
		}

		// Destroyed references count as dead, so the skill ends once none of its units remain
		// alive.
		if (deadCount >= instantiated.Count)
		{
			Despawn();
		}
	}

	protected override void OnStartMagic()
	{
		base.OnStartMagic();

		SummonUnit();
	}

	public override void OnDespawn()
	{
		DesummonAll();
		base.OnDespawn();
	}

	private void SummonUnit()
	{
		// All positions are chosen first, and units are created afterwards.
		List<Vector3> spawnPositionList = new List<Vector3>();

		for (int i = 0; i < summonCount; i++)
		{
			Vector2 candidatePos = Vector2.zero;
			if (summonType == ESummonType.CASTTARGET)
			{
				// In this mode all summonCount units share one target point.
				candidatePos = CastTargetPos;
				
				// raycast for wall collision
				var diff = CastTargetPos - CastStartPos;
				var hit = Physics2D.Raycast(CastStartPos, diff.normalized, diff.magnitude, CombatManager.BlockCharacterLayerMask);
				if (hit)
				{
					// When a wall lies between start and target, the point is pulled back 0.33
					// units along the wall's normal.
					candidatePos = hit.point + hit.normal * 0.33f;
				}
			}
			else
			{
				// CastStartPos 를 기준으로 일정 거리 떨어트려 summonCount 마리를 배치 
				candidatePos = CastStartPos + (Vector3)BratavexUtility.GetDiceAlignedPoint(summonCount, i);
				// A zero-direction cast tests a 0.25-radius circle at the point; if it is blocked,
				// the unit goes to a random spot within 0.1 of the caster instead.
				if (Physics2D.CircleCast(candidatePos, 0.25f, Vector2.zero, Mathf.Infinity, CombatManager.BlockCharacterLayerMask))
				{
					candidatePos = CastStartPos + (Vector3)UnityEngine.Random.insideUnitCircle * 0.1f;
				}
			} 


			spawnPositionList.Add(candidatePos);
		}

		foreach (var pos in spawnPositionList)
		{
			CreateUnit(pos);
		}
	}

	private void CreateUnit(Vector3 pos)
	{
		RpcSummonFx(pos);
		
		// Parented under the caster's own parent.
		var summonedGameObject = Instantiate(unitPrefab, pos, Quaternion.identity, NetworkCaster.transform.parent);
		var unit = summonedGameObject.GetComponent<UnitAvatar>();
		
		if(addCorpseRemover)
		{
			summonedGameObject.AddComponent<UnitAddon_CorpseRemover>();
		}
		
		// A caster with no client connection is treated as AI and the unit spawns without an
		// owner; otherwise the caster's player connection gets authority.
		if (NetworkCaster.connectionToClient == null) // is AI
			NetworkServer.Spawn(summonedGameObject);
		else // is player
			NetworkServer.Spawn(summonedGameObject, NetworkCaster.gameObject); // assign authority to caster player object

		unit.ChangeFaction(NetworkCaster.faction);
		unit.SetLeader(NetworkCaster, true);

		unit.followerDamageId = followerDamageId;
		// set damage
		float damage = NetworkCaster.GetCustomStat(relatedDamage) * damagePercent * 0.01f;
		damage += defaultDamage;
		// additional damage by level here
		if (additionalDamageByLevel.Length > 0)
		{
			damage += additionalDamageByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp);
		}

		damage += damage * NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f;
		damage += damage * MpSkillDamage * 0.01f;

		if (Cost > 0)
		{
			float costRatio = (float)base.Cost / 10f;
			float bonus = damage * (costRatio * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
			damage += bonus;
		}

		damage *= power;

		// The cast to int truncates, so 33.9 becomes 33.
		unit.Networkattack = (int)damage;
		

		// additional HP by Level here
		if (additionalHPByLevel.Length > 0)
		{
			// Adds to the unit's current maxHp; Clamp repeats the last entry for higher levels.
			unit.NetworkmaxHp = unit.maxHp + additionalHPByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp);
		}

		instantiated.Add(unit);
	}

	public override Loc.KeywordValue[] BuildKeywords(int level)
	{
		var stat = KeywordDatabase.GetEntity(relatedDamage);
		var unitPrefabAvatar = unitPrefab.GetComponent<UnitAvatar>();
		// A prefab without a UnitAvatar gets no HP keyword.
		if (unitPrefabAvatar)
		{
			return new[] {
				new Loc.KeywordValue("STAT", stat.Name),
				new Loc.KeywordValue("HP", unitPrefabAvatar.MaxHp.ToString()),
				new Loc.KeywordValue("DEFAULTDAMAGE", defaultDamage.ToString()),
				new Loc.KeywordValue("DAMAGE", damagePercent.ToString()),
				new Loc.KeywordValue("DURATION", summonTimer.time.ToString())
			};
		}
		return new[] {
			new Loc.KeywordValue("STAT", stat.Name),
			new Loc.KeywordValue("DEFAULTDAMAGE", defaultDamage.ToString()),
			new Loc.KeywordValue("DAMAGE", damagePercent.ToString()),
			new Loc.KeywordValue("DURATION", summonTimer.time.ToString())
		};
	}

	protected override void OnStartSequenceAction()
	{
		base.OnStartSequenceAction();
		
		// desummon
		Despawn();
	}

	private void DesummonAll()
	{
		foreach(var inst in instantiated)
		{
			if(inst != null)
			{
				// The leader is cleared first, then living units are killed; units already dead
				// are only released.
				inst.SetLeader(null, true);
				if(!inst.IsDead) inst.ForceDie();
			}
		}
		instantiated.Clear();
	}

	public override bool IsAttackMagic()
	{
		return true;
	}

	[ClientRpc]
	private void RpcSummonFx(Vector2 position)
	{
		SpriteFx.Pool.Spawn(summonFxPrefab, position, null);
		if (!summonSoundEvent.IsNull) 
		{
			RuntimeManager.PlayOneShot(summonSoundEvent, position);
		}
	}
}
