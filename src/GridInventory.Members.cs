using System;
using System.Collections.Generic;
using Mirror;

public partial class GridInventory
{
    /// <summary>
    /// Every change of the grid (add, stack, swap, removal) is told to the listeners: the server's
    /// (quick slots and the like) and the clients' UI, with the item now at the slot or null when
    /// it was emptied.
    /// </summary>
    private void HandleInventoryMatrixChanged(SyncIDictionary<ItemPosition, NewItemOwnInstance>.Operation op, ItemPosition pos, NewItemOwnInstance item)
    {
        if (isServer)
        {
            OnItemUpdatedForServer?.Invoke();
        }

        OnItemUpdatedForClient?.Invoke(inventoryMatrix.GetValueOrDefault(pos), pos);
    }

    /// <summary>
    /// Runs a change that takes the write permission itself (Identify, through DecreaseItemQuantity)
    /// from inside a held permission scope (a click action): the held permission is released first
    /// (effects rebuilt) and taken again afterwards for the rest of the scope.
    /// </summary>
    internal void RunOutsidePermission(Action action)
    {
        bool held = writePermission;
        if (held)
        {
            ReleasePermission();
        }

        try
        {
            action();
        }
        finally
        {
            if (held)
            {
                GetPermission();
            }
        }
    }
}
