/*
 * Holds an unlock id string on a GameObject, defaulting to NONE.
 */
using UnityEngine;

public class DungeonStairKey : MonoBehaviour
{
    public string unlockId = "NONE";
}
