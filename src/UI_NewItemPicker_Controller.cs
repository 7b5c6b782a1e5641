/*
 * Shows a cursor-following icon for the item currently held from one of six sources: inventory
 * icon, draggable temporary icon, sephirite reward, replenishment, sub bag or item-box icon. Each
 * Pick method stores its source and nulls the other five, so at most one Current property is set
 * at a time. Passing null to a Pick method empties the icon. Each Pick method sets the sprite,
 * size, rotation and usually the material once. Update then re-applies the rotation of whichever
 * source is active every frame and moves the icon to the mouse or to the selected UI object.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using FMODUnity;

public class UI_NewItemPicker_Controller : UIBase
{
    /// <summary>
    /// Every Pick method rewrites this image's sprite, size and rotation, and Update moves this
    /// object while something is held.
    /// </summary>
    public UnityEngine.UI.Image iconImage;

    /// <summary>
    /// Update uses this canvas's RectTransform and worldCamera to turn the mouse position into a
    /// world position, which requires the canvas to be in Screen Space - Camera mode.
    /// </summary>
    public Canvas parentCanvas;

    /// <summary>
    /// Used when an entity is found but has no Icon, so a held item never shows as a blank image.
    /// </summary>
    public Sprite defaultItemSprite;

    public StudioEventEmitter pickSound;

    /// <summary>
    /// Only the Pick methods can set these six properties, because their setters are private.
    /// </summary>
    public UI_NewInventoryIcon CurrentPickedUp { get; private set; }

    public UI_DraggableTempItemIcon CurrentDraggable { get; private set; }

    public UI_SephiriteRewardElement CurrentSephiriteReward { get; private set; }

    public UI_ReplenishmentIcon CurrentReplenishment { get; private set; }

    public UI_SubBagIcon CurrentSubBag { get; private set; }

    public UI_ItemIconDraggable CurrentItemBoxIcon { get; private set; }

    /// <summary>
    /// A stone tablet gets tabletMaterial when the ColorblindMode option is 0 and
    /// tabletMaterial_Colorblind for any other value. Other items get the image's default material.
    /// </summary>
    [Header("Colorblind mode for tablet")]
    public Material tabletMaterial;
    public Material tabletMaterial_Colorblind;

    /// <summary>
    /// True while any of the six sources is held. It is false after any Pick method is called with
    /// null.
    /// </summary>
    public bool CurrentAny
    {
        get
        {
            return CurrentPickedUp != null || CurrentDraggable != null || CurrentSephiriteReward != null || CurrentReplenishment != null || CurrentItemBoxIcon != null || CurrentSubBag != null;
        }
    }

    /// <summary>
    /// The else-if chain gives priority to the picked-up inventory icon, then the reward,
    /// draggable, sub bag, replenishment and item-box icon. Rotation is applied again every frame,
    /// so a rotation value that changes while the item is held shows up at once.
    /// </summary>
    private void Update()
    {
        bool setRotation = false;

        if (CurrentPickedUp != null)
        {
            setRotation = true;
            // Only items with a StoneTablet are rotated here. Other picked-up items keep the
            // rotation that PickItemIcon gave them.
            if (CurrentPickedUp.Item != null && CurrentPickedUp.Item.StoneTablet)
            {
                UpdateStoneTabletRotation(CurrentPickedUp.Item.StoneTablet.rotation);
            }
        }
        else if (CurrentSephiriteReward != null) {
            setRotation = true;
            // The reward is turned only if its entity exists, is a StoneTablet, and
            // IsTabletRotatable passes for this instance and the prefab flag. Otherwise it is
            // forced to 0, the same as in PickSephiriteReward.
            ItemEntity rewardEntity = ItemDatabase.FindItemById(CurrentSephiriteReward.reward.entityID);
            bool rewardRotatable = rewardEntity && rewardEntity.type == EItemType.StoneTablet &&
                DungeonManager.IsTabletRotatable(CurrentSephiriteReward.reward.instanceID, rewardEntity.resourcePrefab.GetComponent<StoneTablet>().isRotatable);
            UpdateStoneTabletRotation(rewardRotatable ? CurrentSephiriteReward.rotation : 0);

        }
        else if (CurrentDraggable != null)
        {
            setRotation = true;
            UpdateStoneTabletRotation(CurrentDraggable.Rotation);
        }
        else if(CurrentSubBag != null)
        {
            // Sub bags and item-box icons are always shown upright.
            setRotation = true;
            UpdateStoneTabletRotation(0);
        }
        else if(CurrentReplenishment != null)
        {
            setRotation = true;
            ItemEntity replenishmentEntity = CurrentReplenishment.Entity;
            // Unlike rewards, a replenishment is rotatable from the prefab's isRotatable flag
            // alone.
            bool replenishmentRotatable = replenishmentEntity && replenishmentEntity.type == EItemType.StoneTablet &&
                replenishmentEntity.resourcePrefab.GetComponent<StoneTablet>().isRotatable;
            UpdateStoneTabletRotation(replenishmentRotatable ? CurrentReplenishment.rotation : 0);
        }
        else if(CurrentItemBoxIcon != null)
        {
            setRotation = true;
            UpdateStoneTabletRotation(0);
        }

        // Screen Space - Camera
        if(setRotation)
        {
            // Mouse path: the screen point is converted to a local point in the canvas rect and
            // then back to world space, so the icon sits under the cursor.
            if(ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
            {
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parentCanvas.transform as RectTransform, UnityEngine.InputSystem.Mouse.current.position.ReadValue(), parentCanvas.worldCamera, out Vector2 pos);
                transform.position = parentCanvas.transform.TransformPoint(pos);
            }
            else
            {
                // Gamepad path: the icon jumps to the selected object and is then raised 20 units
                // on its anchored y. If nothing is selected, the icon stays where it was.
                if(EventSystem.current.currentSelectedGameObject)
                {
                    transform.position = EventSystem.current.currentSelectedGameObject.transform.position;
                    Vector2 anchoredPosition = rectTransform.anchoredPosition;
                    anchoredPosition.y += 20;
                    rectTransform.anchoredPosition = anchoredPosition;
                }
            }
        }
    }

    /// <summary>
    /// playSound lets a caller switch the held item without the pick sound.
    /// </summary>
    public void PickDraggable(UI_DraggableTempItemIcon instance, bool playSound = true)
    {
        if (playSound && pickSound)
            pickSound.Play();

        CurrentDraggable = instance;
        CurrentPickedUp = null;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = null;

        // Null clears the sprite, size and rotation but leaves the material as it was.
        if (CurrentDraggable == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0,0);
            iconImage.rectTransform.eulerAngles = new Vector3(0,0,0);
            return;
        }

        // An unknown entity ID leaves the sprite null, and the icon is still resized from its
        // preferred size.
        var entity = ItemDatabase.FindItemById(CurrentDraggable.EntityID);
        if (entity)
        {
            iconImage.sprite = entity.Icon;
            if(iconImage.sprite == null)
            {
                iconImage.sprite = defaultItemSprite;
            }
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
        }
        else
        {
            iconImage.sprite = null;
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
        }

        // The icon takes the preferred size of its sprite, so each item shows at its sprite's own
        // size.
        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);

        if (entity && entity.type == EItemType.StoneTablet)
        {
            int i = OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0);
            if (i == 0)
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
    /// A sub bag whose inventory is not pickable is refused before anything changes, so the
    /// previous item and sound stay as they were. A null instance passes the check and clears the
    /// icon.
    /// </summary>
    public void PickSubBagIcon(UI_SubBagIcon instance, bool playSound = true)
    {
        if(instance)
        {
            if(instance.Inventory)
            {
                if(instance.Inventory.IsPickable == false)
                {
                    return;
                }
            }
        }


        if (playSound && pickSound)
            pickSound.Play();

        CurrentSubBag = instance;
        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentItemBoxIcon = null;

        if (CurrentSubBag == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0,0);
            iconImage.rectTransform.eulerAngles = new Vector3(0,0,0);
            return;
        }

        // The item is looked up by the icon's X key in subBagMatrix. If the key is missing, only
        // an error is logged: the sub bag is already current, but the sprite, size and material
        // from the previous pick remain.
        if (CurrentSubBag.Inventory.subBagMatrix.TryGetValue(CurrentSubBag.X, out ItemMetadata	subBagItem))
        {
            var entity = ItemDatabase.FindItemById(subBagItem.entityID);
            if (entity)
            {
                iconImage.sprite = entity.Icon;

                // Sub bag icons always use rotation 0, which matches Update.
                int rotation = 0;

                iconImage.rectTransform.eulerAngles = new Vector3(0, 0, rotation * 90);

                if (iconImage.sprite == null)
                {
                    iconImage.sprite = defaultItemSprite;
                }
            }
            else
            {
                iconImage.sprite = null;
                iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            }

            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);

            if (entity && entity.type == EItemType.StoneTablet)
            {
                int i = OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0);
                if (i == 0)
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
        else
        {
            Debug.LogError("UI_NewItemPicker_Controller PickSubBagIcon : metadata not found");
        }
    }

    /// <summary>
    /// The sound plays before the pickability check, so a refused pick still makes the sound.
    /// instance.Inventory is dereferenced without a null check.
    /// </summary>
    public void PickItemIcon(UI_NewInventoryIcon instance, bool playSound = true)
    {
        if (playSound && pickSound)
            pickSound.Play();

        if (instance)
        {
            if (instance.Inventory.IsPickable == false)
            {
                return;
            }
        }


        // A null instance passes the check above and ends up clearing every source and the icon.
        CurrentPickedUp = instance;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = null;

        if (CurrentPickedUp == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0,0);
            iconImage.rectTransform.eulerAngles = new Vector3(0,0,0);
            return;
        }

        // An icon without an Item shows nothing and resets to the default material.
        if (CurrentPickedUp.Item != null)
        {
            var entity = CurrentPickedUp.Item.Entity;
            iconImage.sprite = entity.Icon;

            if (entity && entity.type == EItemType.StoneTablet)
            {
                int i = OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0);
                if (i == 0)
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

            if(CurrentPickedUp.Item.StoneTablet)
            {
                // Rotation is counted in quarter turns, so a tablet rotation of 3 gives 270
                // degrees. Non-tablet items keep the previous eulerAngles here.
                iconImage.rectTransform.eulerAngles = new Vector3(0, 0, CurrentPickedUp.Item.StoneTablet.rotation * 90);
            }

            if(iconImage.sprite == null)
            {
                iconImage.sprite = defaultItemSprite;
            }
        }
        else
        {
            iconImage.sprite = null;
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            iconImage.material = iconImage.defaultMaterial;
        }

        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);


    }

    /// <summary>
    /// Unlike the other Pick methods, this one plays no pick sound.
    /// </summary>
    public void PickSephiriteReward(UI_SephiriteRewardElement instance)
    {
        CurrentSephiriteReward = instance;
        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentReplenishment = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = null;

        if (CurrentSephiriteReward == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0,0);
            iconImage.rectTransform.eulerAngles = new Vector3(0,0,0);
            return;
        }

        SephiriteRewardMetadata reward = CurrentSephiriteReward.reward; 
        var entity = ItemDatabase.FindItemById(reward.entityID);
        if (entity)
        {
            iconImage.sprite = entity.Icon;

            // Starts at 0 so that non-tablets and non-rotatable tablets show upright.
            int rotation = 0;
            if (entity.type == EItemType.StoneTablet)
            {
                StoneTablet stoneTablet = entity.resourcePrefab.GetComponent<StoneTablet>();
                // Whether the tablet can rotate depends on this reward instance as well as the
                // prefab flag. When it cannot, the icon shows at rotation 0, as Update keeps it.
                bool isRotatable = DungeonManager.IsTabletRotatable(reward.instanceID, stoneTablet.isRotatable);
                if (isRotatable)
                {
                    rotation = instance.rotation;
                }
            }


            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, rotation * 90);

            if (iconImage.sprite == null)
            {
                iconImage.sprite = defaultItemSprite;
            }
        }
        else
        {
            iconImage.sprite = null;
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
        }

        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        if (entity && entity.type == EItemType.StoneTablet)
        {
            int i = OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0);
            if (i == 0)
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
    /// Always plays the sound when an emitter is assigned, because there is no playSound parameter.
    /// </summary>
    public void PickReplenishment(UI_ReplenishmentIcon instance)
    {
        if (pickSound)
            pickSound.Play();

        CurrentReplenishment = instance;
        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = null;

        if (CurrentReplenishment == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0,0);
            iconImage.rectTransform.eulerAngles = new Vector3(0,0,0);
            return;
        }

        ItemEntity entity = CurrentReplenishment.Entity; 
        if (entity)
        {
            iconImage.sprite = entity.Icon;

            int rotation = 0;
            if (entity.type == EItemType.StoneTablet)
            {
                // Rotatability comes only from the prefab flag, without the per-instance check
                // that rewards use.
                StoneTablet stoneTablet = entity.resourcePrefab.GetComponent<StoneTablet>();
                // A non-rotatable tablet is shown at 0 here and in Update.
                if (stoneTablet.isRotatable)
                {
                    rotation = instance.rotation;
                }
            }


            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, rotation * 90);

            if (iconImage.sprite == null)
            {
                iconImage.sprite = defaultItemSprite;
            }
        }
        else
        {
            iconImage.sprite = null;
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
        }

        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);

        if (entity && entity.type == EItemType.StoneTablet)
        {
            int i = OptionsBinding.Instance.Options.GetInt("ColorblindMode", 0);
            if (i == 0)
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
    /// Item-box icons are never rotated and always use the default material, even for stone
    /// tablets. This is the only Pick method whose null path also resets the material.
    /// </summary>
    public void PickItemBoxIcon(UI_ItemIconDraggable instance, bool playSound = true)
    {
        if (playSound && pickSound)
            pickSound.Play();


        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = instance;

        if (CurrentItemBoxIcon == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0,0);
            iconImage.rectTransform.eulerAngles = new Vector3(0,0,0);
            iconImage.material = iconImage.defaultMaterial;
            return;
        }

        // The entity is resolved from the metadata on the icon's Item.
        var entity = ItemDatabase.FindItemById(CurrentItemBoxIcon.Item.entityID);
        if (entity)
        {
            iconImage.sprite = entity.Icon;
            if(iconImage.sprite == null)
            {
                iconImage.sprite = defaultItemSprite;
            }
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
        }
        else
        {
            iconImage.sprite = null;
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
        }

        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        iconImage.material = iconImage.defaultMaterial;

    }

    /// <summary>
    /// Converts quarter turns to degrees on Z, so 1 gives 90 and 2 gives 180. It sets absolute
    /// eulerAngles, which overrides any rotation inherited from parents.
    /// </summary>
    void UpdateStoneTabletRotation(int rotation)
    {
        iconImage.rectTransform.eulerAngles = new Vector3(0, 0, rotation * 90);
    }
}
