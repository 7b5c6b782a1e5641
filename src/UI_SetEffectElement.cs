/*
 * Displays one combo category with its icon, name and item count. On selection it opens the
 * synergy tooltip for that category, count and effect instance. Selection and deselection are
 * passed on through the OnSelected and OnDeselected delegates for the owner to react to.
 * UpdateCategoryNameText can refresh the name on its own.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One applied set (combo) effect in the inventory panel: the category's icon and name with the
/// number of its items. Selecting it shows the synergy tooltip, and the panel lights the frames of
/// the category's items through OnSelected / OnDeselected.
/// </summary>
public class UI_SetEffectElement : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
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

    public Image iconImage;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI comboCountText;

    /// <summary>
    /// Shown as text on Initialize and passed to the tooltip on select; changing it later does not
    /// update the text.
    /// </summary>
    public int comboCount;

    public string CategoryName { get; private set; } = "";
    public ComboEffectBase ComboEffect { get; private set; }

    /// <summary>
    /// These are plain delegate fields rather than events, so the owner can assign or clear them
    /// directly.
    /// </summary>
    public Action<UI_SetEffectElement> OnSelected;
    public Action<UI_SetEffectElement> OnDeselected;

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    private PlayerAvatar avatar;
    private RectTransform tooltipsParent;

    public void Initialize(string categoryName, PlayerAvatar avatar, ComboEffectBase comboEffect, RectTransform tooltipsParent, int comboCount)
    {
        CategoryName = categoryName;
        this.avatar = avatar;
        ComboEffect = comboEffect;
        this.tooltipsParent = tooltipsParent;
        this.comboCount = comboCount;

        // An unknown category keeps the prefab's icon and shows its raw id.
        ItemCategoryEntity category = ItemDatabase.FindItemCategory(categoryName);
        if (iconImage && category != null)
        {
            iconImage.sprite = category.categoryIcon;
        }

        if (comboCountText)
        {
            comboCountText.text = comboCount.ToString();
        }

        UpdateCategoryNameText();
    }

    public void UpdateCategoryNameText()
    {
        if (!nameText)
        {
            return;
        }

        ItemCategoryEntity category = ItemDatabase.FindItemCategory(CategoryName);
        // Reads the category again on each call, so a later call picks up the current text of the
        // category's name.
        nameText.text = category != null ? category.categoryName.ToString() : CategoryName;
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        ItemCategoryEntity category = ItemDatabase.FindItemCategory(CategoryName);
        // An unknown category or a missing UIManager opens no tooltip, but OnSelected still fires.
        if (category != null && UIManager.Instance)
        {
            var data = new SynergyTooltipData()
            {
                itemCategory = category,
                comboCount = comboCount,
                comboEffectInstance = ComboEffect,
            };
            var tooltip = UIManager.Instance.GetElement<UI_SynergyTooltip>();
            tooltip.Open(this, rectTransform, rectTransform.sizeDelta * 0.5f, data);
            if (tooltipsParent)
            {
                // Reattaches the tooltip under the given parent after it has opened.
                tooltip.AttachToUITarget(tooltipsParent);
            }
        }

        OnSelected?.Invoke(this);
    }

    public void OnDeselect(BaseEventData eventData)
    {
        // OnDeselected fires even when no tooltip was opened.
        Showing = false;
        OnDeselected?.Invoke(this);
    }
}
