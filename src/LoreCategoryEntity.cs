/*
 * Asset for one lore category: a key, a localized display name, a flag, an order value and an
 * image type.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "New Lore Category", menuName = "Lore/Lore Category")]
public class LoreCategoryEntity : ScriptableObject
{
    public string key = "";
    public LocalizedString categoryName = new LocalizedString("");
    public bool showAlways = false;
    public int order = 0;

    public ELoreCategoryImageType imageType = ELoreCategoryImageType.Empty;
    
    public string GetCategoryName()
    {
        // The name is resolved through LocalizedString's string conversion.
        return categoryName.ToString();
    }
}
