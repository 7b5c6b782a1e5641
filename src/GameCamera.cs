/*
 * Holds the scene's main camera and ties it to one observed player avatar. When that avatar
 * reports entering a floor, a coroutine waits for the matching FloorGenerator and then applies
 * that floor's look: boundary slot 0, parallax backgrounds, colours, weather, audio and
 * post-processing. Once the floor finishes generating, the coroutine also starts a path grid scan
 * and sends the first-render callbacks. Each frame the loading screen fades in or out from the
 * connection and observer state. Other code reaches it through the static Instance.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using FMODUnity;

/// <summary>
/// Per-layer background settings that a floor lists in layerDatas; each field is passed to
/// ParallaxScrollLayer.SetBackground.
/// </summary>
[System.Serializable]
public class ScrollLayerData
{
    public Sprite sprite;
    public Vector2 offset;
    public float ratio;
    public bool repeatX;
    public bool repeatY;
}

[RequireComponent(typeof(Camera))]
public class GameCamera : MonoBehaviour
{
    private static GameCamera instance;
    public static GameCamera Instance { get { return instance; } }

    public Volume volume;
    public VolumeProfile defaultVolumeProfile;
    public VolumeProfile sepiaVolumeProfile;

    public TargetTracker targetTracker;
    public BlackScreen blackScreen;
    public RadialDistortion radialDistortion;
    public ReverseRadialDistortion reverseRadialDistortion;
    public Glitch glitch;

    private Coroutine seekingFloorCoroutine;

    [Header("Lighting")]
    public SunAndMoon sunAndMoon;
    public Light2D cameraAmbientLight;

    [Header("Weather")]
    public FogControl fogControl;
    public SnowControl snowControl;
    public RainControl rainControl;
    public FireSparkSpawner fireSparkSpawner;

    public SpriteRenderer atmosphereSprite;

    public float AspectRatio = 1;
    public ParallaxScrollLayer[] layers = new ParallaxScrollLayer[0];
    public PlayerAvatar Observer { get; private set; }
    public FloorGenerator CurrentSeeingFloor { get; private set; }
    public Camera Camera { get; private set; }

    private void Awake()
    {
        // The first GameCamera to wake keeps the slot; later ones still get their Camera but are
        // not reachable through Instance.
        if(instance == null)
        {
            instance = this;
        }

        Camera = GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        // Cleared only by the owning instance, so destroying a second camera does not drop the
        // first.
        if(instance == this)
        {
            instance = null;
        }
    }

    private void Start()
    {
        AspectRatio = Camera.aspect;
    }

    private void Update()
    {
        if (ScreenFader.Instance)
        {
            // Alpha changes with unscaled time, so fades continue while the game is paused. It
            // rises at 5 per second (0 to 1 in 0.2 s) while waiting for an external connection or
            // while the observer's loadingScreenType is not -1, otherwise falls at 1 per second,
            // clamped to 0..1.
            float loadingAlpha = ScreenFader.Instance.loadingScreenImage.alpha;

            if (SteamInvitation.waitForExternalConnect)
            {
                loadingAlpha += Time.unscaledDeltaTime * 5;

                if (loadingAlpha > 1)
                {
                    loadingAlpha = 1;
                }
            }
            else
            {
                if (Observer)
                {
                    if (Observer.loadingScreenType != -1)
                    {
                        loadingAlpha += Time.unscaledDeltaTime * 5;

                        if (loadingAlpha > 1)
                        {
                            loadingAlpha = 1;
                        }
                    }
                    else
                    {
                        loadingAlpha -= Time.unscaledDeltaTime;

                        if (loadingAlpha < 0)
                        {
                            loadingAlpha = 0;
                        }
                    }
                }
                else
                {
                    loadingAlpha -= Time.unscaledDeltaTime;

                    if (loadingAlpha < 0)
                    {
                        loadingAlpha = 0;
                    }
                }
            }
            

            ScreenFader.Instance.loadingScreenImage.alpha = loadingAlpha;
        }
    }

    public void SetCameraAmbientLightColor(Color color)
    {
        cameraAmbientLight.color = color;
    }

    public void SetObserver(PlayerAvatar observer, bool syncPosition = true)
    {
        // Unhooks the previous avatar first so only the current observer drives floor and loading
        // screen updates.
        if (Observer)
        {
            Observer.OnEnteredFloorClientside -= UpdateFloor;
            Observer.OnChangedLoadingScreenClientside -= ChangeLoadingScreen;
        }

        Observer = observer;

        if (Observer)
        {
            Observer.OnEnteredFloorClientside += UpdateFloor;
            Observer.OnChangedLoadingScreenClientside += ChangeLoadingScreen;
            targetTracker.SetTarget(Observer.transform, syncPosition);
        }
    }

    private void ChangeLoadingScreen(int loadingScreenIdx)
    {
        ScreenFader.Instance.SetLoadingScreen(loadingScreenIdx);
    }

    private void UpdateFloor(string floorGuid)
    {
        // Cleared at once so UpdateWeather and other readers see no floor until the new one is
        // found.
        CurrentSeeingFloor = null;

        if (seekingFloorCoroutine != null)
        {
            // Stopping the previous run means only the most recent floor guid is applied, even if
            // the observer changes floor before setup finishes.
            StopCoroutine(seekingFloorCoroutine);
        }

        seekingFloorCoroutine = StartCoroutine(UpdateFloorDataCoroutine(floorGuid));
    }

    private IEnumerator UpdateFloorDataCoroutine(string guid)
    {
        bool control_continue = true;
        FloorGenerator control = null;
        while (true)
        {
            // Rescans all generators each frame until one with the guid appears; there is no
            // timeout, so the coroutine waits for as long as that floor is absent.
            foreach (FloorGenerator data in FloorGenerator.FloorGenerators)
            {
                if (data && data.guid == guid)
                {
                    control = data;
                    break;
                }
            }

            if (control)
            {
                break;
            }

            yield return null;
        }

        CurrentSeeingFloor = control;

        if (CurrentSeeingFloor.cameraBoundary)
        {
            // Floor corners are relative to the floor, so they are shifted by its position to give
            // the world bounds for slot 0.
            targetTracker.SetBoundaryRestriction(0, control.cameraBoundaryDownLeft + (Vector2)control.transform.position, control.cameraBoundaryUpRight + (Vector2)control.transform.position);
        }
        else
        {
            targetTracker.ResetBoundaryRestriction(0);
        }

        // Every layer is first cleared with no sprite, then layer i receives layerDatas[i]; layers
        // past the end of the floor's list stay empty.
        foreach (ParallaxScrollLayer layer in layers)
        {
            layer.SetBackground(Camera, null, Vector2.zero, 0, false, false, control.transform.position);
        }
        for (int i = 0; i < control.layerDatas.Count; i++)
        {
            ScrollLayerData data = control.layerDatas[i];
            layers[i].SetBackground(Camera, data.sprite, data.offset, data.ratio, data.repeatX, data.repeatY, control.transform.position);
        }
        Camera.backgroundColor = control.cameraBackgroundColor;

        if (control.atmosphereSprite)
        {
            atmosphereSprite.sprite = control.atmosphereSprite;
            atmosphereSprite.enabled = true;
        }
        else
        {
            atmosphereSprite.enabled = false;
        }

        sunAndMoon.dayCycle.UseSunLight = control.multiplySunlight;
        sunAndMoon.dayCycle.SetDayLightColor(control.dayLigthColor);

        rainControl.SetActive(control.rain);
        fogControl.SetActive(control.fog, control.fogColor);

        bool fireSpark = control.fireSpark;
        if(CombatManager.Instance.FindHardBattleData(control.currentHardBattleMode) != null)
        {
            // control_continue holds true here, so any floor whose hard battle mode has data gets
            // fire sparks whatever its own fireSpark flag says.
            fireSpark = fireSpark || control_continue;
        }
        fireSparkSpawner.SetActive(fireSpark);

        SoundManager.Instance.PlayBGM(control.bgmSoundEvent);
        SoundManager.Instance.PlayAmbience(control.ambienceSoundEvent);

        RuntimeManager.StudioSystem.setParameterByName("parameter:/Status/roomAmount", control.roomAmount);

        // Script errors caught here are logged, so the rest of the floor setup still runs.
        try
        {
            if (!string.IsNullOrWhiteSpace(control.miniscriptOnFinalizedClientside))
            {
                try
                {
                    StartCoroutine(MiniscriptUtility.RunScriptCoroutine(control.miniscriptOnFinalizedClientside, null));
                }
                catch (System.Exception ex)
                {
                    Debug.LogError(string.Format("Miniscript On Finalized ERROR! : {0}", ex));
                }
            }
        }
        catch(System.Exception ex)
        {
            Debug.LogError(string.Format("Miniscript On Finalized ERROR! : {0}", ex));
        }

        targetTracker.SetGlobalOffset(control.customGlobalCameraOffset);

        // Waits for generation to succeed and then one more frame before reading Size and Center
        // for the grid scan.
        while (!control.GenerateSuccess)
        {
            yield return null;
        }

        yield return null;

        Vector2 size = control.Size;

        try
        {
            Vector2 center = (Vector2)control.transform.position + control.Center;
            // Each extent is the floored size doubled: a size of 10.7 by 6.2 gives 20 by 12.
            int halfSizeX = Mathf.FloorToInt(size.x)*2;
            int halfSizeY = Mathf.FloorToInt(size.y)*2;
            StartCoroutine(PathGrid.Current.ScanAsync(center, halfSizeX, halfSizeY));
        }
        catch(System.Exception)
        {
            Debug.LogError(string.Format("Grid Scan ERROR! : {0} {1}", size.x, size.y));
        }

        // Sepia applies only when the dungeon manager holds generated data for this guid with the
        // sepia flag; every other case uses the default profile.
        if(DungeonManager.Instance && DungeonManager.Instance.generatedFloors.TryGetValue(guid, out FloorData generatedFloorData))
        {
            if (generatedFloorData.cameraEffect_Sepia)
            {
                volume.profile = sepiaVolumeProfile;
            }
            else
            {
                volume.profile = defaultVolumeProfile;
            }
        }
        else
        {
            volume.profile = defaultVolumeProfile;
        }

        // Finalizing the floor, the first-render callback and the weather update run only for an
        // observer with local data storage; snow gets no floor default here.
        if (Observer && Observer.localDataStorage)
        {
            control.SetFloorFinalized();
            Observer.localDataStorage.OnFloorRenderFinalizedVeryFirst(guid);

            DestinuQuestProgressionMarker.UpdateVisibleState(guid);

            if (DungeonManager.Instance)
            {
                UpdateWeather(DungeonManager.Instance.currentWeatherInSession, control.rain, false);
            }
        }

        // WaitForSeconds counts scaled time, so this delay stretches if the game is slowed or
        // paused.
        yield return new WaitForSeconds(1.5f);

        if (Observer && Observer.spawner)
        {
            Observer.spawner.OpenChapterStartTutorial();
            Observer.localDataStorage.OnFloorRenderFinalized(guid);
        }
    }

    public void UpdateWeather(DungeonManager.EWeatherState weatherState, bool defaultRain, bool defaultSnow)
    {
        // Weather is applied only on floors that multiply sunlight; elsewhere rain and snow keep
        // their state. Each effect is on when the session weather matches or the default flag is
        // set; the single | on booleans gives the same result as ||.
        if (CurrentSeeingFloor && CurrentSeeingFloor.multiplySunlight)
        {
            if (rainControl)
            {
                rainControl.SetActive(weatherState == DungeonManager.EWeatherState.Rain | defaultRain);
            }

            if (snowControl)
            {
                snowControl.SetActive(weatherState == DungeonManager.EWeatherState.Snow | defaultSnow);
            }
        }
    }
}
