/*
 * Turns a category id into a combo-tab icon: Initialize stores the id, then sets the sprite and
 * name from ItemDatabase's category entry. Selecting the icon opens the shared synergy tooltip for
 * that entry with no items counted, and disabling or deselecting it clears Showing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One set (combo) effect in the journal's combo tab: the category's icon and name. Selecting it
/// shows the synergy tooltip with every tier of the category's combo.
/// </summary>
public class UI_JournalSetEffectIcon : MonoBehaviour, ISelectHandler, IDeselectHandler, IUITooltipOpener
{
    private RectTransform _rectTransform;
    public RectTransform rectTransform
    {
        get
        {
            // If the transform is not a RectTransform, the cast gives null and the lookup runs
            // again on the next access.
            if (!_rectTransform)
            {
                _rectTransform = transform as RectTransform;
            }
            return _rectTransform;
        }
    }

    public Image iconImage;
    public TextMeshProUGUI categoryNameText;
    [Tooltip("툴팁을 붙일 위치. 비어 있으면 아이콘 옆에 뜬다.")]
    public RectTransform tooltipPosition;

    public string Category { get; private set; } = "";

    public bool Showing { get; set; }
    public UI_BaseTooltip LastTooltip { get; set; }

    public void Initialize(string category)
    {
        Category = category;
        ItemCategoryEntity entity = ItemDatabase.FindItemCategory(category);
        if (iconImage && entity != null)
        {
            iconImage.sprite = entity.categoryIcon;
        }

        UpdateCategoryNameText();
    }

    public void UpdateCategoryNameText()
    {
        if (!categoryNameText)
        {
            return;
        }

        ItemCategoryEntity entity = ItemDatabase.FindItemCategory(Category);
        // An id unknown to ItemDatabase is shown as raw text instead of a name.
        categoryNameText.text = entity != null ? entity.categoryName.ToString() : Category;
    }

    private void OnDisable()
    {
        Showing = false;
    }

    public void OnSelect(BaseEventData eventData)
    {
        ItemCategoryEntity entity = ItemDatabase.FindItemCategory(Category);
        // An unknown category or a missing UIManager leaves the icon selected with no tooltip.
        if (entity == null || !UIManager.Instance)
        {
            return;
        }

        // No items are counted in the journal: the tooltip lists the tiers without reaching any.
        var data = new SynergyTooltipData()
        {
            itemCategory = entity,
            comboCount = 0,
            showDropBonus = false,
        };
        var tooltip = UIManager.Instance.GetElement<UI_SynergyTooltip>();
        // The offset is half the icon's size, so a 100×40 icon passes (50, 20).
        tooltip.Open(this, rectTransform, rectTransform.sizeDelta * 0.5f, data);
        if (tooltipPosition)
        {
            // When set, this moves the tooltip from the icon to tooltipPosition.
            tooltip.AttachToUITarget(tooltipPosition);
        }
    }

    public void OnDeselect(BaseEventData eventData)
    {
        Showing = false;
    }
}
