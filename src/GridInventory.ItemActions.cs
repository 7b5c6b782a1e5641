/*
 * Server-side item operations for the grid inventory: adding with stacking, potion storage and
 * sub-bag fallback, throwing items into the world, enchanting, reducing quantity and swapping two
 * slots with their charms and stone tablets. Each public entry point runs its Local counterpart
 * inside a Permission scope on the server, or sends the matching Cmd from a client. The Local
 * methods refuse to run without writePermission. Additions and removals end in NotifyAddItem or
 * NotifyRemoveItem, which raise the server event and the client RPC. GetPermission resets derived
 * level matrices and effects back to base values when write permission is first granted.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class GridInventory : NetworkBehaviour
{
    /// <summary>
    /// Returns true only when the item was placed or stacked. A unique-pair duplicate enchants the
    /// existing copy instead and returns false. Rejections for permissions, unknown ids, linked
    /// items, full stacks or oversize quantity also return false. Order of checks: charm rules
    /// first, then stacking onto an existing stack, then the sub-bag stack, then an empty slot, and
    /// last the sub-bag fallback.
    /// </summary>
    [Server]
    public bool LocalAddItem(int instanceID, int entityID, sbyte quantity, int rotation = 0, bool notification = true, bool isReward = false)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return false;
        }

        var item = ItemDatabase.FindItemById(entityID);

        if (item == null)
        {
            Debug.LogError($"AddItem 실패 : item == Null [EntityID {entityID}]");
            return false;
        }



        #region Charm Check
        // Charm 중복 획득 문제 처리
        if (item.type == EItemType.Charm && enableCharmEffects)
        {
            // The charm rules come from the item's prefab, not from a spawned instance.
            Charm_Basic charmComponent = item.resourcePrefab.GetComponent<Charm_Basic>();
            if (charmComponent && charmComponent.TryGetComponent<Charm_Basic>(out var charm))
            {
                // Interlocking Item
                if (charm != null && charm.connectedUniqueItems.Count > 0)
                {
                    // Owning any connected unique item blocks the new charm, so mutually exclusive
                    // charms cannot be held together.
                    foreach (ItemEntity pair in charm.connectedUniqueItems)
                    {
                        if (HasItem(pair, out _, out _, out _))
                        {
                            Debug.LogError($"AddItem 실패 : 연관 아이템을 가지고 있음");
                            return false;
                        }
                    }
                }
            }

            // Unique Pair
            if (uniquePairCount > 0)
            {
                // For unique pairs, a second copy is never added; the copy already held is
                // enchanted instead.
                if (HasItem(item, out var idxXFound, out var idxYFound, out var _))
                {
                    // A missing or non-numeric Enchant stat counts as 0. For example, "2" gives 3
                    // enchant passes, since the incoming copy adds one more level on top of its
                    // own enchants.
                    int count = int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(instanceID, "Enchant"), out var enchant) ? enchant : 0;
                    for (int i = 0; i < count + 1; ++i)
                    {
                        var targetItem = FindItem(idxXFound, idxYFound);

                        DungeonManager.Instance.EnchantOnServer(targetItem.InstanceID);
                        // One convert record is stored per enchant pass, linking the held item to
                        // the incoming instance and entity.
                        uniquePairArtifactConvertDataServerside.Add(new(targetItem.InstanceID, instanceID, entityID));
                    }
                    RpcUniquePairEnchanted(new(idxXFound, idxYFound));
                    return false;
                }
            }
            // Unique Single
            else if (charmComponent.isUniqueEffect)
            {
                if (HasItem(item, out var _, out var _, out var _))
                {
                    Debug.LogError($"AddItem 실패 : 이미 동일한 고유효과 아이템을 가지고 있음");
                    return false;
                }
            }
        }
        #endregion

        // A max stack of 1 or less means the item never stacks, and the else branch at the bottom
        // takes it.
        int maxCount = ItemDatabase.MaxStackCount(item.type);

        // 아이템이 인벤토리에 추가될 수 있을 경우 (중첩 가능한 경우 한정)
        if (maxCount > 1)
        {
            // 이미 같은 종류의 아이템이 인벤토리에 포함된 경우
            bool isFoundItem = false;
            ItemPosition targetPosition = new();
            bool isFoundInPotionStorage = false;

            if (item.type == EItemType.Potion)
            {
                // Potions look in the potion storage row (y = 100) first, so a matching stack
                // there is preferred over one in the grid.
                for (sbyte x = 0; x < numberOfPotionStorage; ++x)
                {
                    if (inventoryMatrix.TryGetValue(new(x, 100), out var getItem) && getItem.EntityID == entityID)
                    {
                        isFoundItem = true;
                        targetPosition = new(x, 100);
                        isFoundInPotionStorage = true;
                        break;
                    }
                }
            }

            if (!isFoundInPotionStorage)
            {
                // When several grid stacks match, the last one in x-then-y scan order becomes the
                // target, because the loop does not break.
                for (sbyte x = 0; x < Width; ++x)
                {
                    for (sbyte y = 0; y < Height; ++y)
                    {
                        // Cells whose index is at or beyond CurrentInventoryStorage are not yet
                        // available, so they are ignored. For example, with 24 storage and a width
                        // of 6, only indices 0 through 23 are scanned.
                        if (this.PosToIdx(x, y) < CurrentInventoryStorage)
                        {
                            if (inventoryMatrix.TryGetValue(new(x, y), out var getItem) && getItem.EntityID == entityID)
                            {
                                isFoundItem = true;
                                targetPosition = new(x, y);
                            }
                        }
                    }
                }
            }

            // Stacks only merge when both instances have the same destructibility; otherwise the
            // item is treated as new and needs its own slot.
            if (isFoundItem && !IsSameDestructibility(instanceID, inventoryMatrix[targetPosition].InstanceID))
            {
                isFoundItem = false;
            }

            if (isFoundItem)
            {
                // For example, 3 held plus 2 incoming gives 5, which is accepted only if it is
                // within maxCount or UnlimitedStackCount is set.
                sbyte finalCount = (sbyte)(inventoryMatrix[targetPosition].Quantity + quantity);

                if (UnlimitedStackCount || finalCount <= maxCount)
                {
                    Debug.Log($"{targetPosition}");

                    var itemInst = inventoryMatrix[targetPosition];
                    // The entry is replaced with a new instance rather than edited, so the
                    // SyncDictionary registers a change and replicates it.
                    inventoryMatrix[targetPosition] = new(itemInst.InstanceID, itemInst.EntityID, itemInst.XIdx, itemInst.YIdx, finalCount, itemInst.Charm, itemInst.StoneTablet);

                    if (isReward)
                    {
                        OnItemRewardAcquiredServerside?.Invoke(new(instanceID, entityID, quantity));
                    }
                    if (notification)
                        NotifyAddItem(inventoryMatrix[targetPosition]);
                }
                else
                {
                    return false;
                }
            }
            else // 같은 종류의 아이템이 인벤토리에 없는 경우
            {
                // Sub Bag Item 유무 검사
                if (TryGetSubBagItem(entityID, out var idx, out var info) && IsSameDestructibility(instanceID, info.instanceID))
                {
                    // The same rule as the grid stack: the combined sub-bag count must fit within
                    // maxCount unless stacking is unlimited.
                    sbyte finalCount = (sbyte)(info.quantity + quantity);

                    if (UnlimitedStackCount || finalCount <= maxCount)
                    {
                        return AddItemToSubBagWithNotify(instanceID, entityID, quantity, idx, notification, isReward);
                    }
                    return false;
                }

                // 비워진 Empty 슬롯이 있는 경우
                if (item.type == EItemType.Potion)
                {
                    // Set once the potion lands in storage, so the grid and sub-bag paths are
                    // skipped.
                    bool alreadyMoved = false;
                    for (sbyte x = 0; x < numberOfPotionStorage; ++x)
                    {
                        if (!inventoryMatrix.TryGetValue(new(x, 100), out var targetItem))
                        {
                            SetItem(instanceID, item, quantity, x, 100, rotation);
                            if (isReward)
                            {
                                OnItemRewardAcquiredServerside?.Invoke(new(instanceID, entityID, quantity));
                            }

                            alreadyMoved = true;
                            if (notification)
                                NotifyAddItem(inventoryMatrix[new(x, 100)]);

                            break;
                        }
                    }

                    if (!alreadyMoved)
                    {
                        if (HasEmptySlot(out var emptyPos))
                        {
                            // A fresh stack larger than maxCount is rejected, not split across
                            // slots.
                            if (quantity <= maxCount)
                            {
                                SetItem(instanceID, item, quantity, emptyPos.x, emptyPos.y, rotation);
                                if (isReward)
                                {
                                    OnItemRewardAcquiredServerside?.Invoke(new(instanceID, entityID, quantity));
                                }

                                if (notification)
                                    NotifyAddItem(inventoryMatrix[emptyPos]);
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // With no empty grid slot, placement is delegated to the sub-bag, and
                            // its result is returned.
                            return TryAddItemToSubBagFallback(instanceID, item, quantity, notification, isReward);
                        }
                    }
                }
                else
                {
                    if (HasEmptySlot(out var emptyPos))
                    {
                        if (quantity <= maxCount)
                        {
                            SetItem(instanceID, item, quantity, emptyPos.x, emptyPos.y, rotation);
                            if (isReward)
                            {
                                OnItemRewardAcquiredServerside?.Invoke(new(instanceID, entityID, quantity));
                            }

                            if (notification)
                                NotifyAddItem(inventoryMatrix[emptyPos]);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return TryAddItemToSubBagFallback(instanceID, item, quantity, notification, isReward);
                    }
                }

            }
        }
        else
        {
            if (HasEmptySlot(out var emptyPos))
            {
                // Non-stackable items are accepted only one at a time.
                if (quantity == 1)
                {
                    SetItem(instanceID, item, quantity, emptyPos.x, emptyPos.y, rotation);
                    if (isReward)
                    {
                        OnItemRewardAcquiredServerside?.Invoke(new(instanceID, entityID, quantity));
                    }

                    if (notification)
                        NotifyAddItem(inventoryMatrix[emptyPos]);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // 비워진 Empty 슬롯이 없는 경우 - 아이템이 인벤토리에 추가될 수 없는 경우
                return TryAddItemToSubBagFallback(instanceID, item, quantity, notification, isReward);
            }
        }

        return true;
    }

    /// <summary>
    /// A client sends a command. The server runs the throw directly inside a Permission scope.
    /// </summary>
    public void ThrowItem(sbyte x, sbyte y, Vector3 position)
    {
        if (isServer)
        {
            using (new Permission(this))
            {
                LocalThrowItem(x, y, position);
            }
        }
        else
        {
            CmdThrowItem(x, y, position);
        }
    }

    [Server]
    void LocalThrowItem(sbyte x, sbyte y, Vector3 position)
    {
        var item = FindItem(new(x, y));

        // The slot is cleared before the drop is spawned. For a destructible item or one destroyed
        // on discard, throwing simply deletes it.
        ForceRemoveItem(x, y);

        if (item != null)
        {
            GameObject player = null;
            // A numeric Bound stat names the player index that owns the drop. If no player
            // matches, the drop spawns unbound.
            if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(item.InstanceID, "Bound"), out var boundIdx))
            {
                foreach (var p in PlayerSpawner.MultiplayerList)
                {
                    if (p.currentPlayerIdx == boundIdx)
                    {
                        player = p.gameObject; break;
                    }
                }
            }
            bool isDestructible = false;
            if (int.TryParse(DungeonManager.Instance.GetGlobalItemStatValue(item.InstanceID, "Destructible"), out var destructibleValue))
            {
                isDestructible = destructibleValue == 1;
            }

            if (!item.Entity.isDestroyedOnDiscard && !isDestructible)
            {
                GameObject instance = Instantiate(Resources.Load<GameObject>("LootableItem"), position, Quaternion.identity);
                Item itemComponent = instance.GetComponent<Item>();
                itemComponent.Initialize(item.InstanceID, item.EntityID, item.Quantity);
                itemComponent.NetworkisBound = player != null;

                // A bound drop is spawned with that player's connection as owner, and
                // NetworkisBound is set to true for it.
                if (player)
                    NetworkServer.Spawn(instance, player);
                else
                    NetworkServer.Spawn(instance);
            }
        }
    }

    /// <summary>
    /// Same server/client split as ThrowItem; the enchant itself is done by the dungeon manager
    /// using the item's instance id.
    /// </summary>
    public void Enchant(ItemPosition pos)
    {
        if (isServer)
        {
            using (new Permission(this))
            {
                LocalEnchant(pos);
            }
        }
        else
        {
            CmdEnchant(pos);
        }
    }

    [Server]
    void LocalEnchant(ItemPosition pos)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        NewItemOwnInstance item = FindItem(pos);

        if (item != null)
        {
            DungeonManager.Instance.EnchantOnServer(item.InstanceID);
        }
    }

    /// <summary>
    /// Raises the client update event for the position, passing null when the slot is empty so the
    /// UI can clear it.
    /// </summary>
    public void UpdatePing(ItemPosition pos)
    {
        if (inventoryMatrix.TryGetValue(pos, out var item))
            OnItemUpdatedForClient?.Invoke(item, pos);
        else
            OnItemUpdatedForClient?.Invoke(null, pos);
    }

    public void DecreaseItemQuantity(sbyte x, sbyte y, sbyte q)
    {
        if (isServer)
        {
            using (new Permission(this))
            {
                LocalDecreaseItemQuantity(x, y, q);
            }
        }
        else
        {
            CmdDecreaseItemQuantity(x, y, q);
        }
    }

    /// <summary>
    /// Subtracts q from the stack at (x, y); negative amounts are rejected.
    /// </summary>
    [Server]
    void LocalDecreaseItemQuantity(sbyte x, sbyte y, sbyte q)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        if (q < 0)
        {
            Debug.LogError($"{name} 잘못된 감소 수량 {q}");
            return;
        }

        var key = new ItemPosition(x, y);
        if (inventoryMatrix.ContainsKey(key) && inventoryMatrix[key] != null)
        {
            // For example, 5 held minus 2 leaves 3 and the stack is rewritten; minus 5 or more
            // gives 0 or less and the item is removed.
            var quantityDiff = (sbyte)(inventoryMatrix[key].Quantity - q);
            if (quantityDiff <= 0)
            {
                ForceRemoveItem(x, y);
            }
            else
            {
                var item = inventoryMatrix[new(x, y)];
                inventoryMatrix[new(x, y)] = new(item.InstanceID, item.EntityID, item.XIdx, item.YIdx, quantityDiff, item.Charm, item.StoneTablet);
            }
        }
        else
        {
            Debug.LogError($"{name} 인벤토리 위치 {x}, {y}에 아이템이 없음");
        }
    }

    /// <summary>
    /// Unlike the other entry points, no Permission is opened here because LocalSwap opens its own.
    /// </summary>
    public void Swap(sbyte xLeft, sbyte yLeft, sbyte xRight, sbyte yRight)
    {
        if (isServer)
        {
            LocalSwap(xLeft, yLeft, xRight, yRight);
        }
        else
        {
            CmdSwap(xLeft, yLeft, xRight, yRight);
        }
    }

    [Server]
    public void LocalSwap(sbyte xLeft, sbyte yLeft, sbyte xRight, sbyte yRight)
    {
        // The permission scope covers the whole method, so every write below happens with
        // writePermission set.
        using var p = new Permission(this);
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        var inventoryLeftKey = new ItemPosition(xLeft, yLeft);
        var inventoryRightKey = new ItemPosition(xRight, yRight);

        var getLeft = inventoryMatrix.GetValueOrDefault(inventoryLeftKey);
        var getRight = inventoryMatrix.GetValueOrDefault(inventoryRightKey);

        // Any y of 100 or more is potion storage. A non-potion can't move there in either
        // direction, and nothing is changed when either check fails.
        if (getLeft != null && getLeft.Entity.type != EItemType.Potion && yRight >= 100)
        {
            Debug.LogError("포션 스토리지에 담을 수 없는 아이템임");
            return;
        }
        if (getRight != null && getRight.Entity.type != EItemType.Potion && yLeft >= 100)
        {
            Debug.LogError("포션 스토리지에 담을 수 없는 아이템임");
            return;
        }

        // Each side is rebuilt with its new coordinates, not copied as is. An empty side deletes
        // the key, so swapping with an empty cell moves the item.
        if (getRight != null)
            inventoryMatrix[inventoryLeftKey] = new(getRight.InstanceID, getRight.EntityID, xLeft, yLeft, getRight.Quantity, getRight.Charm, getRight.StoneTablet);
        else
            inventoryMatrix.Remove(inventoryLeftKey);
        if (getLeft != null)
            inventoryMatrix[inventoryRightKey] = new(getLeft.InstanceID, getLeft.EntityID, xRight, yRight, getLeft.Quantity, getLeft.Charm, getLeft.StoneTablet);
        else
            inventoryMatrix.Remove(inventoryRightKey);


        // Charms swap with their slots and get their synced indices updated, so a charm's xIdx and
        // yIdx stay equal to its key.
        var getCharmLeft = charms.GetValueOrDefault(inventoryLeftKey);
        var getCharmRight = charms.GetValueOrDefault(inventoryRightKey);

        if (getCharmRight != null)
        {
            charms[inventoryLeftKey] = getCharmRight;
            getCharmRight.NetworkxIdx = xLeft;
            getCharmRight.NetworkyIdx = yLeft;
        }
        else
            charms.Remove(inventoryLeftKey);
        if (getCharmLeft != null)
        {
            charms[inventoryRightKey] = getCharmLeft;
            getCharmLeft.NetworkxIdx = xRight;
            getCharmLeft.NetworkyIdx = yRight;
        }
        else
            charms.Remove(inventoryRightKey);

        // Stone tablets follow the same rule as charms.
        var getStoneLeft = stoneTablets.GetValueOrDefault(inventoryLeftKey);
        var getStoneRight = stoneTablets.GetValueOrDefault(inventoryRightKey);

        if (getStoneRight != null)
        {
            stoneTablets[inventoryLeftKey] = getStoneRight;
            getStoneRight.NetworkxIdx = xLeft;
            getStoneRight.NetworkyIdx = yLeft;
        }
        else
            stoneTablets.Remove(inventoryLeftKey);
        if (getStoneLeft != null)
        {
            stoneTablets[inventoryRightKey] = getStoneLeft;
            getStoneLeft.NetworkxIdx = xRight;
            getStoneLeft.NetworkyIdx = yRight;
        }
        else
            stoneTablets.Remove(inventoryRightKey);
    }

    /// <summary>
    /// Server listeners are raised before the RPC sends the item to clients.
    /// </summary>
    [Server]
    void NotifyAddItem(NewItemOwnInstance item)
    {
        OnItemAddedForServer?.Invoke(item);
        RpcNotifyAddItem(item);
    }

    [Server]
    void NotifyRemoveItem(ItemPosition pos)
    {
        OnItemRemovedForServer?.Invoke(pos);
        RpcNotifyRemoveItem(pos);
    }

    /// <summary>
    /// Keyed by the charm's ItemEntity; returns false if another charm of that entity is already
    /// registered.
    /// </summary>
    public bool RegisterUniqueEffect(Charm_Basic charmInstance)
    {
        if (currentAppliedUniqueEffects.ContainsKey(charmInstance.Item.Entity))
            return false;

        currentAppliedUniqueEffects[charmInstance.Item.Entity] = charmInstance;
        return true;
    }

    public void RemoveUniqueEffect(Charm_Basic charmInstance)
    {
        currentAppliedUniqueEffects.Remove(charmInstance.Item.Entity);
    }

    public bool TryGetUniqueEffect(ItemEntity query, out Charm_Basic charmInstance)
    {
        if (currentAppliedUniqueEffects.ContainsKey(query))
        {
            charmInstance = currentAppliedUniqueEffects[query];
            return true;
        }
        charmInstance = null;
        return false;
    }

    /// <summary>
    /// Grants write permission once, on the server only. It then strips the derived contributions
    /// from the matrices and removes engraving, tablet and set effects, leaving base values to work
    /// from.
    /// </summary>
    private void GetPermission()
    {
        if (!isServer)
        {
            Debug.LogError("서버에서만 권한 획득 가능");
            return;
        }

        if (writePermission)
        {
            Debug.LogError("이미 권한이 있음");
            return;
        }

        writePermission = true;

        // 권한 획득 Hook Start (값만 정상화)
        foreach (var mul in multipliedLevel)
        {
            // Undoes a level multiplication. For example, a level of 6 stored with multiplier 3
            // goes back to 2. A zero multiplier is skipped and logged.
            if (levelMatrix.TryGetValue(mul.Key, out var calced))
            {
                if (mul.Value != 0)
                    levelMatrix[mul.Key] = calced / mul.Value;
                else
                    Debug.LogError($"Multiplied Level Is Zero {mul.Key}");
            }
            else
            {
                Debug.LogError($"Multiply Level Not Found {mul.Key}");
            }
        }
        // Cleared so the same multiplier is not divided out twice.
        multipliedLevel.Clear();

        foreach (var eng in engravings)
        {
            eng.RemoveEffect();
        }
        foreach (var eng in stoneTablets.Values)
        {
            eng.RemoveEffect();
        }

        // Each charm's enchant bonus is subtracted from its tile's level, and its max level is
        // reset to -1.
        foreach (var charm in charms.Values)
        {
            var tile = new ItemPosition(charm.xIdx, charm.yIdx);
            string stat = DungeonManager.Instance.GetGlobalItemStatValue(charm.Item.InstanceID, "Enchant");
            if (levelMatrix.ContainsKey(tile) && int.TryParse(stat, out var enchant))
                levelMatrix[tile] -= enchant;
            maxLevelMatrix[tile] = -1;
        }

        foreach (var fix in fixedEngravingsOnServer)
        {
            // Fixed Engraving
            foreach (var pair in fix.fixedLevel)
            {
                // Fixed engraving amounts are subtracted from each matrix; positions with no
                // matrix entry are only logged.
                if (levelMatrix.TryGetValue(pair.Key, out int cur))
                    levelMatrix[pair.Key] = cur - pair.Value;
                else
                    Debug.LogError($"Fixed Engraving Level Not Found {pair.Key}");
            }

            // Fixed Ignore Criteria
            foreach (var pair in fix.fixedIgnoreCriteria)
            {
                if (ignoreCriteriaMatrix.TryGetValue(pair.Key, out int cur))
                    ignoreCriteriaMatrix[pair.Key] = cur - pair.Value;
                else
                    Debug.LogError($"Fixed Engraving Ignore Criteria Not Found {pair.Key}");
            }

            // Fixed Disable
            foreach (var pair in fix.fixedDisable)
            {
                if (disableMatrix.TryGetValue(pair.Key, out int cur))
                    disableMatrix[pair.Key] = cur - pair.Value;
                else
                    Debug.LogError($"Fixed Engraving Disable Not Found {pair.Key}");
            }

            // Fixed Multiply Level
            foreach (var pair in fix.fixedMultiplyLevel)
            {
                if (multiplyLevelMatrix.TryGetValue(pair.Key, out int cur))
                    multiplyLevelMatrix[pair.Key] = cur - pair.Value;
                else
                    Debug.LogError($"Fixed Engraving Multiply Level Not Found {pair.Key}");
            }
        }
        // 권한 획득 Hook End

        DisableCurrentSetEffect();
    }
}
