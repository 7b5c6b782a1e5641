using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;

// The inventory panel's handlers for the charms, the sub bag and the temporary storage.
public partial class UI_CharacterStatusPanel
{
    /// <summary>
    /// A charm placed, replaced or removed: its cell is redrawn (and its tooltip rebuilt when the
    /// cell is selected), and the set and combo effects are rebuilt in the next Update.
    /// </summary>
    private void HandleCharmChanged(SyncIDictionary<ItemPosition, Charm_Basic>.Operation op, ItemPosition key, Charm_Basic charm)
    {
        requestRebuildSetEffectElements = true;

        if (cachedItemIcons == null || cachedItemIcons.Length == 0)
        {
            return;
        }

        if (op == SyncIDictionary<ItemPosition, Charm_Basic>.Operation.OP_CLEAR)
        {
            Refresh();
            return;
        }

        if (key.x < 0 || key.y < 0 || key.x >= cachedItemIcons.Length || key.y >= cachedItemIcons[0].Length)
        {
            return;
        }

        var icon = cachedItemIcons[key.x][key.y];
        if (!icon)
        {
            return;
        }

        icon.UpdateIcon();
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == icon.gameObject)
        {
            OnItemSelected(icon);
        }
    }

    /// <summary>
    /// A sub bag slot changed: that slot's icon is redrawn (every slot on a clear).
    /// </summary>
    private void OnSubBagItemUpdated(SyncIDictionary<sbyte, ItemMetadata>.Operation op, sbyte key, ItemMetadata item)
    {
        if (op == SyncIDictionary<sbyte, ItemMetadata>.Operation.OP_CLEAR)
        {
            foreach (var subBagIcon in subBagIcons)
            {
                if (subBagIcon)
                {
                    subBagIcon.UpdateIcon();
                }
            }
            return;
        }

        if (key >= 0 && key < subBagIcons.Count && subBagIcons[key])
        {
            subBagIcons[key].UpdateIcon();
        }
    }

    /// <summary>
    /// The temporary storage changed: its items are shown again as draggable icons in
    /// draggableItemZone, one per stored item, in storage order.
    /// </summary>
    private void UpdaeTempInventoryUI(SyncList<ItemMetadata>.Operation op, int itemIndex, ItemMetadata oldItem, ItemMetadata newItem)
    {
        // A held icon of an item that left the storage is let go first.
        var picker = UIManager.Instance.GetElement<UI_NewItemPicker>();
        var pickerController = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();

        foreach (var tempIcon in discardedTempItemIcons)
        {
            if (!tempIcon)
            {
                continue;
            }

            if (picker && picker.CurrentDraggable == tempIcon)
            {
                picker.PickDraggable(null, false);
            }

            if (pickerController && pickerController.CurrentDraggable == tempIcon)
            {
                pickerController.PickDraggable(null, false);
            }

            Destroy(tempIcon.gameObject);
        }

        discardedTempItemIcons.Clear();

        if (!playerAvatar || !draggableItemIconPrefab || !draggableItemZone)
        {
            return;
        }

        foreach (var item in playerAvatar.Inventory.temporaryInventory)
        {
            var tempIcon = Instantiate(draggableItemIconPrefab, draggableItemZone);
            tempIcon.gameObject.SetActive(true);
            tempIcon.Initialize(playerAvatar.Inventory, item);
            discardedTempItemIcons.Add(tempIcon);
        }
    }
}
