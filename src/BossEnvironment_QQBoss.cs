/*
 * Holds the scene references and timed presentation state for the QQ boss fight, and drives them
 * each frame from Update. Callers start effects through public methods that only set flags, colors
 * or timers. Update then blends the camera background, either as a one-off color switch or as the
 * last-pattern flash loop. It also fades the white-screen canvas group and its red flash, and
 * requests camera shakes. UI orbs made for the white screen are tracked in two lists and destroyed
 * together when a fade-out reaches zero. The victory path ends in DefeatBossUI, which records
 * progress only on a client.
 */
using UnityEngine;
using FMODUnity;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using Mirror;

public partial class BossEnvironment_QQBoss : BossEnvironment
{
    [Header("First Battle Flag")]
    public bool isFirstBattle = true;

    /// <summary>
    /// Singleton
    /// </summary>
    [Header("Singleton")]
    public bool enableSingleton = false;
    /// <summary>
    /// Set only by an instance whose enableSingleton is on, and only while no other instance holds
    /// it; a later enabled instance is ignored rather than replacing it.
    /// </summary>
    public static BossEnvironment_QQBoss Current { get; private set; }
    void Awake()
    {
        if (enableSingleton && Current == null)
        {
            Current = this;
        }
    }
    void OnDestroy()
    {
        // Clears the static reference only if this instance owns it, so destroying an instance
        // that does not own it leaves the current one in place.
        if (Current == this)
        {
            Current = null;
        }
    }





    /// <summary>
    /// Fox Attack Center
    /// </summary>
    [Header("Fox Attack Center")]
    public BoxCollider2D foxAttackCollider;

    /// <summary>
    /// 플레이어 게더링용 포인트
    /// </summary>
    [Header("Appear Ready Point")]
    public Transform appearReadyPoint;

    [Header("QQBoss Dramatic Die")]
    public GameObject dramaticDieLight;
    public QQBossCrystalLion dramaticDieLion;
    public QQBossMouseSlash dramaticDieMouseSlash;
    public QQBossFoxDramaticDieObject dramaticDieFox;
    public GameObject dramaticDieLaserObject;









    public TopdownActorRenderingMetadata qqBossCoreTopdownActor;
    public QQBossSealCircle sealCircle;







    /// <summary>
    /// QQQBoss
    /// </summary>
    [Header("QQQBoss Point")]
    public Transform qqqBossPoint;
    public Transform qqqBossDramaticDieReturnPoint;
    public BossSpawner qqqBossSpawner;

    /// <summary>
    /// Start and end of the blend that Update runs while switchColor is on; baseBGColor is also the
    /// color the last-pattern flashes decay back to.
    /// </summary>
    Color targetBGColor = Color.white;
    Color baseBGColor = Color.white;
    bool switchColor = false;
    /// <summary>
    /// Its Ratio is the blend fraction; ChangeQQQBossBGColor resets it to 0, and Update ends the
    /// switch when the timer reports completion.
    /// </summary>
    public Timer switchColorTimer = new Timer(1f);

    [Header("QQQBoss Last Pattern BG State")]
    public Color lastPatternBGFlashColor = new Color32(200, 200, 200, 255);
    public Timer lastPatternBGFlashTimer = new Timer(1f);
    public Timer lastPatternBGIntervalTimer = new Timer(2f);
    /// <summary>
    /// Flashing advances only while no color switch is active, because Update checks switchColor
    /// first.
    /// </summary>
    bool isLastPatternBGState = false;
    bool lastPatternBGFlashDecaying = false;

    public GameObject crashGroundTextureObject;

    public UI_SpeechBubble_NonPool speechBubblePrefab;
    public RectTransform speechBubbleParent;

