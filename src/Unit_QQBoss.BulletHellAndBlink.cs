/*
 * Runs the server-side logic and client effects for several boss attacks: a rotating windmill
 * bullet pattern, bullets fired from the arena's edge during hard patterns, a growing bonus to
 * damage the boss takes, plus-shaped diamond-grid explosions, a blink teleport, and staggered
 * line-zone strikes. Each attack is started by a server method that checks `currentAction` or a
 * flag. Coroutines then pace the warnings, damage and visuals. Animator events drive the blink's
 * hide, move, show and end steps, and remote calls send warnings and effects to clients. Each
 * attack keeps its own list, dictionary or coroutine handle so it can be stopped and its spawned
 * objects destroyed.
 */
using FMODUnity;
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

public partial class Unit_QQBoss : UnitAvatar, IHardPatternUnit
{
    #region 함수
    /// <summary>
    /// Satellites are only managed on the server. With `force`, every live satellite is
    /// network-destroyed and the list is emptied. Without it, each satellite is only asked to end
    /// and stays in the list, so later calls reach it again until it is gone.
    /// </summary>
    private void EndSatellites(bool force)
    {
        if (!isServer)
            return;

        // Walks backwards so that `RemoveAt` on a destroyed entry does not shift the next index to
        // be checked.
        for (int i = satelliteList.Count - 1; i >= 0; i--)
        {
            QQBossSatellite satellite = satelliteList[i];

            // Unity's bool conversion is false for destroyed objects, so entries whose satellite
            // has already been destroyed are pruned here.
            if (!satellite)
            {
                satelliteList.RemoveAt(i);
                continue;
            }

            if (force)
            {
                NetworkServer.Destroy(satellite.gameObject);
                continue;
            }

            satellite.RequestEnd();
        }

        if (force)
            satelliteList.Clear();
    }

