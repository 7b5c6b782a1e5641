/*
 * Fires a two-sided ground wave. When the cast starts it computes one damage value, then a
 * coroutine spawns pooled stoning bullets outward from the skill position, forward and backward
 * along the cast line, one step every 0.032 seconds, and despawns the skill when done. The hostile
 * warning is two line markers pointing opposite ways, matching the two directions of the wave.
 * Every bullet of a cast gets the same calculatedDamage and the same sharedTarget list, which
 * OnStartMagic clears before the coroutine starts.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class ActiveSkill_OinkShamanStoning : ActiveSkill
{
	[Header("OinkShaman Stoning")]
	public GameObject stoningBulletPrefab;

	//------
	[Header("Damage")]
	public float[] defaultDamageByLevel = {16, 18, 20};
	public string relatedDamage = "FireDamage";
	public float[] damagePercentByLevel = { 150, 160, 170 };
	public float waveDistance = 1.5f;
	public int staggeringLevel = 2;
	public float externalForcePower = 3;
	//------

	private float calculatedDamage = 0; // for cache

	/// <summary>
	/// The one list instance handed to every bullet of a cast; it is cleared in OnStartMagic, so
	/// each new cast starts with it empty.
	/// </summary>
	private List<CombatBehaviour> sharedTarget = new List<CombatBehaviour>(); // for cache

	public override int GetPossibleMaxLevel()
	{
		// Levels run as far as the longest per-level array; shorter arrays are read with Clamp, so
		// they repeat their last entry.
		return Mathf.Max(base.GetPossibleMaxLevel(), defaultDamageByLevel.Length, damagePercentByLevel.Length);
	}

	public override List<UI_ObjectPoolable> CreateAOEWarning(Vector3 magicStart, Vector3 magicTarget, float time, bool hideOnTime = true)
	{
		// Each of the two opposing warning lines is 1.5 wide and 20 long.
		Vector2 matrix = new Vector2(1.5f, 20);
		float angle = BratavexUtility.GetAngle(magicTarget, magicStart);

		var aoes = new List<UI_ObjectPoolable>()
		{
			AOEWarningFactory.CreateAoe_MeleeAttackLine(magicStart, matrix, angle, time, 0.3f, AOEWarningFactory.HostileWarningColor) as UI_ObjectPoolable,
			AOEWarningFactory.CreateAoe_MeleeAttackLine(magicStart, matrix, angle + 180, time, 0.3f, AOEWarningFactory.HostileWarningColor) as UI_ObjectPoolable
		};

		return aoes;
	}

	public override void UpdateAOEWarning(List<UI_ObjectPoolable> spawned, Vector3 magicStart, Vector3 magicTarget)
	{
		Vector2 matrix = new Vector2(1.5f, 20f);
		float globalAngle = BratavexUtility.GetAngle(magicTarget, magicStart);
		
		// Relies on the order CreateAOEWarning returned: index 0 is the forward line and index 1
		// the reversed one.
		var attackWarning = spawned[0] as UI_AOEWarning_MeleeAttackLine;
		attackWarning.transform.position = magicStart;
		attackWarning.SetMatrix(matrix, globalAngle);
		
		var left = spawned[1] as UI_AOEWarning_MeleeAttackLine;
		left.transform.position = magicStart;
		left.SetMatrix(matrix, globalAngle + 180);
	}

	protected override void OnStartMagic()
	{
		base.OnStartMagic();
		
		sharedTarget.Clear();
		
		// Worked example at level 0 with a related stat of 10, MagicDamageBonus 20, MpSkillDamage
		// 0, Cost 20, MAGICMP 5 and power 1: 16 + 10*150*0.01 = 31, then 31*1.2 = 37.2, then
		// unchanged, then a cost bonus of 37.2*(2*0.05) = 3.72 gives 40.92. Each bonus multiplies
		// the running total, so the order of these steps changes the result.
		float damage = defaultDamageByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) + NetworkCaster.GetCustomStat(relatedDamage) * damagePercentByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) * 0.01f;
		damage += damage * NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f;
		damage += damage * MpSkillDamage * 0.01f;

		if (Cost > 0)
		{
			float costInTens = (float)base.Cost / 10f;
			float bonus = damage * (costInTens * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
			damage += bonus;
		}

		damage *= power;
		
		calculatedDamage = damage;

		// Damage must be cached before the coroutine starts, because every bullet reads
		// calculatedDamage.
		StartCoroutine(CreateStoningBullet());
	}

	public override void OnStartClient()
	{
		base.OnStartClient();
		GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, Vector2.up * 0.125f, 0.3f, 1);
	}

	public override Loc.KeywordValue[] BuildKeywords(int level)
	{
		var stat = KeywordDatabase.GetEntity(relatedDamage);
		return new Loc.KeywordValue[]
		{
			new Loc.KeywordValue("STAT", stat.Name),
			new Loc.KeywordValue("DEFAULT_DAMAGE", defaultDamageByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
			new Loc.KeywordValue("SCALE_DAMAGE", damagePercentByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString())
		};
	}

	private IEnumerator CreateStoningBullet()
	{
		// Unit direction from the skill position toward the cast target; the wave steps along it
		// forward and, negated, backward.
		var delta = (CastTargetPos - transform.position).normalized;
		
		{
			// The first bullet lands at the skill position itself, before any wall check or delay.
			var bullet = Bullet.Pool.Spawn(
				stoningBulletPrefab, CastStartPos, true, EDamageFromType.Magic,
				// damageId
				"Skill_OinkShamanStoning", calculatedDamage,
				staggeringLevel,
				externalForcePower,
				NetworkCaster,
				NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic),
				// height
				0f,
				// startPos, endPos
				CastStartPos,
				transform.position,
				// parameters
				sharedTarget, null, 0f, EDamageElementalType.Physical);
			OnCreateProjectile?.Invoke(bullet);
		}

		// Charging tier 0 gives 10 and tier 1 gives 20; the loop runs i from 1 to count-1, so tier
		// 0 yields up to 9 steps, each placing up to two bullets.
		float count = 10 * (ChargingTier + 1); //y = mx + n
		const float CIRCLE_CAST_RAD = 0.3f;
		for (var i = 1; i < count; i++)
		{
			// With waveDistance 1.5, step i sits i*1.5 units out, so tier 0 reaches 13.5 units
			// each way.
			var offset = i * waveDistance * delta;
			// A position overlapping a blocking layer is skipped but the loop goes on, so later
			// steps beyond a wall can still spawn bullets.
			if (!Physics2D.CircleCast(transform.position + offset, CIRCLE_CAST_RAD, Vector2.zero, 0, CombatManager.BlockCharacterLayerMask))
			{
				var bullet = Bullet.Pool.Spawn(
					stoningBulletPrefab, CastStartPos, true, EDamageFromType.Magic,
					// damageId
					"Skill_OinkShamanStoning", calculatedDamage,
					staggeringLevel,
					externalForcePower,
					NetworkCaster,
					NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic),
					// height
					0f,
					// startPos, endPos
					CastStartPos,
					transform.position + offset,
					// parameters
					sharedTarget, null, 0f, EDamageElementalType.Physical);
				OnCreateProjectile?.Invoke(bullet);
			}
			if (!Physics2D.CircleCast(transform.position - offset, CIRCLE_CAST_RAD, Vector2.zero, 0, CombatManager.BlockCharacterLayerMask))
			{
				var bullet = Bullet.Pool.Spawn(
					stoningBulletPrefab, CastStartPos, true, EDamageFromType.Magic,
					// damageId
					"Skill_OinkShamanStoning", calculatedDamage,
					staggeringLevel,
					externalForcePower,
					NetworkCaster,
					NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic),
					// height
					0f,
					// startPos, endPos
					CastStartPos,
					transform.position - offset,
					// parameters
					sharedTarget, null, 0f, EDamageElementalType.Physical);
				OnCreateProjectile?.Invoke(bullet);
			}
			
			// Steps are about 0.032 seconds apart; tier 0 finishes after 9 waits, roughly 0.29
			// seconds.
			yield return new WaitForSeconds(0.032f);
		}
		
		// The skill object is removed only after the last step.
		Despawn();
	}
	
	public override bool IsAttackMagic()
	{
		return true;
	}
}
