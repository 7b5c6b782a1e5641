/*
 * Server entry points that let clients change the inventory, plus client RPCs that raise UI
 * events. Most commands open a Permission scope and delegate to a Local* or Server* method that
 * does the work, and many accept calls from any client. Throwing moves items from the grid into
 * temporaryInventory. From there they go back into the grid or a sub-bag, or are all spawned as
 * lootable world objects. Engraving commands remove a stone tablet from the grid and turn it into
 * either a server-side FixedEngraving record or a spawned networked tablet.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public partial class GridInventory : NetworkBehaviour
{
    #region Command - Loot, Move, Remove

    #region Add
    
    /// <summary>
    /// requiresAuthority is false, so any client can call this command, not only the owner.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdAddItemAtPosition(int instanceID, int entityID, sbyte quantity, ItemPosition pos, int rotation, bool notification, bool isReward)
    {
        using(new Permission(this))
            LocalAddItemAtPosition(instanceID, entityID, quantity, pos, rotation, notification, isReward);
    }
    
    /// <summary>
    /// Training School에서 생성용 
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdAddItemInTrainingSchool(int entityID, sbyte x, sbyte y)
    {
        // Each call uses a new unseeded Random and registers the id as destructible before adding.
        // A coordinate of -1 sends the item to AddItem's own placement; otherwise it goes to the
        // given cell.
        int instanceID = ItemDatabase.GenerateInstanceID(new System.Random());
        DungeonManager.Instance.DestructibleItemOnServer(instanceID);
        if (x == -1 || y == -1)
            AddItem(new ItemMetadata(instanceID, entityID, 1), 0, true, false);
        else
            AddItemAtPosition(new ItemMetadata(instanceID, entityID, 1), new ItemPosition(x, y), 0, true, false);
    }

    [Command(requiresAuthority = false)]
    public void CmdAddItemsInTrainingSchool(int[] entityID)
    {
        // Each entity id gets its own generated instance id and destructible registration, then
        // the whole batch is added at quantity 1 in a single AddItems call.
        ItemMetadata[] itemMetadatas = new ItemMetadata[entityID.Length];
        int i = 0;
        foreach (var id in entityID)
        {
            int instanceID = ItemDatabase.GenerateInstanceID(new System.Random());
            DungeonManager.Instance.DestructibleItemOnServer(instanceID);
            itemMetadatas[i] = new ItemMetadata(instanceID, id, 1);
            i++;
        }
        AddItems(itemMetadatas, true, false);
    }

    [Command(requiresAuthority = false)]
    void CmdAddItemsWithGenerateInstanceID(int seed, ItemMetadata[] items, bool notification, bool isReward)
    {
        // Seeded, so the same seed gives the same instance ids in the same item order; the
        // instanceID in the sent metadata is ignored.
        System.Random random = new System.Random(seed);
        using(new Permission(this))
            foreach (ItemMetadata item in items)
                LocalAddItem(instanceID: ItemDatabase.GenerateInstanceID(random), item.entityID, item.quantity, rotation: 0, notification, isReward);
    }
    
    [Command(requiresAuthority = false)]
    void CmdAddItems(ItemMetadataWithPosition[] items, bool notification, bool isReward)
    {
        using(new Permission(this))
            foreach (var item in items)
            {
                var param = item; 
                LocalAddItemAtPosition(param.metadata.instanceID, param.metadata.entityID, param.metadata.quantity, param.pos, rotation: 0, notification, isReward);
            }
    }
    
    [Command(requiresAuthority = false)]
    void CmdAddItems(ItemMetadata[] items, bool notification, bool isReward)
    {
        using(new Permission(this))
            foreach (var item in items)
                    LocalAddItem(item.instanceID, item.entityID, item.quantity, rotation: 0, notification, isReward);
    }
    
    [Command]
    void CmdAddItem(int instanceID, int entityID, sbyte quantity, int rotation, bool notification, bool isReward)
    {
        using(new Permission(this))
            LocalAddItem(instanceID, entityID, quantity, rotation, notification, isReward);
    }
    #endregion
    

    #region Throw
    [ClientRpc]
    void RpcUniquePairEnchanted(ItemPosition pos)
    {
        OnUniquePairEnchantedClientside?.Invoke(pos);
    }

    [Command]
    public void CmdMoveToTempStorage(sbyte x, sbyte y, sbyte quantity)
    {
        // Guards run before any change: a missing item is logged, a missing or cannotThrow entity
        // sends CannotThrow, and a player in a multi-zone is blocked unless the screen fader is in
        // test mode.
        NewItemOwnInstance itemOwnInstance = FindItem(new ItemPosition(x, y));

        if (itemOwnInstance == null)
        {
            Debug.LogError($"아이템 없음 : {x},{y}");
            return;
        }

        var entity = itemOwnInstance.Entity;
        
        if (!entity || entity.cannotThrow)
        {
            RpcCannotThrowItem(CannotThrowItemReason.CannotThrow);
            return;
        }
        
        bool isTestMode = ScreenFader.Instance && ScreenFader.Instance.IsTestMode;
        if (UnitAvatar is PlayerAvatar unitAvatar && !isTestMode && DungeonManager.Instance.IsInMultiZone(unitAvatar))
        {
            RpcCannotThrowItem(CannotThrowItemReason.MultiZone);
            return;
        }

        // temporaryInventory may never hold two entries with the same instance id; a repeat is
        // logged and rejected.
        foreach (var storedItem in temporaryInventory)
        {
            if (storedItem.instanceID == itemOwnInstance.InstanceID)
            {
                Debug.LogError($"임시 스토리지 중복 불허용 : {storedItem.instanceID}");
                return;
            }
        }

        using(new Permission(this))
        {
            // Quantity 0 means the whole stack: the cell is cleared and the full Quantity is
            // stored under the item's own id. A quantity equal to Quantity also keeps the id; any
            // other amount is stored under a newly generated id. For example, quantity 2 from a
            // stack of 5 is stored as 2 under a new id.
            if (quantity == 0) ForceRemoveItem(x, y);
            else LocalDecreaseItemQuantity(x, y, quantity);

            if (quantity == 0) temporaryInventory.Add(new ItemMetadata(itemOwnInstance.InstanceID, itemOwnInstance.EntityID, itemOwnInstance.Quantity));
            else if (quantity == itemOwnInstance.Quantity)  temporaryInventory.Add(new ItemMetadata(itemOwnInstance.InstanceID, itemOwnInstance.EntityID, quantity));
            else temporaryInventory.Add(new ItemMetadata(ItemDatabase.GenerateInstanceID(new System.Random()), itemOwnInstance.EntityID, quantity));
        }
    }

    [ClientRpc]
    void RpcCannotThrowItem(CannotThrowItemReason reason)
    {
        CannotThrowItemEventClientsidce?.Invoke(reason);
    }
    
    [Command]
    public void CmdTempStorageToInventory(int instanceId, sbyte inventoryX, sbyte inventoryY, int rotation)
    {
        // An entityID of -1 marks "not found", and a missing id returns without change.
        ItemMetadata itemMetadata = new ItemMetadata(0,-1 ,-1);
        foreach (var storedItem in temporaryInventory)
            if (instanceId == storedItem.instanceID)
            {
                itemMetadata = storedItem;
                break;
            }
        if (itemMetadata.entityID == -1)
        {
            return;   
        }
                
        ItemEntity entity = ItemDatabase.FindItemById(itemMetadata.entityID);
        
        // Cells with y of 100 or more accept only Potion entities; anything else returns without
        // change.
        if (inventoryY >= 100)
        {
            if (entity.type != EItemType.Potion)
            {
                return;
            }
        }
                
        using (new Permission(this))
        {
            // A stackable entity that isn't already in the grid goes to a matching sub-bag slot
            // when one is found; otherwise it is placed at the requested cell. The storage entry
            // is removed only after a successful add, so a failed placement leaves it in temporary
            // storage.
            if (ItemDatabase.MaxStackCount(entity.type) > 1 && !HasItem(entity, out sbyte x, out sbyte y, out sbyte _) && 
                TryGetSubBagItem(entity.id, out sbyte subBagXPos, out var subBagItemMetadata))
            {
                if (LocalAddItemToSubBag(itemMetadata, subBagXPos))
                {
                    RemoveFromTemporaryInventory(instanceId);
                }
            }
            else
            {
                ItemAdditionCheckResult result = LocalAddItemAtPosition(itemMetadata.instanceID, itemMetadata.entityID, itemMetadata.quantity, new ItemPosition(inventoryX, inventoryY), rotation, true, false);

                if (result == ItemAdditionCheckResult.Success || result == ItemAdditionCheckResult.Success_Stack)
                {
                    RemoveFromTemporaryInventory(instanceId);
                }
            }
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdThrowAllTempStorage(Vector3 position)
    {
        // alreadyThrown stops an instance id that appears twice in the list from being spawned
        // twice.
        List<int> alreadyThrown = new List<int>();
        
        foreach (var item in temporaryInventory)
        {
            if (alreadyThrown.Contains(item.instanceID))   
            {
                Debug.LogError($"이미 버린 아이템 : {item.instanceID}");
                continue;
            }
            
            GameObject playerObject = null;
            // A numeric "Bound" stat is matched against each spawner's currentPlayerIdx. The
            // matching player object becomes the spawn owner, and the dropped item is marked
            // bound.
            if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(item.instanceID,"Bound"), out int boundUserIdx))
                foreach (PlayerSpawner playerSpawner in PlayerSpawner.MultiplayerList)
                    if (playerSpawner.currentPlayerIdx == boundUserIdx)
                    {
                        playerObject = playerSpawner.gameObject;
                        break;
                    }

            bool isDestructible = false;
            if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(item.instanceID, "Destructible"), out int destructibleValue))
                isDestructible = destructibleValue==1;
                    

            // Entities destroyed on discard, or items with Destructible set to 1, are skipped;
            // they are still lost when the list is cleared below.
            if (ItemDatabase.FindItemById(item.entityID).isDestroyedOnDiscard || isDestructible)
                continue;

            // Drops around the given point with a random offset inside a unit circle; the Vector2
            // cast discards z.
            GameObject newObject = Instantiate(Resources.Load<GameObject>("LootableItem"), (Vector2) position + UnityEngine.Random.insideUnitCircle, Quaternion.identity);
            Item newObjectItem = newObject.GetComponent<Item>();
            newObjectItem.Initialize(item.instanceID, item.entityID, item.quantity);
            newObjectItem.NetworkisBound = playerObject != null;
            
            if (!playerObject)
                NetworkServer.Spawn(newObject);
            else 
                NetworkServer.Spawn(newObject, playerObject);
            
            alreadyThrown.Add(item.instanceID);
        }
        
        // Every entry, including skipped ones, leaves temporary storage here.
        temporaryInventory.Clear();
    }
    #endregion


    #region Action
    [Command(requiresAuthority = false)]
    void CmdThrowItem(sbyte x, sbyte y, Vector3 position)
    {
        using(new Permission(this))
            LocalThrowItem(x, y, position);
    }

    [Command(requiresAuthority = false)]
    void CmdEnchant(ItemPosition pos)
    {
        using (new Permission(this))
            LocalEnchant(pos);
    }

    [Command(requiresAuthority = false)]
    void CmdDecreaseItemQuantity(sbyte x, sbyte y, sbyte q)
    {
        using (new Permission(this))
            LocalDecreaseItemQuantity(x, y, q);
    }

    [Command(requiresAuthority = false)]
    void CmdSwap(sbyte xLeft, sbyte yLeft, sbyte xRight, sbyte yRight)
    {
        LocalSwap(xLeft, yLeft, xRight, yRight);
    }
    #endregion
    #endregion


    #region Events for client UI 
    [ClientRpc]
    void RpcNotifyAddItem(NewItemOwnInstance item)
    {
        OnItemAddedForClient?.Invoke(item);
    }
    
    [ClientRpc]
    void RpcNotifyRemoveItem(ItemPosition pos)
    {
        OnItemRemovedForClient?.Invoke(pos);
    }

    [Command]
    void CmdDoClickAction(ItemPosition pos)
    {
        LocalDoClickAction(pos);
    }
    #endregion
    
    
    #region Engraving Effect
    [Command]
    public void CmdCreateFixedEngravingFromExternalItem(int entityID, int instanceID, int rotation, sbyte x, sbyte y)
    {
        using (new Permission(this))
            ServerCreateFixedEngravingFromExternalItem(true, false, entityID, instanceID, rotation, x, y);
    }
    
    /// <summary>
    /// for map edit scene
    /// </summary>
    [Command]
    public void CmdCreateFixedEngravingFromInventory(StoneTablet tablet)
    {
        // The tablet's ids, rotation and cell are read before ForceRemoveItem clears the slot. The
        // effect is applied from the prefab's StoneTablet using this instance's queries, and no
        // networked object is spawned. When the entity isn't a StoneTablet, the item is still
        // removed and no engraving is recorded.
        if (!tablet) return;

        using (new Permission(this))
        {
            ItemEntity entity = ItemDatabase.FindItemById(tablet.entityID);
            int entityID = tablet.entityID;
            int instanceID = tablet.instanceID;
            int rotation = tablet.rotation;
            sbyte xIdx = tablet.xIdx;
            sbyte yIdx = tablet.yIdx;
            
            ForceRemoveItem(xIdx, yIdx);
            if (entity.type == EItemType.StoneTablet)
                if (entity.resourcePrefab.TryGetComponent(out StoneTablet tabletOnServer))
                {
                    Debug.Log($"Fixed Engraving From Inventory");
                    FixedEngraving newFixedEngraving = new FixedEngraving(entityID, instanceID, false);

                    var query = tabletOnServer.GetQuery(instanceID);
                    var condition =  tabletOnServer.GetConditionQuery(instanceID);
                    newFixedEngraving.ApplyEffect(this, condition, query, Width, Height, CurrentInventoryStorage, xIdx, yIdx, rotation);
                    
                    fixedEngravingsOnServer.Add(newFixedEngraving);
                }
        }
    }

    [Command]
    void CmdCreateEngraving(int entityID, int instanceID, int rotation, sbyte x, sbyte y)
    {
        using (new Permission(this))
            AddEngravingOnServer(entityID, instanceID, rotation, x, y);
    }
    
    [Command]
    void CmdCreateEngraving(StoneTablet tablet)
    {
        if (!tablet) return;

        using (new Permission(this))
        {
            ItemEntity entity = ItemDatabase.FindItemById(tablet.entityID);
            int entityID = tablet.entityID;
            int instanceID = tablet.instanceID;
            int rotation = tablet.rotation;
            sbyte xIdx = tablet.xIdx;
            sbyte yIdx = tablet.yIdx;
            
            ForceRemoveItem(xIdx, yIdx);

            // Spawns a live tablet from the prefab, carrying the removed item's ids, rotation and
            // cell. It is owned by this object's client connection when one exists, otherwise by
            // the server, and is then tracked in engravings.
            GameObject pGO = GameObject.Instantiate(entity.resourcePrefab);
            StoneTablet pTablet = pGO.GetComponent<StoneTablet>();
			pTablet.Connect(this);
			pTablet.NetworkinstanceID = instanceID;
			pTablet.NetworkentityID = entityID;
			pTablet.Networkrotation = rotation;
			pTablet.NetworkxIdx = xIdx;
			pTablet.NetworkyIdx = yIdx;
			if (this.connectionToClient == null)
				NetworkServer.Spawn(pGO);
			else
				NetworkServer.Spawn(pGO, this.gameObject);
            
            engravings.Add(pTablet);
        }
    }
    #endregion
    
    
    [ClientRpc]
    void RpcBroadcastSetEffectChanged(string categoryName, int combo)
    {
        Debug.Log($"RpcBroadcastSetEffectChanged: {categoryName}, {combo}");
        // Logs the values, then logs any subscriber exception instead of rethrowing it.
        try{OnComboEffectMessageReceivedClientside?.Invoke(categoryName, combo);}
        catch (Exception e){Debug.LogError($"RpcBroadcastSetEffectChanged error: {e}");}
    }
}
