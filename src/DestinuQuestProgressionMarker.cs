using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks where a quest objective is: it hangs over the named object on the named floor and shows
/// only while the observed player is on that floor. Markers are refreshed whenever a floor has
/// finished rendering for the observer (UpdateVisibleState).
/// </summary>
public class DestinuQuestProgressionMarker : MonoBehaviour
{
    static readonly List<DestinuQuestProgressionMarker> markers = new List<DestinuQuestProgressionMarker>();

    /// <summary>
    /// The marker's picture; shown only while the target is on the observer's floor.
    /// </summary>
    public GameObject visual;

    float offsetY;
    string floorName = "";
    string objectName = "";
    Transform target;

    void Awake()
    {
        markers.Add(this);
    }

    void OnDestroy()
    {
        markers.Remove(this);
    }

    /// <summary>
    /// floorName: the floor (its prefab name) the object is on; empty for any floor. objectName:
    /// the prop id or object name to mark; empty marks the floor's entrance point.
    /// </summary>
    public void SetQuest(float offsetY, string floorName, string objectName)
    {
        this.offsetY = offsetY;
        this.floorName = floorName ?? "";
        this.objectName = objectName ?? "";

        var observer = GameCamera.Instance ? GameCamera.Instance.Observer : null;
        Refresh(observer ? observer.currentFloorGuid : "");
    }

    /// <summary>
    /// The observer now sees the floor with this guid: every marker looks for its target there.
    /// </summary>
    public static void UpdateVisibleState(string guid)
    {
        foreach (var marker in markers.ToArray())
        {
            if (marker)
            {
                marker.Refresh(guid);
            }
        }
    }

    void LateUpdate()
    {
        if (target)
        {
            transform.position = target.position + Vector3.up * offsetY;
        }
        else if (visual && visual.activeSelf)
        {
            visual.SetActive(false);
        }
    }

    void Refresh(string guid)
    {
        target = null;
        var floor = string.IsNullOrEmpty(guid) ? null : FloorGenerator.FindByGuid(guid);
        if (floor && IsMarkedFloor(floor, guid))
        {
            target = FindTarget(floor);
        }

        if (visual)
        {
            visual.SetActive(target);
        }
        if (target)
        {
            transform.position = target.position + Vector3.up * offsetY;
        }
    }

    bool IsMarkedFloor(FloorGenerator floor, string guid)
    {
        if (string.IsNullOrEmpty(floorName))
        {
            return true;
        }
        // The server knows every floor's record; a client goes by the floor object's name.
        if (DungeonManager.Instance && DungeonManager.Instance.generatedFloors.TryGetValue(guid, out var data) && data != null)
        {
            return data.name == floorName;
        }
        return floor.name == floorName || floor.name.StartsWith(floorName + "(");
    }

    Transform FindTarget(FloorGenerator floor)
    {
        if (string.IsNullOrEmpty(objectName))
        {
            return floor.transform;
        }

        var prop = floor.SearchPropById(objectName);
        if (prop)
        {
            return prop.transform;
        }

        foreach (var child in floor.GetComponentsInChildren<Transform>())
        {
            if (child.name == objectName || child.name.StartsWith(objectName + "("))
            {
                return child;
            }
        }
        return null;
    }
}
