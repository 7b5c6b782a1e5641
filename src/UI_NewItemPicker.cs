/*
 * Shows a single cursor icon for whatever UI element the player has picked up and moves it with
 * the mouse. It handles seven kinds of source: inventory icons, sub bags, temporary draggables,
 * sephirite rewards, shop replenishments, item box icons and player skills. Each Pick method
 * stores its own argument and clears the other six references, so at most one is set. It then sets
 * up iconImage's sprite, size, rotation and material. Update re-applies the held item's rotation
 * in quarter turns every frame and moves the picker to the mouse. Passing null to a Pick method
 * drops the pick and shrinks the icon to zero size.
 */
using UnityEngine;
using UnityEngine.UI;

public class UI_NewItemPicker : UIBase
{
    /// <summary>
    /// The setters are private, so only the Pick methods change these seven references, and each of
    /// those methods leaves at most one of them non-null.
    /// </summary>
    public UI_PlayerSkillIcon CurrentPlayerSkill { get; private set; } = null;
    public UI_NewInventoryIcon CurrentPickedUp { get; private set; } = null;
    public UI_SubBagIcon CurrentSubBag { get; private set; } = null;
    public UI_DraggableTempItemIcon CurrentDraggable { get; private set; } = null;
    public UI_SephiriteRewardElement CurrentSephiriteReward { get; private set; } = null;
    public UI_ReplenishmentIcon CurrentReplenishment { get; private set; } = null;
    public UI_ItemIconDraggable CurrentItemBoxIcon { get; private set; } = null;

    /// <summary>
    /// True while anything is held. The result does not depend on the order the seven fields are
    /// checked in.
    /// </summary>
    public bool CurrentAny
    {
        get
        {
            return CurrentPickedUp != null || CurrentDraggable != null ||
                CurrentSephiriteReward != null || CurrentReplenishment != null ||
                CurrentItemBoxIcon != null || CurrentSubBag != null || CurrentPlayerSkill != null;
        }
    }

    /// <summary>
    /// Every Pick call rewrites this Image's sprite, sizeDelta and usually its rotation and
    /// material.
    /// </summary>
    public UnityEngine.UI.Image iconImage;
    public Canvas parentCanvas;
    /// <summary>
    /// Fallback used when a resolved item entity has no Icon sprite. Sub bag picks do not use it.
    /// </summary>
    public Sprite defaultItemSprite;
    public FMODUnity.StudioEventEmitter pickSound;
    /// <summary>
    /// Stone tablet icons get tabletMaterial when the ColorblindMode option is 0, and
    /// tabletMaterial_Colorblind for any other value.
    /// </summary>
    [Header("Colorblind mode for tablet")]
    public UnityEngine.Material tabletMaterial;
    public UnityEngine.Material tabletMaterial_Colorblind;

