using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the tree shop item just obtained (bought, or granted by a boss or a destiny switch): its
/// icon, name and what it gives from the next run on. The confirm button closes it.
/// </summary>
public class UI_TreeShopPurchasePanel : UIBase
{
    public Image iconImage;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI effectText;
    public Button confirmButton;
    public LocalizedString startingMoneyString = new LocalizedString("UI_TreeShopPanel_StartingMoney");

    public TreeShopItemEntity Item { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        if (confirmButton)
        {
            confirmButton.onClick.AddListener(Close);
        }
    }

    public void Open(TreeShopItemEntity item)
    {
        Item = item;
        Open();

        if (iconImage)
        {
            iconImage.sprite = item ? item.icon : null;
            iconImage.enabled = item && item.icon;
        }

        if (nameText)
        {
            nameText.text = item ? item.Name : "";
        }

        if (effectText)
        {
            effectText.text = item ? BuildEffectString(item, startingMoneyString) : "";
        }

        if (confirmButton)
        {
            defaultSelectable = confirmButton.gameObject;
            DoControlSelection(defaultSelectable);
        }
    }

    /// <summary>
    /// What one purchase gives: its starting money and its stats, one a line.
    /// </summary>
    public static string BuildEffectString(TreeShopItemEntity item, LocalizedString startingMoneyString)
    {
        var builder = new StringBuilder();
        if (item.startingMoney != 0)
        {
            builder.AppendLine(Loc.Convert(startingMoneyString.ToString(), "VALUE", item.startingMoney.ToString()));
        }

        foreach (string stat in item.stats)
        {
            var status = StatusDatabase.CreateStatusEntity(stat);
            builder.AppendLine(status != null ? status.ToString() : stat);
        }

        return KeywordDatabase.Convert(builder.ToString().TrimEnd());
    }

    public override void OnClosed()
    {
        base.OnClosed();
        Item = null;
    }
}
