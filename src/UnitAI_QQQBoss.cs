/*
 * Drives the boss fight. On each AI tick, if no pattern coroutine is running and the boss is idle,
 * a pattern timer allows either an obelisk-summoner cast or the next index from a shuffled,
 * weighted pattern list, and a switch maps that index to one coroutine. Most pattern coroutines
 * set a body type on the companion Unit_QQQBoss and wait for it, may fast-move to a spot found by
 * random sampling with wall raycasts, start an action and wait while the companion reports it,
 * then reset the body and clear currentPatternCoroutine. Once dramatic death is armed,
 * CheckDeadlyDamage holds hp at 10, queues the last pattern (index 7), and only after the
 * transformation lets hp reach zero. That starts a ClientRpc death sequence timed by the
 * server-written allByeSpeechSaid and qqqBoss.dramaticDieState, while camera, sound and UI effects
 * run on clients through ClientRpc methods.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// QQQ 보스 AI입니다.
///
/// [패턴 구조]
/// - 서버에서 패턴 리스트를 뽑아 패턴 코루틴을 실행합니다.
/// - 체력이 10 이하가 되면 Last Pattern으로 전환하고, 이후 극적 사망 연출을 진행합니다.
///
/// [패턴 변경 시 주의]
///  switch 문의 인덱스는 패턴 배열/리스트 등록 순서에 종속됩니다.
///  인덱스를 추가/삭제/이동할 때는 반드시 switch를 함께 갱신해야 합니다.
/// </summary>
public class UnitAI_QQQBoss : UnitAI_BossBasic
{
    #region Variables



    /// <summary> 패턴 타이머 </summary>
    public Timer patternTimer = new Timer(1.15f);



    /// <summary>
    /// Seconds LastPatternMaxHpRestoreCoroutine takes to ease hp up to the maximum; values below
    /// 0.01 are raised to 0.01 there, so the division by the duration is always defined.
    /// </summary>
    public float lastPatternMaxHpRestoreDuration = 3f;



    /// <summary>
    /// Before summoning, the boss fast-moves to a random point whose distance from a random alive
    /// player is drawn uniformly between the minimum and maximum below, keeping only points the
    /// boss can reach without a wall in between.
    /// </summary>
    [Header("Summon Unit")]
    public float summonUnitFastMoveMinDistance = 5f;
    public float summonUnitFastMoveMaxDistance = 9f;
    /// <summary>
    /// Number of random points tried; blocked points are dropped, and if every one is blocked the
    /// boss summons from where it stands.
    /// </summary>
    public int summonUnitFastMoveCandidateCount = 20;



    /// <summary>
    /// Circle Attack candidates lie on a circle of circleAttackFastMoveDistance around the target,
    /// one per angle step on each side of the target-to-boss direction, and are then scored by
    /// TryFindCircleAttackFastMovePosition.
    /// </summary>
    [Header("Circle Attack")]
    /// <summary> Circle Attack 직전 FastMove 목표 대상으로부터 유지할 거리 </summary>
    public float circleAttackFastMoveDistance = 4f;
    /// <summary>
    /// 공격 전 반드시 이동해야 하는 최소 거리.
    /// 이보다 가까운 후보는 제외하되, 전부 걸러지면(주변 막힘) 가까운 후보라도 쓴다
    /// </summary>
    [Tooltip("공격 전 반드시 이동해야 하는 최소 거리. 이보다 가까운 후보는 제외하되, 전부 걸러지면(주변 막힘) 가까운 후보라도 쓴다")]
    public float circleAttackFastMoveMinMoveDistance = 3f;
    /// <summary> Circle Attack FastMove 후보 방향 탐색 간격. 180도를 이 값으로 나누어 대칭 후보를 생성 </summary>
    [Range(1, 45)] public int circleAttackFastMoveAngleStep = 15;






    /// <summary>
    /// SELF In And Out first places the boss on a circle of inAndOutSelfFastMoveDistance around a
    /// random alive player; the Target variant does not move.
    /// </summary>
    [Header("In And Out Attack")]
    /// <summary> SELF 타입 In And Out Attack 직전 FastMove 이동 거리 </summary>
    public float inAndOutSelfFastMoveDistance = 4f;
    /// <summary>
    /// Random angles tried on that circle; if all are blocked from the boss, the attack starts in
    /// place.
    /// </summary>
    public int inAndOutSelfFastMoveCandidateCount = 20;



    /// <summary>
    /// Issen candidates lie at exactly this distance around the chosen target, at random angles.
    /// </summary>
    [Header("Issen Attack")]
    /// <summary> Issen Attack 직전 FastMove 목표 대상으로부터 유지할 거리 </summary>
    public float issenAttackFastMoveDistance = 3f;
    /// <summary>
    /// Random angles tried; if every path from the boss is blocked, the attack starts from the
    /// current position.
    /// </summary>
    public int issenAttackFastMoveCandidateCount = 20;




    /// <summary>
    /// Darkness moves the boss to a point within darknessFastMoveMaxCenterRadius of the zone center
    /// that is at least darknessFastMoveMinPlayerDistance from every alive player, preferring the
    /// point farthest from the nearest player.
    /// </summary>
    [Header("Darkness")]
    public float darknessFastMoveMinPlayerDistance = 5f;
    public float darknessFastMoveMaxCenterRadius = 8f;
    /// <summary>
    /// Number of random points tried; if none passes the wall and player-distance checks, the boss
    /// stays put.
    /// </summary>
    public int darknessFastMoveCandidateCount = 20;

    /// <summary>
    /// obeliskSummonerTryTimer only advances while a free slot exists and the last pattern has not
    /// begun; OnAIUpdate_FoundEnemy casts when it checks true and then sets it back to zero.
    /// </summary>
    [Header("Obelisk Summoner")]
    public Timer obeliskSummonerTryTimer = new Timer(15f);
    /// <summary>
    /// Spawn candidates lie exactly on this circle around the zone center, and the same circle is
    /// drawn as a gizmo when the object is selected.
    /// </summary>
    public float obeliskSummonerSpawnRadius = 8f;
    /// <summary>
    /// Random angles tried per obelisk; the best-scoring one is kept for each spawn.
    /// </summary>
    public int obeliskSummonerSpawnCandidateCount = 20;



    /// <summary>
    /// The BGM is started by RpcStopBGM on every client when the last pattern begins; the laser
    /// camera sound is played once with each of the four camera pulses.
    /// </summary>
    [Header("Last Pattern")]
    public EventReference lastPatternBGMEvent;
    public EventReference lastPatternLaserCameraSoundEvent;



    /// <summary>
    /// SyncVar, so every client reads the same value in EnterAction and in the death coroutine;
    /// ActivateDramaticDie sets it from a destiny switch.
    /// </summary>
    [Header("Simple CutScene")]
    [SyncVar] public bool isSimpleCutScene = false;



    /// <summary>
    /// The final kill sound plays when RpcDramaticDie starts; the break core sound plays together
    /// with ThrowCores later in the sequence.
    /// </summary>
    [Header("Dramatic Die")]
    public EventReference finalKillSoundEvent;
    public EventReference breakCoreSoundEvent;
    /// <summary>
    /// Only the server sets this true, after the farewell speeches or immediately in the simple
    /// cutscene; every client's death coroutine waits on it, so it works as a barrier that keeps
    /// peers in step.
    /// </summary>
    [SyncVar] public bool allByeSpeechSaid = false;



    /// <summary>
    /// Queue of pattern indices consumed from the head. It is refilled to seven entries (0, 0, 1, 1
    /// plus three distinct specials) when empty, and replaced by the single entry 7 when the last
    /// pattern triggers.
    /// </summary>
    public List<int> patternList = new List<int>();
    /// <summary>
    /// Starts at -1 and is also set to -1 after an obelisk cast; -1 matches no list entry, so it
    /// never forces a reshuffle.
    /// </summary>
    int previousPatternIndex = -1;

    /// <summary>
    /// Set once, when dramatic death is armed and hp first drops to 10 or below; it stops obelisk
    /// timer accumulation and moves CheckDeadlyDamage to its hp-holding branch.
    /// </summary>
    bool isLastPatternTriggered = false;
    /// <summary>
    /// Set when the hp restore begins; from then on CheckDeadlyDamage stops holding hp and lets it
    /// reach zero.
    /// </summary>
    bool isLastPatternHpRestoreStarted = false;
    /// <summary>
    /// Non-null while a pattern coroutine runs. Each pattern coroutine clears it as its last step,
    /// CancelAction clears it after stopping it, and OnAIUpdate_FoundEnemy starts nothing while it
    /// is set.
    /// </summary>
    Coroutine currentPatternCoroutine;
    /// <summary>
    /// Counts hits taken between triggering the last pattern and the start of its action or hp
    /// restore; each hit lowers the held hp by 0.001.
    /// </summary>
    int transformingHitCounter = 0;

    /// <summary>
    /// Marker stored in previousPatternIndex after an obelisk cast; it never appears in
    /// patternList.
    /// </summary>
    const int ObeliskSummonerPatternIndex = -1;
    /// <summary>
    /// Weight for each special index, created lazily at the base weight by GetSpecialPatternWeight
    /// and rewritten for all five specials on every refill.
    /// </summary>
    readonly Dictionary<int, float> specialPatternWeights = new Dictionary<int, float>();
    /// <summary>
    /// Indices 2 to 6 are the specials drawn by weight; 0 and 1 are always added, and 7 is queued
    /// only by CheckDeadlyDamage.
    /// </summary>
    static readonly int[] specialPatternIndices = { 2, 3, 4, 5, 6 };
    /// <summary>
    /// Three of the five specials are drawn per refill; a drawn one drops back to weight 1 and an
    /// undrawn one gains 1.
    /// </summary>
    const int specialPatternPickCount = 3;
    const float specialPatternBaseWeight = 1f;
    const float specialPatternWeightStep = 1f;



    /// <summary>
    /// Cached in Awake; every pattern drives animation, body type, movement and attacks through it.
    /// </summary>
    Unit_QQQBoss qqqBoss;



    /// <summary>
    /// Keys spoken in order by the server during the full death cutscene; each bubble waits for the
    /// previous one to finish.
    /// </summary>
    public LocalizedString[] byeSpeech = { new LocalizedString("BossSpeech_QQQBoss_Die1"),
                                           new LocalizedString("BossSpeech_QQQBoss_Die2"),
                                           new LocalizedString("BossSpeech_QQQBoss_Die3") };



    #endregion Variables



    #region Initialize, Update, Unload







    protected override void Awake()
    {
        base.Awake();

        // Cached here so that AI ticks, RPCs and coroutines can all use it without lookups.
        qqqBoss = GetComponent<Unit_QQQBoss>();
    }



    /// <summary>
    /// Starts the companion's received-damage increase on the server;
    /// LastPatternMaxHpRestoreCoroutine calls the matching restore when the last pattern's hp
    /// refill begins.
    /// </summary>
    public override void OnBattleStartServer()
    {
        base.OnBattleStartServer();
        qqqBoss.StartReceivedDamageIncreaseServer();
    }



    /// <summary>
    /// Editor preview of the obelisk spawn circle around the zone center; a negative radius is
    /// drawn as zero.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0.55f, 0.2f, 1f, 0.75f);
        Gizmos.DrawWireSphere(GetBossZoneCenterPosition(), Mathf.Max(0f, obeliskSummonerSpawnRadius));
    }



    /// <summary>
    /// Runs each AI tick while an enemy is found. The obelisk timer is updated before the early
    /// return, so its wait keeps building while other patterns run. A new pattern starts only when
    /// no pattern coroutine is active, the companion is idle, and patternTimer.Update returns true
    /// for this frame's delta.
    /// </summary>
    protected override void OnAIUpdate_FoundEnemy()
    {
        base.OnAIUpdate_FoundEnemy();

        UpdateObeliskSummonerAvailability();

        if (currentPatternCoroutine != null)
            return;

        // Go to pattern.
        if (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.None &&
            patternTimer.Update(Time.deltaTime))
        {
            // Obelisk casts take priority over the list and use no list entry; the try timer is
            // zeroed, so the next cast needs a fresh wait.
            if (qqqBoss.ObeliskSummonerFreeSlotCount > 0 && obeliskSummonerTryTimer.Check())
            {
                currentPatternCoroutine = StartCoroutine(ObeliskSummonerPatternCoroutine());
                obeliskSummonerTryTimer.SetTimer(0f);
                previousPatternIndex = ObeliskSummonerPatternIndex;
            }
            else
            {
                // The list is refilled only when empty, so every entry of a round is used before
                // the weights change.
                if (patternList.Count == 0)
                    RefillPatternList();

                // Avoids running the same pattern twice in a row: if the head equals the previous
                // pick and another value exists, the list is reshuffled until the head differs.
                // With [1, 1] left after a laser, Exists is false and the repeat is allowed, which
                // also keeps the do-while from looping forever.
                if (previousPatternIndex == patternList[0] &&
                    patternList.Exists((p) => (p != previousPatternIndex)) == true)
                {
                    int sameIndexPattern = previousPatternIndex;

                    do
                    {
                        patternList.Shuffle();
                    }
                    while (sameIndexPattern == patternList[0]);
                }



                // The head is consumed here, so the chosen index is gone from the list before its
                // coroutine starts.
                int index = patternList[0];
                patternList.RemoveAt(0);


                // Case numbers must match the indices added in RefillPatternList,
                // specialPatternIndices and the 7 queued by CheckDeadlyDamage; an index with no
                // case starts nothing and leaves currentPatternCoroutine null.
                switch (index)
                {
                    case 0:
                        currentPatternCoroutine = StartCoroutine(CircleAttackPatternCoroutine());
                        break;

                    case 1:
                        currentPatternCoroutine = StartCoroutine(LaserAttackPatternCoroutine());
                        break;

                    case 2:
                        currentPatternCoroutine = StartCoroutine(SummonUnitPatternCoroutine());
                        break;

                    case 3:
                        currentPatternCoroutine = StartCoroutine(InAndOutAttackPatternCoroutine());
                        break;

                    case 4:
                        currentPatternCoroutine = StartCoroutine(IssenAttackPatternCoroutine());
                        break;

                    case 5:
                        currentPatternCoroutine = StartCoroutine(DarknessPatternCoroutine());
                        break;

                    case 6:
                        currentPatternCoroutine = StartCoroutine(FallGuysPatternCoroutine());
                        break;

                    case 7:
                        currentPatternCoroutine = StartCoroutine(LastPatternCoroutine());
                        break;
                }



                // Stored for the repeat check on the next pick from the list.
                previousPatternIndex = index;
            }
        }
    }



    /// <summary>
    /// 패턴 리스트를 다시 채우고 셔플합니다.
    /// Circle Attack(0)과 Laser Attack(1)은 2회씩 들어갑니다.
    /// 특수 패턴 목록에서는 현재 가중치에 비례해 3개를 중복 없이 추첨하고,
    /// 뽑힌 패턴은 가중치를 1로 되돌리며 뽑히지 않은 패턴은 다음 회차에서 1씩 증가한 가중치를 갖습니다.
    /// </summary>
    private void RefillPatternList()
    {
        // Clearing first means leftover entries cannot carry into the new round.
        patternList.Clear();

        // 0~1 기본 패턴
        for (int i = 0; i < 2; i++)
        {
            patternList.Add(0);
            patternList.Add(1);
        }





        List<int> specialCandidates = new List<int>(specialPatternIndices);
        List<int> selectedSpecialPatterns = new List<int>();

        // Draws without replacement: each round sums the weights of the remaining candidates and
        // picks by cumulative subtraction. Example: weights {2:1, 3:2, 4:1, 5:2, 6:1} total 7, and
        // Random.value 0.5 gives 3.5; subtracting 1 and then 2 leaves 0.5, and subtracting 1
        // leaves -0.5, so 4 is picked and removed before the next round.
        for (int selectionRound = 0; selectionRound < specialPatternPickCount && specialCandidates.Count > 0; selectionRound++)
        {
            float totalWeight = 0f;
            foreach (int specialIndex in specialCandidates)
                totalWeight += GetSpecialPatternWeight(specialIndex);

            float randomWeight = Random.value * totalWeight;
            // Defaulting to the last candidate covers float rounding that could leave randomWeight
            // just above zero after the whole loop.
            int selectedIndex = specialCandidates[specialCandidates.Count - 1];

            foreach (int specialIndex in specialCandidates)
            {
                randomWeight -= GetSpecialPatternWeight(specialIndex);
                if (randomWeight <= 0f)
                {
                    selectedIndex = specialIndex;
                    break;
                }
            }

            selectedSpecialPatterns.Add(selectedIndex);
            specialCandidates.Remove(selectedIndex);
        }

        // All five weights are updated after the draw. An undrawn special grows by one per refill,
        // so one skipped twice in a row enters the next draw with weight 3.
        foreach (int specialIndex in specialPatternIndices)
        {
            if (selectedSpecialPatterns.Contains(specialIndex))
                specialPatternWeights[specialIndex] = specialPatternBaseWeight;
            else
                specialPatternWeights[specialIndex] = GetSpecialPatternWeight(specialIndex) + specialPatternWeightStep;
        }



        // The specials join the four basic entries, and the whole list is shuffled so the order
        // within a round is random.
        patternList.AddRange(selectedSpecialPatterns);
        patternList.Shuffle();
    }

    /// <summary>
    /// 특수 패턴 가중치가 아직 없으면 기본 가중치 1로 초기화해 반환합니다.
    /// </summary>
    float GetSpecialPatternWeight(int index)
    {
        if (!specialPatternWeights.TryGetValue(index, out float weight))
        {
            weight = specialPatternBaseWeight;
            specialPatternWeights[index] = weight;
        }

        return weight;
    }

    /// <summary>
    /// Stops the running pattern and clears its handle so OnAIUpdate_FoundEnemy can start another.
    /// The body goes back to None unless it is Black, so the last-pattern form survives
    /// cancellation, including the cancel issued when the boss enters its deadly state.
    /// </summary>
    public override void CancelAction()
    {
        base.CancelAction();

        if (currentPatternCoroutine != null)
            StopCoroutine(currentPatternCoroutine);

        currentPatternCoroutine = null;

        if (qqqBoss.bodyType != Unit_QQQBoss.EBodyType.Black)
            qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);
    }



    #endregion Initialize, Update, Unload



    #region Dramatic Die

    /// <summary>
    /// Gives the environment to the companion and picks the cutscene length. When the destiny
    /// switch reads true, isSimpleCutScene shortens EnterAction and the death sequence and skips
    /// the farewell speeches. The as-cast yields null if the environment is of another type.
    /// </summary>
    public override void ActivateDramaticDie(BossEnvironment environment, System.Action beginDramaticDie, System.Action endDramaticDie)
    {
        base.ActivateDramaticDie(environment, beginDramaticDie, endDramaticDie);

        BossEnvironment_QQBoss qbossEnv = environment as BossEnvironment_QQBoss;
        qqqBoss.SetBossEnvironmentServer(qbossEnv);

        bool normalKill = SwitchManager.GetDestinySwitch("Chapter6_DefeatBoss", false);
        isSimpleCutScene = normalKill;
    }

    /// <summary>
    /// While dramatic death is armed, hp goes through three phases and the base check is never
    /// called. The first time hp is at or below 10, the last pattern triggers, summons and obelisks
    /// are killed, only index 7 is queued, and hp is held at 10. Until the last-pattern action
    /// starts or the restore begins, each hit sets hp from the hit counter. After that, hp at or
    /// below zero starts the death sequence.
    /// </summary>
    protected override void CheckDeadlyDamage(DamageInstance damage)
    {
        if (IsDramaticDieActivated == true)
        {
            if (isLastPatternTriggered == false)
            {
                if (Avatar.hp <= 10f)
                {
                    isLastPatternTriggered = true;
                    qqqBoss.SetReadyLastPattern();
                    qqqBoss.KillSummonedUnits();
                    qqqBoss.KillObeliskSummoner();

                    // Replacing the list makes 7 the next pick, and the repeat guard cannot move
                    // it because no other value exists.
                    patternList.Clear();
                    patternList.Add(7);
                    // lastPatternCoroutine 실행됨

                    Avatar.hp = 10f;
                    return;
                }
            }
            else if (qqqBoss.currentAction != Unit_QQQBoss.EAnimation.LastPattern &&
                     isLastPatternHpRestoreStarted == false)
            {
                // Example: after 3 hits hp is 9.997. Hp only drops below 1 after more than 9000
                // hits, where it is held at 1.
                ++transformingHitCounter;
                Avatar.hp = 10f - transformingHitCounter * 0.001f;

                if (Avatar.hp < 1f)
                {
                    Avatar.hp = 1f;
                    return;
                }
            }
            else if (Avatar.hp <= 0f)
            {
                // Death path: hp is held at DeadlyStateHp, the avatar becomes invulnerable,
                // untargetable and unable to move, the current pattern is cancelled, and every
                // client runs the death sequence through RpcDramaticDie.
                Avatar.hp = DeadlyStateHp;
                Avatar.StartHitFeedback(FeedbackType.NONE, 0f, 999f);
                Avatar.StartInvulnerable();
                --Avatar.canBeTarget;
                Avatar.CanMove = false;

                CancelAction();
                qqqBoss.SetDeadlyState();
                RpcDramaticDie();
                return;
            }
        }
        else
        {
            // Until dramatic death is armed, the base class handles lethal damage.
            base.CheckDeadlyDamage(damage);
        }
    }

    /// <summary>
    /// Client-side start of the death sequence: pause and give up are locked and an open pause
    /// panel is closed, so the sequence runs uninterrupted. It then flashes, shakes the camera,
    /// plays the final kill sound, stops the BGM, and starts the timed coroutine.
    /// </summary>
    [ClientRpc]
    void RpcDramaticDie()
    {
        Avatar.lookAtAimedDir = false;
        Avatar.TopdownRigidbody.Direction = 1f; // lookAtAimedDir를 false로 해도 정면이 우측 Direction이 공식 반영되지 않는 문제가 있어서 RPC에 강제
        UIManager.Instance.SetAllowPausePanelOpening(false);
        UIManager.Instance.SetAllowGiveUp(false); // give up 방지
        if (UIManager.Instance.GetElement<UI_PausePanel>().IsOpened == true)
            UIManager.Instance.GetElement<UI_PausePanel>().Close();
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, 
            Vector2.one * 0.075f, 2f, 1f); // 파괴된 몸체가 부숴지는 모습 예고
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 1f, 1f, 1f), 2f, EFlashScreenTImeType.SCALED);

        if (finalKillSoundEvent.IsNull == false)
            RuntimeManager.PlayOneShot(finalKillSoundEvent, transform.position);

        if (SoundManager.Instance)
            SoundManager.Instance.StopBGM();
        qqqBoss.AllClearLastPatternLaser(); // 남아 있는 Last Pattern 레이저 정리

        StartCoroutine(OnRpcDramaticDieCoroutine());
    }

    IEnumerator OnRpcDramaticDieCoroutine()
    {
        // Only the server writes dramaticDieState; it becomes 1 here, 2 at the core throw and 3
        // before the final fade.
        if (isServer == true)
            qqqBoss.dramaticDieState = 1;



        Avatar.TopdownActor.size.y = 2.65f;

        // The environment may be absent, so every use below is guarded.
        BossEnvironment_QQBoss env = BossEnvironment_QQBoss.Current;
        if (env)
        {
            env.ResetQQQBossLastPatternBGState();
            env.ChangeQQQBossBGColor(qqqBoss.blackCoreBackgroundColor);
        }



        // The full version waits 4s and then zooms over 10s; the simple version zooms over 5s
        // between two 2s waits, so both reach the speech step after 4s.
        if (isSimpleCutScene == false)
        {
            yield return new WaitForSeconds(4f);

            GameCamera.Instance.targetTracker.SetZoom(5.625f, 10f);
        }
        else
        {
            yield return new WaitForSeconds(2f);

            GameCamera.Instance.targetTracker.SetZoom(5.625f, 5f);
            yield return new WaitForSeconds(2f);
        }



        // Speech bubbles are created only on the server. For each one it waits 0.2s, then waits
        // until IsSpeaking is false, then waits 0.33s before the next bubble.
        if (isServer == true && isSimpleCutScene == false)
        {
            // 작별 대사 출력은 서버가 담당한다.
            for (int puhuhuhu = 0; puhuhuhu < byeSpeech.Length; ++puhuhuhu)
            {
                const float duration = 3.5f;
                CreateSpeechBubble(byeSpeech[puhuhuhu].key, true, duration);

                yield return new WaitForSeconds(0.2f);
                yield return new WaitWhile(() =>
                {
                    return IsSpeaking();
                });
                yield return new WaitForSeconds(0.33f);
            }
        }

        // Clients wait here until the SyncVar arrives from the server, so every peer continues
        // from about the same moment; in the simple version the server sets the flag with no
        // speeches.
        if (isServer == true)
            allByeSpeechSaid = true;

        yield return new WaitWhile(() =>
        {
            return allByeSpeechSaid == false;
        });



        // 2s later comes a red flash with a horizontal shake, and 2s after that the core break.
        yield return new WaitForSeconds(2f);

        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1f, 0f, 0f, 0.5f), 1f, EFlashScreenTImeType.SCALED);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, 
            Vector2.right * 0.35f, 0.5f, 1f);



        yield return new WaitForSeconds(2f);



        if (isServer == true)
            qqqBoss.dramaticDieState = 2;
        // At the core break the screen flashes black, a strong radial distortion plays, and a
        // continuous shake fades out.
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0f, 0f, 0f, 0.5f), 1f, EFlashScreenTImeType.SCALED);
        GameCamera.Instance.radialDistortion.Play(transform.position, RadialDistortion.Type.Strong);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, 
            Vector2.up, 0.5f, 1f).SetSmoothEnd(2.5f); // 희미해지듯, 지속적인 미세 진동
        qqqBoss.ThrowCores(); // 몸체를 부수면서 코어들이 튀어나옴
        if (breakCoreSoundEvent.IsNull == false)
            RuntimeManager.PlayOneShot(breakCoreSoundEvent, transform.position);


        // The hold after the break is 4.5s in the full version and 2.5s in the simple one.
        if (isSimpleCutScene == false)
            yield return new WaitForSeconds(4.5f);
        else
            yield return new WaitForSeconds(2.5f);



        if (isServer == true)
            qqqBoss.dramaticDieState = 3;
        yield return new WaitForSeconds(4.5f);



        // A white fade runs over 3s, followed by a 5s wait before the camera is reset.
        ScreenFader.Instance.SetFadeColor(Color.white, false);
        ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, null, true, 0f, 0.32f, 3f);

        yield return new WaitForSeconds(5f);

        // The observer is moved only when the environment, its return point and an observer all
        // exist.
        if (env && env.qqqBossDramaticDieReturnPoint && GameCamera.Instance.Observer != null)
            GameCamera.Instance.Observer.ReqSetPosition(env.qqqBossDramaticDieReturnPoint.position, true);

        GameCamera.Instance.targetTracker.ResetZoom(0.3f);
        GameCamera.Instance.targetTracker.ResetTempTarget();
        // Clears the camera flag set by the last-pattern camera RPCs.
        qqqBoss.SetLastPatternCameraDirty(false);



        // Only the server finishes the real death; afterwards the victory cutscene coroutine runs
        // on each peer where an environment exists.
        if (isServer == true)
        {
            DieTruly();
            DramaticDieCompleted();
        }

        if(env)
            yield return env.CreateVictoryCutSceneCoroutine();
    }



    #endregion Dramatic Die



    #region Patterns

    /// <summary>
    /// 빈 소환 슬롯이 있고 Last Pattern 전이면 소환 시도 타이머를 누적하고,
    /// 그렇지 않으면 타이머를 초기화한다.
    /// </summary>
    private void UpdateObeliskSummonerAvailability()
    {
        // Called every AI tick before the pattern check, so zeroing here also discards a partly
        // built wait once the slots fill up or the last pattern begins.
        if (qqqBoss.ObeliskSummonerFreeSlotCount <= 0 || isLastPatternTriggered == true)
        {
            obeliskSummonerTryTimer.SetTimer(0f);
            return;
        }

        obeliskSummonerTryTimer.AddTimer(Time.deltaTime);
    }

    /// <summary>
    /// The spawn count is the smaller of the per-cast count and the free slots. The cast is skipped
    /// if the body change left the boss busy or no position was found, but the body is reset either
    /// way. Unlike the other patterns, this one has no 0.75s tail.
    /// </summary>
    IEnumerator ObeliskSummonerPatternCoroutine()
    {
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Orange);

        yield return qqqBoss.WaitUntilBodyReady();

        int spawnCount = Mathf.Min(qqqBoss.ObeliskSummonerSpawnCountPerCast, qqqBoss.ObeliskSummonerFreeSlotCount);
        if (spawnCount > 0 &&
            qqqBoss.currentAction == Unit_QQQBoss.EAnimation.None &&
            TryFindObeliskSummonerSpawnPositions(spawnCount, out List<Vector2> spawnPositions) == true)
        {
            qqqBoss.StartObeliskSummoner(spawnPositions);
            yield return new WaitWhile(() =>
            {
                return qqqBoss.currentAction == Unit_QQQBoss.EAnimation.ObeliskSummoner;
            });
        }

        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);

        currentPatternCoroutine = null;
    }



    /// <summary>
    /// 보스 구역 중심으로부터 obeliskSummonerSpawnRadius 거리의 후보 중,
    /// 이미 살아 있거나 이번에 예약된 소환체 위치와 가장 멀리 떨어진 위치를 count개까지 산정.
    /// </summary>
    private bool TryFindObeliskSummonerSpawnPositions(int count, out List<Vector2> spawnPositions)
    {
        spawnPositions = new List<Vector2>();
        Vector2 center = GetBossZoneCenterPosition();
        List<Vector2> anchors = new List<Vector2>();
        qqqBoss.GetAliveObeliskSummonerPositions(anchors);

        // 1) 이번에 생성할 숫자만큼 루프
        // 2) 구역 중심 주변 원 위의 무작위 후보를 obeliskSummonerSpawnCandidateCount회 시도
        // 3) 그 중 가장 가까운 소환체(없으면 플레이어)와의 거리가 최대인 후보를 선택
        for (int i = 0; i < count; i++)
        {
            // bestScore starts at -1, so any accepted candidate beats it, even one at squared
            // distance 0. If every try is skipped, the loop stops early and fewer than count
            // positions are returned.
            float bestScore = -1f;
            Vector2 bestPosition = center;

            for (int t = 0; t < obeliskSummonerSpawnCandidateCount; t++)
            {
                float angle = Random.Range(0f, 360f);
                Vector2 candidate = center + BratavexUtility.GetVector2FromAngle(angle) * obeliskSummonerSpawnRadius;

                // 중심에서 후보까지 벽에 막히면 제외
                Vector2 offset = candidate - center;
                if (offset.sqrMagnitude > 0.0001f &&
                    Physics2D.Raycast(center, offset.normalized, offset.magnitude, CombatManager.BlockCharacterLayerMask))
                    continue;

                // Candidates are dropped when no player is alive, so with no alive players the
                // method returns false.
                if (TryGetClosestPlayerDistanceSqr(candidate, out float playerDistanceSqr) == false)
                    continue;

                // 예약된 위치도 anchors에 포함되므로 이번에 생성할 소환체끼리도 최대한 멀어지도록 함
                float anchorDistanceSqr = (anchors.Count == 0) ? playerDistanceSqr : GetClosestAnchorDistanceSqr(candidate, anchors);
                if (anchorDistanceSqr > bestScore)
                {
                    bestScore = anchorDistanceSqr;
                    bestPosition = candidate;
                }
            }

            if (bestScore < 0f)
                break;

            spawnPositions.Add(bestPosition);
            anchors.Add(bestPosition);
        }

        return (spawnPositions.Count > 0);
    }



    /// <summary>
    /// Smallest squared distance from position to any anchor; an empty list would give
    /// float.MaxValue, which the caller avoids by checking Count first.
    /// </summary>
    private static float GetClosestAnchorDistanceSqr(Vector2 position, List<Vector2> anchors)
    {
        float closest = float.MaxValue;

        foreach (Vector2 anchor in anchors)
        {
            float distanceSqr = (anchor - position).sqrMagnitude;
            if (distanceSqr < closest)
                closest = distanceSqr;
        }

        return closest;
    }



    /// <summary>
    /// 살아 있는 플레이어 중 위치에 가장 가까운 플레이어와의 거리의 제곱값을 구함.
    /// 살아 있는 플레이어가 없으면 false.
    /// </summary>
    private bool TryGetClosestPlayerDistanceSqr(Vector2 position, out float closestDistanceSqr)
    {
        closestDistanceSqr = float.MaxValue;
        bool found = false;

        foreach (PlayerSpawner player in PlayerSpawner.MultiplayerList)
        {
            if (player == null || player.PlayerAvatar == null || player.PlayerAvatar.IsDead == true)
                continue;

            found = true;
            float distanceSqr = ((Vector2)player.PlayerAvatar.transform.position - position).sqrMagnitude;
            if (distanceSqr < closestDistanceSqr)
                closestDistanceSqr = distanceSqr;
        }

        return found;
    }



    /// <summary>
    /// The center prop is looked up by GUID on each call. Without it, the boss's current position
    /// is used, so positions built on the center then move with the boss.
    /// </summary>
    private Vector2 GetBossZoneCenterPosition()
    {
        SearchablePositionProp bossZoneCenter = SearchablePositionProp.FindByGuid($"BossZoneCenter");
        if (bossZoneCenter)
            return bossZoneCenter.transform.position;

        return transform.position;
    }



    /// <summary>
    /// Collects alive avatars from the multiplayer list and picks one uniformly; returns false and
    /// null when none is alive. The implicit bool checks also skip destroyed Unity objects.
    /// </summary>
    private static bool TryGetRandomAlivePlayer(out PlayerAvatar player)
    {
        List<PlayerAvatar> alivePlayers = new List<PlayerAvatar>();
        foreach (PlayerSpawner spPlayer in PlayerSpawner.MultiplayerList)
        {
            if (spPlayer && spPlayer.PlayerAvatar && spPlayer.PlayerAvatar.IsDead == false)
                alivePlayers.Add(spPlayer.PlayerAvatar);
        }

        if (alivePlayers.Count == 0)
        {
            player = null;
            return false;
        }

        player = alivePlayers.GetRandom();

        return true;
    }
    #endregion Patterns



    #region Summon Unit
    /// <summary>
    /// The fast move is optional. With no alive player, no open position, or a refused FastMove,
    /// the summon still happens where the boss stands, as long as the companion is idle.
    /// </summary>
    IEnumerator SummonUnitPatternCoroutine()
    {
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Green);

        yield return qqqBoss.WaitUntilBodyReady();

        if (TryGetRandomAlivePlayer(out PlayerAvatar player) == true &&
            TryFindSummonUnitFastMovePosition(player.transform.position, out Vector2 movePosition) == true &&
            qqqBoss.FastMove(movePosition) == true)
        {
            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.FastMove);
            });
        }



        if (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.None)
        {
            qqqBoss.SummonUnit();
            
            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.SummonUnit);
            });
        }

        yield return new WaitForSeconds(0.75f);
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);

        currentPatternCoroutine = null;
    }

    /// <summary>
    /// Summon Unit 직전 목표 플레이어로부터 최소~최대 거리 사이의 무작위 후보 중,
    /// 보스 위치에서 벽(CombatManager.BlockCharacterLayerMask)에 막히지 않는 FastMove 위치를 산정한다.
    /// 후보가 없으면 제자리를 반환한다.
    /// </summary>
    private bool TryFindSummonUnitFastMovePosition(Vector2 targetPosition, out Vector2 movePosition)
    {
        Vector2 bossPosition = transform.position;

        List<Vector2> candidates = new List<Vector2>();
        for (int i = 0; i < summonUnitFastMoveCandidateCount; i++)
        {
            float angle = Random.Range(0f, 360f);
            // The distance is drawn uniformly in [min, max], so with 5 and 9 every candidate is 5
            // to 9 units from the player; only the path from the boss is raycast, not the point
            // itself.
            float distance = Random.Range(summonUnitFastMoveMinDistance, summonUnitFastMoveMaxDistance);
            Vector2 candidate = targetPosition + BratavexUtility.GetVector2FromAngle(angle) * distance;

            Vector2 offset = candidate - bossPosition;
            if (Physics2D.Raycast(bossPosition, offset.normalized, offset.magnitude, CombatManager.BlockCharacterLayerMask) == false)
                candidates.Add(candidate);
        }

        if (candidates.Count == 0)
        {
            movePosition = bossPosition;
            return false;
        }

        movePosition = candidates.GetRandom();
        return true;
    }



    #endregion Summon Unit



    #region In And Out Attack

    /// <summary>
    /// A coin flip picks Self or Target; Target falls back to Self when no player is alive.
    /// </summary>
    IEnumerator InAndOutAttackPatternCoroutine()
    {
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Blue);
        
        yield return qqqBoss.WaitUntilBodyReady();

        TryGetRandomAlivePlayer(out PlayerAvatar player);
        Unit_QQQBoss.EInAndOutAttackType attackType = ((Random.value > 0.5f) ?
            Unit_QQQBoss.EInAndOutAttackType.Self : Unit_QQQBoss.EInAndOutAttackType.Target);

        if (attackType == Unit_QQQBoss.EInAndOutAttackType.Target && player == null)
            attackType = Unit_QQQBoss.EInAndOutAttackType.Self;

        // The Target variant attacks from the current position without a fast move, using the
        // chosen player's transform.
        if (attackType == Unit_QQQBoss.EInAndOutAttackType.Target)
        {
            if (PlayerSpawner.MultiplayerList.Count == 1)
                attackType = Unit_QQQBoss.EInAndOutAttackType.RandomPos; // 플레이어가 1명뿐이면 무작위 위치 기준으로 패턴 조정
            qqqBoss.InAndOutAttack(attackType, player.transform);
        }
        else
        {
            // The Self variant may first fast-move near a player; the attack starts afterwards
            // with or without a successful move.
            if (player != null &&
                TryFindInAndOutSelfFastMovePosition(player.transform.position, out Vector2 movePosition) == true &&
                qqqBoss.FastMove(movePosition) == true)
            {
                yield return new WaitWhile(() =>
                {
                    return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.FastMove);
                });
            }

            qqqBoss.InAndOutAttack(attackType, null);
        }

        // Whichever variant ran, the pattern waits until the companion leaves the InAndOutAttack
        // action.
        yield return new WaitWhile(() =>
        {
            return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.InAndOutAttack);
        });

        yield return new WaitForSeconds(0.75f);
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);

        currentPatternCoroutine = null;
    }

    /// <summary>
    /// In And Out Attack(SELF) 직전 목표 주변에서 보스 위치로부터 벽에 막히지 않는 FastMove 위치를 산정한다.
    /// 후보가 없으면 제자리를 반환한다.
    /// </summary>
    private bool TryFindInAndOutSelfFastMovePosition(Vector2 targetPosition, out Vector2 movePosition)
    {
        Vector2 bossPosition = transform.position;

        List<Vector2> candidates = new List<Vector2>();
        for (int i = 0; i < inAndOutSelfFastMoveCandidateCount; i++)
        {
            float angle = Random.Range(0f, 360f);
            Vector2 candidate = targetPosition + BratavexUtility.GetVector2FromAngle(angle) * inAndOutSelfFastMoveDistance;

            Vector2 offset = candidate - bossPosition;
            if (Physics2D.Raycast(bossPosition, offset.normalized, offset.magnitude, CombatManager.BlockCharacterLayerMask) == false)
                candidates.Add(candidate);
        }

        if (candidates.Count == 0)
        {
            movePosition = bossPosition;
            return false;
        }

        movePosition = candidates.GetRandom();
        return true;
    }



    #endregion In And Out Attack



    #region Issen Attack

    /// <summary>
    /// The target is chosen before the move and checked again afterwards, so a target that dies
    /// during the fast move cancels the attack while the body still resets.
    /// </summary>
    IEnumerator IssenAttackPatternCoroutine()
    {
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Violet);

        yield return qqqBoss.WaitUntilBodyReady();

        TryGetRandomAlivePlayer(out PlayerAvatar issenTarget);
        if (issenTarget != null &&
            TryFindIssenAttackFastMovePosition(issenTarget.transform.position, out Vector2 movePosition) == true &&
            qqqBoss.FastMove(movePosition) == true)
        {
            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.FastMove);
            });
        }

        if (issenTarget != null && issenTarget.IsDead == false && qqqBoss.currentAction == Unit_QQQBoss.EAnimation.None)
        {
            qqqBoss.IssenAttack(issenTarget.transform, 3);

            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.IssenAttack);
            });
        }

        yield return new WaitForSeconds(0.75f);
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);

        currentPatternCoroutine = null;
    }

    /// <summary>
    /// Issen Attack 직전 목표 주변에서 보스 위치로부터 벽에 막히지 않는 FastMove 위치를 산정한다.
    /// 후보가 없으면 제자리를 반환한다.
    /// </summary>
    private bool TryFindIssenAttackFastMovePosition(Vector2 targetPosition, out Vector2 movePosition)
    {
        Vector2 bossPosition = transform.position;

        List<Vector2> candidates = new List<Vector2>();
        for (int i = 0; i < issenAttackFastMoveCandidateCount; i++)
        {
            float angle = Random.Range(0f, 360f);
            Vector2 candidate = targetPosition + BratavexUtility.GetVector2FromAngle(angle) * issenAttackFastMoveDistance;

            Vector2 offset = candidate - bossPosition;
            if (Physics2D.Raycast(bossPosition, offset.normalized, offset.magnitude, CombatManager.BlockCharacterLayerMask) == false)
                candidates.Add(candidate);
        }

        if (candidates.Count == 0)
        {
            movePosition = bossPosition;
            return false;
        }

        movePosition = candidates.GetRandom();
        return true;
    }



    #endregion Issen Attack



    #region fallGuysAttack

    /// <summary>
    /// No targeting or movement; the attack starts only if the companion is idle after the body
    /// change.
    /// </summary>
    IEnumerator FallGuysPatternCoroutine()
    {
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.DustyBlue);
        
        yield return qqqBoss.WaitUntilBodyReady();

        if (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.None)
        {
            qqqBoss.FallGuysAttack();

            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.FallGuys);
            });
        }

        yield return new WaitForSeconds(0.75f);
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);

        currentPatternCoroutine = null;
    }

    #endregion fallGuysAttack



    #region DarknessAttack

    /// <summary>
    /// 패턴 직전 보스를 플레이어로부터 최소 거리 이상 떨어진 위치로 이동시킨 뒤 Darkness 공격을 실행
    /// </summary>
    IEnumerator DarknessPatternCoroutine()
    {
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Purple);

        yield return qqqBoss.WaitUntilBodyReady();

        // Without a valid spot the boss attacks from where it stands, provided it is idle.
        if (TryFindDarknessFastMovePosition(out Vector2 movePosition) == true &&
            qqqBoss.FastMove(movePosition) == true)
        {
            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.FastMove);
            });
        }



        if (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.None)
        {
            qqqBoss.DarknessAttack();

            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.Darkness);
            });
        }



        yield return new WaitForSeconds(0.75f);
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);

        currentPatternCoroutine = null;
    }

    /// <summary>
    /// Darkness 공격 직전, 보스 구역 중심에서 darknessFastMoveMaxCenterRadius 이내의 무작위 후보 중
    /// 보스 위치에서 벽에 막히지 않고 가장 가까운 플레이어와 최소 거리 이상 떨어진 후보 가운데 가장 먼 곳을 선택한다.
    /// 해당 후보가 없으면 제자리와 false를 반환한다.
    /// </summary>
    private bool TryFindDarknessFastMovePosition(out Vector2 movePosition)
    {
        Vector2 center = GetBossZoneCenterPosition();
        Vector2 bossPosition = transform.position;
        
        Vector2 bestPosition = bossPosition;
        float bestPlayerDistanceSqr = -1f;

        // 최대 반복 횟수를 정해두고 그 동안에만 찾는다.
        for (int i = 0; i < darknessFastMoveCandidateCount; i++)
        {
            // 중심 기준 좌우(-30~30도, 150~210도) 방향으로 후보 위치를 생성
            float angle = ((Random.value < 0.5f) ? Random.Range(-30f, 30f) : Random.Range(150f, 210f));
            // The radius is drawn uniformly in [0, max], so candidates are denser near the center.
            // Example: with max 8, a draw of 4 places the candidate 4 units from the center inside
            // the left or right cone.
            Vector2 candidate = center + BratavexUtility.GetVector2FromAngle(angle) * Random.Range(0f, darknessFastMoveMaxCenterRadius);

            Vector2 offset = candidate - bossPosition;
            // The offset length check skips the raycast for a candidate on top of the boss, which
            // would have no direction.
            if (offset.sqrMagnitude > 0.0001f &&
                Physics2D.Raycast(bossPosition, offset.normalized, offset.magnitude, CombatManager.BlockCharacterLayerMask))
                continue;

            if (TryGetClosestPlayerDistanceSqr(candidate, out float playerDistanceSqr) == false)
                continue;

            // Distances are compared as squares: with a minimum of 5, any candidate within squared
            // distance 25 of the closest player is rejected.
            float minPlayerDistanceSqr = darknessFastMoveMinPlayerDistance * darknessFastMoveMinPlayerDistance;
            if (playerDistanceSqr < minPlayerDistanceSqr)
                continue;

            if (playerDistanceSqr > bestPlayerDistanceSqr)
            {
                bestPlayerDistanceSqr = playerDistanceSqr;
                bestPosition = candidate;
            }
        }

        movePosition = bestPosition;
        // bestPlayerDistanceSqr stays -1 unless some candidate passed every check, so false means
        // the boss should not move.
        return (bestPlayerDistanceSqr >= 0f);
    }

    #endregion DarknessAttack



    #region Laser Attack



    /// <summary>
    /// The opening laser bypasses the list, and previousPatternIndex is set to 1 so the first list
    /// pick avoids another laser when a different value is available.
    /// </summary>
    private void StartLaserAttack_Opening()
    {
        currentPatternCoroutine = StartCoroutine(LaserAttackPatternCoroutine());
        previousPatternIndex = 1;
    }

    IEnumerator LaserAttackPatternCoroutine()
    {
        // EnterAction already sets Red, so the opening laser skips the body wait.
        if (qqqBoss.bodyType != Unit_QQQBoss.EBodyType.Red)
        {
            qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Red);
            yield return qqqBoss.WaitUntilBodyReady();
        }

        // With no alive player, the laser is skipped and only the delay and body reset run.
        if (TryGetRandomAlivePlayer(out PlayerAvatar player) == true)
        {
            qqqBoss.LaserAttack(player.transform);

            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.LaserAttack);
            });
        }

        yield return new WaitForSeconds(0.75f);
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);

        currentPatternCoroutine = null;
    }


    #endregion Laser Attack



    #region Circle Attack

    /// <summary>
    /// 무작위 생존 플레이어를 목표로 FastMove + CircleAttack을 repeatCount만큼 반복합니다.
    /// 하드 패턴에서 보스 체력이 절반 미만이면 1회 추가됩니다.
    /// </summary>
    IEnumerator CircleAttackPatternCoroutine()
    {
        // The echo history is cleared at the start, so each Circle Attack pattern begins with
        // empty history.
        qqqBoss.ClearCircleAttackEchoHistory();
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Yellow);
        
        yield return qqqBoss.WaitUntilBodyReady();

        // Example: with circleAttackRepeatCount 3, the hard pattern on and hp at 40 of 100, four
        // swings run.
        int repeatCount = qqqBoss.circleAttackRepeatCount;
        if (hardPatternActivated && qqqBoss.hp / qqqBoss.MaxHp < 0.5f)
            ++repeatCount;
        for (int swing = 0; swing < repeatCount; ++swing)
        {
            // The target is picked again on every swing, so consecutive swings can aim at
            // different players.
            if (qqqBoss.IsLastPatternReady || // 공격중단부
                TryGetRandomAlivePlayer(out PlayerAvatar circleTarget) == false)
                break;

            if (TryFindCircleAttackFastMovePosition(circleTarget.transform.position, out Vector2 movePosition) == true &&
                qqqBoss.FastMove(movePosition) == true)
            {
                yield return new WaitWhile(() =>
                {
                    return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.FastMove);
                });
            }

            if (circleTarget && circleTarget.IsDead == false && qqqBoss.currentAction == Unit_QQQBoss.EAnimation.None)
            {
                qqqBoss.CircleAttack(circleTarget.transform);

                yield return new WaitWhile(() =>
                {
                    return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.CircleAttack);
                });
            }
            
            // There is no delay after the final swing, and the pattern ends with a 0.25s wait
            // instead of the 0.75s used by the other patterns.
            if(swing < repeatCount - 1)
                yield return new WaitForSeconds(qqqBoss.circleAttackCycleDelay);
        }
        
        yield return new WaitForSeconds(0.25f);
        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.None);

        currentPatternCoroutine = null;
    }

    /// <summary>
    /// Circle Attack 직전 목표 주변의 FastMove 위치를 산정한다.
    ///
    /// 목표에서 보스 쪽 방향을 기준으로 circleAttackFastMoveAngleStep 간격의 대칭 방향 후보를 만들고,
    /// 보스 위치에서 벽에 막히지 않는 후보 중 최소 이동 거리를 만족하는 후보를 우선한다.
    /// 목표 거리 오차와 공격 경로 부족량이 작은 순으로 정렬해 상위 3개 중 하나를 고른다.
    /// 후보가 없으면 제자리를 반환한다.
    /// </summary>
    private bool TryFindCircleAttackFastMovePosition(Vector2 targetPosition, out Vector2 movePosition)
    {
        Vector2 bossPosition = transform.position;
        // baseAngle points from the target toward the boss, so offset 0 keeps the boss on the side
        // it already occupies.
        float baseAngle = BratavexUtility.GetAngle((Vector2)transform.position - targetPosition);
        List<int> angleOffsets = new List<int>();
        // Integer division: a step of 15 gives 12 offsets per side, or 25 in total from -180 to
        // 180 degrees; a step of 45 gives 4 per side. The shuffle sets the order before sorting,
        // which can change which equally scored candidates end up in the top three.
        int sideCount = 180 / circleAttackFastMoveAngleStep;

        List<CircleAttackMoveCandidate> candidates = new List<CircleAttackMoveCandidate>();
        float circleAttackLength = GetCircleAttackLength();
        angleOffsets.Add(0);
        for (int side = 1; side <= sideCount; ++side)
        {
            angleOffsets.Add(side);
            angleOffsets.Add(-side);
        }

        angleOffsets.Shuffle();

        foreach (int angleOffset in angleOffsets)
        {
            float angle = baseAngle + angleOffset * circleAttackFastMoveAngleStep;
            Vector2 candidate = targetPosition + BratavexUtility.GetVector2FromAngle(angle) * circleAttackFastMoveDistance;

            Vector2 offset = candidate - bossPosition;
            if (Physics2D.Raycast(bossPosition, offset.normalized, offset.magnitude, CombatManager.BlockCharacterLayerMask) == false)
            {
                candidates.Add(new CircleAttackMoveCandidate
                {
                    position = candidate,
                    moveDistance = offset.magnitude,
                    targetDistanceError = Mathf.Abs(Vector2.Distance(candidate, targetPosition) - circleAttackFastMoveDistance),
                    attackPathShortfall = GetCircleAttackPathShortfall(candidate, targetPosition, circleAttackLength)
                });
            }
        }

        if (candidates.Count == 0)
        {
            movePosition = bossPosition;
            return false;
        }



        // Candidates at least the minimum move distance away are preferred; if none qualifies, all
        // open candidates stay in the pool.
        List<CircleAttackMoveCandidate> movableCandidates = candidates.FindAll((c) => { return c.moveDistance >= circleAttackFastMoveMinMoveDistance; });

        if (movableCandidates.Count > 0) // 최소이동거리 일관성 보장 && 최소 여유공간 보장
        {
            candidates = movableCandidates;
        }


        // Sorted ascending by distance error plus path shortfall, with shortfall alone breaking
        // ties, so the best candidates come first.
        candidates.Sort((CircleAttackMoveCandidate a, CircleAttackMoveCandidate b) =>
        {
            int result = GetCircleAttackMoveCandidateScore(a).CompareTo(GetCircleAttackMoveCandidateScore(b));
            if (result != 0)
                return result;

            return a.attackPathShortfall.CompareTo(b.attackPathShortfall);
        });



        // A random pick among up to three of the best candidates adds variety while keeping the
        // placement good.
        int pickCount = Mathf.Min(3, candidates.Count);
        int pickIndex = Random.Range(0, pickCount);
        movePosition = candidates[pickIndex].position;
        return true;
    }

    /// <summary>
    /// 후보 위치에서 목표 방향으로 공격 길이만큼 Raycast하여, 벽에 막혀 닿지 못하는 길이(부족량)를 구한다.
    /// </summary>
    private float GetCircleAttackPathShortfall(Vector2 attackPosition, Vector2 targetPosition, float attackLength)
    {
        // Example: an attack length of 9 and a wall hit at 6 gives a shortfall of 3. No hit, a
        // zero length, or coincident points all give 0.
        if (attackLength <= 0f)
            return 0f;

        Vector2 direction = (targetPosition - attackPosition).normalized;
        if (direction.sqrMagnitude <= 0.0001f)
            return 0f;

        RaycastHit2D hit = Physics2D.Raycast(attackPosition, direction, attackLength,
            CombatManager.BlockCharacterLayerMask);
        if (!hit)
            return 0f;

        return Mathf.Max(0f, attackLength - hit.distance);
    }

    /// <summary>
    /// Lower is better; both terms are in world units, so they add directly.
    /// </summary>
    float GetCircleAttackMoveCandidateScore(CircleAttackMoveCandidate candidate)
    {
        return candidate.targetDistanceError + candidate.attackPathShortfall;
    }



    /// <summary>
    /// circleAttackSizes 각 크기의 절반을 합산하고 마지막 크기의 절반을 더한 Circle Attack 경로 길이.
    /// </summary>
    private float GetCircleAttackLength()
    {
        // Example: sizes [2, 4, 6] give 1 + 2 + 3 = 6, plus 3 for the last half, so the length is
        // 9. An empty list gives 0, which makes every shortfall 0.
        if (qqqBoss.circleAttackSizes.Count == 0)
            return 0f;

        float circleAttackLength = 0f;
        for (int i = 0; i < qqqBoss.circleAttackSizes.Count; i++)
            circleAttackLength += qqqBoss.circleAttackSizes[i] * 0.5f;

        return circleAttackLength + qqqBoss.circleAttackSizes[qqqBoss.circleAttackSizes.Count - 1] * 0.5f;
    }

    #endregion Circle Attack



    #region Last Pattern

    /// <summary>
    /// 보스 구역 중심으로 이동한 뒤 카메라 연출을 거쳐 Black 몸체로 변신하고,
    /// 최대 체력 회복을 시작한 다음 변신이 끝나면 Last Pattern 공격을 실행한다.
    /// </summary>
    IEnumerator LastPatternCoroutine()
    {
        // Sequence: switch the music, fast-move to the zone center, issue the camera target and
        // zoom calls 1s apart, play four camera pulses, turn Black, start the hp restore, and
        // attack once the transformation ends.
        RpcStopBGM();



        Vector2 centerPosition = GetBossZoneCenterPosition();
        if (qqqBoss.FastMove(centerPosition, null, true) == true)
        {
            yield return new WaitWhile(() =>
            {
                return (qqqBoss.currentAction == Unit_QQQBoss.EAnimation.FastMove);
            });
        }

        yield return new WaitForSeconds(1f);

        RpcLastPatternAttackCameraTempTarget();

        yield return new WaitForSeconds(1f);

        RpcLastPatternAttackCameraZoomIn();

        yield return new WaitForSeconds(1f);

        // Waits follow only the first two pulses, so the third and fourth fire in the same frame,
        // just before the body turns Black.
        for (int i = 0; i < 4; i++)
        {
            RpcLastPatternAttackCameraEffect();

            if (i < 2)
                yield return new WaitForSeconds(1.25f);
        }

        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Black);

        yield return new WaitWhile(() =>
        {
            return qqqBoss.IsBodyTransforming == true;
        });

        // Started as a separate coroutine, so the restore runs during the wait for the transform
        // to end. It is not stored in currentPatternCoroutine, so CancelAction does not stop it.
        StartCoroutine(LastPatternMaxHpRestoreCoroutine());
        RpcLastPatternAttackCameraZoomEffect();

        yield return new WaitWhile(() =>
        {
            return qqqBoss.LastPatternTransformEnded == false;
        });

        qqqBoss.LastPatternAttack();
        // The handle is cleared right after the attack starts instead of waiting for the attack to
        // finish.
        currentPatternCoroutine = null;
    }

    IEnumerator LastPatternMaxHpRestoreCoroutine()
    {
        // Setting this first ends the hp holding in CheckDeadlyDamage before any hp changes here.
        isLastPatternHpRestoreStarted = true;

        qqqBoss.RestoreReceivedDamageIncreaseServer();
        Avatar.StartInvulnerable();
        // maxHp is cut to a fifth before targetHp is read from MaxHp, and startHp is the current,
        // near-10 hp.
        Avatar.maxHp = Avatar.MaxHp * 0.2f;



        float startHp = Avatar.hp;
        float targetHp = Avatar.MaxHp;
        float duration = Mathf.Max(0.01f, lastPatternMaxHpRestoreDuration);
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float t = Mathf.Clamp01(elapsed / duration);
            // Quadratic ease-out: t of 0.5 gives 0.75 of the way, so most of the refill happens
            // early.
            float eased = 1f - (1f - t) * (1f - t);
            Avatar.SetHp(Mathf.Lerp(startHp, targetHp, eased));
            yield return null;
        }

        // Ends exactly on the target, because the last loop step can stop short, and then lifts
        // the invulnerability set at the start.
        Avatar.SetHp(targetHp);
        Avatar.StopInvulnerable();
    }



    /// <summary>
    /// Also starts lastPatternBGMEvent when one is set; without a SoundManager nothing happens.
    /// </summary>
    [ClientRpc]
    void RpcStopBGM()
    {
        if (SoundManager.Instance)
        {
            SoundManager.Instance.StopBGM();

            if (lastPatternBGMEvent.IsNull == false)
                SoundManager.Instance.PlayBGM(lastPatternBGMEvent);
        }
    }



    [ClientRpc]
    void RpcLastPatternAttackCameraTempTarget()
    {
        // Marks the camera as taken over on each client; the death sequence clears the flag when
        // it resets the camera.
        qqqBoss.SetLastPatternCameraDirty(true);
        GameCamera.Instance.targetTracker.SetTempTarget(qqqBoss.transform, Vector3.up * 1.5f, 99999f, false);
    }

    [ClientRpc]
    void RpcLastPatternAttackCameraZoomIn()
    {
        qqqBoss.SetLastPatternCameraDirty(true);
        GameCamera.Instance.targetTracker.SetZoom(4.8f, 7f);
    }

    [ClientRpc]
    void RpcLastPatternAttackCameraZoomEffect()
    {
        // Zooms out quickly and shakes the camera at the moment the transformation completes.
        GameCamera.Instance.targetTracker.SetZoom(7f, 0.1f);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact,
            Vector2.right * 0.65f, 1f, 1f);

        // 보스 BG를 파괴된것처럼 표현한다
        if (BossEnvironment_QQBoss.Current != null && BossEnvironment_QQBoss.Current.crashGroundTextureObject != null)
            BossEnvironment_QQBoss.Current.crashGroundTextureObject.SetActive(true);
    }

    [ClientRpc]
    void RpcLastPatternAttackCameraEffect()
    {
        // The sound plays only when an event is assigned; the flash and shake always run.
        if (lastPatternLaserCameraSoundEvent.IsNull == false)
            RuntimeManager.PlayOneShot(lastPatternLaserCameraSoundEvent, transform.position);
        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0f, 0f, 0f, 0.5f), 1f, EFlashScreenTImeType.SCALED);
        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact,
            Vector2.right * 0.35f, 0.5f, 1f);
    }



    #endregion Last Pattern

    #region Enter Action

    /// <summary>
    /// Same ending as EnterAction without its waits: the camera is reset and the opening laser
    /// starts at once.
    /// </summary>
    public override void SkipEnterAction(UnitAvatar challenger)
    {
        base.SkipEnterAction(challenger);

        RpcEnterAction_ResetZoom();
        StartLaserAttack_Opening();
    }

    /// <summary>
    /// Total waits before the opening laser are 2 + 2 + 3 = 7s in the full version and 2 + 2 = 4s
    /// in the simple one; the body turns Red between them.
    /// </summary>
    public override IEnumerator EnterAction(UnitAvatar challenger, int bossType)
    {
        yield return new WaitForSeconds(2f);



        RpcEnterAction_Zoom();

        if (isSimpleCutScene == false)
            yield return new WaitForSeconds(2f);

        qqqBoss.SetBodyType(Unit_QQQBoss.EBodyType.Red);



        if (isSimpleCutScene == false)
            yield return new WaitForSeconds(3f);
        else
            yield return new WaitForSeconds(2f);

        RpcEnterAction_ResetZoom();
        StartLaserAttack_Opening();
    }

    [ClientRpc]
    public void RpcEnterAction_Zoom()
    {
        GameCamera.Instance.targetTracker.SetZoom(5.625f, 2.0f);
    }

    [ClientRpc]
    public void RpcEnterAction_ResetZoom()
    {
        GameCamera.Instance.targetTracker.ResetTempTarget();
        GameCamera.Instance.targetTracker.ResetZoom(0.3f);
    }

    #endregion Enter Action

    #region Enum & Class
    /// <summary>
    /// Data for each candidate, used in sorting by TryFindCircleAttackFastMovePosition;
    /// moveDistance is used only by the minimum-move filter.
    /// </summary>
    class CircleAttackMoveCandidate
    {
        public Vector2 position; // Circle Attack FastMove 후보 위치
        public float moveDistance; // Circle Attack FastMove 이동 거리
        public float targetDistanceError; // Circle Attack 대상거리오차
        public float attackPathShortfall;// Circle Attack 부족량
    }
    #endregion Enum & Class
}
