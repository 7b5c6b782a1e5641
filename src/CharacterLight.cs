/*
 * Declares an empty MonoBehaviour component with no fields or behavior of its own.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class CharacterLight : MonoBehaviour
{
}
