using Mirror;

public partial class DiceSpawner
{
    // A change of the served list can carry this client's own hash (for example when the server
    // answers another copy of this client's request); the dice then shows as served here too.
    private void OnServedChanged(SyncList<string>.Operation op, int index, string oldItem, string newItem)
    {
        if (LocalServed)
        {
            ApplyServedVisual();
        }
    }
}
