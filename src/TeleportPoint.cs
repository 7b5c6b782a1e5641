/*
 * Marks a teleport destination at this position plus offset, drawn as a red wire sphere when
 * selected.
 */
using UnityEngine;

public class TeleportPoint : MonoBehaviour
{
    public Vector3 offset;

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireSphere(transform.position + offset, 0.5f);
    }

    public Vector3 GetTeleportTargetPosition()
    {
        return transform.position + offset;
    }
}
