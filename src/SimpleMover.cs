/*
 * Moves the object each frame at moveSpeed per second along the direction derived from moveAngle.
 */
using UnityEngine;

public class SimpleMover : MonoBehaviour
{
    public float moveSpeed = 3f;
    public float moveAngle = 0f;

    void Update()
    {
        transform.position += BratavexUtility.GetVector3FromAngle(moveAngle) * moveSpeed * Time.deltaTime;
    }
}
