/*
 * Draws one inventory grid cell in a Unity UI from the item found at its bound slot (inventory
 * plus X, Y), covering the icon, background, sub icons, name, quantity and level text. UpdateIcon
 * does a full redraw when called. Update runs every frame to ease the icon scale back to 1, keep
 * charm and tablet rotation and materials in step with the item, and fade the flash,
 * condition-lock and selection overlays toward targets set by public flags. Pointer and selection
 * events are passed on through C# events. Drag start and drag end hand the icon to the item
 * picker, and CanSelect blocks selection while the picker holds something. Start installs state
 * machines on the condition and chain overlays, and these read the same flags.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Mirror;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Vector2 = UnityEngine.Vector2;

public class UI_NewInventoryIcon : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
    /// <summary>
    /// Caches the transform cast to RectTransform on first access; if the cast yields null, the
    /// lookup is retried on every access.
    /// </summary>
    public RectTransform rectTransform {
        get {
            if (!_rectTransform)
                _rectTransform = transform as RectTransform;
            return _rectTransform;
        }
    }

    public Image iconImage;

    public Image whiteIconImage;

    /// <summary>
    /// UpdateIcon clears these on every redraw and fills them by index from a charm's sub icons; an
    /// index past the array length is logged and skipped.
    /// </summary>
    public Image[] subIconImages;

    public Image bgImage;
    /// <summary>
    /// Optional; UpdateIcon enables it only when the item is dual and disables it for an empty
    /// slot.
    /// </summary>
    public Image dualBgImage;
    /// <summary>
    /// Optional; UpdateIcon only ever hides it, at the start of each redraw.
    /// </summary>
    public Image warningImage;

    [Header("Virtual Level")]
    public bool showLevel = true;
    /// <summary>
    /// Written by UpdateLevel, which sets both its text and its colour.
    /// </summary>
    public TextMeshProUGUI powerText;
    public TextMeshProUGUI multiplyText;
    public TextMeshProUGUI quantityText;

    public TextMeshProUGUI nameText;
    public bool useNameColor;

    public Color maxLevelColor = Color.green;
    public Color maxLevelColor_Colorblind = new Color(0.059f, 0.576f, 1.0f);
    public Color minusLevelColor = Color.red;
    public Color minusLevelColor_Colorblind = new Color(0.973f, 0.957f, 0.067f);
    public Color overLevelColor = Color.yellow;
    public Color overLevelColor_Colorblind = new Color(0.42f, 0.345f, 0.016f);
    /// <summary>
    /// -1 means no maximum; UpdateLevel then shows the signed level alone instead of "current/max".
    /// </summary>
    private int maxLevelValue = -1;
    /// <summary>
    /// Shown as "*N" only when positive.
    /// </summary>
    private int currentMultiplyValue = 0;
    private int currentLevelValue = 0;
    /// <summary>
    /// Quarter turns copied from a stone tablet; the icon is rotated rotation * 90 degrees, and
    /// UpdateIcon resets it to 0 before each redraw.
    /// </summary>
    public int rotation = 0;

    [Header("Rarity BG")]
    public bool useRarityBG;
    public Sprite commonBGSprite;
    public Sprite uncommonBGSprite;
    public Sprite rareBGSprite;
    public Sprite legendBGSprite;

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

    [Header("Flashing Icon")]
    public AnimationCurve flashCurve = new AnimationCurve();
    /// <summary>
    /// CreateFlash sets the RGB channels; Update animates the alpha, which drives the white
    /// overlay's visibility.
    /// </summary>
    private Color whiteIconFlashColor = Color.clear;
    public bool isIconFlashing = false;
    private float iconFlashingTimer = 0f;

    [Header("Ignore Criteria Visual")]
    public RectTransform ignoreCriteriaVisual;
	
    [Header("Condition Image")]
    public Animator2D_UI conditionImage;
    /// <summary>
    /// UpdateIcon sets this to true only for a charm with criteria, and it turns on the pulsing
    /// lock overlay in Update.
    /// </summary>
    public bool isConditionLockImageActivated = false;
    /// <summary>
    /// Read both by the condition state machine (IDLE/UNLOCK/UNLOCKED/LOCK) and by Update, which
    /// shows a steady 0.8 alpha instead of a pulse.
    /// </summary>
    public bool isConditionForceUnlocked = false;
    public AnimationCurve conditionCurve = new AnimationCurve();
    private Color conditionImageColor = new Color(1, 1, 1, 0);
    private float conditionImageTimer = 0;

    [Header("Chain Tied Up Image")]
    public Animator2D_UI chainTiedUpImage;
    /// <summary>
    /// While true, the condition overlay fades to 0 and the chain state machine moves toward
    /// TIEDUP.
    /// </summary>
    public bool isChainTiedUp = false;

    [Header("Selected Image")]
    public Animator2D_UI selectedImage;
    /// <summary>
    /// Alpha starts at 0; ActivateSeletedImage sets it to 1 at once and Update fades it back out.
    /// </summary>
    private Color selectedImageColor = new Color(0.5f, 1, 0.9f, 0);
    public bool isSelected = false;

    [Header("Disabled Material")]
    public bool isDisabledMaterialApplied = false;
    public Material disabledMaterial;

    [Header("Colorblind mode for tablet")]
    public Material tabletMaterial;
    public Material tabletMaterial_Colorblind;
    
    [Header("Mystic Highlight")]
    public Image mysticHighlightImage;
    public TMPro.TextMeshProUGUI mysticHighlightText;

    /// <summary>
    /// Tooltip open state; cleared on disable, on a left drag of an occupied slot, and on deselect.
    /// </summary>
    public bool Showing { get; set; } = false;
    public UI_BaseTooltip LastTooltip { get; set; } = null;
    
    public UI_BratavexButton button = null;

    public event Action OnDragStarted;
    public event Action OnDragEnded;
    public event Action<PointerEventData.InputButton, UI_NewInventoryIcon> OnClick;
    public event Action<UI_NewInventoryIcon> OnSelected;
    public event Action<UI_NewInventoryIcon> OnDeselected;
    public event Action<UI_NewInventoryIcon, PointerEventData> OnDroppedSomething;

    public GridInventory Inventory { get; private set; } = null;
    /// <summary>
    /// Stay at -1 until SetItemReference binds a slot.
    /// </summary>
    public SByte X { get; private set; } = -1;
    public SByte Y { get; private set; } = -1;

    /// <summary>
    /// Looked up again on every access, not cached, so it always reflects the inventory's current
    /// contents; null when no inventory is bound.
    /// </summary>
    public NewItemOwnInstance Item
    {
        get
        {
            if (!Inventory)
                return null;

            return Inventory.FindItem(X, Y);
        }
    }

    private void Start()
    {
        // The criteria lambdas read the fields each time they are evaluated, so later changes to
        // the flags drive both overlays without calling SetTransition again.
        List<FSMTransitionMetadata> conditionImageTransitions = new List<FSMTransitionMetadata>
        {
            // IDLE to UNLOCK by criteria enabled
            new FSMTransitionMetadata("IDLE", "UNLOCK", new FSMTransitionCriteria(() => { return isConditionForceUnlocked; }), activateOnEnd: false),
            // UNLOCK to UNLOCKED automatic
            new FSMTransitionMetadata("UNLOCK", "UNLOCKED", new FSMTransitionCriteria(() => { return true; }), activateOnEnd: true),
            // UNLOCKED to LOCK by criteria disabled
            new FSMTransitionMetadata("UNLOCKED", "LOCK", new FSMTransitionCriteria(() => { return !isConditionForceUnlocked; }), activateOnEnd: false),
            // LOCK to IDLE automatic
            new FSMTransitionMetadata("LOCK", "IDLE", new FSMTransitionCriteria(() => { return true; }), activateOnEnd: true),
        };
        conditionImage.SetTransition(conditionImageTransitions);

        List<FSMTransitionMetadata> chainTiedUpImageTransitions = new List<FSMTransitionMetadata>
        {
            // IDLE to TIE by criteria enabled
            new FSMTransitionMetadata("IDLE", "TIE", new FSMTransitionCriteria(() => { return isChainTiedUp; }), activateOnEnd: false),
            // TIE to TIEDUP automatic
            new FSMTransitionMetadata("TIE", "TIEDUP", new FSMTransitionCriteria(() => { return true; }), activateOnEnd: true),
            // TIEDUP to FREE by criteria disabled
            new FSMTransitionMetadata("TIEDUP", "FREE", new FSMTransitionCriteria(() => { return !isChainTiedUp; }), activateOnEnd: false),
            // FREE to IDLE automatic
            new FSMTransitionMetadata("FREE", "IDLE", new FSMTransitionCriteria(() => { return true; }), activateOnEnd: true),
        };
        chainTiedUpImage.SetTransition(chainTiedUpImageTransitions);
    }

    private void OnEnable()
    {
        // Falls back to a UI_BratavexButton on the same object. CanSelect is added here and
        // removed in OnDisable so that the handler registrations stay paired across enable cycles.
        if (!button)
        {
            button = GetComponent<UI_BratavexButton>();
        }

        button.CanSelect += CanSelect;
    }

    private void OnDisable()
    {
        button.CanSelect -= CanSelect;
        
        Showing = false;
        isIconFlashing = false;
        whiteIconFlashColor.a = 0;
        // If either picker is holding this icon when it is disabled, the picker is cleared so it
        // does not keep holding a hidden icon.
        if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp == this)
        {
            UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().PickItemIcon(null, false);
        }
        if (UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentPickedUp == this)
        {
            UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemIcon(null, false);
        }

        if (mysticHighlightImage)
        {
            mysticHighlightImage.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Snaps the overlays back to their entry state and zero alpha at once, skipping the fades
    /// Update would otherwise run. A state machine is reset only when it reports IsReady.
    /// </summary>
    public void ResetIconAnimation()
    {
        if (conditionImage.IsReady)
            conditionImage.SetEntryState();
        if (chainTiedUpImage.IsReady)
            chainTiedUpImage.SetEntryState();

        whiteIconFlashColor.a = 0;
        whiteIconImage.color = whiteIconFlashColor;

        conditionImageColor.a = 0;
        conditionImage.image.color = conditionImageColor;

        if (selectedImage)
        {
            isSelected = false;
            if (selectedImage.IsReady)
                selectedImage.SetEntryState();
            selectedImageColor.a = 0;
            selectedImage.image.color = selectedImageColor;
        }
    }

    private void Update()
    {
        //Cant' apply to Icons Transform due to Layout Group... nuts...

        // === ANIMATION ===
        float e = iconImage.transform.localScale.x;
        // Pop-in decay: AddAnimation sets the scale to 2.5, and it shrinks by 4.7 per second, so
        // it returns to 1 in about 0.32 s (1.5 / 4.7). A value that overshoots below 1 is snapped
        // to 1 on the next frame.
        if (e > 1f)
            e -= Time.deltaTime * 4.7f;
        else
            e = 1f;
        iconImage.transform.localScale = new Vector3(e, e, e);

        // Re-synced every frame so the display follows changes made elsewhere: charms stay
        // unrotated and turn grey when their effect is off, and tablets rotate by quarter turns
        // (rotation 3 gives 270 degrees) and turn grey when not applied.
        if (Item != null)
        {
            if (Item.Charm)
            {
                iconImage.rectTransform.localEulerAngles = new Vector3(0f, 0f, 0f);
                ApplyDisabledMaterial(EItemType.Charm, !Item.Charm.IsEffectEnabled);
            }

            if (Item.StoneTablet)
            {
                rotation = Item.StoneTablet.rotation;
                iconImage.rectTransform.localEulerAngles = new Vector3(0f, 0f, Item.StoneTablet.rotation * 90);
                ApplyDisabledMaterial(EItemType.StoneTablet, !Item.StoneTablet.IsApplied);
            }
        }
        else
        {
            iconImage.rectTransform.localEulerAngles = new Vector3(0f, 0f, 0f);
        }
        
        float icon_b;
        if (isIconFlashing)
        {
            // Loops the curve by wrapping the timer at the time of its last key. For example, with
            // the last key at 0.5 s, a timer of 1.2 s evaluates at 0.2 s. An empty curve gives a
            // target of 0.
            if (flashCurve.length > 0)
            {
                iconFlashingTimer += Time.deltaTime;
                icon_b = flashCurve.Evaluate(iconFlashingTimer %
                                                  flashCurve.keys[flashCurve.length - 1].time);
            }
            else
            {
                icon_b = 0;
            }
        }
        else
        {
            icon_b = 0;
        }

        // The alpha moves toward the target by at most 1 per second, so both the flash and
        // ClearFlash ease in and out instead of jumping.
        whiteIconFlashColor.a =
            Mathf.MoveTowards(whiteIconFlashColor.a, icon_b, Time.deltaTime);
        whiteIconImage.color = whiteIconFlashColor;

        float icon_c;
        // Condition overlay target: hidden while chained; a looped curve pulse while locked and
        // not force-unlocked; a steady 0.8 when force-unlocked; otherwise 0.
        if (isChainTiedUp)
        {
            icon_c = 0;
        }
        else
        {
            if (isConditionLockImageActivated && conditionCurve.length > 0)
            {
                if (!isConditionForceUnlocked)
                {
                    if (conditionCurve.length > 0)
                    {
                        conditionImageTimer += Time.deltaTime;
                        icon_c = conditionCurve.Evaluate(conditionImageTimer %
                                                         conditionCurve.keys[conditionCurve.length - 1].time);
                    }
                    else
                    {
                        icon_c = 0;
                    }
                }
                else
                {
                    icon_c = 0.8f;
                }
            }
            else
            {
                icon_c = 0f;
            }
        }

        // Fade speed is 1.5 per second while the lock is active and 3.75 per second otherwise. For
        // example, going from 0.8 to 0 takes about 0.53 s with the lock active and 0.21 s without
        // it.
        float d = 1.50f;
        if (isConditionLockImageActivated == false)
            d *= 2.5f;
        
        conditionImageColor.a =
            Mathf.MoveTowards(conditionImageColor.a, icon_c, Time.deltaTime * d);
        conditionImage.image.color = conditionImageColor;

        // Only fades out here; the fade-in is instant in ActivateSeletedImage.
        if (selectedImage)
        {
            if (isSelected == false)
            {
                selectedImageColor.a =
                    Mathf.MoveTowards(selectedImageColor.a, 0, Time.deltaTime * 3f);
                selectedImage.image.color = selectedImageColor;
            }
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
    }

    public void OnPointerUp(PointerEventData eventData)
    {
    }

    /// <summary>
    /// Only a right click raises OnClick here; OnButtonClick raises it with Left.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData) {
        if (eventData.button == PointerEventData.InputButton.Right)
        {
            OnClick?.Invoke(eventData.button, this);
        }
    }

    /// <summary>
    /// A left drag on an occupied slot closes the tooltip and hands this icon to UI_NewItemPicker,
    /// but only if UI_NewItemPicker_Controller is holding nothing. OnDragStarted fires for any
    /// button, even on an empty slot.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            if (Item != null)
            {
                Showing = false;
                if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentPickedUp == null)
                {
                    UIManager.Instance.GetElement<UI_NewItemPicker>().PickItemIcon(this, true);
                }
            }
        }
        OnDragStarted?.Invoke();
    }

    public void OnDrag(PointerEventData eventData)
    {

    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Clears the picker on every drag end, whatever button was used and whether or not the
        // drag picked anything up.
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
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
        OnDeselected?.Invoke(this);
    }

    /// <summary>
    /// Binds the slot and redraws at once. The coordinates are signed bytes, so they range from
    /// -128 to 127.
    /// </summary>
    public void SetItemReference(GridInventory inventory, SByte x, SByte y)
    {
        Inventory = inventory;
        X = x;
        Y = y;

        UpdateIcon();
    }

    /// <summary>
    /// SetLevel and SetMaxLevel both re-run UpdateLevel; SetMultiplyLevel touches only
    /// multiplyText.
    /// </summary>
    public void SetLevel(int level)
    {        
        currentLevelValue = level;
        UpdateLevel();
    }

    /// <summary>
    /// For example, 3 shows "*3", while 0 or a negative value clears the text.
    /// </summary>
    public void SetMultiplyLevel(int mul)
    {
        currentMultiplyValue = mul;
        if (multiplyText)
        {        
            if (currentMultiplyValue > 0)
                multiplyText.text = $"*{currentMultiplyValue}";
            else
                multiplyText.text = "";
        }
    }

    public void SetMaxLevel(int maxLevel)
    {
        maxLevelValue = maxLevel;
        UpdateLevel();
    }

    /// <summary>
    /// Text: empty when showLevel is false. With no maximum, "+0;-#" gives "+5" for 5 and "-2" for
    /// -2, and a zero level is hidden. With a maximum, the text is "3/5".
    /// </summary>
    private void UpdateLevel()
    {
        // Virtual Level Show text. If max level value is not set, show only current level value + (-) sign.
        if (!showLevel)
            powerText.text = "";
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
            powerText.text = $"{currentLevelValue}/{maxLevelValue}";
        }

        // Colour is set even when the text is hidden. The negative check comes first, so a level
        // of -1 with the unset maximum of -1 gets the minus colour, not the max-level colour. Each
        // branch swaps in the colourblind variant when the ColorblindMode option is non-zero.
        if (currentLevelValue < 0)
        {
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
            {
                powerText.color = minusLevelColor;
            }
            else
            {
                powerText.color = minusLevelColor_Colorblind;
            }
        }
        else if (currentLevelValue > maxLevelValue && maxLevelValue >= 0)
        {
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
            {
                powerText.color = overLevelColor;
            }
            else
            {
                powerText.color = overLevelColor_Colorblind;
            }
        }
        else if (currentLevelValue == maxLevelValue)
        {
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
            {
                powerText.color = maxLevelColor;
            }
            else
            {
                powerText.color = maxLevelColor_Colorblind;
            }
        }
        else
        {
            powerText.color = Color.white;
        }
    }

    /// <summary>
    /// Full redraw of the bound slot. It needs Inventory to be set, otherwise it logs an error and
    /// returns. The warning image, rotation and (on every path that gets that far) the condition
    /// flags are reset before the item-specific steps run.
    /// </summary>
    public void UpdateIcon()
    {
        if (Inventory == null)
        {
            Debug.LogError("UI_NewInventoryIcon UpdateIcon : Inventory is null");
            return;
        }

        NewItemOwnInstance itemDataInGrid = Inventory.FindItem(X, Y);

        if (warningImage)
        {
            warningImage.gameObject.SetActive(false);
        }

        rotation = 0;
        iconImage.rectTransform.localEulerAngles = new Vector3(0, 0, 0);

        // Empty slot: sprites are cleared and sized to their preferred size, the quantity and name
        // are blanked, and the default background is shown.
        if (itemDataInGrid == null)
        {
            isConditionLockImageActivated = false;
            isConditionForceUnlocked = false;
            
            ApplyDisabledMaterial(EItemType.Misc, false);
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta =
                new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);

            foreach (var subIcon in subIconImages)
            {
                subIcon.sprite = null;
                subIcon.rectTransform.sizeDelta = new(subIcon.preferredWidth, subIcon.preferredHeight);
                // Sub icons are halved only in the empty branch; an occupied slot resets them to
                // their full preferred size at the end.
                subIcon.rectTransform.sizeDelta *= 0.5f;
            }

            whiteIconImage.sprite = iconImage.sprite;
            
            quantityText.gameObject.SetActive(false);
            if (nameText)
            {
                nameText.text = "";
                nameText.color = Color.white;
            }

            bgImage.sprite = defaultBGSprite;
            if (dualBgImage)
            {
                dualBgImage.enabled = false;
            }
        }
        else
        {
	        var itemData = ItemDatabase.FindItemById(itemDataInGrid.EntityID);

            // An unknown entity id logs an error and returns early, so the sprites, text and
            // background from the previous draw stay on screen.
            if (itemData == null)
            {
                Debug.LogError("UI_NewInventoryIcon UpdateIcon : Entity not found : " + itemDataInGrid.EntityID);
                return;
            }

            if (nameText)
            {
                nameText.text = DungeonManager.GetItemName(itemDataInGrid.InstanceID, itemData ? itemData.Name : "ERROR ITEM");

                if (useNameColor)
                {
                    nameText.color = ItemDatabase.GetColorViaItemRarity(itemData.rarity);
                }
            }

            foreach (var subIcon in subIconImages)
            {
                subIcon.sprite = null;
            }

            SetIconSprite(itemData.Icon);

            if (dualBgImage)
            {
                dualBgImage.enabled = itemData.isDual;
            }

            // Type 0 and Potion items get no background at all. Any other item gets a sprite by
            // rarity, and an unlisted rarity falls back to the common sprite.
            if (useRarityBG)
            {
                if (itemData.type is 0 or EItemType.Potion)
                {
                    bgImage.enabled = false;
                    bgImage.sprite = null;
                }
                else
                {
                    bgImage.enabled = true;
                    bgImage.sprite = itemData.rarity switch
                    {
                        EItemRarity.Uncommon => uncommonBGSprite,
                        EItemRarity.Rare => rareBGSprite,
                        EItemRarity.Legend => legendBGSprite,
                        _ => commonBGSprite
                    };
                }
            }
            else
            {
                // The dual variant is used only when the rarity matches and the item is dual. For
                // example, a dual Rare charm gets charmBGSprite_RareDual. Common charms have no
                // dual variant.
                var localCharmBGSprite_Uncommon = itemData.rarity == EItemRarity.Uncommon && itemData.isDual ? charmBGSprite_UncommonDual : charmBGSprite_Uncommon;
                var localCharmBGSprite_Rare = itemData.rarity == EItemRarity.Rare && itemData.isDual ? charmBGSprite_RareDual : charmBGSprite_Rare;
                var localCharmBGSprite_Legend = itemData.rarity == EItemRarity.Legend && itemData.isDual ? charmBGSprite_LegendDual : charmBGSprite_Legend;

                bgImage.sprite = itemData.type switch
                {
                    EItemType.Charm => itemData.rarity switch
                    {
                        EItemRarity.Uncommon => localCharmBGSprite_Uncommon,
                        EItemRarity.Rare => localCharmBGSprite_Rare,
                        EItemRarity.Legend => localCharmBGSprite_Legend,
                        _ => charmBGSprite_Common
                    },
                    EItemType.StoneTablet => stoneTabletBGSprite,
                    EItemType.Misc => miscBGSprite,
                    _ => defaultBGSprite
                };
            }

            // Reset here so that non-charm items, and charms without criteria, end up with no
            // condition overlay.
            isConditionLockImageActivated = false;
            isConditionForceUnlocked = false;

            if (itemData.type == EItemType.Charm)
            {
                // Exceptions from the charm code are logged and caught, so the quantity and sub
                // icon sizing below still run.
                try
                {
                    if (itemDataInGrid.Charm != null)
                    {
	                    var charmData = itemDataInGrid.Charm;
                        
                        // A custom icon from the charm, based on its grid position, replaces the
                        // database icon when one exists.
                        var customSprite = charmData.GetCustomIcon(itemDataInGrid.Position, (bool)charmData);
                        if (customSprite != null)
                        {
                            SetIconSprite(customSprite);
                        }
                        else
                        {
                            SetIconSprite(itemData.icon);
                        }

                        for (int i = 0; i < charmData.GetSubIconCount(); i++)
                        {
                            if (i >= subIconImages.Length)
                            {
                                Debug.LogError("UI_NewInventoryIcon UpdateIcon : Sub icon index out of range : " + i);
                                continue;
                            }

                            subIconImages[i].sprite = charmData.GetSubIconImage(itemDataInGrid.Position, (bool)charmData, i);
                            subIconImages[i].rectTransform.anchoredPosition = charmData.GetSubIconImageOffset(i);
                        }

                        bool forceUnlocked = false;
                        // Ignore criteria
                        if (charmData.Inventory && charmData.Inventory.ignoreCriteriaMatrix.TryGetValue(new ItemPosition(itemDataInGrid.XIdx, itemDataInGrid.YIdx), out var ignoreCriteria))
                        {
                            forceUnlocked = ignoreCriteria > 0;
                        }
                        
                        // With criteria present, the lock overlay is active. It shows as unlocked
                        // when the criteria accept this position or the position is forced;
                        // without a charm inventory, it always stays locked.
                        if (charmData.criteria != null)
                        {
                            isConditionLockImageActivated = true;
                            if (charmData.Inventory)
                            {
                                isConditionForceUnlocked =
                                    charmData.criteria.IsActivePosition(itemDataInGrid, charmData.Inventory, new ItemPosition(itemDataInGrid.XIdx, itemDataInGrid.YIdx)) || forceUnlocked;
                            }
                            else
                            {
                                isConditionForceUnlocked = false;
                            }
                        }

                        if (!charmData.Inventory)
                        {
	                        Debug.LogError("UI_NewInventoryIcon UpdateIcon : Charm inventory is null");
                        }

                        ApplyDisabledMaterial(itemData.type, !charmData.IsEffectEnabled);
                    }
                    else
                    {
                        // When there is no live charm instance, sub icons come from the prefab's
                        // Charm_Basic at a default position, and the icon is never greyed.
                        if (itemData.resourcePrefab.TryGetComponent<Charm_Basic>(out var charmData))
                        {
                            for (int i = 0; i < charmData.GetSubIconCount(); i++)
                            {
                                if (i >= subIconImages.Length)
                                {
                                    Debug.LogError("UI_NewInventoryIcon UpdateIcon : Sub icon index out of range : " + i);
                                    continue;
                                }

                                subIconImages[i].sprite = charmData.GetSubIconImage(new ItemPosition(), false, i);
                                subIconImages[i].rectTransform.anchoredPosition = charmData.GetSubIconImageOffset(i);
                            }
                        }
                        ApplyDisabledMaterial(itemData.type, false);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("UI_NewInventoryIcon UpdateIcon : Error updating charm : " + e.Message + " ///// " + e.StackTrace);
                    Debug.LogException(e);
                }
            }
            else if (itemData.type == EItemType.StoneTablet)
            {
                try
                {
                    if (itemDataInGrid.StoneTablet != null)
                    {
                        // Same rotation and material rule as in Update, applied at once so the
                        // first frame is already correct.
                        rotation = itemDataInGrid.StoneTablet.rotation;
                        iconImage.rectTransform.localEulerAngles = new Vector3(0f, 0f, Item.StoneTablet.rotation * 90);
                        ApplyDisabledMaterial(itemData.type, !itemDataInGrid.StoneTablet.IsApplied);
                    }
                    else
                    {
                        ApplyDisabledMaterial(itemData.type, false);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("UI_NewInventoryIcon UpdateIcon : Error updating stone tablet : " + e.Message + " ///// " + e.StackTrace);
                    Debug.LogException(e);
                }

            }
            else
            {
                ApplyDisabledMaterial(itemData.type, false);
            }
	        
            // Quantity is shown only when the type can stack beyond 1. For example, 3 items with a
            // maximum of 10 show "3/10" if showMaxQuantity is set, and "3" otherwise.
            int maxquantity = ItemDatabase.MaxStackCount(itemData.type);
            if (maxquantity > 1)
            {
                quantityText.gameObject.SetActive(true);

                bool showMaxQuantity = itemDataInGrid.Entity.showMaxQuantity;
                if (showMaxQuantity)
                    quantityText.text = $"{itemDataInGrid.Quantity}/{maxquantity}";
                else
                    quantityText.text = $"{itemDataInGrid.Quantity}";
            }
            else
            {
                quantityText.gameObject.SetActive(false);
            }

            // Runs after all sub icon sprites are assigned, so each one is sized to its new
            // sprite.
            foreach (UnityEngine.UI.Image subIcon in subIconImages)
            {
                subIcon.rectTransform.sizeDelta = new(subIcon.preferredWidth, subIcon.preferredHeight);
            }
        }
    }

    /// <summary>
    /// Only changes the virtualLevel counter; nothing here reads it.
    /// </summary>
    public void ClearVirtualLevel()
    {
        virtualLevel = 0;
    }
    
    public void AddVirtualLevel(int level)
    {
        virtualLevel += level;
    }

    /// <summary>
    /// Restarts the curve from time 0 and sets only the RGB channels; the alpha carries on from its
    /// current value and eases toward the curve.
    /// </summary>
    public void CreateFlash(Color flashColor)
    {
        isIconFlashing = true;
        iconFlashingTimer = 0f;
        whiteIconFlashColor.r = flashColor.r;
        whiteIconFlashColor.g = flashColor.g;
        whiteIconFlashColor.b = flashColor.b;
    }

    /// <summary>
    /// Sets the flash target to 0; Update fades the white overlay out at up to 1 per second.
    /// </summary>
    public void ClearFlash() {
        isIconFlashing = false;
        iconFlashingTimer = 0f;
    }

    /// <summary>
    /// The flag drives the chain state machine into TIE and, while set, hides the condition
    /// overlay.
    /// </summary>
    public void ChainTiedUp()
    {
        isChainTiedUp = true;
    }

    public void ChainFree()
    {
        isChainTiedUp = false;
    }

    /// <summary>
    /// Shows the selection at full alpha at once; the icon holds it until it is deactivated.
    /// </summary>
    public void ActivateSeletedImage()
    {
        if (!selectedImage)
            return;

        isSelected = true;
        selectedImageColor.a = 1.0f;
        selectedImage.image.color = selectedImageColor;
    }

    /// <summary>
    /// With immediately set, the alpha drops to 0 now; otherwise Update fades it at 3 per second,
    /// taking about 0.33 s from full.
    /// </summary>
    public void DeactivateSeletedImage(bool immediately = false)
    {
        if (!selectedImage)
            return;

        if (immediately)
        {
            selectedImageColor.a = 0.0f;
            selectedImage.image.color = selectedImageColor;
        }

        isSelected = false;
    }

    public void OnButtonClick()
    {
        OnClick?.Invoke(PointerEventData.InputButton.Left, this);
    }

    /// <summary>
    /// Blocks selection while UI_NewItemPicker is holding an icon; if the picker element is absent,
    /// selection is allowed.
    /// </summary>
    private bool CanSelect()
    {
        UI_NewItemPicker newItemPicker = UIManager.Instance.GetElement<UI_NewItemPicker>();
        if (newItemPicker != null && newItemPicker.CurrentPickedUp != null)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sizes the icon to the sprite's preferred size and copies the sprite onto the white overlay,
    /// so the flash matches the icon's outline.
    /// </summary>
    private void SetIconSprite(Sprite iconSprite)
    {
        iconImage.sprite = iconSprite;
        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        whiteIconImage.sprite = iconImage.sprite;
    }

    /// <summary>
    /// ignoreCriteriaVisual must be assigned, since it is dereferenced without a check.
    /// </summary>
    public void SetIgnoreCriteriaVisual(bool ignore)
    {
        ignoreCriteriaVisual.gameObject.SetActive(ignore);
    }

    /// <summary>
    /// Priority: the disabled material wins; otherwise tablets get the normal or colourblind tablet
    /// material, and everything else gets the default material. Update calls this every frame for
    /// charms and tablets.
    /// </summary>
    public void ApplyDisabledMaterial(EItemType type, bool isDisabled)
    {
        isDisabledMaterialApplied = isDisabled;
        if (isDisabled)
        {
            iconImage.material = disabledMaterial;
        }
        else if (type == EItemType.StoneTablet)
        {
            if (OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0) == 0)
            {
                iconImage.material = tabletMaterial;
            }
            else
            {
                iconImage.material = tabletMaterial_Colorblind;
            }
        }
        else
        {
            iconImage.material = iconImage.defaultMaterial;
        }
    }

    /// <summary>
    /// Starts the pop-in that Update shrinks back to scale 1.
    /// </summary>
    public void AddAnimation()
    {
        iconImage.transform.localScale = new Vector3(2.5f, 2.5f, 2.5f);
    }

    /// <summary>
    /// Both parts are optional, and the text is set even when the highlight is being hidden.
    /// </summary>
    public void SetMysticHighlight(bool isHighlight, string text)
    {
        if (mysticHighlightImage)
            mysticHighlightImage.gameObject.SetActive(isHighlight);
        if (mysticHighlightText)
            mysticHighlightText.text = text;
    }
}
