/*
 * Fires several bullets from CastStartPos toward random hostile units near CastTargetPos.
 * OnStartMagic resets state and fixes the per-bullet damage from the charging-tier multiplier,
 * caster bonuses, MP cost and power. OnServerUpdate waits once for delayTime, guarded by isFired,
 * and starts FireCoroutine. The coroutine fires shots 0.1 seconds apart, rescanning targets before
 * each one, and then despawns the skill.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
public class ActiveSkill_FireBulletsToEnemies : ActiveSkill
{
    public string damageId = "Skill_CallLightning";
    public GameObject[] bulletPrefabByChargingTier = new GameObject[1];
    public float[] damageMultiplierByChargingTier = { 0.8f };
    public int[] staggeringLevelByChargingTier = new int[] { 1 };
    public Timer delayTime = new Timer(0.66f);

    /// <summary>
    /// Stops OnServerUpdate from starting FireCoroutine again while shots are still being fired.
    /// OnStartMagic resets it.
    /// </summary>
    private bool isFired;
    private List<UnitAvatar> targets = new List<UnitAvatar>();
    public int[] fireCountByChargingTier = new int[] { 1 };
    public int maxAttackNum = 5;
    public float aimRadius = 3f;
    private float calculatedDamage;
    protected override void OnStartMagic()
    {
        base.OnStartMagic();

        isFired = false;
        targets.Clear();

        // Damage starts from the tier multiplier alone, with no per-level base or stat scaling.
        // For example, 0.8 with a MagicDamageBonus of 25 becomes 1.0.
        float dmg = GetDamageMultiplier();
        dmg += dmg * (NetworkCaster.GetCustomStat(ECustomStat.MagicDamageBonus) / 100f); // + 마법 데미지 증가 %
        dmg += dmg * MpSkillDamage * 0.01f;

        if (Cost > 0)
        {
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

        if (!isFired && delayTime.Update(Time.deltaTime))
        {
            isFired = true;

            StartCoroutine(FireCoroutine());
        }
    }

    public override string GetEffectString(int level, bool calculateWithAP, float ap)
    {
        // The shown figure is ap times the tier multiplier only; the bonuses and power applied in
        // OnStartMagic are left out of it.
        var damageText = (ap * GetDamageMultiplier()).ToString();
        return Loc.Convert(base.GetEffectString(level, calculateWithAP, ap), new Loc.KeywordValue("DAMAGE", damageText));
    }

    GameObject GetBulletPrefab()
    {
        if (ChargingTier >= bulletPrefabByChargingTier.Length)
            return bulletPrefabByChargingTier[0];

        return bulletPrefabByChargingTier[ChargingTier];
    }

    float GetDamageMultiplier()
    {
        if (ChargingTier >= damageMultiplierByChargingTier.Length)
            return damageMultiplierByChargingTier[0];

        return damageMultiplierByChargingTier[ChargingTier];
    }

    int GetStaggeringLevel()
    {
        if (ChargingTier >= staggeringLevelByChargingTier.Length)
            return staggeringLevelByChargingTier[0];

        return staggeringLevelByChargingTier[ChargingTier];
    }

    /// <summary>
    /// This buffer is static and shared by every instance. The overlap query writes into it, and
    /// only the first numberOfTargets entries are read.
    /// </summary>
    static Collider2D[] cachedHits = new Collider2D[15];

    IEnumerator FireCoroutine()
    {
        // The shot count is read from fireCountByChargingTier with the Clamp mode and evaluated
        // again on each iteration.
        for (int i = 0; i < fireCountByChargingTier.SafeRandomAccess(ChargingTier, ArrayExtensions.ERandomAccessType.Clamp); i++)
        {
            // Targets are rescanned before every shot, so units that died or moved since the
            // previous shot are accounted for.
            List<UnitAvatar> results = new List<UnitAvatar>();
            int numberOfTargets = BratavexPhysics2D.OverlapCircle(CastTargetPos, aimRadius, cachedHits, CombatManager.Topdown1FLayerMask);
            for (int j = 0; j < numberOfTargets; j++)
            {
                var target = cachedHits[j].GetComponent<UnitAvatar>();
                // Keeps only living units whose faction is among the caster's hostile layers for
                // magic.
                if (target && !target.IsDead && CombatManager.ContainsAttackableFaction(NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), target.faction))
                {
                    results.Add(target);
                }
            }

            Vector3 targetPos;
            if (results.Count > 0)
            {
                targetPos = results.GetRandom().transform.position;
            }
            else
            {
                // With no valid target, the shot aims at a random point within one unit of
                // CastTargetPos.
                targetPos = CastTargetPos + (Vector3)Random.insideUnitCircle;
            }

            var bullet = Bullet.Pool.Spawn(GetBulletPrefab(), CastStartPos, true, EDamageFromType.Magic, damageId, calculatedDamage,
                GetStaggeringLevel(), 3f, NetworkCaster, NetworkCaster.GetHostileFactionLayers(EDamageFromType.Magic), CastStartHeight, CastStartPos, targetPos);

            OnCreateProjectile?.Invoke(bullet);
            // A wait follows every shot, including the last, so three shots take about 0.3 seconds
            // before Despawn.
            yield return new WaitForSeconds(0.1f);
        }

        Despawn();
    }

    public override bool IsAttackMagic()
    {
        return true;
    }
}