    [Header("White Screen")]
    public CanvasGroup fakeWhiteScreen;
    public Image fakeWhiteScreenBase;
    public Image fakeWhiteScreenDuplicateCore;
    public Image fakeWhiteScreenDuplicateCoreDecreaseAlphaVersion;
    public Image fakeWhiteScreen_CrackOpened;
    public enum EWhiteScreenPhase
    {
        None,
        FadeIn,
        FadeOut
    }
    /// <summary>
    /// With phase None the alpha keeps its last value, so a finished fade-in leaves the screen
    /// fully opaque until FadeOut is requested.
    /// </summary>
    EWhiteScreenPhase whiteScreenPhase = EWhiteScreenPhase.None;
    float whiteScreenAlpha = 0f;
    /// <summary>
    /// Alpha change per second; a speed of 2 makes a full fade take half a second.
    /// </summary>
    float whiteScreenFadeSpeed = 1f;
    public Image fakeWhiteScreen_RedFlash;
    /// <summary>
    /// FakeWhiteScreenRedFlash sets this to 0.25 and Update drains it at 0.2 per second, so one
    /// flash fades out in 1.25 seconds.
    /// </summary>
    float whiteScreenRedFlashAlpha = 0f;
    public EventReference redScreenSoundEvent;

    [Header("Normal Speech Bubble")]
    public LocalizedString normalDieNameString = new LocalizedString();
    public LocalizedString[] normalDieSayings = new LocalizedString[0];



    [Header("White Screen Orbs")]
    public UI_QQQBossOrb orbPrefab;
    public RectTransform orbParent;
    /// <summary>
    /// UI orbs copied from the scene's QQQBossOrb list; generatedOrbsBody holds the core-body
    /// copies, and ClearWhiteScreenOrbs empties both lists.
    /// </summary>
    List<UI_QQQBossOrb> generatedOrbs = new List<UI_QQQBossOrb>();
    List<UI_QQQBossOrb> generatedOrbsBody = new List<UI_QQQBossOrb>();




    [Header("Victory CutScene")]
    public GameObject victoryCutSceneObject;
    public GameObject hardVictoryCutSceneObject;
    public GameObject zoneDestroyingEffectDustFxObject;
    bool zoneDestroyingEffect = false;
    public Timer zoneDestroyingCameraShakingTimer = new Timer(0.7f);







    #region Area Info

    #region Power Crystal Points

    [Header("Power Crystal Points")]
    public Transform[] powerCrystalPoints = new Transform[0];
    public Color powerCrystalPointGizmoColor = Color.cyan;
    [Min(0.01f)] public float powerCrystalPointGizmoRadius = 0.2f;
    public bool drawPowerCrystalPointLabels = true;

    #endregion Power Crystal Points



    #region Line

    [Header("Diamond Grid")]
    public Vector2 diamondGridCenterOffset = Vector2.zero;
    [Min(1)] public int diamondGridWidth = 5;
    [Min(1)] public int diamondGridHeight = 5;
    [Min(0.01f)] public float diamondCellSize = 1.5f;
    public Color diamondGridColor = Color.yellow;
    public bool drawDiamondCellCenters = true;

    /// <summary>
    /// World point the diamond grid is laid out around; it follows this object's transform, so
    /// moving the environment moves the grid.
    /// </summary>
    public Vector3 DiamondGridCenter
    {
        get
        {
            return transform.position + (Vector3)diamondGridCenterOffset;
        }
    }

    #endregion Line

    #region Line Area

    [Header("Line Area")]
    public QQBossLineZone[] areaTRBLColliders = new QQBossLineZone[4];

    [Header("Line Area")]
    public QQBossLineZone[] areaTLBRColliders = new QQBossLineZone[4];

    public Color qqqBossEntryBackgroundColor = Color.white;

    #endregion Line Area



    #region Hero Behaviour

    [Header("Hero Spawners")]
    public SocialAvatarSpawer[] heroSpawners = new SocialAvatarSpawer[0];

    #endregion Hero Behaviour
    #endregion Area Info











