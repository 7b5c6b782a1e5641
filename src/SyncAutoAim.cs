using System.Runtime.InteropServices;
using Mirror;
using UnityEngine;

/// <summary>
/// Shares with every client the point the server's auto-aim chose for the avatar's last cast.
/// </summary>
public class SyncAutoAim : NetworkBehaviour
{
    [SyncVar]
    public Vector2 sync;

    public Vector2 Networksync
    {
        get
        {
            return sync;
        }
        [param: In]
        set
        {
            GeneratedSyncVarSetter(value, ref sync, 1uL, null);
        }
    }
}
