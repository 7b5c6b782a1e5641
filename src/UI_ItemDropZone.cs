/*
 * Shows a discard area while an owned inventory item or sub-bag item is being carried, and turns a
 * click or drop on it into a move to temporary storage. Update reads the carried icon from the
 * mouse picker first, falls back to the controller picker, and fades the zone in or out.
 * OnPointerDown and OnDrop send a carried stack either straight to DropItem or DropSubBagItem or
 * through a quantity prompt, then release the picker. HandleDrop works the other way, moving a
 * temp-storage draggable into an inventory cell after stack and uniqueness checks.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 아이템을 땅에 버리는(드롭하는) 영역의 UI.
/// 드래그 중인 아이템, 가방 아이템, 아이템박스 아이콘을 공통으로 처리하며,
/// 드래그 중에 표시되어 버릴 수 있도록 합니다.
/// </summary>
public class UI_ItemDropZone : MonoBehaviour, IDropHandler, IPointerDownHandler {
    public CanvasGroup itemDropZoneGroup;
    public RectTransform itemDropZone;
    public Image itemDropZoneImage;
    public RectTransform draggableItemZone;

    /// <summary>
    /// Width captured in Awake so that ResetSize can restore it after SetSize.
    /// </summary>
    float defaultSize;
    public UI_CharacterStatusPanel parentPanel;

    public LocalizedString dropWarningMessage = new LocalizedString("");
    public LocalizedString dropDestroyWarningMessage = new LocalizedString("");
    public LocalizedString dropNumberMessage = new LocalizedString("");
    public LocalizedString dropUniqueItemMessage = new LocalizedString("");
    public LocalizedString dropConnectedUniqueItemMessage = new LocalizedString("");

    void Awake() {
        defaultSize = itemDropZone.sizeDelta.x;
    }

    void Update() {
        float targetAlpha = itemDropZoneGroup.alpha;

        // 공통 드래그 대상을 얻어옴
        UI_NewInventoryIcon currentPickedUpIcon = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentPickedUp;
        if (currentPickedUpIcon == null)
            currentPickedUpIcon = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp;
        UI_SubBagIcon currentSubBag = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSubBag;
        if (currentSubBag == null)
            currentSubBag = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSubBag;

        // Only icons from an inventory with isOwned count as carried, so items shown from an
        // unowned inventory never reveal the zone.
        bool isDraggingStuffs = (currentPickedUpIcon && currentPickedUpIcon.Inventory && currentPickedUpIcon.Inventory.isOwned) ||
            (currentSubBag && currentSubBag.Inventory && currentSubBag.Inventory.isOwned);

        // The zone stays hidden while a control scheme other than keyboard and mouse is active, or
        // while the game-over label is open.
        if (ControlsChangeHandler.Current && !ControlsChangeHandler.Current.IsUsingKeyboardAndMouse || UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened)
            isDraggingStuffs = false;

        if (!isDraggingStuffs)
        {
            // Alpha moves by 5 per second, so a full fade in either direction takes 0.2 s. Raycast
            // blocking follows visibility so a hidden zone cannot intercept pointer events, and
            // the flag is written only when it changes.
            targetAlpha -= Time.deltaTime * 5f;
            if (targetAlpha < 0f) targetAlpha = 0f;

            if (itemDropZoneGroup.blocksRaycasts)
                itemDropZoneGroup.blocksRaycasts = false;
        }
        else
        {
            targetAlpha += Time.deltaTime * 5f;
            if (targetAlpha > 1f) targetAlpha = 1f;

            if (!itemDropZoneGroup.blocksRaycasts)
                itemDropZoneGroup.blocksRaycasts = true;
        }

        itemDropZoneGroup.alpha = targetAlpha;
    }

    public void OnPointerDown(PointerEventData eventData) {
        if (UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened)
            return;

        // 아이템 아이콘 드래깅
        UI_NewItemPicker_Controller picker = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
        UI_NewInventoryIcon pickup = picker.CurrentPickedUp;
        // A single item is dropped at once, with quantity 0 passed on. Larger stacks open a number
        // prompt that is given the stack count, and the chosen amount is dropped only when the
        // prompt's callback runs.
        if (pickup && pickup.Inventory && pickup.Inventory.isOwned && pickup.Item != null)
        {
            sbyte itemCount = pickup.Item.Quantity;
            if (itemCount == 1)
                DropItem(picker.transform.position, pickup.Inventory, pickup.Item, pickup.X, pickup.Y, 0);
            else
            {
                // The callback captures the icon reference, so pickup's inventory, item and cell
                // are read when the prompt returns, not when it opened.
                UIManager.Instance.GetElement<UI_MessageBox_Number>().Open((dropNumberMessage.ToString()),
                (int quantity) => DropItem(picker.transform.position, pickup.Inventory, pickup.Item, pickup.X, pickup.Y, (sbyte)quantity), null, itemCount, 1, itemCount);
            }
        }

        UI_SubBagIcon currentIcon = picker.CurrentSubBag;
        if (currentIcon && currentIcon.Inventory && currentIcon.Inventory.isOwned) {
            if (currentIcon.Inventory.subBagMatrix.TryGetValue(currentIcon.X, out var item)) {
                sbyte itemCount = (sbyte)item.quantity;
                // Unlike the grid path, a sub-bag quantity of 0 or 1 is dropped directly.
                if (itemCount <= 1)
                    DropSubBagItem(picker.transform.position, currentIcon.Inventory, item.instanceID, currentIcon.X, 0);
                else {
                    // Inventory and slot are copied into locals, so the callback uses the values
                    // from this click even if the sub-bag icon changes before confirmation.
                    var inventory = currentIcon.Inventory;
                    var x = currentIcon.X;

                    UIManager.Instance.GetElement<UI_MessageBox_Number>().Open((dropNumberMessage.ToString()),
                        (int quantity) => DropSubBagItem(picker.transform.position, inventory, item.instanceID, x, (sbyte)quantity), null, itemCount, 1, itemCount);
                }
            }
        }

        // A carried item-box icon is simply put back, and the method returns before the item and
        // sub-bag picks are cleared.
        if (picker.CurrentItemBoxIcon)
        {
            picker.PickItemBoxIcon(null, false);
            return;
        }

        // The picks are released right away, even while a quantity prompt is still open; the
        // prompt's callback keeps its own references.
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickItemIcon(null, true);
        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSubBagIcon(null, true);
    }

    /// <summary>
    /// Uses the same routing as OnPointerDown, but through the mouse picker, and checks the
    /// item-box icon first, so a carried item-box icon is returned without dropping anything.
    /// </summary>
    public void OnDrop(PointerEventData eventData) {
        if (UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened)
            return;

        UI_NewItemPicker picker = UIManager.Instance.GetElement<UI_NewItemPicker>();

        if (picker.CurrentItemBoxIcon != null)
        {
            picker.PickItemBoxIcon(null, false);
            return;
        }

        UI_NewInventoryIcon pickedUp = picker.CurrentPickedUp;
        if (pickedUp != null && pickedUp.Inventory && pickedUp.Inventory.isOwned)
        {
            sbyte itemCount = pickedUp.Item.Quantity;
            if (itemCount == 1)
                DropItem(picker.transform.position, pickedUp.Inventory, pickedUp.Item, pickedUp.X, pickedUp.Y, 0);
            else
            {
           
                    UIManager.Instance.GetElement<UI_MessageBox_Number>().Open((dropNumberMessage.ToString()),
                    (int quantity) => DropItem(picker.transform.position, pickedUp.Inventory, pickedUp.Item, pickedUp.X, pickedUp.Y, (sbyte)quantity), null, itemCount, 1, itemCount);
                   
            }
        }

        UI_SubBagIcon currentIcon = picker.CurrentSubBag;
        if (currentIcon != null && currentIcon.Inventory && currentIcon.Inventory.isOwned) {
            if (currentIcon.Inventory.subBagMatrix.TryGetValue(currentIcon.X, out var item)) {
                sbyte itemCount = (sbyte)item.quantity;
                if (itemCount <= 1)
                    DropSubBagItem(picker.transform.position, currentIcon.Inventory, item.instanceID, currentIcon.X, 0);
                else {
                    var inventory = currentIcon.Inventory;
                    var x = currentIcon.X;

                    UIManager.Instance.GetElement<UI_MessageBox_Number>().Open((dropNumberMessage.ToString()),
                        (int quantity) => DropSubBagItem(picker.transform.position, inventory, item.instanceID, x, (sbyte)quantity), null, itemCount, 1, itemCount);
                }
            }
        }

        UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemIcon(null, true);
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSubBagIcon(null, true);
    }

    public void DropSubBagItem(Vector3 position, GridInventory inventory, int instanceID, sbyte x, sbyte quantity) {
        // The drop position is stored under the instance ID before the command is sent, keyed the
        // same way on both drop paths.
        parentPanel.tempPositions[instanceID] = position;
        inventory.CmdSubBagToTempStorage(x, quantity);
    }

    public void DropItem(Vector3 position, GridInventory inventory, NewItemOwnInstance item, sbyte x, sbyte y, sbyte quantity) {
        // A null item returns before any position is recorded or any command is sent.
        if (item == null)
            return;

        parentPanel.tempPositions[item.InstanceID] = position;
        inventory.CmdMoveToTempStorage(x, y, quantity);
    }

    /// <summary>
    /// Moves the current temp-storage draggable into the cell of icon; it does nothing when no
    /// draggable is held.
    /// </summary>
    public void HandleDrop(UI_NewInventoryIcon icon, PointerEventData data)
    {
        UI_DraggableTempItemIcon currentDraggable = UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentDraggable;
        if (currentDraggable)
        {
            // 인벤토리 내 아이템 스택 합체 검사
            NewItemOwnInstance holdingItem = currentDraggable.Inventory.FindItem(new ItemPosition(icon.X, icon.Y));
            // If the cell is occupied, the drop must merge, and it is refused in three cases: a
            // different entity, a type whose max stack is 1 or less (an unknown entity also yields
            // 1), or limited stacking where the sum exceeds the max. For example, with max 5, 3
            // held and 3 dragged, the sum is 6 and the drop is refused; UnlimitedStackCount skips
            // the sum check.
            if (holdingItem != null)
            {
                ItemEntity targetEntity = ItemDatabase.FindItemById(currentDraggable.EntityID);
                sbyte maxQuantity = targetEntity ? ItemDatabase.MaxStackCount(targetEntity.type) : (sbyte)1;
                if (holdingItem.EntityID != currentDraggable.EntityID || maxQuantity <= 1
                    || (!currentDraggable.Inventory.UnlimitedStackCount && holdingItem.Quantity + currentDraggable.Quantity > maxQuantity))
                {
                    UIManager.Instance.GetElement<UI_NewItemPicker>().PickDraggable(null, true);
                    return;
                }
            }

            // 유니크 아이템 보유 검사
            ItemEntity draggedEntity = ItemDatabase.FindItemById(currentDraggable.EntityID);
            // Unique-effect charms face two more checks, and each refusal shows a 2-second system
            // message and releases the draggable. The first refuses an owned copy when
            // uniquePairCount is not positive; the second refuses when any connected unique item
            // is owned.
            if (draggedEntity.type == EItemType.Charm && draggedEntity.resourcePrefab && draggedEntity.resourcePrefab.TryGetComponent<Charm_Basic>(out var charmItem) && charmItem.isUniqueEffect)
            {
                // 유니크 페어가 없고 같은 아이템을 이미 보유 중이면 거절
                if (currentDraggable.Inventory.uniquePairCount <= 0 && currentDraggable.Inventory.HasItem(draggedEntity, out _, out _, out _))
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(dropUniqueItemMessage.ToString(), "ITEMNAME", draggedEntity.Name, true), 2f, false);
                    UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickDraggable(null, true);
                    return;
                }

                // 조합 유니크 아이템 보유 검사 — 조합 대상 중 하나라도 소유 중이면 거절
                if (charmItem.connectedUniqueItems.Count > 0)
                {
                    // The first owned connected item stops the scan and is the one named in the
                    // message.
                    bool hasConnected = false;
                    foreach (var connected in charmItem.connectedUniqueItems)
                    {
                        if (currentDraggable.Inventory.HasItem(connected, out _, out _, out _))
                        {
                            hasConnected = true;
                            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(dropConnectedUniqueItemMessage.ToString(), "ITEMNAME", connected.Name, true), 2f, false);
                            break;
                        }
                    }
                    if (hasConnected)
                    {
                        UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickDraggable(null, true);
                        return;
                    }
                }
            }

            // Reached only when every check passes; the draggable's rotation is sent along with
            // the target cell.
            currentDraggable.Inventory.CmdTempStorageToInventory(currentDraggable.InstanceID, icon.X, icon.Y, currentDraggable.Rotation);
        }
    }

    /// <summary>
    /// ResetSize and SetSize change only the width and keep the current height.
    /// </summary>
    public void ResetSize()
    {
        itemDropZone.sizeDelta = new Vector2(defaultSize, itemDropZone.sizeDelta.y);
    }

    public void SetSize(float size)
    {
        itemDropZone.sizeDelta = new Vector2(size, itemDropZone.sizeDelta.y);
    }
}
