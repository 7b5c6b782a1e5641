/*
 * An empty MonoBehaviour component with no fields or behavior.
 */
using UnityEngine;

public class EliteEnemySpawner : MonoBehaviour
{
}
