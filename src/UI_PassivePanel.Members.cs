using Mirror;

// The passive panel's handler for the player's spent passive points.
public partial class UI_PassivePanel
{
    /// <summary>
    /// A passive's points changed: its row shows the new points (0 once removed or cleared) and the
    /// remaining points are counted again.
    /// </summary>
    private void HandleCallback(SyncIDictionary<ulong, int>.Operation op, ulong key, int point)
    {
        if (!playerAvatar)
        {
            return;
        }

        if (op == SyncIDictionary<ulong, int>.Operation.OP_CLEAR)
        {
            foreach (var icon in icons.Values)
            {
                if (icon)
                {
                    icon.UpdatePointUI(0);
                }
            }
        }
        else if (icons.TryGetValue(key, out UI_PassiveElement element) && element)
        {
            element.UpdatePointUI(op == SyncIDictionary<ulong, int>.Operation.OP_REMOVE ? 0 : playerAvatar.GetPassiveStat(key));
        }

        int usedPoint = 0;
        foreach (var item in playerAvatar.passiveStats)
        {
            usedPoint += item.Value;
        }

        pointText.text = (playerAvatar.maxPassivePoint - usedPoint).ToString();
    }
}
