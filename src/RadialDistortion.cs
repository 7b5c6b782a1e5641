/*
 * Starts a radial distortion centered on a world point. Each Play ends earlier coroutines, then
 * plays the Animator clip named after the Type value. A coroutine pushes the offset and intensity
 * fields to the material every frame until Stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(Animator))]
public class RadialDistortion : MonoBehaviour
{
    public Material distortionMaterial;
    public Vector4 offset;
    public float intensity;

    public Transform test;

    private Animator animator;

    private void Awake()
    {
        animator = GetComponent<Animator>();
    }

    public enum Type
    {
        Minimal,
        Weak,
        Normal,
        Strong,
        VeryWeak
    }

    public void Play(Vector3 point, Type type)
    {
        if (distortionMaterial == null)
        {
            Debug.LogError("distortionMaterial is null");
            return;
        }

        StopAllCoroutines();
        StartCoroutine(CoPlay());

        IEnumerator CoPlay()
        {
            var viewportPoint = Camera.main.WorldToViewportPoint(point);
            // The center is taken once from the viewport position, so a point that moves later is
            // not followed.
            offset = new Vector4(-200, 0, viewportPoint.x, viewportPoint.y);
            // Clip names must match the Type member names exactly.
            animator.Play(type.ToString(), 0, 0);
            while (true)
            {
                distortionMaterial.SetVector("_Offset", offset);
                distortionMaterial.SetFloat("_Intensity", intensity);
                yield return null;
            }
        }
    }

    public void Stop()
    {
        StopAllCoroutines();
    }
}
