/*
 * Server-side commands and client callbacks for a unit avatar: money changes, healing, shop
 * selling and buying, trade start, battle toggles, the dungeon environment, potion events and
 * taking items out of a safe. Clients call the [Command] methods and the bodies run on the server.
 * Most of them check their input and then pass it on to Server* or Local* methods. Shop commands
 * first require the given safe to belong to the given shop, through IsSafeOfShop. The two
 * safe-acquire commands run a chain of inventory checks and keep only the first failure, which
 * RpcAcquireItemFromSafe turns into a localized message on clients. The [TargetRpc] methods run on
 * one chosen client and only raise events for UI listeners.
 */
using Cysharp.Threading.Tasks;
using FMODUnity;
using Mirror;
using Newtonsoft.Json;
using Steamworks;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;
using System;
using Febucci.UI;

public partial class UnitAvatar : CombatBehaviour, IRandomID
{
    [Command]
    public void CmdSubMoney(int m)
    {
        // Only negative amounts are refused. There is no check against the current balance here,
        // so 30 taken from 100 leaves 70.
        if (m < 0)
        {
            Debug.LogError($"CmdSubMoney Is Negative {m}");
            return;
        }

        NetworkcurrentMoney = currentMoney - m;
    }
    
    [Command]
    public void CmdGiveMoney(UnitAvatar avatar, int m)
    {
        if (m < 0)
        {
            Debug.LogError($"CmdGiveMoney Is Negative {m}");
            return;
        }

        // An amount equal to the whole balance passes this check and leaves this avatar with zero.
        if (m > currentMoney)
        {
            Debug.LogError($"CmdGiveMoney Exceeds Current Money {m}");
            return;
        }

        NetworkcurrentMoney = currentMoney - m;
        avatar.NetworkcurrentMoney = avatar.currentMoney + m;
    }

    [Command]
    public void CmdHeal(float amount)
    {
        Heal(amount, false);
    }
    
    [Command]
    public void CmdSetHP(float amount)
    {
        LocalSetHP(amount);
    }
    
    // The storage must be the safe of the merchant trading as the shop
    bool IsSafeOfShop(UnitAvatar shop, GridInventory safe)
    {
        // Each shop command calls this before acting. A missing safe, a safe with no Safe
        // component, a stall with no connected merchant, or a merchant whose Avatar is a different
        // unit all return false, and the command then does nothing.
        return safe && safe.TryGetComponent(out Safe stall) && stall.connectedMerchant && stall.connectedMerchant.Avatar == shop;
    }

    [Command]
    public void CmdSellToShopInTempStorage(UnitAvatar shop, GridInventory safe,int instanceId)
    {
        if (!IsSafeOfShop(shop, safe))
            return;

        // Searches the seller's temporary inventory in order for the given instance id. If nothing
        // matches, no money or items move.
        for (var i = 0; i < Inventory.temporaryInventory.Count; i++)
        {
            var itemId = Inventory.temporaryInventory[i].instanceID;
            if (itemId == instanceId)
            {
                var item = Inventory.temporaryInventory[i];
                // The unit price depends on the item's entity and on both sides' Negotiation
                // stats: the shop's stat is passed first and the seller's second.
                var marketPrice = ItemDatabase.GetItemSellPrice(ItemDatabase.FindItemById(item.entityID), shop.GetCustomStat(ECustomStat.Negotiation),this.GetCustomStat(ECustomStat.Negotiation));
                // The total is the unit price times the quantity; a price of 12 for 3 items moves
                // 36 from the shop to the seller.
                shop.SubMoney(marketPrice * item.quantity);

                AddMoney(marketPrice * item.quantity);
                // The safe receives new metadata that keeps the item's instance id, so the same
                // instance moves from the seller's temporary storage into the shop's safe.
                safe.AddItem(new ItemMetadata(item.instanceID, item.entityID, item.quantity));

                // Removing at index i is only safe because the loop breaks right after, so no
                // later index is read from the shortened list.
                Inventory.temporaryInventory.RemoveAt(i);

                // The unbinding step is skipped when no DungeonManager instance exists.
                if(DungeonManager.Instance)
                    DungeonManager.Instance.UnboundOnServer(itemId);
                
                break;
            }
        }
    }

