/*
 * Drives a boss unit's aura colour states, its per-frame movement and tracking, cancelling of
 * attack warnings, and its circle (donut) attack, plus the start of its laser attack. Visual work
 * runs where isClient is true; movement, target tracking, damage and attack coroutines run where
 * isServer is true. In a circle attack the server lines up donut centres from the boss towards the
 * target and sends them, with every earlier cast's centres, to clients as warnings. It then
 * damages each donut in turn and stores this cast so later casts replay it. currentAction acts as
 * a lock shared by CircleAttack and LaserAttack, and both use patternTarget and
 * previousPatternTargetPos, which Update refreshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using FMODUnity;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public partial class Unit_QQQBoss : UnitAvatar, IHardPatternUnit
{
    protected override void Start()
    {
        // The avatar's own Start runs before the aura transitions are registered.
        base.Start();
        
        // Each criterion is a lambda, so bodyType is read whenever the animator checks it, not
        // once here. Every colour idle state can be reached from IDLE and from every other colour
        // idle state, and each returns to IDLE when bodyType is None. BLACK_IDLE is entered only
        // from IDLE and is left only for BLACK_END, once dramaticDieState equals 2.
        auraAnimator.SetTransition(new List<FSMTransitionMetadata>
        {
            new("RED_IDLE", "IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.None)),
            new("YELLOW_IDLE", "IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.None)),
            new("GREEN_IDLE", "IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.None)),
            new("BLUE_IDLE", "IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.None)),
            new("VIOLET_IDLE", "IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.None)),
            new("PURPLE_IDLE", "IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.None)),
            new("ORANGE_IDLE", "IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.None)),
            new("DUSTYBLUE_IDLE", "IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.None)),
            
            new("IDLE", "RED_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Red)),
            new("YELLOW_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Red)),
            new("GREEN_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Red)),
            new("BLUE_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Red)),
            new("VIOLET_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Red)),
            new("PURPLE_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Red)),
            new("ORANGE_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Red)),
            new("DUSTYBLUE_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Red)),

            new("IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Yellow)),
            new("RED_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Yellow)),
            new("GREEN_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Yellow)),
            new("BLUE_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Yellow)),
            new("VIOLET_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Yellow)),
            new("PURPLE_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Yellow)),
            new("ORANGE_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Yellow)),
            new("DUSTYBLUE_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Yellow)),

            new("IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Green)),
            new("RED_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Green)),
            new("YELLOW_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Green)),
            new("BLUE_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Green)),
            new("VIOLET_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Green)),
            new("PURPLE_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Green)),
            new("ORANGE_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Green)),
            new("DUSTYBLUE_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Green)),

            new("IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Blue)),
            new("RED_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Blue)),
            new("YELLOW_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Blue)),
            new("GREEN_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Blue)),
            new("PURPLE_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Blue)),
            new("VIOLET_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Blue)),
            new("ORANGE_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Blue)),
            new("DUSTYBLUE_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Blue)),

            new("IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Violet)),
            new("RED_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Violet)),
            new("YELLOW_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Violet)),
            new("GREEN_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Violet)),
            new("BLUE_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Violet)),
            new("PURPLE_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Violet)),
            new("ORANGE_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Violet)),
            new("DUSTYBLUE_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Violet)),

            new("IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Purple)),
            new("RED_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Purple)),
            new("YELLOW_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Purple)),
            new("GREEN_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Purple)),
            new("BLUE_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Purple)),
            new("VIOLET_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Purple)),
            new("ORANGE_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Purple)),
            new("DUSTYBLUE_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Purple)),

            new("IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Orange)),
            new("RED_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Orange)),
            new("YELLOW_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Orange)),
            new("GREEN_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Orange)),
            new("BLUE_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Orange)),
            new("VIOLET_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Orange)),
            new("PURPLE_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Orange)),
            new("DUSTYBLUE_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Orange)),
            
            new("IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.DustyBlue)),
            new("RED_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.DustyBlue)),
            new("YELLOW_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.DustyBlue)),
            new("GREEN_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.DustyBlue)),
            new("BLUE_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.DustyBlue)),
            new("VIOLET_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.DustyBlue)),
            new("PURPLE_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.DustyBlue)),
            new("ORANGE_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.DustyBlue)),
            
            new("IDLE", "BLACK_IDLE", new FSMTransitionCriteria(() => bodyType == EBodyType.Black)),
            new("BLACK_IDLE", "BLACK_END", new FSMTransitionCriteria(() => dramaticDieState == 2)),
        });
    }
    
    protected override void Update()
    {
        base.Update();
        
        if (isClient)
        {
            // The core orbit is advanced only where isClient is true, once per frame by that
            // frame's delta time.
            UpdateCoreOrbit(Time.deltaTime);
        }
        
        if (isClient && fastMoving)
        {
            // Whenever the timer reports that it fired during a fast move, a silhouette copying
            // the body's current sprite and scale is spawned, leaving a trail behind the boss.
            if(fastMoveSilhouetteFxTimer.Update(Time.deltaTime))
                SilhouetteFx.Pool.Spawn(transform.position + new Vector3(0, TopdownActor.YPos) + Vector3.up * 0.001f)
                    .SetSprite(TopdownActor.bodyRenderer.sprite, Color.white, transform.localScale, 0.4f);
        }

        // The darkness area is moved onto the boss every frame on each instance where it is
        // enabled, not only on the server.
        if (enableDarknessArea && darknessArea)
        {
            darknessArea.transform.position = transform.position;
        }
        
        if (isServer)
        {
            // The last position of the target is kept each frame. If the target disappears partway
            // through a pattern, previousPatternTargetPos still holds where it last was.
            if (patternTarget) previousPatternTargetPos = patternTarget.position;
            if (darknessTarget)
            {
                var targetPos = (Vector2)darknessTarget.transform.position;
                var delta = targetPos - darknessTargetPrevPosition;
                // A squared movement below 0.000001 (under 0.001 units in a frame) counts as
                // standing still and gives a zero direction, so a near-zero vector is never
                // normalised.
                darknessTargetFrameDirection = delta.sqrMagnitude > 0.000001f ? delta.normalized : Vector2.zero;
                darknessTargetPrevPosition = targetPos;
            }
            
            if (fastMoving)
            {
                var originalDelta = fastMoveTargetPosition - (Vector2)transform.position;
                // Lerping 10% of the way means delta is one tenth of the remaining offset. The
                // speed is that length times fastMoveSpeed, but never below fastMoveMinimumSpeed.
                // For example, 10 units away with fastMoveSpeed 8 gives delta 1 and a speed of 8
                // per second. At 2 units away delta is 0.2, giving 1.6, which the minimum raises
                // if it is higher. The boss therefore slows as it nears the target but never
                // stalls.
                var lowPassedTargetPosition = Vector2.Lerp(transform.position, fastMoveTargetPosition, 0.1f);
                var delta = lowPassedTargetPosition - (Vector2)transform.position;
                TopdownRigidbody.RequestMove(delta.normalized * Mathf.Clamp(delta.magnitude * fastMoveSpeed, fastMoveMinimumSpeed, float.MaxValue) * Time.deltaTime);
                fastMoveTimer += Time.deltaTime;
            
                // The fast move ends when the boss is close enough, using a separate end distance
                // for the last pattern, or when the timer reaches the force-end time. EndFastMove
                // is told whether the timeout caused the end.
                if (originalDelta.magnitude <= (isLastPatternFastMoving ? fastMoveEndDistance_LastPattern : fastMoveEndDistance) || fastMoveTimer >= fastMoveForceEndTime)
                {
                    EndFastMove(fastMoveTimer >= fastMoveForceEndTime);
                }
            }
            
            UpdateFallGuysPlayerScan();
            
            // Because of the &&, the damage timer only advances while there is at least one
            // last-pattern laser. Its count does not build up while the list is empty.
            if (lastPatternLasers.Count > 0 && lastPatternDamageTimer.Update(Time.deltaTime))
            {
                AttackLastPatternLasers();
            }
        }
    }
    
    /// <summary>
    /// Runs on the instance receiving the cancel RPC. It resets the attack phase and triggers and
    /// removes every pending warning so nothing is left on screen from the interrupted pattern.
    /// </summary>
    protected override void OnRpcCancelCurrentAction()
    {
        attackPhase = EMonsterAttackPhase.None;
        circleAttackTrigger.SetValue(false);

        obeliskSummonerTrigger.SetValue(false);
        
        // cancel warning coroutine
        if (circleAttackWarningCoroutine != null)
        {
            // The warning coroutine is stopped before its warnings are despawned, so it cannot add
            // new warnings to the list after the list has been cleared.
            StopCoroutine(circleAttackWarningCoroutine);
            circleAttackWarningCoroutine = null;
        }
        
        // destroy
        foreach (var e in circleAttackWarnings)
        {
            if (e)
                e.Despawn();
        }
        // The lists are emptied after despawning so the next pattern starts with no stale
        // references.
        circleAttackWarnings.Clear();
        
        foreach (var e in laserAttackWarnings)
        {
            // Laser warnings are also checked with IsSpawned before despawning, while circle
            // warnings are only checked for being alive.
            if (e && e.IsSpawned)
                e.Despawn();
        }
        laserAttackWarnings.Clear();
        
        // 따라가는 필드
        if (inAndOutInnerWarning)
        {
            inAndOutInnerWarning.Despawn();
            // Each following warning's reference is set to null after it despawns, so a second
            // cancel does not despawn it again.
            inAndOutInnerWarning = null;
        }
        if (inAndOutOuterWarning)
        {
            inAndOutOuterWarning.Despawn();
            inAndOutOuterWarning = null;
        }
        
        // 이슨 발사
        issenAttackTrigger.SetValue(false);
        if (currentIssenAttackWarning)
        {
            currentIssenAttackWarning.Despawn();
            currentIssenAttackWarning = null;
        }
        // Extra issen warnings are cleared through their own helper.
        ClearIssenExtraAttackWarnings();
        
        // 어둠구역
        if (darknessArea)
        {
            // The darkness area object is kept; only its darkness is switched off.
            darknessArea.SetDarkness(false);
        }
    }
    
    public void CircleAttack(Transform target)
    {
        // The call is ignored while another action is running or when there is no target. On
        // instances without isServer it does nothing after these checks.
        if (currentAction != EAnimation.None)
            return;
        
        if (target == null)
            return;

        if (isServer)
        {
            // currentAction is set before the coroutine starts, so a second attack request made
            // meanwhile is rejected by the check above.
            currentAction = EAnimation.CircleAttack;
            patternTarget = target;
            previousPatternTargetPos = target.position;
            
            // StartCoroutine runs the body up to its first yield right away, so the coroutine
            // reads the previousPatternTargetPos set just above as its end point.
            circleAttackCoroutine = StartCoroutine(CircleAttackCoroutine());
        }
    }

    IEnumerator CircleAttackCoroutine()
    {
        var attackCount = circleAttackSizes.Count;
        var start = (Vector2)transform.position;
        var end = previousPatternTargetPos;
        
        // If the target stands on the boss, normalized returns zero and every donut is centred on
        // the start point.
        var direction = (end - start).normalized;

        // Centres are spaced by adding half of each size in turn. For sizes [2, 4, 6] the
        // distances are 1, 3 and 6 along the direction.
        var totalDistance = 0f;
        var currentPositions = new Vector2[attackCount];
        for (var i = 0; i < attackCount; i++)
        {
            totalDistance += circleAttackSizes[i] * 0.5f;
            currentPositions[i] = start + direction * totalDistance;
        }
        
        // Spawn Warning.
        RpcCircleAttack(start, end, FlattenCircleAttackEchoHistory(attackCount));
        // The two waits add up to warning time plus additional wait time, the same lifetime given
        // to each warning. Client warning i appears i intervals in and donut i strikes i intervals
        // after the wait, so each warning's lifetime ends when its donut strikes. The attack
        // animation starts 0.3 seconds before the first hit.
        yield return new WaitForSeconds(circleAttackWarningTime + circleAttackAdditionalWaitTime - 0.3f);
        RpcStartCircleAttackAnimation();
        yield return new WaitForSeconds(0.3f);
        
        RpcPlayCircleAttackExplodeEvent();
        for (var i = 0; i < attackCount; i++)
        {
            AttackDonut(currentPositions[i], circleAttackSizes[i] * 0.5f);
            RpcAttackDonutFx(currentPositions[i], i);

            // For each donut index, every stored earlier cast strikes at its own position for the
            // same index. Earlier casts holding fewer positions are skipped for the higher
            // indices.
            foreach (var history in circleAttackEchoHistory)
            {
                if (i < history.Length)
                {
                    AttackDonut(history[i], circleAttackSizes[i] * 0.5f);
                    RpcAttackDonutFx(history[i], i);
                }
            }

            yield return new WaitForSeconds(circleAttackInterval);
        }

        // This cast is stored only after all its hits, so it never echoes itself. Each later cast
        // replays it until ClearCircleAttackEchoHistory empties the history.
        circleAttackEchoHistory.Add(currentPositions);
        patternTarget = null;
        circleAttackCoroutine = null;
        
        RpcEndCircleAttack();

        this.currentAction = EAnimation.None;
    }

    [Server]
    public void ClearCircleAttackEchoHistory()
    {
        circleAttackEchoHistory.Clear();
    }

    Vector2[] FlattenCircleAttackEchoHistory(int attackCount)
    {
        // The array is laid out as cast index times attackCount plus donut index. With attackCount
        // 3 and two stored casts it holds 6 entries, and donut 2 of cast 1 sits at index 5.
        var echoPositions = new Vector2[circleAttackEchoHistory.Count * attackCount];
        for (var historyIndex = 0; historyIndex < circleAttackEchoHistory.Count; historyIndex++)
        {
            var history = circleAttackEchoHistory[historyIndex];
            for (var attackIndex = 0; attackIndex < attackCount && attackIndex < history.Length; attackIndex++)
            {
                echoPositions[historyIndex * attackCount + attackIndex] = history[attackIndex];
            }
        }

        return echoPositions;
    }

    /// <summary>
    /// Clients rebuild the same centres from start, end and circleAttackSizes using the same
    /// cumulative half-size steps as the server, so the warnings line up with the hits.
    /// </summary>
    IEnumerator CircleAttackWarningCoroutine(Vector2 start, Vector2 end, Vector2[] echoPositions)
    {
        var attackCount = circleAttackSizes.Count;
        var direction = (end - start).normalized;

        var distance = 0f;
        for (var i = 0; i < attackCount; i++)
        {
            distance += circleAttackSizes[i] * 0.5f;
            var position = start + direction * distance;

            CreateCircleAttackWarning(position, i);
            // Stepping by attackCount from i picks donut i out of every stored cast in the
            // flattened array.
            for (var echoIndex = i; echoIndex < echoPositions.Length; echoIndex += attackCount)
            {
                CreateCircleAttackWarning(echoPositions[echoIndex], i);
            }
            
            // The boss faces along the attack's horizontal direction. Mathf.Sign returns 1 when
            // direction.x is 0.
            TopdownRigidbody.Direction = Mathf.Sign(direction.x);
            
            yield return new WaitForSeconds(circleAttackInterval);
        }

        yield return new WaitForSeconds(circleAttackWarningTime);

        circleAttackWarningCoroutine = null;
        // The list is cleared only after the final wait, so a cancel during the pattern can still
        // despawn these warnings.
        circleAttackWarnings.Clear();
    }
    
    void CreateCircleAttackWarning(Vector2 position, int index)
    {
        // The donut's outer radius is half the configured size, and its hole follows
        // circleAttackInnerRadiusRatio, the same ratio AttackDonut uses for damage.
        var warning = AOEWarningFactory.CreateAoe_Procedural(
            new Donut(circleAttackSizes[index] * 0.5f, circleAttackInnerRadiusRatio),
            position, AOEWarningFactory.HostileWarningColor, 2, circleAttackWarningTime + circleAttackAdditionalWaitTime);

        circleAttackWarnings.Add(warning);
    }
    
    
    void AttackDonut(Vector2 position, float outerRadius)
    {
        // Targets whose centre lies inside the hole take no damage. For an outer radius 3 and
        // ratio 0.5, the inner radius is 1.5, so a unit 1 unit from the centre is unharmed and one
        // 2 units away is hit.
        var innerRadius = outerRadius * circleAttackInnerRadiusRatio;
        var innerRadiusSquare = innerRadius * innerRadius;
        
        // 들어온 범위 밖에 있는지 확인
        var count = BratavexPhysics2D.OverlapCircle(position, outerRadius, colliders, CombatManager.Topdown1FLayerMask);
        for (var i = 0; i < count; i++)
        {
            if (!colliders[i]) continue;
            if (!colliders[i].TryGetComponent<Hitbox>(out var hitbox)) continue;
            // Colliders with no hitbox or combat behaviour are skipped, as are dead units and the
            // boss itself.
            var e = hitbox.GetCombatBehaviour(0);
            if (!e) continue;
            if (e is UnitAvatar unit && (unit.IsDead || unit == this)) continue;
            // The hole test uses the target's transform position, while the hit point passed to
            // the damage is the collider's closest point to the donut centre.
            if ((((Vector2)e.transform.position) - position).sqrMagnitude < innerRadiusSquare) continue;
            
            var p = colliders[i].ClosestPoint(position);
            var damage = DamageInstance.GetDamage(this, "CircleAttack", p, 
                GetHostileFactionLayers(EDamageFromType.DirectAttack), RequestStandardDamage(), 
                EDamageType.Slice, EDamageFromType.DirectAttack, staggeringLevel: 25);
            e.ApplyDamage(damage);
        }
    }

    public void LaserAttack(Transform target)
    {
        // Follows the same rules as CircleAttack: ignored while busy or with no target, and
        // started only where isServer is true.
        if (currentAction != EAnimation.None)
            return;
        
        if (target == null)
            return;

        if (isServer)
        {
            currentAction = EAnimation.LaserAttack;
            patternTarget = target;
            previousPatternTargetPos = target.position;
            
            laserAttackCoroutine = StartCoroutine(LaserAttackCoroutine());
        }
    }
}
