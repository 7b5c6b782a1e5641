using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Icon of a weapon: an owned weapon (WeaponSimple, which the tooltip shows with its upgrades) or
/// a kind of weapon (WeaponEntity), or nothing. The owner opens the weapon tooltip from
/// OnSelected and lets it go from OnDeselected.
/// </summary>
public class UI_WeaponIcon : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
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

    public Image weaponIconImage;
    [Tooltip("무기가 없을 때 보이는 그림. 비어 있으면 아이콘을 숨긴다.")]
    public Sprite emptySprite;

    /// <summary>
    /// The owned weapon shown (null for a weapon kind or none).
    /// </summary>
    public WeaponSimple Weapon { get; private set; }

    /// <summary>
    /// The kind of weapon shown (null for none).
    /// </summary>
    public WeaponEntity Entity { get; private set; }

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    public event Action<UI_WeaponIcon> OnSelected;
    public event Action<UI_WeaponIcon> OnDeselected;

    /// <summary>
    /// Shows an owned weapon (WeaponSimple), a kind of weapon (WeaponEntity) or, with null, none.
    /// </summary>
    public void SetWeapon(ITooltip weapon)
    {
        Weapon = weapon as WeaponSimple;
        if (Weapon)
        {
            Entity = WeaponDatabase.FindWeaponById(Weapon.entityId);
        }
        else
        {
            Entity = weapon as WeaponEntity;
        }

        if (!weaponIconImage)
        {
            return;
        }

        Sprite sprite = Entity ? Entity.icon : emptySprite;
        weaponIconImage.sprite = sprite;
        weaponIconImage.enabled = sprite;
        if (sprite)
        {
            weaponIconImage.rectTransform.sizeDelta = new Vector2(weaponIconImage.preferredWidth, weaponIconImage.preferredHeight);
        }
    }

    /// <summary>
    /// Shows the given sprite for a weapon the player does not have yet.
    /// </summary>
    public void SetWeaponToUnknown(Sprite unknownSprite)
    {
        Weapon = null;
        Entity = null;
        Showing = false;
        if (weaponIconImage)
        {
            weaponIconImage.sprite = unknownSprite;
            weaponIconImage.enabled = unknownSprite;
            if (unknownSprite)
            {
                weaponIconImage.rectTransform.sizeDelta = new Vector2(weaponIconImage.preferredWidth, weaponIconImage.preferredHeight);
            }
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
        OnDeselected?.Invoke(this);
    }
}
