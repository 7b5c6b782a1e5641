/*
 * Copies another transform's local position (optionally flipping Y) and its x/y scale every
 * LateUpdate. Example: saved scale (2,2,1) with target scale (-1,1,1) gives (-2,2,1), and z keeps
 * its saved value.
 */
using UnityEngine;

public class SyncLocalPosition : MonoBehaviour
{
    public Transform syncTarget;
    public bool flipY = false;

    Vector3 savedScale;

    void Awake()
    {
        savedScale = transform.localScale;
    }

    private void LateUpdate()
    {
        if (syncTarget)
        {
            Vector3 pos = syncTarget.localPosition;
            if (flipY)
                pos.y *= -1;

            transform.localPosition = pos;

            Vector3 scale = savedScale;
            scale.x *= syncTarget.localScale.x;
            scale.y *= syncTarget.localScale.y;
            transform.localScale = scale;
        }
    }
}
