/*
 * Polls the observer's position each frame and zooms the camera tracker to a set orthographic size
 * on entry and back to its reset zoom on exit, both over zoomTime.
 */
using UnityEngine;

/// <summary>
/// Changes the camera zoom while the observer is inside the zone
/// </summary>
public class CameraZoomTrigger : MonoBehaviour
{
    public float zoomOrthographicSize = 5.625f;
    public float zoomTime = 4f;
    private bool triggered;
    public bool once;

    private Collider2D currentCollider2D;

    private void Awake()
    {
        currentCollider2D = GetComponent<Collider2D>();
    }

    private void Update()
    {
        if (GameCamera.Instance == null || GameCamera.Instance.Observer == null)
        {
            return;
        }

        if (currentCollider2D.OverlapPoint(GameCamera.Instance.Observer.transform.position))
        {
            SetTrigger(true, zoomTime);
        }
        else
        {
            SetTrigger(false, zoomTime);
        }
    }

    private void OnDisable()
    {
        // A once trigger disables itself right after zooming, which calls OnDisable; returning
        // here keeps that zoom instead of resetting it.
        if (once)
        {
            return;
        }

        // Resets over 0.1 s instead of zoomTime, since here the zone is left by disabling it.
        SetTrigger(false, .1f);
    }

    private void SetTrigger(bool value, float time)
    {
        if (GameCamera.Instance == null || GameCamera.Instance.targetTracker == null)
        {
            return;
        }

        if (value && !triggered)
        {
            triggered = true;

            GameCamera.Instance.targetTracker.SetZoom(zoomOrthographicSize, time);

            if (once)
            {
                enabled = false;
            }
        }
        else if (!value && triggered)
        {
            triggered = false;

            GameCamera.Instance.targetTracker.ResetZoom(time);
        }
    }
}
