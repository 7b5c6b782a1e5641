using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Map icon of one room of a library floor, drawn over the room's world rectangle; it shows once
/// the floor reveals the room. It knows the room's passages.
/// </summary>
public class UI_Map_LibraryProceduralDungeonRoom : MonoBehaviour, UI_Map.IRoom
{
    public Image roomImage;
    public RectTransform teleportPointIcon;

    public LibraryFloorRoomInstance Room { get; private set; }
    public List<LibraryFloorGenerator.PassageData> Passages { get; private set; } = new List<LibraryFloorGenerator.PassageData>();
    public Rect WorldRect { get; private set; }
    public Vector2 TeleportPoint { get; private set; }
    public bool IsRoad => false;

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

    public void Connect(LibraryFloorRoomInstance room, List<LibraryFloorGenerator.PassageData> passages)
    {
        Room = room;
        Passages = passages ?? new List<LibraryFloorGenerator.PassageData>();
    }

    public bool IsRevealed(FloorGenerator floor)
    {
        return UI_Map.IsAreaRevealed(floor, WorldRect.min) || (Room != null && Room.isRevealedOnServer);
    }
}
