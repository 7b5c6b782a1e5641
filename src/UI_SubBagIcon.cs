/*
 * Displays one sub-bag slot of a GridInventory, read from subBagMatrix at index X, and passes
 * pointer, drag, drop and selection input to subscribers through events. SetItemReference binds
 * the slot, and UpdateIcon draws the item's icon, background, sub icons and quantity, or an empty
 * slot. Update runs three per-frame effects: the pop scale from AddAnimation shrinking back, the
 * white overlay flash driven by flashCurve, and the selection highlight fading. It works with
 * UI_NewItemPicker and UI_NewItemPicker_Controller to pick the bag up on drag and release it on
 * disable, and it opens a tooltip chosen by item type.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class UI_SubBagIcon : MonoBehaviour, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
    /// <summary>
    /// Caches the cast transform on first use; it stays null if the object has no RectTransform.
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

    public UI_BratavexButton button;
    public CanvasGroup canvasGroup;

    public event System.Action OnDragStarted;
    public event System.Action OnDragEnded;

    public event System.Action<PointerEventData.InputButton, UI_SubBagIcon> OnClick;

    public event System.Action<UI_SubBagIcon> OnSelected;
    public event System.Action<UI_SubBagIcon> OnDeselected;

    public event System.Action<UI_SubBagIcon, PointerEventData> OnDroppedSomething;

    public UI_BaseTooltip LastTooltip { get; set; }
    public bool Showing { get; set; }




    public Image iconImage;
    public Image whiteIconImage;
    public Image[] subIconImages;
    public Image bgImage;
    public Image dualBgImage;
    public TextMeshProUGUI powerText;
    public TextMeshProUGUI quantityText;

    private int currentLevelValue = 0;
    /// <summary>
    /// A negative maximum means no maximum is set, so UpdateLevel shows only the signed level.
    /// </summary>
    private int maxLevelValue = -1;
    [Header("Virtual Level")]
    public bool showLevel = true;

    public Image selectedImage;
    /// <summary>
    /// Alpha starts at 0; ActivateSeletedImage raises it to 1, and Update fades it back while the
    /// icon is not selected.
    /// </summary>
    private Color selectedImageColor = new Color(0.5f, 1, 0.9f, 0);
    private bool isSelected = false;

    [Header("Rarity Charm BG")]
    public Sprite charmBGSprite_Common;
    public Sprite charmBGSprite_Uncommon;
    public Sprite charmBGSprite_Rare;
    public Sprite charmBGSprite_Legend;
    public Sprite charmBGSprite_UncommonDual;
    public Sprite charmBGSprite_RareDual;
    public Sprite charmBGSprite_LegendDual;

    [Header("Type BG")]
    public Sprite stoneTabletBGSprite;
    public Sprite miscBGSprite;
    public Sprite defaultBGSprite;

    private int virtualLevel = 0;

    public bool isIconFlashing = false;
    private float iconFlashingTimer = 0;
    [Header("Flashing Icon")]
    public AnimationCurve flashCurve = new AnimationCurve();
    /// <summary>
    /// CreateFlash sets only the color channels here, and Update eases the alpha.
    /// </summary>
    private Color whiteIconFlashColor = Color.clear;

    public Color maxLevelColor = Color.green;
    public Color maxLevelColor_Colorblind = new Color(15.0f / 255.0f, 147.0f / 255.0f, 255.0f / 255.0f);
    public Color minusLevelColor = Color.red;
    public Color minusLevelColor_Colorblind = new Color(248.0f / 255.0f, 244.0f / 255.0f, 17.0f / 255.0f);
    public Color overLevelColor = Color.yellow;
    public Color overLevelColor_Colorblind = new Color(107.0f / 255.0f, 88.0f / 255.0f, 4.0f / 255.0f);

    [Header("Colorblind mode for tablet")]
    public Material tabletMaterial;
    public Material tabletMaterial_Colorblind;

    public GridInventory Inventory { get; private set; }
    public sbyte X { get; private set; }





    /// <summary>
    /// This is optional; when it returns a transform, OpenTooltip attaches the tooltip to it.
    /// </summary>
    public System.Func<RectTransform> GetTooltipsParent;

    public void SetInteractable(bool interactable)
    {
        canvasGroup.interactable = interactable;
        // Blocking raycasts as well keeps a non-interactable icon from getting pointer, drag or
        // drop events.
        canvasGroup.blocksRaycasts = interactable;
    }

    private void OnEnable()
    {
        if(!button)
            button = GetComponent<UI_BratavexButton>();
        // This pairs with the unsubscribe in OnDisable, so each enable adds exactly one CanSelect
        // handler.
        button.CanSelect += CanSelect;

        if (selectedImage)
        {
            // Each enable starts with the highlight fully transparent.
            selectedImageColor.a = 0;
            selectedImage.color = selectedImageColor;
        }
    }

    private void OnDisable()
    {
        button.CanSelect -= CanSelect;
        Showing = false;

        // Resets the flash and selection so that a re-enabled icon starts plain.
        isIconFlashing = false;
        whiteIconFlashColor.a = 0;
        isSelected = false;
        if (selectedImage)
        {
            selectedImageColor.a = 0;
            selectedImage.color = selectedImageColor;
        }

        // Releases this icon from either picker that still holds it, so no picker keeps a disabled
        // slot as its current sub bag.
        if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentSubBag == this)
        {
            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickSubBagIcon(null, false);
        }
        if(UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentSubBag == this)
        {
            UIManager.Instance.GetElement<UI_NewItemPicker>().PickSubBagIcon(null, false);
        }
    }

    void Update()
    {
        // After AddAnimation sets 2.5, the scale drops by 4.7 per second and reaches 1 in about
        // 0.32 seconds, then snaps to exactly 1.
        Vector3 scale = iconImage.transform.localScale;
        if (scale.x > 1.0f)
        {
            scale.x -= Time.deltaTime * 4.7f;
        }
        else
        {
            scale.x = 1;
        }
        scale.y = scale.x;
        scale.z = scale.x;
        iconImage.transform.localScale = scale;



        float flashValue = 0;
        if (isIconFlashing)
        {
            if (flashCurve.length > 0)
            {
                iconFlashingTimer += Time.deltaTime;
                // The timer wraps at the curve's last key time, so the curve loops; with a last
                // key at 1 second, a timer of 2.25 reads the curve at 0.25.
                flashValue = flashCurve.Evaluate(iconFlashingTimer % flashCurve.keys[flashCurve.length - 1].time);
            }
        }
        // Alpha moves at most 1 per second toward the curve value, or toward 0 when not flashing,
        // so flashes fade both in and out.
        whiteIconFlashColor.a = Mathf.MoveTowards(whiteIconFlashColor.a, flashValue, Time.deltaTime);
        whiteIconImage.color = whiteIconFlashColor;

        if (selectedImage && !isSelected)
        {
            // The highlight fades at 3 per second, going from full to clear in about a third of a
            // second.
            selectedImageColor.a = Mathf.MoveTowards(selectedImageColor.a, 0, Time.deltaTime * 3);
            selectedImage.color = selectedImageColor;
        }
    }


    public void OnPointerClick(PointerEventData eventData)
    {
        // Only right clicks are raised here; left clicks arrive through OnButtonClick.
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            OnClick?.Invoke(eventData.button, this);
        }
    }
    #region Drag Drop
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            if (Inventory)
            {
                // A drag picks up only a slot that holds an item, and only while the controller
                // has nothing picked up.
                if (Inventory.subBagMatrix.TryGetValue(X, out ItemMetadata ientityRef))
                {
                    Showing = false;

                    if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp == null)
                    {
                        UIManager.Instance.GetElement<UI_NewItemPicker>().PickSubBagIcon(this, true);
                    }
                }
            }
        }
        // Raised for every drag start, even when nothing was picked up.
        OnDragStarted?.Invoke();
    }

    public void OnDrag(PointerEventData eventData)
    {
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Clears the picker's item icon on every drag end, before subscribers react.
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemIcon(null, true);
        OnDragEnded?.Invoke();
    }

    public void OnDrop(PointerEventData eventData)
    {
        OnDroppedSomething?.Invoke(this, eventData);
    }

    public void OnSelect(BaseEventData eventData)
    {
        OnSelected?.Invoke(this);
        // Selection opens the tooltip at once; deselection only clears Showing and notifies
        // subscribers.
        OpenTooltip();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
        OnDeselected?.Invoke(this);
    }
    #endregion

    public void SetItemReference(GridInventory inventory, sbyte x)
    {
        Inventory = inventory;
        X = x;
        // Redraws at once so that the icon matches the newly bound slot.
        UpdateIcon();
    }

    public void SetLevel(int level)
    {
        currentLevelValue = level;
        UpdateLevel();
    }

    public void SetMaxLevel(int maxLevel)
    {
        maxLevelValue = maxLevel;
        UpdateLevel();
    }

    /// <summary>
    /// For the text: it is blank when showLevel is off; with no maximum, 2 shows +2, -1 shows -1
    /// and 0 shows nothing; with a maximum of 5, 3 shows 3/5. The color is still set when the text
    /// is blank.
    /// </summary>
    private void UpdateLevel()
    {
        if (!showLevel)
        {
            powerText.text = "";
        }
        else if (maxLevelValue < 0)
        {
            if (currentLevelValue == 0)
            {
                powerText.text = "";
            }
            else
            {
                powerText.text = currentLevelValue.ToString("+0;-#");
            }
        }
        else
        {
            powerText.text = string.Format("{0}/{1}", currentLevelValue, maxLevelValue);
        }

        

        // The checks run in order: a negative level uses the minus color, a level above a set
        // maximum the over color, a level equal to it the max color, and anything else white, so
        // 6/5 counts as over-level and 5/5 as max.
        if (currentLevelValue < 0)
        {
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
                powerText.color = minusLevelColor;
            else
                powerText.color = minusLevelColor_Colorblind;
        }
        else if (currentLevelValue > maxLevelValue && maxLevelValue >= 0)
        {
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
                powerText.color = overLevelColor;
            else
                powerText.color = overLevelColor_Colorblind;
        }
        else if (currentLevelValue == maxLevelValue)
        {
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
                powerText.color = maxLevelColor;
            else
                powerText.color = maxLevelColor_Colorblind;
        }
        else
        {
            powerText.color = Color.white;
        }
    }

    public void UpdateIcon()
    {
        // Both lookup failures log an error and return, leaving the icon unchanged.
        if (Inventory == null)
        {
            Debug.LogError("UI_NewInventoryIcon UpdateIcon : Inventory is null");
            return;
        }

        if (Inventory.subBagMatrix.TryGetValue(X, out var ientityRef))
        {
            var entity = ItemDatabase.FindItemById(ientityRef.IEntityID);
            if (entity == null)
            {
                Debug.LogError("UI_NewInventoryIcon UpdateIcon : Entity not found : " + ientityRef.IEntityID);
                return;
            }

            // Clears leftover sub icons, so a charm with fewer sub icons than the previous item
            // shows none left over.
            foreach (Image v in subIconImages)
            {
                v.sprite = null;
            }

            SetIconSprite(entity.Icon);

            if (dualBgImage)
            {
                dualBgImage.enabled = entity.isDual;
            }

            // A dual sprite is used only for the item's own rarity: a dual Rare charm gets
            // charmBGSprite_RareDual, while a dual Common charm still gets charmBGSprite_Common.
            Sprite bgUncommon = (entity.rarity == EItemRarity.Uncommon) ? (entity.isDual ? charmBGSprite_UncommonDual : charmBGSprite_Uncommon) : charmBGSprite_Uncommon;
            Sprite bgRare = (entity.rarity == EItemRarity.Rare) ? (entity.isDual ? charmBGSprite_RareDual : charmBGSprite_Rare) : charmBGSprite_Rare;
            Sprite bgLegend = (entity.rarity == EItemRarity.Legend) ? (entity.isDual ? charmBGSprite_LegendDual : charmBGSprite_Legend) : charmBGSprite_Legend;
            bgImage.sprite = (entity.type) switch
            {
                EItemType.Charm => entity.rarity switch
                {
                    EItemRarity.Uncommon => bgUncommon,
                    EItemRarity.Rare => bgRare,
                    EItemRarity.Legend => bgLegend,
                    _ => charmBGSprite_Common,
                },
                EItemType.StoneTablet => stoneTabletBGSprite,
                EItemType.Misc => miscBGSprite,
                _ => defaultBGSprite,
            };

            if (entity.type == EItemType.Charm)
            {
                if (entity.resourcePrefab.TryGetComponent<Charm_Basic>(out var charm))
                {
                    // Sub icons beyond the length of subIconImages are logged and skipped.
                    for (int j = 0; j < charm.GetSubIconCount(); j++)
                    {
                        if (j >= subIconImages.Length)
                        {
                            Debug.LogError("UI_NewInventoryIcon UpdateIcon : Sub icon index out of range : " + j);
                        }
                        else
                        {
                            // Asks the charm for each sub icon with a default ItemPosition.
                            subIconImages[j].sprite = charm.GetSubIconImage(new ItemPosition(), false, j);
                            subIconImages[j].rectTransform.anchoredPosition = charm.GetSubIconImageOffset(j);
                        }
                    }
                }
            }


            ApplyIconMaterial(entity.type);



            int maxStack = ItemDatabase.MaxStackCount(entity.type);
            // Quantity shows only for stackable types: 3 of a maximum of 10 reads 3/10 when
            // showMaxQuantity is set, and 3 otherwise.
            if (maxStack > 1)
            {
                quantityText.gameObject.SetActive(true);
                if (entity.showMaxQuantity)
                {
                    quantityText.text = string.Format("{0}/{1}", ientityRef.quantity, maxStack);
                }
                else
                {
                    quantityText.text = string.Format("{0}", ientityRef.quantity);
                }
            }
            else
            {
                quantityText.gameObject.SetActive(false);
            }




            foreach (var v in subIconImages)
            {
                // Resizes after the sprites are set, so each size matches its current sprite,
                // including cleared ones.
                v.rectTransform.sizeDelta = new Vector2(v.preferredWidth, v.preferredHeight);
            }
        }
        else
        {
            // When there is no item at X, the slot is drawn as empty.
            UpdateIconAsEmpty();
        }
    }
    public void UpdateIconAsEmpty()
    {
        // Passing Misc gives the default material, which removes any tablet material.
        ApplyIconMaterial(EItemType.Misc);
        iconImage.sprite = null;
        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        foreach (var v in subIconImages)
        {
            v.sprite = null;
            // Cleared sub icons are sized at half their preferred size.
            v.rectTransform.sizeDelta = new Vector2(v.preferredWidth, v.preferredHeight) * 0.5f;
        }
        // The flash overlay shares the icon's sprite, which is cleared here.
        whiteIconImage.sprite = iconImage.sprite;
        quantityText.gameObject.SetActive(false);
        bgImage.sprite = defaultBGSprite;
        if (dualBgImage)
        {
            dualBgImage.enabled = false;
        }
    }

    public void OpenTooltip()
    {
        if (Inventory == null)
        {
            Debug.LogError("UI_NewInventoryIcon UpdateIcon : Inventory is null");
            return;
        }

        if (Inventory.subBagMatrix.TryGetValue(X, out var ientityRef))
        {
            var entity = ItemDatabase.FindItemById(ientityRef.IEntityID);
            if (entity == null)
            {
                Debug.LogError("UI_NewInventoryIcon UpdateIcon : Entity not found : " + ientityRef.IEntityID);
                return;
            }

            // Resolved once before the type switch; a null result leaves the tooltip where Open
            // places it.
            RectTransform uiTarget = GetTooltipsParent?.Invoke();

            switch (entity.type)
            {
                case EItemType.Charm:
                    // Each tooltip opens with this icon as opener and the same (15, 14) offset
                    // from it.
                    UIManager.Instance.GetElement<UI_CharmTooltip>().Open(this, rectTransform, new Vector2(15.0f, 14.0f), entity);
                    if (uiTarget != null)
                        UIManager.Instance.GetElement<UI_CharmTooltip>().AttachToUITarget(uiTarget);
                    break;
                case EItemType.StoneTablet:
                    UIManager.Instance.GetElement<UI_StoneTabletTooltip>().Open(this, rectTransform, new Vector2(15.0f, 14.0f), entity);
                    if (uiTarget != null)
                        UIManager.Instance.GetElement<UI_StoneTabletTooltip>().AttachToUITarget(uiTarget);
                    break;
                default:
                    UIManager.Instance.GetElement<UI_ItemTooltip>().Open(this, rectTransform, new Vector2(15.0f, 14.0f), entity);
                    if (uiTarget != null)
                        UIManager.Instance.GetElement<UI_ItemTooltip>().AttachToUITarget(uiTarget);
                    break;
            };
        }
    }

    public void ClearVirtualLevel()
    {
        // Resets the counter that AddVirtualLevel adds to.
        virtualLevel = 0;
    }

    public void AddVirtualLevel(int level)
    {
        virtualLevel += level;
    }



    public void CreateFlash(Color flashColor)
    {
        // Each call restarts the curve from its beginning.
        isIconFlashing = true;
        iconFlashingTimer = 0;

        // The current alpha is kept, so a new flash blends in from the present brightness.
        whiteIconFlashColor.r = flashColor.r;
        whiteIconFlashColor.g = flashColor.g;
        whiteIconFlashColor.b = flashColor.b;
    }

    public void ClearFlash()
    {
        // The overlay then fades out in Update at 1 per second.
        isIconFlashing = false;
        iconFlashingTimer = 0;
    }

    public void OnButtonClick()
    {
        // Raises the same OnClick event as a right click, marked as a left click.
        OnClick?.Invoke(PointerEventData.InputButton.Left, this);
    }







    private bool CanSelect()
    {
        UI_NewItemPicker picker = UIManager.Instance.GetElement<UI_NewItemPicker>();
        // Blocks selection while the picker holds something, so focus does not move during a pick.
        if (picker != null && picker.CurrentPickedUp != null)
        {
            return false;
        }
        return true;
    }

    void SetIconSprite(Sprite iconSprite)
    {
        iconImage.sprite = iconSprite;
        // Sizes the icon to the sprite's preferred width and height.
        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        whiteIconImage.sprite = iconImage.sprite;
    }
    public void ApplyIconMaterial(EItemType type)
    {
        if (type == EItemType.StoneTablet)
        {
            // The tablet material follows ColorblindMode at the time of the call; UpdateIcon
            // reapplies it on each redraw.
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
                iconImage.material = tabletMaterial;
            else
                iconImage.material = tabletMaterial_Colorblind;
        }
        else
        {
            iconImage.material = iconImage.defaultMaterial;
        }
    }

    public void ActivateSeletedImage()
    {
        if (!selectedImage)
            return;
        isSelected = true;
        // Shows the highlight at full strength; Update does not fade it while isSelected is true.
        selectedImageColor.a = 1;
        selectedImage.color = selectedImageColor;
    }

    public void DeactivateSeletedImage(bool immediately = false)
    {
        if (!selectedImage)
            return;
        // Without the immediately flag, the highlight fades out in Update; with it, the highlight
        // vanishes this frame.
        if (immediately)
        {
            selectedImageColor.a = 0;
            selectedImage.color = selectedImageColor;
        }
        isSelected = false;
    }

    public void AddAnimation()
    {
        // Update shrinks this back to 1.
        iconImage.transform.localScale = new Vector3(2.5f, 2.5f, 2.5f);
    }
}
