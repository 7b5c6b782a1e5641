/*
 * Polls switches and a dungeon environment counter each frame to drive a staged clear scene. Each
 * rise of QBossAdv_HPDownCounter frees one cocoon, swapping it for its hero. Each pulse of
 * switchKey raises a target phase, and the current phase follows it one step per frame. Phase 1
 * runs the timed light-on coroutine; phase 2 plays the rescue, swaps the tree animators, hides the
 * heroes and starts fading the 2D lights. The inactive switch hides all cocoons and disables this
 * object, and the reset switch restores the start state through ResetEvent.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using FMODUnity;

public class C5_QBossAdvClearEvent : MonoBehaviour
{
    public const string switchKey = "C5_QBossAdv_ClearEvent_Step";
    public const string switchKey_Inactive = "C5_QBossAdv_ClearEvent_Inactive";

    [Header("Heros")]
    public List<TopdownActorRenderingMetadata> cocoonObjects = new List<TopdownActorRenderingMetadata>();
    public List<TopdownActorRenderingMetadata> heroObjects = new List<TopdownActorRenderingMetadata>();
    public List<GameObject> foxLightObjects = new List<GameObject>();
    public List<GameObject> lionLightObjects = new List<GameObject>();
    public List<GameObject> mouseLightObjects = new List<GameObject>();
    public List<Light2D> light2Ds = new List<Light2D>();
    public List<SimpleAnimator2D> lightTreeAnimators = new List<SimpleAnimator2D>();
    public List<SimpleAnimator2D> lightTreeDisappearingAnimators = new List<SimpleAnimator2D>();
    /// <summary>
    /// Overwritten in Awake from the first light, so light2Ds must hold at least one entry.
    /// </summary>
    float defaultLightIntensity = 0.3f;

    /// <summary>
    /// Both timers throttle switch polling; the checks inside run only on frames where their timer
    /// reports elapsed.
    /// </summary>
    public Timer switchCheckTimer = new Timer(0.1f);
    public Timer switchCheckTimer_Inactive = new Timer(0.1f);

    public GameObject cocoonDestroyFxPrefab;

    [Header("Light Settings")]
    public List<ParticleSystem> lightParticles = new List<ParticleSystem>();
    public float lightDisappearSpeed = 1;

    [Header("Light")]
    public StudioEventEmitter lightOnSound;
    public StudioEventEmitter heroLightOnSound;
    public GameObject heroRescueFxPrefab;
    public StudioEventEmitter heroRescueSound;

    Coroutine lightOnCoroutine = null;
    bool isLightDisappearing = false;
    /// <summary>
    /// targetEventPhase counts consumed switchKey pulses. currentEventPhase trails it by at most
    /// one step per frame, so two pulses still run phase 1 and phase 2 on consecutive frames.
    /// </summary>
    int targetEventPhase = 0;
    int currentEventPhase = 0;
    /// <summary>
    /// Number of cocoons already freed; it catches up to the environment value one step per frame.
    /// </summary>
    int hpDownCounter = 0;

    private void Awake()
    {
        defaultLightIntensity = light2Ds[0].intensity;
    }

    public void Update()
    {
        // The inactive switch is cleared after reading, so it acts once. Disabling this object
        // also halts Update and any running coroutine on it.
        if (switchCheckTimer_Inactive.Update(Time.deltaTime))
        {
            if(SwitchManager.GetSwitch(switchKey_Inactive))
            {
                SwitchManager.SetSwitch(switchKey_Inactive, false);
                foreach (TopdownActorRenderingMetadata cocoon in cocoonObjects)
                {
                    cocoon.gameObject.SetActive(false);
                }

                gameObject.SetActive(false);
                return;
            }
        }

        // The reset switch is read every frame, not on a timer. Clearing it after ResetEvent makes
        // the reset one-shot, and the return skips this frame's progress work.
        if (SwitchManager.GetSwitch("C5_QBossAdv_ClearEvent_Step_Reset"))
        {
            ResetEvent();
            SwitchManager.SetSwitch("C5_QBossAdv_ClearEvent_Step_Reset", false);
            return;
        }

        // The counter defaults to 0. Example: if it jumps from 0 to 2, cocoon 0 opens this frame
        // and cocoon 1 the next. Values above 3 still raise hpDownCounter but match no case.
        int hpDownValue = DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("QBossAdv_HPDownCounter", 0);
        if(hpDownCounter < hpDownValue)
        {
            hpDownCounter++;

            switch(hpDownCounter)
            {
                case 1:
                    cocoonObjects[0].gameObject.SetActive(false);
                    heroObjects[0].gameObject.SetActive(true);
                    CreateCocoonDestroyFx(cocoonObjects[0].transform.position + Vector3.up * 0.001f, cocoonObjects[0].CenterYPos);
                    break;
                case 2:
                    cocoonObjects[1].gameObject.SetActive(false);
                    heroObjects[1].gameObject.SetActive(true);
                    CreateCocoonDestroyFx(cocoonObjects[1].transform.position + Vector3.up * 0.001f, cocoonObjects[1].CenterYPos);
                    break;
                case 3:
                    cocoonObjects[2].gameObject.SetActive(false);
                    heroObjects[2].gameObject.SetActive(true);
                    CreateCocoonDestroyFx(cocoonObjects[2].transform.position + Vector3.up * 0.001f, cocoonObjects[2].CenterYPos);
                    break;
            }
        }

        if(switchCheckTimer.Update(Time.deltaTime))
        {
            // Clearing the switch after reading turns each set into a single pulse that raises the
            // target phase by one.
            if (SwitchManager.GetSwitch(switchKey))
            {
                SwitchManager.SetSwitch(switchKey, false);
                targetEventPhase++;
            }
        }

        if(currentEventPhase < targetEventPhase)
        {
            currentEventPhase++;

            switch(currentEventPhase)
            {
                case 1:
                    // The handle is kept so ResetEvent can stop the sequence midway.
                    lightOnCoroutine = StartCoroutine(LightOnCoroutine());
                    break;
                case 2:
                    if (heroRescueSound)
                    {
                        heroRescueSound.Play();
                    }
                    foreach (SimpleAnimator2D animator in lightTreeAnimators)
                    {
                        animator.enabled = false;
                    }
                    foreach (SimpleAnimator2D animator in lightTreeDisappearingAnimators)
                    {
                        animator.enabled = true;
                    }
                    foreach (TopdownActorRenderingMetadata cocoon in cocoonObjects)
                    {
                        // Rescue effects spawn at each cocoon's center, including cocoons already
                        // hidden, while every hero is hidden below.
                        CreateRescueHeroesFx(cocoon.Position_Center);
                    }
                    foreach (TopdownActorRenderingMetadata hero in heroObjects)
                    {
                        hero.gameObject.SetActive(false);
                    }
                    // Starts the per-frame fade at the end of Update; only ResetEvent clears it.
                    isLightDisappearing = true;

                    // The light reset, flash and camera shake all sit behind the GameCamera check;
                    // UIManager is used without a check of its own.
                    if(GameCamera.Instance)
                    {
                        GameCamera.Instance.sunAndMoon.dayCycle.ResetCustomLightColor();
                        UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(1, 1, 1, 0.25f), 0.5f, EFlashScreenTImeType.SCALED);
                        GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Continous, new Vector2(0.2f, 0), 1.0f, 1.0f).SetSmoothEnd(1.0f);
                    }
                    break;
                // Phases above 2 do nothing, though currentEventPhase still advances.
                default:
                    break;
            }
        }

        if (isLightDisappearing)
        {
            foreach(Light2D lightObj in light2Ds)
            {
                // Each light loses lightDisappearSpeed intensity per second, clamped at 0. At
                // speed 1, a light at 0.3 reaches 0 after 0.3 seconds.
                float newIntensity = lightObj.intensity - (Time.deltaTime * lightDisappearSpeed);
                lightObj.intensity = Mathf.Max(0, newIntensity);
            }
        }
    }

    void CreateCocoonDestroyFx(Vector3 position, float yPos)
    {
        // With no prefab, no effect spawns; otherwise the pooled effect's body height is set from
        // yPos.
        if (cocoonDestroyFxPrefab)
        {
            var fx = SpriteFx.Pool.Spawn(cocoonDestroyFxPrefab, position, null);
            fx.SetBodyYPos(yPos);
        }
    }

    void CreateRescueHeroesFx(Vector3 position)
    {
        if (heroRescueFxPrefab)
        {
            SpriteFx.Pool.Spawn(heroRescueFxPrefab, position, null);
        }
    }

    /// <summary>
    /// Timeline from start: white custom light at 0 s, sound and particles at 0.5 s, fox lights at
    /// 3.0 s, mouse lights at 3.35 s, and lion lights at 3.7 s. The final 3 s wait ends the
    /// coroutine at 6.7 s with nothing after it.
    /// </summary>
    IEnumerator LightOnCoroutine()
    {
        if (GameCamera.Instance)
        {
            GameCamera.Instance.sunAndMoon.dayCycle.SetCustomLightColor(Color.white, false, 1);
        }

        yield return new WaitForSeconds(0.5f);

        if (lightOnSound)
        {
            lightOnSound.Play();
        }

        foreach (var particle in lightParticles)
        {
            particle.gameObject.SetActive(true);
            particle.Play();
        }

        yield return new WaitForSeconds(2.5f);

        if(heroLightOnSound)
        {
            heroLightOnSound.Play();
        }

        foreach (var light in foxLightObjects)
        {
            light.SetActive(true);
        }

        yield return new WaitForSeconds(0.35f);

        if (heroLightOnSound)
        {
            heroLightOnSound.Play();
        }

        foreach (var light in mouseLightObjects)
        {
            light.SetActive(true);
        }

        yield return new WaitForSeconds(0.35f);

        if (heroLightOnSound)
        {
            heroLightOnSound.Play();
        }

        foreach (var light in lionLightObjects)
        {
            light.SetActive(true);
        }

        yield return new WaitForSeconds(3.0f);
        
    }

    /// <summary>
    /// Returns counters, phases and visuals to the start state so the sequence can replay. It runs
    /// when the reset switch is seen in Update.
    /// </summary>
    public void ResetEvent()
    {
        currentEventPhase = 0;
        hpDownCounter = 0;
        targetEventPhase = 0;
        // Stopping the coroutine first keeps its later steps from turning lights back on after
        // they are switched off below.
        if (lightOnCoroutine != null)
        {
            StopCoroutine(lightOnCoroutine);
            lightOnCoroutine = null;
        }
        foreach(var hero in heroObjects)
        {
            hero.gameObject.SetActive(true);
        }
        foreach(var light in foxLightObjects)
        {
            light.SetActive(false);
        }
        foreach (var light in lionLightObjects)
        {
            light.SetActive(false);
        }
        foreach (var light in mouseLightObjects)
        {
            light.SetActive(false);
        }
        foreach (var light in light2Ds)
        {
            // Intensity goes to the fixed 0.3, and each light's SimpleAnimator2D_Light is reset,
            // so every entry must carry that component.
            light.intensity = 0.3f;
            light.GetComponent<SimpleAnimator2D_Light>().ResetAnimation();
        }
        // Re-enables the idle tree animators and disables the disappearing ones, calling ResetIdx
        // on both.
        foreach (var light in lightTreeAnimators)
        {
            light.enabled = true;
            light.ResetIdx();
        }
        foreach (var light in lightTreeDisappearingAnimators)
        {
            light.enabled = false;
            light.ResetIdx();
        }
        // Clearing this stops the fade in Update, so the restored intensities hold.
        isLightDisappearing = false;
    }
}
