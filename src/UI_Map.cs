using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The map of one floor, kept by UI_MapPanel under the floor's guid. The floor generator puts its
/// room and road icons (or a designed map object) under contentsChild; room icons stay hidden
/// until the floor reveals their area (FloorGenerator.revealedAreas), roads show with a revealed
/// room they touch. World positions map to the map with worldToMapScale.
/// </summary>
public class UI_Map : MonoBehaviour
{
    /// <summary>
    /// A room or road icon: its world rectangle and whether the floor has revealed it.
    /// </summary>
    public interface IRoom
    {
        GameObject gameObject { get; }
        Rect WorldRect { get; }
        bool IsRoad { get; }
        bool IsRevealed(FloorGenerator floor);
    }

    private RectTransform _rectTransform;
    public RectTransform rectTransform
    {
        get
        {
            if (!_rectTransform)
            {
                _rectTransform = transform as RectTransform;
            }
            return _rectTransform;
        }
    }

    [Tooltip("방 아이콘과 지도 오브젝트가 들어가는 자식. 비어 있으면 Awake에서 만든다.")]
    public RectTransform contentsChild;
    public GameObject defaultSelectable;
    public bool showPlayerCursor = true;
    [Tooltip("월드 1 단위가 지도에서 차지하는 크기.")]
    public float worldToMapScale = 1f;

    /// <summary>
    /// The guid of the floor this map shows (set by UI_MapPanel.AddMap).
    /// </summary>
    public string FloorGuid { get; set; } = "";

    private readonly List<IRoom> rooms = new List<IRoom>();
    private bool hasBounds;
    private Rect worldBounds;

    protected virtual void Awake()
    {
        if (!contentsChild)
        {
            var contents = new GameObject("Contents", typeof(RectTransform));
            contentsChild = contents.GetComponent<RectTransform>();
            contentsChild.SetParent(transform, false);
            contentsChild.anchorMin = Vector2.zero;
            contentsChild.anchorMax = Vector2.zero;
            contentsChild.pivot = Vector2.zero;
        }
    }

    public FloorGenerator Floor => string.IsNullOrEmpty(FloorGuid) ? null : FloorGenerator.FindByGuid(FloorGuid);

    public void AddRoom(IRoom room)
    {
        if (room == null || rooms.Contains(room))
        {
            return;
        }

        rooms.Add(room);
    }

    /// <summary>
    /// Widens the map to cover a world rectangle; the contents move so that the map's bottom-left
    /// corner is the covered area's bottom-left corner.
    /// </summary>
    public void Encapsulate(Rect worldRect)
    {
        if (!hasBounds)
        {
            worldBounds = worldRect;
            hasBounds = true;
        }
        else
        {
            worldBounds = Rect.MinMaxRect(
                Mathf.Min(worldBounds.xMin, worldRect.xMin), Mathf.Min(worldBounds.yMin, worldRect.yMin),
                Mathf.Max(worldBounds.xMax, worldRect.xMax), Mathf.Max(worldBounds.yMax, worldRect.yMax));
        }

        if (rectTransform)
        {
            rectTransform.sizeDelta = worldBounds.size * worldToMapScale;
        }

        if (contentsChild)
        {
            contentsChild.anchoredPosition = -worldBounds.min * worldToMapScale;
        }
    }

    /// <summary>
    /// A world point in contentsChild's space.
    /// </summary>
    public Vector2 WorldToMap(Vector2 world)
    {
        return world * worldToMapScale;
    }

    public bool ContainsWorldPoint(Vector2 world)
    {
        return hasBounds && worldBounds.Contains(world);
    }

    /// <summary>
    /// Shows the revealed rooms, then the roads that are revealed or touch a revealed room.
    /// </summary>
    public void Refresh()
    {
        FloorGenerator floor = Floor;
        rooms.RemoveAll(r => !(r as Object));

        var revealedRooms = new List<Rect>();
        foreach (IRoom room in rooms)
        {
            if (room.IsRoad)
            {
                continue;
            }

            bool revealed = floor && room.IsRevealed(floor);
            room.gameObject.SetActive(revealed);
            if (revealed)
            {
                revealedRooms.Add(room.WorldRect);
            }
        }

        foreach (IRoom road in rooms)
        {
            if (!road.IsRoad)
            {
                continue;
            }

            bool revealed = floor && road.IsRevealed(floor);
            if (!revealed)
            {
                Rect rect = road.WorldRect;
                foreach (Rect roomRect in revealedRooms)
                {
                    if (Touches(rect, roomRect))
                    {
                        revealed = true;
                        break;
                    }
                }
            }

            road.gameObject.SetActive(revealed);
        }
    }

    private static bool Touches(Rect a, Rect b)
    {
        const float epsilon = 0.01f;
        return a.xMin <= b.xMax + epsilon && b.xMin <= a.xMax + epsilon
            && a.yMin <= b.yMax + epsilon && b.yMin <= a.yMax + epsilon;
    }

    /// <summary>
    /// True when the floor has revealed the area whose bottom-left corner is worldBottomLeft (the
    /// floors key their areas by that corner plus one).
    /// </summary>
    public static bool IsAreaRevealed(FloorGenerator floor, Vector2 worldBottomLeft)
    {
        return floor && floor.revealedAreas.TryGetValue(worldBottomLeft + Vector2.one, out bool revealed) && revealed;
    }

    /// <summary>
    /// Places an icon over a world rectangle (bottom-left anchored) and widens the map to it.
    /// </summary>
    public void PlaceIcon(RectTransform icon, Vector2 worldMin, Vector2 worldMax)
    {
        Rect rect = Rect.MinMaxRect(worldMin.x, worldMin.y, worldMax.x, worldMax.y);
        Encapsulate(rect);
        if (!icon)
        {
            return;
        }

        icon.anchorMin = Vector2.zero;
        icon.anchorMax = Vector2.zero;
        icon.pivot = Vector2.zero;
        icon.anchoredPosition = WorldToMap(rect.min);
        icon.sizeDelta = rect.size * worldToMapScale;
    }
}
