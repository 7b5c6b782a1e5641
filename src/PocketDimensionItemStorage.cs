using Mirror;

/// <summary>
/// Items a player keeps in the pocket dimension during a run, beside the player's spawner. They
/// belong to the run: loading or starting a run clears them.
/// </summary>
public class PocketDimensionItemStorage : NetworkBehaviour
{
    public readonly SyncList<ItemMetadata> storedItems = new SyncList<ItemMetadata>();

    /// <summary>
    /// Empties everything this player keeps in the pocket dimension.
    /// </summary>
    public void ClearAllPlayer()
    {
        if (isServer)
        {
            storedItems.Clear();
        }
    }
}
