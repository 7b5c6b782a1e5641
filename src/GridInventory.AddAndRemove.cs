/*
 * Server-side add and remove for GridInventory. Items sit in inventoryMatrix keyed by grid
 * position; charms and stone tablets also get a networked object that carries the item's effect.
 * Removal takes those objects down, deletes the entry and sends a notification. The public Add and
 * Remove entry points run the Local work directly on the server inside `using (new
 * Permission(this))`, or send a Command from a client. ForceRemoveItem and LocalAddItemAtPosition
 * refuse to write while writePermission is false. Potion slots use y = 100, with x as the slot
 * number.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

public partial class GridInventory : NetworkBehaviour
{
    #region Set/Remove
    /// <summary>
    /// Places an item without its own stack, duplicate or permission checks, so callers check
    /// first. The effect object is spawned only when enableCharmEffects is set and y is above -100;
    /// other positions get a matrix entry whose charm and tablet are null.
    /// </summary>
    [Server]
    public void SetItem(int instanceID, ItemEntity item, sbyte quantity, sbyte x, sbyte y, int rotation = 0)
    {
        // Every server method in this file repeats this guard and logs instead of throwing when no
        // server is active.
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void GridInventory::SetItem(System.Int32,ItemEntity,System.SByte,System.SByte,System.SByte,System.Int32)' called when server was not active");
            return;
        }
        
        Charm_Basic charm = null;
        StoneTablet stoneTablet = null;
        // Spawn Effect Charm request (Permission required)
        if (enableCharmEffects && y > -100)
        {
            if (item.type == EItemType.Charm)
            {
                // The charm is connected and given its grid coordinates before
                // NetworkServer.Spawn, so those values go out with the spawn message.
                var charmGameObject = Instantiate(item.resourcePrefab);
                charm = charmGameObject.GetComponent<Charm_Basic>();
                charm.Connect(UnitAvatar, instanceID);
                charm.NetworkxIdx = x;
                charm.NetworkyIdx = y;
                // Without a client connection, the charm is spawned with no owner; otherwise it is
                // owned by whoever owns this inventory.
                if (connectionToClient == null)
                {
                    NetworkServer.Spawn(charmGameObject);
                }
                else
                {
                    NetworkServer.Spawn(charmGameObject, gameObject);
                }
                // Recorded under the same position key as the matrix entry, so ForceRemoveItem can
                // find it by position.
                charms.Add(new ItemPosition(x, y), charm);
            }
            else if (item.type == EItemType.StoneTablet)
            {
                var stoneTabletObject = Instantiate(item.resourcePrefab);
                stoneTablet = stoneTabletObject.GetComponent<StoneTablet>();
                stoneTablet.Connect(this);
                stoneTablet.NetworkinstanceID = instanceID;
                stoneTablet.NetworkentityID = item.id;
                stoneTablet.NetworkxIdx = x;
                stoneTablet.NetworkyIdx = y;
                // The stored rotation is kept only when DungeonManager says the tablet can rotate;
                // otherwise it is forced to 0.
                bool rotatable = DungeonManager.IsTabletRotatable(stoneTablet);
                stoneTablet.Networkrotation = rotatable ? rotation : 0;
                if (connectionToClient == null)
                {
                    NetworkServer.Spawn(stoneTabletObject);
                }
                else
                {
                    NetworkServer.Spawn(stoneTabletObject, gameObject);
                }
                stoneTablets.Add(new ItemPosition(x, y), stoneTablet);
            }
        }
        // The matrix entry is added last and holds references to the charm or tablet spawned
        // above, or null.
        inventoryMatrix.Add(new ItemPosition(x, y), new (instanceID, item.id, x, y, quantity, charm, stoneTablet));
    }

    [Server]
    public void ForceRemoveItem(ItemPosition pos) 
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void GridInventory::ForceRemoveItem(ItemPosition)' called when server was not active");
            return;
        }
        
        ForceRemoveItem(pos.x, pos.y);
    }
    
    [Server]
    public void ForceRemoveItem(sbyte x, sbyte y)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void GridInventory::ForceRemoveItem(System.SByte,System.SByte)' called when server was not active");
            return;
        }
        
        // Checked after the server guard; the single-argument overload reaches this check too.
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }
        
        var pos = new ItemPosition(x, y);
        // The effect object leaves the dictionary and is disconnected at once, but its network
        // destroy waits 0.1 seconds. That coroutine runs on DungeonManager, so it does not depend
        // on this inventory's object staying active.
        if (charms.TryGetValue(pos, out var charm))
        {
            charms.Remove(pos);
            charm.Disconnect();
            if (DungeonManager.Instance == null)
            {
                NetworkServer.Destroy(charm.gameObject);
            }
            else
            {
                DungeonManager.Instance.StartCoroutine(DestroyDelay(charm.gameObject));
            }
        }
        if (stoneTablets.TryGetValue(pos, out var stoneTablet))
        {
            stoneTablets.Remove(pos);
            stoneTablet.Disconnect();
            if (DungeonManager.Instance == null)
            {
                NetworkServer.Destroy(stoneTablet.gameObject);
            }
            else
            {
                DungeonManager.Instance.StartCoroutine(DestroyDelay(stoneTablet.gameObject));
            }
        }

        // NotifyRemoveItem is sent even when the position held nothing.
        inventoryMatrix.Remove(pos);
        NotifyRemoveItem(pos);
    }

    IEnumerator DestroyDelay(GameObject obj, float time = 0.1f)
    {
        yield return new WaitForSeconds(time);
        NetworkServer.Destroy(obj);
    }

    /// <summary>
    /// An entry counts as destructible only when its global "Destructible" stat parses as the
    /// integer 1; a missing, empty or other value keeps it. Five stores are swept in turn: grid,
    /// sub-bags, engravings, fixed engravings and unique-pair records.
    /// </summary>
    [Server]
    public void LocalRemoveDestructibleItems()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void GridInventory::LocalRemoveDestructibleItems()' called when server was not active");
            return;
        }

        using (new Permission(this))
        {
            // inventoryMatrix
            var inventoryKeysSnapshot = new List<ItemPosition>(inventoryMatrix.Keys);
            // Iterates over a copy of the keys, because ForceRemoveItem removes entries from
            // inventoryMatrix while the loop runs.
            foreach (var pos in inventoryKeysSnapshot)
            {
                var item = inventoryMatrix[pos];
                string isDestructibleRaw = DungeonManager.Instance.GetGlobalItemStatValue(item.InstanceID, "Destructible");
                if (int.TryParse(isDestructibleRaw, out int isDestructibleValue) && isDestructibleValue == 1)
                {
                    ForceRemoveItem(pos.x, pos.y);
                }
            }
        
            // SubBagMatrix
            var subBagKeySnapshot = new List<sbyte>(subBagMatrix.Keys);
            // Sub-bag entries are only dropped from subBagMatrix; no notification is sent for
            // them.
            foreach (var key in subBagKeySnapshot)
            {
                var metadata = subBagMatrix[key];
                string isDestructibleRaw = DungeonManager.Instance.GetGlobalItemStatValue(metadata.instanceID, "Destructible");
                if (int.TryParse(isDestructibleRaw, out int isDestructibleValue) && isDestructibleValue == 1)
                {
                    subBagMatrix.Remove(key);
                }
            }
            
            // Engraving Tablets
            // 각인 석판을 '인벤토리에 넣었을 때 거기서 제거'하는 로직은 없어서 수동으로 지워줘야 함
            for (int i = engravings.Count - 1; i >= 0; i--)
            {
                // Walks from the end, so removing the entry at i cannot shift an entry that has
                // not been checked yet.
                var tablet = engravings[i];
                string isDestructibleRaw = DungeonManager.Instance.GetGlobalItemStatValue(tablet.instanceID, "Destructible");
                if (int.TryParse(isDestructibleRaw, out int isDestructibleValue) && isDestructibleValue == 1)
                {
                    RemoveEngravingOnServer(tablet);
                }
            }
            
            // Fixed Engravings (Burden of...)
            // 마찬가지로 ForceRemoveAll() 외에는 딱히 지워지지는 않아서 수동으로 지워줘야 함
            for (int i = fixedEngravingsOnServer.Count - 1; i >= 0; i--)
            {
                // Matched by the engraving's instanceID and removed through the server call.
                var fixedEngraving = fixedEngravingsOnServer[i];
                string isDestructibleRaw = DungeonManager.Instance.GetGlobalItemStatValue(fixedEngraving.instanceID, "Destructible");
                if (int.TryParse(isDestructibleRaw, out int isDestructibleValue) && isDestructibleValue == 1)
                {
                    RemoveFixedEngravingOnServer(fixedEngraving.instanceID);
                }
            }
            
            // Unique Pair Artifact
            // 고유쌍
            for (int i = uniquePairArtifactConvertDataServerside.Count - 1; i >= 0; i--)
            {
                // For each destructible record, the item it enchanted is disenchanted first, and
                // then the record is dropped.
                var uniquePairConvertData = uniquePairArtifactConvertDataServerside[i];
                string isDestructibleRaw = DungeonManager.Instance.GetGlobalItemStatValue(uniquePairConvertData.instanceID, "Destructible");
                if (int.TryParse(isDestructibleRaw, out int isDestructibleValue) && isDestructibleValue == 1)
                {
                    DungeonManager.Instance.DisenchantOnServer(uniquePairArtifactConvertDataServerside[i].enchantedInstanceID);
                    uniquePairArtifactConvertDataServerside.RemoveAt(i);
                }
            }
        }
    }
    
    [Command]
    public void CmdRemoveDestructibleItems()
    {
        // 단순 위임
        LocalRemoveDestructibleItems();
    }

    /// <summary>
    /// Hosts run the sweep in place; clients send CmdRemoveDestructibleItems, which runs the same
    /// method on the server.
    /// </summary>
    public void RemoveDestructibleItems()
    {
        if (isServer)
        {
            LocalRemoveDestructibleItems();    
        }
        else
        {
            CmdRemoveDestructibleItems();
        }
    }
    
    /// <summary>
    /// Empties every store. Grid entries go through ForceRemoveItem, so their effect objects are
    /// destroyed and removals are notified; the other collections are cleared directly.
    /// </summary>
    [Server]
    public void ForceRemoveAll()
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void GridInventory::ForceRemoveAll()' called when server was not active");
            return;
        }

        using (new Permission(this))
        {
            // inventoryMatrix
            var inventoryKeysSnapshot = new List<ItemPosition>(inventoryMatrix.Keys);
            // Iterates over a copy of the keys, because each call removes its own entry.
            foreach (var pos in inventoryKeysSnapshot)
            {
                ForceRemoveItem(pos.x, pos.y);
            }

            // Potion
            for (sbyte i = 0; i < 6; i++)
            {
                // Runs for all six potion slots whether or not they hold anything, so each one
                // also sends a removal notification.
                ForceRemoveItem(i, 100);
            }
            
            // StoneTablets
            for (int i = engravings.Count - 1; i >= 0; i--)
            {
                // Walks from the end, as in the destructible sweep.
                RemoveEngravingOnServer(engravings[i]);
            }
            
            // Fixed Engravings
            fixedEngravingsOnServer.Clear();
            
            // Unique Pair Artifacts Reconvert Items
            uniquePairArtifactConvertDataServerside.Clear();

            // 신비 영역
            mysticPositions.Clear();
            
            // SubBagMatrix
            subBagMatrix.Clear();
            
            // Temporary
            temporaryInventory.Clear();

            // Raised only after every store, including the fixed engravings, pair records, mystic
            // positions, sub-bags and temporary inventory cleared directly above, is empty.
            OnClear?.Invoke();
        }
    }
    #endregion
    
    #region Packet (AddPositionedItem) [Client->Server]
    /// <summary>
    /// The instance ID comes from a System.Random seeded with seed, so the same seed gives the same
    /// ID whether the host runs this directly or a client sends the command.
    /// </summary>
    public void AddItemAtPositionWithGenerateInstanceID(int seed, ItemMetadata item, ItemPosition pos, int rotation = 0, bool notification = true, bool isReward = false)
    {
        if (isServer)
        {
            Random rand = new Random(seed);
            using (new Permission(this))
            {
                LocalAddItemAtPosition(ItemDatabase.GenerateInstanceID(rand), item.entityID, item.quantity, pos, rotation, notification, isReward);
            }
        }
        else
        {
            CmdAddItemAtPositionWithGenerateInstanceID(seed, item, pos, rotation, notification, isReward);
        }
    }

    /// <summary>
    /// Runs on the server for a client call and repeats the host branch above.
    /// </summary>
    [Command]
    public void CmdAddItemAtPositionWithGenerateInstanceID(int seed, ItemMetadata item, ItemPosition pos, int rotation, bool notification, bool isReward)
    {
        Random rand = new Random(seed);
        using (new Permission(this))
        {
            LocalAddItemAtPosition(ItemDatabase.GenerateInstanceID(rand), item.entityID, item.quantity, pos, rotation, notification, isReward);
        }
    }

    // 지정된 위치에 아이템을 추가
    public void AddItemAtPosition(ItemMetadata item, ItemPosition pos, int rotation = 0, bool notification = true, bool isReward = false)
    {
        // Keeps the item's own instanceID; only the *WithGenerateInstanceID variants make new
        // ones.
        if (isServer)
        {
            using (new Permission(this))
            {
                LocalAddItemAtPosition(item.instanceID, item.entityID, item.quantity, pos, rotation, notification, isReward);
            }
        }
        else
        {
            CmdAddItemAtPosition(item.instanceID, item.entityID, item.quantity, pos, rotation, notification, isReward);
        }
    }

    /// <summary>
    /// Checks are made in this order: permission, a known entity id, unique-pair and unique-effect
    /// rules for charms, then stacking or placement. It returns Success, Success_Stack or the
    /// reason for refusal. LimitQuantity covers both an occupied cell and a quantity that does not
    /// fit.
    /// </summary>
    [Server]
    ItemAdditionCheckResult LocalAddItemAtPosition(int instanceID, int entityID, sbyte quantity, ItemPosition pos, int rotation, bool notification, bool isReward)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'ItemAdditionCheckResult GridInventory::LocalAddItemAtPosition(System.Int32,System.Int32,System.SByte,ItemPosition,System.Int32,System.Boolean,System.Boolean)' called when server was not active");
            return default;
        }
        
        // Stays UnknownError only if no branch below sets it; every refusal returns its own result
        // early.
        var result = ItemAdditionCheckResult.UnknownError;
        
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return ItemAdditionCheckResult.PermissionDenied;
        }
        
        var item = ItemDatabase.FindItemById(entityID);

        if (item == null)
        {
            Debug.LogError("AddItemAtPosition Error : 아이템 데이터베이스에 아이템이 없음" + instanceID + " " +
                           entityID + " " + quantity + " " + pos + " " + rotation);
            return ItemAdditionCheckResult.ItemNotFound;
        }
        
        // Logic 1 :: 고유쌍 검색 / 만약 있으면 현재 손에 들고 있는 아이템을 고유한 다른 형태로 대체
        if (item.type == EItemType.Charm)
        {
            // Read before the branch, but used only when uniquePairCount is 0, to check
            // isUniqueEffect.
            var charmBasic = item.resourcePrefab.GetComponent<Charm_Basic>();
            // When unique pairs are active and the same charm is already held, the new item is
            // never placed; the held copy is enchanted instead.
            if (uniquePairCount > 0)
            {
                if (HasItem(item, out sbyte prevX, out sbyte prevY, out _))
                {
                    // The new item's global "Enchant" stat sets the count, with 0 if it does not
                    // parse; "2" gives 3 enchant passes and 3 convert records.
                    string enchantRaw = DungeonManager.Instance.GetGlobalItemStatValue(instanceID, "Enchant");
                    int enchantValue = int.TryParse(enchantRaw, out int enchant) ? enchant : 0;
                    for (int i = 0; i < enchantValue + 1; i++)
                    {
                        // 현재 손에 들고 있는 유니크한 아이템에 인챈트 부여 및 제조법 아이템 초기화
                        var prevEntity = FindItem(prevX, prevY);
                        // Each pass looks up the held item again by its position and adds one
                        // record linking the held instance to the new item's instance and entity
                        // IDs.
                        DungeonManager.Instance.EnchantOnServer(prevEntity.InstanceID);
                        uniquePairArtifactConvertDataServerside.Add(new UniquePairArtifactConvertData(prevEntity.InstanceID, instanceID, entityID));
                    }

                    RpcUniquePairEnchanted(new ItemPosition(prevX, prevY));
                    // Returns Success even though nothing was added to the grid.
                    return ItemAdditionCheckResult.Success;
                }
            }
            else if (charmBasic.isUniqueEffect)
            {
                // With no unique pairs active, a second copy of a unique-effect charm is refused
                // outright.
                if (HasItem(item, out var tempX, out var tempY, out _))
                {
                    Debug.LogError("AddItemAtPosition 실패 : 이미 동일한 고유효과 아이템을 가지고 있음");
                    return ItemAdditionCheckResult.HasSameUnique;
                }
            }
        }
        
        // Types that stack above 1 first try to join an existing stack of the same entity; if none
        // is found, they are placed as a new entry.
        sbyte maxStackCount = ItemDatabase.MaxStackCount(item.type);
        if (maxStackCount > 1)
        {
            bool hasItem = false;
            ItemPosition itemPos = default;

            // 포션 우선 탐색
            bool foundPotion = false;
            // Potions look at the potion slots first and take the first slot holding the same
            // entity.
            if (item.type == EItemType.Potion)
            {
                // numberOfPotionStorage limits which of the y = 100 slots are searched.
                for (sbyte i = 0; i < numberOfPotionStorage; i++)
                {
                    if (inventoryMatrix.TryGetValue(new ItemPosition(i, 100), out var newItemOwnInstance) &&
                        newItemOwnInstance.EntityID == entityID)
                    {
                        hasItem = true;
                        itemPos = new ItemPosition(i, 100);
                        foundPotion = true;
                        break;
                    }
                }
            }

            // 인벤토리 내부 탐색
            if (!foundPotion)
            {
                // The grid scan has no break, so the last match in x-then-y order wins; with
                // matches at (0,2) and (1,0), the stack at (1,0) is used.
                for (sbyte i = 0; i < Width; i++)
                {
                    for (sbyte j = 0; j < Height; j++)
                    {
                        // Cells whose index reaches CurrentInventoryStorage are skipped, so stacks
                        // in storage that is not available are ignored.
                        if (PosToIdx(i, j) >= CurrentInventoryStorage) continue;

                        if (inventoryMatrix.TryGetValue(new ItemPosition(i, j), out var newItemOwnInstance) &&
                            newItemOwnInstance.EntityID == entityID)
                        {
                            hasItem = true;
                            itemPos = new ItemPosition(i, j);
                        }
                    }
                }
            }
            
            if (hasItem)
            {
                // For example, 5 held plus 3 incoming gives 8, which is kept if maxStackCount is
                // at least 8 or UnlimitedStackCount is set.
                sbyte current_quantity = (sbyte)(inventoryMatrix[itemPos].Quantity + quantity);
                if (UnlimitedStackCount || current_quantity <= maxStackCount)
                {
                    var ownItem = inventoryMatrix[itemPos];
                    // The stack keeps its own instance ID and position and changes only its
                    // quantity; the incoming instanceID and the requested pos are not used on this
                    // path.
                    inventoryMatrix[itemPos] = new NewItemOwnInstance(ownItem.InstanceID, ownItem.EntityID, ownItem.XIdx, ownItem.YIdx, current_quantity, ownItem.Charm, ownItem.StoneTablet);
                    if (isReward)
                    {
                        // The reward event reports the quantity just added, not the new stack
                        // total, under the existing stack's instance ID.
                        OnItemRewardAcquiredServerside?.Invoke(new ItemMetadata(ownItem.InstanceID, ownItem.EntityID, quantity));
                    }
                    // The notification carries the whole updated stack entry.
                    if (notification)
                    {
                        // 아이템 추가 알림
                        NotifyAddItem(inventoryMatrix[itemPos]);
                    }

                    result = ItemAdditionCheckResult.Success_Stack;
                }
                else
                {
                    return ItemAdditionCheckResult.LimitQuantity;
                }
            }
            else
            {
                // 같은 위치로 넣으려는 시도는 안돼
                if (FindItem(pos) != null)
                {
                    // With no stack to join, the requested cell must be empty; an occupied cell
                    // gives the same LimitQuantity as an oversized stack.
                    return ItemAdditionCheckResult.LimitQuantity;
                }
                
                // A new stack may start at any quantity up to maxStackCount.
                if (quantity <= maxStackCount)
                {
                    // 아이템 생성 및 추가 후 알림
                    SetItem(instanceID, item, quantity, pos.x, pos.y, rotation);
                    // The reward event and the notification both use the entry SetItem has just
                    // written, so they follow the placement.
                    if (isReward)
                    {
                        OnItemRewardAcquiredServerside?.Invoke(new ItemMetadata(instanceID, entityID, quantity));
                    }
                    if (notification)
                    {
                        NotifyAddItem(inventoryMatrix[pos]);
                    }

                    result = ItemAdditionCheckResult.Success;
                }
                else
                {
                    return ItemAdditionCheckResult.LimitQuantity;
                }
            }
        }
        else
        {
            // 같은 위치로 넣으려는 시도는 안돼
            if (FindItem(pos) != null)
            {
                // Non-stacking types never merge; an occupied cell is refused.
                return ItemAdditionCheckResult.LimitQuantity;
            }
            
            // Non-stacking items must arrive with a quantity of exactly 1; any other amount is
            // refused.
            if (quantity == 1)
            {
                // 아이템 생성 및 추가 후 알림
                SetItem(instanceID, item, quantity, pos.x, pos.y, rotation);
                if (isReward)
                {
                    OnItemRewardAcquiredServerside?.Invoke(new ItemMetadata(instanceID, entityID, quantity));
                }
                if (notification)
                {
                    NotifyAddItem(inventoryMatrix[pos]);
                }

                result = ItemAdditionCheckResult.Success;
            }
            else
            {
                return ItemAdditionCheckResult.LimitQuantity;
            }
        }

        // Reached only on success, with Success or Success_Stack.
        return result;
    }
    #endregion

    #region Packet (AddItems)
    // 가장 적합한 빈 공간에 아이템 추가
    public void AddItemsWithGenerateInstanceID(int seed, ItemMetadata[] items, bool notification = true, bool isReward = false)
    {
        // One seeded Random serves the whole batch, so each item takes the next ID in list order;
        // reordering the array changes which item gets which ID. Rotation is always 0.
        if (isServer)
        {
            Random rand = new Random(seed);
            using (new Permission(this))
            {
                foreach (var item in items)
                {
                    LocalAddItem(ItemDatabase.GenerateInstanceID(rand), item.entityID, item.quantity, 0, notification, isReward);
                }
            }
        }
        else
        {
            CmdAddItemsWithGenerateInstanceID(seed, items, notification, isReward);
        }
    }
    
    /// <summary>
    /// Each item goes to its own position with rotation 0. Results are not checked, so one refusal
    /// does not stop the rest of the batch.
    /// </summary>
    public void AddItems(ItemMetadataWithPosition[] items, bool notification = true, bool isReward = false)
    {
        if (isServer)
        {
            using (new Permission(this))
            {
                foreach (var item in items)
                {
                    LocalAddItemAtPosition(item.metadata.instanceID, item.metadata.entityID, item.metadata.quantity, item.pos, 0,
                        notification, isReward);
                }
            }
        }
        else
        {
            CmdAddItems(items, notification, isReward);
        }
    }
    
    /// <summary>
    /// Each item is placed by LocalAddItem with rotation 0 and keeps its own instanceID; results
    /// are not checked.
    /// </summary>
    public void AddItems(ItemMetadata[] items, bool notification = true, bool isReward = false)
    {
        if (isServer)
        {
            using (new Permission(this))
            {
                foreach (var item in items)
                {
                    LocalAddItem(item.instanceID, item.entityID, item.quantity, 0, notification, isReward);
                }
            }
        }
        else
        {
            CmdAddItems(items, notification, isReward);
        }
    }
    #endregion
    
     #region Packet (AddItem)
    // 가장 적합한 빈 공간에 아이템 추가
    public void AddItem(ItemMetadata item, int rotation = 0, bool notification = true, bool isReward = false)
    {
        // Unlike the batch calls, the requested rotation is passed through.
        if (isServer)
        {
            using (new Permission(this))
            {
                LocalAddItem(item.instanceID, item.entityID, item.quantity, rotation, notification, isReward);
            }
        }
        else
        {
            CmdAddItem(item.instanceID, item.entityID, item.quantity, rotation, notification, isReward);
        }
    }
    #endregion
}
