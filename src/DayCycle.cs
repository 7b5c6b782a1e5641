/*
 * Drives a 2D day/night lighting cycle each LateUpdate. It first advances a normalized time of day
 * that wraps within [0,1), then picks one mode in order of priority: a custom light color,
 * gradient-driven sun lighting, or a fixed default color. In sun mode the same time value samples
 * separate gradients for the global light, background star, camera background and fog, and
 * external subscribers can tint the light further. In each mode the global light is eased toward
 * its target instead of being set directly, and the fog material then copies the camera background
 * color. Public setters change the mode and colors that the next LateUpdate reads.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class DayCycle : MonoBehaviour
{
    /// <summary>
    /// Handlers return a gradient that LateUpdate samples at currentTime and multiplies into the
    /// sun light color.
    /// </summary>
    public delegate Gradient GetExternalLightColor();

    [Header("Time")]
    [Range(0, 1)]
    public float currentTime = 0;

    /// <summary>
    /// Cycles per second; zero or negative leaves currentTime frozen, e.g. 0.01 completes a full
    /// day in 100 seconds.
    /// </summary>
    public float realtime = 0;

    [Header("Custom Light")]
    public bool isCustomLightEnabled = false;

    public Color customLightColor = Color.white;
    [HideInInspector]
    public float customLightSpeed = 1.0f;
    public bool isCustomLightSunAppliable = false;

    public Light2D globalLight;
    public SunAndMoon sunAndMoon;

    private bool useSunLight = false;

    public bool UseSunLight
    {
        get => useSunLight;
        // Setting the property also shows or hides the sun-and-moon object when one is assigned;
        // writing the backing field directly would skip that.
        set
        {
            useSunLight = value;
            if(sunAndMoon)
            {
                sunAndMoon.gameObject.SetActive(value);
            }
        }
    }

    [Header("Sun Light")]
    public Gradient dayColorGradient = new();
    Color defaultDayLightColor = Color.white;

    [Header("Sun Light - Background Star")]
    public Gradient backgroundStarGradient = new();

    [Header("Sun Light - Background Camera")]
    public Gradient backgroundColorGradient = new();

    [Header("Sun Light - Fog")]
    public Gradient fogColorGradient = new();

    public event GetExternalLightColor ExternalColor;

    /// <summary>
    /// While set, one gradient drives both the camera background and the background fog instead of
    /// their separate gradients.
    /// </summary>
    bool overrideBackgroundColor = false;
    Gradient overridingBackgroundGradient;

    public SpriteRenderer backgroundStar;

    public Camera backgroundCamera;
    public Material fogMaterial;
    public SpriteRenderer backgroundFog;

    private void LateUpdate()
    {
        if (realtime > 0)
        {
            // Example: currentTime 0.95, realtime 0.1 and a one-second frame give 1.05, which the
            // modulo wraps to 0.05.
            currentTime += realtime * Time.deltaTime;
            currentTime %= 1.0f;
        }

        Color globalLightNewColor;

        if (isCustomLightEnabled)
        {
            if(isCustomLightSunAppliable)
            {
                // Component-wise product, so the custom color tints the sun gradient rather than
                // replacing it.
                globalLightNewColor = dayColorGradient.Evaluate(currentTime) * customLightColor;
            }
            else
            {
                globalLightNewColor = customLightColor;
            }
            // MoveTowards moves the RGBA vector by at most customLightSpeed units of distance per
            // second, so a large color jump fades in over several frames.
            globalLight.color = Vector4.MoveTowards(globalLight.color, globalLightNewColor, Time.deltaTime * customLightSpeed);
        }
        else
        {
            if (UseSunLight)
            {
                backgroundStar.color = backgroundStarGradient.Evaluate(currentTime);
                if (overrideBackgroundColor)
                {
                    Color backgroundColor = overridingBackgroundGradient.Evaluate(currentTime);
                    backgroundCamera.backgroundColor = backgroundColor;
                    backgroundFog.color = backgroundColor;
                }
                else
                {
                    backgroundCamera.backgroundColor = backgroundColorGradient.Evaluate(currentTime);
                    backgroundFog.color = fogColorGradient.Evaluate(currentTime);
                }

                Color additionalColor = Color.white;
                // Starts from white so the product stays neutral when no subscriber is registered.
                if (ExternalColor != null)
                {
                    // Each handler is called on its own so every subscriber's gradient is
                    // multiplied in; invoking the delegate directly would return only the last
                    // result.
                    foreach (GetExternalLightColor eve in ExternalColor.GetInvocationList().Cast<GetExternalLightColor>())
                    {
                        additionalColor *= eve().Evaluate(currentTime);
                    }
                }

                globalLightNewColor = dayColorGradient.Evaluate(currentTime) * defaultDayLightColor * additionalColor;
            }
            else
            {
                // Sun mode off: fog and star are hidden by clearing them to transparent, while the
                // camera background keeps its last color.
                if(backgroundFog)
                {
                    backgroundFog.color = Color.clear;
                }

                if (backgroundStar)
                {
                    backgroundStar.color = Color.clear;
                }

                globalLightNewColor = defaultDayLightColor;
            }

            // Eases at a fixed rate of one unit per second, independent of customLightSpeed.
            globalLight.color = Vector4.MoveTowards(globalLight.color, globalLightNewColor, Time.deltaTime);
        }


        // Runs after every branch so the fog shader follows the camera background, which in
        // custom-light mode stays at whatever color was last written.
        if (fogMaterial)
        {
            fogMaterial.SetColor("_FogColor", backgroundCamera.backgroundColor);
        }
    }

    public void SetCurTime(float time)
    {
        currentTime = time;
    }

    public void AddTime(float delta)
    {
        currentTime += delta;
        // Wraps only once and only above 1: 0.9 plus 0.3 gives 1.2 and then 0.2, while exactly 1
        // is kept.
        if (currentTime > 1)
        {
            currentTime--;
        }
    }

    public void SetDayLightColor(Color color)
    {
        this.defaultDayLightColor = color;
    }
    /// <summary>
    /// Turns custom mode on, which takes priority over sun lighting in LateUpdate until
    /// ResetCustomLightColor is called.
    /// </summary>
    public void SetCustomLightColor(Color color, bool applySun, float speed = 1.0f)
    {
        isCustomLightEnabled = true;
        customLightColor = color;
        isCustomLightSunAppliable = applySun;
        customLightSpeed = speed;
        Debug.Log("Custom Light Enabled : " + color.ToString());
    }

    public void GetCurrentCustomLightSetting(out bool enabled, out Color color, out bool applySun, out float speed)
    {
        enabled = isCustomLightEnabled;
        color = customLightColor;
        applySun = isCustomLightSunAppliable;
        speed = customLightSpeed;
    }

    /// <summary>
    /// Only clears the flag; the stored color, sun flag and speed stay readable through
    /// GetCurrentCustomLightSetting.
    /// </summary>
    public void ResetCustomLightColor()
    {
        isCustomLightEnabled = false;
        Debug.Log("Custom Light Disabled");
    }

    /// <summary>
    /// The gradient takes effect only while UseSunLight is on; the star renderer is disabled,
    /// though LateUpdate keeps writing its color.
    /// </summary>
    public void SetOverrideBackgroundColor(Gradient color)
    {
        this.overrideBackgroundColor = true;
        this.overridingBackgroundGradient = color;
        backgroundStar.enabled = false;
    }

    public void ResetOverrideBackgroundColor()
    {
        this.overrideBackgroundColor = false;
        backgroundStar.enabled = true;
    }
}
