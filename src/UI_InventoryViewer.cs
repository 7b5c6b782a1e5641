/*
 * Lists a chest's items as clickable icons and moves them into an actor's inventory. Open hooks
 * the change event of the chest's inventory, so every change rebuilds all icons through Refresh;
 * OnClosed unhooks it and clears the icons. iconPositions maps each icon to its chest cell, which
 * Acquire needs when it asks the chest to decrease that cell. An acquire first adds the item to
 * the actor's inventory and then requests the decrease from the chest.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// What an opened chest holds. Each item shows as an icon; clicking one moves it into the
/// actor's inventory (when it fits) and takes it out of the chest; the skip/acquire input takes
/// everything that fits. The panel follows the chest's inventory and closes once it is empty.
/// </summary>
public class UI_InventoryViewer : UIBase
{
    [Header("Items")]
    public RectTransform contentsZone;
    public UI_ItemIcon iconPrefab;
    public RectTransform tooltipPosition;

    [Header("Message")]
    public LocalizedString inventoryFullText = new LocalizedString("SystemMessage_InventoryIsFull");

    public ItemChest Chest { get; private set; }
    public UnitAvatar Actor { get; private set; }

    /// <summary>
    /// Both collections are cleared and refilled together, with one entry per icon shown.
    /// </summary>
    private readonly List<UI_ItemIcon> icons = new List<UI_ItemIcon>();
    private readonly Dictionary<UI_ItemIcon, ItemPosition> iconPositions = new Dictionary<UI_ItemIcon, ItemPosition>();
    /// <summary>
    /// Records whether HandleChestChanged is attached, so Unsubscribe never detaches a handler that
    /// was not added.
    /// </summary>
    private bool subscribed;

    public void Open(ItemChest chest, UnitAvatar actor)
    {
        // Detaches from the chest shown before, while the old Chest is still reachable; once the
        // fields are replaced, Unsubscribe could no longer reach it.
        Unsubscribe();
        Chest = chest;
        Actor = actor;

        if (Chest && Chest.inventory)
        {
            Chest.inventory.inventoryMatrix.OnChange += HandleChestChanged;
            subscribed = true;
        }

        // An already open panel rebuilds at once and closes if the new chest is empty. A fresh
        // open builds its icons in OnOpened, which never closes on empty.
        if (IsOpened)
        {
            Refresh(true);
        }
        else
        {
            Open();
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        Refresh(false);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        Unsubscribe();
        ClearIcons();
        Chest = null;
        Actor = null;
    }

    private void Unsubscribe()
    {
        if (subscribed && Chest && Chest.inventory)
        {
            Chest.inventory.inventoryMatrix.OnChange -= HandleChestChanged;
        }

        subscribed = false;
    }

    /// <summary>
    /// An add, remove or change in any cell rebuilds the whole list.
    /// </summary>
    private void HandleChestChanged(Mirror.SyncIDictionary<ItemPosition, NewItemOwnInstance>.Operation op, ItemPosition key, NewItemOwnInstance item)
    {
        if (IsOpened)
        {
            Refresh(true);
        }
    }

    /// <summary>
    /// Shows the chest's items again; with closeWhenEmpty an emptied chest closes the viewer.
    /// </summary>
    public void Refresh(bool closeWhenEmpty)
    {
        ClearIcons();
        if (!Chest || !Chest.inventory)
        {
            return;
        }

        foreach (var pair in Chest.inventory.inventoryMatrix)
        {
            NewItemOwnInstance item = pair.Value;
            // Empty or zero-quantity cells produce no icon, and neither does anything when the
            // prefab or zone is missing, so these cases count as empty for the close check.
            if (item == null || item.Quantity <= 0 || !iconPrefab || !contentsZone)
            {
                continue;
            }

            UI_ItemIcon icon = Instantiate(iconPrefab, contentsZone);
            icon.gameObject.SetActive(true);
            icon.SetItem(new ItemMetadata(item.InstanceID, item.EntityID, item.Quantity), HandleIconClicked);
            icon.tooltipPosition = tooltipPosition;
            icons.Add(icon);
            // The cell position stored here is what Acquire later passes back to the chest.
            iconPositions[icon] = pair.Key;
        }

        if (icons.Count == 0)
        {
            if (closeWhenEmpty)
            {
                Close();
            }
            return;
        }

        // The first icon built gets the focus for controller navigation.
        defaultSelectable = icons[0].gameObject;
        DoControlSelection(defaultSelectable);
    }

    private void HandleIconClicked(PointerEventData.InputButton button, UI_ItemIcon icon)
    {
        if (iconPositions.TryGetValue(icon, out ItemPosition position))
        {
            Acquire(icon.Item, position, true);
        }
    }

    /// <summary>
    /// Takes every item that fits into the actor's inventory.
    /// </summary>
    public void AcquireAll()
    {
        bool anyFailed = false;
        // Iterates over a copy, so a Refresh that clears iconPositions during the loop cannot
        // break the enumeration. Icons that were already destroyed are skipped.
        foreach (var pair in new Dictionary<UI_ItemIcon, ItemPosition>(iconPositions))
        {
            if (pair.Key && !Acquire(pair.Key.Item, pair.Value, false))
            {
                anyFailed = true;
            }
        }

        // Shows one message for the whole batch, because Acquire is called with showMessage false
        // here.
        if (anyFailed)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullText.ToString(), 2f, false);
        }
    }

    private bool Acquire(ItemMetadata item, ItemPosition position, bool showMessage)
    {
        // A missing chest, actor, actor inventory or item entity fails without any message.
        if (!Chest || !Actor || !Actor.Inventory)
        {
            return false;
        }

        ItemEntity entity = ItemDatabase.FindItemById(item.entityID);
        if (!entity)
        {
            return false;
        }

        // Only Success and Success_Stack let the item in. Every other check result is treated as
        // having no room.
        var result = Actor.Inventory.CanAddItem(entity, item.quantity);
        if (result != ItemAdditionCheckResult.Success && result != ItemAdditionCheckResult.Success_Stack)
        {
            if (showMessage)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullText.ToString(), 2f, false);
            }
            return false;
        }

        // The whole quantity moves at once, and the chest cell is decreased by that same amount.
        Actor.Inventory.AddItem(item);
        Chest.RequestDecreaseItem(position.x, position.y, item.quantity);
        return true;
    }

    private void ClearIcons()
    {
        foreach (var icon in icons)
        {
            if (icon)
            {
                Destroy(icon.gameObject);
            }
        }

        icons.Clear();
        iconPositions.Clear();
    }
}
