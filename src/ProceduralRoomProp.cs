/*
 * Records which room instance a scene object belongs to and switches the object on or off, keeping
 * IsActivated in step and raising the matching callback afterward; room membership and activation
 * change independently.
 */
using System;
using UnityEngine;

public class ProceduralRoomProp : MonoBehaviour {

    public Action onActivated;
    public Action onDeactivated;

    public TileBasedRoomInstance Room { get; private set;}
    public bool IsActivated { get; private set;}

    public void EnterRoom(TileBasedRoomInstance room)
    {
        Room = room;
    }

    public void LeaveRoom()
    {
        Room = null;
    }

    public void Activate()
    {
        gameObject.SetActive(true);
        IsActivated = true;
        onActivated?.Invoke();
    }

    public void Deactivate()
    {
        gameObject.SetActive(false);
        IsActivated = false;
        onDeactivated?.Invoke();
    }
}
