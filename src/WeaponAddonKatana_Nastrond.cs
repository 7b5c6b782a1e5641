/*
 * A special attack with swing id 9999 opens a 0.8-second window, and a basic attack started inside
 * that window activates the charging charm. When the charm fires, a coroutine spawns one ice
 * wide-area explosion at once and then fireCount more at 0.35-second intervals. Each explosion
 * lands on the nearest hostile unit within an 18 by 18 box, or on a random point near the owner,
 * and clients are told to play an explosion effect there. If the charm allows it, the coroutine
 * then waits on the charm's retrigger coroutine.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WeaponAddonKatana_Nastrond : WeaponAddonCommon_StatusUnsafe
{
    [Header("Charging Charm")]
    public ChargingCharm chargingCharm;

    [Header("Damage")]
    public string damageId = "Weapon_Nastrond";
    /// <summary>
    /// Base damage before ice damage scaling; Activate adds the scaled IceDamage stat to it.
    /// </summary>
    public float defaultDamage = 10;
    public float damagePercent = 100;
    public GameObject attackPrefab;

    [Header("Explosion FX")]
    public GameObject explosionFxPrefab;

    [Header("Buffer")]
    float bufferTimer;

    /// <summary>
    /// Shared by all instances and reused for every search instead of allocating a new array.
    /// </summary>
    static Collider2D[] cachedSearchHits = new Collider2D[25];


    private void Update()
    {
        bufferTimer -= Time.deltaTime;
        if(bufferTimer <= 0)
        {
            bufferTimer = 0;
        }
    }

    protected override void OnEnableAddon()
    {
        base.OnEnableAddon();

        chargingCharm.SetAvatar(parent.Networkowner.unitAvatar);
        chargingCharm.EnableEffect();

        chargingCharm.OnFire += OnFire;
        parent.Networkowner.OnBeginSpecialAttackAnimation += OnBeginSpecialAttackAnimation;
        parent.Networkowner.OnBeginAttackAnimation += OnBeginAttackAnimation;
    }

    protected override void OnDisableAddon()
    {
        base.OnDisableAddon();

        chargingCharm.DisableEffect();
        chargingCharm.OnFire -= OnFire;

        parent.Networkowner.OnBeginSpecialAttackAnimation -= OnBeginSpecialAttackAnimation;
        parent.Networkowner.OnBeginAttackAnimation -= OnBeginAttackAnimation;
    }

    private void OnBeginSpecialAttackAnimation(int swingId)
    {
        // Only the special attack with swing id 9999 opens the window.
        if(swingId == 9999)
        {
            bufferTimer = 0.8f;
        }
    }

    private void OnBeginAttackAnimation(int swingId)
    {
        // A basic attack begun within 0.8 seconds of that special attack activates the charm;
        // later ones do nothing.
        if(bufferTimer > 0)
        {
            chargingCharm.ActivateChargingCharm();
        }
    }

    private void OnFire(int count, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        // The coroutine runs on this component, so the explosions it schedules stop if this object
        // is deactivated or destroyed.
        StartCoroutine(Activate(count, damageMultiplier, mpBonus, mpDamage_MaxMP, canRetrigger, parameter));
    }

    IEnumerator Activate(int fireCount, float damageMultiplier, float mpBonus, float mpDamage_MaxMP, bool canRetrigger, string parameter)
    {
        if (parent && parent.Networkowner)
        {
            UnitAvatar target = SearchTarget(parent.Networkowner.unitAvatar);
            // Aims at the nearest valid target or, when there is none, at a random point up to 4
            // units from the owner.
            Vector2 targetPosition = target ? target.transform.position : parent.Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * 4f;
            // With defaultDamage 10, damagePercent 100, IceDamage 40, FROSTRELICDAMAGE 50,
            // multiplier 2, mpBonus 1 and mpDamage_MaxMP 5: 10 + 40 = 50, +50% = 75, ×2 = 150, ×1
            // = 150, +5 = 155.
            float damage = defaultDamage + (parent.Networkowner.unitAvatar.GetCustomStat(ECustomStat.IceDamage) * (damagePercent / 100f));
            damage += damage * parent.Networkowner.unitAvatar.GetCustomStatUnsafe("FROSTRELICDAMAGE") / 100f;
            damage *= damageMultiplier;
            damage *= mpBonus;
            damage += mpDamage_MaxMP;
            GameObject bullet = Instantiate(attackPrefab, targetPosition, Quaternion.identity);
            WideAreaExplosion wideAreaExplosion = bullet.GetComponent<WideAreaExplosion>();

            wideAreaExplosion.damageId = damageId;
            wideAreaExplosion.damageElementalType = EDamageElementalType.Ice;
            wideAreaExplosion.Networkowner = parent.Networkowner.unitAvatar;
            wideAreaExplosion.attackFaction = parent.Networkowner.unitAvatar.GetHostileFactionLayers();
            wideAreaExplosion.damage = damage;
            wideAreaExplosion.Networksize = new Vector2(6, 4);
            wideAreaExplosion.NetworkonTransparentOnMultiplayer = true;
            wideAreaExplosion.swingId = "FROSTRELIC";
            NetworkServer.Spawn(bullet);
            RpcCreateExplosionFx(targetPosition);
        }
        // The first explosion happens before this wait and the loop adds fireCount more, so
        // fireCount 3 gives four explosions 0.35 seconds apart.
        yield return new WaitForSeconds(.35f);
        for (int i = 0; i < fireCount; i++)
        {
            // The owner is rechecked each step because it may be gone between waits. The wait sits
            // inside this check, so once the owner is missing the remaining iterations pass with
            // no delay and spawn nothing.
            if (parent && parent.Networkowner)
            {
                UnitAvatar target = SearchTarget(parent.Networkowner.unitAvatar);
                Vector2 targetPosition = target ? target.transform.position : parent.Networkowner.transform.position + (Vector3)UnityEngine.Random.insideUnitCircle * 4f;
                float damage = defaultDamage + (parent.Networkowner.unitAvatar.GetCustomStat(ECustomStat.IceDamage) * (damagePercent / 100f));
                damage += damage * parent.Networkowner.unitAvatar.GetCustomStatUnsafe("FROSTRELICDAMAGE") / 100f;
                damage *= damageMultiplier;
                damage *= mpBonus;
                damage += mpDamage_MaxMP;
                GameObject bullet = Instantiate(attackPrefab, targetPosition, Quaternion.identity);
                WideAreaExplosion wideAreaExplosion = bullet.GetComponent<WideAreaExplosion>();

                wideAreaExplosion.damageId = damageId;
                wideAreaExplosion.damageElementalType = EDamageElementalType.Ice;
                wideAreaExplosion.Networkowner = parent.Networkowner.unitAvatar;
                wideAreaExplosion.attackFaction = parent.Networkowner.unitAvatar.GetHostileFactionLayers();
                wideAreaExplosion.damage = damage;
                wideAreaExplosion.Networksize = new Vector2(6, 4);
                wideAreaExplosion.NetworkonTransparentOnMultiplayer = true;
                wideAreaExplosion.swingId = "FROSTRELIC";
                NetworkServer.Spawn(bullet);
                RpcCreateExplosionFx(targetPosition);
                yield return new WaitForSeconds(.35f);
            }
        }
        if(canRetrigger)
        {
            // Waits for the charm's retrigger coroutine to finish, passing on the same damage
            // multiplier.
            yield return chargingCharm.CalculateRetriggerCoroutine(damageMultiplier);
        }
    }

    /// <summary>
    /// Runs on each client to spawn the explosion sprite from a pool; the second argument is 1 when
    /// the local client owns the avatar and 0 otherwise.
    /// </summary>
    [ClientRpc]
    public void RpcCreateExplosionFx(Vector2 position)
    {
        SpriteFx fx = SpriteFx.Pool.Spawn(explosionFxPrefab, position);
        fx.SetTransparentOnMultiplayer(true, parent.Networkowner.unitAvatar.isOwned ? 1 : 0);
    }

    /// <summary>
    /// Returns the closest living, targetable, hostile unit in an 18 by 18 box around the avatar on
    /// the top-down 1F layer mask, skipping the avatar itself, or null if none is found.
    /// </summary>
    private UnitAvatar SearchTarget(UnitAvatar avatar)
    {
        Vector2 size = new Vector2(18f, 18f);

        int count = BratavexPhysics2D.OverlapBox(avatar.transform.position, size, 0, cachedSearchHits, CombatManager.Topdown1FLayerMask);


        UnitAvatar nearestTarget = null;
        for (int i = 0; i < count; i++)
        {
            Hitbox hitbox = cachedSearchHits[i].transform.GetComponent<Hitbox>();
            if (hitbox == null)
            {
                continue;
            }

            CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();

            if (!combatBehaviour)
            {
                continue;
            }

            UnitAvatar unit = combatBehaviour as UnitAvatar;
            if (!unit || unit.IsDead || unit == avatar)
            {
                continue;
            }

            if (unit.canBeTarget.IsFalse())
            {
                continue;
            }

            // A unit qualifies only if its hostile faction layers include the avatar's faction.
            if (!CombatManager.ContainsAttackableFaction(unit.GetHostileFactionLayers(), avatar.faction))
            {
                continue;
            }

            if (!nearestTarget)
            {
                nearestTarget = unit;
            }
            else
            {
                // Only a strictly shorter distance replaces the current nearest, so on a tie the
                // unit found first is kept.
                float distance = Vector3.Distance(nearestTarget.transform.position, avatar.transform.position);
                float currentDistance = Vector3.Distance(unit.transform.position, avatar.transform.position);

                if (currentDistance < distance)
                {
                    nearestTarget = unit;
                }
            }
        }


        return nearestTarget;
    }
}