    [Command]
    public void CmdSellToShop(UnitAvatar shop, GridInventory safe,sbyte x,sbyte y)
    {
        if (!IsSafeOfShop(shop, safe))
            return;

        // Only the ownership check is done here; all grid-coordinate handling is left to
        // ServerSellToShop.
        ServerSellToShop(shop, safe, x,y);
    }

    [Command]
    public void CmdSellSubBagItemToShop(UnitAvatar shop, GridInventory safe, sbyte subBagX)
    {
        if (!IsSafeOfShop(shop, safe))
            return;

        ServerSellSubBagItemToShop(shop, safe, subBagX);
    }
    
    [Command]
    public void CmdBuyFromShop(UnitAvatar shop, GridInventory safe,sbyte x,sbyte y, sbyte myInventoryX, sbyte myInventoryY)
    {
        if (!IsSafeOfShop(shop, safe))
            return;

        // The x,y coordinates name a cell in the shop's safe, and myInventoryX/myInventoryY name a
        // cell in this avatar's inventory; both are passed on unchanged.
        ServerBuyFromShop(shop, safe, x, y, myInventoryX, myInventoryY);
    }

    [Command]
    public void CmdBuyFromShopToSubBag(UnitAvatar shop, GridInventory safe,sbyte x,sbyte y, sbyte subBagX)
    {
        if (!IsSafeOfShop(shop, safe))
            return;

        ServerBuyFromShopToSubBag(shop, safe, x, y, subBagX);
    }
    
    #region TRADE
    
    [Command]
    public void CmdTradeBegin(string socialID)
    {
        ServerTradeBegin(socialID);
    }

    #endregion
    
    [Command]
    void CmdStartBattle()
    {
        LocalStartBattle();
    }
    
    [Command]
    void CmdStopBattle()
    {
        LocalStopBattle();
    }
    
    #region Effect HUD

    [TargetRpc]
    public void TargetCreateEffectHUD(NetworkConnectionToClient conn, string entityID, string effectName)
    {
        // With no subscribers the call does nothing; the conn argument selects which client runs
        // it.
        OnEffectHUDCreated?.Invoke(entityID, effectName);
    }
    
    [TargetRpc]
    public void TargetSetEffectHUDValue(NetworkConnectionToClient conn, string effectName, string value)
    {
        OnEffectHUDSetValue?.Invoke(effectName, value);
    }
    
    [TargetRpc]
    public void TargetSetEffectHUDFillAmount(NetworkConnectionToClient conn, string effectName, float fillAmount)
    {
        OnEffectHUDSetFillAmount?.Invoke(effectName, fillAmount);
    }
    
    [TargetRpc]
    public void TargetSetEffectHUDFlash(NetworkConnectionToClient conn, string effectName)
    {
        OnEffectHUDFlash?.Invoke(effectName);
    }
    
    [TargetRpc]
    public void TargetDestroyEffectHUD(NetworkConnectionToClient conn, string effectName)
    {
        OnEffectHUDDestroyed?.Invoke(effectName);
    }
    #endregion
    
    #region Dungeon Environment

    [Command]
    public void CmdSetDungeonEnvironment(string id, int value)
    {
        // The dungeon's state is shared by every player: only the host's own player sets it
        if (connectionToClient != NetworkServer.localConnection)
            return;

        // Only reached for the host's own connection, so a remote client's call returns before
        // touching the dungeon state.
        DungeonManager.Instance.dungeonEnvironment[id] = value;
    }

    #endregion

    [Command]
    public void CmdReceivePotionDrinkEvent(PotionEffect potion)
    {
        LocalReceivePotionDrinkEvent(potion);
    }
    
