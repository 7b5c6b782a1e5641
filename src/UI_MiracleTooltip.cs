/*
 * Tooltip for a Miracle. Open passes everything to the base tooltip first, then fills the icon,
 * name, category tags, effect text and item icon visibility when the data is a Miracle. The
 * acquire guide is hidden on every open and close, so ActivateFGuide has to be called again each
 * time it should appear.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MiracleTooltip : UI_BaseTooltip
{
    public Image icon;
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI categoryText;
    public TextMeshProUGUI effectText;
    
    [Header("Colors")]
    [SerializeField] Color effectTitleColor = new Color32(237, 177, 46, 255);
    
    [Header("Effect")]
    [SerializeField] LocalizedString effectTextBoxTitleString = new LocalizedString("UI_CharmTooltip_Effect");

    public UI_ItemIcon[] itemIcons = new UI_ItemIcon[3];
    [Header("F to acquire Guide")]
    public GameObject fToAcquireGuide;

    [Header("Item Icons")]
    public RectTransform itemLabel;
    public RectTransform itemIconsZone;
    public override void Open(IUITooltipOpener target, RectTransform attached, Vector2 offset, ITooltip data)
    {
        base.Open(target, attached, offset, data);
        var miracle = data as Miracle;
        // Data of any other type leaves the fields from the previous miracle in place.
        if (!miracle)
        {
            return;
        }
        icon.sprite = miracle.miracleImage;
        titleText.text = miracle.Name;
        StringBuilder catSb = new StringBuilder();
        // Tags are joined with spaces as "#name", falling back to the raw category when the
        // database has none; an empty list becomes a single space.
        foreach (var category in miracle.categories)
        {
            if (catSb.Length > 0)
            {
                catSb.Append(' ');
            }
            var categoryEntity = ItemDatabase.FindItemCategory(category);
            if (categoryEntity != null)
            {
                catSb.Append(string.Format("#{0}", categoryEntity.categoryName));
            }
            else
            {
                catSb.Append("#" + category);
            }
        }
        if (catSb.Length == 0)
        {
            categoryText.text = " ";
        }
        else
        {
            categoryText.text = catSb.ToString();
        }

        effectText.text = miracle.GetEffectString();

        // All icons are hidden, then one is activated for each entry in Items. The icons are only
        // made visible here; their content is not set.
        foreach (var item in itemIcons)
        {
            item.gameObject.SetActive(false);
        }

        bool isShowingIcon = false;
        if (miracle.Items != null)
        {
            for (int i = 0; i < miracle.Items.Count; i++)
            {
                isShowingIcon = true;
                itemIcons[i].gameObject.SetActive(true);
            }
        }

        itemLabel.gameObject.SetActive(isShowingIcon);
        itemIconsZone.gameObject.SetActive(isShowingIcon);
    }

    public override void OnOpened()
    {
        base.OnOpened();

        fToAcquireGuide.SetActive(false);
    }

    public override void OnClosed()
    {
        base.OnClosed();
        fToAcquireGuide.SetActive(false);
    }

    public void ActivateFGuide()
    {
        fToAcquireGuide.SetActive(true);
    }
}
