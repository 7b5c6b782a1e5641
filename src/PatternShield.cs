/*
 * Holds a sprite renderer and three crash effect prefabs for other code to read.
 */
using UnityEngine;
using UnityEngine.Events;

public class PatternShield : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
    public GameObject redPatternShieldCrashFxPrefab;
    public GameObject greenPatternShieldCrashFxPrefab;
    public GameObject bluePatternShieldCrashFxPrefab;
}
