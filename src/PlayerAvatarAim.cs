using Mirror;
using UnityEngine;

/// <summary>
/// The networked aim point of a player: the owning client moves this object to where it aims,
/// and the server turns the PlayerAvatar toward it. It lives as long as its player; a new run
/// keeps it (BratavexNetworkManager skips it when clearing objects).
/// </summary>
public class PlayerAvatarAim : NetworkBehaviour
{
    // The player this point belongs to; set by the PlayerAvatar that spawns it.
    public PlayerAvatar owner;

    private void Update()
    {
        // An aim point whose player is gone is removed on the server.
        if (isServer && !owner)
        {
            NetworkServer.Destroy(gameObject);
        }
    }
}
