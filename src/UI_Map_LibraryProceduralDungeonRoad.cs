using UnityEngine;

public class UI_Map_LibraryProceduralDungeonRoad : MonoBehaviour
{
}
