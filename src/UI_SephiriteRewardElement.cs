/*
 * Shows one sephirite reward's icon, rarity colour and marks, and turns its input into events for
 * the owning panel: left drag begin and end, left click or submit, and right click. Selecting the
 * element opens a tooltip chosen by item type, offset by half the element's size. The rotation
 * copied from the sephirite only turns stone tablets, in 90-degree steps. A tooltip that is
 * already showing is reopened after each icon update so it follows rotation changes.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One reward around an opened sephirite. The panel listens to its drag and click events (drag or
/// left click picks it up, right click takes it at once); selecting it shows the item's tooltip
/// with the sephirite guide. Stone tablets turn with the sephirite's rotation.
/// </summary>
public class UI_SephiriteRewardElement : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
    /// <summary>
    /// The cast is cached on first access.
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

    [Header("Visual")]
    public Image iconImage;
    public Image bgImage;
    [Tooltip("이미 가진 부적과 같은 효과를 가질 때 표시.")]
    public GameObject overlappedMark;
    [Tooltip("가진 부적과 짝(고유 쌍)을 이룰 때 표시.")]
    public GameObject pairImage;
    public GameObject favoriteMark;

    public SephiriteRewardMetadata reward;
    public int rotation;

    public Sephirite Sephirite { get; private set; }
    public bool IsOverlapped { get; private set; }
    public bool IsFavorite { get; private set; }

    /// <summary>
    /// The instance of the owned charm this reward pairs with; -1 for none.
    /// </summary>
    public int PairInstanceID { get; private set; } = -1;

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    public event Action<UI_SephiriteRewardElement, PointerEventData> OnBeginDragged;
    public event Action<UI_SephiriteRewardElement, PointerEventData> OnEndDragged;
    public event Action<UI_SephiriteRewardElement> OnLeftClicked;
    public event Action<UI_SephiriteRewardElement> OnRightClicked;

    public void Initialize(Sephirite sephirite, bool isOverlapped, SephiriteRewardMetadata reward)
    {
        Sephirite = sephirite;
        IsOverlapped = isOverlapped;
        this.reward = reward;
        // Without a sephirite, the rotation starts at zero.
        rotation = sephirite ? sephirite.rotation : 0;

        if (overlappedMark)
        {
            overlappedMark.SetActive(isOverlapped);
        }

        // The pair and favorite marks are cleared on every Initialize, and afterwards change only
        // through SetPairImage and SetFavorite.
        SetPairImage(false, -1);
        SetFavorite(false);
        UpdateIcon();
    }

    private void OnDisable()
    {
        Showing = false;
    }

    /// <summary>
    /// Takes the sephirite's rotation; only a stone tablet's icon turns.
    /// </summary>
    public void Rotate(int rotation)
    {
        this.rotation = rotation;
        UpdateIcon();
    }

    public void SetFavorite(bool isFavorite)
    {
        IsFavorite = isFavorite;
        if (favoriteMark)
        {
            favoriteMark.SetActive(isFavorite);
        }
    }

    public void SetPairImage(bool active, int pairInstanceID)
    {
        // When the pair is inactive, -1 is always stored, whatever ID is passed.
        PairInstanceID = active ? pairInstanceID : -1;
        if (pairImage)
        {
            pairImage.SetActive(active);
        }
    }

    private void UpdateIcon()
    {
        ItemEntity entity = ItemDatabase.FindItemById(reward.entityID);
        if (iconImage)
        {
            iconImage.sprite = entity ? entity.Icon : null;
            // For example, rotation 3 on a stone tablet turns the icon 270 degrees about Z, while
            // any other item type stays at 0.
            int turns = entity && entity.type == EItemType.StoneTablet ? rotation : 0;
            iconImage.rectTransform.localEulerAngles = new Vector3(0f, 0f, turns * 90);
            // Resizes the icon to the sprite's native size after rotating it.
            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        }

        // An unknown item keeps the previous background colour.
        if (bgImage && entity)
        {
            bgImage.color = ItemDatabase.GetColorViaItemRarity(entity.rarity);
        }

        // While Showing is true, the tooltip is opened again so it reflects the new rotation.
        if (Showing)
        {
            OpenTooltip();
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            // The tooltip is marked as not showing when the drag starts.
            Showing = false;
            OnBeginDragged?.Invoke(this, eventData);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            OnEndDragged?.Invoke(this, eventData);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A click that ends a drag is ignored.
        if (eventData.dragging)
        {
            return;
        }

        if (eventData.button == PointerEventData.InputButton.Left)
        {
            OnLeftClicked?.Invoke(this);
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            OnRightClicked?.Invoke(this);
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        // Submit acts as a left click, so a controller can pick the reward up.
        OnLeftClicked?.Invoke(this);
    }

    public void OnSelect(BaseEventData eventData)
    {
        OpenTooltip();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }

    private void OpenTooltip()
    {
        ItemEntity entity = ItemDatabase.FindItemById(reward.entityID);
        if (!entity || !UIManager.Instance)
        {
            return;
        }

        // The tooltip always describes a quantity of one.
        var data = new ItemMetadata(reward.instanceID, reward.entityID, 1);
        Vector2 offset = rectTransform.sizeDelta * 0.5f;
        switch (entity.type)
        {
            case EItemType.Charm:
            {
                var tooltip = UIManager.Instance.GetElement<UI_CharmTooltip>();
                tooltip.Open(this, rectTransform, offset, data);
                tooltip.ActivateSephiriteSelectGuide();
                tooltip.ActivateCategorySet(true);
                break;
            }
            case EItemType.StoneTablet:
            {
                var tooltip = UIManager.Instance.GetElement<UI_StoneTabletTooltip>();
                // The tablet tooltip receives the rotation before Open, so it shows the tablet
                // turned the same way as the icon.
                tooltip.SetCustomRotation(rotation);
                tooltip.Open(this, rectTransform, offset, data);
                tooltip.ActivateSephiriteSelectGuide();
                break;
            }
            default:
                // Other item types use the plain item tooltip, which has no sephirite guide.
                UIManager.Instance.GetElement<UI_ItemTooltip>().Open(this, rectTransform, offset, data);
                break;
        }
    }
}
