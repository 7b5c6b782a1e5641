/*
 * Runs the trade window between a buyer's grid inventory and a shop's grid inventory. Open binds
 * the two characters and inventories, subscribes to their money, custom-stat and item events, and
 * maps the pooled shop icons onto a Width × Height grid. Close undoes those subscriptions and
 * nulls the references, so Open must run before anything else touches the panel. Clicks,
 * right-clicks and drag-drops go to Buy/Sell methods, which run client-side checks on trade mode,
 * money, space and unique-item rules, then open a yes/no box whose confirm callback calls the
 * matching trade method on the buyer character. Every price comes from ItemDatabase using both
 * characters' Negotiation stats, so a stat change re-prices the labels. A separate replenishment
 * strip, rerolled with sapphire, rebuilds its icons from the shop's UnitAI_NewBasic list after
 * each reroll or purchase.
 */
using Cysharp.Threading.Tasks;
using FMOD.Studio;
using FMODUnity;
using Mirror;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UI_ShopPanel : UIBase
{
    /// <summary>
    /// Template whose NAME keyword Open fills twice, once with the buyer's name and once with the
    /// shop's, for the two gold captions.
    /// </summary>
    public LocalizedString goldNameText = new LocalizedString("Shop_GoldName");
    /// <summary>
    /// Confirmation template for every buy path, filled with the ITEMNAME, GOLD and QUANTITY
    /// keywords; sellText plays the same role for the sell paths.
    /// </summary>
    public LocalizedString buyText = new LocalizedString("Shop_You'llPay");
    public LocalizedString sellText = new LocalizedString("Shop_You'llGet");
    public LocalizedString tradeText = new LocalizedString("Shop_Trade");

    /// <summary>
    /// The sell methods show this when canBuy is false, and the buy methods show buyNotAllowedText
    /// when canSell is false.
    /// </summary>
    public LocalizedString sellNotAllowedText = new LocalizedString("SystemMessage_Shop_SellNotAllowed");
    public LocalizedString buyNotAllowedText = new LocalizedString("SystemMessage_Shop_BuyNotAllowed");
    public LocalizedString notEnoughMoneyText = new LocalizedString("SystemMessage_NotEnoughMoney");
    public LocalizedString hasSameUniqueText = new LocalizedString("SystemMessage_UniqueEffectOverlapped");
    public LocalizedString hasConnectedUniqueItemText = new LocalizedString("SystemMessage_HasConnectedUniqueItem");
    public LocalizedString inventoryFullText = new LocalizedString("SystemMessage_InventoryIsFull");
    public LocalizedString limitQuantityText = new LocalizedString("SystemMessage_ItemLimitQuantity");
    public LocalizedString notEnoughMoneyOnShopText = new LocalizedString("SystemMessage_NotEnoughMoneyOnShop");
    public LocalizedString inventoryFullOnShopText = new LocalizedString("SystemMessage_InventoryIsFullOnShop");
    public LocalizedString limitQuantityOnShopText = new LocalizedString("SystemMessage_ItemLimitQuantityOnShop");
    public LocalizedString uniquePairLevelOverText = new LocalizedString("SystemMessage_UniquePairLevelOver");
    public LocalizedString cannotSellStartingItemText = new LocalizedString("SystemMessage_CannotSellStartingItem");

    /// <summary>
    /// Shown by DoReplenishment when the reroll costs more sapphire than the player holds, or when
    /// every replenishment entry is already purchased.
    /// </summary>
    public LocalizedString notEnoughSapphireText = new LocalizedString("SystemMessage_NotEnoughSapphire");
    public LocalizedString allReplenishmentPurchasedText = new LocalizedString("SystemMessage_AllReplenishmentPurchased");

    /// <summary>
    /// Pool of shop icons, each matched to a shop cell through Shop.IdxToPos(i); shopPriceTextList
    /// is read with the same index, so it must be at least as long as this list.
    /// </summary>
    public List<UI_NewInventoryIcon> shopInventoryIconList = new List<UI_NewInventoryIcon>();
    public List<TMPro.TextMeshProUGUI> shopPriceTextList = new List<TMPro.TextMeshProUGUI>();
    public RectTransform shopInventoryZone;

    /// <summary>
    /// Rebuilt on every Open at Shop.Width × Shop.Height and indexed [x, y]. HandleShopItemChanged
    /// looks icons up here by item position, so each cell it receives must have been filled during
    /// Open.
    /// </summary>
    private UI_NewInventoryIcon[,] shopInventoryIcons;
    private TMPro.TextMeshProUGUI[,] shopPriceTexts;

    public TMPro.TextMeshProUGUI titleNameText;
    public TMPro.TextMeshProUGUI buyerGoldNameText;
    public TMPro.TextMeshProUGUI shopGoldNameText;
    public TMPro.TextMeshProUGUI buyerGoldText;
    public TMPro.TextMeshProUGUI shopGoldText;
    public Image playerBackgroundChipImage;
    public Image shopBackgroundChipImage;
    /// <summary>
    /// Scroll offset for the two background chip images, kept in the range 0 to 64 by Update.
    /// </summary>
    float backgroundChipMover = 0;

    public StudioEventEmitter buySoundEvent;
    public StudioEventEmitter sellSoundEvent;
    public UI_SpeechBubble shopSpeechBubble;

    [Header("Negotiation")]
    public RectTransform shopNegotiationBar;
    public RectTransform buyerNegotiationBar;
    public TMPro.TextMeshProUGUI shopNegotiationRatioText;
    public TMPro.TextMeshProUGUI buyerNegotiationRatioText;

    public UI_NegotiationTooltipOpener negoTooltipOpener;

    [Header("Replenishment")]
    public RectTransform replenishmentZone;
    public TMPro.TextMeshProUGUI replenishmentCostText;
    public UI_ReplenishmentIcon replenishmentIconPrefab;
    public List<UI_ReplenishmentIcon> replenishmentIcons = new List<UI_ReplenishmentIcon>();

    public TMPro.TextMeshProUGUI sapphireText;
    public GameObject replenishmentButton;
    public GameObject currentSapphire;
    public SimpleAnimator2D_UI replenishmentFlash;
    public StudioEventEmitter notEnoughSapphireSoundEvent;
    public StudioEventEmitter rerollSoundEvent;

    [Header("Replenishment Tutorial")]
    public LocalizedString replenishmentTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_Replenishment");

    /// <summary>
    /// Image and text prefabs passed unchanged to the multi-image tutorial box; they default to
    /// empty arrays.
    /// </summary>
    public RectTransform[] replenishmentTutorialImagePrefab = new RectTransform[0];
    public RectTransform[] replenishmentTutorialTextPrefab = new RectTransform[0];

    [Header("Trade Money FX")]
    public UI_ShopPanelTradeMoneyFx tradeMoneyFxPrefab;
    /// <summary>
    /// At most one live instance: HandleCustomMessageReceived destroys the previous one before
    /// creating another, and Close destroys it.
    /// </summary>
    private UI_ShopPanelTradeMoneyFx tradeMoneyFx;

    /// <summary>
    /// Sound played for a TradeMoneyAdded message; skipped when the reference is null.
    /// </summary>
    public EventReference tradeMoneyFxEvent;
    private UnitAvatar buyerCharacter;
    public UnitAvatar BuyerCharacter { get => buyerCharacter; private set => buyerCharacter = value; }

    private UnitAvatar shopCharacter;
    public UnitAvatar ShopCharacter { get => shopCharacter; private set => shopCharacter = value; }

    private GridInventory buyer;
    public GridInventory Buyer { get => buyer; private set => buyer = value; }

    private GridInventory shop;
    public GridInventory Shop { get => shop; private set => shop = value; }

    private ETradeType tradeType;
    public ETradeType TradeType { get => tradeType; private set => tradeType = value; }

    /// <summary>
    /// Derived from the trade type in Open and read by the buy and sell guards.
    /// </summary>
    private bool canBuy;
    private bool canSell;
    public override bool MarksPlayerAsPreparing => true;

    /// <summary>
    /// Runs each frame while the panel is open. It closes the panel when either party is in battle,
    /// scrolls the chip backgrounds, and refreshes the sapphire count.
    /// </summary>
    private void Update()
    {
        // Checked first so that a battle interrupts trading; the return keeps the rest of the
        // frame from using references that Close has just nulled.
        if (BuyerCharacter.IsInBattle || ShopCharacter.IsInBattle)
        {
            Close();
            return;
        }

        // Advances 32 units per second and wraps at 64, so the pattern loops every two seconds.
        // Example: 63 plus a 2-unit step gives 65, which becomes 1.
        backgroundChipMover += Time.deltaTime * 32;

        if (backgroundChipMover > 64)
        {
            backgroundChipMover -= 64;
        }

        // Both chips slide right and down along the diagonal; the shop chip stays 32 units right
        // of and above the player chip, because its offsets are +16 where the player's are -16.
        playerBackgroundChipImage.rectTransform.anchoredPosition = new Vector2(backgroundChipMover - 16, -backgroundChipMover - 16);
        shopBackgroundChipImage.rectTransform.anchoredPosition = new Vector2(backgroundChipMover + 16, -backgroundChipMover + 16);

        // The count is refreshed only while the sapphire counter is shown and the camera observes
        // the buyer. Both components must be present, though only the local data storage is read.
        if (currentSapphire.activeSelf && GameCamera.Instance.Observer == BuyerCharacter && GameCamera.Instance.Observer.TryGetComponent(out PlayerLocalDataStorage pds) && GameCamera.Instance.Observer.TryGetComponent(out PlayerSpawner playerSpawner))
        {
            int sapphire = pds.GetSapphire();
            sapphireText.text = sapphire.ToString();
        }
    }

    public override void OnOpened()
    {
        base.OnOpened();

        // While the panel is open, drops onto the character status panel's grid and sub-bag slots
        // become purchases from the shop.
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().OnDrop += BuyItemByDragAndDrop;
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().OnSubBagDrop += BuySubBagItemByDragAndDrop;
    }

    public override void OnClosed()
    {
        base.OnClosed();

        // Mirrors OnOpened, so the drop handlers stay attached only while the panel is open.
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().OnDrop -= BuyItemByDragAndDrop;
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().OnSubBagDrop -= BuySubBagItemByDragAndDrop;
    }

    /// <summary>
    /// Sets up a trade session. The base Open runs first, then the trade-mode flags, the captions,
    /// the event subscriptions, the server notification and the grid mapping. The replenishment
    /// setup comes last because it reads ShopCharacter and BuyerCharacter.
    /// </summary>
    public void Open(string buyerName, UnitAvatar buyerCharacter, GridInventory buyer, string shopName, UnitAvatar shopCharacter, GridInventory shop, ETradeType tradeType, string socialID)
    {
        Open();

        TradeType = tradeType;

        // BuyAndSell enables both flags, BuyOnly enables only canBuy, and SellOnly enables only
        // canSell.
        canBuy = tradeType == ETradeType.BuyAndSell || tradeType == ETradeType.BuyOnly;
        canSell = tradeType == ETradeType.BuyAndSell || tradeType == ETradeType.SellOnly;

        titleNameText.text = shopName;
        buyerGoldNameText.text = Loc.Convert(goldNameText.ToString(), "NAME", buyerName, true);
        shopGoldNameText.text = Loc.Convert(goldNameText.ToString(), "NAME", shopName, true);

        playerBackgroundChipImage.sprite = buyerCharacter.TradeChipSprite;
        shopBackgroundChipImage.sprite = shopCharacter.TradeChipSprite;
        // The sprite converts to a bool, so a character with no trade chip sprite gets a hidden
        // image rather than a blank one.
        playerBackgroundChipImage.enabled = playerBackgroundChipImage.sprite;
        shopBackgroundChipImage.enabled = shopBackgroundChipImage.sprite;

        BuyerCharacter = buyerCharacter;
        // Subscribes before calling the handler once with the current money, so the label is
        // correct immediately and stays current afterwards.
        BuyerCharacter.OnMoneyChanged += HandleBuyerMoneyChanged;
        BuyerCharacter.OnCustomMessageReceivedClientside += HandleCustomMessageReceived;
        // The buyer and the shop both feed the same handler, so a Negotiation change on either
        // side refreshes the bar and every price label.
        BuyerCharacter.customStats.OnChange += RefreshNegoBar_CharacterCustomStatChanged;
        HandleBuyerMoneyChanged(BuyerCharacter.Money);

        ShopCharacter = shopCharacter;
        ShopCharacter.OnMoneyChanged += HandleShopMoneyChanged;
        ShopCharacter.customStats.OnChange += RefreshNegoBar_CharacterCustomStatChanged;
        HandleShopMoneyChanged(ShopCharacter.Money);

        try
        {
            // Only the local player sends the trade-begin command. A failure is logged rather than
            // thrown, so the rest of the panel still sets up.
            if (BuyerCharacter.isLocalPlayer)
                BuyerCharacter.CmdTradeBegin(socialID);
        }
        catch (System.Exception ex)
        {
            Debug.LogError(ex);
        }

        Buyer = buyer;
        Shop = shop;
        // Item changes on the shop reach HandleShopItemChanged for the rest of the session; Close
        // removes this handler.
        Shop.OnItemUpdatedForClient += HandleShopItemChanged;

        shopInventoryIcons = new UI_NewInventoryIcon[Shop.Width, Shop.Height];
        shopPriceTexts = new TMPro.TextMeshProUGUI[Shop.Width, Shop.Height];

        // Walks the whole pool and maps each icon to the shop cell at the same index.
        for (int i = 0; i < shopInventoryIconList.Count; i++)
        {
            ItemPosition pos = Shop.IdxToPos(i);

            // Icons whose position fails this bounds test are hidden and never bound or registered
            // in the grid arrays.
            if (pos.x > Shop.Width || pos.y >= Shop.Height)
            {
                shopInventoryIconList[i].gameObject.SetActive(false);
            }
            else
            {
                shopInventoryIconList[i].gameObject.SetActive(true);
                shopInventoryIconList[i].showLevel = false;
                // Binds the icon to the shop cell, so the icon reads its item from Shop.
                shopInventoryIconList[i].SetItemReference(Shop, pos.x, pos.y);

                // Handlers are added on each Open. Close removes them from every pooled icon,
                // which keeps handlers from piling up across sessions.
                shopInventoryIconList[i].OnClick += HandleClickShopItem;
                shopInventoryIconList[i].OnSelected += OpenItemTooltipForBuy;
                shopInventoryIconList[i].OnDroppedSomething += SellItemByDragAndDrop;

                // Level displays are zeroed, and showLevel is off above, so shop icons never show
                // upgrade levels.
                shopInventoryIconList[i].SetLevel(0);
                shopInventoryIconList[i].SetMultiplyLevel(0);
                shopInventoryIconList[i].SetMaxLevel(0);

                NewItemOwnInstance item = Shop.FindItem(pos);
                // An empty cell's icon is hidden but still registered in the grid arrays, so
                // HandleShopItemChanged can show it when an item arrives there.
                shopInventoryIconList[i].gameObject.SetActive(item != null);

                shopInventoryIcons[pos.x, pos.y] = shopInventoryIconList[i];
                shopPriceTexts[pos.x, pos.y] = shopPriceTextList[i];

                if (item != null)
                {
                    // The label shows the buy price at the current negotiation stats. An empty
                    // cell gets an empty label, so leftovers from a previous session are cleared.
                    shopPriceTexts[pos.x, pos.y].text = ItemDatabase.GetItemBuyPrice(item.Entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation)).ToString();
                }
                else
                {
                    shopPriceTexts[pos.x, pos.y].text = "";
                }
            }
        }

        // The tooltip opener gets the shop first and the buyer second, the same order used in
        // every price call.
        negoTooltipOpener.Initialize(shopCharacter, buyerCharacter);

        // Called without mouseClick, so the first shop icon becomes the default controller
        // selection.
        TurnOnBuyMode();

        UpdateReplenishmentIcon();

        // The reroll button appears only when the buyer's REPLENISHMENT stat is above zero and the
        // trade is not SellOnly; the sapphire counter follows the button.
        replenishmentButton.SetActive(BuyerCharacter.GetCustomStatUnsafe("REPLENISHMENT") > 0 && !(tradeType == ETradeType.SellOnly));
        currentSapphire.SetActive(replenishmentButton.gameObject.activeSelf);

        if (replenishmentButton.activeSelf)
        {
            StartCoroutine(ShowReplenishmentTutorial());
        }
    }

    /// <summary>
    /// Waits half a second, then shows the replenishment tutorial once per save. The flag defaults
    /// to true and is set false and saved right after the box opens, so later shop visits skip it.
    /// </summary>
    private IEnumerator ShowReplenishmentTutorial()
    {
        yield return new WaitForSeconds(0.5f);
        if (SaveManager.Current.GetBool("ReplenishmentTutorial_InShop", true))
        {
            UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(replenishmentTutorialTitle.ToString(), replenishmentTutorialImagePrefab, replenishmentTutorialTextPrefab);
            SaveManager.Current.SetBool("ReplenishmentTutorial_InShop", false);
            SaveManager.Save(true, false);
        }
    }

    /// <summary>
    /// Re-prices every visible shop icon after a negotiation change. Each slot has its own try
    /// block, so an exception in one slot leaves the others updated.
    /// </summary>
    private void UpdateShopPriceTexts()
    {
        for (int i = 0; i < shopInventoryIconList.Count; i++)
        {
            try
            {
                // Only active icons are touched, which skips both the cells hidden by the bounds
                // test and the empty cells.
                if (shopInventoryIconList[i] && shopInventoryIconList[i].gameObject.activeSelf)
                {
                    ItemPosition pos = Shop.IdxToPos(i);

                    NewItemOwnInstance item = Shop.FindItem(pos);
                    if (item != null)
                    {
                        shopPriceTexts[pos.x, pos.y].text = ItemDatabase.GetItemBuyPrice(item.Entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation)).ToString();
                    }
                    else
                    {
                        shopPriceTexts[pos.x, pos.y].text = "";
                    }
                }
            }
            catch
            {

            }
        }
    }

    /// <summary>
    /// Detaches every handler before nulling the references it was attached through; reversing this
    /// order would throw on the null references. base.Close runs last, after the panel state is
    /// cleared.
    /// </summary>
    public override void Close()
    {
        BuyerCharacter.OnMoneyChanged -= HandleBuyerMoneyChanged;
        BuyerCharacter.OnCustomMessageReceivedClientside -= HandleCustomMessageReceived;
        BuyerCharacter.customStats.OnChange -= RefreshNegoBar_CharacterCustomStatChanged;
        BuyerCharacter = null;

        ShopCharacter.OnMoneyChanged -= HandleShopMoneyChanged;
        ShopCharacter.customStats.OnChange -= RefreshNegoBar_CharacterCustomStatChanged;
        ShopCharacter = null;

        Buyer = null;

        Shop.OnItemUpdatedForClient -= HandleShopItemChanged;
        Shop = null;

        // Removes the icon handlers that Open added; removing a handler that was never added does
        // nothing, so hidden icons are harmless here.
        for (int i = 0; i < shopInventoryIconList.Count; i++)
        {
            shopInventoryIconList[i].OnClick -= HandleClickShopItem;
            shopInventoryIconList[i].OnSelected -= OpenItemTooltipForBuy;
            shopInventoryIconList[i].OnDroppedSomething -= SellItemByDragAndDrop;
        }

        // The Unity bool conversion also treats an already-destroyed effect as absent.
        if (tradeMoneyFx)
        {
            Destroy(tradeMoneyFx.gameObject);
            tradeMoneyFx = null;
        }

        base.Close();
    }

    /// <summary>
    /// The signature matches the SyncIDictionary change callback. The operation, key and value are
    /// ignored because any stat change may move the negotiation figures.
    /// </summary>
    void RefreshNegoBar_CharacterCustomStatChanged(SyncIDictionary<string, int>.Operation op, string key, int item)
    {
        try
        {
            // Errors are logged, so one failure inside a network sync callback does not escape
            // into the caller.
            UpdateNegotiationBar();
            UpdateShopPriceTexts();
        }
        catch (System.Exception ex) 
        {
            Debug.LogError(ex);
        }
    }

    /// <summary>
    /// Any custom message clears the current money effect first. Only a message starting with
    /// "TradeMoneyAdded/" plays the sound and spawns a new effect.
    /// </summary>
    private void HandleCustomMessageReceived(string message)
    {
        if (tradeMoneyFx)
        {
            Destroy(tradeMoneyFx.gameObject);
            tradeMoneyFx = null;
        }

        if (message.StartsWith("TradeMoneyAdded/"))
        {
            if (!tradeMoneyFxEvent.IsNull)
            {
                // The sound plays at the buyer's position, falling back to the camera when the
                // buyer reference is gone.
                if (BuyerCharacter)
                {
                    RuntimeManager.PlayOneShot(tradeMoneyFxEvent, BuyerCharacter.transform.position);
                }
                else if (GameCamera.Instance)
                {
                    RuntimeManager.PlayOneShot(tradeMoneyFxEvent, GameCamera.Instance.transform.position);
                }
            }

            // The effect appears only while the panel is open and a prefab is assigned. Example:
            // "TradeMoneyAdded/150" splits into two parts and calls SetMoney(150); a non-numeric
            // second part shows nothing.
            if (IsOpened && tradeMoneyFxPrefab)
            {
                string[] strs = message.Split('/');

                if (strs.Length >= 2 && int.TryParse(strs[1], out int value))
                {
                    // Created under the prefab's own parent, so the copy takes the prefab's place
                    // in the layout.
                    tradeMoneyFx = Instantiate(tradeMoneyFxPrefab, tradeMoneyFxPrefab.transform.parent);
                    tradeMoneyFx.SetMoney(value);
                    tradeMoneyFx.gameObject.SetActive(true);
                }
            }
        }
    }


    /// <summary>
    /// Handles a drop onto the buyer's grid. The dropped-on icon's X and Y become the buyer target
    /// cell, and the picker holds either a shop item or a replenishment entry.
    /// </summary>
    private void BuyItemByDragAndDrop(UI_NewInventoryIcon icon, PointerEventData data)
    {
        UI_NewItemPicker newItemPicker = UIManager.Instance.GetElement<UI_NewItemPicker>();

        if (newItemPicker.CurrentPickedUp)
        {
            // A purchase starts only when the shop has an item at the picked-up coordinates.
            // Otherwise the method returns and the picker keeps its item.
            if (Shop.FindItem(newItemPicker.CurrentPickedUp.X, newItemPicker.CurrentPickedUp.Y) != null)
                BuyFromShop(newItemPicker.CurrentPickedUp.X, newItemPicker.CurrentPickedUp.Y, icon.X, icon.Y);
            else
                return;

            // The picker is cleared as soon as the confirmation box opens or a guard message
            // appears, not when the purchase completes.
            newItemPicker.PickItemIcon(null);
        }
        else if (newItemPicker.CurrentReplenishment)
        {
            // A replenishment drag buys into the dropped-on cell and then releases the held entry.
            BuyReplenishmentItem(newItemPicker.CurrentReplenishment.Shop, newItemPicker.CurrentReplenishment.ReplenishmentIdx, icon.X, icon.Y);
            newItemPicker.PickReplenishment(null);
        }
    }

    /// <summary>
    /// Sub-bag drop version. Only the slot index is passed on, and a pickup that did not come from
    /// this shop is ignored.
    /// </summary>
    private void BuySubBagItemByDragAndDrop(UI_SubBagIcon icon, PointerEventData data)
    {
        UI_NewItemPicker newItemPicker = UIManager.Instance.GetElement<UI_NewItemPicker>();

        if (newItemPicker.CurrentPickedUp)
        {
            if (newItemPicker.CurrentPickedUp.Inventory != Shop)
            {
                return;
            }

            if (Shop.FindItem(newItemPicker.CurrentPickedUp.X, newItemPicker.CurrentPickedUp.Y) != null)
            {
                BuyFromShopToSubBag(newItemPicker.CurrentPickedUp.X, newItemPicker.CurrentPickedUp.Y, icon.X);
            }
            else
                return;

            newItemPicker.PickItemIcon(null);
        }
        else if (newItemPicker.CurrentReplenishment)
        {
            BuyReplenishmentItemToSubBag(newItemPicker.CurrentReplenishment.Shop, newItemPicker.CurrentReplenishment.ReplenishmentIdx, icon.X);
            newItemPicker.PickReplenishment(null);
        }
    }

    /// <summary>
    /// Click handler for a shop cell, using the controller picker. An item already held from the
    /// buyer's grid, temporary storage or sub-bag is sold; an item from elsewhere is dropped. With
    /// nothing held, a mouse right-click buys at once, and any other click or any gamepad press
    /// picks up the shop item.
    /// </summary>
    private void HandleClickShopItem(PointerEventData.InputButton button, UI_NewInventoryIcon icon)
    {
        UI_NewItemPicker_Controller newItemPicker = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();

        if (newItemPicker.CurrentPickedUp)
        {
            if (newItemPicker.CurrentPickedUp.Inventory == Buyer)
            {
                SellToShop(newItemPicker.CurrentPickedUp.X, newItemPicker.CurrentPickedUp.Y);
            }

            // The held item is released even when it came from another inventory, so a click on
            // the shop always ends the current hold.
            newItemPicker.PickItemIcon(null);
            return;
        }
        else if (newItemPicker.CurrentDraggable)
        {
            if (newItemPicker.CurrentDraggable.Inventory == Buyer)
            {
                SellToShopDraggable(newItemPicker.CurrentDraggable.InstanceID, newItemPicker.CurrentDraggable.EntityID, newItemPicker.CurrentDraggable.Quantity);
            }

            newItemPicker.PickDraggable(null);
            return;
        }
        else if (newItemPicker.CurrentSubBag)
        {
            if (newItemPicker.CurrentSubBag.Inventory == Buyer)
            {
                SellSubBagItemToShop(newItemPicker.CurrentSubBag.X);
            }

            newItemPicker.PickSubBagIcon(null);
            return;
        }

        if (ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
        {
            if (button == PointerEventData.InputButton.Right)
            {
                // Quick-buy passes -1 for both buyer coordinates, which also passes the buyerY >=
                // 100 check below.
                BuyFromShop(icon.X, icon.Y, -1, -1);
            }
            else
            {
                newItemPicker.PickItemIcon(icon);
            }
        }
        else
        {
            newItemPicker.PickItemIcon(icon);
        }
    }

    /// <summary>
    /// Drop-target version of the click-to-sell branches, driven by the drag picker instead of the
    /// controller picker. A drop with nothing held does nothing.
    /// </summary>
    private void SellItemByDragAndDrop(UI_NewInventoryIcon icon, PointerEventData ev)
    {
        UI_NewItemPicker newItemPicker = UIManager.Instance.GetElement<UI_NewItemPicker>();

        if (newItemPicker.CurrentPickedUp)
        {
            if (newItemPicker.CurrentPickedUp.Inventory == Buyer)
            {
                SellToShop(newItemPicker.CurrentPickedUp.X, newItemPicker.CurrentPickedUp.Y);
            }

            newItemPicker.PickItemIcon(null);
            return;
        }
        else if (newItemPicker.CurrentDraggable)
        {
            if (newItemPicker.CurrentDraggable.Inventory == Buyer)
            {
                SellToShopDraggable(newItemPicker.CurrentDraggable.InstanceID, newItemPicker.CurrentDraggable.EntityID, newItemPicker.CurrentDraggable.Quantity);
            }

            newItemPicker.PickDraggable(null);
            return;
        }
        else if (newItemPicker.CurrentSubBag)
        {
            if (newItemPicker.CurrentSubBag.Inventory == Buyer)
            {
                SellSubBagItemToShop(newItemPicker.CurrentSubBag.X);
            }

            newItemPicker.PickSubBagIcon(null);
            return;
        }
    }

    /// <summary>
    /// The guards run in order and the first one that fails shows its message and returns: trade
    /// mode, references, the item's existence, money, sub-bag stacking, connected uniques, the
    /// unique-pair or same-unique rule, inventory space, and the target row. Only then does the
    /// confirmation box open.
    /// </summary>
    public void BuyFromShop(sbyte shopX, sbyte shopY, sbyte buyerX, sbyte buyerY)
    {
        if (!canSell)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(buyNotAllowedText.ToString(), 2);
            return;
        }

        // Returns silently when the panel is closed or was never opened.
        if (Shop == null || ShopCharacter == null || BuyerCharacter == null || Buyer == null)
        {
            return;
        }

        NewItemOwnInstance item = Shop.FindItem(shopX, shopY);
        if (item == null)
        {
            return;
        }
        ItemEntity entity = item.Entity;

        // Both Negotiation stats affect the price. Example: with a price of 30, a buyer holding 29
        // gets the not-enough-money message.
        int price = ItemDatabase.GetItemBuyPrice(entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
        if (BuyerCharacter.Money < price)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyText.ToString(), 2);
            return;
        }

        // Stacking into the sub-bag applies only to stackable types that the buyer holds in the
        // sub-bag but not in the grid. Example: with a maximum of 5 and 5 already held, the buy is
        // refused unless UnlimitedStackCount is set. Otherwise Success_Stack replaces the
        // CanAddItem result.
        bool stacked = false;
        sbyte maxStackCount = ItemDatabase.MaxStackCount(entity.type);
        if (maxStackCount > 1)
        {
            if (!Buyer.HasItem(entity, out sbyte _, out sbyte _, out sbyte _) && Buyer.TryGetSubBagItem(entity.id, out sbyte _, out ItemMetadata data))
            {
                if (!Buyer.UnlimitedStackCount && data.quantity + 1 > maxStackCount)
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(limitQuantityText.ToString(), "ITEMNAME", entity.Name), 2);
                    return;
                }
                else
                {
                    stacked = true;
                }
            }
        }

        ItemAdditionCheckResult checkResult = stacked ? ItemAdditionCheckResult.Success_Stack : Buyer.CanAddItem(entity, 1);

        // A charm is refused when the buyer already holds any of the unique items listed as
        // connected to it.
        if (entity.resourcePrefab && entity.resourcePrefab.TryGetComponent<Charm_Basic>(out Charm_Basic charmBasic))
        {
            if (charmBasic)
            {
                if (charmBasic.connectedUniqueItems.Count > 0)
                {
                    foreach (var item2 in charmBasic.connectedUniqueItems)
                    {
                        if (Buyer.HasItem(item2, out _, out _, out _))
                        {
                            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(hasConnectedUniqueItemText.ToString(), "ITEMNAME", item2.Name), 2);
                            return;
                        }
                    }
                }
            }
        }

        // When unique pairing is active, a duplicate is allowed unless the charm of the copy in
        // the buyer's grid is at its maximum level or has no levels. Without pairing, a
        // HasSameUnique result refuses the buy; with pairing, that result is ignored.
        if (Buyer.uniquePairCount > 0)
        {
            if (Buyer.HasItem(entity, out sbyte iidx, out sbyte iidy, out sbyte iIdxSubBag))
            {
                NewItemOwnInstance existItem = Buyer.FindItem(iidx, iidy);
                if (existItem != null && existItem.Charm)
                {
                    if (existItem.Charm.maxLevel > 0)
                    {
                        // The enchant level is stored as a string stat. If it is missing or not
                        // numeric, this check passes. Example: with a maxLevel of 3, Enchant "3"
                        // is refused and "2" is allowed.
                        if (DungeonManager.Instance.GetGlobalItemStatValue(existItem.InstanceID, "Enchant") is string enchantStr && int.TryParse(enchantStr, out int value))
                        {
                            if (value >= existItem.Charm.maxLevel)
                            {
                                UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(uniquePairLevelOverText.ToString(), "ITEMNAME", entity.Name), 3);
                                return;
                            }
                        }
                    }
                    else
                    {
                        UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(uniquePairLevelOverText.ToString(), "ITEMNAME", entity.Name), 3);
                        return;
                    }
                }
            }
        }
        else
        {
            if (checkResult == ItemAdditionCheckResult.HasSameUnique)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(hasSameUniqueText.ToString(), "ITEMNAME", entity.Name), 2);
                return;
            }
        }

        // Space and quantity limits are checked after the unique rules, so a unique-rule message
        // takes precedence over inventory full.
        if (checkResult == ItemAdditionCheckResult.Full)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullText.ToString(), 2);
            return;
        }
        else if (checkResult == ItemAdditionCheckResult.LimitQuantity)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(limitQuantityText.ToString(), "ITEMNAME", entity.Name), 2);
            return;
        }

        // A target row of 100 or more is accepted only for potions; every other item type returns
        // here without a message.
        if (buyerY >= 100 && entity.type != EItemType.Potion)
        {
            return;
        }

        // Uses the instance-specific name when one exists, falling back to the entity name.
        string name = DungeonManager.GetItemName(item.InstanceID, entity ? entity.Name : "ERROR ITEM");
        Loc.KeywordValue[] keyValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("ITEMNAME", name),
            new Loc.KeywordValue("GOLD", "<color=yellow>" + price.ToString() + "</color><sprite=\"Keyword\" name=Leaf>"),
            new Loc.KeywordValue("QUANTITY", item.Quantity.ToString())
        };

        // The callback runs when the player confirms, which may be after Close has nulled the
        // references, so it checks them again.
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(buyText.ToString(), keyValues), () =>
        {
            if (BuyerCharacter == null || ShopCharacter == null || Shop == null || Buyer == null)
            {
                Debug.LogError("BuyFromShop : BuyerCharacter or ShopCharacter or Shop or Buyer is null");
                return;
            }

            Debug.Log("아이템 구입");

            // The trade itself goes through the buyer character. Shop price labels refresh through
            // HandleShopItemChanged once the shop's items change.
            BuyerCharacter.BuyFromShop(ShopCharacter, Shop, shopX, shopY, buyerX, buyerY);
            if (buySoundEvent)
            {
                buySoundEvent.Play();
            }

            UpdateNegotiationBar();
        });
    }

    /// <summary>
    /// Buys into a sub-bag slot. Its guards match the grid version's except for stacking and the
    /// empty-slot rule, and it skips the unique and inventory-space checks.
    /// </summary>
    public void BuyFromShopToSubBag(sbyte shopX, sbyte shopY, sbyte subBagX)
    {
        if (!canSell)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(buyNotAllowedText.ToString(), 2);
            return;
        }

        if (Shop == null || ShopCharacter == null || BuyerCharacter == null || Buyer == null)
        {
            return;
        }

        NewItemOwnInstance item = Shop.FindItem(shopX, shopY);
        if (item == null)
        {
            return;
        }
        // The slot index must lie within the buyer's sub-bag storage count.
        if (subBagX < 0 || subBagX >= Buyer.numberOfSubBagStorage)
        {
            return;
        }

        ItemEntity entity = item.Entity;

        // A stackable item the buyer already holds must stay within the stack limit using the
        // third value HasItem returns. A stackable item held only in the sub-bag is checked
        // against that stack's quantity. For a new item the target slot must be empty.
        sbyte maxStackCount = ItemDatabase.MaxStackCount(entity.type);
        if (maxStackCount > 1 && Buyer.HasItem(entity, out sbyte _, out sbyte _, out sbyte quantity))
        {
            if (!Buyer.UnlimitedStackCount && quantity + 1 > maxStackCount)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(limitQuantityText.ToString(), "ITEMNAME", entity.Name), 2);
                return;
            }
        }
        else
        {
            if (maxStackCount > 1 && Buyer.TryGetSubBagItem(entity.id, out _, out ItemMetadata data))
            {
                if (!Buyer.UnlimitedStackCount && data.quantity + 1 > maxStackCount)
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(limitQuantityText.ToString(), "ITEMNAME", entity.Name), 2);
                    return;
                }
            }
            else if (Buyer.subBagMatrix.ContainsKey(subBagX))
            {
                return;
            }
        }

        // Money is checked after the slot checks here, the reverse of the grid purchase.
        int price = ItemDatabase.GetItemBuyPrice(entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
        if (BuyerCharacter.Money < price)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyText.ToString(), 2);
            return;
        }

        string name = DungeonManager.GetItemName(item.InstanceID, entity ? entity.Name : "ERROR ITEM");
        Loc.KeywordValue[] keyValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("ITEMNAME", name),
            new Loc.KeywordValue("GOLD", "<color=yellow>" + price.ToString() + "</color><sprite=\"Keyword\" name=Leaf>"),
            new Loc.KeywordValue("QUANTITY", item.Quantity.ToString())
        };

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(buyText.ToString(), keyValues), () =>
        {
            if (BuyerCharacter == null || ShopCharacter == null || Shop == null || Buyer == null)
            {
                Debug.LogError("BuyFromShopToSubBag : BuyerCharacter or ShopCharacter or Shop or Buyer is null");
                return;
            }

            Debug.Log("아이템 구입 (보조 가방)");

            BuyerCharacter.BuyFromShopToSubBag(ShopCharacter, Shop, shopX, shopY, subBagX);
            if (buySoundEvent)
            {
                buySoundEvent.Play();
            }

            UpdateNegotiationBar();
        });
    }

    /// <summary>
    /// Sells an item held in temporary storage, identified by instance and entity ids. The whole
    /// quantity is priced: for example, a sell price of 12 × 3 = 36 must not exceed the shop's
    /// money.
    /// </summary>
    public void SellToShopDraggable(int instanceId, int entityId, sbyte quantity)
    {
        if (!canBuy)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(sellNotAllowedText.ToString(), 2);
            return;
        }

        // An OwnRestriction stat of exactly 1 blocks the sale; a missing or different value allows
        // it.
        if (DungeonManager.Instance.GetGlobalItemStatValue(instanceId, "OwnRestriction") is string value && int.TryParse(value, out int result) && result == 1)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotSellStartingItemText.ToString(), 2);
            return;
        }

        ItemEntity entity = ItemDatabase.FindItemById(entityId);

        int price = ItemDatabase.GetItemSellPrice(entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation)) * quantity;
        if (ShopCharacter.Money < price)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyOnShopText.ToString(), 2);
            return;
        }

        // The shop must have room for one unit of the item.
        ItemAdditionCheckResult checkResult = Shop.CanAddItem(entity, 1);
        if (checkResult == ItemAdditionCheckResult.Full)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullOnShopText.ToString(), 2);
            return;
        }
        else if (checkResult == ItemAdditionCheckResult.LimitQuantity)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(limitQuantityOnShopText.ToString(), 2);
            return;
        }

        Loc.KeywordValue[] keyValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("ITEMNAME", entity.Name),
            new Loc.KeywordValue("GOLD", "<color=yellow>" + price.ToString() + "</color>"),
            new Loc.KeywordValue("QUANTITY", "1")
        };

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(sellText.ToString(), keyValues), () =>
        {
            Debug.Log("아이템(임시) 판매");

            // The confirmation passes only the instance id.
            BuyerCharacter.CmdSellToShopInTempStorage(ShopCharacter, Shop, instanceId);
            if (sellSoundEvent)
            {
                sellSoundEvent.Play();
            }

            UpdateNegotiationBar();
        });
    }

    /// <summary>
    /// Sells from a buyer grid cell after checking trade mode, OwnRestriction, the shop's money and
    /// the shop's space; the buyer's coordinates are captured in the callback.
    /// </summary>
    public void SellToShop(sbyte buyerX, sbyte buyerY)
    {
        if (!canBuy)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(sellNotAllowedText.ToString(), 2);
            return;
        }

        NewItemOwnInstance item = Buyer.FindItem(buyerX, buyerY);
        if (item == null)
        {
            return;
        }

        if (DungeonManager.Instance.GetGlobalItemStatValue(item.InstanceID, "OwnRestriction") is string value && int.TryParse(value, out int result) && result == 1)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotSellStartingItemText.ToString(), 2);
            return;
        }

        // The sell price uses the same shop-first, buyer-second argument order as the buy price.
        int price = ItemDatabase.GetItemSellPrice(item.Entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
        if (ShopCharacter.Money < price)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyOnShopText.ToString(), 2);
            return;
        }

        ItemAdditionCheckResult checkResult = Shop.CanAddItem(item.Entity, 1);
        if (checkResult == ItemAdditionCheckResult.Full)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullOnShopText.ToString(), 2);
            return;
        }
        else if (checkResult == ItemAdditionCheckResult.LimitQuantity)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(limitQuantityOnShopText.ToString(), 2);
            return;
        }

        ItemEntity entity = item.Entity;
        string name = DungeonManager.GetItemName(item.InstanceID, entity ? entity.Name : "ERROR ITEM");
        Loc.KeywordValue[] keyValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("ITEMNAME", name),
            new Loc.KeywordValue("GOLD", "<color=yellow>" + price.ToString() + "</color>"),
            new Loc.KeywordValue("QUANTITY", "1")
        };

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(sellText.ToString(), keyValues), () =>
        {
            Debug.Log("아이템 판매");

            BuyerCharacter.SellToShop(ShopCharacter, Shop, buyerX, buyerY);
            if (sellSoundEvent)
            {
                sellSoundEvent.Play();
            }

            UpdateNegotiationBar();
        });
    }

    /// <summary>
    /// Sells the item in a buyer sub-bag slot. The slot must hold an item whose entity id resolves;
    /// otherwise the method returns silently.
    /// </summary>
    public void SellSubBagItemToShop(sbyte subBagX)
    {
        if (!canBuy)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(sellNotAllowedText.ToString(), 2);
            return;
        }

        if (!Buyer.subBagMatrix.TryGetValue(subBagX, out ItemMetadata item))
        {
            return;
        }

        ItemEntity itemEntity = ItemDatabase.FindItemById(item.entityID);
        if (!itemEntity)
        {
            return;
        }

        if (DungeonManager.Instance.GetGlobalItemStatValue(item.instanceID, "OwnRestriction") is string value && int.TryParse(value, out int result) && result == 1)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotSellStartingItemText.ToString(), 2);
            return;
        }

        int price = ItemDatabase.GetItemSellPrice(itemEntity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
        if (ShopCharacter.Money < price)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyOnShopText.ToString(), 2);
            return;
        }

        ItemAdditionCheckResult checkResult = Shop.CanAddItem(itemEntity, 1);
        if (checkResult == ItemAdditionCheckResult.Full)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullOnShopText.ToString(), 2);
            return;
        }
        else if (checkResult == ItemAdditionCheckResult.LimitQuantity)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(limitQuantityOnShopText.ToString(), 2);
            return;
        }

        string name = DungeonManager.GetItemName(item.instanceID, itemEntity.Name);
        Loc.KeywordValue[] keyValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("ITEMNAME", name),
            new Loc.KeywordValue("GOLD", "<color=yellow>" + price.ToString() + "</color>"),
            new Loc.KeywordValue("QUANTITY", "1")
        };

        // The instance id is captured so the callback can confirm the slot still holds that same
        // item; if the slot was emptied or refilled while the box was open, nothing is sold.
        int instanceId = item.instanceID;
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(sellText.ToString(), keyValues), () =>
        {
            if (Buyer == null || BuyerCharacter == null || !Buyer.subBagMatrix.TryGetValue(subBagX, out ItemMetadata data) || data.instanceID != instanceId)
            {
                return;
            }

            Debug.Log("아이템 판매 (보조 가방)");

            BuyerCharacter.SellSubBagItemToShop(ShopCharacter, Shop, subBagX);
            if (sellSoundEvent)
            {
                sellSoundEvent.Play();
            }

            UpdateNegotiationBar();
        });
    }


    /// <summary>
    /// Opens the tooltip matching the item type and shows the current buy price. Only the charm
    /// tooltip also shows the buy guide.
    /// </summary>
    private void OpenItemTooltipForBuy(UI_NewInventoryIcon icon)
    {
        if (icon.Item != null)
        {
            NewItemOwnInstance item = icon.Item;
            // Instance metadata lets the charm and stone tablet tooltips show per-instance data;
            // other items pass only the entity.
            ItemMetadata metadata = new ItemMetadata(item.InstanceID, item.EntityID, item.Quantity);
            int price = ItemDatabase.GetItemBuyPrice(icon.Item.Entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));

            if (icon.Item.Entity.type == EItemType.Charm)
            {
                UIManager.Instance.GetElement<UI_CharmTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, metadata);
                UIManager.Instance.GetElement<UI_CharmTooltip>().ActivateBuyGuide();
                UIManager.Instance.GetElement<UI_CharmTooltip>().ShowPrice(price.ToString());
            }
            else if (icon.Item.Entity.type == EItemType.StoneTablet)
            {
                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, metadata);
                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().ShowPrice(price.ToString());
            }
            else
            {
                UIManager.Instance.GetElement<UI_ItemTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, icon.Item.Entity);
                UIManager.Instance.GetElement<UI_ItemTooltip>().ShowPrice(price.ToString());
            }
        }
    }

    /// <summary>
    /// Called for each shop cell change. The icon is made active even when the item is null, and
    /// then only the price label goes blank. The key must lie within the arrays built by Open.
    /// </summary>
    private void HandleShopItemChanged(NewItemOwnInstance item, ItemPosition key)
    {
        shopInventoryIcons[key.x, key.y].gameObject.SetActive(true);
        shopInventoryIcons[key.x, key.y].UpdateIcon();
        if (item == null)
        {
            shopPriceTexts[key.x, key.y].text = "";
        }
        else
        {
            shopPriceTexts[key.x, key.y].text = ItemDatabase.GetItemBuyPrice(item.Entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation)).ToString();
        }
    }

    /// <summary>
    /// The bar split shows only which side has the higher Negotiation stat, not by how much.
    /// Example: shop 5 and buyer 3 gives 0.6, so the shop bar is 112.8 wide and the buyer bar 75.2;
    /// equal stats split 94/94.
    /// </summary>
    private void UpdateNegotiationBar()
    {
        float diffStat = ShopCharacter.GetCustomStat(ECustomStat.Negotiation) - BuyerCharacter.GetCustomStat(ECustomStat.Negotiation);
        float barRate = 0.5f;
        if (diffStat > 0)
        {
            barRate = 0.6f;
        }
        else if (diffStat < 0)
        {
            barRate = 0.4f;
        }
        shopNegotiationBar.sizeDelta = new Vector2(188 * barRate, shopNegotiationBar.sizeDelta.y);
        buyerNegotiationBar.sizeDelta = new Vector2(188 - shopNegotiationBar.sizeDelta.x, buyerNegotiationBar.sizeDelta.y);

        float shopNegoRatio = ItemDatabase.GetNegoRatio(ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
        // The "P1" format multiplies by 100 and shows one decimal with a percent sign: 0.85
        // becomes 85.0% under most cultures.
        shopNegotiationRatioText.text = shopNegoRatio.ToString("P1");

        float buyerNegoRatio = ItemDatabase.GetNegoSellRatio(ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
        buyerNegotiationRatioText.text = buyerNegoRatio.ToString("P1");
    }

    private void HandleBuyerMoneyChanged(int money)
    {
        buyerGoldText.text = money.ToString();
    }
    private void HandleShopMoneyChanged(int money)
    {
        shopGoldText.text = money.ToString();
    }

    /// <summary>
    /// Shows the shop grid and refreshes the negotiation bar. When mouseClick is true, the first
    /// icon is not made the default controller selection.
    /// </summary>
    public void TurnOnBuyMode(bool mouseClick = false)
    {
        shopInventoryZone.gameObject.SetActive(true);

        if (!mouseClick)
        {
            if (shopInventoryIconList.Count > 0)
            {
                defaultSelectable = shopInventoryIconList[0].gameObject;
                DoControlSelection(defaultSelectable);
            }
        }

        UpdateNegotiationBar();
    }

    /// <summary>
    /// Rerolls the replenishment list for sapphire. It runs only when the camera observes the
    /// buyer, no picker holds anything, and the shop has a UnitAI_NewBasic.
    /// </summary>
    public void DoReplenishment()
    {
        if (GameCamera.Instance.Observer != BuyerCharacter)
        {
            return;
        }

        if (UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentAny)
        {
            return;
        }

        if (UIManager.Instance.GetElement<UI_NewItemPicker_Controller>().CurrentAny)
        {
            return;
        }

        UnitAI_NewBasic unitAI_NewBasic = ShopCharacter.GetComponent<UnitAI_NewBasic>();
        if (!unitAI_NewBasic)
        {
            return;
        }

        // An empty list skips the all-purchased check, so a reroll is allowed.
        if (unitAI_NewBasic.replenishments.Count > 0)
        {
            bool allPurchased = true;
            foreach (var item in unitAI_NewBasic.replenishments)
            {
                if (!item.purchased)
                {
                    allPurchased = false;
                    break;
                }
            }

            if (allPurchased)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(allReplenishmentPurchasedText.ToString(), 3);
                notEnoughSapphireSoundEvent.Play();
                return;
            }
        }

        // The cost doubles with each try and stops at five steps: try 0 costs 2, try 1 costs 4,
        // and try 4 or later costs 32. UpdateReplenishmentCost uses the same formula, so the two
        // must change together.
        int price = (int)Mathf.Pow(2, Mathf.Clamp(unitAI_NewBasic.replenishmentTryCount, 0, 4) + 1);

        // Without both components on the observer, nothing happens and no message appears.
        if (GameCamera.Instance.Observer.TryGetComponent(out PlayerLocalDataStorage pds) && GameCamera.Instance.Observer.TryGetComponent(out PlayerSpawner playerSpawner))
        {
            if (pds.GetSapphire() >= price)
            {
                // The cost is recorded by adding to sapphireUseInRun; no other sapphire value is
                // changed here.
                pds.sapphireUseInRun += price;

                // The flash is moved to the last sibling so it draws over the other panel
                // children, then its animation restarts.
                replenishmentFlash.transform.SetAsLastSibling();
                replenishmentFlash.gameObject.SetActive(true);

                replenishmentFlash.ResetAnimation();

                rerollSoundEvent.Play();

                UIManager.Instance.GetElement<UI_FlashScreen>().Flash(new Color(0, 0.765f, 1, 0.12f), 0.1f, EFlashScreenTImeType.UNSCALED);

                // The new entries are added client-side through the shop AI, and the icons and
                // cost label are rebuilt right after.
                unitAI_NewBasic.AddReplenishmentItemsClientside(2, 1);

                UpdateReplenishmentIcon();
            }
            else
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughSapphireText.ToString(), 3);
                notEnoughSapphireSoundEvent.Play();
            }
        }
    }

    /// <summary>
    /// Refreshes the cost label from the shop AI's current try count.
    /// </summary>
    private void UpdateReplenishmentCost()
    {
        UnitAI_NewBasic unitAI_NewBasic = ShopCharacter.GetComponent<UnitAI_NewBasic>();
        if (!unitAI_NewBasic)
        {
            return;
        }

        int price = (int)Mathf.Pow(2, Mathf.Clamp(unitAI_NewBasic.replenishmentTryCount, 0, 4) + 1);
        replenishmentCostText.text = price.ToString();
    }
    /// <summary>
    /// Destroys and rebuilds every replenishment icon. Handlers are removed before each destroy,
    /// and the zone is hidden when the shop has no UnitAI_NewBasic or an empty list.
    /// </summary>
    private void UpdateReplenishmentIcon()
    {
        UnitAI_NewBasic unitAI_NewBasic = ShopCharacter.GetComponent<UnitAI_NewBasic>();
        if (!unitAI_NewBasic)
        {
            replenishmentZone.gameObject.SetActive(false);
            return;
        }

        foreach (var icon in replenishmentIcons)
        {
            icon.OnSelected -= OpenItemTooltipForReplenishment;
            icon.OnClickForTrade -= OnReplenishmentIconClickForTrade;
            icon.OnClickForPickup -= OnReplenishmentIconClickForPickup;
            Destroy(icon.gameObject);
        }

        replenishmentIcons.Clear();

        replenishmentZone.gameObject.SetActive(unitAI_NewBasic.replenishments.Count > 0);

        for (int i = 0; i < unitAI_NewBasic.replenishments.Count; i++)
        {
            UI_ReplenishmentIcon icon = Instantiate(replenishmentIconPrefab, replenishmentZone);
            // Each icon keeps its list index, which the buy and pickup paths use to look up the
            // entry again.
            icon.SetItem(unitAI_NewBasic, i, BuyerCharacter);
            icon.OnSelected += OpenItemTooltipForReplenishment;
            icon.OnClickForTrade += OnReplenishmentIconClickForTrade;
            icon.OnClickForPickup += OnReplenishmentIconClickForPickup;
            replenishmentIcons.Add(icon);
        }

        // The cost label is refreshed on each rebuild, so it tracks the try count after a reroll
        // or purchase.
        UpdateReplenishmentCost();
    }

    /// <summary>
    /// Tooltip for a replenishment entry. It takes the entity only, since no item instance exists
    /// yet, and shows the current buy price.
    /// </summary>
    private void OpenItemTooltipForReplenishment(UI_ReplenishmentIcon icon)
    {
        ItemEntity entity = icon.Entity;
        if (entity != null)
        {
            int price = ItemDatabase.GetItemBuyPrice(entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));

            if (entity.type == EItemType.Charm)
            {
                UIManager.Instance.GetElement<UI_CharmTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, entity);
                UIManager.Instance.GetElement<UI_CharmTooltip>().ActivateBuyGuide();
                UIManager.Instance.GetElement<UI_CharmTooltip>().ShowPrice(price.ToString());
            }
            else if (entity.type == EItemType.StoneTablet)
            {
                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, entity);
                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().ShowPrice(price.ToString());
            }
            else
            {
                UIManager.Instance.GetElement<UI_ItemTooltip>().Open(icon, icon.rectTransform, icon.rectTransform.sizeDelta * 0.5f, entity);
                UIManager.Instance.GetElement<UI_ItemTooltip>().ShowPrice(price.ToString());
            }
        }
    }

    private void OnReplenishmentIconClickForTrade(UI_ReplenishmentIcon icon)
    {
        // Click-to-buy passes -1 for both buyer coordinates, the same as quick-buy from the grid.
        BuyReplenishmentItem(icon.Shop, icon.ReplenishmentIdx, -1, -1);
    }

    /// <summary>
    /// Buys a replenishment entry into the buyer's grid. The guards follow BuyFromShop minus
    /// sub-bag stacking, and an out-of-range index or unknown entity logs an error.
    /// </summary>
    public void BuyReplenishmentItem(UnitAI_NewBasic shop, int idx, int buyerX, int buyerY)
    {
        if (!canSell)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(buyNotAllowedText.ToString(), 2);
            return;
        }

        if (idx < 0 || idx >= shop.replenishments.Count)
        {
            Debug.LogError("BuyReplenishmentItem : idx is out of range");
            return;
        }

        UnitAI_NewBasic.ReplenishmentItem replenishmentItem = shop.replenishments[idx];
        // A null or purchased entry returns silently.
        if (replenishmentItem == null || replenishmentItem.purchased)
        {
            return;
        }

        ItemEntity entity = ItemDatabase.FindItemById(replenishmentItem.entityID);
        if (entity == null)
        {
            Debug.LogError("BuyReplenishmentItem : entity is null");
            return;
        }

        int price = ItemDatabase.GetItemBuyPrice(entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
        if (BuyerCharacter.Money < price)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyText.ToString(), 2);
            return;
        }

        ItemAdditionCheckResult checkResult = Buyer.CanAddItem(entity, 1);

        if (entity.resourcePrefab && entity.resourcePrefab.TryGetComponent<Charm_Basic>(out Charm_Basic charmBasic))
        {
            if (charmBasic)
            {
                if (charmBasic.connectedUniqueItems.Count > 0)
                {
                    foreach (var item2 in charmBasic.connectedUniqueItems)
                    {
                        if (Buyer.HasItem(item2, out _, out _, out _))
                        {
                            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(hasConnectedUniqueItemText.ToString(), "ITEMNAME", item2.Name), 2);
                            return;
                        }
                    }
                }
            }
        }

        if (Buyer.uniquePairCount > 0)
        {
            if (Buyer.HasItem(entity, out sbyte iidx, out sbyte iidy, out sbyte iIdxSubBag))
            {
                NewItemOwnInstance existItem = Buyer.FindItem(iidx, iidy);
                if (existItem != null && existItem.Charm)
                {
                    if (existItem.Charm.maxLevel > 0)
                    {
                        if (DungeonManager.Instance.GetGlobalItemStatValue(existItem.InstanceID, "Enchant") is string enchantStr && int.TryParse(enchantStr, out int value))
                        {
                            if (value >= existItem.Charm.maxLevel)
                            {
                                UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(uniquePairLevelOverText.ToString(), "ITEMNAME", entity.Name), 3);
                                return;
                            }
                        }
                    }
                    else
                    {
                        UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(uniquePairLevelOverText.ToString(), "ITEMNAME", entity.Name), 3);
                        return;
                    }
                }
            }
        }
        else
        {
            if (checkResult == ItemAdditionCheckResult.HasSameUnique)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(hasSameUniqueText.ToString(), "ITEMNAME", entity.Name), 2);
                return;
            }
        }

        if (checkResult == ItemAdditionCheckResult.Full)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inventoryFullText.ToString(), 2);
            return;
        }
        else if (checkResult == ItemAdditionCheckResult.LimitQuantity)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(limitQuantityText.ToString(), "ITEMNAME", entity.Name), 2);
            return;
        }

        // The same potion-only rule for target rows of 100 or more as in BuyFromShop.
        if (buyerY >= 100 && entity.type != EItemType.Potion)
        {
            return;
        }

        Loc.KeywordValue[] keyValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("ITEMNAME", entity.Name),
            new Loc.KeywordValue("GOLD", "<color=yellow>" + price.ToString() + "</color><sprite=\"Keyword\" name=Leaf>"),
            new Loc.KeywordValue("QUANTITY", "1")
        };

        // After the purchase call, the icons are rebuilt at once so a purchased entry shows its
        // new state.
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(buyText.ToString(), keyValues), () =>
        {
            Debug.Log("아이템 구입");

            BuyerCharacter.BuyReplenishmentFromShop(shop, idx, buyerX, buyerY);
            if (buySoundEvent)
            {
                buySoundEvent.Play();
            }

            UpdateNegotiationBar();
            UpdateReplenishmentIcon();
        });
    }

    /// <summary>
    /// Buys a replenishment entry into a sub-bag slot. The slot must be in range and empty, because
    /// this path never stacks.
    /// </summary>
    public void BuyReplenishmentItemToSubBag(UnitAI_NewBasic shop, int idx, sbyte subBagX)
    {
        if (!canSell)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(buyNotAllowedText.ToString(), 2);
            return;
        }

        if (idx < 0 || idx >= shop.replenishments.Count)
        {
            Debug.LogError("BuyReplenishmentItemToSubBag : idx is out of range");
            return;
        }

        UnitAI_NewBasic.ReplenishmentItem replenishmentItem = shop.replenishments[idx];
        if (replenishmentItem == null || replenishmentItem.purchased)
        {
            return;
        }

        ItemEntity entity = ItemDatabase.FindItemById(replenishmentItem.entityID);
        if (entity == null)
        {
            Debug.LogError("BuyReplenishmentItemToSubBag : entity is null");
            return;
        }

        if (subBagX < 0 || subBagX >= Buyer.numberOfSubBagStorage)
        {
            return;
        }

        if (Buyer.subBagMatrix.ContainsKey(subBagX))
        {
            return;
        }

        int price = ItemDatabase.GetItemBuyPrice(entity, ShopCharacter.GetCustomStat(ECustomStat.Negotiation), BuyerCharacter.GetCustomStat(ECustomStat.Negotiation));
        if (BuyerCharacter.Money < price)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyText.ToString(), 2);
            return;
        }

        Loc.KeywordValue[] keyValues = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("ITEMNAME", entity.Name),
            new Loc.KeywordValue("GOLD", "<color=yellow>" + price.ToString() + "</color><sprite=\"Keyword\" name=Leaf>"),
            new Loc.KeywordValue("QUANTITY", "1")
        };

        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(Loc.Convert(buyText.ToString(), keyValues), () =>
        {
            if (BuyerCharacter == null || ShopCharacter == null || Shop == null || Buyer == null)
            {
                Debug.LogError("BuyReplenishmentItemToSubBag : BuyerCharacter or ShopCharacter or Shop or Buyer is null");
                return;
            }
            // Checked again at confirm time, because the slot may have been filled while the box
            // was open.
            if (Buyer.subBagMatrix.ContainsKey(subBagX))
            {
                return;
            }

            Debug.Log("아이템 구입 (재입고 → 보조 가방)");

            BuyerCharacter.BuyReplenishmentFromShopToSubBag(shop, idx, subBagX);
            if (buySoundEvent)
            {
                buySoundEvent.Play();
            }

            UpdateNegotiationBar();
            UpdateReplenishmentIcon();
        });
    }

    /// <summary>
    /// Pickup click on a replenishment icon. A replenishment already held by the controller picker
    /// is released. A held buyer grid or sub-bag item is sold and released. Nothing is picked while
    /// the drag picker holds a replenishment entry. Otherwise an entry not yet purchased is picked
    /// up.
    /// </summary>
    private void OnReplenishmentIconClickForPickup(UI_ReplenishmentIcon icon)
    {
        UI_NewItemPicker_Controller newItemPicker = UIManager.Instance.GetElement<UI_NewItemPicker_Controller>();
        if (newItemPicker.CurrentReplenishment != null)
        {
            newItemPicker.PickReplenishment(null);
            return;
        }
        if (newItemPicker.CurrentPickedUp)
        {
            if (newItemPicker.CurrentPickedUp.Inventory == Buyer)
            {
                SellToShop(newItemPicker.CurrentPickedUp.X, newItemPicker.CurrentPickedUp.Y);
            }

            newItemPicker.PickItemIcon(null);
            return;
        }
        else if (newItemPicker.CurrentSubBag)
        {
            if (newItemPicker.CurrentSubBag.Inventory == Buyer)
            {
                SellSubBagItemToShop(newItemPicker.CurrentSubBag.X);
            }

            newItemPicker.PickSubBagIcon(null);
            return;
        }

        if (UIManager.Instance.GetElement<UI_NewItemPicker>().CurrentReplenishment)
        {
            return;
        }

        // The entry is read again through the icon's stored index, so a purchase made after the
        // icons were built still blocks the pickup.
        UnitAI_NewBasic.ReplenishmentItem replenishmentItem = icon.Shop.replenishments[icon.ReplenishmentIdx];
        if (replenishmentItem == null || replenishmentItem.purchased)
        {
            return;
        }

        newItemPicker.PickReplenishment(icon);
    }
}
