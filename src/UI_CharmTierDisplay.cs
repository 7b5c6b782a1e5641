using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The charm tooltip's level pips: one pip per level up to the charm's max level. Pips up to the
/// current level are filled, the ones reached through enchanting are marked as such, and a
/// previewed level (the tooltip's tab preview, virtualLevelOffset) shows the gained or lost pips
/// in their own colours.
/// </summary>
public class UI_CharmTierDisplay : MonoBehaviour
{
    public Image[] tierImages = new Image[0];

    [Header("Colors")]
    public Color emptyColor = new Color(0.3f, 0.3f, 0.3f, 1f);
    public Color filledColor = Color.white;
    public Color enchantedColor = new Color32(255, 210, 0, 255);
    public Color previewUpColor = new Color(0.4f, 1f, 0.4f, 1f);
    public Color previewDownColor = new Color(1f, 0.35f, 0.35f, 1f);

    public int MaxLevel { get; private set; }
    public int ShownLevel { get; private set; }

    public void SetTier(int maxLevel, int currentLevel, int virtualLevelOffset, int enchantLevel)
    {
        MaxLevel = maxLevel;
        ShownLevel = Mathf.Clamp(currentLevel + virtualLevelOffset, 0, Mathf.Max(0, maxLevel));
        int current = Mathf.Clamp(currentLevel, 0, Mathf.Max(0, maxLevel));
        // Enchanted levels are the top ones of the current level.
        int enchantedFrom = current - Mathf.Clamp(enchantLevel, 0, current);

        for (int i = 0; i < tierImages.Length; i++)
        {
            Image pip = tierImages[i];
            if (!pip)
            {
                continue;
            }

            pip.gameObject.SetActive(i < maxLevel);
            if (i >= maxLevel)
            {
                continue;
            }

            bool owned = i < current;
            bool shown = i < ShownLevel;
            if (owned && shown)
            {
                pip.color = i >= enchantedFrom ? enchantedColor : filledColor;
            }
            else if (shown)
            {
                pip.color = previewUpColor;
            }
            else if (owned)
            {
                pip.color = previewDownColor;
            }
            else
            {
                pip.color = emptyColor;
            }
        }
    }
}
