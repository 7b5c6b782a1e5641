/*
 * Runs two boss attack patterns on the server, plus helpers that end and clean up the darkness
 * attack. The fall guys pattern splits the diamond floor grid into regions and adds a shield worth
 * half of max HP. After a start delay it scans alive players' cells at a fixed interval, and each
 * occupied region cracks once, on every cell. On the hard pattern it also fires bullets from the
 * arena edge. The in-and-out pattern shows a circle indicator, then runs an outer strike and an
 * inner strike in a chosen order. Clients receive seeds so they can rebuild the pillar effect
 * layouts locally. Both patterns only start when currentAction is None, and each resets it when it
 * finishes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using Steamworks;
using System;

public partial class Unit_QQQBoss : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// Where isServer is false on an attack, only the slam stop and hand reset take effect;
    /// isClearEnd is set only on attacks this peer also runs as server.
    /// </summary>
    [ClientRpc]
    private void RpcEndDarknessAttack()
    {
        StopDarknessSlams();
        ResetDarknessHands();

        foreach (var attack in darknessSpawnedAttacks)
        {
            if (attack && attack.isServer)
                attack.isClearEnd = true;
        }
    }

    /// <summary>
    /// Hands that are missing or inactive are skipped and keep their current animation.
    /// </summary>
    private void ResetDarknessHands()
    {
        if (darknessHandL && darknessHandL.gameObject.activeSelf)
            darknessHandL.PlayShow();

        if (darknessHandR && darknessHandR.gameObject.activeSelf)
            darknessHandR.PlayShow();
    }

    /// <summary>
    /// Clearing after stopping means a later call never stops coroutine handles that have already
    /// finished.
    /// </summary>
    private void StopDarknessSlams()
    {
        foreach (Coroutine C in darknessSlamCoroutines)
        {
            if (C != null) StopCoroutine(C);
        }
        darknessSlamCoroutines.Clear();
    }

    /// <summary>
    /// Only the server destroys the attacks, but every peer clears its list so no stale references
    /// remain.
    /// </summary>
    private void ForceDestroyDarknessAttacks()
    {
        if (isServer)
        {
            foreach (QQQBossDarknessAttack attack in darknessSpawnedAttacks)
            {
                if (attack)
                    attack.ForceDestroy();
            }
        }

        darknessSpawnedAttacks.Clear();
    }

    /// <summary>
    /// Returns with no effect while another action runs or the boss environment is missing.
    /// </summary>
    [Server]
    public void FallGuysAttack()
    {
        if (currentAction != EAnimation.None)
            return;

        if (!bossEnvironmentOnServer)
            return;

        // With more than one entry in the player list the multiplayer region count is used; a solo
        // run uses fallGuysRegionCount.
        int regionCount = PlayerSpawner.MultiplayerList.Count > 1 ? fallGuysRegionCountMultiplayer : fallGuysRegionCount;
        QQQBossFallGuysGridPartitionBuilder.Build(
            bossEnvironmentOnServer.diamondGridWidth,
            bossEnvironmentOnServer.diamondGridHeight,
            regionCount,
            out int[,] cellRegionMap,
            out List<List<Vector2Int>> regions);

        // If Build gives no map, the map and regions from an earlier call are kept; if none was
        // ever built, the check below aborts.
        if (cellRegionMap != null && regions != null)
        {
            fallGuysCellRegionMap = cellRegionMap;
            fallGuysRegions.Clear();
            fallGuysRegions.AddRange(regions);
        }

        if (fallGuysCellRegionMap == null)
            return;

        // Setting the action first makes a repeat call return at the top, and it enables
        // UpdateFallGuysPlayerScan, which only runs during FallGuys.
        NetworkcurrentAction = EAnimation.FallGuys;
        fallGuysCoroutine = StartCoroutine(FallGuysAttackCoroutine());
    }

    /// <summary>
    /// Timeline: phase 1 with shield, optional start delay, phase 2 with detection and bullets for
    /// fallGuysPatternDuration, then 1.5 seconds of grace before cleanup.
    /// </summary>
    private IEnumerator FallGuysAttackCoroutine()
    {
        NetworkfallGuysAnimationPhase = 1;

        // A shield left from an earlier run is removed first, so only one FALL_GUYS_SHIELD is ever
        // applied.
        if (fallGuysShieldApplied)
        {
            fallGuysShieldApplied = false;
            RemoveShield("FALL_GUYS_SHIELD");
        }

        // For example, MaxHp 10000 gives a 5000-point shield.
        AddShield(MaxHp * 0.5f, "FALL_GUYS_SHIELD");
        fallGuysShieldApplied = true;

        if (fallGuysAnimationStartDelay > 0f)
        {
            yield return new WaitForSeconds(fallGuysAnimationStartDelay);
        }

        NetworkfallGuysAnimationPhase = 2;
        fallGuysGridDetectionEnabled = true;
        // Starting the timer at the interval makes the first UpdateFallGuysPlayerScan call scan at
        // once, since the timer plus frame time is already at or above the interval.
        fallGuysPlayerScanTimer = fallGuysPlayerScanInterval;
        StartFallGuysPerimeterBullets();

        float duration = fallGuysPatternDuration;

        // Counts down by frame time and stops early once the last pattern is ready.
        while (duration > 0f)
        {
            duration -= Time.deltaTime;

            if (isLastPatternReady)
                break;

            yield return null;
        }

        // Detection stops first, so no new regions crack during the 1.5-second wait before
        // cleanup.
        fallGuysGridDetectionEnabled = false;
        yield return new WaitForSeconds(1.5f);

        EndFallGuysAttack();
        // The flag guards against removing the shield twice.
        if (fallGuysShieldApplied)
        {
            fallGuysShieldApplied = false;
            RemoveShield("FALL_GUYS_SHIELD");
        }
    }

    [AnimatorEvent("폴가이즈 Fx 생성")]
    public void CreateFallGuysFx()
    {
        if (fallGuysFxPrefab)
            SpriteFx.Pool.Spawn(fallGuysFxPrefab, transform.position, null);
    }

    /// <summary>
    /// Throttles scanning and resets the timer to zero, which drops any overshoot. With a
    /// 0.5-second interval and 0.02-second frames, a scan runs every 25 frames.
    /// </summary>
    private void UpdateFallGuysPlayerScan()
    {
        if (!fallGuysGridDetectionEnabled || currentAction != EAnimation.FallGuys)
            return;

        fallGuysPlayerScanTimer += Time.deltaTime;

        if (fallGuysPlayerScanTimer < fallGuysPlayerScanInterval)
            return;

        fallGuysPlayerScanTimer = 0f;
        ScanFallGuysPlayerRegions();
    }

    /// <summary>
    /// Gathers the region of each alive player standing on a valid cell, skipping regions already
    /// used. The HashSet makes two players in one region trigger it only once.
    /// </summary>
    private void ScanFallGuysPlayerRegions()
    {
        if (!bossEnvironmentOnServer)
            return;

        HashSet<int> regionIds = new HashSet<int>();

        foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
        {
            if (!spawner || !spawner.PlayerAvatar || spawner.PlayerAvatar.IsDead)
                continue;

            Vector3 playerPosition = spawner.PlayerAvatar.transform.position;

            if (!bossEnvironmentOnServer.TryGetDiamondCellIndex(playerPosition, out Vector2Int cellIndex))
                continue;

            if (!TryGetFallGuysRegionId(cellIndex.x, cellIndex.y, out int regionId))
                continue;

            if (fallGuysUsedRegionIds.Contains(regionId))
                continue;

            regionIds.Add(regionId);
        }

        foreach (int regionId in regionIds)
        {
            ActivateFallGuysRegion(regionId);
        }
    }

    private void ActivateFallGuysRegion(int regionId)
    {
        // HashSet.Add returns false for a region already used, so each region cracks at most once
        // until EndFallGuysAttack clears the set.
        if (!fallGuysUsedRegionIds.Add(regionId))
            return;

        foreach (Vector2Int cellIndex in GetFallGuysRegionCells(regionId))
        {
            CreateFallGuysTileCrack(cellIndex);
        }
    }

    /// <summary>
    /// Creates one crack per cell, parented to the boss's parent. Invalid cells, and cells whose
    /// crack still exists, are skipped. A crack that was destroyed at the same cell is replaced. If
    /// the prefab has no QQBossAreaCrack, the spawned object is destroyed. Damage is standard
    /// damage times fallGuysTileCrackDamageRatio, and each crack's destroy timer is set to 60
    /// seconds.
    /// </summary>
    [Server]
    private void CreateFallGuysTileCrack(Vector2Int cellIndex)
    {
        if (!bossEnvironmentOnServer || !fallGuysTileCrackPrefab)
            return;

        if (!bossEnvironmentOnServer.IsDiamondCellIndexValid(cellIndex.x, cellIndex.y))
            return;

        if (fallGuysTileCrackSpawnedList.TryGetValue(cellIndex, out QQBossAreaCrack existingCrack) && existingCrack)
            return;

        Vector3 cellPosition = bossEnvironmentOnServer.GetDiamondCellCenter(cellIndex.x, cellIndex.y);

        GameObject crackObj = Instantiate(fallGuysTileCrackPrefab, cellPosition, Quaternion.identity, transform.parent);
        QQBossAreaCrack crack = crackObj.GetComponent<QQBossAreaCrack>();

        if (crack == null)
        {
            Destroy(crackObj);
            return;
        }

        crack.Initialize(this, RequestStandardDamage() * fallGuysTileCrackDamageRatio);
        crack.destroyTimer.time = 60f;
        fallGuysTileCrackSpawnedList[cellIndex] = crack;

        NetworkServer.Spawn(crackObj);
    }

    /// <summary>
    /// With force set, cracks are network-destroyed at once; otherwise each gets RequestDestroy. On
    /// a non-server peer nothing is destroyed, but the dictionary is still emptied.
    /// </summary>
    private void ClearFallGuysDamageZones(bool force = false)
    {
        foreach (QQBossAreaCrack crack in fallGuysTileCrackSpawnedList.Values)
        {
            if (!crack || !isServer)
                continue;

            if (force)
                NetworkServer.Destroy(crack.gameObject);
            else
                crack.RequestDestroy();
        }

        fallGuysTileCrackSpawnedList.Clear();
    }

    /// <summary>
    /// Resets all pattern state. force is passed on to StopFallGuysPerimeterBullets, so without it
    /// bullets already in flight stay and only spawning stops. currentAction goes back to None only
    /// if it is still FallGuys, so another action that has started is not overwritten.
    /// </summary>
    [Server]
    private void EndFallGuysAttack(bool force = false)
    {
        if (fallGuysCoroutine != null)
        {
            StopCoroutine(fallGuysCoroutine);
            fallGuysCoroutine = null;
        }

        fallGuysGridDetectionEnabled = false;
        fallGuysPlayerScanTimer = 0f;
        fallGuysUsedRegionIds.Clear();

        ClearFallGuysDamageZones(force);
        StopFallGuysPerimeterBullets(force);

        NetworkfallGuysAnimationPhase = 0;
        DisablePatternStunImmunity(ref fallGuysStunImmunityApplied);

        if (currentAction == EAnimation.FallGuys)
            NetworkcurrentAction = EAnimation.None;
    }

    [Server]
    private void StartFallGuysPerimeterBullets()
    {
        // Bullets only run while the hard pattern is active. Any earlier spawner is stopped first,
        // so only one runs at a time.
        if (!HardPatternActivated)
            return;

        StopFallGuysPerimeterBullets(false);
        fallGuysPerimeterBulletCoroutine = StartCoroutine(FallGuysPerimeterBulletCoroutine());
    }

    private IEnumerator FallGuysPerimeterBulletCoroutine()
    {
        // The conditions are checked again after the random wait, because the pattern can end or
        // the boss can die during it.
        while (currentAction == EAnimation.FallGuys && !isLastPatternReady && !IsDead)
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(fallGuysPerimeterBulletIntervalMin, fallGuysPerimeterBulletIntervalMax));

            if (currentAction != EAnimation.FallGuys || isLastPatternReady || IsDead)
                break;

            SpawnFallGuysPerimeterBullet();
        }

        // Clearing the handle on a natural exit lets StopFallGuysPerimeterBullets see that no
        // spawner is running.
        fallGuysPerimeterBulletCoroutine = null;
    }

    [Server]
    private void SpawnFallGuysPerimeterBullet()
    {
        if (!fallGuysPerimeterBulletPrefab)
            return;

        // Iterating backwards keeps RemoveAt from skipping elements while destroyed bullets are
        // pruned.
        for (int i = fallGuysPerimeterBulletInstances.Count - 1; i >= 0; i--)
        {
            if (!fallGuysPerimeterBulletInstances[i])
                fallGuysPerimeterBulletInstances.RemoveAt(i);
        }

        Vector2 bossZoneCenter = GetBossZoneCenterPosition();
        float spawnAngle = UnityEngine.Random.Range(0f, 360f);
        // The direction is scaled by (R, R*0.5), so spawn points lie on an ellipse whose vertical
        // reach is half its horizontal reach.
        Vector3 spawnPosition = bossZoneCenter + (Vector2)(BratavexUtility.GetVector2FromAngle(spawnAngle) * new Vector2(fallGuysPerimeterBulletSpawnRadius, fallGuysPerimeterBulletSpawnRadius * 0.5f));
        spawnPosition.z = transform.position.z;

        Vector2 targetPosition;
        // With probability fallGuysPerimeterBulletPlayerAimChance (0.3 means 30%), the bullet aims
        // at a random alive player. Otherwise, or when nobody is alive, it aims at a random point
        // inside the aim radius around the zone center; a negative radius is clamped to 0.
        if (!(UnityEngine.Random.value < fallGuysPerimeterBulletPlayerAimChance) || !TryGetRandomAlivePlayerPosition(out targetPosition))
        {
            targetPosition = bossZoneCenter + UnityEngine.Random.insideUnitCircle * Mathf.Max(0f, fallGuysPerimeterBulletAimRadius);
        }

        // The bullet is initialized with the angle from its spawn point toward the chosen target.
        float targetAngle = BratavexUtility.GetAngleFromVector(targetPosition - (Vector2)spawnPosition);
        GameObject bulletObj = Instantiate(fallGuysPerimeterBulletPrefab, spawnPosition, Quaternion.identity);
        QQBossBulletHell bullet = bulletObj.GetComponent<QQBossBulletHell>();

        bullet.Initialize(this, targetAngle, RequestStandardDamage() * fallGuysPerimeterBulletDamageRatio);
        NetworkServer.Spawn(bulletObj);
        fallGuysPerimeterBulletInstances.Add(bullet);
    }

    /// <summary>
    /// Always stops the spawner. Existing bullets are destroyed only when clearBullets is set and
    /// this peer is the server.
    /// </summary>
    private void StopFallGuysPerimeterBullets(bool clearBullets)
    {
        if (fallGuysPerimeterBulletCoroutine != null)
        {
            StopCoroutine(fallGuysPerimeterBulletCoroutine);
            fallGuysPerimeterBulletCoroutine = null;
        }

        if (!clearBullets || !isServer)
            return;

        foreach (QQBossBulletHell bullet in fallGuysPerimeterBulletInstances)
        {
            if (bullet)
                NetworkServer.Destroy(bullet.gameObject);
        }

        fallGuysPerimeterBulletInstances.Clear();
    }

    /// <summary>
    /// Returns false with Vector2.zero when no living avatar is found; otherwise it picks one
    /// living player's position.
    /// </summary>
    private static bool TryGetRandomAlivePlayerPosition(out Vector2 position)
    {
        List<PlayerAvatar> alivePlayers = new List<PlayerAvatar>();

        foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
        {
            if (!spawner || !spawner.PlayerAvatar || spawner.PlayerAvatar.IsDead)
                continue;

            alivePlayers.Add(spawner.PlayerAvatar);
        }

        if (alivePlayers.Count == 0)
        {
            position = Vector2.zero;
            return false;
        }

        position = alivePlayers.GetRandom().transform.position;
        return true;
    }

    /// <summary>
    /// Target and RandomPos need a target transform, but PlayerPos does not. Clients pass the
    /// checks and then do nothing; only the server sets up the attack.
    /// </summary>
    public void InAndOutAttack(EInAndOutAttackType attackType, Transform target = null)
    {
        if (currentAction != EAnimation.None)
            return;

        if (attackType == EInAndOutAttackType.Target || attackType == EInAndOutAttackType.RandomPos)
        {
            if (!target)
                return;
        }

        if (isServer)
        {
            NetworkcurrentAction = EAnimation.InAndOutAttack;
            currentInAndOutAttackType = attackType;

            // Target stores the transform and a snapshot of its position. RandomPos clears
            // patternTarget and picks a point near the target instead.
            if (attackType == EInAndOutAttackType.Target)
            {
                patternTarget = target;
                NetworkpreviousPatternTargetPos = patternTarget.position;
            }
            else if (attackType == EInAndOutAttackType.RandomPos)
            {
                patternTarget = null;
                NetworkinAndOutRandomPos = GetInAndOutRandomPositionNearTarget(target.position);
            }

            if (attackType == EInAndOutAttackType.Target)
            {
                // Mathf.Sign returns 1 for zero, so a target straight above or below makes the
                // boss face right.
                RpcLookTarget((int)Mathf.Sign(target.position.x - transform.position.x));
            }
            else if (attackType == EInAndOutAttackType.RandomPos)
            {
                RpcLookTarget((int)Mathf.Sign(inAndOutRandomPos.x - transform.position.x));
            }

            // Order codes: 0 is the outer strike and 1 is the inner strike. PlayerPos and
            // RandomPos pick the order 50/50; Target always strikes outer first.
            List<int> attackOrder = new List<int>();

            if (attackType == EInAndOutAttackType.PlayerPos || attackType == EInAndOutAttackType.RandomPos)
            {
                if (UnityEngine.Random.value > 0.5f)
                {
                    attackOrder.Add(0);
                    attackOrder.Add(1);
                }
                else
                {
                    attackOrder.Add(1);
                    attackOrder.Add(0);
                }
            }
            else
            {
                attackOrder.Add(0);
                attackOrder.Add(1);
            }

            // For PlayerPos the center stays at the boss's own position.
            Vector2 attackCenter = transform.position;
            if (attackType == EInAndOutAttackType.Target)
                attackCenter = previousPatternTargetPos;
            else if (attackType == EInAndOutAttackType.RandomPos)
                attackCenter = inAndOutRandomPos;

            currentInAndOutCircle = Instantiate(inAndOutCirclePrefab, attackCenter, Quaternion.identity);
            NetworkServer.Spawn(currentInAndOutCircle.gameObject);

            // 5.625 matches the inner strike radius. When the outer strike comes first, the
            // indicator instead shows the outer safe radius, using the Target-specific value for
            // Target.
            float safeRadius = 5.625f;

            if (attackOrder[0] == 0)
            {
                if (attackType == EInAndOutAttackType.Target)
                    safeRadius = inAndOutTargetOuterSafeRadius;
                else
                    safeRadius = inAndOutOuterSafeRadius;
            }

            if(attackType == EInAndOutAttackType.Target)
            {
                // Target's circle follows the target transform, RandomPos uses a fixed point, and
                // PlayerPos follows the boss. The 1.8 matches the coroutine's opening wait.
                currentInAndOutCircle.SetTargetAndRadius(patternTarget.transform, safeRadius, 1.8f);
            }
            else if(attackType == EInAndOutAttackType.RandomPos)
            {
                currentInAndOutCircle.SetTargetAndRadius(inAndOutRandomPos, safeRadius, 1.8f);
            }
            else if(attackType == EInAndOutAttackType.PlayerPos)
            {
                currentInAndOutCircle.SetTargetAndRadius(transform, safeRadius, 1.8f);
            }

            inAndOutAttackCoroutine = StartCoroutine(InAndOutAttackCoroutine(attackOrder, attackType));
        }
    }

    [AnimatorEvent]
    public void CreateInAndOutAttackFx()
    {
        // Setting the x scale to the body direction mirrors the effect to match facing.
        if (inAndOutAttackStartFxPrefab)
        {
            var fx = Instantiate(inAndOutAttackStartFxPrefab, transform.position, Quaternion.identity);
            fx.transform.localScale = new Vector3(TopdownRigidbody.Direction, 1, 1);
        }
    }

    /// <summary>
    /// After the 1.8-second indicator, it removes the circle and recomputes the same center as the
    /// setup. If the last pattern is not ready, it waits 0.2 seconds and runs two strikes in
    /// attackOrder. Each strike sends a warning, waits its warning time plus 0.35 seconds, then
    /// hits, then waits inAndOutSecondAttackDelay.
    /// </summary>
    private IEnumerator InAndOutAttackCoroutine(List<int> attackOrder, EInAndOutAttackType attackType)
    {
        yield return new WaitForSeconds(1.8f);

        if (currentInAndOutCircle)
        {
            currentInAndOutCircle.EndRequest();
            currentInAndOutCircle = null;
        }

        // Target uses the position snapshot taken at setup, not the live transform, so the strikes
        // land where the target stood then.
        Vector2 attackCenter = transform.position;

        if (attackType == EInAndOutAttackType.Target)
            attackCenter = previousPatternTargetPos;
        else if (attackType == EInAndOutAttackType.RandomPos)
            attackCenter = inAndOutRandomPos;

        if (!isLastPatternReady)
        {
            yield return new WaitForSeconds(0.2f);

            for (int i = 0; i < 2; i++)
            {
                if (attackOrder[i] == 0)
                {
                    Vector2 fieldCenter = GetBossZoneCenterPosition();
                    float outerWarningTime = GetInAndOutOuterWarningTime(attackType);

                    RpcCreateInAndOutOuterWarning(fieldCenter, attackCenter, attackType, outerWarningTime);
                    // The extra 0.35 seconds lets the warning finish before the damage.
                    yield return new WaitForSeconds(outerWarningTime + 0.35f);

                    AttackInAndOutOuterArea(fieldCenter, attackCenter, attackType);
                }
                else
                {
                    RpcCreateInAndOutInnerWarning(attackCenter);

                    yield return new WaitForSeconds(inAndOutInnerWarningTime + 0.35f);

                    AttackInAndOutInnerArea(attackCenter);
                }

                yield return new WaitForSeconds(inAndOutSecondAttackDelay);
                // The loop is left early once the last pattern is ready, but the reset below still
                // runs.
                if (isLastPatternReady)
                    break;
            }
        }

        // These resets run on every exit path, including the skip when the last pattern was
        // already ready.
        patternTarget = null;
        inAndOutAttackCoroutine = null;

        NetworkcurrentAction = EAnimation.None;
    }

    /// <summary>
    /// Hits every hitbox within 5.625 of the center on the layer mask, skipping dead units and the
    /// boss itself. The random seed sent to clients lets each one build the same pillar layout.
    /// </summary>
    private void AttackInAndOutInnerArea(Vector2 center)
    {
        RpcStartInAndOutInnerPillarFx(center, UnityEngine.Random.Range(0, int.MaxValue));

        const float innerRadius = 5.625f;
        int hitCount = BratavexPhysics2D.OverlapCircle(center, innerRadius, colliders, CombatManager.Topdown1FLayerMask);

        for (int i = 0; i < hitCount; i++)
        {
            if (!colliders[i])
                continue;

            if (!colliders[i].TryGetComponent(out Hitbox hitbox))
                continue;

            CombatBehaviour target = hitbox.GetCombatBehaviour(0);
            if (!target)
                continue;

            if (target is UnitAvatar unitAvatar && (unitAvatar.IsDead || unitAvatar == this))
                continue;

            Vector2 hitPosition = colliders[i].ClosestPoint(center);
            // Knockback points outward from the strike center.
            Vector2 hitDirection = ((Vector2)target.transform.position - center).normalized;

            DamageInstance instance = DamageInstance.GetDamage(
                this,
                "InAndOutAttack_In",
                hitPosition,
                GetHostileFactionLayers(EDamageFromType.DirectAttack),
                RequestStandardDamage() * inAndOutInnerDamageRatio,
                EDamageType.Slice,
                EDamageFromType.DirectAttack,
                hitDirection
            );

            target.ApplyDamage(instance);
        }
    }

    /// <summary>
    /// Hits targets inside a box of inAndOutOuterAreaSize, except those whose position is within
    /// the safe radius of safeCenter. The squared distance is compared, so no square root is
    /// needed. Knockback here points away from the boss, not from the area center.
    /// </summary>
    private void AttackInAndOutOuterArea(Vector2 areaCenter, Vector2 safeCenter, EInAndOutAttackType attackType)
    {
        float safeRadius = GetInAndOutOuterSafeRadius(attackType);
        float safeRadiusSquare = safeRadius * safeRadius;
        RpcStartInAndOutOuterPillarFx(areaCenter, safeCenter, safeRadius, UnityEngine.Random.Range(0, int.MaxValue));

        int hitCount = BratavexPhysics2D.OverlapBox(areaCenter, inAndOutOuterAreaSize, 0f, colliders, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < hitCount; i++)
        {
            if (!colliders[i])
                continue;

            if (!colliders[i].TryGetComponent(out Hitbox hitbox))
                continue;

            CombatBehaviour target = hitbox.GetCombatBehaviour(0);
            if (!target)
                continue;

            if (target is UnitAvatar unitAvatar && (unitAvatar.IsDead || unitAvatar == this))
                continue;

            if (((Vector2)target.transform.position - safeCenter).sqrMagnitude < safeRadiusSquare)
                continue;

            Vector2 hitPosition = colliders[i].ClosestPoint(areaCenter);
            Vector2 hitDirection = ((Vector2)target.transform.position - (Vector2)transform.position).normalized;

            DamageInstance instance = DamageInstance.GetDamage(
                this,
                "InAndOutAttack_Out",
                hitPosition,
                GetHostileFactionLayers(EDamageFromType.DirectAttack),
                RequestStandardDamage() * inAndOutOuterDamageRatio,
                EDamageType.Slice,
                EDamageFromType.DirectAttack,
                hitDirection
            );

            target.ApplyDamage(instance);
        }
    }

    /// <summary>
    /// Each client rebuilds the positions from the seed instead of receiving them.
    /// </summary>
    [ClientRpc]
    private void RpcStartInAndOutInnerPillarFx(Vector2 center, int seed)
    {
        List<Vector2> positions = CreateInAndOutInnerPillarFxPositions(center, seed);
        StartCoroutine(InAndOutPillarFxCoroutine(positions));
    }

    [ClientRpc]
    private void RpcStartInAndOutOuterPillarFx(Vector2 areaCenter, Vector2 safeCenter, float safeRadius, int seed)
    {
        List<Vector2> positions = CreateInAndOutOuterPillarFxPositions(areaCenter, safeCenter, safeRadius, seed);
        StartCoroutine(InAndOutPillarFxCoroutine(positions));
    }

    /// <summary>
    /// Plays one sound at the first position, then spawns the effects in batches spread evenly over
    /// the duration. For example, 10 positions, 4 batches and 0.6 seconds give an interval of 0.2
    /// and batches of ceil(10/4)=3, ceil(7/3)=3, ceil(4/2)=2 and ceil(2/1)=2, at 0, 0.2, 0.4 and
    /// 0.6 seconds.
    /// </summary>
    private IEnumerator InAndOutPillarFxCoroutine(List<Vector2> positions)
    {
        if (positions.Count == 0)
            yield break;

        if (!inAndOutAttackPillarFxEvent.IsNull)
            FMODUnity.RuntimeManager.PlayOneShot(inAndOutAttackPillarFxEvent, positions[0]);

        // The batch count is clamped to between 1 and the number of positions. A single batch has
        // no interval, and there is never a wait after the last batch.
        int batchCount = Mathf.Clamp(inAndOutPillarFxBatchCount, 1, positions.Count);
        float duration = Mathf.Max(0f, inAndOutPillarFxDuration);
        float interval = batchCount > 1 ? duration / (batchCount - 1) : 0f;
        int spawnedCount = 0;

        for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
        {
            int remaining = positions.Count - spawnedCount;
            int remainingBatches = batchCount - batchIndex;
            int countInBatch = Mathf.CeilToInt((float)remaining / remainingBatches);

            for (int i = 0; i < countInBatch; i++)
            {
                SpriteFx.Pool.Spawn(inAndOutAttackPillarFxPrefab, positions[spawnedCount], null);
                spawnedCount++;
            }

            if (batchIndex < batchCount - 1 && interval > 0f)
                yield return new WaitForSeconds(interval);
        }
    }

    /// <summary>
    /// Lays out a golden-angle spiral with a seeded rotation. The sqrt((i+0.5)/count) term spreads
    /// the points evenly by area. With count 4 and radius 5.625, the distances are about 1.99,
    /// 3.44, 4.45 and 5.26.
    /// </summary>
    private List<Vector2> CreateInAndOutInnerPillarFxPositions(Vector2 center, int seed)
    {
        int count = Mathf.Max(0, inAndOutInnerPillarFxCount);
        List<Vector2> positions = new List<Vector2>(count);
        System.Random random = new System.Random(seed);
        float rotation = (float)random.NextDouble() * 360f;
        float radius = 5.625f;

        for (int i = 0; i < count; i++)
        {
            float t = Mathf.Sqrt((i + 0.5f) / count);
            float angle = (rotation + i * 137.50777f) * Mathf.Deg2Rad;
            Vector2 offset = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius * t);
            positions.Add(center + offset);
        }

        return GetBatchDistributedInAndOutPillarFxPositions(positions);
    }

    /// <summary>
    /// Draws Halton points in bases 2 and 3, starting at a seeded offset from 1 to 4095. The
    /// mapping (x+y-1, x-y) turns the unit square into a diamond with corners at (±1,0) and (0,±1),
    /// scaled to half the area size. Points inside the safe circle are rejected, and attempts are
    /// capped at max(count*40, 80), so fewer than count points can come back.
    /// </summary>
    private List<Vector2> CreateInAndOutOuterPillarFxPositions(Vector2 areaCenter, Vector2 safeCenter, float safeRadius, int seed)
    {
        int count = Mathf.Max(0, inAndOutOuterPillarFxCount);
        List<Vector2> positions = new List<Vector2>(count);
        int scrambledIndex = new System.Random(seed).Next(1, 4096);
        Vector2 halfSize = inAndOutOuterAreaSize * 0.5f;
        float safeRadiusSquare = safeRadius * safeRadius;
        int maxAttempts = Mathf.Max(count * 40, 80);

        for (int i = 0; i < maxAttempts && positions.Count < count; i++)
        {
            int index = scrambledIndex + i + 1;
            float x = GetHaltonSequence(index, 2);
            float y = GetHaltonSequence(index, 3);
            Vector2 normalized = new Vector2(x + y - 1f, x - y);
            Vector2 position = areaCenter + new Vector2(normalized.x * halfSize.x, normalized.y * halfSize.y);

            if ((position - safeCenter).sqrMagnitude < safeRadiusSquare)
                continue;

            positions.Add(position);
        }

        return GetBatchDistributedInAndOutPillarFxPositions(positions);
    }

    /// <summary>
    /// Interleaves the points so each contiguous batch in InAndOutPillarFxCoroutine spans the whole
    /// layout. With 10 points and 4 batches the order is 0,4,8,1,5,9,2,6,3,7, and the coroutine's
    /// batches of 3,3,2,2 take [0,4,8], [1,5,9], [2,6] and [3,7].
    /// </summary>
    private List<Vector2> GetBatchDistributedInAndOutPillarFxPositions(List<Vector2> positions)
    {
        int batchCount = Mathf.Clamp(inAndOutPillarFxBatchCount, 1, Mathf.Max(1, positions.Count));
        List<Vector2> distributedPositions = new List<Vector2>(positions.Count);

        for (int batchIndex = 0; batchIndex < batchCount; batchIndex++)
        {
            for (int i = batchIndex; i < positions.Count; i += batchCount)
            {
                distributedPositions.Add(positions[i]);
            }
        }

        return distributedPositions;
    }

    /// <summary>
    /// Radical inverse: the digits of index in the given radix are mirrored after the point. For
    /// index 6 in radix 2, binary 110 becomes 0.011, which is 0.375. An index of 0 or below returns
    /// 0.
    /// </summary>
    private static float GetHaltonSequence(int index, int radix)
    {
        float result = 0f;
        float fraction = 1f / radix;

        while (index > 0)
        {
            result += fraction * (index % radix);
            index /= radix;
            fraction /= radix;
        }

        return result;
    }
}
