using UnityEngine;

public class UI_Map_LibraryProceduralDungeonRoom : MonoBehaviour
{
}
