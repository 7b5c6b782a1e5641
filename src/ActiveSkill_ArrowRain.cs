/*
 * Casts a single ring of projectiles whose hits may frostbite the target. OnStartMagic works out
 * the damage once and keeps it in calculatedDamage. OnServerUpdate waits out delayTime, then
 * spawns bulletCount bullets spaced evenly on a circle around the cast start. Every bullet is
 * aimed at the cast target and carries that stored damage, and after the volley the skill
 * despawns. Each bullet's hit callback runs InflictFrostbite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ActiveSkill_ArrowRain : ActiveSkill
{
    /// <summary>
    /// When set, each bullet has homing switched on right after it is spawned.
    /// </summary>
    public bool turnOnHoming;

    // privates
    float calculatedDamage = 0;

    // locals
    public CharacterDebuff frostbiteDebuffPrefab;
    
	/// <summary>
	/// Takes the highest of the base limit and the tuning array lengths, so lengthening any of
	/// these arrays raises the level cap.
	/// </summary>
	public override int GetPossibleMaxLevel()
    {
		return Mathf.Max(base.GetPossibleMaxLevel(), defaultDamageByLevel.Length, damagePercentByLevel.Length, staggeringLevelByPower.Length);
	}

    protected override void OnStartMagic()
    {
        base.OnStartMagic();
        // The damage is the base value plus the related stat scaled by a percent, then raised by
        // magic bonus, skill bonus, MP bonus and power. Example at level 0: 16 + 20 × 150% = 46. A
        // 10% magic bonus makes that 50.6. With Cost 20 and MAGICMP 5 the MP bonus adds 50.6 × 2 ×
        // 0.05, giving 55.66 at power 1.
        float damage = ArrayExtensions.SafeRandomAccess(defaultDamageByLevel, Level) + NetworkCaster.GetCustomStat(relatedDamage) * ArrayExtensions.SafeRandomAccess(damagePercentByLevel, Level) * 0.01f;
        damage += damage * (NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f);
        damage += damage * (MpSkillDamage * 0.01f);
        if (Cost > 0)
        {
            float mpCostRatio = Cost / 10f;
            float bonusByMp = damage * (mpCostRatio * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
            damage += bonusByMp;
        }
        damage *= power;
        calculatedDamage = damage;
    }
    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        if (delayTime.Update(Time.deltaTime))
        {
            // With bulletCount 3 the angles are 0, 120 and 240 degrees, each positionRadius (0.5)
            // from CastStartPos. With a count of 0 the loop is skipped and the skill just
            // despawns.
            float deg = 360f / bulletCount;
            for (int i = 0; i < bulletCount; i++)
            {
                Vector2 offset = (Vector2)CastStartPos + BratavexUtility.GetVector2FromAngle(i * deg) * positionRadius;
                Bullet bullet = Bullet.Pool.Spawn(GetBulletPrefab(), offset, true, EDamageFromType.Magic,damageId, calculatedDamage, GetStaggeringLevel(), externalForcePower, NetworkCaster, NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), CastStartHeight, offset, CastTargetPos, null, (behaviour, instance, pb)=> {
                    // Frostbite on hit
                    InflictFrostbite(behaviour, instance, pb);
                }, 0, damageElementalType);
                OnCreateProjectile?.Invoke(bullet);
                if (turnOnHoming)
                {
                    bullet.TurnOnHoming(true);
                }
            }
            // Only one volley is fired per cast, and the skill despawns straight after it.
            Despawn();
        }
    }
    private void InflictFrostbite(CombatBehaviour behaviour, DamageInstance instance, ProjectileBase pb)
    {
        // Frostbite applies only when both the hit object and the damage origin are UnitAvatar
        // instances.
        if (behaviour != null)
        {
            UnitAvatar target = behaviour as UnitAvatar;
            if (target != null)
            {
                if (instance.origin != null)
                {
                    UnitAvatar attacker = instance.origin as UnitAvatar;
                    if (attacker != null)
                    {
                        // Integer Random.Range gives 0 to 99. So debuffPercent 10 passes on 0–9
                        // (10%), and a value of 10.5 passes on 0–10 (11%).
                        if (UnityEngine.Random.Range(0, 100) < debuffPercent)
                        {
                            target.ApplyDebuff(frostbiteDebuffPrefab, attacker);
                        }
                    }
                }
            }
        }
    }
    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        KeywordEntity damageEntity = KeywordDatabase.GetEntity(relatedDamage);
        // CHANCE uses the format 0.#, so 10 prints as 10 and 12.5 as 12.5.
        var list = new List<Loc.KeywordValue>() {
            new Loc.KeywordValue("STAT", damageEntity.Name),
            new Loc.KeywordValue("DEFAULT_DAMAGE", ArrayExtensions.SafeRandomAccess(defaultDamageByLevel, level).ToString()),
            new Loc.KeywordValue("SCALE_DAMAGE", ArrayExtensions.SafeRandomAccess(damagePercentByLevel, level).ToString()),
            new Loc.KeywordValue("CHANCE", debuffPercent.ToString("0.#")),
        };
        return list.ToArray();
    }
    
	public string damageId = "Skill_ArrowRain";

    [Header("Damage")]
    public float[] defaultDamageByLevel = new float[] { 16, 18, 20 };
    public string relatedDamage = "FireDamage";
    public float[] damagePercentByLevel = new float[] { 150, 160, 170 };
    public GameObject[] bulletPrefabByPower = new GameObject[1];
    public int[] staggeringLevelByPower = new int[] { 1 };
    public EDamageElementalType damageElementalType = EDamageElementalType.Fire;
    public float externalForcePower = 1;

    public Timer delayTime = new Timer(0.66f);
    public float positionRadius = 0.5f;
    public int bulletCount = 3;

    [Header("Debuff")]
    public float debuffPercent = 10f; // percent

    GameObject GetBulletPrefab()
    {
        // A charging tier past the end of the array falls back to the first entry. With the
        // default one-entry array, every tier uses index 0.
        if (ChargingTier >= bulletPrefabByPower.Length)
        {
            return bulletPrefabByPower[0];
        }
        return bulletPrefabByPower[ChargingTier];
    }
    int GetStaggeringLevel()
    {
        if (ChargingTier >= staggeringLevelByPower.Length)
        {
            return staggeringLevelByPower[0];
        }
        return staggeringLevelByPower[ChargingTier];
    }

	public override bool IsAttackMagic()
	{
		return true;
	}
}
