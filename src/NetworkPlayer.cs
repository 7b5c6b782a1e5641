/*
 * Exposes the player object this client has authority over through a static property, which is set
 * when authority starts and cleared when it stops.
 */
using Mirror;
using UnityEngine;

public class NetworkPlayer : NetworkBehaviour
{
    public static NetworkPlayer Self { get; private set; }
    public GameObject networkSaveManagerPrefab;
    public PlayerSpawner playerSpawner;

    public override void OnStartAuthority()
    {
        base.OnStartAuthority();
        Self = this;
    }

    public override void OnStopAuthority()
    {
        base.OnStopAuthority();
        // Cleared so that Self stops referring to this object once authority ends.
        Self = null;
    }

    // Force weaver
    public override bool Weaved()
    {
        return true;
    }
}