    /// <summary>
    /// Editor gizmo that shows the push radius as a red wire sphere. A negative radius is clamped
    /// to zero so the sphere never inverts.
    /// </summary>
    private void DrawWindmillBulletHellPushGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position, Mathf.Max(0f, windmillBulletHellPushRadius));
    }

    [Server]
    public void WindmillBulletHell(float velocityDirection)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::WindmillBulletHell(System.Single)' called when server was not active");
            return;
        }

        // A windmill can only start while the boss is idle, so it never overlaps another action.
        if (currentAction != EAnimation.None)
            return;

        // Stops the perimeter gimmick and destroys its bullets, then removes any windmill bullets
        // still alive from a previous run, so only the new pattern is in play.
        StopPerimeterBulletGimmick(true);
        ClearWindmillBulletHells();

        windmillBulletHellVelocityDirection = velocityDirection;
        NetworkcurrentAction = EAnimation.WindmillBulletHell;
        // Resets the start timer, the rotation angle and the rotation index so each cast begins
        // from angle zero.
        windmillBulletHellStartTimer.SetTimer(0f);
        windmillBulletHellRotationAngle = 0f;
        windmillBulletHellRotationIndex = 0;

        // Clients receive the hard-pattern flag as it is at cast time.
        RpcWindmillBulletHell(HardPatternActivated);
    }

    [ClientRpc]
    private void RpcWindmillBulletHell(bool hardPatternActivated)
    {
        // Serializes the flag into a pooled writer and sends it to clients on channel 0, owner
        // included. The writer is returned to the pool after the send.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteBool(hardPatternActivated);
        SendRPCInternal("System.Void Unit_QQBoss::RpcWindmillBulletHell(System.Boolean)", 1372270014, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Server]
    private void EndWindmillBulletHell()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::EndWindmillBulletHell()' called when server was not active");
            return;
        }

        // Clears the active flag and every timer and rotation value that the windmill start sets.
        // The action is reset only if it is still the windmill, so a newer action is not
        // overwritten.
        NetworkwindmillBulletHellActivatedServer = false;
        windmillBulletHellStartTimer.SetTimer(0f);
        windmillBulletHellTimer.SetTimer(0f);
        windmillBulletHellRotationAngle = 0f;
        windmillBulletHellRotationIndex = 0;

        if (currentAction == EAnimation.WindmillBulletHell)
            NetworkcurrentAction = EAnimation.None;
    }

    [Server]
    private void CreateWindmillBulletHellServer()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::CreateWindmillBulletHellServer()' called when server was not active");
            return;
        }

        // Each windmill bullet deals half of the standard damage.
        float damage = RequestStandardDamage() * 0.5f;
        // The base angles are spaced by `cycleInterval`. At 90 degrees the loop spawns 4 bullets
        // (0, 90, 180, 270). In a hard pattern it uses 72 degrees and spawns 5 bullets (0, 72,
        // 144, 216, 288).
        float cycleInterval = 90f;

        if (HardPatternActivated)
            cycleInterval = 72f;

        for (
            float baseAngle = 0f;
            baseAngle < 360f;
            baseAngle += cycleInterval
        )
        {
            GameObject bulletObject = Instantiate(
                windmillBulletHellPrefab,
                windmillBulletHellSpawnPoint.position,
                Quaternion.identity
            );

            // The final angle adds the current rotation and a random jitter to the base angle. For
            // example, with rotation 10 and offset 5, the bullet at base 90 leaves at an angle
            // between 95 and 105.
            float bulletAngle =
                baseAngle
                + windmillBulletHellRotationAngle
                + UnityEngine.Random.Range(
                    -windmillBulletHellRotationAngleOffset,
                    windmillBulletHellRotationAngleOffset
                );

            QQBossBulletHell bulletHell = bulletObject.GetComponent<QQBossBulletHell>();

            // Initialized before `NetworkServer.Spawn` so the angle and damage are already set
            // when the object is spawned.
            bulletHell.Initialize(this, bulletAngle, damage);

            NetworkServer.Spawn(bulletObject);
            // Tracked so that `ClearWindmillBulletHells` can destroy this wave later.
            windmillBulletHellInstances.Add(bulletHell);
        }
    }

    [Server]
    private void ClearWindmillBulletHells()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::ClearWindmillBulletHells()' called when server was not active");
            return;
        }

        // Bullets that have already been destroyed are skipped. The list is then emptied either
        // way.
        foreach (QQBossBulletHell bulletHell in windmillBulletHellInstances)
        {
            if (bulletHell)
                NetworkServer.Destroy(bulletHell.gameObject);
        }

        windmillBulletHellInstances.Clear();
    }

    [AnimatorEvent]
    public void CreateWindmillBulletHellLoop()
    {
        // Only one loop object is tracked at a time, so an existing loop is asked to end before it
        // is replaced.
        if (windmillBulletHellLoopInstance)
        {
            windmillBulletHellLoopInstance.RequestEnd();
            windmillBulletHellLoopInstance = null;
        }

        // Animator events run wherever the animation plays, so this object is created locally with
        // `Instantiate` and is not network-spawned.
        GameObject loopObject = Instantiate(
            windmillBulletHellLoopPrefab,
            windmillBulletHellSpawnPoint.position,
            Quaternion.identity
        );

        windmillBulletHellLoopInstance =
            loopObject.GetComponent<AnimatorLoopLifecycle>();
    }

    [AnimatorEvent]
    public void EndWindmillBulletHellLoop()
    {
        // Clears the reference after requesting the end, so a second call does nothing.
        if (windmillBulletHellLoopInstance)
        {
            windmillBulletHellLoopInstance.RequestEnd();
            windmillBulletHellLoopInstance = null;
        }
    }

    [Server]
    private void StartPerimeterBulletGimmick()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::StartPerimeterBulletGimmick()' called when server was not active");
            return;
        }

        // The gimmick only runs while the boss is alive and a hard pattern is active. Restarting
        // it cancels any earlier coroutine so two spawn loops never run at once.
        if (IsDead)
            return;

        if (!HardPatternActivated)
            return;

        StopPerimeterBulletCoroutine();
        perimeterBulletCoroutine = StartCoroutine(PerimeterBulletCoroutine());
    }

    private IEnumerator PerimeterBulletCoroutine()
    {
        // A negative start delay is clamped to zero.
        yield return new WaitForSeconds(
            Mathf.Max(0f, perimeterBulletStartDelay)
        );

        float elapsed = 0f;

        // `elapsed` only grows by the waits taken, and the check comes before each wait, so the
        // last bullet can land past the duration. For example, with duration 10 and waits of 3.5,
        // 3.5 and 3.8, bullets spawn at 3.5, 7 and 10.8.
        while (elapsed < perimeterBulletDuration)
        {
            float wait = UnityEngine.Random.Range(
                perimeterBulletIntervalMin,
                perimeterBulletIntervalMax
            );

            yield return new WaitForSeconds(wait);

            elapsed += wait;

            // Dying does not end the loop. Bullets are simply not spawned until the duration runs
            // out.
            if (!IsDead)
                SpawnPerimeterBulletServer();
        }

        // Cleared at the natural end so `StopPerimeterBulletCoroutine` does not stop a finished
        // coroutine.
        perimeterBulletCoroutine = null;
    }

    [Server]
    private void SpawnPerimeterBulletServer()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::SpawnPerimeterBulletServer()' called when server was not active");
            return;
        }

        // Perimeter bullets reuse the windmill bullet prefab, so nothing spawns when that prefab
        // is unset.
        if (!windmillBulletHellPrefab)
            return;

        // Removes destroyed entries first, so the list only holds bullets that still exist.
        PrunePerimeterBullets();

        Vector3 center = GetMouseOrbCenterPosition();
        float spawnAngle = UnityEngine.Random.Range(0f, 360f);
        // The spawn point lies on an ellipse around the orb center whose vertical radius is half
        // the horizontal one. For example, with radius 8 the offset reaches ±8 in x and ±4 in y.
        Vector3 spawnPosition = center + (Vector3)(
            BratavexUtility.GetVector2FromAngle(spawnAngle)
            * new Vector2(
                perimeterBulletSpawnRadius,
                perimeterBulletSpawnRadius * 0.5f
            )
        );

        // Uses the boss's depth rather than the center's.
        spawnPosition.z = transform.position.z;

        // The bullet aims at a random point inside a circle of the aim radius around the center,
        // not at the center itself. A radius of zero aims straight at the center.
        Vector2 randomTarget = (Vector2)center
                               + UnityEngine.Random.insideUnitCircle
                               * Mathf.Max(0f, perimeterBulletAimRadius);
        float bulletAngle = BratavexUtility.GetAngleFromVector(
            randomTarget - (Vector2)spawnPosition
        );

        GameObject bulletObject = Instantiate(
            windmillBulletHellPrefab,
            spawnPosition,
            Quaternion.identity
        );
        QQBossBulletHell bulletHell = bulletObject.GetComponent<QQBossBulletHell>();

        bulletHell.Initialize(
            this,
            bulletAngle,
            RequestStandardDamage() * 0.5f
        );

        NetworkServer.Spawn(bulletObject);
        perimeterBulletInstances.Add(bulletHell);
    }

    private void PrunePerimeterBullets()
    {
        for (int i = perimeterBulletInstances.Count - 1; i >= 0; i--)
        {
            if (!perimeterBulletInstances[i])
                perimeterBulletInstances.RemoveAt(i);
        }
    }

    [Server]
    private void StopPerimeterBulletGimmick(bool clearBullets)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::StopPerimeterBulletGimmick(System.Boolean)' called when server was not active");
            return;
        }

        // Always stops spawning. Bullets already in flight are destroyed only when `clearBullets`
        // is true.
        StopPerimeterBulletCoroutine();

        if (clearBullets)
            ClearPerimeterBullets();
    }

    private void StopPerimeterBulletCoroutine()
    {
        // The null check and reset let this be called repeatedly, including when no coroutine is
        // running.
        if (perimeterBulletCoroutine != null)
        {
            StopCoroutine(perimeterBulletCoroutine);
            perimeterBulletCoroutine = null;
        }
    }

    [Server]
    private void ClearPerimeterBullets()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::ClearPerimeterBullets()' called when server was not active");
            return;
        }

        // Destroys each bullet that still exists, then empties the list so no stale references
        // remain.
        foreach (QQBossBulletHell bulletHell in perimeterBulletInstances)
        {
            if (bulletHell)
                NetworkServer.Destroy(bulletHell.gameObject);
        }

        perimeterBulletInstances.Clear();
    }

    /// <summary>
    /// Running total of the stat already added, which is kept against the cap
    /// `receivedDamageIncreaseMax`.
    /// </summary>
    public int ReceivedDamageIncreaseTotal
    {
        get { return receivedDamageIncreaseTotal; }
    }

    [Server]
    public void StartReceivedDamageIncreaseServer()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::StartReceivedDamageIncreaseServer()' called when server was not active");
            return;
        }

        if (IsDead)
            return;

        // A restart replaces any running coroutine. The total is not reset, so growth continues
        // toward the same cap.
        StopReceivedDamageIncrease();
        receivedDamageIncreaseCoroutine = StartCoroutine(
            ReceivedDamageIncreaseCoroutine()
        );
    }

    private IEnumerator ReceivedDamageIncreaseCoroutine()
    {
        // The wait object is built once, so the interval is read when the coroutine starts and
        // later changes to the field do not apply.
        WaitForSeconds interval = new WaitForSeconds(
            receivedDamageIncreaseInterval
        );

        while (!IsDead)
        {
            yield return interval;

            // Death is checked again after the wait, so no stack is added once the boss has died
            // during it.
            if (IsDead)
                break;

            // Each step adds at most the room left under the cap. For example, with amount 5 and
            // max 12 the steps are 5, 5, 2, and then the amount is 0 and the loop ends.
            int amount = Mathf.Min(
                receivedDamageIncreaseAmount,
                receivedDamageIncreaseMax - receivedDamageIncreaseTotal
            );

            if (amount <= 0)
                break;

            AddCustomStatUnsafe("RECEIVEDDAMAGEINCREASE", amount);
            receivedDamageIncreaseTotal += amount;
        }

        receivedDamageIncreaseCoroutine = null;
    }

    [Server]
    private void StopReceivedDamageIncrease()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::StopReceivedDamageIncrease()' called when server was not active");
            return;
        }

        if (receivedDamageIncreaseCoroutine != null)
        {
            StopCoroutine(receivedDamageIncreaseCoroutine);
            receivedDamageIncreaseCoroutine = null;
        }
    }

    public bool IsDiamondExplosionBlocked
    {
        get
        {
            // Diamond explosions are blocked during the fox attack or power crystal action, or
            // while a crystal lion instance is referenced.
            return currentAction == EAnimation.FoxAttack
                   || currentAction == EAnimation.PowerCrystal
                   || crystalLionInstance != null;
        }
    }

    [Server]
    public void RequestCreateDiamondExplosion()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::RequestCreateDiamondExplosion()' called when server was not active");
            return;
        }

        if (IsDead || bossEnvironmentOnServer == null)
            return;

        // Aborts quietly if no living player can be targeted.
        if (!TryGetRandomAlivePlayerPosition(out Vector2 targetPosition))
            return;

        // Scatters the target inside a circle whose height is then halved, giving an ellipse with
        // half the vertical spread.
        Vector2 scatter = UnityEngine.Random.insideUnitCircle
                          * Mathf.Max(0f, diamondExplosionTargetRadius);
        scatter.y *= 0.5f;
        targetPosition += scatter;

        BossEnvironment_QQBoss environment = bossEnvironmentOnServer;
        // Snaps the scattered point to a grid cell and drops the whole attack if that cell is
        // outside the grid.
        Vector2Int centerCell = environment.GetNearestDiamondCellIndex(targetPosition);

        if (!environment.IsDiamondCellIndexValid(centerCell.x, centerCell.y))
            return;

        int armLength = Mathf.Max(0, diamondExplosionArmLength);
        // The center cell must stay at index 0, because `ApplyDiamondExplosionDamage` uses the
        // first position as the blast center.
        List<Vector3> positions = new List<Vector3>
        {
            environment.GetDiamondCellCenter(centerCell.x, centerCell.y)
        };
        Vector2Int[] directions =
        {
            new Vector2Int(1, 0),
            new Vector2Int(-1, 0),
            new Vector2Int(0, 1),
            new Vector2Int(0, -1)
        };

        // Builds a plus shape. Each arm extends up to `armLength` cells and stops at the first
        // invalid cell. With arm length 2 and no edges in the way, that gives 1 + 4×2 = 9 cells.
        foreach (Vector2Int direction in directions)
        {
            for (int step = 1; step <= armLength; step++)
            {
                Vector2Int cell = centerCell + direction * step;

                if (!environment.IsDiamondCellIndexValid(cell.x, cell.y))
                    break;

                positions.Add(environment.GetDiamondCellCenter(cell.x, cell.y));
            }
        }

        Vector3[] cellPositions = positions.ToArray();
        Coroutine coroutine = null;
        coroutine = StartCoroutine(
            DiamondExplosionCoroutine(
                cellPositions,
                environment.diamondCellSize,
                () => diamondExplosionCoroutines.Remove(coroutine)
            )
        );
        diamondExplosionCoroutines.Add(coroutine);
    }

    [Server]
    private IEnumerator DiamondExplosionCoroutine(
        Vector3[] cellPositions,
        float cellSize,
        Action onComplete
    )
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Collections.IEnumerator Unit_QQBoss::DiamondExplosionCoroutine(UnityEngine.Vector3[],System.Single,System.Action)' called when server was not active");
            yield break;
        }

        // Waits one frame before the first remote call. This also ensures the caller has stored
        // the coroutine handle before `onComplete` can run.
        yield return null;
        RpcCreateDiamondExplosionFx(cellPositions);

        // Sequence: effects, then the activation delay, then the warning, which clients get along
        // with its duration, then the warning time, then damage.
        yield return new WaitForSeconds(diamondExplosionActivationDelay);

        RpcCreateDiamondExplosionWarning(cellPositions, diamondExplosionWarningTime);
        yield return new WaitForSeconds(diamondExplosionWarningTime);

        ApplyDiamondExplosionDamage(cellPositions, cellSize);

        // Not reached if `StopDiamondExplosions` stops the coroutine, and that method clears the
        // list itself.
        onComplete?.Invoke();
    }

    [ClientRpc]
    private void RpcCreateDiamondExplosionFx(Vector3[] cellPositions)
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        // The position array is written first, followed by the wait time. Clients read the
        // arguments in the same order.
        GeneratedNetworkCode._Write_UnityEngine_002EVector3_005B_005D(writer, cellPositions);
        SendRPCInternal("System.Void Unit_QQBoss::RpcCreateDiamondExplosionFx(UnityEngine.Vector3[])", -305886274, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [ClientRpc]
    private void RpcCreateDiamondExplosionWarning(
        Vector3[] cellPositions,
        float waitTime
    )
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        GeneratedNetworkCode._Write_UnityEngine_002EVector3_005B_005D(writer, cellPositions);
        writer.WriteFloat(waitTime);
        SendRPCInternal("System.Void Unit_QQBoss::RpcCreateDiamondExplosionWarning(UnityEngine.Vector3[],System.Single)", -926816789, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    [Server]
    private void ApplyDiamondExplosionDamage(
        Vector3[] cellPositions,
        float cellSize
    )
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::ApplyDiamondExplosionDamage(UnityEngine.Vector3[],System.Single)' called when server was not active");
            return;
        }

        // An empty array has no center cell, so no damage is applied.
        if (cellPositions.Length == 0)
            return;

        Vector3 center = cellPositions[0];
        // A broad-phase circle that covers the center and the arms. For example, with cell size 2
        // and arm length 2 the radius is 6, and each cell's damage radius is 1.
        float colliderRadius = cellSize
                               * (Mathf.Max(0, diamondExplosionArmLength) + 1f);
        float damageTileRadius = cellSize * 0.5f;

        int count = BratavexPhysics2D.OverlapCircle(
            center,
            colliderRadius,
            cachedColliders,
            CombatManager.Topdown1FLayerMask
        );
        HashSet<CombatBehaviour> hitTargets = new HashSet<CombatBehaviour>();

        for (int i = 0; i < count; i++)
        {
            Collider2D col = cachedColliders[i];

            if (!col)
                continue;

            if (!col.TryGetComponent(out Hitbox hitbox))
                continue;

            CombatBehaviour behaviour = hitbox.GetCombatBehaviour(0);

            if (!behaviour)
                continue;

            // Dead avatars and the boss itself are skipped. Targets that are not avatars are not
            // filtered here.
            if (behaviour is UnitAvatar targetAvatar
                && (targetAvatar.IsDead || targetAvatar == this))
                continue;

            Vector2 targetPosition = col.transform.position;
            bool inDamageTile = false;

            foreach (Vector3 cellPosition in cellPositions)
            {
                Vector2 delta = targetPosition - (Vector2)cellPosition;

                // A Manhattan-distance test, which matches a diamond-shaped tile. With a tile
                // radius of 1, an offset of (0.4, 0.5) sums to 0.9 and hits, while (0.6, 0.6) sums
                // to 1.2 and misses.
                if (Mathf.Abs(delta.x) + Mathf.Abs(delta.y) <= damageTileRadius)
                {
                    inDamageTile = true;
                    break;
                }
            }

            if (!inDamageTile)
                continue;

            // A target with several hitboxes in range is damaged only once per explosion.
            if (!hitTargets.Add(behaviour))
                continue;

            Vector2 contactPosition = col.ClosestPoint(center);
            // Knockback direction points from the blast center outward to the target.
            Vector2 direction = (targetPosition - (Vector2)center).normalized;
            DamageInstance damage = DamageInstance.GetDamage(
                this,
                "DiamondExplosion",
                contactPosition,
                GetHostileFactionLayers(EDamageFromType.DirectAttack),
                RequestStandardDamage() * diamondExplosionDamageMultiplier,
                EDamageType.Projectile,
                EDamageFromType.DirectAttack,
                direction
            );
            behaviour.ApplyDamage(damage);
        }
    }

    /// <summary>
    /// Stops every pending explosion and forgets all handles. No damage or completion callback runs
    /// for the stopped explosions.
    /// </summary>
    private void StopDiamondExplosions()
    {
        foreach (Coroutine coroutine in diamondExplosionCoroutines)
        {
            if (coroutine != null)
                StopCoroutine(coroutine);
        }

        diamondExplosionCoroutines.Clear();
    }

    [Server]
    public void Blink(Vector2 targetPosition, bool isDramaticDie = false)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::Blink(UnityEngine.Vector2,System.Boolean)' called when server was not active");
            return;
        }

        // A blink only starts while the boss is idle.
        if (currentAction != EAnimation.None)
            return;

        // When an environment exists, the destination snaps to the nearest cell's center. The
        // cell's validity is not checked here.
        if (bossEnvironmentOnServer)
        {
            Vector2Int cell = bossEnvironmentOnServer.GetNearestDiamondCellIndex(targetPosition);
            targetPosition = bossEnvironmentOnServer.GetDiamondCellCenter(cell.x, cell.y);
        }

        // Hide state 1 marks the blink as started, 2 is set by `BlinkShowAndTeleport`, and
        // `EndBlink` resets it to 0.
        NetworkcurrentAction = EAnimation.Blink;
        StartBlinkInvulnerable();

        blinkTargetPosition = targetPosition;
        NetworkblinkHideStateServer = 1;

        if (isDramaticDie)
            RpcTurnOnBlinkDramaticDie();
    }

    [ClientRpc]
    public void RpcTurnOnBlinkDramaticDie()
    {
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        SendRPCInternal("System.Void Unit_QQBoss::RpcTurnOnBlinkDramaticDie()", -1159010299, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }

    private void StartBlinkInvulnerable()
    {
        // The flag ensures each blink calls `StartInvulnerable` at most once and pairs it with a
        // single `StopInvulnerable`, even if these are called repeatedly.
        if (isBlinkInvulnerable)
            return;

        StartInvulnerable();
        isBlinkInvulnerable = true;
    }

    private void StopBlinkInvulnerable()
    {
        if (!isBlinkInvulnerable)
            return;

        StopInvulnerable();
        isBlinkInvulnerable = false;
    }

    [AnimatorEvent]
    public void CreateBlinkWarning()
    {
        // No warning is shown during a dramatic-death blink.
        if (isBlinkDramaticDie)
            return;

        if (isClient && CombatManager.Instance
                     && CombatManager.Instance.CheckAttackWarningVisible(
                         this)
        )
        {
            // A square rotated 45 degrees, which draws the diamond warning at the boss's current
            // position.
            AOEWarningFactory.CreateAoe_Rectangle(
                transform.position,
                transform.position,
                AOEWarningFactory.HostileWarningColor,
                new Vector2(4.125f, 4.125f),
                0.4f
            ).SetAngle(45f);
        }
    }

    [AnimatorEvent]
    public void CreateBlinkAttack_Show()
    {
        // Runs the show attack first. That attack destroys any existing crack on the server, so
        // the crack spawned below is not removed straight away.
        CreateBlinkAttack(false);
        GameCamera.Instance.targetTracker.CreateCameraShaking(
            transform.position,
            EShakeCameraType.Impact,
            Vector2.up * 0.5f,
            0.5f,
            1f
        );

        if (isServer)
            SpawnBossAreaCrackBelow();
    }

    [AnimatorEvent]
    public void CreateAppearBlink()
    {
        // Unlike `CreateBlinkAttack_Show`, this shows only the swing effect and creates no attack,
        // then shakes the camera and spawns a crack.
        if (isClient && blinkAttackShowFireData != null)
        {
            blinkAttackShowFireData.CreateSwingFx(
                false,
                transform,
                transform.position,
                Vector3.zero,
                1f,
                -1,
                0f
            );
        }

        GameCamera.Instance.targetTracker.CreateCameraShaking(
            transform.position,
            EShakeCameraType.Impact,
            Vector2.up * 0.5f,
            0.5f,
            1f
        );

        if (isServer)
            SpawnBossAreaCrackBelow();
    }

    [AnimatorEvent]
    public void CreateBlinkAttack_Hide()
    {
        CreateBlinkAttack(true);
    }

    public void CreateBlinkAttack(bool hide)
    {
        NewWeaponFireData fireData = hide
            ? blinkAttackHideFireData
            : blinkAttackShowFireData;

        if (fireData == null)
            return;

        // On a host both branches run: the server creates damage and the client plays effects.
        if (isServer)
        {
            // A dramatic-death blink still removes the crack but deals no damage.
            if (!isBlinkDramaticDie)
            {
                fireData.CreateAttack(
                    EDamageFromType.DirectAttack,
                    RequestStandardDamage() * 0.5f,
                    "BlinkAttack",
                    false,
                    this,
                    transform.position,
                    transform.position,
                    0f
                );
            }

            DestroyBossAreaCrackBelow();
        }

        if (isClient)
        {
            fireData.CreateSwingFx(
                false,
                transform,
                transform.position,
                Vector3.zero,
                1f,
                -1,
                0f
            );
        }
    }

    [AnimatorEvent]
    public void BlinkHide()
    {
        // Only the server moves the boss to the stored, already snapped destination.
        if (isServer)
            transform.position = (Vector3)blinkTargetPosition;
    }

    [Server]
    public void BlinkShowAndTeleport()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::BlinkShowAndTeleport()' called when server was not active");
            return;
        }

        // Ignored unless a blink is in progress.
        if (currentAction != EAnimation.Blink)
            return;

        NetworkblinkHideStateServer = 2;
    }

    [AnimatorEvent]
    public void DestroyBossAreaCrackBelow()
    {
        if (isServer && bossAreaCrackBelowInstance)
        {
            bossAreaCrackBelowInstance.RequestDestroy();
            bossAreaCrackBelowInstance = null;
        }
    }

    [Server]
    public void SpawnBossAreaCrackBelow()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::SpawnBossAreaCrackBelow()' called when server was not active");
            return;
        }

        GameObject crackObject = Instantiate(
            bossAreaCrackBelowPrefab,
            transform.position,
            Quaternion.identity
        );

        // Initialized with a quarter of the standard damage before being network-spawned.
        bossAreaCrackBelowInstance =
            crackObject.GetComponent<QQBossAreaCrack>();
        bossAreaCrackBelowInstance.Initialize(
            this,
            RequestStandardDamage() * 0.25f
        );
        NetworkServer.Spawn(crackObject);
    }

    [AnimatorEvent]
    public void EndBlink()
    {
        // Server-only reset of all blink state: action, invulnerability, destination and hide
        // state.
        if (isServer)
        {
            NetworkcurrentAction = EAnimation.None;
            StopBlinkInvulnerable();
            blinkTargetPosition = Vector2.zero;
            NetworkblinkHideStateServer = 0;
        }
    }

    [Server]
    public void LineGroundAreaAttack(Vector3 targetPosition)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQBoss::LineGroundAreaAttack(UnityEngine.Vector3)' called when server was not active");
            return;
        }

        // Only starts while idle. The attack is tracked by its own flag rather than by
        // `currentAction`.
        if (currentAction != EAnimation.None)
            return;

        NetworkisLineGroundAreaAttackActivated = true;
        lineGroundAreaAttackCoroutine = StartCoroutine(
            LineGroundAreaAttackCoroutine(targetPosition)
        );
    }

    private IEnumerator LineGroundAreaAttackCoroutine(Vector3 targetPosition)
    {
        // Collects every line zone within 5 units of the target on the `CreatureTrigger` layer and
        // fires them in shuffled order.
        int count = BratavexPhysics2D.OverlapCircle(
            targetPosition,
            5f,
            cachedColliders,
            LayerMask.GetMask("CreatureTrigger")
        );
        List<QQBossLineZone> candidates = new List<QQBossLineZone>();

        for (int i = 0; i < count; i++)
        {
            Collider2D col = cachedColliders[i];

            if (!col.TryGetComponent(out QQBossLineZone lineZone))
                continue;

            candidates.Add(lineZone);
        }

        candidates.Shuffle();

        Debug.Log($"candidates.Count: {candidates.Count}");
        // Launches one zone every 0.2 seconds. With three zones, launches happen at 0, 0.2 and
        // 0.4, and strikes land at 1.0, 1.2 and 1.4.
        foreach (QQBossLineZone col in candidates)
        {
            float angle = col.transform.eulerAngles.z;
            StartLineGroundAreaAttackCoroutine(col, angle);
            yield return new WaitForSeconds(0.2f);
        }

        // The flag clears after the last launch, before the strikes launched in this loop have
        // landed.
        lineGroundAreaAttackCoroutine = null;
        NetworkisLineGroundAreaAttackActivated = false;
    }

    private void StartLineGroundAreaAttackCoroutine(QQBossLineZone col, float angle)
    {
        // Each strike gets a unique, increasing index. It is the dictionary key and the id clients
        // use to end the matching warning.
        int index = lineGroundAreaAttackIndexCounter++;
        Coroutine coroutine = StartCoroutine(
            CreateLineGroundAreaAttackCoroutine(
                col,
                angle,
                index,
                () => lineGroundAreaAttackCoroutines.Remove(index)
            )
        );

        // The coroutine yields before `onComplete`, so this entry is always stored before it is
        // removed.
        lineGroundAreaAttackCoroutines[index] = coroutine;
    }

    private IEnumerator CreateLineGroundAreaAttackCoroutine(
        QQBossLineZone col,
        float angle,
        int index,
        Action onComplete
    )
    {
        RpcCreateLineWatning(
            index,
            col.headPosition.position,
            col.direction,
            col.transform.position,
            col.boxCollider.size,
            angle
        );
        // Damage uses the zone's own box collider after a one-second warning.
        yield return new WaitForSeconds(1f);

        int count = BratavexPhysics2D.Overlap(
            col.boxCollider,
            cachedLineAttackColliders,
            CombatManager.Topdown1FLayerMask
        );
        HashSet<CombatBehaviour> hitTargets = new HashSet<CombatBehaviour>();

        for (int i = 0; i < count; i++)
        {
            Collider2D candidate = cachedLineAttackColliders[i];

            if (!candidate)
                continue;

            if (!candidate.TryGetComponent(out Hitbox hitbox))
                continue;

            CombatBehaviour behaviour = hitbox.GetCombatBehaviour(0);

            // Duplicate hitboxes of the same target are dropped before the dead or self check.
            if (!behaviour || !hitTargets.Add(behaviour))
                continue;

            if (behaviour is UnitAvatar targetAvatar
                && (targetAvatar.IsDead || targetAvatar == this))
                continue;

            Vector2 hitPosition = candidate.ClosestPoint(col.transform.position);
            // Knockback points from the boss to the target, not from the zone.
            Vector2 direction = ((Vector2)behaviour.transform.position
                                 - (Vector2)transform.position).normalized;
            DamageInstance damage = DamageInstance.GetDamage(
                this,
                "LineGroundAreaAttack",
                hitPosition,
                GetHostileFactionLayers(EDamageFromType.DirectAttack),
                RequestStandardDamage() * 0.5f,
                EDamageType.Projectile,
                EDamageFromType.DirectAttack,
                direction
            );

            behaviour.ApplyDamage(damage);
        }
        RpcCreateLineAttackFx(col.transform.position, col.boxCollider.size, angle);
        // Ends the warning with the same index sent when it was created.
        RpcEndLineWarning(index, false);
        onComplete?.Invoke();
    }

    [ClientRpc]
    private void RpcCreateLineWatning(
        int index,
        Vector3 headPosition,
        QQBossLineZone.EDirection direction,
        Vector3 position,
        Vector2 size,
        float angle
    )
    {
        // Writes the index, head position, direction, position, size and angle in that order.
        // Clients must read them in the same order.
        NetworkWriterPooled writer = NetworkWriterPool.Get();
        writer.WriteVarInt(index);
        writer.WriteVector3(headPosition);
        GeneratedNetworkCode._Write_QQBossLineZone_002EEDirection(writer, direction);
        writer.WriteVector3(position);
        writer.WriteVector2(size);
        writer.WriteFloat(angle);
        SendRPCInternal("System.Void Unit_QQBoss::RpcCreateLineWatning(System.Int32,UnityEngine.Vector3,QQBossLineZone/EDirection,UnityEngine.Vector3,UnityEngine.Vector2,System.Single)", 2104954002, writer, 0, true);
        NetworkWriterPool.Return(writer);
    }
    #endregion
}
