using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Item icon (of the item box) that can be dragged with the mouse onto the inventory: a drag picks
/// it up in the mouse picker and ending the drag lets it go again.
/// </summary>
public class UI_ItemIconDraggable : UI_ItemIcon, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left || Item.entityID < 0 || IsUnknown)
        {
            return;
        }

        Showing = false;
        // The controller picker holding something keeps the mouse picker out.
        if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentAny)
        {
            return;
        }

        UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemBoxIcon(this, true);
    }

    public void OnDrag(PointerEventData eventData)
    {
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        var picker = UIManager.Instance.GetElement<UI_NewItemPicker>();
        if (picker.CurrentItemBoxIcon == this)
        {
            picker.PickItemBoxIcon(null, false);
        }
    }
}
