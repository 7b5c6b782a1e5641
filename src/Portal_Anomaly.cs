/*
 * Declares an empty component with no fields or behaviour of its own.
 */
using Mirror;
using UnityEngine;

public class Portal_Anomaly : MonoBehaviour
{
}
