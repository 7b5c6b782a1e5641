/*
 * Shows the icon and quantity of the player's selected quick slot and opens two potion tutorial
 * boxes. Connect subscribes to quick-slot selection, inventory updates and damage on the player
 * object, and Disconnect removes those subscriptions. Damage, selection and inventory changes each
 * check for HP at or below 30%. With a heal potion present, the damage and inventory paths go
 * through OpenUsePositionTutorial, and the selection path acts only when the selected item is one.
 * That method reads currentItemEntity, which SetQuickSlotIcon and ClearQuickSlotIcon keep in step
 * with the displayed slot. Inventory updates can also open the main box at index 0 once, limited
 * by saved flags.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UI_CurrentQuickSlotHUD : UIBase, IUIPlayerSettable
{
    public Image iconImage;
    public TextMeshProUGUI quantityText;
    ItemController itemController;
    PlayerAvatar playerAvatar;

    public UI_QuickSlotTutorialBox tutorialBox;
    public UI_QuickSlotTutorialBox tutorialBox_UsePostion;

    /// <summary>
    /// Item shown in the HUD; null when the slot is cleared, which OpenUsePositionTutorial treats
    /// as "not a heal potion".
    /// </summary>
    ItemEntity currentItemEntity = null;
    public void Connect(GameObject playerObject)
    {
        itemController = playerObject.GetComponent<ItemController>();
        itemController.OnQuickSlotSelectedClientside += SetQuickSlotIcon;

        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerAvatar.Inventory.OnItemUpdatedForClient += CheckPotionHistory;
        playerAvatar.OnDamagedClientside += OnDamaged;


        // The stored selected index is clamped into the table, so an index of 5 with 3 slots shows
        // slot 2 and an index of -1 shows slot 0.
        if (itemController.quickSlotTable.Count > 0)
        {
            SetQuickSlotIcon(itemController.quickSlotTable[Mathf.Clamp(itemController.SelectedQuickSlotIdx, 0, itemController.quickSlotTable.Count - 1)], false);
        }
        else
        {
            ClearQuickSlotIcon();
        }
    }
    /// <summary>
    /// Unsubscribes through the references stored by Connect, so it must be paired with an earlier
    /// Connect on the same player.
    /// </summary>
    public void Disconnect()
    {
        itemController.OnQuickSlotSelectedClientside -= SetQuickSlotIcon;
        itemController = null;
        playerAvatar.Inventory.OnItemUpdatedForClient -= CheckPotionHistory;
        playerAvatar.OnDamagedClientside -= OnDamaged;
        playerAvatar = null;
        currentItemEntity = null;
    }
    void OnDamaged(DamageData data)
    {
        // Reacts only at 30% HP or lower. A dead player gets both boxes closed instead of a
        // prompt.
        if (playerAvatar.HpRatio <= 0.3f)
        {
            if(playerAvatar.IsDead)
            {
                tutorialBox.Close();
                tutorialBox_UsePostion.Close();
                return;
            }

            int phpCount = 0; //회복포션갯수    
            // Scans every non-null inventory entry. The count stops at one, so phpCount works as a
            // "has a heal potion" flag.
            foreach (NewItemOwnInstance item in playerAvatar.Inventory.inventoryMatrix.Values)
            {
                if (item == null) continue;

                ItemEntity item_ = ItemDatabase.FindItemById(item.EntityID);
                if (item_.type == EItemType.Potion)
                {
                    if (phpCount < 1)
                    {
                        if (item_.resourcePrefab.GetComponent<PotionEffect>().IsHealEffectPotion)
                            phpCount++;
                    }
                }

            }

            if (phpCount >= 1)//회복포션이 있으면 회복포션튜토리얼 열어줌
            {
                OpenUsePositionTutorial();
            }

        }


    }
    void SetQuickSlotIcon(ItemController.QuickSlot slot, bool manually)
    {
        // An idx of -1 is an empty selection. The use-position prompt is closed because there is
        // no potion left to point at.
        if (slot.idx == -1)
        {
            ClearQuickSlotIcon();
            tutorialBox_UsePostion.Close();
            return;
        }

        ItemPosition pos = itemController.Avatar.Inventory.IdxToPos(slot.idx);
        ItemEntity item = ItemDatabase.FindItemById(slot.entityId);
        // Recorded before the tutorial check so OpenUsePositionTutorial, called later from other
        // events, sees the current selection.
        currentItemEntity = item;


        //회복포션사용하는곳 튜토리얼 오픈 처리부    
        if (playerAvatar.HpRatio <= 0.3f)//체력이 30% 이하면
        {
            if (item.type == EItemType.Potion && item.resourcePrefab.GetComponent<PotionEffect>().IsHealEffectPotion)
            {
                // Opening the use-position box hides the main box, so the two prompts are not
                // shown together.
                tutorialBox_UsePostion.Open((int)0); //#2

                if (tutorialBox.gameObject.activeSelf)
                {
                    tutorialBox.Close();
                }

            }
        }


        iconImage.gameObject.SetActive(true);
        iconImage.sprite = item.Icon;
        quantityText.gameObject.SetActive(true);
        quantityText.text = slot.quantity.ToString();
    }

    void ClearQuickSlotIcon()
    {
        currentItemEntity = null;
        iconImage.gameObject.SetActive(false);
        iconImage.sprite = null;

        quantityText.gameObject.SetActive(false);
        quantityText.text = "";
    }

    /// <summary>
    /// Both arguments are ignored. Any inventory change rescans the whole inventory.
    /// </summary>
    void CheckPotionHistory(NewItemOwnInstance item, ItemPosition pos)
    {
        int potionCount = 0;
        int phpCount = 0; //회복포션갯수        
        foreach (NewItemOwnInstance item_ in playerAvatar.Inventory.inventoryMatrix.Values)
        {
            if (item_ == null) continue;

            ItemEntity item__ = ItemDatabase.FindItemById(item_.EntityID);
            if (item__.type == EItemType.Potion)
            {
                // potionCount counts inventory entries of Potion type, not quantities. Two stacks
                // of one potion give 2, while one stack of ten gives 1.
                if (potionCount >= 0)
                    potionCount++;

                if (phpCount < 1)
                {
                    if (item__.resourcePrefab.GetComponent<PotionEffect>().IsHealEffectPotion)
                        phpCount++;
                }

            }

        }
        //체력30%이하 튜토리얼 오픈 처리부 <- 이 두조건 모두 충족시 열림
        if (playerAvatar.HpRatio <= 0.3f)//체력이 30% 이하면
        {
            if (phpCount >= 1)//회복포션이 있으면 회복포션튜토리얼 열어줌
            {
                OpenUsePositionTutorial();
            }
        
        }


        // The main box opens only while the SaveManager.Current counter is 0, 1 or 2, so at most
        // three times. The SaveManager.CurrentRun flag also blocks a repeat while it is set.
        int sawCount = SaveManager.Current.GetInt("PotionTutorialSawCount", 0);
        if (sawCount > 2) return;


        if (SaveManager.CurrentRun.GetBool("PotionTutorialSaw", false) == true)
            return;

        //아이템 사용 튜토리얼 처리부
        if (potionCount >= 2)
        {
            tutorialBox.Open((int)0);

            // Both the flag and the counter are written right after opening, so the next inventory
            // update returns early.
            SaveManager.CurrentRun.SetBool("PotionTutorialSaw", true);
            SaveManager.Current.SetInt("PotionTutorialSawCount", sawCount + 1);
        }

    }


    /// <summary>
    /// Chooses the prompt by the currently selected item. A heal potion in the slot opens the
    /// use-position box at index 0. Anything else, including an empty slot, opens the main box at
    /// index 1. Either way the other box is closed.
    /// </summary>
    public void OpenUsePositionTutorial()
    {
        bool isCorrect = false;

        if (currentItemEntity != null && currentItemEntity.type == EItemType.Potion)
        {
            if (currentItemEntity.resourcePrefab.GetComponent<PotionEffect>().IsHealEffectPotion)
            {
                isCorrect = true;
            
            }    

        }

        if (isCorrect == false)
        {
            tutorialBox.Open((int)1); //#3
            tutorialBox_UsePostion.Close();
        }
      
        else
        {
            tutorialBox_UsePostion.Open((int)0); //#2
            tutorialBox.Close();
        }
    }
}
