using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The full map panel. Floors hand it their map (AddMap, by floor guid) and props hand it their
/// icons (AddIcon by minimap element name, greyed with UseIcon, dropped with RemoveIcon). Show
/// displays one floor's map with its revealed rooms, the icons that lie on that floor and the
/// player's cursor.
/// </summary>
public class UI_MapPanel : UIBase
{
    [Header("Map")]
    [Tooltip("층 지도들이 들어가는 곳.")]
    public RectTransform mapZone;
    public RectTransform playerCursor;

    [Header("Icons")]
    [Tooltip("미니맵 요소 프리팹. 이름(GameObject 이름)으로 찾는다.")]
    public List<UI_MinimapElement> iconPrefabs = new List<UI_MinimapElement>();
    [Tooltip("프리팹 목록에 없는 이름을 찾을 Resources 폴더.")]
    public string iconResourcePath = "MinimapElement";

    private readonly Dictionary<string, UI_Map> maps = new Dictionary<string, UI_Map>();
    private readonly Dictionary<Transform, UI_MinimapElement> icons = new Dictionary<Transform, UI_MinimapElement>();

    /// <summary>
    /// The guid of the floor shown ("" when none).
    /// </summary>
    public string CurrentFloorGuid { get; private set; } = "";

    public UI_Map CurrentMap => maps.TryGetValue(CurrentFloorGuid, out var map) && map ? map : null;

    /// <summary>
    /// Takes a floor's map; it stays hidden until that floor is shown.
    /// </summary>
    public void AddMap(string guid, UI_Map map)
    {
        if (!map)
        {
            return;
        }

        map.FloorGuid = guid;
        map.transform.SetParent(mapZone ? mapZone : transform, false);
        map.gameObject.SetActive(IsOpened && guid == CurrentFloorGuid);
        maps[guid] = map;
    }

    /// <summary>
    /// Shows the map of the floor with that guid (no map when the floor made none).
    /// </summary>
    public void Show(string floorGuid)
    {
        CurrentFloorGuid = floorGuid ?? "";

        var emptyKeys = new List<string>();
        foreach (var pair in maps)
        {
            if (!pair.Value)
            {
                emptyKeys.Add(pair.Key);
                continue;
            }

            pair.Value.gameObject.SetActive(pair.Key == CurrentFloorGuid);
        }

        foreach (var key in emptyKeys)
        {
            maps.Remove(key);
        }

        UI_Map map = CurrentMap;
        if (map)
        {
            map.Refresh();
            if (map.defaultSelectable)
            {
                defaultSelectable = map.defaultSelectable;
                DoControlSelection(defaultSelectable);
            }
        }

        UpdateIcons();
        UpdatePlayerCursor();
    }

    private void Update()
    {
        // Areas get revealed and props move while the map is open.
        UI_Map map = CurrentMap;
        if (map)
        {
            map.Refresh();
        }

        UpdateIcons();
        UpdatePlayerCursor();
    }

    public void AddIcon(Transform target, string elementName)
    {
        if (!target || string.IsNullOrEmpty(elementName))
        {
            return;
        }

        RemoveIcon(target);

        UI_MinimapElement prefab = FindIconPrefab(elementName);
        if (!prefab)
        {
            Debug.LogWarning($"UI_MapPanel: no minimap element named {elementName}");
            return;
        }

        UI_MinimapElement icon = Instantiate(prefab, mapZone ? mapZone : transform);
        icon.name = elementName;
        icon.gameObject.SetActive(false);
        icons[target] = icon;

        if (IsOpened)
        {
            UpdateIcons();
        }
    }

    public void RemoveIcon(Transform target)
    {
        if (target && icons.TryGetValue(target, out var icon))
        {
            icons.Remove(target);
            if (icon)
            {
                Destroy(icon.gameObject);
            }
        }
    }

    /// <summary>
    /// Greys a prop's icon once it has been used (false shows it as unused again).
    /// </summary>
    public void UseIcon(Transform target, bool used = true)
    {
        if (target && icons.TryGetValue(target, out var icon) && icon)
        {
            icon.SetUsed(used);
        }
    }

    private UI_MinimapElement FindIconPrefab(string elementName)
    {
        foreach (var prefab in iconPrefabs)
        {
            if (prefab && prefab.name == elementName)
            {
                return prefab;
            }
        }

        if (!string.IsNullOrEmpty(iconResourcePath))
        {
            var loaded = Resources.Load<UI_MinimapElement>(iconResourcePath + "/" + elementName);
            if (loaded)
            {
                iconPrefabs.Add(loaded);
                return loaded;
            }
        }

        return null;
    }

    /// <summary>
    /// Icons on the shown floor go onto its map at their prop's place; the others hide.
    /// </summary>
    private void UpdateIcons()
    {
        UI_Map map = CurrentMap;
        var gone = new List<Transform>();
        foreach (var pair in icons)
        {
            if (!pair.Key)
            {
                gone.Add(pair.Key);
                continue;
            }

            UI_MinimapElement icon = pair.Value;
            if (!icon)
            {
                continue;
            }

            Vector2 world = pair.Key.position;
            bool onMap = IsOpened && map && map.ContainsWorldPoint(world);
            if (onMap)
            {
                if (icon.transform.parent != map.contentsChild)
                {
                    icon.transform.SetParent(map.contentsChild, false);
                }

                icon.rectTransform.anchorMin = Vector2.zero;
                icon.rectTransform.anchorMax = Vector2.zero;
                icon.rectTransform.anchoredPosition = map.WorldToMap(world);
                icon.transform.SetAsLastSibling();
            }

            if (icon.gameObject.activeSelf != onMap)
            {
                icon.gameObject.SetActive(onMap);
            }
        }

        foreach (var key in gone)
        {
            if (icons.TryGetValue(key, out var icon) && icon)
            {
                Destroy(icon.gameObject);
            }
            icons.Remove(key);
        }
    }

    private void UpdatePlayerCursor()
    {
        if (!playerCursor)
        {
            return;
        }

        UI_Map map = CurrentMap;
        PlayerAvatar observer = GameCamera.Instance ? GameCamera.Instance.Observer : null;
        bool show = map && map.showPlayerCursor && observer && map.ContainsWorldPoint(observer.transform.position);
        if (show)
        {
            if (playerCursor.parent != map.contentsChild)
            {
                playerCursor.SetParent(map.contentsChild, false);
            }

            playerCursor.anchorMin = Vector2.zero;
            playerCursor.anchorMax = Vector2.zero;
            playerCursor.anchoredPosition = map.WorldToMap(observer.transform.position);
            playerCursor.SetAsLastSibling();
        }

        if (playerCursor.gameObject.activeSelf != show)
        {
            playerCursor.gameObject.SetActive(show);
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();

        foreach (var map in maps.Values)
        {
            if (map)
            {
                map.gameObject.SetActive(false);
            }
        }
    }
}