    // Coordinates Update
    private void Update()
    {
        // Since at most one reference is set, only one branch runs. Each branch fixes the icon's
        // rotation for that kind of pick and marks that the cursor should be followed.
        bool hasPickedUpItem = false;

        if (CurrentPickedUp != null)
        {
            hasPickedUpItem = true;
            // The angle is read from the item's StoneTablet component every frame, so rotating the
            // held tablet shows at once. Non-tablet items keep whatever angle the icon already
            // has.
            if (CurrentPickedUp.Item != null && CurrentPickedUp.Item.StoneTablet)
            {
                UpdateStoneTabletRotation(CurrentPickedUp.Item.StoneTablet.rotation);
            }
        }
        else if (CurrentSephiriteReward != null)
        {
            hasPickedUpItem = true;
            ItemEntity rewardEntity = ItemDatabase.FindItemById(CurrentSephiriteReward.reward.entityID);
            // A reward keeps its own rotation only if it resolves to a stone tablet and
            // DungeonManager.IsTabletRotatable accepts its instance ID and the prefab's
            // isRotatable flag. The && short-circuit keeps GetComponent from running on a missing
            // entity. Otherwise 0 is used.
            bool rewardRotatable = rewardEntity && rewardEntity.type == EItemType.StoneTablet &&
                DungeonManager.IsTabletRotatable(CurrentSephiriteReward.reward.instanceID, rewardEntity.resourcePrefab.GetComponent<StoneTablet>().isRotatable);
            UpdateStoneTabletRotation(rewardRotatable ? CurrentSephiriteReward.rotation : 0);
        }
        else if (CurrentDraggable != null)
        {
            hasPickedUpItem = true;
            // Draggables apply their Rotation without any tablet or rotatability check.
            UpdateStoneTabletRotation(CurrentDraggable.Rotation);
        }
        else if (CurrentReplenishment != null)
        {
            hasPickedUpItem = true;
            ItemEntity replenishmentEntity = CurrentReplenishment.Entity;
            // Replenishments consult only the prefab's isRotatable flag, with no DungeonManager
            // check, unlike rewards.
            bool replenishmentRotatable = replenishmentEntity && replenishmentEntity.type == EItemType.StoneTablet &&
                replenishmentEntity.resourcePrefab.GetComponent<StoneTablet>().isRotatable;
            UpdateStoneTabletRotation(replenishmentRotatable ? CurrentReplenishment.rotation : 0);
        }
        else if (CurrentSubBag != null)
        {
            hasPickedUpItem = true;
            // Sub bags, player skills and item box icons are forced upright every frame.
            UpdateStoneTabletRotation(0);
        }
        else if (CurrentPlayerSkill != null)
        {
            hasPickedUpItem = true;
            UpdateStoneTabletRotation(0);
        }
        else if (CurrentItemBoxIcon != null)
        {
            hasPickedUpItem = true;
            UpdateStoneTabletRotation(0);
        }

        // When nothing is held, the picker is not moved and stays wherever it last was.
        if (hasPickedUpItem)
        {
            Vector2 pos;
            // Converts the mouse's screen position into the canvas's local space using the
            // canvas's camera. The next line turns it back into world space, so the picker's world
            // position lands under the cursor.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parentCanvas.transform as RectTransform, UnityEngine.InputSystem.Mouse.current.position.ReadValue(), parentCanvas.worldCamera, out pos);
            transform.position = parentCanvas.transform.TransformPoint(pos);
        }
    }

    /// <summary>
    /// Plays the pick sound unless playSound is false. A null instance clears every pick.
    /// </summary>
    public void PickDraggable(UI_DraggableTempItemIcon instance, bool playSound = true)
    {
        if (playSound && pickSound)
        {
            pickSound.Play();
        }
        
        CurrentPlayerSkill = null;
        CurrentPickedUp = null;
        CurrentDraggable = instance;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentItemBoxIcon = null;
        CurrentSubBag = null;
        // Zero sizeDelta hides the icon. The material is left as it was.
        if (CurrentDraggable == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0, 0);
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            return;
        }
        // An unknown EntityID leaves the sprite null. Sizing and material selection still run
        // after that.
        ItemEntity entity = ItemDatabase.FindItemById(CurrentDraggable.EntityID);
        if (entity)
        {
            iconImage.sprite = entity.Icon;
            if (iconImage.sprite == null)
            {
                iconImage.sprite = defaultItemSprite;
            }
            // Reset to upright here. Update then applies CurrentDraggable.Rotation on the next
            // frame.
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
        }
        else
        {
            iconImage.sprite = null;
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
        }
        
