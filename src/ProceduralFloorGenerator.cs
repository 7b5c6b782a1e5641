/*
 * An empty MonoBehaviour with no fields or behavior.
 */
using UnityEngine;
using UnityEngine.Tilemaps;


public class ProceduralFloorGenerator : MonoBehaviour
{
}
