/*
 * Lets any player trigger a group teleport: Teleport sends a command, and the server moves every
 * player's avatar to this object's position plus offset.
 */
using UnityEngine;
using Mirror;

public class TeleportTogether : NetworkBehaviour
{
    public Vector3 offset = Vector3.zero;

    void OnDrawGizmos()
    {
        GizmosExtensions.DrawArrowLine(transform.position, transform.position + offset);
    }

    public void Teleport(GameObject actor)
    {
        if (actor.TryGetComponent<PlayerAvatar>(out var player))
        {
            CmdTeleport(transform.position + offset);
        }
    }

    /// <summary>
    /// requiresAuthority is off, so any client can issue the teleport, not only the owner.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdTeleport(Vector3 position)
    {
        Vector3 target = transform.position + offset;
        foreach (PlayerSpawner spawner in PlayerSpawner.MultiplayerList)
        {
            spawner.PlayerAvatar.ReqSetPosition(target, true);
        }
    }
}
