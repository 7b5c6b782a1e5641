/*
 * Fires ice or flame spears from a charge that triggers automatically while the avatar is in
 * battle. OnUpdate activates chargingCharm whenever it is ready, and also turns direct weapon
 * hits, counted by OnAttackUnit when the ICESPEARWITHWEAPONATTACK stat is set, into extra
 * uncounted activations tagged WEAPON. chargingCharm's OnFire event calls FireSpear, whose
 * coroutine spawns volleys of spears. WEAPON-tagged spears fly along the weapon's aim, while
 * untagged ones sweep horizontally across a target's row; FROSTRELICFLAME switches the prefab and
 * element to fire.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

using Mirror;
using FMODUnity;

public class Charm_IceSpear : Charm_Basic, IAttackableCharm
{
    public GameObject bulletPrefab;
    public GameObject bulletPrefab_Flame;

    public ChargingCharm chargingCharm;

    [Header("Damage")]
    public string damageId = "Charm_IceSpear";
    public float defaultDamage = 10;
    public float[] damagePercentByLevel = { 50, 90, 140, 200, 280 };
    /// <summary>
    /// Spears per volley by level index; index 6 fires 2 spears each volley.
    /// </summary>
    public int[] fireCountByLevel = { 1, 1, 1, 1, 1, 1, 2, 2, 2 };
    /// <summary>
    /// Static 25-slot buffer shared by all instances for SearchTarget's box query.
    /// </summary>
    private static Collider2D[] cachedSearchHits = new Collider2D[25];

    /// <summary>
    /// Direct-attack hits counted by OnAttackUnit and consumed by OnUpdate in blocks of the
    /// staffAttackToActiveIceSpearCount constant.
    /// </summary>
    public int iceSpearWithWeaponAttackCount;

    public override Loc.KeywordValue[] BuildKeywords(UnitAvatar avatar, int level, int virtualLevelOffset, bool showAllLevel, bool ignoreAvatarStatus)
    {
        string iceDamageString;
        if (!showAllLevel)
            iceDamageString = damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)).ToString("#.#");
        else
            iceDamageString = damagePercentByLevel.SafeRandomAccess(0).ToString("#.#") + "→" + damagePercentByLevel.SafeRandomAccess(maxLevel).ToString();

        string countString;

        if (!showAllLevel)
            countString = fireCountByLevel.SafeRandomAccess(LevelToIdx(level)).ToString();
        else
            countString = fireCountByLevel.SafeRandomAccess(0).ToString() + "→" + fireCountByLevel.SafeRandomAccess(maxLevel).ToString();

        if (avatar && !ignoreAvatarStatus)
        {
            bool isFlame = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;

            float realDamage = defaultDamage + avatar.GetCustomStat(isFlame ? ECustomStat.FrostRelicFlameDamage : ECustomStat.FrostRelicDamage) * (damagePercentByLevel.SafeRandomAccess(LevelToIdx(level)) / 100f);
            int realCount = fireCountByLevel.SafeRandomAccess(LevelToIdx(level));

            // The per-spear damage gets xN appended when the level fires more than one spear, so
            // 46 with 2 spears reads 46x2.
            string counterString = realDamage.ToString("#");
            if (realCount > 1)
                counterString += "x" + realCount.ToString();

            return new[]
            {
                new Loc.KeywordValue("ELEMENTAL", isFlame ? "<tag=Elemental_Fire>" : "<tag=Elemental_Ice>"),
                new Loc.KeywordValue("ELEMENTALDAMAGE", isFlame ? "<tag=FireDamage>" : "<tag=IceDamage>"),
                new Loc.KeywordValue("TIME", chargingCharm.GetChargeTimer().ToString("0.#")),
                new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
                new Loc.KeywordValue("ICE_DMG", iceDamageString, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("COUNT", countString, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("DAMAGE", counterString, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            };
        }
        else
        {
            return new[]
            {
                new Loc.KeywordValue("ELEMENTAL", "<tag=Elemental_Ice>"),
                new Loc.KeywordValue("ELEMENTALDAMAGE", "<tag=IceDamage>"),
                new Loc.KeywordValue("TIME", chargingCharm.defaultChargeTimer.ToString("0.#")),
                new Loc.KeywordValue("DEF_DMG", defaultDamage.ToString("#.#")),
                new Loc.KeywordValue("ICE_DMG", iceDamageString, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("COUNT", countString, Charm_Basic.GetPositiveColor(virtualLevelOffset)),
                new Loc.KeywordValue("DAMAGE", defaultDamage.ToString("#"), Charm_Basic.GetPositiveColor(virtualLevelOffset)),
            };
        }
    }

    protected override void OnConnected(int instanceID)
    {
        base.OnConnected(instanceID);

        chargingCharm.SetAvatar(NetworkAvatar);
    }

    protected override void OnEnabledEffect()
    {
        base.OnEnabledEffect();

        // Paired with the removals in OnDisabledEffect, so both the hit counter and FireSpear stop
        // while the effect is off.
        NetworkAvatar.OnAttackUnit += OnAttackUnit;

        chargingCharm.EnableEffect();

        chargingCharm.OnFire += FireSpear;
    }

    protected override void OnDisabledEffect()
    {
        base.OnDisabledEffect();

        NetworkAvatar.OnAttackUnit -= OnAttackUnit;

        chargingCharm.DisableEffect();

        chargingCharm.OnFire -= FireSpear;
    }

    public override void OnCharmEffectRefreshed()
    {
        base.OnCharmEffectRefreshed();

        if (isServer)
        {
            chargingCharm.UpdateChargeTime();
        }
    }

    protected override void OnUpdate()
    {
        base.OnUpdate();

        // Dead avatars and peace mode skip both the automatic activation and the use of counted
        // hits, which stay stored until these checks pass.
        if (NetworkAvatar.IsDead) return;
        if (CombatManager.Instance.PeaceMode) return;

        if (NetworkAvatar.IsInBattle && chargingCharm.isAvailable)
        {
            chargingCharm.ActivateChargingCharm(1f);
        }

        // Subtracting the threshold keeps any surplus: with threshold 3 and 7 hits, one activation
        // fires leaving 4, the next frame fires again leaving 1. At most one weapon activation
        // happens per frame.
        if (iceSpearWithWeaponAttackCount > 0)
        {
            var iceSpearWithWeaponAttackCountAtLeast = KeywordDatabase.GetConstValue("staffAttackToActiveIceSpearCount");
            if (iceSpearWithWeaponAttackCount >= iceSpearWithWeaponAttackCountAtLeast)
            {
                iceSpearWithWeaponAttackCount -= iceSpearWithWeaponAttackCountAtLeast;
                chargingCharm.ActivateChargingCharmNoCount(1f, true, "WEAPON");
            }
        }
    }

    /// <summary>
    /// Nearest hostile, targetable unit within an 18 × 18 box around the avatar; equal distances
    /// keep the earlier hit.
    /// </summary>
    UnitAvatar SearchTarget()
    {
        Vector2 boxSize = new Vector2(18, 18);

        int cnt = BratavexPhysics2D.OverlapBox(NetworkAvatar.transform.position, boxSize, 0f, cachedSearchHits, CombatManager.Topdown1FLayerMask);

        UnitAvatar closestTarget = null;

        for (int i = 0; i < cnt; i++)
        {
            if (cachedSearchHits[i] == null) continue;

            var hitbox = cachedSearchHits[i].GetComponent<Hitbox>();
            if (hitbox == null) continue;

            var unit = hitbox.GetCombatBehaviour() as UnitAvatar;
            if (unit == null) continue;
            if (unit.IsDead) continue;
            if (unit == NetworkAvatar) continue;
            if (unit.canBeTarget.IsFalse()) continue;

            if (CombatManager.ContainsAttackableFaction(unit.GetHostileFactionLayers(), NetworkAvatar.faction))
            {
                if (closestTarget == null)
                {
                    closestTarget = unit;
                }
                else
                {
                    var prevDist = Vector3.Distance(closestTarget.transform.position, NetworkAvatar.transform.position);
                    var newDist = Vector3.Distance(unit.transform.position, NetworkAvatar.transform.position);

                    if (newDist < prevDist)
                        closestTarget = unit;
                }
            }
        }

        return closestTarget;
    }

    /// <summary>
    /// Picks the nearest attackable unit within 15 units of the fire position that lies in front of
    /// the aim. A non-negative dot product means within 90 degrees either side, so a unit straight
    /// behind gives -1 and is skipped. Distances are compared squared, and 15 squared is 225. A
    /// zero aim vector normalizes to zero, making every dot 0, so all units pass the direction
    /// test.
    /// </summary>
    UnitAvatar SearchTargetByWeaponDirection(Vector3 weaponFirePosition, Vector3 weaponFireDirection)
    {
        float maxDistance = 15f;
        float maxDistanceSqr = maxDistance * maxDistance;

        UnitAvatar closestTarget = null;
        float minDistanceSqr = float.MaxValue;

        Vector2 forwardDirection = ((Vector2)weaponFireDirection).normalized;

        foreach (var unit in CombatManager.Instance.AllCreatures)
        {
            if (unit == null) continue;
            if (unit.IsDead) continue;
            if (unit == NetworkAvatar) continue;
            if (unit.canBeTarget.IsFalse()) continue;
            if (!CombatManager.ContainsAttackableFaction(unit.GetHostileFactionLayers(), NetworkAvatar.faction)) continue;

            // The Vector3 difference becomes a Vector2, dropping z, so distance and angle are
            // measured in the plane.
            Vector2 directionToUnit = unit.transform.position - weaponFirePosition;
            float distanceSqr = directionToUnit.sqrMagnitude;

            if (distanceSqr > maxDistanceSqr) continue;

            Vector2 normalizedDirectionToUnit = directionToUnit.normalized;
            float dotProduct = Vector2.Dot(forwardDirection, normalizedDirectionToUnit);

            if (dotProduct < 0f) continue;

            if (distanceSqr < minDistanceSqr)
            {
                minDistanceSqr = distanceSqr;
                closestTarget = unit;
            }
        }

        return closestTarget;
    }

    void FireSpear(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        // Spear count comes from the current level and fireCount from the activation, so total
        // spears are their product.
        var spearCount = fireCountByLevel.SafeRandomAccess(CurrentLevelToIdx());

        StartCoroutine(FireSpearCoroutine(spearCount, fireCount, damageMultiplier, mpBonus, mpDamage_MaxMP, canRetrigger, parameter));
    }

    IEnumerator FireSpearCoroutine(int numberOfSpears, int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        var isFameRelic = NetworkAvatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;

        // Timing is 0.25 s after each spear plus 0.25 s after each volley; 2 volleys of 2 spears
        // take 1.5 s before any retrigger.
        for (var i = 0; i < fireCount; ++i)
        {
            for (var spear = 0; spear < numberOfSpears; ++spear)
            {
                // Recomputed per spear as base × multiplier × mpBonus + mpDamage_MaxMP.
                float realDamage = Charm_Basic.CalculateDamage(this);
                realDamage *= damageMultiplier;
                realDamage *= mpBonus;
                realDamage += mpDamage_MaxMP;

                Vector2 sp, ep;
                // WEAPON activations come from OnUpdate's hit counter; without a weapon controller
                // they fall back to the horizontal sweep.
                if (parameter == "WEAPON" && WeaponController)
                {
                    var weaponFirePosition = NetworkAvatar.transform.position;
                    var weaponFireDirection = WeaponController.aimedPositionClientside;

                    // Searches toward the aimed point; a found target replaces the aim point,
                    // otherwise the raw aim is kept.
                    var target = SearchTargetByWeaponDirection(weaponFirePosition, weaponFireDirection - weaponFirePosition);

                    if (target)
                        weaponFireDirection = target.transform.position;

                    var result = weaponFireDirection - weaponFirePosition;

                    // The spear runs along the aim line through the avatar, from 10 units behind
                    // it to 10 units ahead.
                    sp = weaponFirePosition - result.normalized * 10;
                    ep = weaponFirePosition + result.normalized * 10;
                }
                else
                {
                    var target = SearchTarget();
                    // Mathf.Sign returns 1 for zero, so dir is always -1 or +1 and picks the side
                    // the spear enters from.
                    var dir = Mathf.Sign(Random.Range(-1f, 1f));

                    var x = NetworkAvatar.transform.position.x + dir * 10;
                    // Integer Random.Range excludes its maximum, so without a target the row is
                    // the avatar's y plus -5 to 4.
                    var y = target ? target.transform.position.y : NetworkAvatar.transform.position.y + Random.Range(-5, +5);

                    // With dir +1 and avatar x 0, the spear starts at x 10 and ends at x 0, moving
                    // toward the avatar; dir -1 mirrors this from the left.
                    sp = new Vector2(x, y);
                    ep = sp + new Vector2(-dir * 10, 0);
                }

                var prefabToUse = isFameRelic ? bulletPrefab_Flame : bulletPrefab;

                var bullet = Bullet.Pool.Spawn(prefabToUse, sp, true, EDamageFromType.None, damageId, realDamage, 25, 2, NetworkAvatar,
                    NetworkAvatar.GetHostileFactionLayers(), motionDataBegin: sp, motionDataEnd: ep, elementalType: isFameRelic ? EDamageElementalType.Fire : EDamageElementalType.Ice, showSwingFx: true);

                bullet.swingId = "FROSTRELIC";

                yield return new WaitForSeconds(0.25f);
            }

            yield return new WaitForSeconds(0.25f);
        }

        if (canRetrigger)
        {
            yield return chargingCharm.CalculateRetriggerCoroutine(damageMultiplier);
        }
    }

    /// <summary>
    /// Trace: 10 plus frost stat 40 at 50% gives 30; FROSTRELICDAMAGE 10 raises it to 33;
    /// VOLUSPAUPGRADE 30 multiplies by 1.3 for 42.9.
    /// </summary>
    public float GetDamage(UnitAvatar avatar)
    {
        bool isFameRelic = avatar.GetCustomStatUnsafe("FROSTRELICFLAME") > 0;

        float damage = defaultDamage + avatar.GetCustomStat(isFameRelic ? ECustomStat.FrostRelicFlameDamage : ECustomStat.FrostRelicDamage) * (damagePercentByLevel.SafeRandomAccess(CurrentLevelToIdx()) / 100f);
        damage += damage * avatar.GetCustomStatUnsafe("FROSTRELICDAMAGE") / 100;

        int volusUpgrade = avatar.GetCustomStatUnsafe("VOLUSPAUPGRADE");
        if (volusUpgrade > 0)
        {
            damage *= (100 + volusUpgrade) / 100f;
        }

        return damage;
    }

    void OnAttackUnit(UnitAvatar avatar, DamageInstance instance)
    {
        // Any fromType other than DirectAttack is ignored, so only direct attacks feed the weapon
        // counter.
        if (instance.fromType != EDamageFromType.DirectAttack) return;

        //만약 무기 공격에 나갈 수 있게 되었다면
        if (NetworkAvatar.GetCustomStatUnsafe("ICESPEARWITHWEAPONATTACK") > 0)
        {
            iceSpearWithWeaponAttackCount++;
        }
    }
}
