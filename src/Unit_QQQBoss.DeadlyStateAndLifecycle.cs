/*
 * Handles the boss's teardown and deadly-state cleanup, a server-side damage-taken increase that
 * grows over time, the motion of a core leaving and rejoining its orbit, the cancelling of all
 * running patterns, and its animation state graph. Server cleanup (summons, obelisk summoner, fall
 * attack, damage ramp) is repeated in SetDeadlyState, OnStopServer and OnDestroy. Client
 * presentation cleanup (last-pattern lasers, camera shake, zoom) is repeated in OnStopClient and
 * OnDestroy, so those helpers must tolerate running twice. The damage ramp keeps
 * receivedDamageIncreaseTotal equal to what it has added to the RECEIVEDDAMAGEINCREASE stat, so a
 * restore can remove exactly that amount.
 */
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public partial class Unit_QQQBoss : UnitAvatar, IHardPatternUnit
{
    [Mirror.Server]
    public void SetDeadlyState()
    {
        // Summons, obelisks and the fall attack are cleared on the server before the clients are
        // told of the deadly state.
        KillSummonedUnits();
        KillObeliskSummoner();
        EndFallGuysAttack(true);
        // Only the ramp coroutine is stopped here; the stat already added stays in place until
        // RestoreReceivedDamageIncreaseServer subtracts it.
        StopReceivedDamageIncrease();

        // The clients end the last pattern's camera shake by RPC; the cleanup above is server-only.
        RpcSetDeadlyState();
    }

    /// <summary>
    /// Ends the last pattern's looping camera shake with a smooth end of 1 before forcing its time
    /// to end.
    /// </summary>
    private void EndLastPatternContinuousCameraShaking()
    {
        if (lastPatternContinuousCameraShaking != null)
        {
            lastPatternContinuousCameraShaking.SetSmoothEnd(1f);
            lastPatternContinuousCameraShaking.ForceTimeEnd();
            // Clearing the reference makes later calls do nothing, which matters because both
            // OnStopClient and OnDestroy can reach this method for the same boss.
            lastPatternContinuousCameraShaking = null;
        }
    }

    /// <summary>
    /// Client-side undo of the last pattern's presentation: the shake is ended first, then the zoom
    /// is reset over 0.3 only if the pattern marked the camera as changed.
    /// </summary>
    private void CleanupLastPatternPresentation()
    {
        EndLastPatternContinuousCameraShaking();

        if (lastPatternCameraDirty)
        {
            // The flag is cleared before the camera check, so a missing camera still consumes it
            // and no later call retries the zoom reset.
            lastPatternCameraDirty = false;
            // Unity's object truth test skips the reset when the camera is absent or already
            // destroyed, as can happen during scene teardown.
            if (GameCamera.Instance)
                GameCamera.Instance.targetTracker.ResetZoom(0.3f);
        }
    }

    /// <summary>
    /// Lighter than SetDeadlyState: only summons and the obelisk summoner are removed, while the
    /// fall attack and the damage ramp keep running and no RPC is sent.
    /// </summary>
    [Mirror.Server]
    public void SetLastPatternState()
    {
        KillSummonedUnits();
        KillObeliskSummoner();
    }

    // ---------------- 받는 피해 증가 (스펙: 시간에 따른 받는 피해 증가) ----------------
    public int ReceivedDamageIncreaseTotal => receivedDamageIncreaseTotal;

    /// <summary>
    /// Starts the periodic damage-taken increase on the server; a dead boss is left untouched.
    /// </summary>
    [Mirror.Server]
    public void StartReceivedDamageIncreaseServer()
    {
        if (IsDead)
            return;

        // 기존 코루틴을 정리한 뒤 카운트 시작
        StopReceivedDamageIncrease();
        // Restarting keeps receivedDamageIncreaseTotal, so a second start carries on from the
        // amount already added toward receivedDamageIncreaseMax instead of beginning again from
        // zero.
        receivedDamageIncreaseCoroutine = StartCoroutine(ReceivedDamageIncreaseCoroutine());
    }

    private IEnumerator ReceivedDamageIncreaseCoroutine()
    {
        // A single WaitForSeconds is built once and reused on every tick, so the interval is read
        // only when the coroutine starts.
        var wait = new WaitForSeconds(receivedDamageIncreaseInterval);

        while (!IsDead)
        {
            yield return wait;

            // Death is checked again after the wait because the boss can die during the interval,
            // and no stat should be added after that.
            if (IsDead)
                break;

            // The step is capped so the total never exceeds the max: with max 50, amount 15 and
            // total 45, remain is 5 and add is 5; on the next tick remain is 0 and the loop ends.
            // A zero or negative amount also ends the loop on its first tick without adding
            // anything.
            int remain = receivedDamageIncreaseMax - receivedDamageIncreaseTotal;
            int add = Mathf.Min(receivedDamageIncreaseAmount, remain);
            if (add <= 0)
                break;

            // The stat and the running total are changed together so that the total always matches
            // what the stat has received.
            AddCustomStatUnsafe("RECEIVEDDAMAGEINCREASE", add);
            receivedDamageIncreaseTotal += add;
        }

        // When the loop ends on its own, the handle is cleared so StopReceivedDamageIncrease will
        // not try to stop a coroutine that has already finished.
        receivedDamageIncreaseCoroutine = null;
    }

    /// <summary>
    /// Stops the ramp and then removes the whole accumulated bonus: a total of 30 adds -30 to the
    /// stat and resets the total to 0. A zero total skips the stat call entirely.
    /// </summary>
    [Mirror.Server]
    public void RestoreReceivedDamageIncreaseServer()
    {
        StopReceivedDamageIncrease();

        if (receivedDamageIncreaseTotal != 0)
        {
            AddCustomStatUnsafe("RECEIVEDDAMAGEINCREASE", -receivedDamageIncreaseTotal);
            receivedDamageIncreaseTotal = 0;
        }
    }

    /// <summary>
    /// Stops the ramp only; neither the stat nor the total is changed, so it can be used both
    /// before a restart and before a restore.
    /// </summary>
    [Mirror.Server]
    private void StopReceivedDamageIncrease()
    {
        if (receivedDamageIncreaseCoroutine != null)
        {
            StopCoroutine(receivedDamageIncreaseCoroutine);
            receivedDamageIncreaseCoroutine = null;
        }
    }

    /// <summary>
    /// Runs the same server cleanup as SetDeadlyState, without the client RPC, before Mirror's own
    /// server shutdown.
    /// </summary>
    public override void OnStopServer()
    {
        KillSummonedUnits();
        KillObeliskSummoner();
        EndFallGuysAttack(true);
        StopReceivedDamageIncrease();

        base.OnStopServer();
    }

    /// <summary>
    /// Lasers and camera effects live on the client, so they are cleared when this object stops on
    /// a client.
    /// </summary>
    public override void OnStopClient()
    {
        AllClearLastPatternLaser();
        CleanupLastPatternPresentation();
        base.OnStopClient();
    }

    /// <summary>
    /// Repeats both the server and the client cleanup, so these calls can run a second time after
    /// OnStopServer or OnStopClient; the camera helpers shown above are written to tolerate that.
    /// </summary>
    protected override void OnDestroy()
    {
        KillSummonedUnits();            // 보스가 Destroy만 되는 경로(씬 파괴 등)에서도 소환 정리
        KillObeliskSummoner();
        EndFallGuysAttack(true);
        AllClearLastPatternLaser();
        CleanupLastPatternPresentation();
        base.OnDestroy();
    }

    protected override void DieClientside()
    {
        base.DieClientside();
    }

    // ---------------- 코어 모션 (다이아몬드 몸체 기준 회전 궤도 / 출동) ----------------

    private IEnumerator ExitCoreCoroutine(EBodyType type)
    {
        // Moves a core out of the boss and back into its orbit slot. A socketed core first pops
        // out from the socket with ease-out, and any other core starts from wherever it is. It
        // then accelerates toward its slot, recomputed each frame, and finally resumes orbiting
        // without a jump. The dictionary lookup throws if coreMap has no entry for type.
        CoreRuntime core = coreMap[type];

        // Only a socketed core is placed at the socket and popped out; in every other motion state
        // the core is simply made visible at its current position.
        if (core.motion == ECoreMotion.Socketed)
        {
            // 1) 소켓(핀 끝)에 있던 코어를 현재 몸체 각도 기준 소켓 지점에 세운다
            Vector3 socket = SocketLocal();
            core.tr.localPosition = socket;
            core.tr.gameObject.SetActive(true);
            // Setting the motion to Exiting before the pop lets other code see that this core is
            // no longer socketed while it travels.
            core.motion = ECoreMotion.Exiting;

            // 출동 사운드
            if (!coreMoveSoundEvent.IsNull)
                RuntimeManager.PlayOneShot(coreMoveSoundEvent, core.tr.position);

            // 2) 소켓 기준 랜덤 방향으로 튀어나감(빠르게 시작 → 느리게 도착, ease-out)
            float popAngle = UnityEngine.Random.Range(0f, 360f);
            // The pop target is the socket plus the direction for a random angle between 0 and
            // 360, scaled by coreExitPopDistance, so every exit goes in a different direction.
            Vector3 popTarget = socket + (Vector3)(BratavexUtility.GetVector2FromAngle(popAngle) * coreExitPopDistance);
            // Yielding the nested enumerator makes this coroutine wait until the pop movement has
            // finished.
            yield return MoveLocalToEaseOut(core.tr, popTarget, coreExitPopSpeed);
        }
        else
        {
            // 이미 궤도에서 자유롭게 공전 중 → 지금 있는 자리에서 바로 복귀
            core.tr.gameObject.SetActive(true);
        }

        // 3) 현재 몸체 각도 기준 원래 자기 궤도(슬롯)로 느리게 시작 → 가속하며 복귀(ease-in)
        core.motion = ECoreMotion.Returning;
        // Return speed starts at zero on every call, which gives the slow start of the ease-in
        // return.
        float returnSpeed = 0f;

        while (true)
        {
            Vector3 slot;
            // The slot is looked up again each frame because it depends on the current body angle;
            // if no slot can be found, the core goes straight to orbiting from where it is.
            if (!TryGetSlotLocal(core, out slot))
                break; // 슬롯을 못 구하면 즉시 공전으로 전환

            // Speed grows by accel times deltaTime up to the max: with accel 10, max 5 and
            // deltaTime 0.02, it rises by 0.2 per frame and reaches 5 after 25 frames. MoveTowards
            // never passes the slot, so the position cannot overshoot.
            returnSpeed = Mathf.MoveTowards(returnSpeed, coreExitReturnMaxSpeed, coreExitReturnAccel * Time.deltaTime);
            core.tr.localPosition = Vector3.MoveTowards(core.tr.localPosition, slot, returnSpeed * Time.deltaTime);

            // sqrMagnitude <= 0.02^2 이하면 도착
            if ((core.tr.localPosition - slot).sqrMagnitude <= 0.02f * 0.02f)
                break;

            // Waits one frame per step, so the move follows the frame rate through Time.deltaTime.
            yield return null;
        }

        // 4) 공전 재개(몸체 각도와 현재 각도의 차이로 오프셋을 잡아 공전으로 돌아가는 순간 스냅 방지)
        core.orbitOffset = AngleFromVector((Vector2)core.tr.localPosition) - coreOrbitAngle;
        core.motion = ECoreMotion.Orbiting;
        // The coroutine removes its own entry once finished; if it is stopped from outside, this
        // line never runs.
        coreMotionCoroutines.Remove(type);
    }

    /// <summary>
    /// Aborts whatever pattern is running. Each pattern coroutine is stopped and its handle is
    /// cleared, so null checks elsewhere see no running pattern. Pattern objects, darkness effects,
    /// stun immunity and the fall-attack shield are also torn down.
    /// </summary>
    public override void CancelCurrentAction()
    {
        base.CancelCurrentAction();
        // Resetting the synced action to None also satisfies the transitions from attack cycle
        // states back to idle in the animation graph below.
        NetworkcurrentAction = EAnimation.None;
        EndFastMove(true);

        // The pattern target is dropped so no later step keeps aiming at the previous target.
        patternTarget = null;

        if (circleAttackCoroutine != null)
        {
            StopCoroutine(circleAttackCoroutine);
            circleAttackCoroutine = null;
        }

        if (laserAttackCoroutine != null)
        {
            StopCoroutine(laserAttackCoroutine);
            laserAttackCoroutine = null;
        }

        if (inAndOutAttackCoroutine != null)
        {
            StopCoroutine(inAndOutAttackCoroutine);
            inAndOutAttackCoroutine = null;
        }

        // Unity's object truth test also skips a circle that has already been destroyed; the
        // circle is asked to end before its reference is dropped.
        if (currentInAndOutCircle)
        {
            currentInAndOutCircle.EndRequest();
            currentInAndOutCircle = null;
        }

        if (summonUnitCoroutine != null)
        {
            StopCoroutine(summonUnitCoroutine);
            summonUnitCoroutine = null;
        }

        if (obeliskSummonerCoroutine != null)
        {
            StopCoroutine(obeliskSummonerCoroutine);
            obeliskSummonerCoroutine = null;
        }

        if (issenAttackCoroutine != null)
        {
            StopCoroutine(issenAttackCoroutine);
            issenAttackCoroutine = null;
        }

        // Issen damage attacks are stopped even when no issen coroutine handle is set, since they
        // are stopped separately from the coroutine.
        StopIssenDamageAttacks();

        if (darknessCoroutine != null)
        {
            StopCoroutine(darknessCoroutine);
            darknessCoroutine = null;
        }

        StopDarknessOuterDamage();
        StopDarknessMove();
        StopDarknessSlams();
        ForceDestroyDarknessAttacks();

        // The darkness area flag is cleared for clients and an RPC ends the darkness attack on
        // their side; pattern stun immunity is removed only when running on the server.
        NetworkenableDarknessArea = false;
        RpcEndDarknessAttack();

        // 패턴 스턴 면역이 남아 있으면 패턴 중단과 함께 정리
        if (isServer)
            DisablePatternStunImmunity(ref darknessStunImmunityApplied);

        // The fall attack is ended with false here, while the teardown paths above pass true.
        EndFallGuysAttack(false);
        // The flag guards the removal, so the FALL_GUYS_SHIELD is removed at most once per
        // application.
        if (fallGuysShieldApplied)
        {
            fallGuysShieldApplied = false;
            RemoveShield("FALL_GUYS_SHIELD");
        }
    }

    /// <summary>
    /// Builds the animator transition table. Plain IDLE and every coloured idle can switch to any
    /// other coloured idle once bodyType matches that colour, and return to IDLE when bodyType is
    /// None. BLACK_IDLE can be entered only from IDLE, and no listed transition leads from a black
    /// state back to any idle.
    /// </summary>
    public override List<FSMTransitionMetadata> SetAnimationTransition()
    {
        // Red, green, blue and violet attacks start from currentAction, while yellow and orange
        // start from their triggers; each cycle state returns to idle when currentAction becomes
        // None. Entries with a true condition and the trailing true flag chain one clip into the
        // next. Violet can go back from ATTACK_CYCLE to ATTACK on each new issen trigger, so
        // repeated strikes replay the attack. Dusty blue runs when fallGuysAnimationPhase is 1,
        // and the black death clips advance as dramaticDieState counts 1, 2, 3.
        return new List<FSMTransitionMetadata>()
        {
            // ---------------- IDLE 월드 BodyType 분기 ----------------
            new FSMTransitionMetadata("RED_IDLE", "IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.None)),
            new FSMTransitionMetadata("YELLOW_IDLE", "IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.None)),
            new FSMTransitionMetadata("GREEN_IDLE", "IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.None)),
            new FSMTransitionMetadata("BLUE_IDLE", "IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.None)),
            new FSMTransitionMetadata("VIOLET_IDLE", "IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.None)),
            new FSMTransitionMetadata("PURPLE_IDLE", "IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.None)),
            new FSMTransitionMetadata("ORANGE_IDLE", "IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.None)),
            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.None)),

            new FSMTransitionMetadata("IDLE", "RED_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Red)),
            new FSMTransitionMetadata("YELLOW_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Red)),
            new FSMTransitionMetadata("GREEN_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Red)),
            new FSMTransitionMetadata("BLUE_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Red)),
            new FSMTransitionMetadata("VIOLET_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Red)),
            new FSMTransitionMetadata("PURPLE_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Red)),
            new FSMTransitionMetadata("ORANGE_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Red)),
            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "RED_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Red)),

            new FSMTransitionMetadata("IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Yellow)),
            new FSMTransitionMetadata("RED_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Yellow)),
            new FSMTransitionMetadata("GREEN_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Yellow)),
            new FSMTransitionMetadata("BLUE_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Yellow)),
            new FSMTransitionMetadata("VIOLET_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Yellow)),
            new FSMTransitionMetadata("PURPLE_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Yellow)),
            new FSMTransitionMetadata("ORANGE_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Yellow)),
            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Yellow)),

            new FSMTransitionMetadata("IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Green)),
            new FSMTransitionMetadata("RED_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Green)),
            new FSMTransitionMetadata("YELLOW_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Green)),
            new FSMTransitionMetadata("BLUE_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Green)),
            new FSMTransitionMetadata("VIOLET_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Green)),
            new FSMTransitionMetadata("PURPLE_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Green)),
            new FSMTransitionMetadata("ORANGE_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Green)),
            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "GREEN_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Green)),

            new FSMTransitionMetadata("IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Blue)),
            new FSMTransitionMetadata("RED_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Blue)),
            new FSMTransitionMetadata("YELLOW_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Blue)),
            new FSMTransitionMetadata("GREEN_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Blue)),
            new FSMTransitionMetadata("PURPLE_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Blue)),
            new FSMTransitionMetadata("VIOLET_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Blue)),
            new FSMTransitionMetadata("ORANGE_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Blue)),
            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "BLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Blue)),

            new FSMTransitionMetadata("IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Violet)),
            new FSMTransitionMetadata("RED_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Violet)),
            new FSMTransitionMetadata("YELLOW_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Violet)),
            new FSMTransitionMetadata("GREEN_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Violet)),
            new FSMTransitionMetadata("BLUE_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Violet)),
            new FSMTransitionMetadata("PURPLE_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Violet)),
            new FSMTransitionMetadata("ORANGE_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Violet)),
            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Violet)),

            new FSMTransitionMetadata("IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Purple)),
            new FSMTransitionMetadata("RED_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Purple)),
            new FSMTransitionMetadata("YELLOW_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Purple)),
            new FSMTransitionMetadata("GREEN_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Purple)),
            new FSMTransitionMetadata("BLUE_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Purple)),
            new FSMTransitionMetadata("VIOLET_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Purple)),
            new FSMTransitionMetadata("ORANGE_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Purple)),
            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "PURPLE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Purple)),

            new FSMTransitionMetadata("IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Orange)),
            new FSMTransitionMetadata("RED_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Orange)),
            new FSMTransitionMetadata("YELLOW_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Orange)),
            new FSMTransitionMetadata("GREEN_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Orange)),
            new FSMTransitionMetadata("BLUE_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Orange)),
            new FSMTransitionMetadata("VIOLET_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Orange)),
            new FSMTransitionMetadata("PURPLE_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Orange)),
            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Orange)),

            new FSMTransitionMetadata("IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.DustyBlue)),
            new FSMTransitionMetadata("RED_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.DustyBlue)),
            new FSMTransitionMetadata("YELLOW_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.DustyBlue)),
            new FSMTransitionMetadata("GREEN_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.DustyBlue)),
            new FSMTransitionMetadata("BLUE_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.DustyBlue)),
            new FSMTransitionMetadata("VIOLET_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.DustyBlue)),
            new FSMTransitionMetadata("PURPLE_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.DustyBlue)),
            new FSMTransitionMetadata("ORANGE_IDLE", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.DustyBlue)),

            new FSMTransitionMetadata("IDLE", "BLACK_IDLE", new FSMTransitionCriteria(() => this.bodyType == EBodyType.Black)),
            new FSMTransitionMetadata("BLACK_IDLE", "BLACK_LOOP", new FSMTransitionCriteria(() => true), true),

            // ---------------- 패턴별 ----------------
            new FSMTransitionMetadata("RED_IDLE", "RED_ATTACK", new FSMTransitionCriteria(() => currentAction == EAnimation.LaserAttack)),
            new FSMTransitionMetadata("RED_ATTACK", "RED_ATTACK_CYCLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("RED_ATTACK_CYCLE", "RED_IDLE", new FSMTransitionCriteria(() => currentAction == EAnimation.None)),

            new FSMTransitionMetadata("YELLOW_IDLE", "YELLOW_ATTACK", new FSMTransitionCriteria(() => circleAttackTrigger.IsTriggered())),
            new FSMTransitionMetadata("YELLOW_ATTACK", "YELLOW_ATTACK_CYCLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("YELLOW_ATTACK_CYCLE", "YELLOW_IDLE", new FSMTransitionCriteria(() => currentAction == EAnimation.None)),

            new FSMTransitionMetadata("GREEN_IDLE", "GREEN_ATTACK", new FSMTransitionCriteria(() => currentAction == EAnimation.SummonUnit)),
            new FSMTransitionMetadata("GREEN_ATTACK", "GREEN_ATTACK_CYCLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("GREEN_ATTACK_CYCLE", "GREEN_ATTACK_END", new FSMTransitionCriteria(() => currentAction == EAnimation.None)),
            new FSMTransitionMetadata("GREEN_ATTACK_END", "GREEN_IDLE", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("BLUE_IDLE", "BLUE_ATTACK", new FSMTransitionCriteria(() => currentAction == EAnimation.InAndOutAttack)),
            new FSMTransitionMetadata("BLUE_ATTACK", "BLUE_ATTACK_CYCLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("BLUE_ATTACK_CYCLE", "BLUE_IDLE", new FSMTransitionCriteria(() => currentAction == EAnimation.None)),

            new FSMTransitionMetadata("VIOLET_IDLE", "VIOLET_READY", new FSMTransitionCriteria(() => currentAction == EAnimation.IssenAttack)),
            new FSMTransitionMetadata("VIOLET_READY", "VIOLET_READY_CYCLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("VIOLET_READY_CYCLE", "VIOLET_ATTACK", new FSMTransitionCriteria(() => issenAttackTrigger.IsTriggered())),
            new FSMTransitionMetadata("VIOLET_ATTACK", "VIOLET_ATTACK_CYCLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("VIOLET_ATTACK_CYCLE", "VIOLET_IDLE", new FSMTransitionCriteria(() => currentAction == EAnimation.None)),
            new FSMTransitionMetadata("VIOLET_ATTACK_CYCLE", "VIOLET_ATTACK", new FSMTransitionCriteria(() => issenAttackTrigger.IsTriggered())),

            new FSMTransitionMetadata("ORANGE_IDLE", "ORANGE_ATTACK", new FSMTransitionCriteria(() => obeliskSummonerTrigger.IsTriggered())),
            new FSMTransitionMetadata("ORANGE_ATTACK", "ORANGE_ATTACK_CYCLE", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("ORANGE_ATTACK_CYCLE", "ORANGE_IDLE", new FSMTransitionCriteria(() => currentAction == EAnimation.None)),

            new FSMTransitionMetadata("DUSTYBLUE_IDLE", "DUSTYBLUE_READY", new FSMTransitionCriteria(() => fallGuysAnimationPhase == 1)),
            new FSMTransitionMetadata("DUSTYBLUE_READY", "DUSTYBLUE_ATTACK", new FSMTransitionCriteria(() => true), true),
            new FSMTransitionMetadata("DUSTYBLUE_ATTACK", "DUSTYBLUE_IDLE", new FSMTransitionCriteria(() => true), true),

            new FSMTransitionMetadata("BLACK_LOOP", "BLACK_STOP", new FSMTransitionCriteria(() => dramaticDieState == 1)),
            new FSMTransitionMetadata("BLACK_STOP", "BLACK_SCREAM", new FSMTransitionCriteria(() => dramaticDieState == 2), true),
            new FSMTransitionMetadata("BLACK_SCREAM", "BLACK_DIE_1", new FSMTransitionCriteria(() => dramaticDieState == 3), true),
            new FSMTransitionMetadata("BLACK_DIE_1", "BLACK_DIE_2", new FSMTransitionCriteria(() => true), true),
        };
    }
}
