/*
 * Drives the mystic pot mixing screen for a connected pot. Open(MysticPot) subscribes to the pot's
 * selection changes, and each change rebuilds the slot icons and picks a preview rarity from the
 * first selected item, one step higher when two or more are selected. That change also starts a
 * rarity effect, which Update then animates. The mix button checks the pot's usage, the player's
 * money and a seeded random pick; it then charges the player, removes one of each selected item,
 * adds the new item, clears the selection and uses the pot. Close unsubscribes, resets the effects
 * and destroys the slot icons. Connect must supply a player spawner before mixing can do anything.
 */
using FMODUnity;
using Mirror;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_MysticPotPanel : UIBase, IUIPlayerSettable
{
    PlayerSpawner playerSpawner;
    MysticPot connectedPot;
    /// <summary>
    /// Clones of selectedSlotIconOrign made for the current selection. They are destroyed and the
    /// list cleared on every selection change, after a successful mix and on close.
    /// </summary>
    List<UI_ItemIcon> slotIcons = new List<UI_ItemIcon>();


    public UI_ItemIcon selectedSlotIconOrign;
    public UI_ItemIcon mixedResultIcon;
    public UI_BratavexButton mixButton;
    public GameObject previewGroup;
    public Image previewIconImage;
    public UI_CommonTooltipOpener previewIconTooltipOpener;
    public List<Sprite> previewIconSprites = new();
    public LocalizedString fullyUsedTooltipString = new LocalizedString("MysticPot_FullyUsed");
    public LocalizedString broken_fullyUsedTooltipString = new LocalizedString("MysticPot_FullyUsed_Broken");
    public LocalizedString notEnoughMoneyString = new LocalizedString("SystemMessage_NotEnoughMoney");
    public LocalizedString previewIconTooltipString_Common = new LocalizedString("");
    public LocalizedString previewIconTooltipString_Uncommon = new LocalizedString("");
    public LocalizedString previewIconTooltipString_Rare = new LocalizedString("");
    public LocalizedString previewIconTooltipString_Legend = new LocalizedString("");
    public LocalizedString previewIconTooltipString_Eternal = new LocalizedString("");

    public TextMeshProUGUI mixCostText;

    public Image rarityScreenEffectImage;
    public CanvasGroup rarityScreenEffectCanvasGroup;
    public RectTransform rarityEffectTransform;
    public CanvasGroup rarityEffectCanvasGroup;

    public List<GameObject> rarityEffects = new List<GameObject>();
     
    /// <summary>
    /// Rarity passed to the item pick. It is set from the clamped preview index on each selection
    /// change.
    /// </summary>
    public EItemRarity targetRarity = EItemRarity.Common;

    public float screenEffectAlpha = 0.4f;
    public float rarityEffectScaleSpeed = 1f;
    public float rarityEffectScaleMax = 2f;
    public float rarityEffectAlphaSpeed = 0.5f;

    /// <summary>
    /// True while at least one item is selected; it switches Update between animating the effect in
    /// and fading it out.
    /// </summary>
    private bool isReadyToMix = false;

    [Header("Sound")]
    public StudioEventEmitter rarityEffectSound_SelectOnce;
    public StudioEventEmitter rarityEffectSound;
    public StudioEventEmitter rarityEffectSound_Bonus;
    public StudioEventEmitter mixSuccessSound;
    public EventReference fullyUsedSound;    

    public void Connect(GameObject playerObject)
    {
        playerSpawner = playerObject.GetComponent<PlayerSpawner>();
    }

    public void Disconnect()
    {
        playerSpawner = null;
    }

    protected override void Awake()
    {
        base.Awake();
        mixButton.onClick.AddListener(HandleClickMixButton);
        // Stays disabled until a selection makes a mix possible.
        mixButton.interactable = false;
    }

    public void Open(MysticPot pot)
    {
        Open();

        connectedPot = pot;
        // A handler is added on every open and removed in Close, so opens and closes must stay
        // paired or one selection change would rebuild the icons more than once.
        connectedPot.OnUpdateSelectedItems += UpdateSelectedItems;
        isReadyToMix = false;
        mixedResultIcon.gameObject.SetActive(false);
        previewGroup.SetActive(false);
    }

    public override void OnOpened()
    {
        base.OnOpened();
        // The cost is read from the keyword table on each open, so the displayed value follows the
        // current constant.
        int cost = KeywordDatabase.GetConstValue("mysticPotMixCost", true);
        if (mixCostText)
        {
            mixCostText.text = cost.ToString();
        }
    }

    public override void Close()
    {
        // Clearing this first makes Update fade the effect out rather than keep animating it.
        isReadyToMix = false;
        if (connectedPot)
        {
            connectedPot.OnUpdateSelectedItems -= UpdateSelectedItems;
            connectedPot = null;
        }

        // Turns off every rarity effect and resets its alpha and scale, so the next open starts
        // with nothing showing.
        for(int i=0; i<rarityEffects.Count; i++)
        {
            rarityEffects[i].SetActive(false);
        }
        rarityEffectCanvasGroup.alpha = 0f;
        rarityEffectTransform.localScale = new Vector3(1f, 1f, 1f);

        rarityScreenEffectCanvasGroup.alpha = 0f;

        mixButton.interactable = false;

        for (int i = 0; i < slotIcons.Count; i++)
        {
            Destroy(slotIcons[i].gameObject);
        }
        slotIcons.Clear();
        
        base.Close();
    }

    private void Update()
    {
        // While ready, the effect's y scale shrinks from rarityEffectScaleMax toward 1 and its
        // alpha settles at 0.5. Example: with a max of 2 and a scale speed of 1, the shrink takes
        // one second, and with an alpha speed of 0.5 the drop from 1 to 0.5 also takes one second.
        if(isReadyToMix)
        {
            Vector3 tempLocalScale = rarityEffectTransform.localScale;
            tempLocalScale.y = Mathf.MoveTowards(tempLocalScale.y, 1, Time.deltaTime * rarityEffectScaleSpeed);
            rarityEffectTransform.localScale = tempLocalScale;

            float tempRarityEffectAlpha = rarityEffectCanvasGroup.alpha;
            tempRarityEffectAlpha = Mathf.MoveTowards(tempRarityEffectAlpha, 0.5f, Time.deltaTime * rarityEffectAlphaSpeed);
            rarityEffectCanvasGroup.alpha = tempRarityEffectAlpha;
        }
        else if(rarityEffectCanvasGroup.alpha > 0.01f)
        {
            float tempRarityEffectAlpha = rarityEffectCanvasGroup.alpha;
            tempRarityEffectAlpha = Mathf.MoveTowards(tempRarityEffectAlpha, 0f, Time.deltaTime * 2f);
            rarityEffectCanvasGroup.alpha = tempRarityEffectAlpha;

            if (tempRarityEffectAlpha <= 0.01f)
            {
                rarityEffectCanvasGroup.alpha = 0f;
            }
        } else {
            for (int i = 0; i < rarityEffects.Count; i++)
            {
                rarityEffects[i].SetActive(false);
            }
        }

        // The full-screen tint fades on its own at 2 per second, so it flashes briefly on each
        // selection change even while the panel is ready.
        if (rarityScreenEffectCanvasGroup.alpha > 0.01f)
        {
            rarityScreenEffectCanvasGroup.alpha = Mathf.MoveTowards(rarityScreenEffectCanvasGroup.alpha, 0f, Time.deltaTime * 2f);
            if (rarityScreenEffectCanvasGroup.alpha <= 0.01f)
            {
                rarityScreenEffectCanvasGroup.alpha = 0f;
            }
        }
    }

    void UpdateSelectedItems()
    {
        for (int i = 0; i < slotIcons.Count; i++)
        {
            Destroy(slotIcons[i].gameObject);
        }
        slotIcons.Clear();

        // Makes one icon per selected item, and clicking an icon passes that item to
        // SetSelectedItem on the pot.
        if (connectedPot.SelectedItems.Count > 0)
        {
            for (int i = 0; i < connectedPot.SelectedItems.Count; i++)
            {
                var item = connectedPot.SelectedItems[i];
                var iconClone = Instantiate(selectedSlotIconOrign, selectedSlotIconOrign.transform.parent);
                iconClone.gameObject.SetActive(true);
                slotIcons.Add(iconClone);
                // The item variable is declared inside the loop body, so each lambda captures its
                // own item.
                iconClone.SetItem(new ItemMetadata(item.InstanceID, item.Entity, item.Quantity), (button, icon) => {
                    if (connectedPot != null)
                    {
                        connectedPot.SetSelectedItem(item);
                    }
                });
            }
        }


        if(connectedPot.SelectedItems.Count >= 1)
        {
            isReadyToMix = true;
        }
        else
        {
            isReadyToMix = false;
        }


        if (isReadyToMix)
        {
            // Starts from the first item's rarity as an integer and raises it by one when two or
            // more items are selected; the clamp keeps it within the effect list. Example: a first
            // item at 3 with two selected gives 4, and with five effects 4 is kept, while a first
            // item at 4 would be clamped back to 4.
            int rarityIndex = (int)connectedPot.SelectedItems[0].Entity.rarity;
            
            if(connectedPot.SelectedItems.Count >= 2)
            {
                rarityIndex++;
            }

            rarityIndex = Mathf.Clamp(rarityIndex, 0, rarityEffects.Count - 1);

            // Sounds play only for exactly one or two selected items; three or more play none.
            if(connectedPot.SelectedItems.Count == 1)
            {
                rarityEffectSound.Play();
            }
            else if(connectedPot.SelectedItems.Count == 2)
            {
                rarityEffectSound_Bonus.Play();
            }
            
            for (int i = 0; i < rarityEffects.Count; i++)
            {
                rarityEffects[i].SetActive(i == rarityIndex);
            }

            rarityScreenEffectCanvasGroup.alpha = 1f;

            // Indices 0 to 4 set the tint colour, preview sprite and tooltip, so
            // previewIconSprites needs five entries. Any other index keeps the previous values.
            switch (rarityIndex)
            {
                case 0:
                    rarityScreenEffectImage.color = ItemDatabase.CommonColor;
                    previewIconImage.sprite = previewIconSprites[0];
                    previewIconTooltipOpener.tooltipContext = previewIconTooltipString_Common;
                    break;
                case 1:
                    rarityScreenEffectImage.color = ItemDatabase.UncommonColor;
                    previewIconTooltipOpener.tooltipContext = previewIconTooltipString_Uncommon;
                    previewIconImage.sprite = previewIconSprites[1];
                    break;
                case 2:
                    rarityScreenEffectImage.color = ItemDatabase.RareColor;
                    previewIconTooltipOpener.tooltipContext = previewIconTooltipString_Rare;
                    previewIconImage.sprite = previewIconSprites[2];
                    break;
                case 3:
                    rarityScreenEffectImage.color = ItemDatabase.LegendColor;
                    previewIconTooltipOpener.tooltipContext = previewIconTooltipString_Legend;
                    previewIconImage.sprite = previewIconSprites[3];
                    break;
                case 4:
                    rarityScreenEffectImage.color = ItemDatabase.EternalColor;
                    previewIconTooltipOpener.tooltipContext = previewIconTooltipString_Eternal;
                    previewIconImage.sprite = previewIconSprites[4];
                    break;
            }
            previewIconTooltipOpener.UpdateTooltipData();

            // Only the alpha is overridden, so the tint keeps the rarity colour at
            // screenEffectAlpha opacity.
            Color tempColor = rarityScreenEffectImage.color;
            tempColor.a = screenEffectAlpha;
            rarityScreenEffectImage.color = tempColor;

            rarityEffectCanvasGroup.alpha = 1f;
            // Starting stretched and fully visible gives Update something to animate down toward
            // rest.
            rarityEffectTransform.localScale = new Vector3(1f, rarityEffectScaleMax, 1f);
            // Because the index was clamped, the target rarity can be lower than the first item's
            // rarity plus the bonus step.
            targetRarity = (EItemRarity)(rarityIndex);

            previewGroup.SetActive(true);
            mixButton.interactable = true;
        }
        else
        {
            previewGroup.SetActive(false);
            mixButton.interactable = false;
        }
    }

    public void HandleClickMixButton()
    {
        // Without a connected player nothing can be charged or granted, so the click does nothing.
        if (!playerSpawner)
        {
            return;
        }
        
        if (connectedPot.IsFullyUsed())
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(fullyUsedTooltipString.ToString(), 3f);
            return;
        }

        int cost = KeywordDatabase.GetConstValue("mysticPotMixCost", true);

        // A cost of zero or less skips both this money check and the charge below.
        if (cost > 0)
        {
            if (!playerSpawner.PlayerAvatar.HasMoney(cost))
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(notEnoughMoneyString.ToString(), 2.75f);
                return;
            }
        }

        if (mixCostText)
        {
            mixCostText.text = cost.ToString();
        }

        var items = connectedPot.SelectedItems;
        // The seed is the sum of the selected instance IDs, and System.Random gives the same
        // sequence for the same seed, so the same selection feeds GetMysticPotItem the same draws.
        // Example: IDs 100 and 250 give a seed of 350.
        int existDataKey = 0;

        for (int i = 0; i < items.Count; i++)
        {
            existDataKey += items[i].InstanceID;
        }

        System.Random rand = new System.Random(existDataKey);

        var selectedItem = playerSpawner.GetMysticPotItem(targetRarity, rand);

        // This return comes before the money is taken and the items are released.
        if (selectedItem == null)
        {
            Debug.LogError("Mystic Pot 아이템 랜덤 선택 실패");
            return;
        }

        if (cost > 0)
        {
            playerSpawner.PlayerAvatar.SubMoney(cost);
        }

        for (int i = 0; i < items.Count; i++)
        {
            // Turns off the selection marks in the character panel before the items are consumed.
            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ActivateSelectedItem(items[i].InstanceID, false);
        }

        foreach(var item in items)
        {
            // A YIdx of -2 marks a sub-bag item addressed by XIdx alone; other items use XIdx and
            // YIdx as grid coordinates. Each selected entry loses exactly one unit.
            if(item.YIdx == -2)
            {
                playerSpawner.PlayerAvatar.Inventory.DecreaseSubBagItemQuantity(item.XIdx, 1);
            }
            else
            {
                playerSpawner.PlayerAvatar.Inventory.DecreaseItemQuantity(item.XIdx, item.YIdx, 1);
            }
        }

        // UnityEngine.Random.Range with int arguments excludes the maximum, so the ID falls
        // between Int32.MinValue and Int32.MaxValue - 1.
        int iRandomInstanceID = UnityEngine.Random.Range(System.Int32.MinValue, System.Int32.MaxValue);
        ItemMetadata newItem = new ItemMetadata(iRandomInstanceID, selectedItem.id, 1);

        // A separate random value is passed as the first argument, in addition to the item's own
        // random instance ID.
        playerSpawner.PlayerAvatar.Inventory.AddItemsWithGenerateInstanceID(
            UnityEngine.Random.Range(System.Int32.MinValue, System.Int32.MaxValue), new ItemMetadata[] { newItem });

        previewGroup.SetActive(false);
        mixedResultIcon.gameObject.SetActive(true);
        mixedResultIcon.SetItem(newItem);
        mixButton.interactable = false;
        isReadyToMix = false;

        connectedPot.ClearSelectedItems();

        for (int i = 0; i < slotIcons.Count; i++)
        {
            // Skips icons that have already been destroyed.
            if (slotIcons[i])
            {
                Destroy(slotIcons[i].gameObject);
            }
        }
        slotIcons.Clear();

        // Resets the inventory mode here; it is set back to MysticPot only if the pot can still be
        // used.
        UIManager.Instance.GetElement<UI_CharacterStatusPanel>().SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.None);

        // Use runs after the mix, so the fully-used check below sees the pot's updated state.
        connectedPot.Use();

        // When this was the last use, the character panel's pot binding is cleared and the
        // broken-pot message is shown instead of playing the success sound.
        if (connectedPot.IsFullyUsed())
        {
            mixButton.interactable = false;
            if(!fullyUsedSound.IsNull)
            {
                RuntimeManager.PlayOneShot(fullyUsedSound);
            }
            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().ClearMysticPotBinding();
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(broken_fullyUsedTooltipString.ToString(), 3f);
        }
        else
        {
            mixSuccessSound.Play();
            UIManager.Instance.GetElement<UI_CharacterStatusPanel>().SetInventoryMode(UI_CharacterStatusPanel.EInventoryMode.MysticPot);
        }
    }
}
