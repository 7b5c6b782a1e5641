using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// An item waiting in the inventory's temporary storage (taken out of the grid, not yet placed or
/// thrown). It can be dragged with the mouse, or picked with a click or submit, and dropped on an
/// inventory cell, the sub bag or a shop; stone tablets can be turned before they are placed.
/// </summary>
public class UI_DraggableTempItemIcon : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler
{
    public Image iconImage;
    public TextMeshProUGUI quantityText;

    public GridInventory Inventory { get; private set; }
    public int InstanceID { get; private set; }
    public int EntityID { get; private set; }
    public sbyte Quantity { get; private set; }

    /// <summary>
    /// Quarter turns the item is placed with (stone tablets only).
    /// </summary>
    public int Rotation { get; private set; }

    public void Initialize(GridInventory inventory, ItemMetadata item)
    {
        Inventory = inventory;
        InstanceID = item.instanceID;
        EntityID = item.entityID;
        Quantity = item.quantity;
        Rotation = 0;
        UpdateIcon();
    }

    /// <summary>
    /// Turns a stone tablet a quarter turn; other items do not turn.
    /// </summary>
    public void Rotate()
    {
        ItemEntity entity = ItemDatabase.FindItemById(EntityID);
        if (!entity || entity.type != EItemType.StoneTablet)
        {
            return;
        }

        Rotation = (Rotation + 1) % 4;
        UpdateIcon();
    }

    private void UpdateIcon()
    {
        ItemEntity entity = ItemDatabase.FindItemById(EntityID);
        if (iconImage)
        {
            iconImage.sprite = entity ? entity.Icon : null;
            iconImage.rectTransform.localEulerAngles = new Vector3(0f, 0f, Rotation * 90);
            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        }

        if (quantityText)
        {
            quantityText.text = Quantity > 1 ? Quantity.ToString() : "";
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentAny)
        {
            return;
        }

        UIManager.Instance.GetElement<UI_NewItemPicker>().PickDraggable(this, true);
    }

    public void OnDrag(PointerEventData eventData)
    {
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // The drop target (a cell, the sub bag, a shop) has handled the drop by now.
        var picker = UIManager.Instance.GetElement<UI_NewItemPicker>();
        if (picker.CurrentDraggable == this)
        {
            picker.PickDraggable(null, false);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && !eventData.dragging)
        {
            TogglePick();
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        TogglePick();
    }

    /// <summary>
    /// Picks the item up in the controller picker, or lets it go when it is already held.
    /// </summary>
    private void TogglePick()
    {
        var picker = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
        picker.PickDraggable(picker.CurrentDraggable == this ? null : this, true);
    }
}
