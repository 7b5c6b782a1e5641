using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Map icon of one road of an enhanced procedural floor; it shows once the floor reveals it or a
/// room it touches.
/// </summary>
public class UI_Map_EnhancedProceduralDungeonRoom_Road : MonoBehaviour, UI_Map.IRoom
{
    public Image roadImage;

    public TileBasedRoomInstance Road { get; private set; }
    public Rect WorldRect { get; private set; }
    public bool IsRoad => true;

    public void SetRect(UI_Map map, Vector2 teleportPoint, Vector2 min, Vector2 max)
    {
        WorldRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        map.PlaceIcon(transform as RectTransform, min, max);
    }

    public void Connect(TileBasedRoomInstance road)
    {
        Road = road;
    }

    public bool IsRevealed(FloorGenerator floor)
    {
        return UI_Map.IsAreaRevealed(floor, WorldRect.min) || (Road != null && Road.isRevealedOnServer);
    }
}
