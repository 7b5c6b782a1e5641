using UnityEngine;

public class UI_Map_EnhancedProceduralDungeonRoom_Road : MonoBehaviour
{
}
