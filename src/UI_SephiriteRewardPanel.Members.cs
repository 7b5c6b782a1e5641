using Mirror;

// The sephirite panel's handler for the rewards list of the opened sephirite.
public partial class UI_SephiriteRewardPanel
{
    /// <summary>
    /// Keeps the reward icons in line with the sephirite's rewards (a reroll clears and refills
    /// them, a pick removes one) and lays them out on the circle again.
    /// </summary>
    private void UpdateIcon(SyncList<SephiriteRewardMetadata>.Operation op, int itemIndex, SephiriteRewardMetadata oldItem, SephiriteRewardMetadata newItem)
    {
        switch (op)
        {
            case SyncList<SephiriteRewardMetadata>.Operation.OP_ADD:
                CreateRewardIcon(-1, newItem);
                break;
            case SyncList<SephiriteRewardMetadata>.Operation.OP_INSERT:
                CreateRewardIcon(itemIndex <= rewardElements.Count ? itemIndex : -1, newItem);
                break;
            case SyncList<SephiriteRewardMetadata>.Operation.OP_SET:
                if (itemIndex >= 0 && itemIndex < rewardElements.Count)
                {
                    DestroyRewardIcon(itemIndex);
                    CreateRewardIcon(itemIndex, newItem);
                }
                break;
            case SyncList<SephiriteRewardMetadata>.Operation.OP_REMOVEAT:
                if (itemIndex >= 0 && itemIndex < rewardElements.Count)
                {
                    DestroyRewardIcon(itemIndex);
                }
                break;
            case SyncList<SephiriteRewardMetadata>.Operation.OP_CLEAR:
                ClearRewardIcon();
                break;
        }

        AlignIcon();
    }
}
