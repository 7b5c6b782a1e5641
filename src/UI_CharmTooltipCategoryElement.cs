/*
 * Renders one category row in a charm tooltip. It looks up the category entity, shows its icon,
 * and colours the label by the observing player's drop bonus for that category. A positive
 * increasedUniquePairCount adds a "×N" suffix where N is the count plus one. A category name with
 * no entity shows the raw string and leaves the icon and colour untouched.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_CharmTooltipCategoryElement : MonoBehaviour
{
    public Image icon;
    public TextMeshProUGUI nameText;

    [Header("Colors")]
    [SerializeField] private Color defaultCategoryColor = new Color32(97, 217, 159, (byte)255);
    [SerializeField] private Color adaptiveBonusCategoryColor = new Color32(97, 217, 159, (byte)255);
    [SerializeField] private Color nonBonusCategoryColor = new Color32(97, 217, 159, (byte)255);
    [SerializeField] private Color minusBonusCategoryColor = new Color32(128, 128, 128, (byte)255);
    [SerializeField] private Color bannedCategoryColor = new Color32(128, 128, 128, (byte)255);
    public void SetCategory(string category, bool ignoreDropBonus = false, int increasedUniquePairCount = 0)
    {
        // A null entity means an unknown category, so only the plain text can be set; the icon and
        // colour keep whatever they had before.
        ItemCategoryEntity entity = ItemDatabase.FindItemCategory(category);
        if(entity == null)
        {
            if (increasedUniquePairCount > 0)
            {
                // Example: category "Fruit" with increasedUniquePairCount 2 displays "Fruit×3".
                nameText.text = string.Format("{0}×{1}", category, increasedUniquePairCount + 1);
                return;
            }   
            nameText.text = $"{category}";

            return;
        }
            
        icon.sprite = entity.categoryIcon;

        // The bonus colours apply only when a camera observer exists and ignoreDropBonus is false;
        // otherwise the default colour is used.
        if (!ignoreDropBonus && GameCamera.Instance.Observer)
        {
            PlayerAvatar observer = GameCamera.Instance.Observer;
            // A category missing from the dictionary reads as 0, so it takes the non-negative
            // branch.
            int itemDropBonusByCategoryCount = observer.Inventory.itemDropBonusByCategory.GetValueOrDefault(entity.id);
            // For a zero or positive count, the colour depends only on whether the adaptive drop
            // bonus is positive, not on the count itself.
            if (itemDropBonusByCategoryCount >= 0)
            {
                if (observer.Inventory.adaptiveItemDropBonus > 0)
                {
                    nameText.color = adaptiveBonusCategoryColor;
                }
                else
                {
                    nameText.color = nonBonusCategoryColor;
                }
            }
            else if (itemDropBonusByCategoryCount * KeywordDatabase.GetConstValue("fruitSkewerMinusValue") * KeywordDatabase.GetConstValue("adaptiveItemDropUnitPercent") > (-100))
            {
                // A negative count uses the minus colour while count × the two constants stays
                // above -100; at -100 or below it uses the banned colour. Example: if the
                // constants multiplied to 25, a count of -3 gives -75 (minus) and -4 gives -100
                // (banned).
                nameText.color = minusBonusCategoryColor;
            }
            else
            {
                nameText.color = bannedCategoryColor;
            }

            if (increasedUniquePairCount > 0)
            {
                nameText.text = string.Format("{0}×{1}", entity.categoryName, increasedUniquePairCount + 1);
                return;
            }

            nameText.text = string.Format("{0}", entity.categoryName);
        }
        else
        {
            nameText.color = defaultCategoryColor;
            if (increasedUniquePairCount > 0)
            {
                nameText.text = string.Format("{0}×{1}", entity.categoryName, increasedUniquePairCount + 1);
                return;
            }

            nameText.text = string.Format("{0}", entity.categoryName);
        }
    }
}
