/*
 * Runs an end-credits sequence, either during a game session or from the title screen. Start
 * prepares the intro state, measures how far the credit list must scroll, blocks the observer's
 * movement, places the credit camera and switches the timeline director to manual mode, then sets
 * ready so that Update takes over. Each frame, Update handles the hold-to-skip check, the intro
 * fade, the player card and list scroll, the camera segment fade cycle and the manual timeline,
 * all driven by unscaled time that fast forward multiplies. When the scroll completes or a skip is
 * held, EndSequence shows the thanks text. It then either leaves the network session for the title
 * scene or, on the title screen, restores the previous BGM and destroys this object.
 */
using Febucci.UI.Core;
using FMODUnity;
using Mirror;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class Scenario_Credit : MonoBehaviour
{
    #region public variables

    /// <summary>
    /// Selects the title-screen variant: there is no entry wait, no player card sync or movement,
    /// no movement block and no thanks text, and at the end the remembered BGM is restored instead
    /// of leaving the session.
    /// </summary>
    public bool isTitleCredit;

    [Header("BG")]
    public Image bgImage;
    public Image playerImage;

    [Header("Scroll")]
    public RectTransform creditList;
    public RectTransform viewport;
    /// <summary>
    /// Local-space distance the list travels over the whole credit; a value of 0 or less makes
    /// Start measure it from the layout.
    /// </summary>
    public float scrollDistance = 0f;

    [Header("Player Image Scroll")]
    public float playerImageMoveSpeed = 0f;
    public float playerImageMoveDelay = 0f;
    /// <summary>
    /// Extra delay after the player card starts moving, before the list scroll, skip guide and
    /// credit clock start; it applies only to in-game credits.
    /// </summary>
    public float creditStartDelayAfterPlayerMove = 0.5f;

    [Header("Intro")]
    public float introSyncTime = 2f;
    public float introBgFadeTime = 1f;
    /// <summary>
    /// Credit-clock seconds for the full scroll. The clock runs slower during scrollAccelTime, so
    /// with an accel time of 2 a 60 s credit takes about 61 real seconds at normal speed.
    /// </summary>
    public float totalCreditTime = 60f;
    public float scrollAccelTime = 2f;     // 등속운동 변환 구간 (0 = 즉시 등속)
    public float playerImageAccelTime = 2f; // 플레이어 이미지 등가속도 구간 (0 = 등속)

    [Header("Fast Forward")]
    public float fastForwardMultiplier = 2f;

    [Header("Skip")]
    public CanvasGroup skipGuide;
    public float skipGuideFadeInTime = 0.5f;
    public float skipHoldTime = 1.5f;        // <= 0 이면 아예 스킵 비활성
    public float skipFadeTime = 1f;
    public GameObject skipHoldGaugeObject;
    public Image skipHoldFillImage;

    [Header("End")]
    public float endHoldTime = 1f;
    public string endDestinySwitchName = "Chapter6_Victory";   // 빈 문자열 = 스위치 안 건드림

    [Header("Thanks")]
    public GameObject thanksObject;
    public TextMeshProUGUI thanksLabel;
    public TextMeshProUGUI playerNameLabel;
    public float thanksObjectDelay = 1f;                                          // 이만큼 대기 후 활성화
    public LocalizedString thanksText = new LocalizedString("Scenario_ThanksForPlaying");
    public float nameRevealDelay = 0.5f;
    public float thanksHoldTime = 4f;
    public float thanksFadeOutTime = 1.5f;
    public CanvasGroup thanksCanvasGroup;

    [Header("Cutscene")]
    public bool stopPlayerMovement = true;
    public bool stopBGM = true;
    [Header("Left Cutscene")]
    public PlayableDirector cutsceneDirector;
    public bool loopCutscene = true;

    #endregion

    #region private variables

    /// <summary>
    /// Upper bound in unscaled seconds that Start waits for the observer's Died loading screen
    /// before continuing anyway.
    /// </summary>
    private const float MaxEnterWait = 10f;
    /// <summary>
    /// Upper bound that Start waits for a BGM to be reported as playing before it stops waiting.
    /// </summary>
    private const float BgmStopMaxWait = 3f;
    private float startY;
    private float currentCreditTime = 0f;
    private bool ended = false;
    private bool ready = false;
    /// <summary>
    /// Observer whose blockMoveByInput counter Start raised by one; OnDestroy lowers it again.
    /// </summary>
    private PlayerAvatar blockedPlayer;
    private bool fastForwarding = false;
    /// <summary>
    /// Given endHoldTime as its length in Start, and advanced in Update only after the list is
    /// fully scrolled and the fade screen is opaque.
    /// </summary>
    private readonly Timer creditEndTimer = new Timer(1f);

    public EventReference creditBGM;
    /// <summary>
    /// BGM that was playing when a title credit began; it is replayed after the title fade out.
    /// </summary>
    private EventReference creditBGMAlreadyPlaying;
    /// <summary>
    /// True only when Start opened the empty panel, so EndSequence closes the panel only in that
    /// case.
    /// </summary>
    private bool uiOpened = false;

    #endregion


    #region Credit Animation

    [Header("Credit Animation")]
    public Camera creditCamera;
    public Image creditFadeScreen;
    /// <summary>흑백 명암 이미지 - 페이드가 '완전히 가려진 검정' 대신 명암으로 가려지게 해서 씬 컷 전환을 숨긴다</summary>
    public Image creditFadeVignette;
    /// <summary>흑백 노이즈 마스크</summary>
    public RawImage creditRawImage;

    public string[] creditPositions = { "CREDIT_DEEPCAVE", "CREDIT_DESERT", "CREDIT_LIBRARY", "CREDIT_GRASSLAND", "CREDIT_MOLELAND" };
    /// <summary>
    /// 크레딧 카메라 이동 경로 — 세그먼트 별 시작(fromPosition) / 끝(toPosition) 위치 searchID
    /// </summary>
    [Serializable]
    public class CreditPosition
    {
        public string fromPosition = "";   // 세그먼트 시작 지점
        public string toPosition = "";     // 세그먼트 끝 지점
        public float lerpTime = 3f;       // 이 세그먼트 이동 시간
    }
    /// <summary>
    /// One entry per camera segment. The array length sets eachCreditTime, and the credit clock
    /// picks the index.
    /// </summary>
    public CreditPosition[] creditPositionList = new CreditPosition[]
    {
        new CreditPosition { fromPosition = "CREDIT_DEEPCAVE",    toPosition = "CREDIT_DEEPCAVE_2"    },
        new CreditPosition { fromPosition = "CREDIT_DESERT",      toPosition = "CREDIT_DESERT_2"      },
        new CreditPosition { fromPosition = "CREDIT_LIBRARY",     toPosition = "CREDIT_LIBRARY_2"     },
        new CreditPosition { fromPosition = "CREDIT_GRASSLAND",   toPosition = "CREDIT_GRASSLAND_2"   },
        new CreditPosition { fromPosition = "CREDIT_MOLELAND",    toPosition = "CREDIT_MOLELAND_2"    },
    };
    public float creditFadeDuration = 0.6f;     // 명암 전환 시간 (Revealing / Covering 각각 절반)
    public float creditFadeHoldTime = 3f;       // 감출 때 검은 명암 유지 시간
    public float creditFadeSkipMultiplier = 20f; // 명암 상태 유지 시간에 대한 스킵 배율
    public float creditFadeStartDelay = 5f;     // 크레딧 시작 뒤 명암 시작 딜레이

    /// <summary>
    /// -1 means no segment has been set up yet.
    /// </summary>
    private int currentPositionIndex = -1;
    /// <summary>
    /// Set in Start as (totalCreditTime - creditFadeStartDelay) / segment count; for example (60 -
    /// 5) / 5 = 11 credit-clock seconds per segment.
    /// </summary>
    private float eachCreditTime;            // 한 세그먼트 길이 (< totalCreditTime)
    private Vector3 segFromPos;
    private Vector3 segToPos;
    private float segRealTime;               // 현재 세그먼트 경과 시간 (lerpTime 기준 모드용)
    private const float CameraZ = -10f;      // 크레딧 카메라 고정 Z

    /// <summary>
    /// Camera fade cycle: DelayBlack until the start delay passes, then Revealing, Visible,
    /// Covering and HoldingBlack, which loops back to Revealing for the next segment.
    /// </summary>
    private enum FadeState { DelayBlack, Revealing, Visible, Covering, HoldingBlack }
    private FadeState fadeState = FadeState.DelayBlack;
    private float fadeTimer;
    /// <summary>
    /// Set once the list is fully scrolled; from then on UpdateCreditAnimation only drives the
    /// final fade to black.
    /// </summary>
    private bool endingToBlack;

    private enum IntroState { Sync, BgFade, Done }
    /// <summary>
    /// Stays Done when Start finds neither bgImage nor playerImage, which skips the intro entirely.
    /// </summary>
    private IntroState introState = IntroState.Done;
    private float introTimer;
    /// <summary>
    /// Player card position captured at the end of Sync; the scroll and arc offsets are added to
    /// it.
    /// </summary>
    private Vector2 playerImageFrozenPos;

    private Canvas playerImageRootCanvas;
    private float scrollElapsed;   // 스크롤 경과 시간 (accel 커브용)
    /// <summary>
    /// Credit-clock time since the intro finished, including fast forward; it drives the player
    /// card delays.
    /// </summary>
    private float postIntroElapsed;
    /// <summary>
    /// Gates the credit BGM in Start; it is set once the card delay passes or once the list scroll
    /// runs.
    /// </summary>
    private bool playerImageMoveStarted;

    /// <summary>
    /// The first instance is kept; a later instance never replaces it, and only the same instance
    /// clears it.
    /// </summary>
    public static Scenario_Credit Current { get; private set; }

    #endregion

    #region Credit Routines

    private void Awake()
    {
        if (Current == null) Current = this;
        // The skip guide stays hidden until ShowSkipGuide runs on the first scroll frame.
        if (skipGuide) skipGuide.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (Current == this) Current = null;
        // Undoes the single increment made in Start, so other holders of the movement block keep
        // their counts.
        if (!isTitleCredit && blockedPlayer) blockedPlayer.NetworkblockMoveByInput = (sbyte)(blockedPlayer.blockMoveByInput - 1);
    }

    private IEnumerator Start()
    {
        // Without creditList, ready never becomes true and Update does nothing.
        if (!creditList) { Debug.LogError("Scenario_Credit: creditList 미할당"); yield break; }

        creditEndTimer.time = endHoldTime;
        // The end-hold timer is configured before anything else can reach the end check.
        creditEndTimer.SetTimer(0f);

        // FOR INTRO - 타이틀 화면 엔딩 크레딧인 경우 -> 곧바로 BlackFade에서 In
        if (bgImage || playerImage)
        {
            if (isTitleCredit) introState = IntroState.BgFade; // 타이틀 화면에서 플레이어 이미지 처리를 생략
            else               introState = IntroState.Sync; // 인게임 엔딩 크레딧

            if (bgImage)
            {
                bgImage.gameObject.SetActive(true);
                SetImageAlpha(bgImage, 0f);
                SetImageAlpha(playerImage, 0f);
            }
            else Debug.LogWarning("[Scenario_Credit] bgImage 미할당 - 인트로 암전 없이 크레딧 UI가 켜진다");
            // The camera fade layers stay hidden until UpdateIntro finishes BgFade, so they cannot
            // appear over the intro.
            SetCreditUIActive(false);
            if (playerImage) playerImage.gameObject.SetActive(false);
        }
        
        // 타이틀 화면 엔딩 크레딧인 경우, 이전 재생 중인 BGM 기억 - 종료 시 이어서 재생
        if (isTitleCredit) creditBGMAlreadyPlaying = SoundManager.Instance.currentPlayingBGMEvent; 
        else
        {
            // In-game credits wait up to MaxEnterWait unscaled seconds for the observer's loading
            // screen type to become Died, then continue either way.
            float waited = 0f;
            while (waited < MaxEnterWait)
            {
                PlayerAvatar observer = GameCamera.Instance ? GameCamera.Instance.Observer : null;
                if (observer && observer.loadingScreenType == LoadingManager.LoadingType.Died) break;
                waited += Time.unscaledDeltaTime;
                yield return null;
            }

            if (UIManager.Instance)
            {
                UI_EmptyPanel emptyPanel = UIManager.Instance.GetElement<UI_EmptyPanel>();
                // uiOpened records that this component opened the panel, so EndSequence does not
                // close a panel it did not open.
                if (emptyPanel) { emptyPanel.Open(); uiOpened = true; }
            }
        }

        // 크레딧 스크롤
        startY = creditList.anchoredPosition.y;
        // Measures the distance needed for the bottom edge of the content to travel up to the top
        // edge of the clipping rect.
        if (scrollDistance <= 0f)
        {
            float viewportHeight;
            if (viewport) viewportHeight = viewport.rect.height;
            else
            {
                RectTransform parentRect = creditList.parent as RectTransform;
                viewportHeight = parentRect != null ? parentRect.rect.height : Screen.height;
            }
            // Rebuilding the layout first makes the child sizes current before the bounds are
            // measured.
            LayoutRebuilder.ForceRebuildLayoutImmediate(creditList);
            // .. VerticalLayoutGroup 비활성 상태여도 모든 자식 계산
            float contentHeight = RectTransformUtility.CalculateRelativeRectTransformBounds(creditList).size.y;

            Bounds b = RectTransformUtility.CalculateRelativeRectTransformBounds(creditList);
            float lossyY = creditList.lossyScale.y;
            if (lossyY <= 0) lossyY = 1f;
            // The content bottom in world space is the bounds center moved to world space, minus
            // half the height scaled by the lossy Y scale (treated as 1 when not positive).
            float contentMinWorldY = creditList.TransformPoint(b.center).y - b.extents.y * lossyY;
            RectTransform clipRect = viewport ? viewport : creditList.parent as RectTransform;
            float endWorldY;
            if (clipRect)
            {
                Vector3[] corners = new Vector3[4];
                clipRect.GetWorldCorners(corners); // [1] = 좌상단
                endWorldY = corners[1].y;
            } else endWorldY = contentMinWorldY + (contentHeight + viewportHeight) * lossyY;
            // The world gap divided by the scale gives the local distance; for example, a content
            // bottom at world -500, a viewport top at 300 and a scale of 1 give 800.
            scrollDistance = (endWorldY - contentMinWorldY) / lossyY;
            // A non-positive result, with the content bottom already above the clip top, falls
            // back to content height plus viewport height.
            if (scrollDistance <= 0f) scrollDistance = contentHeight + viewportHeight;
            
            Debug.Log($"[Scenario_Credit] contentHeight={contentHeight:F0}, viewport={viewportHeight:F0}, scrollDistance={scrollDistance:F0} (oldFormula={contentHeight + viewportHeight:F0})");
        }

        if (!isTitleCredit && stopPlayerMovement)
        {
            blockedPlayer = GameCamera.Instance ? GameCamera.Instance.Observer : null;
            // Raises the observer's blockMoveByInput counter by one; OnDestroy lowers it by one.
            if (blockedPlayer) blockedPlayer.NetworkblockMoveByInput = (sbyte)(blockedPlayer.blockMoveByInput + 1);
        }

        // Cutscene Setposition - 첫 위치에서 startDelay 동안 암전 유지
        if (creditCamera && creditPositionList != null && creditPositionList.Length > 0)
        {
            // Segments share the time after the fade start delay. The 0.01 floor keeps
            // eachCreditTime positive even when the delay is not shorter than the total.
            float panTime = Mathf.Max(0.01f, totalCreditTime - creditFadeStartDelay);
            eachCreditTime = panTime / creditPositionList.Length;
            SetupSegment(0);
            // The camera waits at the first segment start behind a fully opaque fade screen.
            SetFadeAlpha(1f);
        }

        // director 객체를 Timeline 시간 수동 제어 모드로 전환
        if (cutsceneDirector)
        {
            // In manual mode the timeline advances only when Update sets its time and calls
            // Evaluate, so it follows fast forward and stays still during the intro.
            cutsceneDirector.timeUpdateMode = DirectorUpdateMode.Manual;
            cutsceneDirector.time = 0;
            cutsceneDirector.Evaluate();
        }

        // Update starts running from here; the rest of this coroutine only handles BGM.
        ready = true;

        yield return new WaitForSeconds(1f);
        // With stopBGM off, the current BGM keeps playing and creditBGM is never started.
        if (!stopBGM) yield break;

        // 재생 중인 BGM이 잡힐 때까지 최대 BgmStopMaxWait 대기 후 정지
        float bgmWaited = 0f;
        while (bgmWaited < BgmStopMaxWait && (SoundManager.Instance == null || SoundManager.Instance.currentPlayingBGMEvent.IsNull))
        {
            bgmWaited += Time.unscaledDeltaTime;
            yield return null;
        }
        // A BGM is stopped only if one was found; after the timeout nothing is stopped.
        if (SoundManager.Instance != null && !SoundManager.Instance.currentPlayingBGMEvent.IsNull) SoundManager.Instance.StopBGM();
        if (creditBGM.IsNull) yield break;

        // 이미지가 움직이기 전까지 BGM 재생 대기
        while (!playerImageMoveStarted && !skipRequested) yield return null;

        // BGM 재생
        if (SoundManager.Instance != null && !skipRequested)
            SoundManager.Instance.PlayBGM(creditBGM);
    }

    /// <summary>
    /// Unscaled seconds the skip input has been held continuously; reset to 0 on release.
    /// </summary>
    private float skipHoldTimer;
    private bool skipRequested;
    /// <summary>
    /// Set on the first frame the list scroll runs; it enables hold-to-skip and shows the skip
    /// guide.
    /// </summary>
    private bool scrollStarted;

    private void Update()
    {
        if (!ready) return;
        // Once a skip is requested, the skip coroutine drives everything and Update stays idle.
        if (skipRequested) return;
        // A completed hold starts the skip fade and ends this frame.
        if (UpdateSkipHold()) return;

        // 인트로는 game time 정지 / 크레딧 본편만 fast forward
        if (introState != IntroState.Done)
        {
            // The intro runs on unscaled real time, without fast forward.
            UpdateIntro(GameTimeManager.UnscaledDeltaTime);
            return;
        }

        // After EndSequence sets ended, the clock and fade keep advancing so UpdateCreditAnimation
        // can finish the fade to black.
        if (ended)
        {
            float dtE = GameTimeManager.UnscaledDeltaTime;
            float stepE = fastForwarding ? dtE * fastForwardMultiplier : dtE;
            currentCreditTime += stepE;
            UpdateCreditAnimation(dtE);
            return;
        }

        // Each toggle input flips fast forward. The step is the real delta scaled by
        // fastForwardMultiplier while it is on; for example, 0.016 × 2 = 0.032.
        if (FastForwardTogglePressed()) fastForwarding = !fastForwarding;

        float realDelta = GameTimeManager.UnscaledDeltaTime;
        float step = fastForwarding ? realDelta * fastForwardMultiplier : realDelta;

        postIntroElapsed += step;

        // 플레이어 카드 이미지 - 크레딧 문구보다 무조건 먼저 바닥 쪽에 고정한 채 대기, playerImageMoveDelay 경과 후 가속이 시작됨
        // 오브젝트(creditList) 이동: playerImageMoveDelay + creditStartDelayAfterPlayerMove 이후 시작
        if (!isTitleCredit)
        {
            // Negative until playerImageMoveDelay has passed; the card stays at its frozen
            // position until then.
            float playerMoveElapsed = postIntroElapsed - playerImageMoveDelay;

            if (playerImageMoveSpeed > 0f)
            {
                if (playerMoveElapsed >= 0f) playerImageMoveStarted = true;

                if (playerImage && playerImage.gameObject.activeSelf)
                {
                    float t2 = Mathf.Max(0f, playerMoveElapsed);
                    float arc;
                    // Constant acceleration up to full speed over playerImageAccelTime, then
                    // constant speed. With speed 100 and accel time 2, the arc is 25 at 1 s, 100
                    // at 2 s and 100 × (3 - 1) = 200 at 3 s, so the curve stays continuous at the
                    // switch.
                    if (playerImageAccelTime > 0f && t2 < playerImageAccelTime) arc = playerImageMoveSpeed * t2 * t2 / (2f * playerImageAccelTime);
                    else if (playerImageAccelTime > 0f) arc = playerImageMoveSpeed * (t2 - playerImageAccelTime * 0.5f);
                    else arc = playerImageMoveSpeed * t2;
                    playerImage.rectTransform.anchoredPosition = playerImageFrozenPos + new Vector2(0f, arc);
                }
            }

            // Until the card has moved for creditStartDelayAfterPlayerMove, the list does not
            // scroll and the credit clock does not advance.
            if (playerMoveElapsed < creditStartDelayAfterPlayerMove) return;
        }
        // Title credits reach this line on the first frame after the intro, which also releases
        // the BGM wait in Start.
        playerImageMoveStarted = true;

        if (!scrollStarted)
        {
            scrollStarted = true;
            ShowSkipGuide();
        }

        scrollElapsed += step;

        // 가속도 커브 - 시작 부분만 가속, 이후 일정한 속도
        float accelT;
        // The clock advances at accelT times the step; for example, with an accel time of 2 and 1
        // s elapsed it runs at half speed, and it runs at full speed from 2 s on.
        if (scrollAccelTime > 0f) accelT = Mathf.Clamp01(scrollElapsed / scrollAccelTime);
        else accelT = 1f;

        currentCreditTime += step * accelT;
        // The camera fade receives the real delta; fast forward reaches it only through the credit
        // clock and the HoldingBlack multiplier.
        UpdateCreditAnimation(GameTimeManager.UnscaledDeltaTime);

        // t is the scroll fraction; with totalCreditTime 60 and a clock of 30, t = 0.5 and the
        // list sits at startY plus half of scrollDistance.
        float t = Mathf.Clamp01(currentCreditTime / totalCreditTime);
        creditList.anchoredPosition = new Vector2(creditList.anchoredPosition.x, startY + scrollDistance * t);

        // With no card speed set, the card moves by the same offset as the list.
        if (playerImageMoveSpeed <= 0f && playerImage && playerImage.gameObject.activeSelf)
            playerImage.rectTransform.anchoredPosition = playerImageFrozenPos + new Vector2(0f, scrollDistance * t); // 스크롤 속도에 맞춰 같이 이동 - 구 방식

        if (cutsceneDirector && cutsceneDirector.duration > 0.0)
        {
            double nextTime = cutsceneDirector.time + step;
            double dur = cutsceneDirector.duration;
            // Past the end, the time wraps or clamps; with a duration of 10 and a next time of
            // 10.5, a loop gives 0.5 and no loop gives 10.
            if (nextTime >= dur) nextTime = loopCutscene ? (nextTime % dur) : dur;
            cutsceneDirector.time = nextTime;
            cutsceneDirector.Evaluate();
        }

        if (t >= 1f)
        {
            endingToBlack = true;
            // 크레딧 UI가 찌꺼기 없이 다 사라진 뒤 endHoldTime 카운트 : FadeOut 중간에 카운트가 타버리면 플래시 이미지 보임
            bool fadeScreenClear = !creditFadeScreen || creditFadeScreen.color.a >= 1f;
            // endSequenceStarted also blocks this path after a skip, so EndSequence runs only
            // once.
            if (!endSequenceStarted && fadeScreenClear && creditEndTimer.Update(step))
            {
                endSequenceStarted = true;
                StartCoroutine(EndSequence());
            }
        }
    }

    // 암전 명암 페이드 애니메이션
    private void UpdateCreditAnimation(float realDelta)
    {
        // Without a camera, segments or a positive segment length, no camera fade runs.
        if (!creditCamera || creditPositionList == null || creditPositionList.Length == 0 || eachCreditTime <= 0f) return;

        // 시작 딜레이가 지나기 전에는 DelayBlack
        float afterDelay = currentCreditTime - creditFadeStartDelay;
        // Before the start delay, the camera is held at the first segment behind full black.
        if (afterDelay < 0f) // 첫 세그먼트 카메라 준비
        {
            if (currentPositionIndex != 0) SetupSegment(0);
            fadeState = FadeState.DelayBlack;
            SetFadeAlpha(1f);
            return;
        }

        if (endingToBlack) // 크레딧 종료 - 암전으로
        {
            UpdateEndingToBlack(realDelta);
            return;
        }

        // The segment follows the credit clock: afterDelay 23 with eachCreditTime 11 gives
        // floor(2.09) = 2, clamped to the last segment.
        int segIdx = Mathf.FloorToInt(afterDelay / eachCreditTime);
        segIdx = Mathf.Clamp(segIdx, 0, creditPositionList.Length - 1);

        float half = creditFadeDuration * 0.5f;
        // Only HoldingBlack is sped up by fast forward: a 3 s hold with a multiplier of 20 ends
        // after 0.15 s of real time.
        float advance = (fadeState == FadeState.HoldingBlack && fastForwarding) ? realDelta * creditFadeSkipMultiplier : realDelta; // Skip HoldingBlack - 카메라 세그먼트 늦지 않으려고
        fadeTimer += advance;

        switch (fadeState)
        {
            // This is reached on the first frame after the delay; this frame only resets the
            // timers, and revealing progresses from the next frame.
            case FadeState.DelayBlack:
                // 딜레이가 끝나면 첫 세그먼트 Reveal 시작
                fadeState = FadeState.Revealing;
                fadeTimer = 0f;
                segRealTime = 0f;
                SetFadeAlpha(1f);
                break;

            case FadeState.Revealing: // 가려지는 명암 서서히 제거 - 완전히 제거될 때 Visible
                // half is creditFadeDuration / 2, for example 0.3 s; alpha drops linearly from 1
                // to 0, and a zero duration switches at once.
                if (half <= 0f || fadeTimer >= half) { fadeState = FadeState.Visible; SetFadeAlpha(0f); }
                else SetFadeAlpha(1f - (fadeTimer / half));
                break;

            case FadeState.Visible:
                SetFadeAlpha(0f);
                // Visible holds until the clock's segment index differs from the current one,
                // which starts covering.
                if (segIdx != currentPositionIndex) { fadeState = FadeState.Covering; fadeTimer = 0f; }
                break;

            case FadeState.Covering: // 명암으로 덮은 뒤 다음 세그먼트로 전환 -> HoldingBlack
                // The camera jumps to the new segment only while the screen is fully covered.
                if (half <= 0f || fadeTimer >= half) { SetupSegment(segIdx); fadeState = FadeState.HoldingBlack; fadeTimer = 0f; SetFadeAlpha(1f); }
                else { SetFadeAlpha(fadeTimer / half); }
                break;

            case FadeState.HoldingBlack: // 명암이 짙게 덮인 상태 유지 (카메라 이동 멈춤)
                SetFadeAlpha(1f);
                // After the hold, revealing starts and segRealTime restarts so the pan begins from
                // the segment start.
                if (fadeTimer >= creditFadeHoldTime) { fadeState = FadeState.Revealing; fadeTimer = 0f; segRealTime = 0f; }
                break;
        }

        // 카메라 pan - 페이드 구간에도 멈추지 않도록 (암전 유지 구간에는 멈춤)
        if (fadeState == FadeState.Revealing || fadeState == FadeState.Visible || fadeState == FadeState.Covering)
            AdvanceCameraPan(realDelta);
    }

    /// <summary>엔딩 암전 - 명암을 완전히 덮는다 (덮는 동안 카메라 이동 유지)</summary>
    private void UpdateEndingToBlack(float realDelta)
    {
        float fadeOutDur = creditFadeDuration * 0.5f;
        // Without a fade screen, alpha counts as 1, so this finishes at once.
        float curAlpha = creditFadeScreen ? creditFadeScreen.color.a : 1f;
        if (fadeOutDur > 0f && curAlpha < 1f)
        {
            // Alpha rises from its current value by realDelta / half each frame (for example, 0.1
            // / 0.3 ≈ 0.33), and the camera keeps panning until alpha reaches 1.
            curAlpha = Mathf.Min(1f, curAlpha + realDelta / fadeOutDur);
            AdvanceCameraPan(realDelta);
        }
        else curAlpha = 1f;
        SetFadeAlpha(curAlpha);
    }

    private void AdvanceCameraPan(float realDelta)
    {
        segRealTime += realDelta;
        CreditPosition seg = (currentPositionIndex >= 0 && currentPositionIndex < creditPositionList.Length)
            ? creditPositionList[currentPositionIndex] : null;
        // segTime is the segment's lerpTime when positive, otherwise eachCreditTime. The pan
        // clamps at the end point, so the camera holds still once segRealTime passes segTime.
        float segTime = (seg != null && seg.lerpTime > 0f) ? seg.lerpTime : eachCreditTime;
        float pan = Mathf.Clamp01(segRealTime / segTime);
        creditCamera.transform.position = Vector3.Lerp(segFromPos, segToPos, pan);
    }

    private void SetupSegment(int index)
    {
        currentPositionIndex = index;
        // The index and pan time update even for an invalid index; the stored from and to
        // positions then stay as they were.
        segRealTime = 0f;
        if (creditPositionList == null || index < 0 || index >= creditPositionList.Length) return;
        CreditPosition seg = creditPositionList[index];
        if (seg == null) return;

        bool fromOk = TryGetCameraPosition(seg.fromPosition, out segFromPos);
        bool toOk = TryGetCameraPosition(seg.toPosition, out segToPos);
        if (!fromOk && toOk) segFromPos = segToPos; // 암전 감춰진 상태에서 카메라 위치 변경이니 옳바르지 않은 설정에서도 정상 처리
        if (!toOk && fromOk) segToPos = segFromPos;

        // If both lookups fail, the camera is left where it is.
        if (fromOk || toOk) creditCamera.transform.position = segFromPos;
    }

    private bool TryGetCameraPosition(string searchID, out Vector3 pos)
    {
        pos = default;
        // Empty IDs and missing props return false, the latter with a warning; a found prop gives
        // its X and Y with Z fixed at CameraZ.
        if (string.IsNullOrEmpty(searchID)) return false;

        SearchablePositionProp prop = SearchablePositionProp.FindByGuid(searchID);
        if (prop == null) { Debug.LogWarning($"[Scenario_Credit] creditPosition searchID '{searchID}' not found"); return false; }

        Vector3 p = prop.transform.position;
        pos = new Vector3(p.x, p.y, CameraZ);
        return true;
    }

    #endregion

    #region Intro / Skip / End

    // 인트로: 플레이어 이미지 위치 동기화 후 배경 페이드 인
    private void UpdateIntro(float delta)
    {
        introTimer += delta;

        switch (introState)
        {
            case IntroState.Sync:
                // Sync re-projects the card onto the Futon prop every frame for introSyncTime.
                SyncPlayerImagePosition();
                if (introTimer >= introSyncTime)
                {
                    introState = IntroState.BgFade;
                    introTimer = 0f;
                    // The frozen position is taken here, after the last sync frame.
                    if (playerImage) playerImageFrozenPos = playerImage.rectTransform.anchoredPosition;
                }
                break;

            case IntroState.BgFade:
                // The background and card fade in together; 0.5 s into a 1 s fade, both are at
                // alpha 0.5.
                float a = introBgFadeTime > 0f ? Mathf.Clamp01(introTimer / introBgFadeTime) : 1f;
                SetImageAlpha(bgImage, a);
                SetImageAlpha(playerImage, a);
                if (a >= 1f)
                {
                    // The fade layers appear only now. The fade screen was set opaque in Start, so
                    // the scene is revealed through the fade cycle.
                    SetCreditUIActive(true);
                    introState = IntroState.Done;
                }
                break;
        }
    }

    private void SyncPlayerImagePosition()
    {
        if (!playerImage || isTitleCredit) return;
        Camera gameCam = GameCamera.Instance ? GameCamera.Instance.Camera : null;
        SearchablePositionProp futon = SearchablePositionProp.FindByGuid("Futon");
        if (!gameCam || !futon) return;
        RectTransform overlayParent = playerImage.rectTransform.parent as RectTransform;
        if (!overlayParent) return;

        if (!playerImage.gameObject.activeSelf) playerImage.gameObject.SetActive(true);

        if (!playerImageRootCanvas) playerImageRootCanvas = playerImage.canvas ? playerImage.canvas.rootCanvas : null;
        // Overlay canvases need a null camera for the screen-to-local conversion; other render
        // modes use the canvas world camera.
        Camera uiCam = playerImageRootCanvas && playerImageRootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? playerImageRootCanvas.worldCamera : null;
        Vector3 screenPoint = gameCam.WorldToScreenPoint(futon.transform.position);
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(overlayParent, screenPoint, uiCam, out Vector2 localPt))
            playerImage.rectTransform.localPosition = localPt;
    }

    private void SetCreditUIActive(bool active)
    {
        if (creditFadeScreen) creditFadeScreen.gameObject.SetActive(active);
        if (creditFadeVignette) creditFadeVignette.gameObject.SetActive(active);
        if (creditRawImage) creditRawImage.gameObject.SetActive(active);
    }

    private static void SetImageAlpha(Image img, float a)
    {
        if (!img) return;
        // Keeps the RGB, clamps alpha to 0..1, and a missing image is ignored.
        Color c = img.color; c.a = Mathf.Clamp01(a);
        img.color = c;
    }

    private void SetFadeAlpha(float a)
    {
        if (!creditFadeScreen) return;
        // The fade screen is always pure black; only its alpha changes.
        creditFadeScreen.color = new Color(0f, 0f, 0f, Mathf.Clamp01(a));
    }

    // 빨리감기 토글: 키보드(아무 키), 마우스(left click), 게임패드(남/동/서/북/Start)
    private bool FastForwardTogglePressed()
    {
        // wasPressedThisFrame fires on a single frame, so holding an input does not keep toggling.
        if (Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame) return true;
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) return true;
        Gamepad gp = Gamepad.current;
        if (gp != null)
        {
            if (gp.buttonSouth.wasPressedThisFrame || gp.buttonEast.wasPressedThisFrame ||
                gp.buttonWest.wasPressedThisFrame || gp.buttonNorth.wasPressedThisFrame ||
                gp.startButton.wasPressedThisFrame) return true;
        }
        return false;
    }

    // Skip 발동을 받을 조건 - 키보드 = ESC, 게임패드 = Start
    private bool SkipHoldHeld()
    {
        // isPressed stays true on every frame the input is held, which lets the hold timer
        // accumulate.
        if (Keyboard.current != null && Keyboard.current.escapeKey.isPressed) return true;
        Gamepad gp = Gamepad.current;
        if (gp != null && gp.startButton.isPressed) return true;
        return false;
    }

    // 누르고 있는 시간 skipHoldTime이 지나면 EndSequence - 짧게 누른 타이밍은 무시
    private bool UpdateSkipHold()
    {
        if (skipHoldTime <= 0f) return false;
        // A skip is accepted only after the list scroll has begun and before any end sequence
        // starts.
        if (endSequenceStarted || !scrollStarted) return false;

        if (SkipHoldHeld())
        {
            skipHoldTimer += GameTimeManager.UnscaledDeltaTime;
            // With skipHoldTime 1.5, the skip fires after 1.5 s held; at 0.75 s the gauge fill is
            // 0.5.
            if (skipHoldTimer >= skipHoldTime)
            {
                SetSkipGaugeVisible(false);
                SkipToEndSequence();
                return true;
            }
        }
        else skipHoldTimer = 0f;

        // The gauge is visible only while the hold timer is above 0.
        SetSkipGaugeVisible(skipHoldTimer > 0f);
        if (skipHoldTimer > 0f && skipHoldFillImage) skipHoldFillImage.fillAmount = Mathf.Clamp01(skipHoldTimer / skipHoldTime);
        return false;
    }

    private void SetSkipGaugeVisible(bool visible)
    {
        if (skipHoldGaugeObject && skipHoldGaugeObject.activeSelf != visible) skipHoldGaugeObject.SetActive(visible);
    }

    private void SkipToEndSequence()
    {
        skipRequested = true;
        // Both flags stop Update and keep the normal end path from starting a second EndSequence.
        endSequenceStarted = true;
        HideSkipGuide();
        StartCoroutine(SkipFadeOutAndEnd());
    }

    private void HideSkipGuide()
    {
        if (skipGuide) skipGuide.gameObject.SetActive(false);
    }

    private void ShowSkipGuide()
    {
        if (!skipGuide) return;
        skipGuide.gameObject.SetActive(true);
        // With no fade-in time, the guide appears fully opaque at once.
        if (skipGuideFadeInTime > 0f) { skipGuide.alpha = 0f; StartCoroutine(FadeInSkipGuide()); }
        else skipGuide.alpha = 1f;
    }

    private IEnumerator FadeInSkipGuide()
    {
        float t = 0f;
        while (t < skipGuideFadeInTime)
        {
            // Stops if the guide is hidden partway through the fade, for example by a skip.
            if (!skipGuide || !skipGuide.gameObject.activeSelf) yield break;
            t += GameTimeManager.UnscaledDeltaTime;
            skipGuide.alpha = Mathf.Clamp01(t / skipGuideFadeInTime);
            yield return null;
        }
        if (skipGuide) skipGuide.alpha = 1f;
    }

    // skipFadeTime 만큼 페이드 아웃 후 EndSequence
    private IEnumerator SkipFadeOutAndEnd()
    {
        CanvasGroup listGroup = null;
        if (creditList)
        {
            listGroup = creditList.GetComponent<CanvasGroup>();
            // A CanvasGroup is added to creditList when missing, so the whole list fades as one.
            if (!listGroup) listGroup = creditList.gameObject.AddComponent<CanvasGroup>();
        }
        // bgImage is re-enabled and faded to opaque as the black backdrop; without it, the fade
        // screen is faded instead.
        if (bgImage) bgImage.gameObject.SetActive(true);

        // Each fade starts from the current alpha, so a skip in any fade state continues from what
        // is on screen.
        float listFrom = listGroup ? listGroup.alpha : 0f;
        float playerFrom = playerImage ? playerImage.color.a : 0f;
        float rawFrom = creditRawImage ? creditRawImage.color.a : 0f;
        float vignetteFrom = creditFadeVignette ? creditFadeVignette.color.a : 0f;
        float bgFrom = bgImage ? bgImage.color.a : 0f;
        float fadeScreenFrom = creditFadeScreen ? creditFadeScreen.color.a : 0f;

        float t = 0f;
        while (t < skipFadeTime)
        {
            t += GameTimeManager.UnscaledDeltaTime;
            float a = Mathf.Clamp01(t / skipFadeTime);

            if (listGroup) listGroup.alpha = Mathf.Lerp(listFrom, 0f, a);
            SetImageAlpha(playerImage, Mathf.Lerp(playerFrom, 0f, a));

            if (creditRawImage)
            {
                Color c = creditRawImage.color; c.a = Mathf.Lerp(rawFrom, 0f, a);
                creditRawImage.color = c;
            }
            SetImageAlpha(creditFadeVignette, Mathf.Lerp(vignetteFrom, 0f, a));
            if (bgImage) SetImageAlpha(bgImage, Mathf.Lerp(bgFrom, 1f, a));
            else if (creditFadeScreen) SetFadeAlpha(Mathf.Lerp(fadeScreenFrom, 1f, a));
            yield return null;
        }

        // 페이드 아웃 완료 후 정리
        if (creditList) creditList.gameObject.SetActive(false);
        if (playerImage) playerImage.gameObject.SetActive(false);
        if (creditRawImage) creditRawImage.gameObject.SetActive(false);      // 검은 화면 위로 뜨면 안 됨
        if (creditFadeVignette) creditFadeVignette.gameObject.SetActive(false);
        if (creditFadeScreen)
        {
            if (bgImage) creditFadeScreen.gameObject.SetActive(false); //이미 검은 화면이라 같은 '검정' 덮는 것은 불필요
            else
            {
                creditFadeScreen.gameObject.SetActive(true); //EndSequence FadeOut이 데려갈 시작점을 검정으로
                SetFadeAlpha(1f);
            }
        }
        if (bgImage) SetImageAlpha(bgImage, 1f);
        // The credit camera stops rendering behind the black screen.
        if (creditCamera) creditCamera.enabled = false; // 검은 화면 뒤 크레딧 카메라 렌더링 중지

        // EndSequence runs inside this coroutine, so the thanks step follows the fade directly.
        yield return EndSequence();
    }

    /// <summary>
    /// Set by either the natural end in Update or a skip, so EndSequence starts once.
    /// </summary>
    private bool endSequenceStarted = false;

    private IEnumerator EndSequence()
    {
        HideSkipGuide();

        // Thanks for playing 텍스트 -> 플레이어 닉네임
        if (!isTitleCredit && thanksObject && thanksLabel)
        {
            // The thanks text runs only for in-game credits with both thanksObject and thanksLabel
            // assigned.
            yield return WaitUnscaled(thanksObjectDelay);

            thanksLabel.text = "";
            if (playerNameLabel) playerNameLabel.text = "";
            if (thanksCanvasGroup) thanksCanvasGroup.alpha = 1f;
            thanksObject.SetActive(true);
            // The thanks line finishes typing before the name starts.
            yield return TypeText(thanksLabel, thanksText.ToString()); // 끝나면 닉네임 등장
            if (playerNameLabel)
            {
                yield return WaitUnscaled(nameRevealDelay);
                PlayerAvatar observer = GameCamera.Instance ? GameCamera.Instance.Observer : null;
                // Types the observer's name, or an empty string when there is no observer.
                yield return TypeText(playerNameLabel, observer ? observer.Name : "");
            }
            yield return WaitUnscaled(thanksHoldTime); // Thanks 읽을 시간 확보 : 바로 페이드아웃 X
        }

        // #1 while fading out - hiding "ThanksFor~."
        if (thanksCanvasGroup)
        {
            // The fade starts from the current alpha and ends at exactly 0.
            float startAlpha = thanksCanvasGroup.alpha;
            float t = 0f;
            while (t < thanksFadeOutTime)
            {
                t += GameTimeManager.UnscaledDeltaTime;
                thanksCanvasGroup.alpha = Mathf.Lerp(startAlpha, 0f, Mathf.Clamp01(t / thanksFadeOutTime));
                yield return null;
            }
            thanksCanvasGroup.alpha = 0f;
        }

        // #2 Restoration of original UI
        if (!isTitleCredit)
        {
            // The ending switch is set and saved before the panel is closed and the session is
            // left.
            SetEndDestinySwitches();
            if (uiOpened) UIManager.Instance.GetElement<UI_EmptyPanel>().Close();

            ended = true;
            LeaveToTitle();
        }
        else
        {
            // FOR TITLE CREDIT - BGM을 멈추고 페이드 아웃 후 이전 BGM을 다시 재생하고 끝낸다
            if (SoundManager.Instance) SoundManager.Instance.StopBGM();

            // After the fade out, the remembered BGM is replayed if there is one, and this object
            // is destroyed.
            ScreenFader.Instance.FadeOut(ScreenFader.ScreenType.None, () =>
            {
                if (!creditBGMAlreadyPlaying.IsNull)
                {
                    SoundManager.Instance.PlayBGM(creditBGMAlreadyPlaying);
                }
                this.creditBGMAlreadyPlaying = new EventReference();
                Destroy(gameObject); // all done
            });
        }
    }

    // 타자기 효과 text animator
    private IEnumerator TypeText(TextMeshProUGUI label, string text)
    {
        // Without a TypewriterCore, the text is set at once and nothing is awaited.
        TypewriterCore typewriter = label.GetComponent<TypewriterCore>();
        if (!typewriter)
        {
            label.text = text;
            yield break;
        }

        // speechBubbleSpeed_언어 키를 우선 참조하도록 - 언어별 타자 속도
        if (KeywordDatabase.TryGetConstValue("speechBubbleSpeed_" + LocalizationManager.Instance.CurrentLanguage, out int speed)) 
             typewriter.SetTypewriterSpeed(speed);
        else typewriter.SetTypewriterSpeed(1f);
        // The speed is the language-specific keyword value when one exists, otherwise 1.
        typewriter.ShowText(text);

        // ShowText 호출 직후 프레임엔 아직 isShowingText가 false일 수 있어 유예 시간을 두어 대기시킨다
        float grace = 0f;
        while (grace < 0.1f) { grace += GameTimeManager.UnscaledDeltaTime; yield return null; }

        while (typewriter.isShowingText) yield return null;
    }

    /// <summary>
    /// Counts GameTimeManager's unscaled delta, so it ignores fast forward; a non-positive delay
    /// does not loop.
    /// </summary>
    private IEnumerator WaitUnscaled(float seconds)
    {
        float t = 0f;
        while (t < seconds)
        {
            t += GameTimeManager.UnscaledDeltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// 마지막(엔딩) 스위치 세트 - 엔딩 이후의 실제 오브젝트/컷신 쪽에서 읽는 변수
    /// </summary>
    private void SetEndDestinySwitches()
    {
        try
        {
            // Only a non-blank name sets the switch and saves; any exception is logged so the end
            // sequence still continues to leave.
            if (!string.IsNullOrWhiteSpace(endDestinySwitchName))
            {
                SwitchManager.SetDestinySwitch(endDestinySwitchName, true);
                SaveManager.Save();
            }
        }
        catch (Exception e) { Debug.LogException(e); }
    }

    // 크레딧 종료 후 네트워크 세션을 닫고 타이틀 화면으로 복귀
    private void LeaveToTitle()
    {
        BratavexNetworkManager network = NetworkManager.singleton as BratavexNetworkManager;
        // If the network manager is not a BratavexNetworkManager, nothing happens and the scene
        // stays.
        if (network == null) return;

        // Time scale is reset to 1 before the session is shut down.
        GameTimeManager.Instance.ResetTimeScaleTo1();
        network.MarkAsShuttingDown();
        network.requestSelfLeave = true;
        // A host stops both server and client; a pure client only disconnects, and both then load
        // the title scene.
        if (NetworkServer.active) network.StopHost();
        else network.StopClient();

        network.GoToTitleScene();
    }

    #endregion
}
