/*
 * Rebuilds the shop list from TreeShopItemDatabase each time the panel opens and after each
 * purchase, destroying the previous buttons first, and keeps the info area in step with
 * SelectedItem. Purchase counts always come from SaveManager.Current under
 * TreeShopItemStorage.PurchasedCountKey. The sapphire balance comes from the
 * PlayerLocalDataStorage set by Connect, or from the save when there is none. Buy checks the
 * group, the stock and the balance, in that order. It then writes the new balance to both the
 * synced field and the save, records the purchase, saves, opens the purchase panel and rebuilds
 * the list. Closing the panel drops the buttons and the selection.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The tree shop (destiny inscriptions): the items that can be bought with sapphires between runs,
/// each up to its maximum. Selecting an item shows what it gives; buying takes its cost from the
/// player's sapphires, records the purchase in the save and shows the purchase panel. Boss and
/// automatic items are granted elsewhere and only listed once owned.
/// </summary>
public class UI_TreeShopPanel : UIBase, IUIPlayerSettable
{
    [Header("List")]
    public RectTransform listContainer;
    [Tooltip("항목 버튼. 자식 \"Icon\" 이미지가 있으면 아이콘을 보인다.")]
    public UI_BratavexButton itemButtonPrefab;

    [Header("Info")]
    public Image selectedIconImage;
    public TextMeshProUGUI selectedNameText;
    public TextMeshProUGUI selectedEffectText;
    public TextMeshProUGUI selectedCostText;
    public TextMeshProUGUI sapphireText;
    public Button buyButton;

    [Header("Text")]
    public LocalizedString startingMoneyString = new LocalizedString("UI_TreeShopPanel_StartingMoney");
    public LocalizedString notEnoughSapphireMessage = new LocalizedString("SystemMessage_NotEnoughSapphire");
    public LocalizedString soldOutMessage = new LocalizedString("UI_TreeShopPanel_SoldOut");

    public TreeShopItemEntity SelectedItem { get; private set; }

    private PlayerLocalDataStorage localDataStorage;
    private TreeShopItemStorage itemStorage;
    /// <summary>
    /// Holds exactly the buttons made by RefreshList, which ClearList destroys.
    /// </summary>
    private readonly List<UI_BratavexButton> buttons = new List<UI_BratavexButton>();

    public void Connect(GameObject playerObject)
    {
        localDataStorage = playerObject.GetComponent<PlayerLocalDataStorage>();
        itemStorage = playerObject.GetComponent<TreeShopItemStorage>();
    }

    public void Disconnect()
    {
        localDataStorage = null;
        itemStorage = null;
    }

    protected override void Awake()
    {
        base.Awake();
        if (buyButton)
        {
            // The listener is added once in Awake, so opening the panel again does not add it
            // twice.
            buyButton.onClick.AddListener(BuySelected);
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();
        RefreshList();
    }

    public override void OnClosed()
    {
        base.OnClosed();
        ClearList();
        // Cleared so the next opening falls back to the first listed item.
        SelectedItem = null;
    }

    /// <summary>
    /// Sapphires held: the synced count of the local player, or the save's count without one.
    /// </summary>
    public int Sapphire => localDataStorage ? localDataStorage.sapphire : SaveManager.Current.GetInt("Sapphire", 0);

    public static int GetPurchasedCount(TreeShopItemEntity item)
    {
        // A missing key reads as zero purchases.
        return SaveManager.Current.GetInt(TreeShopItemStorage.PurchasedCountKey(item.id), 0);
    }

    private bool IsListed(TreeShopItemEntity item)
    {
        // Null or disabled entries are never listed, whatever their purchase count.
        if (!item || !item.isEnabled)
        {
            return false;
        }

        // Only the shop's own items are for sale; the others show once owned.
        return item.group == TreeShopItemEntity.EGroup.Default || GetPurchasedCount(item) > 0;
    }

    public void RefreshList()
    {
        ClearList();

        var items = TreeShopItemDatabase.GetAll();
        // Sorting by id fixes the order; the fallback selection below walks this same sorted list,
        // so it picks the item of the first button.
        items.Sort((a, b) => a.id.CompareTo(b.id));
        foreach (var item in items)
        {
            if (!IsListed(item) || !itemButtonPrefab || !listContainer)
            {
                continue;
            }

            UI_BratavexButton button = Instantiate(itemButtonPrefab, listContainer);
            button.gameObject.SetActive(true);
            if (button.text)
            {
                // The label shows the name and then purchased/max, for example "Name 2/3" after
                // two purchases of an item with a maximum of 3.
                button.text.text = $"{item.Name} {GetPurchasedCount(item)}/{item.maxQuantity}";
            }

            Transform icon = button.transform.Find("Icon");
            if (icon && icon.TryGetComponent(out Image iconImage))
            {
                iconImage.sprite = item.icon;
            }

            // The listener captures this item, so each button selects its own entry.
            TreeShopItemEntity captured = item;
            button.onClick.AddListener(() => Select(captured));
            buttons.Add(button);
        }

        if (buttons.Count > 0)
        {
            // With no buttons, defaultSelectable keeps its previous value.
            defaultSelectable = buttons[0].gameObject;
        }

        // A selection survives a rebuild, such as the one after a purchase, as long as it is still
        // listed. Otherwise the first listed item in id order is chosen, or none when nothing is
        // listed.
        if (!SelectedItem || !IsListed(SelectedItem))
        {
            SelectedItem = null;
            foreach (var item in items)
            {
                if (IsListed(item))
                {
                    SelectedItem = item;
                    break;
                }
            }
        }

        UpdateInfo();
    }

    public void Select(TreeShopItemEntity item)
    {
        SelectedItem = item;
        UpdateInfo();
    }

    private void UpdateInfo()
    {
        if (sapphireText)
        {
            sapphireText.text = Sapphire.ToString();
        }

        TreeShopItemEntity item = SelectedItem;
        if (selectedIconImage)
        {
            selectedIconImage.sprite = item ? item.icon : null;
            // The icon image is hidden when there is no item or the item has no icon.
            selectedIconImage.enabled = item && item.icon;
        }

        if (selectedNameText)
        {
            selectedNameText.text = item ? item.Name : "";
        }

        if (selectedEffectText)
        {
            selectedEffectText.text = item ? UI_TreeShopPurchasePanel.BuildEffectString(item, startingMoneyString) : "";
        }

        // An item counts as sold out once its purchases reach the maximum: with maxQuantity 3 and
        // 3 bought, the cost text shows the sold-out message.
        bool soldOut = item && GetPurchasedCount(item) >= item.maxQuantity;
        if (selectedCostText)
        {
            selectedCostText.text = !item ? "" : soldOut ? soldOutMessage.ToString() : item.cost.ToString();
        }

        if (buyButton)
        {
            // Only Default-group items can be bought here: other owned items are shown, but their
            // button stays disabled, as it does when sold out or short of sapphires.
            buyButton.interactable = item && item.group == TreeShopItemEntity.EGroup.Default && !soldOut && Sapphire >= item.cost;
        }
    }

    public void BuySelected()
    {
        Buy(SelectedItem);
    }

    /// <summary>
    /// Spends the item's cost in sapphires and records one more purchase.
    /// </summary>
    public bool Buy(TreeShopItemEntity item)
    {
        // Null and non-Default items are refused without any message.
        if (!item || item.group != TreeShopItemEntity.EGroup.Default)
        {
            return false;
        }

        // TreeShopItemStorage.CanBuyItem can also refuse; both kinds of refusal show the sold-out
        // message for 3 seconds.
        if (GetPurchasedCount(item) >= item.maxQuantity || (itemStorage && !itemStorage.CanBuyItem(item)))
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(soldOutMessage.ToString(), 3f);
            return false;
        }

        if (Sapphire < item.cost)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughSapphireMessage.ToString(), 3f);
            return false;
        }

        // The balance is computed once: 10 sapphires and a cost of 4 leave 6, which is written to
        // the synced field and to the save alike.
        int left = Sapphire - item.cost;
        if (localDataStorage)
        {
            localDataStorage.Networksapphire = left;
        }
        SaveManager.Current.SetInt("Sapphire", left);

        // With a storage component the purchase goes through BuyItem; without one, the count in
        // the save is raised by one directly.
        if (itemStorage)
        {
            itemStorage.BuyItem(item.id);
        }
        else
        {
            SaveManager.Current.SetInt(TreeShopItemStorage.PurchasedCountKey(item.id), GetPurchasedCount(item) + 1);
        }

        // Saves right away, so the new balance and count are stored before the panel and the list
        // update.
        SaveManager.Save(true);

        UIManager.Instance.GetElement<UI_TreeShopPurchasePanel>().Open(item);
        // The rebuild updates the count labels and the buy button; the selection stays on this
        // item while it is still listed.
        RefreshList();
        return true;
    }

    private void ClearList()
    {
        foreach (var button in buttons)
        {
            if (button)
            {
                // Entries already destroyed elsewhere are skipped, and the list is emptied in
                // either case.
                Destroy(button.gameObject);
            }
        }

        buttons.Clear();
    }
}
