/*
 * Makes a 2D light's outer radius flicker by sampling Perlin noise along a time axis each frame.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

[RequireComponent(typeof(Light2D))]
public class WavingLight2D : MonoBehaviour
{
    public Light2D light2D;

    public float defaultRadius = 5;
    public float wavingSpeed = 4;
    public float wavingPower = 0.5f;

    [HideInInspector]
    public float scaleMultiplier = 1;
    float t = 0;

    void Update()
    {
        t += Time.deltaTime * wavingSpeed;
        // With defaults, noise near 0 to 1 gives about 5 to 5.5; e.g. noise 0.4 yields 5.2 before
        // scaling.
        float radius = defaultRadius + Mathf.PerlinNoise(t, 0) * wavingPower;
        light2D.pointLightOuterRadius = radius * scaleMultiplier;
    }
}
