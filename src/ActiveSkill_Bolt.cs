/*
 * Fires bolt projectiles from server updates, one volley per fireTimer tick, until fireCount
 * volleys have gone. Each volley is either one bolt at the cast target or, after SetMultiShot, a
 * fan of bolts at scaled damage. Homing turns on when the caster's BOLTMAGICHOMING stat is
 * positive. OnStartMagic computes the damage and resets the timer. OnDespawn clears the volley
 * count and multi-shot state.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActiveSkill_Bolt : ActiveSkill
{
	public override int GetPossibleMaxLevel()
	{
		return Mathf.Max(base.GetPossibleMaxLevel(), defaultDamageByLevel.Length, damagePercentByLevel.Length);
	}

	public GameObject boltBulletPrefab;

	// locals
	[Header("Damage")]
	public float[] defaultDamageByLevel = new float[] { 16, 18, 20 };
    public string relatedDamage = "FireDamage";
	public float[] damagePercentByLevel = new float[] { 150, 160, 170 };
	public float externalForcePower = 1;
	public string damageId = "Skill_FireBolt";

	[Header("Fire Count")]
	public EDamageElementalType elementalType = EDamageElementalType.Fire;
	public float fireCount = 1;
	Timer fireTimer = new Timer(0.1f);


	[Header("Related to Basic Attack Damage Bonus")]
	public bool relatedToBasicAttackDamageBonus = false;
	int boltCounter = 0;

	// privates
	float calculatedDamage = 0;

    bool isMultiShot = false;
	float multiShotDamageRatio = 1;
	int multiShotCount = 0;

    public override List<UI_ObjectPoolable> CreateAOEWarning(Vector3 magicStart, Vector3 magicTarget, float time, bool hideOnTime = true)
    {
		// The warning line is capped at 4 units, and otherwise reaches 1 unit past the target. A
		// target 2 units away gives a 3-unit line; one 10 units away gives 4.
		var v = magicTarget - magicStart;
		float distance = 4;
		if (v.magnitude + 1 < distance) distance = v.magnitude + 1;
		return new List<UI_ObjectPoolable>() { AOEWarningFactory.CreateAoe_RangeAttackLine(magicStart, magicStart + v.normalized * distance, AOEWarningFactory.HostileWarningColor, time) };
    }
    public override void UpdateAOEWarning(List<UI_ObjectPoolable> spawned, Vector3 magicStart, Vector3 magicTarget)
    {
        var v = magicTarget - magicStart;
        float distance = 4;
        if (v.magnitude + 1 < distance) distance = v.magnitude + 1;
        (spawned[0] as UI_AOEWarning_RangeAttackLine).SetFromTo(magicStart, magicStart + v.normalized * distance);
    }
	protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

		if (fireTimer.Update(Time.deltaTime))
        {
			// The stat is read on every volley, so a change while firing affects both homing and
			// the fan width of the next volley.
			float homing = NetworkCaster.GetCustomStatUnsafe("BOLTMAGICHOMING");

			if (isMultiShot)
			{
				float damage = calculatedDamage * multiShotDamageRatio;
				float deg = homing > 0 ? 44 : 13;
				// The fan is centred on the target direction. With 3 shots at 13 degrees,
				// initialMinus is 13 and the angles are forward −13, forward and forward +13. Each
				// bolt aims at the same distance as the cast target.
				float initialMinus = (deg * (multiShotCount - 1)) * 0.5f;

                float dist = (CastTargetPos - transform.position).magnitude;
                float forwardAngle = BratavexUtility.GetAngleFromVector((CastTargetPos - transform.position).normalized);

                for (int i = 0; i < multiShotCount; i++)
				{
                    float angle = forwardAngle + (-initialMinus + deg * i);

					var bullet = Bullet.Pool.Spawn(boltBulletPrefab, CastStartPos, true, EDamageFromType.Magic, damageId, damage, 25, externalForcePower, NetworkCaster, NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), CastStartHeight, transform.position, transform.position + BratavexUtility.GetVector3FromAngle(angle) * dist, null, null, 0, elementalType);
					OnCreateProjectile?.Invoke(bullet);
					if (homing > 0)
					{
						bullet.TurnOnHoming(true);
					}
				}

			}
			else
			{
				var bullet = Bullet.Pool.Spawn(boltBulletPrefab, CastStartPos, true, EDamageFromType.Magic, damageId, calculatedDamage, 25, externalForcePower, NetworkCaster, NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), CastStartHeight, transform.position, CastTargetPos, null, null, 0, elementalType);
				OnCreateProjectile?.Invoke(bullet);
				if (homing > 0)
				{
					bullet.TurnOnHoming(true);
				}
			}

			// With fireCount 1 the skill despawns after its first volley; with 3 it fires at 0,
			// 0.1 and 0.2 s of timer ticks.
			if (++boltCounter >= fireCount)
			{
				Despawn();
			}
		}
	}

	/// <summary>
	/// The counter and multi-shot state are reset here so the next cast from this instance starts
	/// with a single-bolt volley.
	/// </summary>
	public override void OnDespawn()
    {
        base.OnDespawn();

        boltCounter = 0;

        isMultiShot = false;
        multiShotCount = 0;
	}

    protected override void OnStartMagic()
    {
		base.OnStartMagic();

		// Setting the ratio to 1 marks the timer as full at cast start, so the first volley does
		// not wait out a whole 0.1 s interval.
		fireTimer.Ratio = 1;

		float damage = ArrayExtensions.SafeRandomAccess(defaultDamageByLevel, Level) + NetworkCaster.GetCustomStat(relatedDamage) * ArrayExtensions.SafeRandomAccess(damagePercentByLevel, Level) * 0.01f;
		damage += damage * (NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f);
		damage += damage * (MpSkillDamage * 0.01f);

        if (Cost > 0)
        {
			float mpCostRatio = Cost / 10f;
			float bonusByMp = damage * (mpCostRatio * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
			damage += bonusByMp;
		}

        // When enabled, the caster's basic attack bonus percent is added on top of the magic
        // bonuses, before power is applied.
        if (relatedToBasicAttackDamageBonus)
        {
			float basicAttackDamageBonus = NetworkCaster.GetCustomStat(ECustomStat.BasicAttackDamageBonus) * 0.01f;
			damage += damage * basicAttackDamageBonus;
		}

        damage *= power;
		calculatedDamage = damage;
	}

    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
		KeywordEntity damageEntity = KeywordDatabase.GetEntity(relatedDamage);
		var list = new List<Loc.KeywordValue>()
		{
			new Loc.KeywordValue("STAT", damageEntity.Name),
			new Loc.KeywordValue("DEFAULT_DAMAGE", ArrayExtensions.SafeRandomAccess(defaultDamageByLevel, level).ToString()),
			new Loc.KeywordValue("SCALE_DAMAGE", ArrayExtensions.SafeRandomAccess(damagePercentByLevel, level).ToString()),
		};
		return list.ToArray();
	}

	/// <summary>
	/// Must be called before volleys fire. damageRatio scales calculatedDamage for every bolt in
	/// the fan.
	/// </summary>
	public void SetMultiShot(int shotCount, float damageRatio)
	{
		isMultiShot = true;
		multiShotCount = shotCount;
		multiShotDamageRatio = damageRatio;
	}

	public override bool IsAttackMagic()
	{
		return true;
	}
}
