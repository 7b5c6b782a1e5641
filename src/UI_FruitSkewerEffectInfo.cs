using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One line of the fruit skewer's effect list: a category's icon and how much its drop chance
/// changes.
/// </summary>
public class UI_FruitSkewerEffectInfo : MonoBehaviour
{
    public Image categoryIconImage;
    public TextMeshProUGUI effectText;

    public string Category { get; private set; } = "";

    public void SetCategoryIcon(string category)
    {
        Category = category;
        ItemCategoryEntity entity = ItemDatabase.FindItemCategory(category);
        if (categoryIconImage && entity != null)
        {
            categoryIconImage.sprite = entity.categoryIcon;
        }
    }

    public void SetEffectText(string text)
    {
        if (effectText)
        {
            effectText.text = text;
        }
    }
}
