/*
 * Runs three server-side boss attack patterns: a fan of delayed lasers, a chain of dash slashes
 * with side blade strikes at the end, and a darkness phase with alternating hand slams, damage
 * outside an area, and a drift toward the arena centre. The Issen and darkness entry points only
 * start when currentAction is None and set it themselves, and all three pattern coroutines set it
 * back to None when they finish. Coroutines handle the timing, and Rpc calls show warnings and
 * effects on clients. Damage comes from overlap queries into the shared colliders buffer followed
 * by ApplyDamage on each CombatBehaviour found, skipping dead units and the boss itself.
 * isLastPatternReady cuts each pattern short wherever it is checked.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FMODUnity;
using Mirror;
using UnityEngine;
using XNode;

public partial class Unit_QQQBoss : UnitAvatar, IHardPatternUnit
{
    /// <summary>
    /// Issues every warning and every shot from one elapsed-time clock instead of nested waits, so
    /// a long frame catches up on all warnings and shots that are due rather than drifting.
    /// </summary>
    private IEnumerator LaserAttackCoroutine()
    {
        bool clockwise = UnityEngine.Random.value > 0.5f;
        float startAngle = UnityEngine.Random.Range(0f, 360f);
        // Splits the arc evenly among the shots of a cycle; for example, an arc of 90 with 3 shots
        // gives a 30 degree step. A zero count gives a step of 0, and then totalCount is also 0,
        // so the divisions below never run.
        float angleStep = ((this.laserAttackCount > 0) ? (this.laserAttackArcAngle / (float)this.laserAttackCount) : 0f);
        // On odd cycles the fan is shifted by half a step, so the lasers of repeated cycles fall
        // between the earlier ones.
        float evenRepeatOffset = angleStep * 0.5f;
        // Stage 3 needs both the hard pattern and hp below 66% of MaxHp, and it adds one extra
        // cycle.
        bool stage3 = this.HardPatternActivated && this.hp / this.MaxHp < 0.66f;

        int repeatCount = this.laserAttackRepeatCount + (stage3 ? 1 : 0);

        // Time from the start of one cycle to the next; for example, 3 shots at 0.2 s plus a 0.5 s
        // cycle delay gives 1.1 s.
        float cycleSpacing = (float)this.laserAttackCount * this.laserAttackInterval + this.laserAttackCycleDelay;
        int totalCount = repeatCount * this.laserAttackCount;
        Queue<PendingLaserShot> pendingShots = new Queue<PendingLaserShot>();
        Vector2 cycleTargetPosition = this.previousPatternTargetPos;
        float elapsed = 0f;
        int warningIndex = 0;

        // Keeps running until every warning has been issued and every queued shot has fired, so
        // shots already warned about still fire after an interruption.
        while (warningIndex < totalCount || pendingShots.Count > 0)
        {
            if (this.isLastPatternReady)
            {
                // Jumping the index to the end stops new warnings, but the shots already queued
                // still go off.
                warningIndex = totalCount;
            }
            while (warningIndex < totalCount)
            {
                // For example, with 3 shots per cycle, warning 4 is cycle 1, shot 1, and it is due
                // at 1 × 1.1 + 1 × 0.2 = 1.3 s.
                int cycleIndex = warningIndex / this.laserAttackCount;
                int localIndex = warningIndex % this.laserAttackCount;
                if (elapsed < (float)cycleIndex * cycleSpacing + (float)localIndex * this.laserAttackInterval)
                {
                    break;
                }
                // The target point is read again only at the first shot of each cycle, so every
                // laser in a cycle centres on the same point.
                if (localIndex == 0)
                {
                    cycleTargetPosition = this.previousPatternTargetPos;
                }

                // Worked example, clockwise: start 10, repeat angle 45, cycle 1 (odd, so +15 for a
                // 30 step), shot 2 gives 10 + 45 + 15 − 60 = 10 degrees.
                float warningAngle = startAngle + (float)cycleIndex * this.laserAttackRepeatAngle + ((cycleIndex % 2 == 1) ? evenRepeatOffset : 0f) + angleStep * (float)localIndex * (clockwise ? -1f : 1f);
                this.RpcCreateLaserAttackWarning(cycleTargetPosition, warningAngle, localIndex == 0);
                // Each shot fires laserAttackWarningTime after its warning. Warnings are issued in
                // schedule order and all share that offset, so with non-negative timings the queue
                // is already in firing order and checking only the front is enough.
                float fireTime = (float)cycleIndex * cycleSpacing + (float)localIndex * this.laserAttackInterval + this.laserAttackWarningTime;
                pendingShots.Enqueue(new PendingLaserShot
                {
                    fireTime = fireTime,
                    targetPosition = cycleTargetPosition,
                    angle = warningAngle
                });
                warningIndex++;
            }
            // Fires every shot that is due this frame, damage first and then the client effect.
            while (pendingShots.Count > 0 && elapsed >= pendingShots.Peek().fireTime)
            {
                PendingLaserShot shot = pendingShots.Dequeue();
                this.AttackLaser(shot.targetPosition, shot.angle);
                this.RpcCreateLaserAttackFx(shot.targetPosition, shot.angle);
            }
            yield return null;
            // Elapsed time advances after the yield, so on the first pass elapsed is 0 and
            // warnings scheduled at time 0 come out immediately.
            elapsed += Time.deltaTime;
        }
        this.patternTarget = null;
        this.laserAttackCoroutine = null;
        this.NetworkcurrentAction = Unit_QQQBoss.EAnimation.None;
    }

    /// <summary>
    /// Places the head laserAttackHeadDistance from the target along sourceAngle, then centres the
    /// box half a length back toward the target. For example, a head distance of 10 with a length
    /// of 20 puts the centre on the target, 10 units each way. The fire angle and box angle point
    /// from the head back across the target.
    /// </summary>
    private void GetLaserAttackData(Vector2 targetPosition, float sourceAngle, out Vector2 headPosition, out Vector2 attackCenter, out Vector2 attackSize, out float boxAngle, out float fireAngle)
    {
        Vector2 laserDirection = BratavexUtility.GetVector2FromAngle(sourceAngle);
        fireAngle = sourceAngle + 180f;
        headPosition = targetPosition + laserDirection * this.laserAttackHeadDistance;
        attackCenter = headPosition - laserDirection * (this.laserAttackLength * 0.5f);
        attackSize = new Vector2(laserAttackWidth, laserAttackLength);
        boxAngle = fireAngle;
    }

    /// <summary>
    /// A single box check per laser. The set stops one CombatBehaviour from taking damage twice
    /// when several of its colliders overlap. Non-unit behaviours are always hit, and units are
    /// skipped only when they are dead or are the boss.
    /// </summary>
    private void AttackLaser(Vector2 targetPosition, float sourceAngle)
    {
        Vector2 attackCenter;
        Vector2 attackSize;
        float boxAngle;
        float fireAngle;
        Vector2 headPosition;
        this.GetLaserAttackData(targetPosition, sourceAngle, out headPosition, out attackCenter, out attackSize, out boxAngle, out fireAngle);
        int hitCount = BratavexPhysics2D.OverlapBox(attackCenter, attackSize, boxAngle, colliders, CombatManager.Topdown1FLayerMask);
        HashSet<CombatBehaviour> hitBehaviours = new HashSet<CombatBehaviour>();
        for (int i = 0; i < hitCount; i++)
        {
            Hitbox hitbox;
            if (colliders[i] && colliders[i].TryGetComponent<Hitbox>(out hitbox))
            {
                CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();
                if (combatBehaviour && hitBehaviours.Add(combatBehaviour))
                {
                    UnitAvatar unitAvatar = combatBehaviour as UnitAvatar;
                    if (!(unitAvatar != null) || (!unitAvatar.IsDead && !(unitAvatar == this)))
                    {
                        Vector2 hitPoint = colliders[i].ClosestPoint(attackCenter);
                        // Knockback direction runs from the boss to the victim, not along the
                        // laser.
                        Vector2 hitDirection = ((Vector2)combatBehaviour.transform.position - (Vector2)this.transform.position).normalized;
                        DamageInstance damage = DamageInstance.GetDamage(this, "LaserAttack", hitPoint, this.GetHostileFactionLayers(EDamageFromType.DirectAttack), this.RequestStandardDamage() * this.laserAttackDamageRatio, EDamageType.Projectile, EDamageFromType.DirectAttack, hitDirection, 0, 0f);
                        combatBehaviour.ApplyDamage(damage);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Does nothing when another action is running, when the target is missing, or when called on a
    /// client. An attackCount of zero or less falls back to issenAttackCount.
    /// </summary>
    public void IssenAttack(Transform target, int attackCount = -1)
    {
        if (this.currentAction != Unit_QQQBoss.EAnimation.None)
        {
            return;
        }
        if (!target)
        {
            return;
        }
        if (base.isServer)
        {
            this.NetworkcurrentAction = Unit_QQQBoss.EAnimation.IssenAttack;
            this.patternTarget = target;
            this.NetworkpreviousPatternTargetPos = target.position;
            int count = (attackCount > 0) ? attackCount : this.issenAttackCount;
            this.issenAttackCoroutine = base.StartCoroutine(this.IssenAttackCoroutine(count));
        }
    }

    private IEnumerator IssenAttackCoroutine(int attackCount)
    {
        // Clears warnings left on clients and cancels delayed slash damage left over from an
        // earlier run before starting.
        this.RpcClearIssenAttack();
        this.StopIssenDamageAttacks();
        // If no dash completes, both points stay at the boss position. For example, with
        // attackCount 0 the extra strike still runs from a zero-length line.
        Vector2 lastIssenStart = this.transform.position;
        Vector2 lastIssenEnd = lastIssenStart;
        for (int i = 0; i < attackCount; i++)
        {
            if (this.isLastPatternReady)
            {
                break;
            }
            // The target position is read again before each dash; if the target is gone, the last
            // stored position is reused.
            if (patternTarget)
            {
                this.NetworkpreviousPatternTargetPos = patternTarget.position;
            }

            Vector2 start = (Vector2)this.transform.position;
            Vector2 direction = (this.previousPatternTargetPos - start).normalized;
            // When the boss stands on the target point, the direction falls back to right so
            // normalising never yields a zero dash.
            if (direction.sqrMagnitude <= 0.0001f)
            {
                direction = Vector2.right;
            }
            Vector2 end;
            this.GetIssenDashEnd(start, direction, out end);
            Vector2 dashVector = end - start;
            float angle = BratavexUtility.GetAngleFromVector(dashVector);
            Vector2 center = Vector2.Lerp(start, end, 0.5f);
            this.RpcCreateIssenAttackWarning(start, center, angle);
            // Sequence per dash: warning, wait, animation start, lead time, sound and effect,
            // damage, then the physical dash. Damage may be delayed by issenAttackDamageDelay.
            yield return new WaitForSeconds(this.issenAnimationStartDelay);
            this.RpcStartIssenAttack();
            yield return new WaitForSeconds(this.issenAnimationLeadTime);
            this.RpcPlayIssenAttackStartSound();
            this.RpcPlayIssenAttackFx(center, angle);
            this.StartIssenDamageAttack(center, angle);
            // Waits for the dash movement to finish or time out before the next dash is planned
            // from the new position.
            yield return this.IssenDashMoveCoroutine(end, angle);
            // The recorded segment is always the full issenAttackSize.y centred on the dash
            // midpoint, even when a wall shortened the actual dash.
            float halfLength = this.issenAttackSize.y * 0.5f;
            lastIssenStart = center - direction * halfLength;
            lastIssenEnd = center + direction * halfLength;
            // No pause is added after the final dash.
            if (i < attackCount - 1 && this.issenAttackDelayBetween > 0f)
            {
                yield return new WaitForSeconds(this.issenAttackDelayBetween);
            }
        }
        // The extra rib strikes run only when the pattern was not cut short.
        if (!this.isLastPatternReady)
        {
            yield return this.IssenExtraAttackCoroutine(lastIssenStart, lastIssenEnd);
        }
        this.patternTarget = null;
        this.issenAttackCoroutine = null;
        this.NetworkcurrentAction = Unit_QQQBoss.EAnimation.None;
    }

    /// <summary>
    /// The dash length is the slash box length, shortened to stop 0.25 before the first blocking
    /// collider but never below 0.5. For example, a hit at 3 gives 2.75, and a hit at 0.6 gives
    /// 0.5.
    /// </summary>
    private void GetIssenDashEnd(Vector2 start, Vector2 direction, out Vector2 end)
    {
        float distance = this.issenAttackSize.y;
        RaycastHit2D hit = Physics2D.Raycast(start, direction, distance, CombatManager.BlockCharacterLayerMask);
        if (hit)
        {
            distance = Mathf.Max(0.5f, hit.distance - 0.25f);
        }
        end = start + direction * distance;
    }

    /// <summary>
    /// Moves through TopdownRigidbody until within 0.15 of the end or until
    /// issenAttackMoveForceEndTime has passed, so being blocked cannot stall the pattern.
    /// </summary>
    private IEnumerator IssenDashMoveCoroutine(Vector2 end, float angle)
    {
        float timer = 0f;
        while (Vector2.Distance((Vector2)this.transform.position, end) > 0.15f && timer < this.issenAttackMoveForceEndTime)
        {
            Vector2 current = (Vector2)this.transform.position;
            Vector2 diff = end - current;
            // Each step is capped at the remaining distance. For example, speed 20 with a 0.02 s
            // frame is 0.4, but with 0.3 left only 0.3 is moved.
            Vector2 moveVector = diff.normalized * UnityEngine.Mathf.Min(this.issenAttackMoveSpeed * Time.deltaTime, diff.magnitude);
            this.TopdownRigidbody.RequestMove(moveVector);
            timer += Time.deltaTime;
            yield return null;
        }
        yield break;
    }

    /// <summary>
    /// Uses the default slash size, ratio and damage key. Callers pass a new set, so each slash can
    /// hit each behaviour once.
    /// </summary>
    private void AttackIssenBox(Vector2 center, float angle, HashSet<CombatBehaviour> hitBehaviours)
    {
        this.AttackIssenBox(center, angle, this.issenAttackSize, this.issenAttackDamageRatio, "IssenAttack", hitBehaviours);
    }

    [Server]
    private void StartIssenDamageAttack(Vector2 center, float angle)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::StartIssenDamageAttack(UnityEngine.Vector2,System.Single)' called when server was not active");
            return;
        }
        // With no delay the box hits at once. Otherwise the delayed hit is tracked so
        // StopIssenDamageAttacks can cancel it.
        if (this.issenAttackDamageDelay <= 0f)
        {
            this.AttackIssenBox(center, angle, new HashSet<CombatBehaviour>());
            return;
        }
        this.issenDamageCoroutines.Add(base.StartCoroutine(this.IssenDamageCoroutine(center, angle)));
    }

    private IEnumerator IssenDamageCoroutine(Vector2 center, float angle)
    {
        yield return new WaitForSeconds(this.issenAttackDamageDelay);
        this.AttackIssenBox(center, angle, new HashSet<CombatBehaviour>());
        yield break;
    }

    /// <summary>
    /// Stops every pending delayed slash hit and empties the list. It runs at the start of each
    /// Issen pattern.
    /// </summary>
    private void StopIssenDamageAttacks()
    {
        foreach (Coroutine coroutine in this.issenDamageCoroutines)
        {
            if (coroutine != null)
            {
                base.StopCoroutine(coroutine);
            }
        }
        this.issenDamageCoroutines.Clear();
    }

    /// <summary>
    /// The shared set is only added to after the dead and self checks pass, so a skipped unit
    /// leaves no entry. When several boxes share one set, a behaviour is damaged at most once
    /// across all of them.
    /// </summary>
    private void AttackIssenBox(Vector2 center, float angle, Vector2 attackSize, float damageRatio, string damageKey, HashSet<CombatBehaviour> hitBehaviours)
    {
        int hitCount = BratavexPhysics2D.OverlapBox(center, attackSize, angle, colliders, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < hitCount; i++)
        {
            Hitbox hitbox;
            if (colliders[i] && colliders[i].TryGetComponent<Hitbox>(out hitbox))
            {
                CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();
                if (combatBehaviour)
                {
                    UnitAvatar unitAvatar = combatBehaviour as UnitAvatar;
                    if (!(unitAvatar != null) || (!unitAvatar.IsDead && !(unitAvatar == this)))
                    {
                        if (hitBehaviours.Add(combatBehaviour))
                        {
                            Vector2 hitPoint = colliders[i].ClosestPoint(center);
                            DamageInstance damage = DamageInstance.GetDamage(this, damageKey, hitPoint, this.GetHostileFactionLayers(EDamageFromType.DirectAttack), this.RequestStandardDamage() * damageRatio, EDamageType.Slice, EDamageFromType.DirectAttack, BratavexUtility.GetVector2FromAngle(angle), 25, 1f);
                            combatBehaviour.ApplyDamage(damage);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Three phases: warnings, the effect after issenExtraFxDelayTime, then damage after
    /// issenCheckExtraAttackDelayTime. A delay of zero or less skips that wait.
    /// </summary>
    private IEnumerator IssenExtraAttackCoroutine(Vector2 start, Vector2 end)
    {
        this.RpcCreateIssenExtraAttackWarnings(start, end);
        if (this.issenExtraFxDelayTime > 0f)
        {
            yield return new WaitForSeconds(this.issenExtraFxDelayTime);
        }
        this.RpcPlayIssenExtraAttackFx(start, end);
        if (this.issenCheckExtraAttackDelayTime > 0f)
        {
            yield return new WaitForSeconds(this.issenCheckExtraAttackDelayTime);
        }
        this.AttackIssenExtraBoxes(start, end);
        yield break;
    }

    /// <summary>
    /// Spreads the ribs evenly inside the segment, never on its ends. For example, length 8 with 3
    /// ribs gives spacing 2 and centres at 2, 4 and 6, pointing left, right, left across the dash.
    /// </summary>
    private void GetIssenExtraAttackDatas(Vector2 start, Vector2 end, Vector2 boxSize, List<Unit_QQQBoss.IssenExtraAttackData> result)
    {
        result.Clear();
        Vector2 dashVector = end - start;
        // Segments shorter than 0.1 fall back to a right-facing direction; the spacing is then
        // near zero, so all ribs bunch at the start.
        Vector2 direction = ((dashVector.sqrMagnitude > 0.01f) ? dashVector.normalized : Vector2.right);
        // The dash direction rotated 90 degrees counterclockwise, giving the sideways axis of the
        // ribs.
        Vector2 ribDirection = new Vector2(-direction.y, direction.x);
        int ribCount = Mathf.Max(1, this.issenExtraAttackCount);
        float segmentSpacing = dashVector.magnitude / (float)(ribCount + 1);
        // Negative configured sizes are clamped to zero so the overlap box never gets a negative
        // extent.
        Vector2 extraBoxSize = new Vector2(Mathf.Max(0f, boxSize.x), Mathf.Max(0f, boxSize.y));
        for (int j = 0; j < ribCount; j++)
        {
            Vector2 ribCenter = start + direction * segmentSpacing * (float)(j + 1);
            float sideScale = ((j % 2 == 0) ? 1f : -1f);
            this.AddIssenExtraAttackData(ribCenter, ribDirection, sideScale, extraBoxSize, result);
        }
    }

    /// <summary>
    /// Shifts the box centre half its length along the side direction, so each blade starts on the
    /// dash line and reaches outward, angled to match that side.
    /// </summary>
    private void AddIssenExtraAttackData(Vector2 basePoint, Vector2 ribDirection, float side, Vector2 size, List<Unit_QQQBoss.IssenExtraAttackData> result)
    {
        Vector2 sideDirection = ribDirection * side;
        Vector2 knifeCenter = basePoint + sideDirection * (size.y * 0.5f);
        float angle = BratavexUtility.GetAngleFromVector(sideDirection);
        result.Add(new Unit_QQQBoss.IssenExtraAttackData
        {
            center = knifeCenter,
            size = size,
            angle = angle
        });
    }

    /// <summary>
    /// Refills the reusable issenExtraAttackDatas list and shares one hit set across all ribs.
    /// </summary>
    private void AttackIssenExtraBoxes(Vector2 start, Vector2 end)
    {
        this.GetIssenExtraAttackDatas(start, end, this.issenExtraAttackSize, this.issenExtraAttackDatas);
        HashSet<CombatBehaviour> hitBehaviours = new HashSet<CombatBehaviour>();
        foreach (Unit_QQQBoss.IssenExtraAttackData data in this.issenExtraAttackDatas)
        {
            this.AttackIssenBox(data.center, data.angle, data.size, this.issenExtraAttackDamageRatio, "IssenExtraAttack", hitBehaviours);
        }
    }

    /// <summary>
    /// Despawns only warnings that are still valid and spawned, then forgets all of them.
    /// </summary>
    private void ClearIssenExtraAttackWarnings()
    {
        foreach (UI_AOEWarning_Rectangle instance in this.issenExtraAttackWarnings)
        {
            if (instance && instance.IsSpawned)
            {
                instance.Despawn();
            }
        }
        this.issenExtraAttackWarnings.Clear();
    }

    /// <summary>
    /// Server only, and only when no other action is running; the coroutine is stored in
    /// darknessCoroutine.
    /// </summary>
    [Server]
    public void DarknessAttack()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::DarknessAttack()' called when server was not active");
            return;
        }
        if (this.currentAction != Unit_QQQBoss.EAnimation.None)
        {
            return;
        }
        this.NetworkcurrentAction = Unit_QQQBoss.EAnimation.Darkness;
        this.darknessCoroutine = base.StartCoroutine(this.DarknessAttackCoroutine());
    }

    private IEnumerator DarknessAttackCoroutine()
    {
        // The area centre is read once, so the outer damage and the drift use the same point for
        // the whole pattern.
        Vector2 areaCenter = this.GetBossZoneCenterPosition();
        this.NetworkenableDarknessArea = true;
        // The darkness area is switched on first, and attacks begin only after
        // darknessAreaSlamDelay.
        yield return new WaitForSeconds(this.darknessAreaSlamDelay);
        if (!this.isLastPatternReady)
        {
            this.darknessOuterDamageCoroutine = base.StartCoroutine(this.DarknessOuterDamageCoroutine(areaCenter));
            this.StartDarknessMove(areaCenter);
            this.darknessTarget = null;
            int remaining = this.darknessTargetAttackRepeatCount;
            // Rounds are spaced at least darknessHandShowDelay apart, so a hand has reappeared
            // before the next round starts.
            float roundInterval = Mathf.Max(this.darknessTargetAttackInterval, this.darknessHandShowDelay);
            int round = 0;

            while (remaining > 0)
            {
                // The round loop ends early when the pattern is interrupted or no living player
                // can be found.
                if (this.isLastPatternReady || !this.TryEnsureDarknessTarget())
                {
                    break;
                }
                // Alternates which hand leads. For example, a count of 3 gives left then right,
                // then a round with only a right slam.
                bool startLeft = round % 2 == 0;
                Vector2 currentPosition = this.darknessTarget.transform.position;

                // The first slam leads the target by its frame direction; on a freshly chosen
                // target that direction is zero, so the slam lands on its position.
                Vector2 firstAttackPosition = currentPosition + this.darknessTargetFrameDirection * this.darknessTargetAttackLeadDistance;
                this.StartDarknessSlam(firstAttackPosition, startLeft);
                remaining--;
                if (remaining > 0)
                {
                    if (this.darknessSecondHandDelay > 0f)
                    {
                        yield return new WaitForSeconds(this.darknessSecondHandDelay);
                    }
                    // The second slam uses the target's current position, or the first-read
                    // position if the target died or vanished during the delay.
                    Vector2 secondAttackPosition = this.darknessTarget && !this.darknessTarget.IsDead
                        ? (Vector2)this.darknessTarget.transform.position
                        : currentPosition;

                    this.StartDarknessSlam(secondAttackPosition, !startLeft);

                    remaining--;
                }
                round++;
                if (remaining > 0 && roundInterval > 0f)
                {
                    yield return new WaitForSeconds(roundInterval);
                }
            }
            // Gives the last hand time to reappear, plus a 0.35 s margin, before ending.
            yield return new WaitForSeconds(this.darknessHandShowDelay + 0.35f);
        }
        else
        {
            yield return new WaitForSeconds(0.25f);
        }
        this.EndDarknessAttack();
        yield break;
    }

    /// <summary>
    /// Each slam runs as its own coroutine, so the pattern loop can continue while earlier slams
    /// are still waiting.
    /// </summary>
    private void StartDarknessSlam(Vector2 position, bool isLeft)
    {
        Coroutine coroutine = base.StartCoroutine(this.DarknessSlamCoroutine(position, isLeft));
        this.darknessSlamCoroutines.Add(coroutine);
    }

    private IEnumerator DarknessSlamCoroutine(Vector2 position, bool isLeft)
    {
        // The hand animation plays with false at the start of the slam and with true once the hand
        // should reappear.
        this.RpcPlayDarknessHand(isLeft, false);
        this.RpcCreateDarknessHandFx(isLeft, position);
        if (this.darknessHandFxToAttackDelay > 0f)
        {
            yield return new WaitForSeconds(this.darknessHandFxToAttackDelay);
        }
        this.SpawnDarknessAttack(position);
        // The hand shows again at darknessHandShowDelay after the slam started, whatever the fx
        // delay was. If the fx delay is longer, it shows straight away after spawning.
        float waitHandDelay = this.darknessHandShowDelay - this.darknessHandFxToAttackDelay;
        if (waitHandDelay > 0f)
        {
            yield return new WaitForSeconds(waitHandDelay);
        }
        this.RpcPlayDarknessHand(isLeft, true);
        yield break;
    }

    [Server]
    private void SpawnDarknessAttack(Vector2 position)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::SpawnDarknessAttack(UnityEngine.Vector2)' called when server was not active");
            return;
        }
        // With no prefab assigned, the slam spawns nothing.
        if (!this.darknessAttackPrefab)
        {
            return;
        }
        // The attack is parented to the boss's parent, not the boss, so it stays put while the
        // boss moves.
        GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(
            this.darknessAttackPrefab.gameObject,
            position,
            Quaternion.identity,
            base.transform.parent
        );
        QQQBossDarknessAttack component = gameObject.GetComponent<QQQBossDarknessAttack>();
        if (!component)
        {
            // A prefab instance without QQQBossDarknessAttack is destroyed before it is ever
            // network-spawned.
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        // The object is spawned on the network before Initialize is called, then tracked in
        // darknessSpawnedAttacks.
        NetworkServer.Spawn(gameObject);
        component.Initialize(this);
        this.darknessSpawnedAttacks.Add(component);
    }

    /// <summary>
    /// Hits the outer area every darknessOuterDamageInterval seconds, or every frame when the
    /// interval is zero or less. It never ends on its own and must be stopped by
    /// StopDarknessOuterDamage.
    /// </summary>
    private IEnumerator DarknessOuterDamageCoroutine(Vector2 areaCenter)
    {
        float outerDamageTimer = 0f;
        for (;;)
        {
            outerDamageTimer += Time.deltaTime;
            if (this.darknessOuterDamageInterval <= 0f || outerDamageTimer >= this.darknessOuterDamageInterval)
            {
                // Resetting to 0 drops any time past the interval, so the ticks fall on frame
                // boundaries.
                outerDamageTimer = 0f;
                this.AttackDarknessOuterArea(areaCenter);
            }
            yield return null;
        }
    }

    private void StopDarknessOuterDamage()
    {
        if (this.darknessOuterDamageCoroutine != null)
        {
            base.StopCoroutine(this.darknessOuterDamageCoroutine);
            this.darknessOuterDamageCoroutine = null;
        }
    }

    /// <summary>
    /// The direction is fixed once toward the area centre, and the boss keeps moving that way every
    /// frame until StopDarknessMove runs. Movement does not halt on reaching the centre.
    /// </summary>
    [Server]
    private void StartDarknessMove(Vector2 areaCenter)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void Unit_QQQBoss::StartDarknessMove(UnityEngine.Vector2)' called when server was not active");
            return;
        }
        if (this.darknessMoveSpeed <= 0f)
        {
            return;
        }
        // Skipped when the speed is zero or less, or when the boss already stands on the centre.
        Vector2 delta = areaCenter - (Vector2)base.transform.position;
        if (delta.sqrMagnitude <= 0.0001f)
        {
            return;
        }
        this.darknessMoveDirection = delta.normalized;
        this.darknessMoveCoroutine = base.StartCoroutine(this.DarknessMoveCoroutine(this.darknessMoveDirection));
    }

    private IEnumerator DarknessMoveCoroutine(Vector2 direction)
    {
        for (;;)
        {
            this.TopdownRigidbody.RequestMove(direction * (this.darknessMoveSpeed * Time.deltaTime));
            yield return null;
        }
    }

    private void StopDarknessMove()
    {
        if (this.darknessMoveCoroutine != null)
        {
            base.StopCoroutine(this.darknessMoveCoroutine);
            this.darknessMoveCoroutine = null;
        }
        this.darknessMoveDirection = Vector2.zero;
    }

    /// <summary>
    /// Picks a new random living player only when the current target is missing or dead. The
    /// previous position and frame direction are reset so the new target's lead starts at zero.
    /// </summary>
    private bool TryEnsureDarknessTarget()
    {
        if (!this.darknessTarget || this.darknessTarget.IsDead)
        {
            this.darknessTarget = this.FindRandomAlivePlayerAvatar();
            if (this.darknessTarget)
            {
                this.darknessTargetPrevPosition = this.darknessTarget.transform.position;
                this.darknessTargetFrameDirection = Vector2.zero;
            }
        }
        return this.darknessTarget;
    }

    /// <summary>
    /// Gathers living player avatars from PlayerSpawner.MultiplayerList and returns one at random,
    /// or null when none are alive.
    /// </summary>
    private UnitAvatar FindRandomAlivePlayerAvatar()
    {
        List<UnitAvatar> list = new List<UnitAvatar>();
        for (int i = 0; i < PlayerSpawner.MultiplayerList.Count; i++)
        {
            PlayerSpawner playerSpawner = PlayerSpawner.MultiplayerList[i];
            if (playerSpawner && playerSpawner.PlayerAvatar && !playerSpawner.PlayerAvatar.IsDead)
            {
                list.Add(playerSpawner.PlayerAvatar);
            }
        }
        if (list.Count == 0)
        {
            return null;
        }
        return list.GetRandom<UnitAvatar>();
    }

    /// <summary>
    /// Damages behaviours inside darknessOuterAreaRadius whose position lies outside the darkness
    /// area. With no darknessArea assigned, every behaviour in the circle is hit.
    /// </summary>
    private void AttackDarknessOuterArea(Vector2 areaCenter)
    {
        int hitCount = BratavexPhysics2D.OverlapCircle(areaCenter, this.darknessOuterAreaRadius, colliders, CombatManager.Topdown1FLayerMask);
        for (int i = 0; i < hitCount; i++)
        {
            Hitbox hitbox;
            if (colliders[i] && colliders[i].TryGetComponent<Hitbox>(out hitbox))
            {
                CombatBehaviour combatBehaviour = hitbox.GetCombatBehaviour();
                if (combatBehaviour)
                {
                    UnitAvatar unitAvatar = combatBehaviour as UnitAvatar;
                    if (!(unitAvatar != null) || (!unitAvatar.IsDead && !(unitAvatar == this)))
                    {
                        Vector2 targetPosition = combatBehaviour.transform.position;
                        if (!this.darknessArea || !this.darknessArea.IsInsideDarknessArea(targetPosition))
                        {
                            Vector2 hitPoint = colliders[i].ClosestPoint(areaCenter);
                            Vector2 hitDirection = (targetPosition - areaCenter).normalized;
                            DamageInstance damage = DamageInstance.GetDamage(this, "Darkness_Out", hitPoint, this.GetHostileFactionLayers(EDamageFromType.DirectAttack), this.RequestStandardDamage() * this.darknessOuterDamageRatio, EDamageType.Slice, EDamageFromType.DirectAttack, hitDirection, 0, 0f);
                            combatBehaviour.ApplyDamage(damage);
                        }
                    }
                }
            }
        }
    }

    private void EndDarknessAttack()
    {
        // Stops the outer damage and the drift before turning the area off.
        this.StopDarknessOuterDamage();
        this.StopDarknessMove();
        // Clearing these lists only drops the references; running slam coroutines and spawned
        // attack objects are not stopped or despawned here.
        this.darknessSlamCoroutines.Clear();
        this.darknessSpawnedAttacks.Clear();
        this.NetworkenableDarknessArea = false;
        this.darknessCoroutine = null;
        if (base.isServer)
        {
            // Stun immunity is removed only on the server, through the darknessStunImmunityApplied
            // flag.
            this.DisablePatternStunImmunity(ref this.darknessStunImmunityApplied);
        }
        this.NetworkcurrentAction = Unit_QQQBoss.EAnimation.None;
    }
}
