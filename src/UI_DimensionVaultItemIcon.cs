using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// An item of the dimension vault (pocket): the item icon, the capacity the item costs (by
/// rarity, see UI_DimensionPocketPanel.GetCapacity), a selection frame and a dimmed look for items
/// that cannot be taken.
/// </summary>
public class UI_DimensionVaultItemIcon : MonoBehaviour
{
    public UI_ItemIcon itemIcon;
    public UI_BratavexButton bratavexButton;
    public SimpleAnimator2D_UI selectionFrame;

    [Header("Cost")]
    public TextMeshProUGUI costText;
    [Tooltip("용량 하나에 하나씩 켜지는 칸.")]
    public Image[] costImages = new Image[0];

    [Header("Disabled")]
    public Material disabledMaterial;
    public Color disabledColor = new Color(0.5f, 0.5f, 0.5f, 1f);

    public int Cost { get; private set; }
    public bool IsActiveMaterial { get; private set; } = true;

    private void Awake()
    {
        if (!itemIcon)
        {
            itemIcon = GetComponent<UI_ItemIcon>();
        }

        if (!bratavexButton)
        {
            bratavexButton = GetComponent<UI_BratavexButton>();
        }
    }

    public void SetCost(EItemRarity rarity)
    {
        Cost = UI_DimensionPocketPanel.GetCapacity(rarity);
        Color color = ItemDatabase.GetColorViaItemRarity(rarity);

        if (costText)
        {
            costText.text = Cost.ToString();
            costText.color = color;
        }

        for (int i = 0; i < costImages.Length; i++)
        {
            if (!costImages[i])
            {
                continue;
            }

            costImages[i].gameObject.SetActive(i < Cost);
            costImages[i].color = color;
        }
    }

    /// <summary>
    /// False dims the icon (disabled material, grey) to show the item cannot be picked now.
    /// </summary>
    public void SetActiveMaterial(bool active)
    {
        IsActiveMaterial = active;
        if (!itemIcon || !itemIcon.iconImage)
        {
            return;
        }

        itemIcon.iconImage.material = active || !disabledMaterial ? itemIcon.iconImage.defaultMaterial : disabledMaterial;
        itemIcon.iconImage.color = active ? Color.white : disabledColor;
    }
}
