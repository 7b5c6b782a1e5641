/*
 * Runs the server-side attack choice and the Chapter 5 clear cutscene for a networked boss,
 * driving a Unit_QBoss component taken from the same object. Each AI update while an enemy is
 * found, the boss may drop an extra crack on a random player, may slip pattern 5 into the queue,
 * and, when idle, takes the head of a shuffled pattern queue and starts that attack. Lethal damage
 * during the dramatic death keeps the boss alive at a sliver of HP and sends an RPC that plays a
 * timed cutscene on every client. The server advances the boss's groggyPhase from 1 to 6 through
 * that cutscene, and clients raise switches and move the camera. HP thresholds crossed by damage
 * are counted and mirrored into the dungeon environment.
 */
using Mirror;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class UnitAI_QBossAdv : UnitAI_BossBasic
{
	/// <summary>
	/// Pairs of (previous pattern, next pattern) that may not run back to back; the only pair here
	/// is pattern 1 followed by pattern 5.
	/// </summary>
	private static readonly (int, int)[] forbiddenSequences = new (int, int)[]
	{
        (1, 5),
    };

    // 이 시퀀스는 금지되어야 합니다: (1 → 5)
    private bool IsForbiddenSequence(int prev, int next)
    {
        // Linear scan over the pairs; previousPatternIndex starts at -1, so the first pattern
        // chosen never matches any pair.
        foreach (var pair in forbiddenSequences)
        {
            if (prev == pair.Item1 && next == pair.Item2)
                return true;
        }
        return false;
    }

    [Header("Hello Speech")]
	public LocalizedString[] helloSpeech = new LocalizedString[]
	{
		new LocalizedString("BossSpeech_QBoss_Hello1"),
		new LocalizedString("BossSpeech_QBoss_Hello2"),
		new LocalizedString("BossSpeech_QBoss_Hello3")
	};
    public LocalizedString[] helloChapter6Speech = new LocalizedString[]
    {
        new LocalizedString("BossSpeech_QBossChapte6_Hello1"),
        new LocalizedString("BossSpeech_QBossChapte6_Hello2"),
    };

	[Header("Chapter5 Clear Speech")]
	public LocalizedString chapter5ClearSpeechSaySephiroth = new LocalizedString("BossSpeech_QBossAdv_Chapter5Clear0");

	public LocalizedString[] chapter5ClearSpeech = new LocalizedString[]
	{
		new LocalizedString("BossSpeech_QBossAdv_Chapter5Clear1"),
		new LocalizedString("BossSpeech_QBossAdv_Chapter5Clear2")
	};

	public LocalizedString chapter5ClearSpeechSay_Last = new LocalizedString("BossSpeech_QBossAdv_Chapter5Clear3");

	private Unit_QBoss qBoss;

	[SyncVar]
	public BossSpawner spawner;

	[Header("Pattern")]
	public Timer patternTimer = new Timer(1.2f);

	// 지금 쓰는 패턴(0,1,2,3,4,5) 전부 들어 있는 리스트
	// 작동 순서를 패턴 카운트로 치자
	// ex) 패턴 리스트 -> 01234 => (0,1,2,3,4)
	public List<int> patternList = new List<int>();

	/// <summary>
	/// -1 means no pattern has run yet; valid pattern numbers are 0 to 5.
	/// </summary>
	private int previousPatternIndex = -1; // 이전 패턴

	public Timer geometryProjectileIntervalTimer = new Timer(15);

	/// <summary>
	/// Set only for pattern 1. While it is non-null, no new pattern is picked, and it is cleared at
	/// the end of the coroutine or by CancelAction.
	/// </summary>
	private Coroutine currentPatternCoroutine;

	[Header("Hard Pattern : Additional Crack")]
	public Timer additionalCrackTimer = new Timer(5);

	/// <summary>
	/// Passed to CreateCrack for each extra crack in hard mode.
	/// </summary>
	public int additionalCrackCount = 1;

	/// <summary>
	/// Set on the server when Chapter5_HeroRescued is already true, so the cutscene goes down its
	/// short path.
	/// </summary>
	[SyncVar]
	public bool skipHeroRescueEvent = false;

	[SyncVar]
	public bool isChapter6Cleared = false;

	/// <summary>
	/// Number of HP quarters the boss has dropped below, from 0 to 3. It is raised only by
	/// IncreaseHpDownCounter and forced to 3 in the environment at the fatal hit.
	/// </summary>
	[Header("Clear Event")]
	private int hpDownCounter;

	/// <summary>
	/// The float fields below are screen-flash settings, camera zoom levels and the seconds each
	/// cutscene step waits.
	/// </summary>
	public float flashPower = 0.25f;

	public float flashTime = 3f;

	public float flashWaitTime = 3f;

	public float cameraZoom = 7f;

	public float cameraZoomType2 = 5f;

	public float zoomOutTime = 1.5f;

	public float zoomOutWaitTime = 2f;

	public float zoomOutWaitTimeType2 = 2f;

	public float lightWaitTime = 2f;

	public float lightWaitTimePhase2 = 2f;

	public float sephirothSpeechWaitTime = 2f;

	public float speechWaitTime = 2f;

	public float disappearWaitTime = 2f;

	public float popUpWaitTime = 2f;

	public float lastSpeechWaitTime = 2f;

	public float warningWaitTime = 1f;

	public float wipeDelayTime = 3f;

	public float wipeZoomOutDelayTime = 1f;

	public float wipeZoomOut = 0.5f;

	public float sephirothZoom = 5f;

	public float sephirothZoomTime = 3f;

	public bool resetCutScene = false;

	/// <summary>
	/// Appends patterns 0 to 4 and shuffles the whole list, so any entries still queued, such as an
	/// injected 5, are mixed in too. If the new head equals the pattern that just ran, it
	/// reshuffles, stopping after 10 tries. After the 10th try a repeat can still slip through.
	/// </summary>
	private void RefillPatternList() // 패턴 리필
	{
		// 0~4 패턴들 원래 자리(끝)에 넣기
		patternList.Add(0);
		patternList.Add(1);
		patternList.Add(2);
		patternList.Add(3);
		patternList.Add(4);

		int attempts = 0;
		// 이전 패턴 확인 및 리필된 리스트 섞기(중복 방지)
		// 이전 패턴과 리필된 패턴리스트가 0번 인덱스가 같으면 다시 섞고 다시 시도 / 최대 10회 시도
		do
		{
			patternList.Shuffle();
			attempts++;
		}
		while (previousPatternIndex == patternList[0] && attempts < 10);
	}

	/// <summary>
	/// Subscribes to the unit's damage event here, and OnDestroy unsubscribes it. Awake must run
	/// before any damage reaches the boss for HP thresholds to be counted.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		qBoss = GetComponent<Unit_QBoss>();
		qBoss.OnDamagedServerside += OnDamagedServerside;
		geometryProjectileIntervalTimer.Ratio = 1;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		qBoss.OnDamagedServerside -= OnDamagedServerside;

		// The camera and tracker may already be destroyed during scene teardown, hence both
		// checks.
		if ((bool)GameCamera.Instance && (bool)GameCamera.Instance.targetTracker)
		{
			GameCamera.Instance.targetTracker.ResetZoom();
		}
		UIManager.Instance.SetAllowGiveUp(true);
		UIManager.Instance.SetAllowPausePanelOpening(true);
	}

	/// <summary>
	/// Loops because a single hit can cross several quarters. Example: counter 0 and HpRatio 0.45
	/// gives threshold 0.75, counter 1, threshold 0.5, counter 2, then threshold 0.25 fails,
	/// leaving the counter at 2.
	/// </summary>
	private void OnDamagedServerside(DamageInstance damage)
	{
		while (hpDownCounter < 3 && qBoss.HpRatio <= (3 - hpDownCounter) * 0.25f)
		{
			IncreaseHpDownCounter();
		}
	}

	protected override void OnAIUpdate_FoundEnemy()
	{
		base.OnAIUpdate_FoundEnemy();

		// When the timer fires, one random living player avatar gets additionalCrackCount cracks.
		// The timer is reset only when a target was found, so with no avatars the attempt repeats
		// on later updates.
		if (hardPatternActivated && additionalCrackTimer.Update(Time.deltaTime))
		{
			List<UnitAvatar> avatars = new List<UnitAvatar>();
			foreach (PlayerSpawner playerSpawner in PlayerSpawner.MultiplayerList)
			{
				if ((bool)playerSpawner && (bool)playerSpawner.PlayerAvatar)
				{
					avatars.Add(playerSpawner.PlayerAvatar);
				}
			}
			avatars.Shuffle();
			if (avatars.Count > 0)
			{
				qBoss.CreateCrack(avatars[0], additionalCrackCount);
				additionalCrackTimer.Ratio = 0;
			}
		}

		// Pattern 5 is injected at most once per queue because of the Contains check. Random.Range
		// with ints excludes the max, so the index spans 0 to Count and 5 can also land at the
		// end.
		if (!patternList.Contains(5) && geometryProjectileIntervalTimer.Update(Time.deltaTime))
		{
			// 즉흥 주입도 한 번 셔플 수행 가능
			if (patternList.Count == 0)
				RefillPatternList();

			// 랜덤 위치에 삽입
			// 인덱스 0~patternList.Count번 중에 무작위로 선택해 해당 인덱스에 5 삽입
			patternList.Insert(Random.Range(0, patternList.Count + 1), 5);
		}

		// 패턴을 사용하고 있지 않을 때, 패턴 사용
		// UnitAction == None, 패턴 사용 타이머
		if (currentPatternCoroutine == null && qBoss.currentAction == Unit_QBoss.EAnimation.None && patternTimer.Update(Time.deltaTime))
		{
			// 패턴이 완전히 실행될 때까지 패턴 리스트 섞지 않음

			// 패턴 공급 없으면 리필 + 셔플
			if (patternList.Count == 0)
				RefillPatternList();

			// 패턴 넘버
			int patternIndex = patternList[0];

			// 금지 시퀀스일 경우 → 대체 패턴으로 치환
			if (IsForbiddenSequence(previousPatternIndex, patternIndex))
			{
				// 대체할 다음 패턴을 찾기(지금 패턴 다음으로 패턴 리스트의 [1]번 인덱스부터 순차탐색)
				for (int i = 1; i < patternList.Count; i++)
				{
					// 두 패턴이 '이전 패턴 + 다음 차례 패턴'과 맞지 않으면(Sequence랑 예외 사항인 금지 패턴 리스트랑 맞지 않으면)
					if (!IsForbiddenSequence(previousPatternIndex, patternList[i]))
					{
						// [0]번 인덱스와 [i]번 인덱스를 SWAP 해주는 코드 
						// 전체적인 패턴 리스트에는 변함 없음
						patternList[0] = patternList[i];
						patternList[i] = patternIndex;
						patternIndex = patternList[0];
						break;
					}
				}
			}

			// Recorded after any swap so that the refill check and the forbidden check both
			// compare against the pattern that actually ran.
			previousPatternIndex = patternIndex;
			patternList.RemoveAt(0);

			// Every pattern first points the unit's fast move at the current target.
			qBoss.SetFastMoveTarget(CurrentTarget);

			switch (patternIndex)
			{
				// 큐히
				case 0:
					{
						bool attack1 = true;

						qBoss.MeleeAttack(attack1);
						break;
					}
				// 리프블레이드
				case 1:
					// The only case that holds currentPatternCoroutine. The other cases rely on
					// the unit's currentAction to block the next pick.
					currentPatternCoroutine = StartCoroutine(PatternTreeLaserCoroutine());
					break;
				// 소드레인
				case 2:
					qBoss.StompAttack(CurrentTarget);
					break;
				// 기둥
				case 3:
					qBoss.CrackMeleeAttack(CurrentTarget, hardPatternActivated);
					break;
				// 메테오
				case 4:
					qBoss.RootExplosion(CurrentTarget);
					break;
				// 도형
				case 5:
					qBoss.GeometryProjectile(CurrentTarget);
					break;
			}
		}
	}

	public override IEnumerator EnterAction(UnitAvatar challenger, int bossType)
	{
		yield return new WaitForSeconds(0.5f);
		bool chapter6 = false;
		// Any race whose actual chapter number is above 5 uses the Chapter 6 greeting lines.
		if (DungeonManager.Instance && DungeonManager.Instance.Race && DungeonManager.Instance.Race.actualChapterNum > 5)
			chapter6 = true;
		
		if (!chapter6)
		{
			for (int i = 0; i < helloSpeech.Length; i++)
			{
				LocalizedString talk = helloSpeech[i];
				CreateSpeechBubble(talk.key);
				// The short wait gives the bubble time to start before IsSpeaking is polled, so
				// the next line begins only after the current one ends.
				yield return new WaitForSeconds(0.33f);
				while (IsSpeaking())
				{
					yield return null;
				}
			}
		}
		else
		{
			for (int i = 0; i < helloChapter6Speech.Length; i++)
			{
				LocalizedString talk = helloChapter6Speech[i];
				CreateSpeechBubble(talk.key);
				yield return new WaitForSeconds(0.33f);
				while (IsSpeaking())
				{
					yield return null;
				}
			}
		}
		yield return new WaitForSeconds(0.2f);
	}

	/// <summary>
	/// Fires five lasers spaced 72 degrees apart from a random start. Example: a start of 10 gives
	/// 10, 82, 154, 226 and 298 degrees. It then holds the pattern slot for one second.
	/// </summary>
	private IEnumerator PatternTreeLaserCoroutine()
	{
		float originAngle = UnityEngine.Random.Range(0f, 360f);
		for (int i = 0; i < 5; i++)
		{
			Vector3 angle = BratavexUtility.GetVector3FromAngle(originAngle + i * 360f / 5f);
			CreateTreeLaser(angle);
		}
		yield return new WaitForSeconds(1f);
		currentPatternCoroutine = null;
	}

	public override void CancelAction()
	{
		base.CancelAction();
		// Clearing the field even when no coroutine runs lets the pattern loop start again after a
		// cancel.
		if (currentPatternCoroutine != null)
		{
			StopCoroutine(currentPatternCoroutine);
		}
		currentPatternCoroutine = null;
	}

	public override void ActivateDramaticDie(BossEnvironment environment, System.Action beginDramaticDie, System.Action endDramaticDie)
	{
		base.ActivateDramaticDie(environment, beginDramaticDie, endDramaticDie);
		// Read on the server and synced, so the client cutscene later knows whether Chapter 6 was
		// already beaten.
		isChapter6Cleared = SwitchManager.GetDestinySwitch("Chapter6_DefeatBoss");
		bool isHeroRescued = SwitchManager.GetDestinySwitch("Chapter5_HeroRescued");
		spawner = Environment.GetComponent<BossSpawner>();

		// Passes whether the hero was rescued and whether this is the full release phase on to the
		// unit's boss-environment setup, along with the zone bounds.
		qBoss.SetInitializedBossEnvironment(isHeroRescued && DungeonManager.IsFullReleasePhase);
		qBoss.bossZoneBottomLeft = Environment.BossZoneBottomLeft;
		qBoss.bossZoneTopRight = Environment.BossZoneTopRight;

		// A prior rescue tells every client to hide the clear-event objects and makes the cutscene
		// take its short branch.
		if (isHeroRescued)
		{
			skipHeroRescueEvent = true;
			RpcActivateClearEventObjectInactive();
		}
	}

	[ClientRpc]
	public void RpcActivateClearEventObjectInactive()
	{
		SwitchManager.SetSwitch("C5_QBossAdv_ClearEvent_Inactive", true);
	}

	protected override void CheckDeadlyDamage(DamageInstance damage)
	{
		// Instead of dying, the boss is pinned at 0.01 HP, made invulnerable, made harder to
		// target and made unable to move, then placed in groggy phase 1 while the cutscene plays.
		// Victory type 2 is recorded first.
		if (IsDramaticDieActivated && Avatar.hp <= 0f)
		{
			if ((bool)DungeonManager.Instance)
			{
				DungeonManager.Instance.victoryType = 2;
			}
			Avatar.hp = 0.01f;
			Avatar.StartHitFeedback(5, 0, 999f);
			Avatar.StartInvulnerable();
			Avatar.canBeTarget--;
			Avatar.CanMove = false;
			// Forced to 3 directly, without IncreaseHpDownCounter, so the stored value is complete
			// even if damage skipped the last threshold.
			DungeonManager.Instance.dungeonEnvironment["QBossAdv_HPDownCounter"] = 3;
			qBoss.SetDeadlyState();
			qBoss.groggyPhase = 1;
			RpcChapter5ClearCutSceneStart();
		}
		else
		{
			base.CheckDeadlyDamage(damage);
		}
	}

	[ClientRpc]
	private void RpcChapter5ClearCutSceneStart()
	{
		Avatar.lookAtAimedDir = false;
		UIManager.Instance.SetAllowPausePanelOpening(false);
		UIManager.Instance.SetAllowGiveUp(false);
		if (UIManager.Instance.GetElement<UI_PausePanel>().IsOpened)
		{
			UIManager.Instance.GetElement<UI_PausePanel>().Close();
		}
		StartCoroutine(OnRpcServerChapter5ClearCutSceneCoroutine());
	}

	private IEnumerator OnRpcServerChapter5ClearCutSceneCoroutine()
    {
        // Despite its name, this turns true when the white fade-out reaches its callback, and the
        // loop near the end waits on it.
        bool isFading = false;

        // The fade callback hides the fox, spawns social avatars unless Chapter 6 is cleared, and
        // resets the camera zoom while the screen is white.
        void OnFadeOutFin()
        {
            isFading = true;
            BossEnvironment_QBossAdv bossEnv = BossEnvironment_QBossAdv.Current;
            if ((bool)bossEnv && (bool)bossEnv.fox)
            {
                if (!isChapter6Cleared)
                {
                    bossEnv.SpawnSocialAvatars();
                }
                bossEnv.fox.gameObject.SetActive(false);
            }
            if ((bool)GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.ResetZoom();
            }
        }

        #region 1. 배경음 페이드 아웃 & 화면 번쩍임
        if (SoundManager.Instance)
        {
            SoundManager.Instance.StopBGM();
        }
        if ((bool)GameCamera.Instance)
        {
            ShakeCamera shakeCamera = GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0.09375f, 0), 1, 1);
            if ((bool)shakeCamera)
            {
                shakeCamera.SetSmoothEnd(1f);
            }
        }
        if ((bool)UIManager.Instance)
        {
            UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1, 1, 1, flashPower), flashTime, EFlashScreenTImeType.SCALED);
        }
        yield return new WaitForSeconds(flashWaitTime);
        #endregion

        // The long branch plays the full rescue scene. The short branch jumps to the last clear
        // line, and the steps after that are shared by both.
        if (!skipHeroRescueEvent)
        {
            #region 2. 확대
            if ((bool)GameCamera.Instance)
            {
                if (GameCamera.Instance.Observer && GameCamera.Instance.Observer.localDataStorage)
                {
                    GameCamera.Instance.Observer.localDataStorage.SetGoToEachOtherSessionOnGameOver();
                }
                SearchablePositionProp targetSearchedObject = SearchablePositionProp.FindByGuid("HEROS_CAMERA_TARGET");
                GameCamera.Instance.targetTracker.ResetTempTarget();
                if (targetSearchedObject != null)
                {
                    GameCamera.Instance.targetTracker.SetTempTarget(targetSearchedObject.transform, Vector3.zero);
                }
                GameCamera.Instance.targetTracker.SetZoom(cameraZoom, zoomOutTime);
            }
            yield return new WaitForSeconds(zoomOutWaitTime);
            #endregion

            #region Phase2
            // Only the server sends the switch RPC, so each of the two steps reaches clients once
            // instead of once per client.
            if (isServer)
            {
                RpcSendEventPhaseIncreaseSwitch();
            }
            yield return new WaitForSeconds(lightWaitTime);
            #endregion
            #region Phase3
            if (isServer)
            {
                RpcSendEventPhaseIncreaseSwitch();
            }
            yield return new WaitForSeconds(lightWaitTimePhase2);
            #endregion

            #region 1. 줌 아웃
            if ((bool)GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.SetZoom(sephirothZoom, sephirothZoomTime);
                GameCamera.Instance.targetTracker.ResetTempTarget();
                GameCamera.Instance.targetTracker.SetTempTarget(qBoss.transform, Vector3.zero);
            }
            yield return new WaitForSeconds(this.zoomOutWaitTimeType2);
            #endregion

            #region 2. 세피로스 대사
            CreateSpeechBubble(chapter5ClearSpeechSaySephiroth.key);
            yield return new WaitForSeconds(0.33f);
            while (IsSpeaking())
            {
                yield return null;
            }
            yield return new WaitForSeconds(speechWaitTime);
            #endregion

            #region 3. 큐히 대사
            for (int i = 0; i < chapter5ClearSpeech.Length; i++)
            {
                CreateSpeechBubble(chapter5ClearSpeech[i].key);
                // 세피로스 보스전이 완전 클리어 상태가 아니라도 컷씬을 보긴 하니, 컷씬 이벤트 진행 끝나면 먹통이 되는것 방지하기 위해서 추가.
                if (i == chapter5ClearSpeech.Length - 1 && isServer)
                {
                    qBoss.groggyPhase = 2;
                }

                yield return new WaitForSeconds(0.33f);
                while (IsSpeaking())
                {
                    yield return null;
                }
            }
            #endregion

            #region 4. 큐히 퇴장 -> 예비 타겟 - 큐히
            if (isServer)
            {
                qBoss.groggyPhase = 3;
            }
            if ((bool)GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.ResetTempTarget();
                GameCamera.Instance.targetTracker.SetTempTarget(qBoss.transform, Vector3.zero);
            }
            yield return new WaitForSeconds(disappearWaitTime);
            #endregion
        }
        else
        {
            if ((bool)GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.ResetTempTarget();
                GameCamera.Instance.targetTracker.SetTempTarget(qBoss.transform, Vector3.zero);
            }
            if (isServer)
            {
                qBoss.groggyPhase = 2;
            }
            // Reuses the final line of chapter5ClearSpeech, so that array must not be empty on
            // this path.
            CreateSpeechBubble(chapter5ClearSpeech[chapter5ClearSpeech.Length - 1].key);
            yield return new WaitForSeconds(0.33f);
            while (IsSpeaking())
            {
                yield return null;
            }
            if (isServer)
            {
                qBoss.groggyPhase = 3;
            }
            yield return new WaitForSeconds(0.5f);
        }

        #region 5. 엔딩 관련 막대기 두개 큐히가 솟아오르면서 하늘로 치솟음 빛 발생
        #region (1차) 큐히가 막대기를 두 손에 들고 나타남
        // groggyPhase is written only on the server, and phases 4 to 6 follow the pop-up, the
        // final line and the wipe.
        if (isServer)
        {
            qBoss.groggyPhase = 4;
        }
        yield return new WaitForSeconds(popUpWaitTime);
        #endregion

        CreateSpeechBubble(chapter5ClearSpeechSay_Last.key);
        yield return new WaitForSeconds(lastSpeechWaitTime);

        if (isServer)
        {
            qBoss.groggyPhase = 5;
        }
        yield return new WaitForSeconds(wipeZoomOutDelayTime);

        if ((bool)GameCamera.Instance)
        {
            GameCamera.Instance.targetTracker.SetZoom(cameraZoomType2, wipeZoomOut);
        }
        yield return new WaitForSeconds(wipeDelayTime);

        // The wipe signal comes only after the zoom and its delay, and the warning wait then
        // leaves time before the protect-request step.
        qBoss.CreateWipeSignal();
        yield return new WaitForSeconds(warningWaitTime);
        #endregion

        #region 6. <보호 요청 퀘스트>
        if (DungeonManager.IsFullReleasePhase)
        {
            BossEnvironment_QBossAdv bossEnvSphirothRecover = BossEnvironment_QBossAdv.Current;
            if (bossEnvSphirothRecover && bossEnvSphirothRecover.fox)
            {
                bossEnvSphirothRecover.fox.gameObject.SetActive(true);

                yield return new WaitForSeconds(0.4f);
                bossEnvSphirothRecover.fox.CreateSpeechBubble();

                yield return new WaitForSeconds(0.7f);
                bossEnvSphirothRecover.fox.protectRequest = true;

                // Only the local observer is pulled. The force is the offset to the fox times 4.5,
                // so a fox 2 units away gives a push of magnitude 9.
                if ((bool)GameCamera.Instance.Observer)
                {
                    bossEnvSphirothRecover.fox.CreatePullFx();
                    UIManager.Instance.GetElement<UI_EmptyPanel>().Open();
                    float pullPower = 4.5f;
                    GameCamera.Instance.Observer.TopdownRigidbody.SetPushForce((bossEnvSphirothRecover.fox.transform.position - GameCamera.Instance.Observer.transform.position) * pullPower, 0.25f);
                }
            }

            yield return new WaitForSeconds(1.55f);
        }
        #endregion

        #region 7. 화이트아웃
        if (isServer)
        {
            qBoss.groggyPhase = 6;
        }
        // Set on every client running the cutscene, so a later clear of this boss takes the skip
        // path.
        SwitchManager.SetDestinySwitch("Chapter5_HeroRescued", true);
        
        yield return new WaitForSeconds(1f);

        if (DungeonManager.IsFullReleasePhase)
        {
            isFading = false;
            ScreenFader.Instance.SetFadeColor(UnityEngine.Color.white);
            ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, OnFadeOutFin, true, 5f, 0.5f, 0f);
            // Waits on OnFadeOutFin so the boss is cleared and the death completed only after the
            // screen is fully white.
            while (!isFading)
            {
                yield return null;
            }
            yield return new WaitForSeconds(1f);

            // Only the server clears the boss through the synced spawner, while each client
            // finishes its own dramatic death.
            if (isServer && (bool)spawner)
            {
                spawner.ClearBoss();
            }

            DramaticDieCompleted();
            if ((bool)UIManager.Instance)
            {
                UIManager.Instance.SetAllowPausePanelOpening(true);
                UIManager.Instance.SetAllowGiveUp(true);
            }
            yield return new WaitForSeconds(1f);

            if (!isChapter6Cleared)
            {
                BossEnvironment_QBossAdv bossEnv = BossEnvironment_QBossAdv.Current;
                if ((bool)bossEnv)
                {
                    bossEnv.PlayCutScene();
                }
            }

            UIManager.Instance.GetElement<UI_EmptyPanel>().Close();
        }
        else
        {
            if (isServer && (bool)spawner)
            {
                spawner.ClearBoss();
            }
        }
        #endregion

        // On the skip path outside full release, the extra two seconds hold the final state before
        // the camera and UI are restored.
        if (skipHeroRescueEvent && !DungeonManager.IsFullReleasePhase)
        {
            yield return new WaitForSeconds(2f);
        }
        // Outside full release, the fade branch never ran, so the zoom and the pause and give-up
        // permissions are restored here instead.
        if (!DungeonManager.IsFullReleasePhase)
        {
            if ((bool)GameCamera.Instance)
            {
                GameCamera.Instance.targetTracker.ResetZoom();
            }
            if ((bool)UIManager.Instance)
            {
                UIManager.Instance.SetAllowPausePanelOpening(true);
                UIManager.Instance.SetAllowGiveUp(true);
            }
        }
    }

    [ClientRpc]
	public void RpcSendEventPhaseIncreaseSwitch()
	{
		SwitchManager.SetSwitch("C5_QBossAdv_ClearEvent_Step", true);
	}

	[Server]
	public void IncreaseHpDownCounter()
	{
		hpDownCounter++;
		if ((bool)DungeonManager.Instance)
		{
			DungeonManager.Instance.dungeonEnvironment["QBossAdv_HPDownCounter"] = hpDownCounter;
		}
	}

    private void CreateTreeLaser(Vector3 direction)
    {
        // Starts each laser at the boss position shifted along its direction, aiming outward.
        qBoss.CreateTreeLaser(base.transform.position + direction, direction);
    }
}
