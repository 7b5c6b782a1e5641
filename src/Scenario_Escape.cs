/*
 * Runs an escape sequence on one floor as a step machine in Update, with coroutines advancing it
 * alongside. Step 0 waits until the floor is viewed and finalized, then StartScenarioCoroutine
 * waits for the start destiny switches. It then shows the canvas, sets the next switch and saves,
 * and starts the shaking, dust and background blend before playing the first talk cutscene. Step 2
 * runs the countdown fade and watches the goal collider. Entering the move place in step 3 starts
 * two coroutines: one walks the player to a target point, the other plays the final speech, sets
 * step 5 and moves the observer to another floor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Febucci.UI;
using Febucci.UI.Core;
using FMOD.Studio;
using FMODUnity;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using STOP_MODE = FMOD.Studio.STOP_MODE;
using Random = UnityEngine.Random;

public class Scenario_Escape : MonoBehaviour
{
    public FloorGenerator floor;
    /// <summary>
    /// The characters spawned by these are destroyed when the observer reaches the goal collider.
    /// </summary>
    public SocialAvatarSpawer[] firstTalkAvatarSpawners = new SocialAvatarSpawer[0];
    /// <summary>
    /// StartScenarioCoroutine waits until every destiny switch listed here is set; an empty array
    /// passes at once.
    /// </summary>
    [Header("Start Switch Name")]
    public string[] startSwitchNames = new[]
    {
        "Chapter6_Final_FoxTalk",
        "Chapter6_Final_MouseTalk",
        "Chapter6_Final_LionTalk"
    };
    public string nextSwitchName = "Chapter6_EscapeTalk";
    public string movePlaceName = "DeepCave_Lake";
    [Header("Tori Last Speech")]
    public float toriLastSpeechCameraMoveWaitTime = 2f;
    public float toriLastSpeechWaitTime = 3f;
    public float placeBreakWaitTime = 3f;
    public float finalMoveWaitTime = 3f;
    /// <summary>
    /// Per-avatar state for the final move. Once finalMoveSwitchName is on, Update shows the bubble
    /// once, counts waitTime down, then requests a single move to the position found by the
    /// targetPos key; the move callback sets isArrived.
    /// </summary>
    [Serializable]
    public class GoalAvatarSpawnerInfo
    {
        public SocialAvatarSpawer spawner;
        public float waitTime;
        public bool speechBubbleActivated;
        public bool isArrived = false;
        public bool moveRequested = false;
        public string targetPos = "";
        public string speechBubbleKey = "";
    }
    public GoalAvatarSpawnerInfo[] goalAvatarSpawnerInfos = new GoalAvatarSpawnerInfo[0];
    
    [Header("BG Color")]
    public Color targetBGColor = Color.white;
    private Color baseBGColor = Color.white;
    /// <summary>
    /// Its Ratio is the lerp factor for blending baseBGColor into targetBGColor; when it completes,
    /// the target color is applied exactly.
    /// </summary>
    public Timer switchColorTimer = new Timer(1f);
    [Header("Countdown")]
    public string countdownStartSwitchName = "FoundLight";
    /// <summary>
    /// Divides the elapsed countdown to give the 0..1 ratio fed to alphaCurve and the zone
    /// destroying curves, so it must be positive.
    /// </summary>
    public float countdownTime = 60f;
    public float countdownDefaultScale = 4f;
    public float countdownTargetScale = 2f;
    public AnimationCurve alphaCurve = new AnimationCurve();
    /// <summary>
    /// The two-key curves are sampled with the countdown ratio. At half the countdown the default
    /// shake curve gives 0.045, and the dust interval curve gives 0.85 seconds.
    /// </summary>
    public AnimationCurve zoneDestroyingCameraShakingPowerCurve = new AnimationCurve(new Keyframe(0f, 0.03f), new Keyframe(1f, 0.06f));
    public AnimationCurve zoneDestroyingTimerCurve = new AnimationCurve(new Keyframe(0f, 1.5f), new Keyframe(1f, 0.2f));
    /// <summary>
    /// Sampled with the seconds spent in step 5 rather than a ratio, so its keys are in seconds.
    /// </summary>
    public AnimationCurve zoneDestroyingTileFxCreateIntervalCurve = new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(1f, 0.1f));
    /// <summary>
    /// 0 waits for the floor, 1 lasts one frame, 2 is the countdown, 3 follows the goal, 4 covers
    /// the walk and speech, and 5 is set by TorisLastSpeechCoroutine for the collapse.
    /// </summary>
    private int scenarioStep = 0;
    
    [Header("First Talk CutScene")]
    public CutScenePlayer firstTalkCutScenePlayer;
    public GameObject nextZoneObject;
    [Header("MovePlace")]
    public Collider2D movePlaceCollider;
    public Transform movePlaceTargetPosition;
    public EventReference movePlaceBreakSoundEvent;
    [Header("Final Go")]
    public string finalMoveSwitchName = "QTemple_Final_Go";
    /// <summary>
    /// Set by TorisLastSpeechCoroutine after finalMoveWaitTime; MovePlayerCoroutine keeps avatar
    /// input blocked until then.
    /// </summary>
    private bool activatedMovePlace = false;
    
    
    public EventReference toriLastSpeechBGM;
    
    [Header("Goal Collider")]
    public CutScenePlayer goalCutScenePlayer;
    public Collider2D goalCollider;

    private bool switchColor = false;
    public Canvas baseCanvas;

    public EventReference countdownStartBGM; 
    float countdownTimer = 0f;
    public CanvasGroup countdownCanvas;

    [Header("Countdown Finish")]
    public CanvasGroup countdownFinishCanvas;
    private float countdownFinishTimer;
    private bool isCountdownFinished = false;

    [Header("Zone Destroying Effect")]
    public GameObject zoneDestroyingEffectDustFxObject;
    public GameObject[] zoneDestroyingTileFxObjects;
    private float zoneDestroyingEffectDustFxTimer;
    private bool zoneDestroyingEffect = false;
    /// <summary>
    /// Created in StartScenarioCoroutine in the same step that turns zoneDestroyingEffect on, which
    /// is what lets Update use it without a null check.
    /// </summary>
    private ShakeCamera zoneDestroyingCameraShaking;
    private float zoneDestroyingTileTimer;
    private float zoneDestroyingTileFxCreateIntervalTimer;

    /// <summary>
    /// The shake is created with a 99999-second duration, so it is deactivated explicitly when this
    /// object goes away.
    /// </summary>
    private void OnDestroy()
    {
        if (zoneDestroyingCameraShaking)
        {
            zoneDestroyingCameraShaking.Deactivate();
            zoneDestroyingCameraShaking = null;
        }
    }

    private void Update()
    {
        // All three gates must hold on the same frame: a floor is assigned, the camera is looking
        // at it, and it has finished generating.
        if (scenarioStep == 0)
        {
            if (!floor) return;
            if (!GameCamera.Instance || floor != GameCamera.Instance.CurrentSeeingFloor) return;
            if (!floor.IsFloorFinalized) return;

            // Advancing the step before starting the coroutine makes sure it starts only once.
            scenarioStep = 1;
            StartCoroutine(StartScenarioCoroutine());
        }
        else if (scenarioStep == 1)
        {
            // Step 1 lasts a single frame. It sets the FoundLight destiny switch and moves
            // straight to 2, so the countdown starts on the next frame whether or not
            // StartScenarioCoroutine has finished.
            scenarioStep = 2;

            SwitchManager.SetDestinySwitch("Chapter6_FoundLight", true);

            float alpha = Mathf.MoveTowards(countdownCanvas.alpha, 0.15f, Time.deltaTime);
            countdownCanvas.alpha = alpha;
        }
        else if (scenarioStep == 2)
        {
            if (!isCountdownFinished)
            {
                // The timer is clamped at countdownTime, so progress holds at 1 and the curves
                // keep their end values; reaching the limit triggers nothing else.
                countdownTimer += Time.deltaTime;

                float countdownProgress = countdownTimer / countdownTime;

                countdownCanvas.alpha = alphaCurve.Evaluate(countdownProgress);

                if (countdownTimer >= countdownTime)
                {
                    countdownTimer = countdownTime;
                }
            }
            else if(isCountdownFinished)
            {
                // Fades the finish canvas from 0 to 0.75 over one second; the progress is clamped
                // at 1.
                countdownFinishTimer += Time.deltaTime;
                float finishProgress = countdownFinishTimer / 1f;
                if(finishProgress >= 1f)
                {
                    finishProgress = 1f;
                }
                countdownFinishCanvas.alpha = Mathf.Lerp(0f, 0.75f, finishProgress);
            }
            
            // The goal check runs whichever countdown branch was taken.
            if (goalCollider.OverlapPoint(GameCamera.Instance.Observer.transform.position))
            {
                scenarioStep = 3;
                
                goalCutScenePlayer.PlayCutScene();

                foreach (var spawner in firstTalkAvatarSpawners)
                {
                    spawner.DestroySpawned();
                }

                foreach (var goalAvatarSpawnerInfo in goalAvatarSpawnerInfos)
                {
                    goalAvatarSpawnerInfo.spawner.ManualSpawn();
                    // Each goal avatar is spawned on demand here, and its talk count is lowered by
                    // one through the networked setter.
                    goalAvatarSpawnerInfo.spawner.SpawnedCharacter.NetworkcanTalkCount = (sbyte)(goalAvatarSpawnerInfo.spawner.SpawnedCharacter.canTalkCount - 1);
                }
            }
        }
        else if (scenarioStep == 3)
        {
            // Eases both canvases at up to one alpha unit per second: the countdown toward 0.24
            // and the finish canvas toward 0.
            float alpha = Mathf.MoveTowards(countdownCanvas.alpha, 0.24f, Time.deltaTime);
            countdownCanvas.alpha = alpha;

            float alphaFinish = Mathf.MoveTowards(countdownFinishCanvas.alpha, 0f, Time.deltaTime);
            countdownFinishCanvas.alpha = alphaFinish;
            
            // With no movePlaceCollider assigned, step 3 never advances.
            if (movePlaceCollider && movePlaceCollider.OverlapPoint(GameCamera.Instance.Observer.transform.position))
            {
                scenarioStep = 4;
                
                // Both coroutines run together. The speech one sets step 5 and then
                // activatedMovePlace, which the move one waits on before releasing input.
                StartCoroutine(TorisLastSpeechCoroutine());
                StartCoroutine(MovePlayerCoroutine());
            }
        }
        else if (scenarioStep == 4)
        {
            
        }
        else if (scenarioStep == 5)
        {
            // The countdown canvas fades out at 1 per second while the finish canvas fades in at
            // 0.2 per second, taking 5 seconds to go from 0 to full.
            float alpha = Mathf.MoveTowards(countdownCanvas.alpha, 0f, Time.deltaTime);
            countdownCanvas.alpha = alpha;

            float alphaFinish = Mathf.MoveTowards(countdownFinishCanvas.alpha, 1f, Time.deltaTime * 0.2f);
            countdownFinishCanvas.alpha = alphaFinish;
        }

        if (zoneDestroyingEffect)
        {
            // From step 3 on, the ratio is pinned at 1 so the shake and dust stay at their curve
            // end values.
            float countDownTimerRatio = countdownTimer / countdownTime;
            if(scenarioStep >= 3)
            {
                countDownTimerRatio = 1;
            }
            float zoneDestroyingCameraShakingPower = zoneDestroyingCameraShakingPowerCurve.Evaluate(countDownTimerRatio);
            float zoneDestroyingTimerPower = zoneDestroyingTimerCurve.Evaluate(countDownTimerRatio);

            // Step 5 overrides the curves with a fixed 0.1 shake power and a 0.1-second dust
            // interval, and adds falling tiles.
            if(scenarioStep == 5)
            {
                zoneDestroyingCameraShakingPower = 0.1f;
                zoneDestroyingTimerPower = 0.1f;

                zoneDestroyingTileTimer += Time.deltaTime;

                zoneDestroyingTileFxCreateIntervalTimer -= Time.deltaTime;
                if(zoneDestroyingTileFxCreateIntervalTimer <= 0f)
                {
                    // With the default curve, bursts start 0.5 seconds apart and tighten to 0.1
                    // seconds after one second in step 5.
                    zoneDestroyingTileFxCreateIntervalTimer = zoneDestroyingTileFxCreateIntervalCurve.Evaluate(zoneDestroyingTileTimer);
                    for(var i = 0; i < 2; ++i)
                    {
                        // Each burst spawns two random tiles 10 units above the camera, within 10
                        // units sideways and 10 units ahead on z, each with a random gravity
                        // multiplier from 0.5 to 2.
                        Vector3 targetPosition = GameCamera.Instance.transform.position + new Vector3(Random.Range(-10f, 10f), 10f, 10f);
                        GameObject fxObject = Instantiate(zoneDestroyingTileFxObjects[UnityEngine.Random.Range(0, zoneDestroyingTileFxObjects.Length)], targetPosition, Quaternion.identity);
                        fxObject.GetComponent<QTemple_Final_BrokenTile>().gravityMultiplier = UnityEngine.Random.Range(0.5f, 2f);
                        fxObject.SetActive(true);
                    }
                }
            }

            // The shake is re-centred on the camera every frame so it follows the view.
            zoneDestroyingCameraShaking.Power = zoneDestroyingCameraShakingPower;
            zoneDestroyingCameraShaking.transform.position = GameCamera.Instance.transform.position;
            
            
            // Resets to the interval for the current ratio, so a puff appears every 1.5 seconds at
            // the start of the countdown and every 0.2 seconds at its end, within 10 units of the
            // camera.
            zoneDestroyingEffectDustFxTimer -= Time.deltaTime;
            if (zoneDestroyingEffectDustFxTimer <= 0f)
            {
                zoneDestroyingEffectDustFxTimer = zoneDestroyingTimerPower;
                Vector2 randomPos = GameCamera.Instance.transform.position + (Vector3)Random.insideUnitCircle * 10f;
                Instantiate(zoneDestroyingEffectDustFxObject, randomPos, Quaternion.identity).SetActive(true);
            }
        }

        // Started by StartScenarioCoroutine; the blend stops when the timer completes.
        if (switchColor)
        {
            if (switchColorTimer.Update(Time.deltaTime))
            {
                GameCamera.Instance.Camera.backgroundColor = targetBGColor;
                switchColor = false;
            }
            else
            {
                Color targetColor = Color.Lerp(baseBGColor, targetBGColor, switchColorTimer.Ratio);
                GameCamera.Instance.Camera.backgroundColor = targetColor;
            }
        }

        {
            // Runs every frame once the switch is on, whatever the step, and each avatar
            // progresses on its own.
            if (SwitchManager.GetSwitch(finalMoveSwitchName))
            {
                foreach (var info in goalAvatarSpawnerInfos)
                {
                    if (!info.speechBubbleActivated && !string.IsNullOrEmpty(info.speechBubbleKey))
                    {
                        info.spawner.SpawnedCharacter.CreateSpeechBubble(info.speechBubbleKey, time: 3);
                        info.speechBubbleActivated = true;
                    }
                    
                    // waitTime is used up in place, so the delay applies only once; the avatar is
                    // skipped until it reaches zero.
                    if(info.waitTime > 0f)
                    {
                        info.waitTime -= Time.deltaTime;
                        if (info.waitTime > 0f)
                        {
                            continue;
                        }
                    }
                    
                    if (info.isArrived) continue;

                    // moveRequested keeps the move from being reissued each frame; a failed
                    // position lookup is simply retried on the next frame.
                    if (!info.moveRequested)
                    {
                        var pos = SearchablePositionProp.FindByGuid(info.targetPos);
                        if (pos)
                        {
                            info.moveRequested = true;
                            info.spawner.SpawnedCharacter.CustomCommand_MoveToPosition(pos.transform.position,
                                false,
                                () => info.isArrived = true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Parks the camera on a marker at the player's current spot and stops the BGM before the
    /// target check. It then blocks input and steers the observer to movePlaceTargetPosition, and
    /// keeps input blocked until activatedMovePlace is set.
    /// </summary>
    private IEnumerator MovePlayerCoroutine()
    {
        SoundManager.Instance.StopBGM();
        
        GameObject go = new GameObject("PlayerLastPos");
        go.transform.position = GameCamera.Instance.Observer.transform.position;
        go.transform.parent = transform;
        
        GameCamera.Instance.targetTracker.SetTempTarget(go.transform);
        GameCamera.Instance.targetTracker.SetTempTargetCameraMoveSpeedMultiplier(0.25f);

        var observer = GameCamera.Instance.Observer;
        
        if (!movePlaceTargetPosition)
            yield break;
        
        observer.Stop();
        PlayerInputController.Instance.BlockAvatarInput = true;
        
        // Stops running and the running countdown before the scripted walk.
        if (observer.TryGetComponent(out PlayerLocalDataStorage localDataStorage))
        {
            localDataStorage.StopRun(true);
            localDataStorage.StopRunningCountdown();
        }

        while(true)
        {
            // Finishes within 0.25 units of the target. Until then it moves along the direction
            // each frame and places the aim object 3 units ahead of the player.
            Vector3 dir = movePlaceTargetPosition.position - observer.transform.position;
            if(dir.magnitude < 0.25f)
            {
                if(localDataStorage)
                {
                    localDataStorage.Stop();
                }
                
                break;
            }
            else
            {
                if (localDataStorage)
                {
                    localDataStorage.Move(dir);
                    localDataStorage.Avatar.NetworkaimObject.transform.position = observer.transform.position + dir.normalized * 3f;
                }
                
                yield return null;
            }
        }

        yield return new WaitWhile(() => activatedMovePlace == false);
        
        PlayerInputController.Instance.BlockAvatarInput = false;
    }

    /// <summary>
    /// Timed sequence. With the defaults, the camera moves to the sacrifice view after 2 seconds,
    /// the gone switch is set 3 seconds later, the collapse (step 5) starts 3 seconds after that,
    /// and the floor move begins 3 seconds later.
    /// </summary>
    private IEnumerator TorisLastSpeechCoroutine()
    {
        yield return new WaitForSeconds(toriLastSpeechCameraMoveWaitTime);
    
        var cam = SearchablePositionProp.FindByGuid("ToriSacrificeCam");
        SwitchManager.SetSwitch("QTemple_Final_ToriShow", true);
        
        // Resetting first replaces the player marker set by MovePlayerCoroutine before targeting
        // the sacrifice camera.
        GameCamera.Instance.targetTracker.ResetTempTarget();
        GameCamera.Instance.targetTracker.SetTempTarget(cam.transform, Vector3.zero);
        GameCamera.Instance.targetTracker.SetTempTargetCameraMoveSpeedMultiplier(0.25f);
        
        SoundManager.Instance.PlayBGM(toriLastSpeechBGM);
        
        yield return new WaitForSeconds(toriLastSpeechWaitTime);
        SwitchManager.SetSwitch("QTemple_Final_ToriGone", true);
        
        yield return new WaitForSeconds(placeBreakWaitTime);
    
        if(!movePlaceBreakSoundEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(movePlaceBreakSoundEvent, GameCamera.Instance.transform.position);
        }
		
        scenarioStep = 5;

        yield return new WaitForSeconds(finalMoveWaitTime);
        
        // Releases MovePlayerCoroutine's wait, which unblocks avatar input.
        activatedMovePlace = true;
        SoundManager.Instance.StopBGM();
        
        ScreenFader myFader = ScreenFader.Instance;
        // The fade waits 3 seconds before starting; its callback moves the observer to the floor
        // named movePlaceName at its FLOORSTARTING point.
        myFader.FadeOut(ScreenFader.ScreenType.None, () =>
                                                     {
                                                         FloorData find = DungeonManager.Instance.FindFloorByName(movePlaceName);
                                                         DungeonManager.Instance.MoveFloor(GameCamera.Instance.Observer,
                                                                                           find.guid,
                                                                                           "FLOORSTARTING");
                                                     }, true, waitTimebeforeFadeOut: 3);
    }

    private IEnumerator StartScenarioCoroutine()
    {
        // A saved count above zero applies the target background color at once, skipping the
        // blend's start color.
        if (SaveManager.Current.GetInt("BossCleared_Boss_QQQ") > 0)
        {
            GameCamera.Instance.Camera.backgroundColor = targetBGColor;
        }

        // Polls once per frame until every start switch is set on the same check.
        while (true)
        {
            bool checkSuccess = true;
            foreach (var startSwitchName in startSwitchNames)
            {
                if (!SwitchManager.GetDestinySwitch(startSwitchName))
                {
                    checkSuccess = false;
                }
            }

            if (checkSuccess) break;
            
            yield return null;
        }
        
        baseCanvas.gameObject.SetActive(true);
        baseCanvas.worldCamera = GameCamera.Instance.Camera;
        
        yield return new WaitForSeconds(1f);
        
        // Saving right after setting the switch stores the escape talk progress.
        SwitchManager.SetDestinySwitch(nextSwitchName, true);
        SaveManager.Save();
        nextZoneObject.SetActive(false);
        zoneDestroyingEffect = true;
        // The 0.03 power set here is only a starting value; Update overwrites it every frame.
        zoneDestroyingCameraShaking = GameCamera.Instance.targetTracker.CreateCameraShaking(GameCamera.Instance.transform.position,
                                                                                            EShakeCameraType.Continous,
                                                                                            new Vector2(0.03f, 0.03f),
                                                                                            99999f);
        switchColor = true;
        // The current color is captured and the timer reset so that the blend starts from whatever
        // the camera shows now.
        baseBGColor = GameCamera.Instance.Camera.backgroundColor;
        switchColorTimer.SetTimer(0f);
        
        yield return new WaitForSeconds(2f);
        
        while (UIManager.Instance.CurrentControlStack != null) yield return null;
        
        // Waits 2 seconds and until no UI control stack is open, then plays the talk cutscene and
        // starts the countdown BGM once it ends.
        firstTalkCutScenePlayer.PlayCutScene();
        while(firstTalkCutScenePlayer.IsPlaying) yield return null;

        SoundManager.Instance.PlayBGM(countdownStartBGM);
    }
}
