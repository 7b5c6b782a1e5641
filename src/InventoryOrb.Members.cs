using Mirror;

public partial class InventoryOrb
{
    // When the server records this client's hash, the orb hides here as well.
    private void OnAcquiredChanged(SyncList<string>.Operation op, int index, string oldItem, string newItem)
    {
        if (LocalAcquired)
        {
            ApplyAcquiredVisualLocal();
        }
    }
}
