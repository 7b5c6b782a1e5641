using System;
using FMODUnity;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Icon of one item given as plain data (ItemMetadata): journal, item box, shop lists, rewards,
/// recipes. Shows the item's icon, quantity and favourite mark; selecting it opens the tooltip
/// that fits the item (charm, stone tablet or other item), clicking it calls the owner's callback
/// with the mouse button (a submit counts as the left button).
/// </summary>
public class UI_ItemIcon : MonoBehaviour, IPointerClickHandler, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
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
    public TextMeshProUGUI quantityText;
    public GameObject favoriteMark;

    [Header("Rarity BG")]
    public bool useRarityBG;
    public Sprite commonBGSprite;
    public Sprite uncommonBGSprite;
    public Sprite rareBGSprite;
    public Sprite legendBGSprite;
    public Sprite eternalBGSprite;

    [Header("Tooltip")]
    public bool showTooltip = true;
    public bool showCategory;
    public bool showFavorGuide;
    public bool showFavorGuide_ItemBox;
    [Tooltip("툴팁을 붙일 위치. 비어 있으면 아이콘 옆에 뜬다.")]
    public RectTransform tooltipPosition;

    [Header("Sound")]
    public StudioEventEmitter favoriteSound;

    /// <summary>
    /// Quarter turns of a stone tablet's icon.
    /// </summary>
    public int rotation;

    /// <summary>
    /// The item shown; entityID -1 for an empty icon.
    /// </summary>
    public ItemMetadata Item { get; private set; } = new ItemMetadata(0, -1, 0);

    /// <summary>
    /// True after SetItemToUnkown, until the next SetItem.
    /// </summary>
    public bool IsUnknown { get; private set; }

    public bool IsFavorite { get; private set; }

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    private Action<PointerEventData.InputButton, UI_ItemIcon> onClick;
    private bool ignoreOnClick;
    private Button button;

    protected virtual void Awake()
    {
        // The button (if any) turns left clicks and submits into a left click.
        button = GetComponent<Button>();
        if (button)
        {
            button.onClick.AddListener(() => InvokeClick(PointerEventData.InputButton.Left));
        }
    }

    protected virtual void OnDisable()
    {
        Showing = false;
    }

    public virtual void OnPointerClick(PointerEventData eventData)
    {
        // Left clicks reach the callback through the button when there is one.
        if (eventData.button == PointerEventData.InputButton.Left && button)
        {
            return;
        }

        InvokeClick(eventData.button);
    }

    protected void InvokeClick(PointerEventData.InputButton inputButton)
    {
        if (ignoreOnClick)
        {
            return;
        }

        onClick?.Invoke(inputButton, this);
    }

    public void OnSelect(BaseEventData eventData)
    {
        OpenTooltip();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }

    /// <summary>
    /// Shows the item with its click callback (null for none); the icon stops being unknown.
    /// </summary>
    public void SetItem(ItemMetadata item, Action<PointerEventData.InputButton, UI_ItemIcon> onClick = null)
    {
        Item = item;
        this.onClick = onClick;
        IsUnknown = false;
        UpdateIcon();
    }

    /// <summary>
    /// Hides what the item is (not discovered yet): the given sprite, no quantity, no favourite
    /// mark and no tooltip.
    /// </summary>
    public void SetItemToUnkown(Sprite unknownSprite)
    {
        IsUnknown = true;
        if (iconImage)
        {
            iconImage.enabled = true;
            iconImage.sprite = unknownSprite;
            iconImage.rectTransform.localEulerAngles = Vector3.zero;
            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        }

        if (quantityText)
        {
            quantityText.text = "";
        }

        SetFavoriteMark(false);

        if (Showing)
        {
            Showing = false;
        }
    }

    public void SetFavorite(bool isFavorite, bool fromClick = false)
    {
        IsFavorite = isFavorite;
        SetFavoriteMark(isFavorite && !IsUnknown);

        if (fromClick && favoriteSound)
        {
            favoriteSound.Play();
        }
    }

    private void SetFavoriteMark(bool active)
    {
        if (favoriteMark)
        {
            favoriteMark.SetActive(active);
        }
    }

    public void SetIgnoreOnClick(bool ignore)
    {
        ignoreOnClick = ignore;
    }

    public void ClearOnClickCallback()
    {
        onClick = null;
    }

    /// <summary>
    /// Redraws the icon from Item and rotation (an unknown icon keeps its unknown sprite).
    /// </summary>
    public void UpdateIcon()
    {
        if (IsUnknown)
        {
            return;
        }

        ItemEntity entity = Item.entityID >= 0 ? ItemDatabase.FindItemById(Item.entityID) : null;

        if (iconImage)
        {
            if (entity)
            {
                iconImage.enabled = true;
                iconImage.sprite = entity.Icon;
                // Only stone tablets turn; the rest always stand upright.
                int turns = entity.type == EItemType.StoneTablet ? rotation : 0;
                iconImage.rectTransform.localEulerAngles = new Vector3(0f, 0f, turns * 90);
                iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
            }
            else
            {
                iconImage.sprite = null;
                iconImage.enabled = false;
            }
        }

        if (quantityText)
        {
            quantityText.text = entity && Item.quantity > 1 ? Item.quantity.ToString() : "";
        }

        if (bgImage && useRarityBG && entity)
        {
            bgImage.sprite = GetRarityBG(entity.rarity);
        }

        if (!entity)
        {
            SetFavoriteMark(false);
        }

        // A tooltip showing the old item shows the new one.
        if (Showing && LastTooltip && LastTooltip.IsOpened)
        {
            OpenTooltip();
        }
    }

    private Sprite GetRarityBG(EItemRarity rarity)
    {
        switch (rarity)
        {
            case EItemRarity.Uncommon:
                return uncommonBGSprite ? uncommonBGSprite : commonBGSprite;
            case EItemRarity.Rare:
                return rareBGSprite ? rareBGSprite : commonBGSprite;
            case EItemRarity.Legend:
                return legendBGSprite ? legendBGSprite : commonBGSprite;
            case EItemRarity.Eternal:
                return eternalBGSprite ? eternalBGSprite : commonBGSprite;
            default:
                return commonBGSprite;
        }
    }

    /// <summary>
    /// Opens the tooltip that fits the item beside the icon, or at tooltipPosition when set.
    /// </summary>
    public void OpenTooltip()
    {
        if (!showTooltip || IsUnknown || Item.entityID < 0 || !UIManager.Instance)
        {
            return;
        }

        ItemEntity entity = ItemDatabase.FindItemById(Item.entityID);
        if (!entity)
        {
            return;
        }

        Vector2 offset = rectTransform ? rectTransform.sizeDelta * 0.5f : Vector2.zero;
        switch (entity.type)
        {
            case EItemType.Charm:
            {
                var tooltip = UIManager.Instance.GetElement<UI_CharmTooltip>();
                tooltip.Open(this, rectTransform, offset, Item);
                if (tooltipPosition)
                {
                    tooltip.AttachToUITarget(tooltipPosition);
                }

                if (showCategory)
                {
                    tooltip.ActivateCategorySet(false);
                }

                if (showFavorGuide)
                {
                    if (showFavorGuide_ItemBox)
                    {
                        tooltip.ActivateFavorGuide_ItemBox();
                    }
                    else
                    {
                        tooltip.ActivateFavorGuide();
                    }
                }
                break;
            }
            case EItemType.StoneTablet:
            {
                var tooltip = UIManager.Instance.GetElement<UI_StoneTabletTooltip>();
                tooltip.SetCustomRotation(rotation);
                tooltip.Open(this, rectTransform, offset, Item);
                if (tooltipPosition)
                {
                    tooltip.AttachToUITarget(tooltipPosition);
                }

                if (showFavorGuide)
                {
                    tooltip.ActivateFavorGuide();
                }
                break;
            }
            default:
            {
                var tooltip = UIManager.Instance.GetElement<UI_ItemTooltip>();
                tooltip.Open(this, rectTransform, offset, Item);
                if (tooltipPosition)
                {
                    tooltip.AttachToUITarget(tooltipPosition);
                }
                break;
            }
        }
    }
}
