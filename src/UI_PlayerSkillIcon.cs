/*
 * A slot icon that shows one of three sources, a Charm_Magic, an IActiveCasting or a weapon button
 * index, with a background sprite matching the source type. Each Set...Info call first runs
 * ResetIcon, so only the latest source is held and the IsSame... checks compare against it.
 * Selecting raises OnSelected. Dragging shows all quick-slot targets and registers this icon with
 * UI_NewItemPicker until the drag ends.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

public class UI_PlayerSkillIcon : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener , IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>
    /// -1 means no weapon button; ResetIcon restores it, so IsSameWeapon(-1) is true for any icon
    /// not showing a weapon.
    /// </summary>
    public int weaponButton = -1;

    /// <summary>
    /// Fetched on first access and cached.
    /// </summary>
    RectTransform _rectTransform;
    public RectTransform rectTransform
    {
        get
        {
            if(!_rectTransform)
            {
                _rectTransform = GetComponent<RectTransform>();
            }
            return _rectTransform;
        }
    }
    public Image bg;
    public Image icon;
    IActiveCasting active;
    public IActiveCasting Active => active;
    Charm_Magic magic;
    public Charm_Magic Magic => magic;

    [Header("Weapon")]
    public UnityEngine.Sprite weapon_Basic;
    public UnityEngine.Sprite weapon_Special;
    public UnityEngine.Sprite weapon_Reload;

    public RectTransform attachUITarget;

    public Action<UI_PlayerSkillIcon> OnSelected;

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    /// <summary>
    /// Drops all subscribers so the destroyed icon keeps no references to listeners.
    /// </summary>
    private void OnDestroy()
    {
        OnSelected = null;
    }

    /// <summary>
    /// Clears the picker's selection if it still points at this icon, so a disabled icon is not
    /// left picked in the middle of a drag.
    /// </summary>
    private void OnDisable()
    {
        Showing = false;

        if(UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentPlayerSkill == this)
        {
            UIManager.Instance.GetElement<UI_NewItemPicker>().PickPlayerSkillIcon(null);
        }
    }

    public void SetMagicInfo(Charm_Magic magic)
    {
        ResetIcon();
        this.magic = magic;
        icon.sprite = magic.ContainedMagic.icon;
        if (icon.sprite)
        {
            // The icon is sized to the sprite's pixel rect; with no sprite it collapses to zero
            // size.
            icon.rectTransform.sizeDelta = new Vector2(icon.sprite.rect.width, icon.sprite.rect.height);
        }
        else
        {
            icon.rectTransform.sizeDelta = new Vector2(0, 0);
        }
        bg.sprite = bgSprite_Magic;
    }
    public void SetActiveInfo(IActiveCasting active)
    {
        ResetIcon();
        this.active = active;
        icon.sprite = active.GetIcon();
        if (icon.sprite)
        {
            icon.rectTransform.sizeDelta = new Vector2(icon.sprite.rect.width, icon.sprite.rect.height);
        }
        else
        {
            icon.rectTransform.sizeDelta = new Vector2(0, 0);
        }

        // Any active type other than Magic, Charm and Weapon gets the ability background.
        switch (active.ActiveType)
        {
            case EActiveType.Magic:
                bg.sprite = bgSprite_Magic;
                break;
            case EActiveType.Charm:
                bg.sprite = bgSprite_Charm;
                break;
            case EActiveType.Weapon:
                bg.sprite = bgSprite_Weapon;
                break;
            default:
                bg.sprite = bgSprite_Ability;
                break;
        }

    }
    public void SetWeaponInfo(int weaponButton)
    {
        ResetIcon();
        this.weaponButton = weaponButton;

        // Only 0, 1 and 2 map to sprites; any other index leaves the sprite null from ResetIcon,
        // which gives a zero-size icon.
        switch (weaponButton)
        {
            case 0:
                icon.sprite = weapon_Basic;
                break;
            case 1:
                icon.sprite = weapon_Special;
                break;
            case 2:
                icon.sprite = weapon_Reload;
                break;
        }

        if (icon.sprite)
        {
            icon.rectTransform.sizeDelta = new Vector2(icon.sprite.rect.width, icon.sprite.rect.height);
        }
        else
        {
            icon.rectTransform.sizeDelta = new Vector2(0, 0);
        }
        bg.sprite = bgSprite_Weapon;
    }

    private void ResetIcon()
    {
        icon.sprite = null;
        active = null;
        magic = null;
        weaponButton = -1;
    }


    [Header("Icon Colors")]
    public UnityEngine.Sprite bgSprite_Ability;
    public UnityEngine.Sprite bgSprite_Magic;
    public UnityEngine.Sprite bgSprite_Charm;
    public UnityEngine.Sprite bgSprite_Weapon;

    /// <summary>
    /// Returns false when no magic is set, so a null argument never matches an empty slot.
    /// </summary>
    public bool IsSameMagic(Charm_Magic magic)
    {
        return this.magic != null && this.magic == magic;
    }
    public bool IsSameActive(IActiveCasting active)
    {
        if (this.active == null)
            return false;

        return this.active == active;
    }
    public bool IsSameWeapon(int weaponButton)
    {
        return this.weaponButton == weaponButton;
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        OnSelected?.Invoke(this);
    }

    /// <summary>
    /// Shows every quick-slot target for the drop and marks this icon as picked; OnEndDrag undoes
    /// both.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        Debug.Log("Begin Drag : " + name, this);
        UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().ShowAllSkillSlot(true);
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickPlayerSkillIcon(this);
    }

    public void OnDrag(PointerEventData eventData)
    {
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        Debug.Log("End Drag : " + name, this);
        UIManager.Instance.GetElement<UI_SkillQuickSlotBar>().ShowAllSkillSlot(false);
        UIManager.Instance.GetElement<UI_NewItemPicker>().PickPlayerSkillIcon(null);
    }
}
