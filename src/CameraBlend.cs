using UnityEngine;

/// <summary>
/// A fixed camera view that TargetTracker blends to: the camera moves here when changeTarget is on
/// and takes this orthographic size.
/// </summary>
public class CameraBlend : MonoBehaviour
{
    public bool changeTarget = true;
    public float orthographicSize = TargetTracker.DefaultZoom;
}
