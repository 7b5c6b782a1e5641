using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Frame around an inventory cell that shows the cell's level (GridInventory.levelMatrix): one
/// colour for a raised cell, another for a lowered one, nothing at level 0.
/// </summary>
public class UI_InventoryLevelFrame : MonoBehaviour
{
    public UI_NewInventoryIcon icon;
    public Image frameImage;
    public Color levelUpColor = new Color(0.4f, 1f, 0.4f, 1f);
    public Color levelDownColor = new Color(1f, 0.35f, 0.35f, 1f);

    /// <summary>
    /// The level shown by the last UpdateFrame.
    /// </summary>
    public int Level { get; private set; }

    private void Awake()
    {
        if (!icon)
        {
            var merged = GetComponentInParent<UI_InventoryIconMergedData>();
            icon = merged ? merged.icon : GetComponentInParent<UI_NewInventoryIcon>();
        }
    }

    public void Close()
    {
        if (frameImage)
        {
            frameImage.gameObject.SetActive(false);
        }
    }

    public void ResetFrame()
    {
        Level = 0;
        if (frameImage)
        {
            frameImage.color = Color.white;
        }
    }

    /// <summary>
    /// Reads the cell's level and shows the frame when it is not 0.
    /// </summary>
    public void UpdateFrame()
    {
        Level = 0;
        if (icon && icon.Inventory && icon.Inventory.levelMatrix.TryGetValue(new ItemPosition(icon.X, icon.Y), out int level))
        {
            Level = level;
        }

        if (!frameImage)
        {
            return;
        }

        frameImage.gameObject.SetActive(Level != 0);
        if (Level != 0)
        {
            frameImage.color = Level > 0 ? levelUpColor : levelDownColor;
        }
    }
}
