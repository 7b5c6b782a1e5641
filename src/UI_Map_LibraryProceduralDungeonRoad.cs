using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Map icon of a passage between two rooms of a library floor; it shows once either room is
/// revealed (a hidden passage only once the room it leads to is).
/// </summary>
public class UI_Map_LibraryProceduralDungeonRoad : MonoBehaviour, UI_Map.IRoom
{
    public Image roadImage;

    public LibraryFloorGenerator.PassageData Passage { get; private set; }
    public Rect WorldRect { get; private set; }
    // Decides by itself from its two rooms, so it is not revealed by touching a room.
    public bool IsRoad => true;

    // World position of the floor's origin (the parent room's corner minus its tile position).
    private Vector2 floorOrigin;
    private Vector2 parentRoomCorner;

    /// <summary>
    /// parentRoomCorner is the world bottom-left corner of the room the passage leaves.
    /// </summary>
    public void SetRect(UI_Map map, Vector2 parentRoomCorner, Vector2 min, Vector2 max)
    {
        this.parentRoomCorner = parentRoomCorner;
        WorldRect = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        map.PlaceIcon(transform as RectTransform, min, max);
        UpdateFloorOrigin();
    }

    public void Connect(LibraryFloorGenerator.PassageData passage)
    {
        Passage = passage;
        UpdateFloorOrigin();
    }

    private void UpdateFloorOrigin()
    {
        if (Passage != null && Passage.parent != null)
        {
            floorOrigin = parentRoomCorner - (Vector2)Passage.parent.pos;
        }
    }

    public bool IsRevealed(FloorGenerator floor)
    {
        if (Passage == null)
        {
            return UI_Map.IsAreaRevealed(floor, parentRoomCorner);
        }

        bool connectRevealed = Passage.connect != null
            && (Passage.connect.isRevealedOnServer || UI_Map.IsAreaRevealed(floor, floorOrigin + (Vector2)Passage.connect.pos));
        if (Passage.isHiddenPassage)
        {
            return connectRevealed;
        }

        bool parentRevealed = Passage.parent != null
            && (Passage.parent.isRevealedOnServer || UI_Map.IsAreaRevealed(floor, parentRoomCorner));
        return parentRevealed || connectRevealed;
    }
}
