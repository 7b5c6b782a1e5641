using UnityEngine;

public class UI_Map_EnhancedProceduralDungeonRoom_Room : MonoBehaviour
{
}
