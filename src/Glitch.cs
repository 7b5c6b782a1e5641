/*
 * Plays one of three glitch clips on the required Animator. It then starts a coroutine that copies
 * the glitch, color and tint fields onto the material every frame, so animating those fields
 * drives the shader. Stop ends the coroutines and leaves the last values on the material.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(Animator))]
public class Glitch : MonoBehaviour
{
    public Material glitchMaterial;
    public float glitchIntensity;
    public float colorIntensity;
    public float colorTint = 1f;

    public void Play(int type = 0)
    {
        if (glitchMaterial == null)
        {
            Debug.LogError("distortionMaterial is null");
            return;
        }

        var animator = GetComponent<Animator>();
        // Type 1 and 2 pick the second and third clips, and any other value plays the default
        // clip.
        switch (type)
        {
            case 1:
                animator.Play("Glitch_Type2", 0, 0);
                break;
            case 2:
                animator.Play("Glitch_Type3", 0, 0);
                break;
            default:
                animator.Play("Glitch", 0, 0);
                break;
        }
        StartCoroutine(CoPlay());

        IEnumerator CoPlay()
        {
            while (true)
            {
                glitchMaterial.SetFloat("_GlitchIntensity", glitchIntensity);
                glitchMaterial.SetFloat("_ColorIntensity", colorIntensity);
                glitchMaterial.SetFloat("_ColorTint", colorTint);

                yield return null;
            }
        }
    }

    public void Stop()
    {
        StopAllCoroutines();
    }
}
