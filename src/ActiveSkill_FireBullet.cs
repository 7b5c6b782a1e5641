/*
 * Fires one fire-element volley per cast. OnStartMagic computes the per-bullet damage once from
 * the level tables, caster stats, MP cost and power, and stores it in calculatedDamage.
 * OnServerUpdate waits for delayTime, spawns bulletCount pooled bullets on a circle around
 * CastStartPos, all aimed at CastTargetPos, then despawns the skill. The charging tier picks the
 * prefab and the stagger level.
 */
using UnityEngine;
/// <summary>
/// 여러방향으로 발사하는 불꽃화살
/// </summary>
public class ActiveSkill_FireBullet : ActiveSkill
{
    public string damageId = "Skill_LightningArrow";
    public GameObject[] bulletPrefabByPower = new GameObject[1];
    public Timer delayTime = new Timer(0.66f);
    public float positionRadius = 0.5f;
    public int bulletCount = 3; // 총알 갯수

    [Header("Damage")]

    public float[] defaultDamageByLevel = new float[] { 16f, 18f, 20f };
    public string relatedDamage = nameof(ECustomStat.FireDamage);
    public float[] damagePercentByLevel = new float[] { 150f, 160f, 170f };
    public int[] staggeringLevelByPower = new int[] { 1 }; // 경직 정도

    public EDamageElementalType damageElementalType = EDamageElementalType.Fire;
    public float externalForcePower = 1f;

    public bool turnOnHoming = false; // 총알들 유도 처리
    /// <summary>
    /// Set in OnStartMagic and reused for every bullet, so stat changes during the delay do not
    /// alter it.
    /// </summary>
    private float calculatedDamage;

    /// <summary>
    /// 생각해보니 클라도 최대 레벨을 알아야함<br/>
    ///  왜냐면 Level Up 컷이 다르기 때문
    /// </summary>
    /// <returns></returns>
    public override int GetPossibleMaxLevel()
    {
        // Taking the maximum lets a longer per-level table raise the level cap above the base
        // value.
        return Mathf.Max(base.GetPossibleMaxLevel(), defaultDamageByLevel.Length, damagePercentByLevel.Length, staggeringLevelByPower.Length); // 가장 큰걸 반환
    }

    protected override void OnStartMagic()
    {
        base.OnStartMagic();

        // The level entry is added to the related stat scaled by a percentage: entries 16 and 150%
        // with a stat of 10 give 16 + 10 × 1.5 = 31.
        float dmg = defaultDamageByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) + NetworkCaster.GetCustomStat(relatedDamage) * damagePercentByLevel.SafeRandomAccess(Level, ArrayExtensions.ERandomAccessType.Clamp) * 0.01f;
        // The bonuses compound: a MagicDamageBonus of 20 turns 31 into 37.2, and MpSkillDamage
        // then applies on top of that result.
        dmg += dmg * NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) * 0.01f;
        dmg += dmg * MpSkillDamage * 0.01f;

        if (Cost > 0)
        {
            // The float cast keeps fractions: Cost 20 gives 2, and a MAGICMP stat of 5 then adds 2
            // × 0.05, which is 10% of dmg.
            float costByPercent = (float)Cost / 10;
            float mpToPercent = dmg * (costByPercent * (NetworkCaster.GetCustomStatUnsafe("MAGICMP") * 0.01f));
            dmg += mpToPercent;
        }
        dmg *= power;
        calculatedDamage = dmg;
    }

    protected override void OnServerUpdate()
    {
        base.OnServerUpdate();

        if (delayTime.Update(Time.deltaTime))
        {
            // With 3 bullets the step is 120, placing them at angles 0, 120 and 240, each
            // positionRadius away from CastStartPos.
            float angle = 360.0f / bulletCount;

            for (int i = 0; i < bulletCount; i++)
            {
                Vector2 pos = (Vector2)CastStartPos + BratavexUtility.GetVector2FromAngle(i * angle) * positionRadius;

                var bullet = Bullet.Pool.Spawn(GetBulletPrefab(), pos, true, EDamageFromType.Magic, damageId, calculatedDamage, GetStaggeringLevel(), externalForcePower,
                NetworkCaster, NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), CastStartHeight, pos, CastTargetPos, null, null, 0, damageElementalType);

                OnCreateProjectile?.Invoke(bullet);

                if (turnOnHoming)
                    bullet.TurnOnHoming();
            }

            Despawn();
        }
    }

    public override Loc.KeywordValue[] BuildKeywords(int level)
    {
        var keyword = KeywordDatabase.GetEntity(relatedDamage);

        return new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("STAT", keyword.Name),
            new Loc.KeywordValue("DEFAULT_DAMAGE", defaultDamageByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
            new Loc.KeywordValue("SCALE_DAMAGE", damagePercentByLevel.SafeRandomAccess(level, ArrayExtensions.ERandomAccessType.Clamp).ToString()),
        };
    }

    GameObject GetBulletPrefab()
    {
        // A tier past the end of the table falls back to entry 0, so with one prefab every tier
        // uses that prefab.
        if (ChargingTier >= bulletPrefabByPower.Length)
            return bulletPrefabByPower[0];

        return bulletPrefabByPower[ChargingTier];
    }

    int GetStaggeringLevel()
    {
        if (ChargingTier >= staggeringLevelByPower.Length)
            return staggeringLevelByPower[0];

        return staggeringLevelByPower[ChargingTier];
    }

    public override bool IsAttackMagic()
    {
        return true;
    }
}
