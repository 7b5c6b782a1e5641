using UnityEngine;
public class UnitAddon_TimedHPDecay : MonoBehaviour { }
