using UnityEngine;

/// <summary>
/// Keeps this object on its target's position after every Update; with ignoreZ it keeps its own z
/// (e.g. an effect following the camera).
/// </summary>
public class FollowTarget : MonoBehaviour
{
    public Transform target;
    public bool ignoreZ = false;
    public Vector3 offset = Vector3.zero;

    private void LateUpdate()
    {
        if (!target)
        {
            return;
        }

        Vector3 position = target.position + offset;
        if (ignoreZ)
        {
            position.z = transform.position.z;
        }
        transform.position = position;
    }
}
