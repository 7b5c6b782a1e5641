/*
 * Launches a ring of projectiles after a short delay. OnStartMagic computes and caches the damage;
 * each server update then advances delayTime, and when it fires, bulletCount projectiles are
 * placed evenly on a circle around the cast start, all aimed at the cast target, after which the
 * skill despawns. Each projectile is picked at random from projectilePrefabs, instantiated,
 * initialized and spawned on the network in a fixed order, with staggering chosen by charging
 * tier.
 */
using Mirror;
using UnityEngine;

public class ActiveSkill_Projectile : ActiveSkill
{
    public string damageId = "Skill_LightningArrow";
    public GameObject[] projectilePrefabs = new GameObject[1];

    /// <summary>
    /// Default 0.66 seconds of server updates before the ring is released.
    /// </summary>
    public Timer delayTime = new Timer(0.66f);

    public float positionRadius = 0.5f;
    public int bulletCount = 3;

    [Header("Damage")]
    public float[] defaultDamageByLevel = { 16, 18, 20 };
    public string relatedDamage = "FireDamage";
    public float[] damagePercentByLevel = { 150, 160, 170 };
    /// <summary>
    /// Indexed by charging tier, not by level; tiers past the end fall back to the first entry.
    /// </summary>
    public int[] staggeringLevelByPower = { 1 };
    public EDamageElementalType damageElementalType = EDamageElementalType.Fire;
    public float externalForcePower = 1f;
    
    private float calculatedDamage = 0; // for cache
    
    public override int GetPossibleMaxLevel()
    {
        return Mathf.Max(base.GetPossibleMaxLevel(), defaultDamageByLevel.Length, damagePercentByLevel.Length, staggeringLevelByPower.Length);
    }

    protected override void OnStartMagic()
    {
        base.OnStartMagic();
        
        // Base plus scaled stat, then magic bonus, MP skill bonus and cost bonus, each applied to
        // the running total, then power.
        float damage = defaultDamageByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) + NetworkCaster.GetCustomStat(relatedDamage) * damagePercentByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) * 0.01f;
        damage += damage * NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f;
        damage += damage * MpSkillDamage * 0.01f;

        if (Cost > 0)
        {
            float costFactor = (float)base.Cost / 10f;
            float bonus = damage * (costFactor * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
            damage += bonus;
        }

        damage *= power;
        
        calculatedDamage = damage;
    }

    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        if (delayTime.Update(Time.deltaTime))
        {
            // Angle between neighbours: 3 bullets give 120 degrees, so they sit at 0, 120 and 240
            // degrees, positionRadius away from CastStartPos.
            float every = 360f / bulletCount;
            for (int x = 0; x < bulletCount; x++)
            {
                var pos = (Vector2)CastStartPos + BratavexUtility.GetVector2FromAngle(x * every) * positionRadius;
                var projectile = projectilePrefabs.GetRandom();
                var fullProjectile = Instantiate(projectile, pos, Quaternion.identity);
                var p = fullProjectile.GetComponent<ProjectileBase>();
                // OnSpawn and Initialize run before NetworkServer.Spawn and OnSpawnFinalized after
                // it, so initialization is done before the object is spawned on the network.
                p.OnSpawn();
                p.Initialize(
                    true,
                    EDamageFromType.Magic,
                    damageId,
                    calculatedDamage,
                    GetStaggeringLevel(),
                    externalForcePower,
                    NetworkCaster,
                    NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic),
                    CastStartHeight,
                    pos,
                    CastTargetPos,
                    null,null,0,damageElementalType);
                NetworkServer.Spawn(fullProjectile);
                p.OnSpawnFinalized();
                // Records which prefab the instance came from, using the prefab asset's name.
                p.spawnedPrefabName = projectile.name;
                OnCreateProjectile?.Invoke(p);
            }
            // Runs once, right after the whole ring is released.
            Despawn();
        }
    }

    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        var stat = KeywordDatabase.GetEntity(relatedDamage);
        // Starts at 1 so prefabs without an area-judgement component count as a single hit; null
        // entries are skipped and the largest attackCount wins.
        int maxHitCount = 1;
        foreach (var proj in projectilePrefabs)
        {
            if(proj)
            {
                var judge = proj.GetComponent<SpecialProjectile_AreaJudgement>();
                if (judge)
                {
                    maxHitCount = Mathf.Max(maxHitCount, judge.attackCount);				
                }
            }
        }
        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("STAT", stat.Name),
            new Loc.KeywordValue("DEFAULT_DAMAGE", defaultDamageByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
            new Loc.KeywordValue("SCALE_DAMAGE", damagePercentByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
            new Loc.KeywordValue("ATTACK_COUNT", maxHitCount.ToString())
        };
    }

    private int GetStaggeringLevel()
    {
        // Example: with {1} and charging tier 2 the tier is out of range, so entry 0 (value 1) is
        // used.
        if (ChargingTier >= staggeringLevelByPower.Length)
            return staggeringLevelByPower[0];
        return staggeringLevelByPower[ChargingTier];
    }

    public override bool IsAttackMagic()
    {
        return true;
    }
}
