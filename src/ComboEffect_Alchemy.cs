/*
 * Rewards the owning player with potions when stone tablets arrive, with the number and rarity of
 * rewards depending on the combo count. Once an avatar is set, it subscribes to the inventory's
 * server-side reward event, and each stone tablet acquired increments a pending counter. On the
 * server, Update waits for refreshTimer and then, for each pending tablet, tries to generate a
 * potion from the first and/or second rarity pool according to comboCount. It then sends a success
 * or failure TargetRpc to the player's client. It also adds its tier descriptions to the combo
 * text and reports the highest reached tier from OnEnableEffect.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using Mirror;
using System.Linq;
using System.Text;

//--------------------------------------------------------
// N회 조합시 : 포션, 스톤 보상
//--------------------------------------------------------
public class ComboEffect_Alchemy : ComboEffectBase
{
    /// <summary>
    /// Combo count needed for the first reward tier.
    /// </summary>
    [Header("Combo First : Advanced, Rare Potion")]
    public int first = 2;
    /// <summary>
    /// In this class it only feeds the POTIONCOUNT keyword of the text; Update generates one potion
    /// per tablet per reached tier.
    /// </summary>
    public int firstItemCount = 1;
    public EItemRarity[] possiblePotionRarities_First = new EItemRarity[] { EItemRarity.Uncommon, EItemRarity.Rare };
    public LocalizedString firstEffect = new LocalizedString("ComboEffect_Alchemy_First");
    [Header("Combo Second : Rare, Legend Potion")]
    public bool activeSecond = true;
    public int second = 4;
    public int secondItemCount = 1;
    public EItemRarity[] possiblePotionRarities_Second = new EItemRarity[] { EItemRarity.Rare, EItemRarity.Legend };
    public LocalizedString secondEffect = new LocalizedString("ComboEffect_Alchemy_Second");

    [Header("Success & Failed Message")]
    public LocalizedString successMessageString = new LocalizedString("ComboEffect_Alchemy_Success");
    public LocalizedString failedMessageString = new LocalizedString("ComboEffect_Alchemy_Failed");

    public EventReference successSoundEffect;

    Timer refreshTimer = new Timer(0.2f);       // 스톤으로 인벤토리 아이템을 갱신하는 건, 항목당 갱신 명령을 통일하고 있기 때문에, 효과 처리는 전체 갱신 종료 시점으로 확인해봐야 한다.
    /// <summary>
    /// Pending stone tablet count, increased by HandleItemRewardAcquired and consumed by Update.
    /// </summary>
    int acquiredStoneTabletOnRefresh = 0;

    private void Update()
    {
        if (isServer == true)
        {
            // The && short-circuits, so the timer only advances while at least one tablet is
            // pending.
            if (acquiredStoneTabletOnRefresh > 0 && refreshTimer.Update(Time.deltaTime) == true)
            {
                var playerAvatar = avatar as PlayerAvatar;
                if(playerAvatar != null)
                {
                    // The inventory Permission is held for the whole batch and released when the
                    // using block ends.
                    using (var p = new GridInventory.Permission(this.avatar.Inventory))
                    {
                        var acquiredItemDB = new List<int>();
                        bool doRefreshSuccess = false;
                        // For example, with 2 pending tablets, comboCount 4, first 2, second 4 and
                        // activeSecond on, there are four GeneratePotion attempts, yielding up to
                        // four item IDs.
                        for (int i = 0; i < this.acquiredStoneTabletOnRefresh; i++)
                        {
                            if (this.comboCount >= this.first)
                            {
                                doRefreshSuccess = true;

                                if(GeneratePotion(playerAvatar, possiblePotionRarities_First, out int generatedEntityID) == true)
                                {
                                    acquiredItemDB.Add(generatedEntityID);
                                }
                            }
                            if (this.activeSecond == true)
                            {
                                if (this.comboCount >= this.second)
                                {
                                    doRefreshSuccess = true;

                                    if (GeneratePotion(playerAvatar, possiblePotionRarities_Second, out int generatedEntityID) == true)
                                    {
                                        acquiredItemDB.Add(generatedEntityID);
                                    }
                                }
                            }

                        }
                        // A message is sent only when some tier was reached; it is success if at
                        // least one potion was added, failure otherwise.
                        if (doRefreshSuccess == true)
                        {
                            if (acquiredItemDB.Count > 0)
                                TargetSuccessMessage(playerAvatar.connectionToClient, acquiredItemDB.ToArray());
                            else
                                TargetFailedMessage(playerAvatar.connectionToClient);
                        }
                        // Reset whether or not any tier was reached, so those tablets are not
                        // counted again.
                        this.acquiredStoneTabletOnRefresh = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Appends the first-tier line (and the second when active) after the stat elements; Linq Min
    /// and Max throw on an empty rarity array.
    /// </summary>
    protected override void OnRequestComboData(UnitAvatar avatar, List<ComboEffectElement> elements)
    {
        base.OnRequestComboData(avatar, elements);

        var first_min = possiblePotionRarities_First.Min();
        var first_max = possiblePotionRarities_First.Max();
        var second_min = possiblePotionRarities_Second.Min();
        var second_max = possiblePotionRarities_Second.Max();
        
        Loc.KeywordValue[] keyword1 = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("POTIONCOUNT", this.firstItemCount.ToString()),
            new Loc.KeywordValue("MINRARITY", $"<tag=TEXT:ItemRarity_{first_min}>"),
            new Loc.KeywordValue("MAXRARITY", $"<tag=TEXT:ItemRarity_{first_max}>")
        };
        Loc.KeywordValue[] keyword2 = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("POTIONCOUNT", this.secondItemCount.ToString()),
            new Loc.KeywordValue("MINRARITY", $"<tag=TEXT:ItemRarity_{second_min}>"),
            new Loc.KeywordValue("MAXRARITY", $"<tag=TEXT:ItemRarity_{second_max}>")
        };

        elements.Add(new ComboEffectElement()
        {
            comboCount = first,
            effectName = Loc.Convert(firstEffect.ToString(), keyword1)
        });
        if (activeSecond == true)
        {
            elements.Add(new ComboEffectElement()
            {
                comboCount = second,
                effectName = Loc.Convert(secondEffect.ToString(), keyword2)
            });
        }
    }
    protected override void OnSetAvatar(UnitAvatar avatar)
    {
        base.OnSetAvatar(avatar);

        // Paired with the removal in OnClearAvatar, which drops the handler again.
        avatar.Inventory.OnItemRewardAcquiredServerside += HandleItemRewardAcquired; ;
    }
    protected override void OnClearAvatar()
    {
        base.OnClearAvatar();

        // this.avatar is still valid here because the base ClearAvatar nulls it only after this
        // hook.
        this.avatar.Inventory.OnItemRewardAcquiredServerside -= HandleItemRewardAcquired; ;

        this.acquiredStoneTabletOnRefresh = 0;
    }
    /// <summary>
    /// Returns the highest tier reached. With first 2 and second 4: comboCount 1 gives the base
    /// value 0, comboCount 3 gives 2, and comboCount 5 gives 4.
    /// </summary>
    protected override int OnEnableEffect(int comboCount, int oldComboCount)
    {
        var reachedTier = base.OnEnableEffect(comboCount, oldComboCount);

        if (comboCount >= this.first && reachedTier < first)
        {
            reachedTier = this.first;
        }
        if (this.activeSecond == true)
        {
            if (comboCount >= this.second && reachedTier < second)
            {
                reachedTier = this.second;
            }
        }

        return reachedTier;
    }

    protected override void OnDisableEffect()
    {
        base.OnDisableEffect();
    }

    /// <summary>
    /// Only counts tablets; potion generation is deferred to Update so that a batch of acquisitions
    /// is handled together.
    /// </summary>
    void HandleItemRewardAcquired(ItemMetadata instance)
    {
        if(avatar is PlayerAvatar)
        {
            var itemEntity = ItemDatabase.FindItemById(instance.entityID);
            if (itemEntity.type == EItemType.StoneTablet)
            {
                this.acquiredStoneTabletOnRefresh++;
            }
        }
    }

    bool GeneratePotion(PlayerAvatar playerAvatar, EItemRarity[] possibleRarities, out int generatedEntityID)
    {
        generatedEntityID = -1;
        bool generateSuccess = false;
        // Works on a copy so that filtering and drawing do not alter the spawner's list.
        var unlockedPotions = new List<int>(playerAvatar.spawner.unlockedPotions);
        // Iterates backwards so that RemoveAt does not skip the following entry.
        for(int i = unlockedPotions.Count - 1; i >= 0; i--)
        {
            var itemEntity = ItemDatabase.FindItemById(unlockedPotions[i]);
            if (itemEntity != null && itemEntity.cannotBeReward == true)
            {
                unlockedPotions.RemoveAt(i);
            }
        }

        // Draws without replacement until a potion of an allowed rarity is added to the inventory;
        // returns false once the list is exhausted.
        while (unlockedPotions.Count > 0)
        {
            // 포션 하나를 임의로 선택.
            int randomIndex = Random.Range(0, unlockedPotions.Count);
            var itemEntity = ItemDatabase.FindItemById(unlockedPotions[randomIndex]);
            unlockedPotions.RemoveAt(randomIndex);
            if (itemEntity != null && possibleRarities.Contains(itemEntity.rarity) == true)
            {
                if (playerAvatar.Inventory.LocalAddItem(ItemDatabase.GenerateInstanceID(new System.Random()), itemEntity.id, 1, 0, true, false) == true)
                {
                    generatedEntityID = itemEntity.id;
                    generateSuccess = true;
                    break;
                }
            }
        }

        return generateSuccess;
    }

    /// <summary>
    /// Runs on the client that owns conn and shows the failure text as a system message and a red
    /// HUD log.
    /// </summary>
    [TargetRpc]
    private void TargetFailedMessage(NetworkConnectionToClient conn)
    {
        UIManager.Instance.GetElement<UI_SystemMessage>().Open(failedMessageString.ToString(), 2.5f, false);
        UIManager.Instance.GetElement<UI_HUDLogViewer>().SpawnLog(failedMessageString.ToString(), Color.red);
    }

    /// <summary>
    /// Joins the names of the item IDs that resolve, separated by commas, and uses "UNKNOWN_POTION"
    /// if none resolve.
    /// </summary>
    [TargetRpc]
    private void TargetSuccessMessage(NetworkConnectionToClient conn, int[] entityIDs)
    {
        StringBuilder sb = new StringBuilder();
        foreach(var entityID in entityIDs)
        {
            var itemEntity = ItemDatabase.FindItemById(entityID);
            if (itemEntity)
            {
                if(sb.Length > 0)
                { 
                    sb.Append(", ");
                }   
                sb.Append($"{itemEntity.aName.ToString()}");
            }
        }

        string log = null;
        if(sb.Length > 0)
        {
            log = Loc.Convert(successMessageString.ToString(), "ITEMNAME", sb.ToString(), true);            
        }
        else
        {
            log = Loc.Convert(successMessageString.ToString(), "ITEMNAME", "UNKNOWN_POTION", true);
        }

        UIManager.Instance.GetElement<UI_SystemMessage>().Open(log, 2.5f, false);
        UIManager.Instance.GetElement<UI_HUDLogViewer>().SpawnLog(log, Color.green);
        

        // Plays at the camera observer's position; any exception from that lookup or from playback
        // is caught and ignored.
        if(successSoundEffect.IsNull == false)
        {
            try
            {
                var playPosition = GameCamera.Instance.Observer.transform.position;
                RuntimeManager.PlayOneShot(successSoundEffect, playPosition);
            }
            catch
            {
                
            }
        }
    }
}