        // Sized from the new sprite's preferred size, so this must come after the sprite is
        // assigned. A null sprite gives a preferred size of 0, which hides the icon.
        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
        if (entity && entity.type == EItemType.StoneTablet)
        {
            // The colorblind option is read at pick time. Changing it while something is held has
            // no effect until the next pick.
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
            // Restoring the Image's default material keeps a tablet material from a previous pick
            // from carrying over.
            iconImage.material = iconImage.defaultMaterial;
        }
    }

    public void PickSubBagIcon(UI_SubBagIcon instance, bool playSound = true)
    {
        // A non-pickable sub bag inventory makes the call return before the sound plays or any
        // reference changes, so the previous pick stays. A null instance passes this check and
        // clears the pick.
        if (instance && instance.Inventory && !instance.Inventory.IsPickable)
        {
            return;
        }
        
        if (playSound && pickSound)
        {
            pickSound.Play();
        }

        CurrentSubBag = instance;
        CurrentPlayerSkill = null;
        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentItemBoxIcon = null;
        if (CurrentSubBag == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0, 0);
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            return;
        }
        // The sub bag's item is looked up by its X key in subBagMatrix. On a miss, the references
        // are already switched, but the icon keeps the previous sprite, size and material and only
        // an error is logged.
        if (CurrentSubBag.Inventory.subBagMatrix.TryGetValue(CurrentSubBag.X, out var metadata))
        {
            ItemEntity entity = ItemDatabase.FindItemById(metadata.entityID);
            if (entity)
            {
                // There is no default-sprite fallback and no rotation reset on this path. Update
                // forces sub bags upright each frame.
                iconImage.sprite = entity.Icon;
            }
            else
            {
                iconImage.sprite = null;
                iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            }
            
            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
            if (entity && entity.type == EItemType.StoneTablet)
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
        else
        {
            Debug.LogError("UI_NewItemPicker PickSubBagIcon : metadata not found");
        }
    }

    public void PickItemIcon(UI_NewInventoryIcon instance, bool playSound = true)
    {
        // The same pickable gate as for sub bags. A blocked pick leaves the current selection
        // untouched.
        if (instance && !instance.Inventory.IsPickable)
        {
            return;
        }

        if (playSound && pickSound)
        {
            pickSound.Play();
        }

        CurrentPickedUp = instance;
        CurrentPlayerSkill = null;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = null;
        if (CurrentPickedUp == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0, 0);
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            return;
        }

        // A null Item means an empty slot. It gets no sprite, an upright rotation and the default
        // material. The size is still computed at the end, which gives zero for a null sprite.
        if (CurrentPickedUp.Item != null)
        {
            if (pickSound)
            {
                pickSound.Play();
            }
            ItemEntity entity = CurrentPickedUp.Item.Entity;
            iconImage.sprite = entity.Icon;
            if (CurrentPickedUp.Item.StoneTablet)
            {
                // Tablet rotation is stored in quarter turns, for example 1 becomes 90 degrees and
                // 3 becomes 270. Non-tablet items keep the icon's previous angle.
                iconImage.rectTransform.eulerAngles = new Vector3(0, 0, CurrentPickedUp.Item.StoneTablet.rotation * 90);
            }
            
            if (iconImage.sprite == null)
            {
                iconImage.sprite = defaultItemSprite;
            }

            if (entity && entity.type == EItemType.StoneTablet)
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
        else
        {
            iconImage.sprite = null;
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            iconImage.material = iconImage.defaultMaterial;
        }

        iconImage.rectTransform.sizeDelta = new Vector2(iconImage.preferredWidth, iconImage.preferredHeight);
    }

    /// <summary>
    /// Sephirite rewards have no pickable check and play no pick sound.
    /// </summary>
    public void PickSephiriteReward(UI_SephiriteRewardElement instance)
    {
        CurrentSephiriteReward = instance;
        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentReplenishment = null;
        CurrentPlayerSkill = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = null;
        if (CurrentSephiriteReward == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0, 0);
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            return;
        }

        SephiriteRewardMetadata reward = CurrentSephiriteReward.reward;
        ItemEntity entity = ItemDatabase.FindItemById(reward.entityID);
        if (entity)
        {
            iconImage.sprite = entity.Icon;
            int rotation = 0;
            if (entity.type == EItemType.StoneTablet)
            {
                StoneTablet itemResourcePrefab = entity.resourcePrefab.GetComponent<StoneTablet>();
                // For example, a rotatable tablet reward with rotation 2 is shown at 180 degrees.
                // A non-rotatable one stays at 0 whatever its stored rotation is.
                if (DungeonManager.IsTabletRotatable(reward.instanceID, itemResourcePrefab.isRotatable))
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

    public void PickReplenishment(UI_ReplenishmentIcon instance)
    {
        // A purchased entry blocks the pick only when Shop exists and ReplenishmentIdx is inside
        // the replenishments list. A missing Shop or an out-of-range index lets the pick go ahead.
        if (instance != null && instance.Shop)
        {
            int idx = instance.ReplenishmentIdx;
            if (idx >= 0 && idx < instance.Shop.replenishments.Count)
            {
                var rep = instance.Shop.replenishments[idx];
                if (rep != null && rep.purchased)
                {
                    return; // Prevent pickup of sold-out items
                }
            }
        }

        // Unlike most other Pick methods, there is no playSound parameter here, so the sound plays
        // whenever the pick goes ahead.
        if (pickSound)
        {
            pickSound.Play();
        }

        CurrentReplenishment = instance;
        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentPlayerSkill = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = null;
        if (CurrentReplenishment == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0, 0);
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            return;
        }

        ItemEntity entity = CurrentReplenishment.Entity;
        if (entity)
        {
            iconImage.sprite = entity.Icon;
            int rotation = 0;
            if (entity.type == EItemType.StoneTablet)
            {
                StoneTablet itemResourcePrefab = entity.resourcePrefab.GetComponent<StoneTablet>();
                // Uses only the prefab flag, matching the Replenishment branch in Update.
                if (itemResourcePrefab.isRotatable)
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
    /// The sprite is copied from the skill icon's own Image, with the default sprite as a fallback.
    /// A null instance leaves no sprite and zero size.
    /// </summary>
    public void PickPlayerSkillIcon(UI_PlayerSkillIcon instance)
    {
        CurrentPlayerSkill = instance;
        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = null;

        if (CurrentPlayerSkill)
        {
            iconImage.sprite = CurrentPlayerSkill.icon.sprite;
            if (iconImage.sprite == null)
            {
                iconImage.sprite = defaultItemSprite;
            }
        }
        else
        {
            iconImage.sprite = null;
        }

        if (iconImage.sprite)
        {
            // Sized from the sprite's rect in pixels rather than from preferredWidth and
            // preferredHeight as the other picks are. Rotation is not touched here, but Update
            // sets it to 0 while a skill is held.
            iconImage.rectTransform.sizeDelta = new Vector2(iconImage.sprite.rect.width, iconImage.sprite.rect.height);
        }
        else
        {
            iconImage.rectTransform.sizeDelta = new Vector2(0, 0);
        }

        // Skill icons always use the default material, whatever the colorblind option is.
        iconImage.material = iconImage.defaultMaterial;
    }

    public void PickItemBoxIcon(UI_ItemIconDraggable instance, bool playSound = true)
    {
        if (playSound && pickSound)
        {
            pickSound.Play();
        }

        CurrentPlayerSkill = null;
        CurrentPickedUp = null;
        CurrentDraggable = null;
        CurrentSephiriteReward = null;
        CurrentReplenishment = null;
        CurrentSubBag = null;
        CurrentItemBoxIcon = instance;

        // Unlike the other null paths, this one also restores the default material.
        if (CurrentItemBoxIcon == null)
        {
            iconImage.sprite = null;
            iconImage.rectTransform.sizeDelta = new Vector2(0, 0);
            iconImage.rectTransform.eulerAngles = new Vector3(0, 0, 0);
            iconImage.material = iconImage.defaultMaterial;
            return;
        }

        // Resolves the entity from the box item's entityID. Unknown IDs give no sprite, and sizing
        // then yields zero.
        ItemEntity entity = ItemDatabase.FindItemById(CurrentItemBoxIcon.Item.entityID);
        if (entity)
        {
            iconImage.sprite = entity.Icon;
            if (iconImage.sprite == null)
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
        // Item box icons always use the default material, even for stone tablets, so the tablet
        // materials are never applied here.
        iconImage.material = iconImage.defaultMaterial;
    }

    /// <summary>
    /// Sets an absolute Z angle of rotation times 90 degrees, for example 1 gives 90. It replaces
    /// any earlier rotation rather than adding to it, and 0 puts the icon upright.
    /// </summary>
    void UpdateStoneTabletRotation(int rotation)
    {
        iconImage.rectTransform.eulerAngles = new Vector3(0, 0, rotation * 90);
    }
}
