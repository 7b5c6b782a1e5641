using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One lore entry in the journal's lore list: its title and the image of its category's kind.
/// Clicking (or submitting) it shows the entry; CheckCategory shows it only under its category.
/// </summary>
public class UI_JournalPanel_LoreIcon : MonoBehaviour, IPointerClickHandler, ISubmitHandler
{
    public TextMeshProUGUI text;
    public Image iconImage;
    [Tooltip("ELoreCategoryImageType 순서의 그림 (Normal, MainQuest, Tree, Empty).")]
    public Sprite[] imageTypeSprites = new Sprite[0];

    private LoreEntity lore;
    private Action<LoreEntity> onSelect;

    public void Initialize(LoreEntity lore, Action<LoreEntity> onSelect, int imageType)
    {
        this.lore = lore;
        this.onSelect = onSelect;

        if (text)
        {
            text.text = KeywordDatabase.Convert(lore.journalTitle.ToString(), true, true, true);
        }

        if (iconImage)
        {
            // Empty (and any kind without a sprite) looks like Normal.
            Sprite sprite = imageType >= 0 && imageType < imageTypeSprites.Length ? imageTypeSprites[imageType] : null;
            if (!sprite && imageTypeSprites.Length > 0)
            {
                sprite = imageTypeSprites[0];
            }

            if (sprite)
            {
                iconImage.sprite = sprite;
            }
        }
    }

    public LoreEntity GetLoreEntity()
    {
        return lore;
    }

    /// <summary>
    /// Shows the icon when its entry belongs to the category ("Etc" for entries without one).
    /// </summary>
    public void CheckCategory(string category)
    {
        string own = lore == null || string.IsNullOrEmpty(lore.category) ? "Etc" : lore.category;
        gameObject.SetActive(own == category);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            Select();
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        Select();
    }

    private void Select()
    {
        if (lore != null)
        {
            onSelect?.Invoke(lore);
        }
    }
}
