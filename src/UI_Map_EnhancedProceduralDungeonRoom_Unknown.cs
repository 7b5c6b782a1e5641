using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Map mark of an area of an enhanced procedural floor that has not been explored yet.
/// </summary>
public class UI_Map_EnhancedProceduralDungeonRoom_Unknown : MonoBehaviour
{
    public Image unknownImage;
}
