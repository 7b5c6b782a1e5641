/*
 * Displays one entry of a shop's replenishments list, looked up again by index on each access,
 * with its icon, buy price and sold-out state. Pointer and submit input become events: a right
 * click raises OnClickForTrade, while a left click or submit raises OnClickForPickup, and the
 * owner decides what these do. A left drag of an unsold entry hands it straight to
 * UI_NewItemPicker, and the drag's end clears the picker if it still holds this icon.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One restock item of a shop (UnitAI_NewBasic.replenishments[idx]). Selecting it shows the
/// item's tooltip with its price; a right click buys it at once, a left click or submit picks it
/// up with the controller picker and a drag picks it up with the mouse, to be dropped on a cell.
/// A bought entry shows as sold out.
/// </summary>
public class UI_ReplenishmentIcon : MonoBehaviour, IPointerClickHandler, ISubmitHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
    /// <summary>
    /// Caches the cast on first use. It stays null if the object has no RectTransform.
    /// </summary>
    public RectTransform rectTransform
    {
        get
        {
            if (!_rectTransform)
            {
                _rectTransform = transform as RectTransform;
            }
            return _rectTransform;
        }
    }

    public Image iconImage;
    public TextMeshProUGUI priceText;
    public GameObject soldOutMark;

    /// <summary>
    /// Quarter turns a stone tablet is placed with.
    /// </summary>
    public int rotation;

    public UnitAI_NewBasic Shop { get; private set; }
    public int ReplenishmentIdx { get; private set; } = -1;
    public UnitAvatar Buyer { get; private set; }

    public UnitAI_NewBasic.ReplenishmentItem Replenishment
    {
        get
        {
            // An unset or out-of-range index gives null, which IsPurchased treats as sold out.
            if (!Shop || ReplenishmentIdx < 0 || ReplenishmentIdx >= Shop.replenishments.Count)
            {
                return null;
            }
            return Shop.replenishments[ReplenishmentIdx];
        }
    }

    public ItemEntity Entity
    {
        get
        {
            var replenishment = Replenishment;
            return replenishment != null ? ItemDatabase.FindItemById(replenishment.entityID) : null;
        }
    }

    /// <summary>
    /// An entry that no longer exists counts as purchased, so it is greyed out and cannot be
    /// dragged.
    /// </summary>
    public bool IsPurchased => Replenishment == null || Replenishment.purchased;

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    public event Action<UI_ReplenishmentIcon> OnSelected;
    public event Action<UI_ReplenishmentIcon> OnClickForTrade;
    public event Action<UI_ReplenishmentIcon> OnClickForPickup;

    public void SetItem(UnitAI_NewBasic shop, int idx, UnitAvatar buyer)
    {
        Shop = shop;
        ReplenishmentIdx = idx;
        Buyer = buyer;
        // Each new entry starts unrotated.
        rotation = 0;
        UpdateIcon();
    }

    private void UpdateIcon()
    {
        ItemEntity entity = Entity;
        if (iconImage)
        {
            iconImage.sprite = entity ? entity.Icon : null;
            iconImage.rectTransform.localEulerAngles = Vector3.zero;
            // Sizes the icon to the sprite's native size after the rotation is reset.
            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
            // Sold entries are drawn at 40% alpha.
            iconImage.color = IsPurchased ? new Color(1f, 1f, 1f, 0.4f) : Color.white;
        }

        if (priceText)
        {
            UnitAvatar shopAvatar = Shop ? Shop.GetComponent<UnitAvatar>() : null;
            // The price is computed from both sides' Negotiation stats. Without an entity, a shop
            // avatar or a buyer, the price is left blank.
            priceText.text = entity && shopAvatar && Buyer
                ? ItemDatabase.GetItemBuyPrice(entity, shopAvatar.GetCustomStat(ECustomStat.Negotiation), Buyer.GetCustomStat(ECustomStat.Negotiation)).ToString()
                : "";
        }

        if (soldOutMark)
        {
            soldOutMark.SetActive(IsPurchased);
        }
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        OnSelected?.Invoke(this);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A click that ends a drag is ignored, so dropping an item does not also trade it or pick
        // it up.
        if (eventData.dragging)
        {
            return;
        }

        if (eventData.button == PointerEventData.InputButton.Right)
        {
            OnClickForTrade?.Invoke(this);
        }
        else if (eventData.button == PointerEventData.InputButton.Left)
        {
            OnClickForPickup?.Invoke(this);
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        OnClickForPickup?.Invoke(this);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        // Only a left drag of an unsold entry starts a pickup.
        if (eventData.button != PointerEventData.InputButton.Left || IsPurchased)
        {
            return;
        }

        Showing = false;
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickReplenishment(this);
    }

    public void OnDrag(PointerEventData eventData)
    {
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        var picker = UIManager.Instance.GetElement<UI_NewItemPicker>();
        // Clears the picker only if it still holds this icon, which leaves a pickup of another
        // entry alone.
        if (picker.CurrentReplenishment == this)
        {
            picker.PickReplenishment(null);
        }
    }
}