    [Command]
    protected void CmdAcquireItemFromSafe(Safe safe,sbyte x, sbyte y)
    {
        // Takes a single unit from one cell of the safe. It checks the player's inventory in a
        // fixed order and stops acting on the first failure.
        if(safe==null)
        {
            Debug.LogError("Safe is null");
            return;
        }
        var safeInventory = safe.Inventory;

        var item = safeInventory.FindItem(x,y);

        if (item == null)
        {
            Debug.LogError("Item is null");
            return;
        }

        var entity = item.Entity;

        if (entity == null)
        {
            Debug.LogError("Entity is null");
            return;
        }
        
        var error = false;
        var errorItemEntityID = -1;
        var errorResult = ItemAdditionCheckResult.TypeMatchFail;

        // Records only the first failure; later calls return at once, so the reported entity and
        // result are always those of the earliest failed check.
        void CachingError(ItemEntity err, ItemAdditionCheckResult result)
        {
            if (error) return;
            
            error = true;
            errorItemEntityID = err.id;
            errorResult = result;
        }
        
        if (!error && item.Entity.type == EItemType.Potion && Inventory.numberOfPotionStorage > 0)
        {
            // For potions, only a LimitQuantity answer from potion storage counts as a failure.
            // Any other answer falls through to the general inventory checks below.
            var storageResult = Inventory.CanAddPotionStorage(entity, 1);
            if (storageResult == ItemAdditionCheckResult.LimitQuantity)
            {
                CachingError(item.Entity, storageResult);
            }
        }

        if (!error && entity.resourcePrefab && entity.resourcePrefab.TryGetComponent(out Charm_Basic sourceCharm) && sourceCharm && sourceCharm.connectedUniqueItems.Count > 0)
        {
            // The loop keeps running after a match, but CachingError ignores every match after the
            // first.
            foreach (var connectedItem in sourceCharm.connectedUniqueItems)
            {
                if (Inventory.HasItem(connectedItem, out _, out _, out _))
                {
                    CachingError(item.Entity, ItemAdditionCheckResult.HasConnectedUniqueItem);
                }
            }
        }
        // Computed once before the unique checks. Both the HasSameUnique test and the later
        // Full/LimitQuantity tests reuse it.
        var acquireResult = Inventory.CanAddItem(entity, 1);

        var isUniquePairMode = false;
        if (!error)
        {
            // With no unique-pair capacity, owning a copy of a unique item blocks the pickup.
            if (Inventory.uniquePairCount <= 0)
            {
                if (acquireResult == ItemAdditionCheckResult.HasSameUnique)
                {
                    CachingError(item.Entity, acquireResult);
                }
            }
            else
            {
                // With unique-pair capacity, an owned copy whose charm can still level up puts the
                // pickup into pair mode. For example, maxLevel 3 with an Enchant value of 2 allows
                // the pickup, while 3 fails with UniquePairLevelOver.
                if (Inventory.HasItem(entity, out var hasItemId, out var hasItemX, out var hasItemY))
                {
                    var foundItem = Inventory.FindItem(hasItemId, hasItemX);

                    if (foundItem != null && foundItem.Charm != null)
                    {
                        if (foundItem.Charm.maxLevel > 0)
                        {
                            // If the Enchant value does not parse as an int, the result is neither
                            // an error nor pair mode, so the Full and LimitQuantity checks below
                            // still apply.
                            if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(foundItem.InstanceID, "Enchant"), out var value))
                            {
                                if (value >= foundItem.Charm.maxLevel)
                                {
                                    CachingError(item.Entity ,ItemAdditionCheckResult.UniquePairLevelOver);
                                }
                                else
                                {
                                    isUniquePairMode = true;
                                }
                            }
                        }
                        else
                        {
                            CachingError(item.Entity ,ItemAdditionCheckResult.UniquePairLevelOver);
                        }
                    }
                }
            }
        }

        // Pair mode skips the Full and LimitQuantity checks, so the item can be added even when
        // the general inventory check reports no room.
        if (!error && !isUniquePairMode)
        {
            if (acquireResult == ItemAdditionCheckResult.Full)
            {
                CachingError(item.Entity ,acquireResult);
            }

            if (acquireResult == ItemAdditionCheckResult.LimitQuantity)
            {
                CachingError(item.Entity ,acquireResult);
            }
        }
        
        
        if (!error)
        {
            // The item is added to the inventory before the safe is decreased, and it keeps the
            // safe item's instance id.
            Inventory.AddItem(new ItemMetadata(item.InstanceID, item.Entity.id, 1));

            safe.RequestDecreaseItem(x,y,1);
        }
        else
        {
            RpcAcquireItemFromSafe(errorItemEntityID, errorResult);
        }
    }
    
    [Command]
    protected void CmdAcquireAllItemFromSafe(Safe safe)
    {
        if(safe==null)
        {
            Debug.LogError("Safe is null");
            return;
        }
        
        var error = false;
        var errorItemEntityID = -1;
        var errorResult = ItemAdditionCheckResult.TypeMatchFail;

        void CachingError(ItemEntity err, ItemAdditionCheckResult result)
        {
            if (error) return;
            
            error = true;
            errorItemEntityID = err.id;
            errorResult = result;
        }
        
        var safeInventory = safe.Inventory;

        for(sbyte x = 0; x < safeInventory.Width; x++)
        {
            for(sbyte y = 0; y < safeInventory.Height; y++)
            {
                var item = safeInventory.FindItem(x, y);

                if(item == null) continue;

                var entity = item.Entity;
                
                if (entity == null)
                {
                    Debug.LogError("Entity is null");
                    continue;
                }

                var potorStorage = false;
                
                if (entity.type == EItemType.Potion && this.Inventory.numberOfPotionStorage > 0)
                {
                    var storageResult = this.Inventory
                        .CanAddPotionStorage(entity, item.Quantity);
                    // A potion that fits in potion storage is added later even if the general
                    // CanAddItem check fails.
                    if (storageResult == ItemAdditionCheckResult.Success || storageResult == ItemAdditionCheckResult.Success_Stack)
                    {
                        potorStorage = true;
                    }
                    else if (storageResult == ItemAdditionCheckResult.LimitQuantity)
                    {
                        if (error) continue;
                        CachingError(entity, storageResult);
                        continue;
                    }
                }
                
                if (entity.resourcePrefab && entity.resourcePrefab.TryGetComponent(out Charm_Basic sourceCharm) && sourceCharm && sourceCharm.connectedUniqueItems.Count > 0)
                {
                    bool isConnected = false;
                    foreach (var connectedItem in sourceCharm.connectedUniqueItems)
                    {
                        if (Inventory.HasItem(connectedItem, out _, out _, out _))
                        {
                            isConnected = true;
                            if (error) break;
                            // Unlike the single-item command, this records the already-owned
                            // connected item rather than the item being taken.
                            CachingError(connectedItem, ItemAdditionCheckResult.HasConnectedUniqueItem);
                            break;
                        }
                    }
                    if(isConnected) continue;
                }
                
                
                if (this.Inventory.uniquePairCount > 0)
                {
                    if (this.Inventory.HasItem(entity, out var hasItemId, out var hasItemX, out var hasItemY))
                    {
                        var itemData = this.Inventory.FindItem(hasItemId, hasItemX);

                        if (itemData != null && itemData.Charm != null)
                        {
                            if (itemData.Charm.maxLevel > 0)
                            {
                                if (int.TryParse(
                                    DungeonManager.Instance.GetGlobalItemStatValue(itemData.InstanceID, "Enchant"),
                                    out var value))
                                {
                                    // An Enchant value below maxLevel, or one that does not parse,
                                    // is not an error here; the item goes on to the CanAddItem
                                    // check.
                                    if (value >= itemData.Charm.maxLevel)
                                    {
                                        if (error) continue;
                                        CachingError(entity, ItemAdditionCheckResult.UniquePairLevelOver);
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                if (error) continue;
                                CachingError(entity, ItemAdditionCheckResult.UniquePairLevelOver);
                                continue;
                            }
                        }
                    }
                }

                var acquireResult = this.Inventory.CanAddItem(item.Entity, item.Quantity);

                // HasSameUnique counts as a success whenever unique-pair capacity exists. Unlike
                // pair mode in the single-item command, a Full result still blocks the item here.
                if (potorStorage || (acquireResult == ItemAdditionCheckResult.Success || acquireResult == ItemAdditionCheckResult.Success_Stack ||(acquireResult == ItemAdditionCheckResult.HasSameUnique && this.Inventory.uniquePairCount > 0))) 
                {
                    this.Inventory.AddItem(new ItemMetadata(item.InstanceID, item.EntityID, item.Quantity));

                    // The safe is decreased by the whole quantity that was added.
                    safe.RequestDecreaseItem(x,y,item.Quantity);
                }
                else
                {
                    
                    // Results not handled here, such as TypeMatchFail, skip the item without
                    // recording any error.
                    if (acquireResult == ItemAdditionCheckResult.HasSameUnique && this.Inventory.uniquePairCount <= 0)
                    {
                        if (!error)
                        {
                            CachingError(item.Entity,acquireResult);
                        }

                    }
                    else if (acquireResult == ItemAdditionCheckResult.Full)
                    {
                        if (!error)
                        {
                            CachingError(item.Entity, acquireResult);
                        }
                    }
                    else if (acquireResult == ItemAdditionCheckResult.LimitQuantity)
                    {
                        if (!error)
                        {
                            CachingError(item.Entity, acquireResult);
                        }
                    }
                }
            }
        }
        
        // Clients hear at most one failure per call, even when several items were skipped.
        if (error)
        {
            RpcAcquireItemFromSafe(errorItemEntityID, errorResult);
        }
    }
    
    [ClientRpc]
    protected void RpcAcquireItemFromSafe(int errorItemEntityID, ItemAdditionCheckResult errorResult)
    {
        // The id comes from the failed check; it stays -1 only if no error was cached, and this
        // RPC is sent only after an error.
        var entity = ItemDatabase.FindItemById(errorItemEntityID);

        if (!entity)
        {
            Debug.LogError($"Item is null : {errorItemEntityID}");
            return;
        }
        
        LocalizationKeyValuePairEntity.Pair foundPair = null;

        // Only these five results map to a message key. Any other result leaves foundPair null,
        // and no message is shown.
        if (errorResult == ItemAdditionCheckResult.LimitQuantity)
        {
            foundPair = SwitchDatabase.GetDestinyPair("SystemMessage_ItemLimitQuantity");
        }
        else if (errorResult == ItemAdditionCheckResult.HasSameUnique)
        {
            foundPair =  SwitchDatabase.GetDestinyPair("SystemMessage_UniqueEffectOverlapped");
        }
        else if (errorResult == ItemAdditionCheckResult.Full)
        {
            foundPair = SwitchDatabase.GetDestinyPair("SystemMessage_InventoryIsFull");
        }
        else if (errorResult == ItemAdditionCheckResult.UniquePairLevelOver)
        {
            foundPair = SwitchDatabase.GetDestinyPair("SystemMessage_UniquePairLevelOver");
        }
        else if (errorResult == ItemAdditionCheckResult.HasConnectedUniqueItem)
        {
            foundPair = SwitchDatabase.GetDestinyPair("SystemMessage_HasConnectedUniqueItem");
        }

        if (foundPair != null)
        {
            // The ITEMNAME placeholder in the localized text is replaced with the entity's name
            // before the system message opens.
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(
                Loc.Convert(foundPair.value.ToString(), "ITEMNAME", entity.Name, true), 2f, false);
        }
    }
    
    #region SERVER MESSAGE
    [TargetRpc]
    public void TargetSendCustomMessage(NetworkConnectionToClient conn, string message)
    {
        Debug.Log("TargetSendCustomMessage : " + message);
        // Logs the text before raising the event, so the message shows up in the log even when no
        // listener is subscribed.
        OnCustomMessageReceivedClientside?.Invoke(message);
    }
    #endregion
}
