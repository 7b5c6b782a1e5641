/*
 * Spins the object about Z by speed degrees per second, independent of frame rate.
 */
using UnityEngine;

public class RotateSelf : MonoBehaviour
{
    public float speed = 360f;
    public void Update()
    {
        transform.Rotate(0, 0, speed * Time.deltaTime);
    }
}
