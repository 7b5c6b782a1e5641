using Mirror;

public partial class UI_PlayerFollowersHUD
{
    /// <summary>
    /// Keeps one icon for each follower in the avatar's synced list: an added or replaced follower
    /// gets an icon, a removed one loses it, and a clear removes them all.
    /// </summary>
    void OnFollowerUpdated(SyncList<UnitAvatar>.Operation op, int itemIndex, UnitAvatar oldItem, UnitAvatar newItem)
    {
        switch (op)
        {
            case SyncList<UnitAvatar>.Operation.OP_ADD:
            case SyncList<UnitAvatar>.Operation.OP_INSERT:
                AddFollowerIcon(newItem);
                break;
            case SyncList<UnitAvatar>.Operation.OP_SET:
                RemoveFollowerIcon(oldItem);
                AddFollowerIcon(newItem);
                break;
            case SyncList<UnitAvatar>.Operation.OP_REMOVEAT:
                RemoveFollowerIcon(oldItem);
                break;
            case SyncList<UnitAvatar>.Operation.OP_CLEAR:
                Clear();
                break;
        }
    }
}