    void Update()
    {
        if (switchColor)
        {
            // On completion the exact target color is written, so the final color does not depend
            // on the last Ratio reached.
            if (switchColorTimer.Update(Time.deltaTime))
            {
                GameCamera.Instance.Camera.backgroundColor = targetBGColor;
                switchColor = false;
            }
            else
            {
                // Example: blending from black to white at Ratio 0.5 shows mid grey.
                Color color = Color.Lerp(baseBGColor, targetBGColor, switchColorTimer.Ratio);
                GameCamera.Instance.Camera.backgroundColor = color;
            }
        }
        else if (isLastPatternBGState)
        {
            // Each time the interval timer reports completion, the camera jumps to the flash color
            // and the decay restarts from Ratio 0.
            if (lastPatternBGIntervalTimer.Update(Time.deltaTime))
            {
                GameCamera.Instance.Camera.backgroundColor = lastPatternBGFlashColor;
                lastPatternBGFlashTimer.Ratio = 0f;
                lastPatternBGFlashDecaying = true;
            }
            else if (lastPatternBGFlashDecaying)
            {
                if (lastPatternBGFlashTimer.Update(Time.deltaTime))
                {
                    GameCamera.Instance.Camera.backgroundColor = baseBGColor;
                    lastPatternBGFlashDecaying = false;
                }
                else
                {
                    // Blends from the flash color back to baseBGColor over the flash timer's
                    // duration.
                    Color color = Color.Lerp(lastPatternBGFlashColor, baseBGColor, lastPatternBGFlashTimer.Ratio);
                    GameCamera.Instance.Camera.backgroundColor = color;
                }
            }
        }








        if (whiteScreenPhase == EWhiteScreenPhase.FadeIn)
        {
            // Example: a fadeSpeed of 2 at 60 fps adds about 0.033 per frame and reaches 1 after
            // about 30 frames.
            whiteScreenAlpha += Time.deltaTime * whiteScreenFadeSpeed;
            if (whiteScreenAlpha >= 1f)
            {
                whiteScreenAlpha = 1f;
                whiteScreenPhase = EWhiteScreenPhase.None;
            }
        }
        else if (whiteScreenPhase == EWhiteScreenPhase.FadeOut)
        {
            whiteScreenAlpha -= Time.deltaTime * whiteScreenFadeSpeed;
            if (whiteScreenAlpha <= 0f)
            {
                whiteScreenAlpha = 0f;
                whiteScreenPhase = EWhiteScreenPhase.None;

                // Orbs are cleared only once the screen is fully transparent, so they stay visible
                // for the whole fade.
                ClearWhiteScreenOrbs();
            }
        }

        // The alpha still advances when no canvas group is assigned; only this write is skipped.
        if(fakeWhiteScreen)
        {
            fakeWhiteScreen.alpha = whiteScreenAlpha;
        }







        // White Screen Red Flash
        if(fakeWhiteScreen_RedFlash)
        {
            // Drains even when no flash is running; the clamp holds it at 0 instead of letting it
            // go negative.
            whiteScreenRedFlashAlpha -= Time.deltaTime * 0.2f;
            if (whiteScreenRedFlashAlpha <= 0f)
            {
                whiteScreenRedFlashAlpha = 0f;
            }

            fakeWhiteScreen_RedFlash.color = new Color(1f, 0f, 0f, whiteScreenRedFlashAlpha);
        }






        // Zone Destroying Camera Shaking
        if (zoneDestroyingEffect && zoneDestroyingCameraShakingTimer.Update(Time.deltaTime))
        {
            GameCamera.Instance.targetTracker.CreateCameraShaking(GameCamera.Instance.transform.position, EShakeCameraType.Continous, new Vector2(0.1f, 0.1f), 0.3f, 1f);
        }
    }

    /// <summary>
    /// Makes only the base image fully transparent; the other white-screen images keep their state.
    /// </summary>
    public void FakeWhiteScreen_Flatten()
    {
        if(fakeWhiteScreenBase)
        {
            fakeWhiteScreenBase.color = Color.clear;
        }
    }

