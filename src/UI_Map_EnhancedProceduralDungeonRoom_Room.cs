using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Map icon of one room of an enhanced procedural floor, drawn over the room's world rectangle;
/// it shows once the floor reveals the room.
/// </summary>
public class UI_Map_EnhancedProceduralDungeonRoom_Room : MonoBehaviour, UI_Map.IRoom
{
    public Image roomImage;
    [Tooltip("방의 순간이동 지점 표시.")]
    public RectTransform teleportPointIcon;

    public TileBasedRoomInstance Room { get; private set; }
    public Rect WorldRect { get; private set; }
    public Vector2 TeleportPoint { get; private set; }
    public bool IsRoad => false;

    /// <summary>
    /// Places the icon over min..max (world) with the teleport point (world) inside it.
    /// </summary>
    public void SetRect(UI_Map map, Vector2 teleportPoint, Vector2 min, Vector2 max)
    {
        WorldRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        TeleportPoint = teleportPoint;
        map.PlaceIcon(transform as RectTransform, min, max);

        if (teleportPointIcon)
        {
            teleportPointIcon.anchorMin = Vector2.zero;
            teleportPointIcon.anchorMax = Vector2.zero;
            teleportPointIcon.anchoredPosition = (teleportPoint - min) * map.worldToMapScale;
        }
    }

    public void Connect(TileBasedRoomInstance room)
    {
        Room = room;
    }

    public bool IsRevealed(FloorGenerator floor)
    {
        return UI_Map.IsAreaRevealed(floor, WorldRect.min) || (Room != null && Room.isRevealedOnServer);
    }
}
