using UnityEngine;

/// <summary>
/// Marks a car that runs on Rail pieces; switches refuse to turn a rail a car stands on.
/// </summary>
public class Railcar : MonoBehaviour
{
}
