/*
 * Runs a boss's combat AI on top of UnitAI_BossBasic. Each found-enemy tick first advances three
 * timer-driven side patterns: tentacle summon, mouse orb and diamond explosion. Then, when no
 * pattern coroutine is running, no crystal beam is active and the unit's current action is None,
 * it picks a main attack from a shuffled bag of four, with forced fox-attack and crystal
 * overrides. Multi-step attacks run as coroutines held in currentPatternCoroutine, which blocks
 * new picks until it clears or CancelAction stops it. On lethal damage after dramatic die is
 * activated, HP is held and a ClientRpc plays a scripted death sequence on every client, with
 * server-only steps gated by isServer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FMODUnity;
using Mirror;
using UnityEngine;

public class UnitAI_QQBoss : UnitAI_BossBasic
{
    [Header("Opening")]
    public LocalizedString[] openingSpeeech = new LocalizedString[3]
    {
        new LocalizedString("BossSpeech_QQBoss_Opening1"),
        new LocalizedString("BossSpeech_QQBoss_Opening2"),
        new LocalizedString("BossSpeech_QQBoss_Opening3")
    };

    [Header("Pattern")]
    public Timer patternTimer = new Timer(1.15f);
    /// <summary>
    /// Bag of regular pattern indices 0 to 3, refilled and shuffled when empty and consumed from
    /// the front, so each regular pattern is used once per cycle.
    /// </summary>
    List<int> patternList = new List<int>();
    /// <summary>
    /// Index of the last picked pattern, -1 before the first pick; it also records the forced
    /// indices 4 and 5.
    /// </summary>
    int previousPatternIndex = -1;
    /// <summary>
    /// Only ticks while neither a fox attack nor a crystal pattern is pending, because the
    /// condition short-circuits before Update is called.
    /// </summary>
    public Timer crystalPatternTimer = new Timer(30f);
    /// <summary>
    /// Multiplies a random value inside Mathf.Sign in hard mode, so the call receives -1 or 1:
    /// Range -0.4 times 1.1 is -0.44, and Sign gives -1.
    /// </summary>
    public float windmillBulletHellHardSpeed = 1.1f;

    [Header("Blink")]
    [Tooltip("Blink 목표를 다이아몬드 그리드의 외곽 N칸을 제외한 안쪽 셀 중심으로 제한")]
    public int blinkGridEdgeMargin = 2;

    [Header("Tentacle Summon")]
    public Timer tentacleSummonTryTimer = new Timer(6f);

    [Header("Mouse Orb")]
    public Timer mouseOrbStartDelayTimer = new Timer(3f);
    public Timer mouseOrbCreateIntervalTimer = new Timer(5f);

    [Header("Diamond Explosion")]
    public Timer diamondExplosionStartDelayTimer = new Timer(10f);
    public Timer diamondExplosionIntervalTimer = new Timer(8f);

    [SyncVar]
    public float sealRatio;
    /// <summary>
    /// HP that CheckDeadlyDamage restores when a lethal hit lands during dramatic die, keeping the
    /// boss alive for the death sequence.
    /// </summary>
    protected override float DeadlyStateHp => 10f;

    private Unit_QQBoss qqBoss;
    private UI_QTempleQliphothHpBar qqBossHPBar;
    /// <summary>
    /// Non-null while a multi-step pattern runs; each pattern coroutine clears it on its last step,
    /// and CancelAction clears it when stopping one early.
    /// </summary>
    private Coroutine currentPatternCoroutine;

    // ApplySituationalPattern

    private bool foxAttackFlag;
    private bool foxAttackUsed;

    /// <summary>
    /// Pending crystal pattern, set when crystalPatternTimer elapses and consumed by the next main
    /// pick.
    /// </summary>
    private bool crystalPatternFlag;

    // Mouse Orb
    [SyncVar(hook = nameof(OnMouseOrbSpawnStartedChanged))]
    public bool mouseOrbSpawnStarted;

    // Diamond Explosion
    private bool diamondExplosionStarted;

    // DramaticDie

    [Header("Simple Dramatic Die")]
    [SyncVar]
    public bool isSimpleDramaticDie;

    #region SyncVars

    /// <summary>
    /// Only forwards a change to true, and only when SetHpBar received the specialised bar type.
    /// </summary>
    private void OnMouseOrbSpawnStartedChanged(bool oldValue, bool newValue)
    {
        if (qqBossHPBar && newValue)
        {
            qqBossHPBar.SetMouseOrbSpawnStarted(newValue);
        }
    }

    #endregion

    #region Behaviours

    protected override void Awake()
    {
        base.Awake();
        // Cached sibling unit; most methods below dereference it without a null check.
        qqBoss = GetComponent<Unit_QQBoss>();
    }

    public override void OnBattleStartServer()
    {
        base.OnBattleStartServer();

        // Runs after the base battle start, and only on the server.
        qqBoss.StartReceivedDamageIncreaseServer();
    }

    #endregion

    public override void SetHpBar(UI_BossHPBar hpBar)
    {
        base.SetHpBar(hpBar);
        // The cast yields null for any other bar type, and the seal and orb bar updates are then
        // skipped.
        qqBossHPBar = hpBar as UI_QTempleQliphothHpBar;
    }

    #region Setup Pattern

    public override void CancelAction()
    {
        base.CancelAction();

        // Stopping the coroutine skips its own final null assignment, so the field is cleared here
        // to let the next pick happen.
        if (currentPatternCoroutine != null)
        {
            StopCoroutine(currentPatternCoroutine);
        }

        currentPatternCoroutine = null;
    }

    #endregion

    #region Update

    protected override void Update()
    {
        try
        {
            // While the fade screen is open, the server skips the whole update, including the base
            // AI. The empty catch lets the update go on if the UI lookup throws.
            if (isServer && UIManager.Instance && UIManager.Instance.GetElement<UI_FadeScreen>() && UIManager.Instance.GetElement<UI_FadeScreen>().IsOpened) return;
        }
        catch
        {
        }
        base.Update();

        if (isServer && qqBoss)
        {
            // Only the server reads the unit's seal ratio; clients rely on the synced field.
            sealRatio = qqBoss.SealRatioServer;
        }

        if (qqBossHPBar)
        {
            qqBossHPBar.SetSealBarRatio(sealRatio);
        }
    }

    protected override void OnAIUpdate_FoundEnemy()
    {
        // Side patterns update before the blocking checks below, so they keep running while a
        // pattern coroutine or crystal beam holds back main picks.
        base.OnAIUpdate_FoundEnemy();
        UpdateTentacleSummonPattern();
        UpdateMouseOrbPattern();
        UpdateDiamondExplosionPattern();

        // ApplySituationalPattern
        if (!foxAttackFlag && !foxAttackUsed && Avatar.HpRatio < 0.5f)
        {
            foxAttackFlag = true;
            foxAttackUsed = true;
        }
        if (!foxAttackFlag && !crystalPatternFlag && crystalPatternTimer.Update(Time.deltaTime))
        {
            crystalPatternFlag = true;
        }

        // A running pattern coroutine or an active crystal beam defers main selection without
        // advancing patternTimer.
        if (currentPatternCoroutine != null) return;
        if (qqBoss.powerCrystalState == Unit_QQBoss.ECrystalState.Beaming) return;

        // UpdatePattern

        if (qqBoss.currentAction == Unit_QQBoss.EAnimation.None)
        {
            if (patternTimer.Update(Time.deltaTime))
            {
                // Refill the bag only when it is empty, so every regular pattern is used before
                // any repeats.
                if (patternList.Count == 0)
                {
                    patternList.Add(0);
                    patternList.Add(1);
                    patternList.Add(2);
                    patternList.Add(3);
                    patternList.Shuffle();
                }

                int index = -1;

                // ApplySituationalPattern
                if (foxAttackFlag)
                {
                    index = 4;
                    foxAttackFlag = false;
                }
                else if (crystalPatternFlag)
                {
                    index = 5;
                    crystalPatternFlag = false;
                }

                if (index == -1)
                {
                    index = patternList[0];

                    // SameConsecutivePatternAvoidance
                    if (previousPatternIndex == index && patternList.Exists(p => p != previousPatternIndex))
                    {
                        do
                        {
                            patternList.Shuffle();
                            index = patternList[0];
                        } while (previousPatternIndex == index);
                    }

                    // Remove the chosen index so it is not picked again until the next refill.
                    patternList.RemoveAt(0);
                }

                switch (index)
                {
                    case 0:
                        // If nobody is alive, no attack starts, but the index is still consumed
                        // and recorded.
                        if (TryGetRandomAlivePlayer(out PlayerAvatar satellitePlayer))
                        {
                            qqBoss.SatelliteAttack(satellitePlayer);
                        }
                        break;
                    case 1:
                        // Hard mode picks a random rotation direction; normal mode always passes
                        // 1.
                        if (hardPatternActivated)
                        {
                            qqBoss.WindmillBulletHell(Mathf.Sign(UnityEngine.Random.Range(-1f, 1f) * windmillBulletHellHardSpeed));
                        }
                        else
                        {
                            qqBoss.WindmillBulletHell(1f);
                        }
                        break;
                    case 2:
                        currentPatternCoroutine = StartCoroutine(BlinkToTargetCoroutine());
                        break;
                    case 3:
                        if (TryGetRandomAlivePlayer(out PlayerAvatar linePlayer))
                        {
                            qqBoss.LineGroundAreaAttack(linePlayer.transform.position);
                        }
                        break;
                    case 4:
                        currentPatternCoroutine = StartCoroutine(FoxAttackCoroutine());
                        break;
                    case 5:
                        currentPatternCoroutine = StartCoroutine(BlinkToTargetAndCrystalCoroutine());
                        break;
                }

                // Recorded for forced picks too, so the same-pattern check compares against 4 or 5
                // after those, which never match a bag index.
                previousPatternIndex = index;
            }
        }
    }

    /// <summary>
    /// Collects avatars from PlayerSpawner.MultiplayerList, skipping missing spawners, missing
    /// avatars and dead ones. Returns false with a null player when none qualify.
    /// </summary>
    static bool TryGetRandomAlivePlayer(out PlayerAvatar player)
    {
        var aliveList = new List<PlayerAvatar>();

        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            if (spawner && spawner.PlayerAvatar && !spawner.PlayerAvatar.IsDead)
            {
                aliveList.Add(spawner.PlayerAvatar);
            }
        }

        if (aliveList.Count == 0)
        {
            player = null;
            return false;
        }

        player = aliveList.GetRandom();
        return true;
    }

    void UpdateMouseOrbPattern()
    {
        if (!qqBoss) return;

        // The start delay elapses once; setting the SyncVar fires the hook on clients.
        if (!mouseOrbSpawnStarted)
        {
            if (!mouseOrbStartDelayTimer.Update(Time.deltaTime)) return;
            mouseOrbSpawnStarted = true;
        }

        // While orb spawning is blocked, the interval timer does not advance.
        if (qqBoss.IsMouseOrbSpawnBlocked) return;

        // CreateMouseOrb

        if (mouseOrbCreateIntervalTimer.Update(Time.deltaTime))
        {
            qqBoss.RequestCreateMouseOrb();
        }
    }

    void UpdateDiamondExplosionPattern()
    {
        // Server-only, unlike the mouse orb update above.
        if (!isServer) return;
        if (!qqBoss) return;

        if (!diamondExplosionStarted)
        {
            if (!diamondExplosionStartDelayTimer.Update(Time.deltaTime)) return;
            diamondExplosionStarted = true;
        }

        if (qqBoss.IsDiamondExplosionBlocked) return;

        // CreateDiamondExplosion

        if (diamondExplosionIntervalTimer.Update(Time.deltaTime))
        {
            qqBoss.RequestCreateDiamondExplosion();
        }
    }

    void UpdateTentacleSummonPattern()
    {
        // A missing unit, an active fox attack or a summon the unit refuses all reset the timer,
        // so the countdown restarts afterwards.
        if (!qqBoss || qqBoss.currentAction == Unit_QQBoss.EAnimation.FoxAttack || !qqBoss.CanSummonTentacle)
        {
            tentacleSummonTryTimer.SetTimer(0f);
            return;
        }

        tentacleSummonTryTimer.AddTimer(Time.deltaTime);
        // After the attempt the timer restarts from 0, whether or not a tentacle was summoned.
        if (tentacleSummonTryTimer.Check())
        {
            qqBoss.TrySummonTentacleOnRandomCrack();
            tentacleSummonTryTimer.SetTimer(0f);
        }
    }

    /// <summary>
    /// With an environment, it blinks to the fox-attack collider, waits for the reveal and for the
    /// action to return to None, then fox attacks. Without one, it fox attacks at once from the
    /// current position.
    /// </summary>
    private IEnumerator FoxAttackCoroutine()
    {
        if (BossEnvironment_QQBoss.Current)
        {
            qqBoss.Blink(BossEnvironment_QQBoss.Current.foxAttackCollider.transform.position, false);

            yield return new WaitForSeconds(1.5f);

            qqBoss.BlinkShowAndTeleport();

            yield return new WaitForSeconds(1f);

            while (qqBoss.currentAction != Unit_QQBoss.EAnimation.None)
            {
                yield return null;
            }
        }

        qqBoss.FoxAttack();

        currentPatternCoroutine = null;
    }

    private IEnumerator BlinkToTargetAndCrystalCoroutine()
    {
        // A random point up to 8 units from the boss-zone centre, snapped and clamped to an inner
        // diamond cell.
        Vector3 centerBlinkTarget = Environment.BossZoneCenter + (Vector3)UnityEngine.Random.insideUnitCircle * 8f;
        qqBoss.Blink(GetClampedBlinkPosition(centerBlinkTarget), false);

        yield return new WaitForSeconds(1.2f);

        qqBoss.BlinkShowAndTeleport();

        // Wait until the blink action has finished before the short pause and the crystal attack.
        while (qqBoss.currentAction != Unit_QQBoss.EAnimation.None)
        {
            yield return null;
        }

        yield return new WaitForSeconds(0.125f);
        qqBoss.PowerCrystalAttack();

        currentPatternCoroutine = null;
    }

    private IEnumerator BlinkToTargetCoroutine()
    {
        // Falls back to the boss's own position when no player is alive, so the blink still
        // happens near where the boss stands.
        Vector2 targetPosition = TryGetRandomAlivePlayer(out PlayerAvatar targetPlayer)
            ? targetPlayer.transform.position
            : transform.position;

        qqBoss.Blink(GetClampedBlinkPosition(targetPosition), false);

        yield return new WaitForSeconds(0.8f);

        qqBoss.BlinkShowAndTeleport();

        while (qqBoss.currentAction != Unit_QQBoss.EAnimation.None)
        {
            yield return null;
        }

        yield return new WaitForSeconds(0.125f);
        qqBoss.MeleeAttack();

        currentPatternCoroutine = null;
    }

    /// <summary>
    /// Snaps a point to the nearest diamond cell centre, keeping the cell index inside the margin.
    /// For example, width 10 and margin 2 allow x from 2 to 7. Returns the point unchanged when no
    /// environment exists.
    /// </summary>
    Vector2 GetClampedBlinkPosition(Vector2 desiredPosition)
    {
        var bossEnvironment = BossEnvironment_QQBoss.Current;
        if (!bossEnvironment) return desiredPosition;

        int margin = Mathf.Max(0, blinkGridEdgeMargin);
        int minX = margin;
        int maxX = bossEnvironment.diamondGridWidth - 1 - margin;
        int minY = margin;
        int maxY = bossEnvironment.diamondGridHeight - 1 - margin;

        // If the margin leaves no cells, as with width 4 and margin 2 (min 2, max 1), both bounds
        // collapse to the middle index, here (4-1)/2 = 1.
        if (minX > maxX)
        {
            minX = maxX = (bossEnvironment.diamondGridWidth - 1) / 2;
        }

        if (minY > maxY)
        {
            minY = maxY = (bossEnvironment.diamondGridHeight - 1) / 2;
        }

        // Clamping the index rather than the position keeps the result on a cell centre.
        Vector2Int nearestIndex = bossEnvironment.GetNearestDiamondCellIndex(desiredPosition);
        nearestIndex.x = Mathf.Clamp(nearestIndex.x, minX, maxX);
        nearestIndex.y = Mathf.Clamp(nearestIndex.y, minY, maxY);

        return bossEnvironment.GetDiamondCellCenter(nearestIndex.x, nearestIndex.y);
    }

    #endregion

    #region Dramatic Die

    public override void ActivateDramaticDie(
        BossEnvironment environment,
        Action beginDramaticDie,
        Action endDramaticDie)
    {
        base.ActivateDramaticDie(environment, beginDramaticDie, endDramaticDie);

        // The cast gives null if the environment is another type.
        qqBoss.SetBossEnvironmentServer(environment as BossEnvironment_QQBoss);
        qqBoss.ReadyAppear();

        // Read on the server; the synced field carries the choice to clients for the death
        // sequence.
        bool isSimpleDramaticDie = SwitchManager.GetDestinySwitch("Chapter6_DefeatBoss", false);
        this.isSimpleDramaticDie = isSimpleDramaticDie;
    }

    /// <summary>
    /// During dramatic die, lethal damage is intercepted before base handling. HP is restored to
    /// DeadlyStateHp, the boss becomes invulnerable and immobile, patterns are cancelled, and the
    /// client sequence starts. Otherwise base behaviour applies.
    /// </summary>
    protected override void CheckDeadlyDamage(DamageInstance damage)
    {
        if (IsDramaticDieActivated && Avatar.hp <= 0f)
        {
            Avatar.hp = DeadlyStateHp;
            Avatar.StopStun();
            Avatar.StartHitFeedback(5, 0f, 999f);
            Avatar.StartInvulnerable();
            // Counters are adjusted rather than set, so they combine with other sources that
            // change them.
            Avatar.stunImmunity++;
            Avatar.canBeTarget--;
            Avatar.CanMove = false;

            CancelAction();
            qqBoss.SetDeadlyState();

            RpcDramaticDie();
            return;
        }

        base.CheckDeadlyDamage(damage);
    }

    [ClientRpc]
    void RpcDramaticDie()
    {
        // Runs on every client. Pausing and giving up are disabled so the sequence cannot be
        // interrupted; the server re-enables them once the next battle starts.
        Avatar.lookAtAimedDir = false;

        UIManager.Instance.SetAllowPausePanelOpening(false);
        UIManager.Instance.SetAllowGiveUp(false);

        if (UIManager.Instance.GetElement<UI_PausePanel>().IsOpened)
        {
            UIManager.Instance.GetElement<UI_PausePanel>().Close();
        }

        GameCamera.Instance.targetTracker.CreateCameraShaking(this.transform.position, EShakeCameraType.Impact, Vector2.one * 0.075f, 0.2f, 1f);
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1, 1, 1, 0.25f), 3, EFlashScreenTImeType.SCALED);

        StartCoroutine(OnRpcDramaticDieCoroutine());
    }

    /// <summary>
    /// The death sequence plays locally on each client with matching waits. Calls that change
    /// shared state are wrapped in isServer, while visuals and camera run everywhere.
    /// </summary>
    IEnumerator OnRpcDramaticDieCoroutine()
    {
        Avatar.TopdownRigidbody.Direction = 1f;

        // PlayerRevival

        if (PlayerSpawner.MultiplayerList.Count > 1)
        {
            List<PlayerAvatar> deadPlayers = new List<PlayerAvatar>();
            bool allPlayersDead = true;

            // Walks the server's connection table and checks the avatar on each connection's
            // identity object.
            foreach (var conn in NetworkServer.connections)
            {
                GameObject controlledObj = null;
                if (conn.Value != null && conn.Value.identity != null)
                {
                    controlledObj = conn.Value.identity.gameObject;
                }

                if (controlledObj)
                {
                    PlayerAvatar avatar = controlledObj.GetComponent<PlayerAvatar>();
                    if (avatar)
                    {
                        if (!avatar.IsDead)
                        {
                            allPlayersDead = false;
                        }
                        else
                        {
                            deadPlayers.Add(avatar);
                        }
                    }
                }
            }

            if (!allPlayersDead && deadPlayers.Count > 0)
            {
                foreach (var player in deadPlayers)
                {
                    player.Revive(1f);
                }
            }
        }

        yield return new WaitForSeconds(0.1f);

        var bossEnvironment = BossEnvironment_QQBoss.Current;
        // Moves back to the fox-attack collider if the boss is over 0.5 units away. Every client
        // waits the same 1.5 s so later steps stay aligned.
        if (Vector2.Distance(bossEnvironment.foxAttackCollider.transform.position, transform.position) > 0.5f)
        {
            if (isServer)
            {
                qqBoss.Blink(bossEnvironment.foxAttackCollider.transform.position, true);
            }

            yield return new WaitForSeconds(1.5f);

            if (isServer)
            {
                qqBoss.BlinkShowAndTeleport();
            }
        }

        // Camera offset used when the camera refocuses on the body after sealing.
        Vector2 bodyOffset = new Vector2(0f, 1.59375f);

        GameCamera.Instance.targetTracker.SetTempTarget(qqBoss.transform, Vector2.zero, 9999f, false);
        GameCamera.Instance.targetTracker.SetZoom(8f, 2.5f);

        yield return new WaitForSeconds(0.2f);

        var dramaticDieLion = bossEnvironment.dramaticDieLion;
        dramaticDieLion.gameObject.SetActive(true);
        dramaticDieLion.Initialize(qqBoss);

        yield return new WaitForSeconds(0.8f);

        qqBoss.SetDramaticDieLionFxState(1);
        dramaticDieLion.attackRequest = true;
        GameCamera.Instance.targetTracker.SetZoom(7f, 0.1f);

        // Invulnerability is lifted only around the scripted system damage, so the hit lands and
        // protection returns at once.
        if (isServer)
        {
            Avatar.StopInvulnerable();
            qqBoss.LocalApplySystemDamage(0.1f);
            Avatar.StartInvulnerable();
        }

        qqBoss.TriggerDramaticDieLocked();

        yield return new WaitForSeconds(1f);

        var dramaticDieMouseSlash = bossEnvironment.dramaticDieMouseSlash;
        dramaticDieMouseSlash.gameObject.SetActive(true);
        dramaticDieMouseSlash.SetTargetTransform(transform);

        // Waits for the unit's configured slash delay before the slash fires.
        yield return new WaitForSeconds(qqBoss.mouseSlashAttackDelay);

        // StartSlashProjectile

        dramaticDieMouseSlash.attackRequest = true;
        GameCamera.Instance.targetTracker.SetZoom(6f, 0.1f);

        if (isServer)
        {
            Avatar.StopInvulnerable();
            qqBoss.LocalApplySystemDamage(0.1f);
            Avatar.StartInvulnerable();
        }

        yield return new WaitForSeconds(0.15f);

        qqBoss.SetDramaticDieLionFxState(0);
        dramaticDieLion.endRequest = true;

        yield return new WaitForSeconds(0.3f);

        qqBoss.TriggerDramaticDieDamaged();

        // Only the server removes the crack under the boss.
        if (isServer)
        {
            qqBoss.DestroyBossAreaCrackBelow();
        }

        yield return new WaitForSeconds(0.35f);

        var dramaticDieFox = bossEnvironment.dramaticDieFox;
        dramaticDieFox.gameObject.SetActive(true);

        yield return new WaitForSeconds(0.4f);

        dramaticDieFox.Shoot();

        yield return new WaitForSeconds(0.7f);

        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, Vector2.up, 0.6f, 1f).SetSmoothEnd(0.5f);
        bossEnvironment.dramaticDieLaserObject.SetActive(true);

        // The simple sequence stops the music here; the full one stops it later, after the white
        // screen fades in.
        if (isSimpleDramaticDie) // IsSimpleDramaticDie
        {
            SoundManager.Instance.StopBGM();
        }

        yield return new WaitForSeconds(0.2f);

        qqBoss.TriggerDramaticDieHide();

        yield return new WaitForSeconds(0.2f);

        // The full sequence shows the seal circle and waits, with no timeout, until the unit
        // reports it fully sealed.
        if (!isSimpleDramaticDie)
        {
            dramaticDieFox.SayMyName();

            yield return new WaitForSeconds(0.25f);

            bossEnvironment.sealCircle.gameObject.SetActive(true);
            yield return new WaitWhile(() => !qqBoss.IsFullySealed);
        }

        // Refocus on the body with bodyOffset and reset the zoom before the white-screen phase.
        GameCamera.Instance.targetTracker.ResetTempTarget();
        GameCamera.Instance.targetTracker.SetTempTarget(qqBoss.transform, bodyOffset, 9999f, false);
        GameCamera.Instance.targetTracker.ResetZoom(0.3f);

        UIManager.Instance.GetElement<UI_EmptyPanel>().Open();

        yield return new WaitForSeconds(0.5f);

        bool isHardQTemple = true;

        if (bossEnvironment)
        {
            // Fade to white and create the UI copy of the boss body, which is destroyed after the
            // seal chains.
            bossEnvironment.ChangeWhiteScreenPhase(BossEnvironment_QQBoss.EWhiteScreenPhase.FadeIn, 0.5f);
            bossEnvironment.CreateUIQQBossBody();
        }

        if (!isSimpleDramaticDie) // IsSimpleDramaticDie
        {
            SoundManager.Instance.StopBGM();
        }

        // CreateSealLightChain
        qqBoss.CreateSealLightChain(50, true);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0.3125f, 0.3125f), 0.2f, 1f);

        yield return new WaitForSeconds(0.2f);

        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0.15625f, 0.15625f), 0.2f, 1f);

        // The full sequence holds the sealing shot for 4 s, the simple one for 2 s.
        if (!isSimpleDramaticDie)
        {
            yield return new WaitForSeconds(4f);
        }
        else
        {
            yield return new WaitForSeconds(2f);
        }

        if (bossEnvironment)
        {
            bossEnvironment.StopSyncPositionUIQQBossBody();
        }

        // Tears down the sealing visuals and swaps the core for the white-screen duplicate before
        // spawning heroes.
        bossEnvironment.sealCircle.gameObject.SetActive(false);
        qqBoss.AllClearSealLightChain();
        bossEnvironment.DestroyUIQQBossBody();
        bossEnvironment.FakeWhiteScreenDuplicateCore();
        bossEnvironment.qqBossCoreTopdownActor.gameObject.SetActive(false);
        bossEnvironment.SpawnHeroes();

        if (isHardQTemple)
        {
            qqBoss.AllClearSealLightChain();

            yield return new WaitForSeconds(1f);

            GameCamera.Instance.targetTracker.ResetTempTarget();

            Debug.Log("Hard Q Temple");

            // Only the server disables the movement collider and reports dramatic die complete.
            if (isServer)
            {
                Avatar.TopdownRigidbody.MovementCollider.enabled = false;
                DramaticDieCompleted();
            }

            yield return new WaitForSeconds(1f);

            if (!isSimpleDramaticDie)
            {
                bossEnvironment.FakeWhiteScreenRedFlash();
            }

            // Points the camera at the next boss's spawner, 2 units above its spawn offset, and
            // moves the observer to the next boss's point if both exist.
            if (bossEnvironment)
            {
                if (bossEnvironment.qqqBossSpawner)
                {
                    Vector2 adjOffset = new Vector2(0f, 2f);
                    GameCamera.Instance.targetTracker.SetTempTarget(
                        bossEnvironment.qqqBossSpawner.transform,
                        bossEnvironment.qqqBossSpawner.spawnOffset + adjOffset,
                        9999f,
                        false);
                }

                if (bossEnvironment.qqqBossPoint && GameCamera.Instance.Observer)
                {
                    GameCamera.Instance.Observer.ReqSetPosition(bossEnvironment.qqqBossPoint.position, true);
                }

                // The full sequence adds an extra red flash and longer pauses before the orb and
                // the crack opening; the simple one uses 1 s gaps.
                if (!isSimpleDramaticDie)
                {
                    yield return new WaitForSeconds(2f);
                    bossEnvironment.FakeWhiteScreenRedFlash();
                    yield return new WaitForSeconds(2f);
                    bossEnvironment.CreateWhiteScreenOrb();
                    yield return new WaitForSeconds(1.25f);
                    bossEnvironment.FakeWhiteScreen_CrackOpened();
                    yield return new WaitForSeconds(2f);
                }
                else
                {
                    bossEnvironment.CreateWhiteScreenOrb();
                    yield return new WaitForSeconds(1f);
                    bossEnvironment.FakeWhiteScreen_CrackOpened();
                    yield return new WaitForSeconds(1f);
                }

                if (bossEnvironment != null)
                {
                    bossEnvironment.ChangeQQQBossBGColor(bossEnvironment.qqqBossEntryBackgroundColor);
                }

                yield return new WaitForSeconds(2f);

                UIManager.Instance.GetElement<UI_EmptyPanel>().Close();

                // Flattens and fades out the white screen. The server starts the next battle with
                // the observer and re-enables pausing and giving up, which the RPC had disabled.
                if (bossEnvironment.qqqBossSpawner)
                {
                    bossEnvironment.FakeWhiteScreen_Flatten();
                    bossEnvironment.ChangeWhiteScreenPhase(BossEnvironment_QQBoss.EWhiteScreenPhase.FadeOut, 1f);

                    if (isServer)
                    {
                        bossEnvironment.qqqBossSpawner.StartBattleExternal(GameCamera.Instance.Observer);
                        UIManager.Instance.SetAllowPausePanelOpening(true);
                        UIManager.Instance.SetAllowGiveUp(true);
                    }

                    yield return new WaitForSeconds(2f);
                }
            }
        }
        else
        {
            GameCamera.Instance.targetTracker.ResetTempTarget();

            if (bossEnvironment)
            {
                yield return bossEnvironment.CreateNormalSpeechBubbleCoroutine(true);
            }

            yield return new WaitForSeconds(4f);

            if (isServer)
            {
                DramaticDieCompleted();
                Avatar.TopdownRigidbody.MovementCollider.enabled = false;
            }

            if (bossEnvironment)
            {
                UIManager.Instance.GetElement<UI_EmptyPanel>().Close();
                bossEnvironment.ChangeWhiteScreenPhase(BossEnvironment_QQBoss.EWhiteScreenPhase.FadeOut, 0.5f);
            }

            yield return new WaitForSeconds(1f);

            if (bossEnvironment)
            {
                yield return bossEnvironment.CreateVictoryCutSceneCoroutine();
            }
        }

    }
    #endregion
    /// <summary>
    /// Skipping the entrance also skips the unit's appear animation.
    /// </summary>
    public override void SkipEnterAction(UnitAvatar challenger)
    {
        base.SkipEnterAction(challenger);

        qqBoss.SkipAppear();
    }

    /// <summary>
    /// Shows each opening line for at least 0.33 s, then waits until speech ends before the next
    /// one. After that, a fixed timed sequence runs: tile, dive, pillar effect, appear, then the
    /// shout.
    /// </summary>
    public override IEnumerator EnterAction(UnitAvatar challenger, int bossType)
    {
        yield return new WaitForSeconds(0.5f);

        foreach (var speechString in openingSpeeech)
        {
            CreateSpeechBubbleOpeningRabbit(speechString.key);

            yield return new WaitForSeconds(0.33f);

            while (IsSpeaking())
            {
                yield return null;
            }
        }

        yield return new WaitForSeconds(0.75f);

        qqBoss.CreateOpeningTile();

        yield return new WaitForSeconds(0.5f);

        qqBoss.PlayRabbitDive();

        yield return new WaitForSeconds(0.5f);

        qqBoss.CreateOpeningPillarFx();

        yield return new WaitForSeconds(0.8f);

        qqBoss.Appear();

        yield return new WaitForSeconds(1.5f);

        qqBoss.PlayOpeningShout();

        yield return new WaitForSeconds(2.8f);

        qqBoss.EndOpeningShout();

        yield return new WaitForSeconds(1f);
    }

    /// <summary>
    /// Server entry point; the RPC makes every client build the bubble locally.
    /// </summary>
    [Server]
    public void CreateSpeechBubbleOpeningRabbit(string key, float time = 2.5f, Loc.KeywordValue[] keywords = null)
    {
        RpcCreateSpeechBubbleOpeningRabbit(key, time, keywords);
    }

    [ClientRpc]
    private void RpcCreateSpeechBubbleOpeningRabbit(string key, float time, Loc.KeywordValue[] keywords)
    {
        CreateSpeechBubbleOpeningRabbitOnClient(key, time, keywords);
    }

    [Client]
    public UI_SpeechBubble CreateSpeechBubbleOpeningRabbitOnClient(string key, float time, Loc.KeywordValue[] keywords)
    {
        string text;
        if (keywords == null)
        {
            text = Loc._(key);
        }
        else
        {
            text = Loc.Convert(Loc._(key), keywords);
        }

        text = KeywordDatabase.Convert(text, false, false, true);
        return qqBoss.CreateSpeechBubbleOpeningRabbit(text, "", false, time, true);
    }
}
