/*
 * Centers a distortion on a Transform and follows it. PlayReverse sets intensity 7 and plays the
 * RepeatReverse clip, then moves the material offset to the target's viewport position each frame
 * for the given seconds. After that it fades the intensity to zero. StopReverse ends any running
 * coroutine and runs the same fade at once. Both read target, so it must already be set, by
 * PlayReverse or otherwise, before StopReverse.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode, RequireComponent(typeof(Animator))]
public class ReverseRadialDistortion : MonoBehaviour
{
    public Material distortionMaterial;
    public Vector4 offset;
    public float intensity;
    public Transform target;

    private Animator animator;

    private void Awake()
    {
        animator = GetComponent<Animator>();
    }

    public void PlayReverse(Transform t, float time)
    {
        if (distortionMaterial == null)
        {
            Debug.LogError("distortionMaterial is null");
            return;
        }

        target = t;

        StopAllCoroutines();
        StartCoroutine(CoPlay());

        IEnumerator CoPlay()
        {
            animator.Play("RepeatReverse", 0, 0);
            var t = 0f;
            distortionMaterial.SetFloat("_Intensity", 7);
            while(true)
            {
                // The loop ends on the first frame where elapsed time exceeds time, so a time of 0
                // still runs one frame.
                if (time < t)
                {
                    break;
                }

                var viewportPoint = Camera.main.WorldToViewportPoint(target.position);
                offset = new Vector4(0, 0, viewportPoint.x, viewportPoint.y);
                distortionMaterial.SetVector("_Offset", offset);
                t += Time.deltaTime;
                yield return null;
            }
            distortionMaterial.SetFloat("_Intensity", 7);
            var intensity = 7f;
            // The loop can end on a small negative value, so zero is written once it finishes.
            while (0 < intensity)
            {
                var viewportPoint = Camera.main.WorldToViewportPoint(target.position);
                offset = new Vector4(0, 0, viewportPoint.x, viewportPoint.y);
                distortionMaterial.SetVector("_Offset", offset);
                distortionMaterial.SetFloat("_Intensity", intensity);
                // The intensity drops by 42 per second, so the fade from 7 lasts about a sixth of
                // a second, roughly ten frames at 60 fps.
                intensity -= Time.deltaTime * 7 * 6;
                yield return null;
            }
            distortionMaterial.SetFloat("_Intensity", 0);
        }
    }

    public void StopReverse()
    {
        // Stopping first keeps a running PlayReverse from writing offsets while the fade runs.
        StopAllCoroutines();
        StartCoroutine(CoPlay());

        IEnumerator CoPlay()
        {
            // The fade always starts from 7, even if an earlier fade had already lowered the
            // intensity.
            var intensity = 7f;
            while (0 < intensity)
            {
                var viewportPoint = Camera.main.WorldToViewportPoint(target.position);
                offset = new Vector4(0, 0, viewportPoint.x, viewportPoint.y);
                distortionMaterial.SetVector("_Offset", offset);
                distortionMaterial.SetFloat("_Intensity", intensity);

                intensity -= Time.deltaTime * 7 * 6;

                yield return null;
            }

            // Like the fade in PlayReverse, this one ends at exactly zero.
            distortionMaterial.SetFloat("_Intensity", 0);
        }
    }
}