    public void FakeWhiteScreenDuplicateCore()
    {
        if (fakeWhiteScreenDuplicateCore)
        {
            fakeWhiteScreenDuplicateCore.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Swaps the duplicate core image for its alternate version; CreateNormalSpeechBubbleCoroutine
    /// calls this once, after its first saying, when asked to.
    /// </summary>
    public void FakeWhiteScreenDuplicateCoreDecreaseAlpha()
    {
        if (fakeWhiteScreenDuplicateCore)
        {
            fakeWhiteScreenDuplicateCore.gameObject.SetActive(false);
        }
        if (fakeWhiteScreenDuplicateCoreDecreaseAlphaVersion)
        {
            fakeWhiteScreenDuplicateCoreDecreaseAlphaVersion.gameObject.SetActive(true);
        }
    }




    /// <summary>
    /// Resets the red overlay to alpha 0.25 rather than adding to it, so repeated calls do not
    /// stack. The sound plays at the camera only when an event is assigned.
    /// </summary>
    public void FakeWhiteScreenRedFlash()
    {
        whiteScreenRedFlashAlpha = 0.25f;

        if (!redScreenSoundEvent.IsNull)
        {
            RuntimeManager.PlayOneShot(redScreenSoundEvent, GameCamera.Instance.transform.position);
        }
    }

    public void FakeWhiteScreen_CrackOpened()
    {
        if (fakeWhiteScreenDuplicateCore)
        {
            fakeWhiteScreenDuplicateCore.gameObject.SetActive(false);
        }
        if (fakeWhiteScreen_CrackOpened)
        {
            fakeWhiteScreen_CrackOpened.gameObject.SetActive(true);
        }
    }




    /// <summary>
    /// Only the direction and speed change; the fade carries on from the current alpha, so
    /// reversing mid-fade causes no jump.
    /// </summary>
    public void ChangeWhiteScreenPhase(EWhiteScreenPhase phase, float fadeSpeed)
    {
        whiteScreenPhase = phase;
        whiteScreenFadeSpeed = fadeSpeed;
    }








    /// <summary>
    /// Copies the core body renderer into one UI orb, which stays in generatedOrbsBody until
    /// DestroyUIQQBossBody or ClearWhiteScreenOrbs removes it.
    /// </summary>
    public void CreateUIQQBossBody()
    {
        UI_QQQBossOrb orb = Instantiate(orbPrefab, orbParent);
        orb.transform.localScale = Vector3.one;
        orb.SetOrb(qqBossCoreTopdownActor.bodyRenderer, 3f);
        generatedOrbsBody.Add(orb);
    }

    public void DestroyUIQQBossBody()
    {
        foreach (UI_QQQBossOrb orb in generatedOrbsBody)
        {
            if (orb)
            {
                Destroy(orb.gameObject);
            }
        }
        // Clearing after the loop leaves no stale entries for later calls; destroyed orbs were
        // skipped above.
        generatedOrbsBody.Clear();
    }

    /// <summary>
    /// Stops position syncing on each body orb but leaves the orbs on screen.
    /// </summary>
    public void StopSyncPositionUIQQBossBody()
    {
        foreach (UI_QQQBossOrb orb in generatedOrbsBody)
        {
            orb.SetSyncPosition(false);
        }
    }

    public void CreateWhiteScreenOrb()
    {
        // Returns without creating anything when the prefab or parent is unassigned.
        if(orbPrefab == null || orbParent == null)
        {
            return;
        }

        List<QQQBossOrb> orbs = QQQBossOrb.Orbs;

        // Makes one UI orb per live entry in the static QQQBossOrb list and skips destroyed
        // entries; calling again adds another set rather than replacing the first.
        foreach (var orb in orbs)
        {
            if (orb)
            {
                UI_QQQBossOrb uiOrb = Instantiate(orbPrefab, orbParent);
                uiOrb.transform.localScale = Vector3.one;
                uiOrb.SetOrb(orb.SpriteRenderer, 1f);
                generatedOrbs.Add(uiOrb);
            }
        }
    }

    public void ClearWhiteScreenOrbs()
    {
        foreach (UI_QQQBossOrb orb in generatedOrbs)
        {
            if (orb)
            {
                Destroy(orb.gameObject);
            }
        }
        generatedOrbs.Clear();

        foreach (UI_QQQBossOrb orb in generatedOrbsBody)
        {
            if (orb)
            {
                Destroy(orb.gameObject);
            }
        }
        generatedOrbsBody.Clear();
    }

    /// <summary>
    /// Heroes are spawned on the server only, but the three dramatic-death objects are hidden on
    /// every instance that calls this.
    /// </summary>
    public void SpawnHeroes()
    {
        // Only the server spawns heroes.
        if(NetworkServer.active)
        {
            foreach(SocialAvatarSpawer spawner in heroSpawners)
            {
                if(spawner)
                {
                    spawner.ManualSpawn();
                }
            }
        }

        dramaticDieLion.gameObject.SetActive(false);
        dramaticDieMouseSlash.gameObject.SetActive(false);
        dramaticDieFox.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shows each saying in turn, waiting until its bubble object is destroyed and then one more
    /// second before the next one.
    /// </summary>
    public IEnumerator CreateNormalSpeechBubbleCoroutine(bool duplicateCoreDecreaseAlpha)
    {
        bool decreaseAlpha = false;
        foreach (LocalizedString saying in normalDieSayings)
        {
            var currentSaying = Instantiate(speechBubblePrefab, speechBubbleParent);
            currentSaying.gameObject.SetActive(true);
            currentSaying.Initialize(0f, normalDieNameString.ToString(), saying.ToString(), 3f, true, false);
            // A destroyed Unity object compares as false, so this loop ends when the bubble
            // removes itself.
            while (currentSaying)
            {
                yield return null;
            }
            yield return new WaitForSeconds(1f);

            // The decreaseAlpha flag limits the swap to once, after the first saying; with three
            // sayings, the later two appear with the alternate image already shown.
            if(duplicateCoreDecreaseAlpha && !decreaseAlpha)
            {
                decreaseAlpha = true;
                FakeWhiteScreenDuplicateCoreDecreaseAlpha();
            }
        }
    }

    /// <summary>
    /// Waits 2.5 seconds, then runs the defeat bookkeeping.
    /// </summary>
    public IEnumerator CreateVictoryCutSceneCoroutine()
    {
        yield return new WaitForSeconds(2.5f);

        DefeatBossUI();

    }

    /// <summary>
    /// Only an instance with an active client records the result. It sets the destiny switch, then
    /// advances the observing player's main quest when the observer and its storage exist, and
    /// finally unlocks the achievement.
    /// </summary>
    public void DefeatBossUI()
    {
        // For Client Only
        if (NetworkClient.active)
        {
            SwitchManager.SetDestinySwitch("Chapter6_DefeatBoss", true);

            if (GameCamera.Instance &&
                GameCamera.Instance.Observer)
            {
                PlayerAvatar character = GameCamera.Instance.Observer;
                PlayerLocalDataStorage localDataStorage = character.localDataStorage;

                if (localDataStorage)
                {
                    localDataStorage.UpdateMainQuestProgress();
                }
            }

            // Any exception from the achievement call is caught and discarded, so it cannot reach
            // the caller, such as the victory coroutine.
            try
            {
                AchievementManager.UnlockAchievement("SEAL");
            }
            catch
            {

            }
        }
    }

    /// <summary>
    /// Starts the blend from the camera's current color, so a switch begun mid-blend continues
    /// without a jump; last-pattern flashing pauses while the switch runs.
    /// </summary>
    public void ChangeQQQBossBGColor(Color color)
    {
        switchColor = true;
        baseBGColor = GameCamera.Instance.Camera.backgroundColor;
        targetBGColor = color;
        switchColorTimer.Ratio = 0f;
    }

    public void SetQQQBossLastPatternBGState()
    {
        // If a switch is still running, the color it is heading toward becomes the flash base, so
        // flashes decay to the final switch color.
        baseBGColor = switchColor ? targetBGColor : GameCamera.Instance.Camera.backgroundColor;

        lastPatternBGIntervalTimer.Ratio = 0f;
        lastPatternBGFlashTimer.Ratio = 0f;
        // Decay starts at Ratio 0, so the first frame shows the flash color at once.
        lastPatternBGFlashDecaying = true;
        isLastPatternBGState = true;
    }

    /// <summary>
    /// Stops flashing without restoring any color; the camera keeps whatever color was last
    /// written.
    /// </summary>
    public void ResetQQQBossLastPatternBGState()
    {
        isLastPatternBGState = false;
        lastPatternBGFlashDecaying = false;
    }
}
