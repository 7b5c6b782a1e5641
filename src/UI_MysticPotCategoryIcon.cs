/*
 * Represents one selectable category entry. SetInfo stores a category and target rarity, shows the
 * name and re-enables the button, while SetWarning disables the button and shows a warning mark.
 * Clicks forward the stored pair to whatever handler was assigned to OnClick.
 */
using Mirror;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MysticPotCategoryIcon : MonoBehaviour
{
    public Action<ItemCategoryEntity, EItemRarity> OnClick;

    public Image icon;
    public Image warningImage;
    public TextMeshProUGUI nameText;
    public UI_BratavexButton bratavexButton;
    ItemCategoryEntity category;
    EItemRarity targetRarity;
     
    private void Awake()
    {
        // The listener is added once in Awake, so reusing the icon through SetInfo does not stack
        // handlers.
        bratavexButton.onClick.AddListener(OnButtonClick);
    }

    public void SetInfo(ItemCategoryEntity category, EItemRarity targetRarity)
    {
        this.category = category;
        this.targetRarity = targetRarity;
        nameText.text = category.categoryName.ToString();
        bratavexButton.interactable = true;
        this.warningImage.gameObject.SetActive(false);
    }

    public void SetWarning()
    {
        bratavexButton.interactable = false;
        this.warningImage.gameObject.SetActive(true);
    }

    public void OnButtonClick()
    {
        OnClick?.Invoke(category, targetRarity);
    }
}
