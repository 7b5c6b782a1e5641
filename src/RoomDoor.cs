using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// A door the floor generator spawns in a room's passage. It stands open; a battle closes it on
/// the server and opens it again once the room is cleared. The state is synced so every peer
/// blocks or frees the passage.
/// </summary>
public class RoomDoor : NetworkBehaviour
{
    [Header("Block")]
    /// <summary>
    /// Blocks the passage while the door is closed.
    /// </summary>
    public Collider2D doorCollider;
    /// <summary>
    /// Shown while the door is closed (the bars or the wall piece).
    /// </summary>
    public GameObject closedObject;

    [Header("Sound")]
    public FMODUnity.StudioEventEmitter openSoundEvent;
    public FMODUnity.StudioEventEmitter closeSoundEvent;

    [SyncVar(hook = "HookIsClosed")]
    public bool isClosed;

    public bool NetworkisClosed
    {
        get => isClosed;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isClosed, 1uL, HookIsClosed);
    }

    private void Start()
    {
        ApplyState(false);
    }

    [Server]
    public void Open()
    {
        NetworkisClosed = false;
    }

    [Server]
    public void Close()
    {
        NetworkisClosed = true;
    }

    void HookIsClosed(bool oldValue, bool newValue)
    {
        ApplyState(oldValue != newValue);
    }

    /// <summary>
    /// Brings the collider, the closed look and the path grid in line with isClosed.
    /// </summary>
    void ApplyState(bool playSound)
    {
        if (doorCollider)
        {
            // A disabled collider reports empty bounds, so they are read before it is turned off.
            Bounds bounds = doorCollider.bounds;
            doorCollider.enabled = isClosed;
            if (PathGrid.Current != null)
            {
                PathGrid.Current.UpdateRegion(isClosed ? doorCollider.bounds : bounds);
            }
        }

        if (closedObject)
        {
            closedObject.SetActive(isClosed);
        }

        if (playSound)
        {
            var sound = isClosed ? closeSoundEvent : openSoundEvent;
            if (sound)
            {
                sound.Play();
            }
        }
    }
}
