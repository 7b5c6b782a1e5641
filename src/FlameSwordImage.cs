/*
 * Holds an offset vector and a speed value; it has no behaviour of its own.
 */
using UnityEngine;

public class FlameSwordImage : MonoBehaviour
{
    public Vector3 offset = Vector3.zero;
    public float speed = 12f;
}
