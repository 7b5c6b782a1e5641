/*
 * Server-side inventory logic for sub-bag slots, potion storage counts, stone tablet mixing, item
 * identification, sync-variable hooks and an automatic layout search that raises charm levels.
 * Several public entry points check isServer and either run the server method directly or send a
 * Mirror Command that runs the same method on the server. Tablet mixing looks each tablet up in
 * the grid, engravings or sub-bag and requires the rotated condition queries to agree. It stores
 * the combined queries in DungeonManager under a fresh instance ID, removes both sources and adds
 * one custom tablet. Auto-arrange snapshots the grid slots, applies candidate rotations and swaps
 * to the live inventory, scores each one by charm levels and keeps the best until no candidate
 * gains more than a small margin.
 */
using FMOD.Studio;
using FMODUnity;
using Mirror;
using Newtonsoft.Json;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static Charm_Basic;
using static PotionSlot;
using static StoneTablet;

public partial class GridInventory : NetworkBehaviour
{
    /// <summary>
    /// Adds the item to the given sub-bag slot first; the reward event and the notification fire
    /// only after that add succeeds, so a full sub-bag raises neither. The notification passes the
    /// sub-bag index as x with a fixed -2 as y.
    /// </summary>
    [Server]
    bool AddItemToSubBagWithNotify(int instanceID, int entityID, sbyte quantity, sbyte subBagX, bool notification, bool isReward)
    {
        if (!LocalAddItemToSubBag(new ItemMetadata(instanceID, entityID, quantity), subBagX))
        {
            // 서브백 슬롯 부족 시 메시지 없이 실패
            return false;
        }

        // The reward event fires before the notification, and each one gets its own new
        // ItemMetadata built from the same arguments.
        if (isReward)
        {
            OnItemRewardAcquiredServerside?.Invoke(new ItemMetadata(instanceID, entityID, quantity));
        }

        if (notification)
        {
            NotifyAddItem(new NewItemOwnInstance(instanceID, entityID, subBagX, -2, quantity, null, null));
        }
        return true;
    }
    /// <summary>
    /// Runs inside a Permission scope and returns false only when the slot is empty. If the stored
    /// quantity is larger, it is reduced; otherwise the slot is removed. For example, a stored 5
    /// reduced by 2 leaves 3, while a reduction of 5 or 7 removes the slot.
    /// </summary>
    [Server]
    public bool ServerDecreaseSubBagItemQuantity(sbyte subBagX, sbyte quantity)
    {
        using (new Permission(this))
        {
            if (!subBagMatrix.TryGetValue(subBagX, out ItemMetadata item))
            {
                return false;
            }

            if (item.quantity > quantity)
            {
                subBagMatrix[subBagX] = new ItemMetadata(item.instanceID, item.entityID, (sbyte)(item.quantity - quantity));
            }
            else
            {
                subBagMatrix.Remove(subBagX);
            }
            return true;
        }
    }
    /// <summary>
    /// On a client the request goes through the Command, so the server's true/false result does not
    /// reach the caller.
    /// </summary>
    public void DecreaseSubBagItemQuantity(sbyte subBagX, sbyte quantity)
    {
        if (isServer)
            ServerDecreaseSubBagItemQuantity(subBagX, quantity);
        else
            CmdDecreaseSubBagItemQuantity(subBagX, quantity);
    }

    [Command]
    void CmdDecreaseSubBagItemQuantity(sbyte subBagX, sbyte quantity)
    {
        ServerDecreaseSubBagItemQuantity(subBagX, quantity);
    }

    /// <summary>
    /// Both paths seed System.Random with the caller's seed, so a given seed always yields the same
    /// instance ID. Only the instance ID is replaced; entity and quantity come from the passed
    /// item.
    /// </summary>
    public void AddItemToSubBagWithGenerateInstanceID(int seed, ItemMetadata item, sbyte subBagX)
    {
        if (isServer)
        {
            var random = new System.Random(seed);
            ServerAddItemToSubBag(new ItemMetadata(ItemDatabase.GenerateInstanceID(random), item.entityID, item.quantity), subBagX);
        }
        else
        {
            CmdAddItemToSubBagWithGenerateInstanceID(seed, item, subBagX);
        }
    }

    [Command]
    void CmdAddItemToSubBagWithGenerateInstanceID(int seed, ItemMetadata item, sbyte subBagX)
    {
        var random = new System.Random(seed);
        int generatedInstanceID = ItemDatabase.GenerateInstanceID(random);
        ServerAddItemToSubBag(new ItemMetadata(generatedInstanceID, item.entityID, item.quantity), subBagX);
    }

    /// <summary>
    /// Sets the pending value and the networked count to the same number. ServerAddPotionStorage
    /// changes only pendingPotionStorage and leaves NetworknumberOfPotionStorage as it is.
    /// </summary>
    [Server]
    public void ServerSetDefaultPotionStorage(int value)
    {
        pendingPotionStorage = value;
        NetworknumberOfPotionStorage = value;
    }

    [Server]
    public void ServerAddPotionStorage(sbyte x)
    {
        pendingPotionStorage += x;
    }

    /// <summary>
    /// A client request always adds exactly one pending slot.
    /// </summary>
    [Command]
    public void CmdAddPotionStorage()
    {
        ServerAddPotionStorage(1);
    }

    /// <summary>
    /// Returns an empty string when there is no avatar or the avatar has no PlayerSpawner. Tablet
    /// mix usage checks are keyed by this value.
    /// </summary>
    private string GetTabletUserGuid()
    {
        if (UnitAvatar && UnitAvatar.TryGetComponent(out PlayerSpawner spawner))
            return spawner.playerGuid;
        return "";
    }

    /// <summary>
    /// Looks in the grid inventory first, then in engravings, then in the sub-bag. Callers use the
    /// out values to decide where to remove the tablet from. subBagX stays -1 unless the sub-bag
    /// search hits. Custom (already mixed) tablets return null from the grid and sub-bag paths, so
    /// they cannot be mixed again. For a sub-bag item, the StoneTablet component comes from the
    /// entity's resource prefab, because sub-bag slots hold only metadata.
    /// </summary>
    private StoneTablet FindMixableTabletByInstanceID(int instanceID, out NewItemOwnInstance inventoryItem, out sbyte subBagX)
    {
        subBagX = -1;

        // 1. 일반 인벤토리 + 영구 각인 검색
        inventoryItem = FindItemByInstanceID(instanceID);
        if (inventoryItem != null && inventoryItem.StoneTablet != null)
        {
            if (inventoryItem.EntityID == CUSTOM_TABLET_ID) return null; // 결합된 아이템은 재결합 불가
            return inventoryItem.StoneTablet;
        }

        var engraving = FindEngravingByInstanceID(instanceID);
        if (engraving != null) return engraving;

        // 2. 서브백 검색
        if (TryGetSubBagItemByInstanceID(instanceID, out sbyte foundSubBagX, out ItemMetadata subBagMeta))
        {
            if (subBagMeta.entityID != CUSTOM_TABLET_ID)
            {
                ItemEntity subBagEntity = ItemDatabase.FindItemById(subBagMeta.entityID);
                if (subBagEntity && subBagEntity.type == EItemType.StoneTablet && subBagEntity.resourcePrefab &&
                    subBagEntity.resourcePrefab.TryGetComponent(out StoneTablet subBagTablet))
                {
                    subBagX = foundSubBagX;
                    return subBagTablet;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// A local precheck that mirrors the server's validation without changing anything. A conflict
    /// exists only when both rotated condition queries are non-empty and differ; if either one is
    /// empty, the mix is allowed.
    /// </summary>
    public bool CanMixTablet(int instanceID1, int rotation1, int instanceID2, int rotation2, TabletMix tabletMix, out string resultMessage, out string resultArg)
    {
        resultMessage = "";
        resultArg = "";

        if (tabletMix && tabletMix.LocalUsed)
        {
            Debug.LogError("TabletMix 사용 중복 (local)");
            return false;
        }

        var tablet1 = FindMixableTabletByInstanceID(instanceID1, out _, out _);
        var tablet2 = FindMixableTabletByInstanceID(instanceID2, out _, out _);

        if (tablet1 == null || tablet2 == null)
        {
            resultMessage = "TABLET_MIX_FAILED";
            resultArg = "NOT_TABLET";
            return false;
        }

        // The condition query is taken per instance and then rotated by the requested rotation.
        // The same two tablets can therefore match at one rotation and fail at another.
        string baseQuery1 = tablet1.GetConditionQuery(instanceID1);
        string baseQuery2 = tablet2.GetConditionQuery(instanceID2);
        string query1 = tablet1.GetRotatedQuery(baseQuery1, rotation1);
        string query2 = tablet2.GetRotatedQuery(baseQuery2, rotation2);

        if (!string.IsNullOrEmpty(query1) && !string.IsNullOrEmpty(query2))
        {
            if (query1 != query2)
            {
                resultMessage = "TABLET_MIX_FAILED";
                resultArg = "DIFFERENT_CONDITION_QUERY";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The server path runs the mix inside a Permission scope; a client sends the Command instead.
    /// </summary>
    public void MixTablet(int instanceID1, int rotation1, int instanceID2, int rotation2, string overrideName, TabletMix tabletMix)
    {
        if (isServer)
        {
            using (new Permission(this))
            {
                ServerMixTablet(instanceID1, rotation1, instanceID2, rotation2, overrideName, tabletMix);
            }
        }
        else
        {
            CmdMixTablet(instanceID1, rotation1, instanceID2, rotation2, overrideName, tabletMix);
        }
    }

    /// <summary>
    /// Each guard runs before any mutation: the mix's per-user use, write permission, distinct IDs,
    /// tablet lookup and condition agreement. Any guard that fails leaves the inventory untouched.
    /// </summary>
    public void ServerMixTablet(int instanceID1, int rotation1, int instanceID2, int rotation2, string overrideName, TabletMix tabletMix)
    {
        if (tabletMix && tabletMix.IsUsedByGuid(GetTabletUserGuid()))
        {
            Debug.LogError($"TabletMix 사용 중복 : guid={GetTabletUserGuid()}");
            return;
        }

        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        if (instanceID1 == instanceID2)
        {
            Debug.LogError($"ServerMixTablet 실패: 동일 instanceID 중복 지정 ({instanceID1})");
            return;
        }

        var tablet1 = FindMixableTabletByInstanceID(instanceID1, out NewItemOwnInstance inv1, out sbyte sub1);
        var tablet2 = FindMixableTabletByInstanceID(instanceID2, out NewItemOwnInstance inv2, out sbyte sub2);

        if (tablet1 == null || tablet2 == null)
        {
            ServerBroadcastInventoryMessage("TABLET_MIX_FAILED", "NOT_TABLET");
            Debug.LogError($"ServerMixTablet 실패: 두 아이템 중 하나 이상이 유효하지 않음 (instanceID1: {instanceID1}, instanceID2: {instanceID2})");
            return;
        }

        // Two separate queries are handled. The condition query must agree and is kept once, while
        // the effect query from GetQuery is rotated and concatenated.
        string baseQuery1 = tablet1.GetConditionQuery(instanceID1);
        string baseQuery2 = tablet2.GetConditionQuery(instanceID2);
        string query1 = tablet1.GetRotatedQuery(baseQuery1, rotation1);
        string query2 = tablet2.GetRotatedQuery(baseQuery2, rotation2);

        // 기미 조건과 효과 쿼리를 분리하여 처리
        string originalBaseQuery1 = tablet1.GetQuery(instanceID1); // 원래 쿼리 (기미 조건 제외)
        string originalBaseQuery2 = tablet2.GetQuery(instanceID2);
        string originalQuery1 = tablet1.GetRotatedQuery(originalBaseQuery1, rotation1);
        string originalQuery2 = tablet2.GetRotatedQuery(originalBaseQuery2, rotation2);

        // The result is rotatable only if both source tablets are rotatable.
        bool isRotatable = DungeonManager.IsTabletRotatable(instanceID1, tablet1.isRotatable) && DungeonManager.IsTabletRotatable(instanceID2, tablet2.isRotatable);
        string combinedConditionQuery = "";
        string combinedQuery = "";

        // 기미 조건 쿼리 결합 (회전된 버전)
        if (!string.IsNullOrEmpty(query1) && !string.IsNullOrEmpty(query2))
        {
            // Equal non-empty conditions are kept once, and unequal ones abort before anything is
            // written. If only one side has a condition, that one is used. If neither does, the
            // value stays empty and no condition is stored.
            combinedConditionQuery = query1 == query2 ? query1 : null;
            if (combinedConditionQuery == null)
            {
                ServerBroadcastInventoryMessage("TABLET_MIX_FAILED", "DIFFERENT_CONDITION_QUERY");
                return;
            }
        }
        else if (!string.IsNullOrEmpty(query1))
        {
            combinedConditionQuery = query1;
        }
        else if (!string.IsNullOrEmpty(query2))
        {
            combinedConditionQuery = query2;
        }

        // 실제 효과 쿼리 결합 (회전된 버전)
        if (!string.IsNullOrEmpty(originalQuery1) && !string.IsNullOrEmpty(originalQuery2))
        {
            // For example, effect queries "A" and "B" combine into "A\nB"; if one side is empty,
            // the other is used alone.
            combinedQuery = originalQuery1 + "\n" + originalQuery2;
        }
        else if (!string.IsNullOrEmpty(originalQuery1))
        {
            combinedQuery = originalQuery1;
        }
        else if (!string.IsNullOrEmpty(originalQuery2))
        {
            combinedQuery = originalQuery2;
        }

        // The new ID comes from an unseeded Random. Both queries are stored under this ID before
        // the custom tablet item is created with it.
        int customInstanceID = DungeonManager.Instance.GenerateInstanceID(new System.Random());

        // 기미 조건 쿼리 저장
        if (!string.IsNullOrEmpty(combinedConditionQuery))
        {
            DungeonManager.Instance.customTabletConditionQuery[customInstanceID] = combinedConditionQuery;
        }

        // 실제 효과 쿼리 저장
        if (!string.IsNullOrEmpty(combinedQuery))
        {
            DungeonManager.Instance.customTabletQuery[customInstanceID] = combinedQuery;
        }

        // 기존 아이템 삭제
        if (inv1 != null) ForceRemoveItem(inv1.XIdx, inv1.YIdx);
        else if (sub1 >= 0) subBagMatrix.Remove(sub1);
        else if (tablet1 != null) RemoveEngravingOnServer(tablet1);

        // Each source is removed from the place it was found: a grid cell, then a sub-bag slot
        // (sub >= 0), and otherwise the engraving list.
        if (inv2 != null) ForceRemoveItem(inv2.XIdx, inv2.YIdx);
        else if (sub2 >= 0) subBagMatrix.Remove(sub2);
        else if (tablet2 != null) RemoveEngravingOnServer(tablet2);

        // 결합된 타블렛 생성 (CUSTOM_TABLET_ID = 2101)
        LocalAddItem(customInstanceID, CUSTOM_TABLET_ID, 1, 0);

        // 서버에서 직접 회전 가능 여부/이름 오버라이드
        if (DungeonManager.Instance)
        {
            // Rotatability and display name are stored per instance ID, so they apply only to this
            // new custom tablet.
            DungeonManager.Instance.OverrideTabletRotatable(customInstanceID, isRotatable);
            DungeonManager.Instance.OverrideItemName(customInstanceID, overrideName);
        }

        // TabletMix 소모
        if (tabletMix)
        {
            // Records the mix as used with the avatar's connection (null when there is no avatar)
            // and the user guid. The guid is checked by IsUsedByGuid at the start of this method.
            tabletMix.ServerMarkUsed(UnitAvatar ? UnitAvatar.connectionToClient : null, GetTabletUserGuid());
        }

        // 성공 메시지 전송
        ServerBroadcastInventoryMessage("TABLET_MIX_SUCCESS", "");
    }

    /// <summary>
    /// A lighter check that searches only the grid and engravings, not the sub-bag. It compares
    /// conditions at rotation 0 and gives no messages. A grid item whose StoneTablet is null falls
    /// through to the engraving search, while a custom tablet in the grid makes the check fail.
    /// </summary>
    public bool CanMixTablet(int instanceID1, int instanceID2)
    {
        // 일반 인벤토리 + 영구 각인 검색
        StoneTablet tablet1 = null;
        StoneTablet tablet2 = null;

        NewItemOwnInstance item1 = FindItemByInstanceID(instanceID1);
        if (item1 != null && item1.StoneTablet != null)
        {
            if (item1.EntityID != CUSTOM_TABLET_ID) tablet1 = item1.StoneTablet;
        }
        else
        {
            tablet1 = FindEngravingByInstanceID(instanceID1);
        }

        NewItemOwnInstance item2 = FindItemByInstanceID(instanceID2);
        if (item2 != null && item2.StoneTablet != null)
        {
            if (item2.EntityID != CUSTOM_TABLET_ID) tablet2 = item2.StoneTablet;
        }
        else
        {
            tablet2 = FindEngravingByInstanceID(instanceID2);
        }

        // 하나라도 조합 가능한 타블렛이 아니면 조합 불가능
        if (tablet1 == null || tablet2 == null)
        {
            return false;
        }

        string baseQuery1 = tablet1.GetConditionQuery(instanceID1);
        string baseQuery2 = tablet2.GetConditionQuery(instanceID2);
        string query1 = tablet1.GetRotatedQuery(baseQuery1, 0);
        string query2 = tablet2.GetRotatedQuery(baseQuery2, 0);

        if (!string.IsNullOrEmpty(query1) && !string.IsNullOrEmpty(query2))
        {
            if (query1 != query2)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// An empty slot is needed only when the stack holds more than one item. For a stack of 3, the
    /// stack drops to 2 in place and the identified copy goes into the empty slot with a new
    /// instance ID. A single item is replaced in its own cell and keeps its instance ID. The
    /// decrease runs before SetItem, and the event reports the original cell together with the item
    /// now at the target cell.
    /// </summary>
    public EItemIdentificationResult Identify(NewItemOwnInstance identifiable, ItemEntity result)
    {
        ItemPosition emptySlot = default;
        if (identifiable.Quantity > 1 && !HasEmptySlot(out emptySlot)) return EItemIdentificationResult.InventoryFull;

        int cost = ItemDatabase.GetIdentifyCost(identifiable.Entity);
        // One taken from a stack gets its own instance ID, as the rest of the stack keeps the old one.
        int resultInstanceID = identifiable.Quantity > 1 ? ItemDatabase.GenerateInstanceID(new System.Random()) : identifiable.InstanceID;

        sbyte decreaseItemXIdx = identifiable.XIdx;
        sbyte decreaseItemYIdx = identifiable.YIdx;

        sbyte x, y;
        if (identifiable.Quantity == 1)
        {
            x = identifiable.XIdx;
            y = identifiable.YIdx;
        }
        else
        {
            x = emptySlot.x;
            y = emptySlot.y;
        }

        DecreaseItemQuantity(decreaseItemXIdx, decreaseItemYIdx, 1);
        SetItem(resultInstanceID, result, 1, x, y);

        OnItemIdentified?.Invoke(EItemIdentificationResult.Success, new Vector2Int(decreaseItemXIdx, decreaseItemYIdx), FindItem(x, y));

        return EItemIdentificationResult.Success;
    }
    /// <summary>
    /// Forwards only the new synced value to listeners; the old value is ignored.
    /// </summary>
    void HookPotionStorageCount(int oldValue, int newValue)
    {
        OnPotionStorageCountChanged?.Invoke(newValue);
    }
    /// <summary>
    /// Forwards only the new synced value to listeners; the old value is ignored.
    /// </summary>
    void HookSubBagStorageCount(int oldValue, int newValue)
    {
        OnSubBagStorageCountChanged?.Invoke(newValue);
    }
    /// <summary>
    /// Acts only on the server and only when the count crosses zero. On activation, every charm
    /// whose entity ID has already been seen in enumeration order is queued. Three copies of one
    /// charm leave the first in place and queue two. Queued items are removed and then re-added
    /// after the loop, because inventoryMatrix cannot change while it is being enumerated. On
    /// deactivation, each recorded conversion is disenchanted and its original item is re-added,
    /// and then the record list is cleared.
    /// </summary>
    void HookUniquePairCount(int oldValue, int newValue)
    {
        if (isServer)
        {
            if (oldValue <= 0 && newValue > 0)
            {
                Debug.Log($"유니크 페어 활성화. 인벤토리 순회하여 중복 아티팩트 모두 합침");
                Dictionary<int, int> checkUnique = new Dictionary<int, int>();

                List<ItemPosition> toBeRemoved = new List<ItemPosition>();
                List<ItemMetadata> toBeSpawned = new List<ItemMetadata>();

                using (new Permission(this))
                {
                    foreach (var pair in inventoryMatrix)
                    {
                        if (pair.Value != null && ItemDatabase.FindItemById(pair.Value.EntityID).type == EItemType.Charm)
                        {
                            if (checkUnique.ContainsKey(pair.Value.EntityID))
                            {
                                // 유니크 페어임이 확인됨.
                                toBeRemoved.Add(pair.Key);
                                toBeSpawned.Add(new ItemMetadata(pair.Value.InstanceID, pair.Value.EntityID, 1));
                            }
                            else
                            {
                                checkUnique.Add(pair.Value.EntityID, 1);
                            }
                        }
                    }
                    foreach (var pair in toBeRemoved)
                    {
                        ForceRemoveItem(pair.x, pair.y);
                    }
                    foreach (var item in toBeSpawned)
                    {
                        LocalAddItem(item.instanceID, item.entityID, 1, 0, false);
                    }
                }
            }
            else if (oldValue > 0 && newValue <= 0)
            {
                Debug.Log($"유니크 페어 비활성화. 인챈트 된 아이템 복구");

                using (new Permission(this))
                {
                    foreach (var data in uniquePairArtifactConvertDataServerside)
                    {
                        DungeonManager.Instance.DisenchantOnServer(data.enchantedInstanceID);
                        LocalAddItem(data.instanceID, data.entityID, 1, 0, false);
                    }
                    uniquePairArtifactConvertDataServerside.Clear();
                }
            }
        }
    }
    /// <summary>
    /// On the server, when the count drops to zero or below, both regular and fixed engravings are
    /// collected and returned to the inventory as single items. Regular engravings are also removed
    /// through RemoveEngravingOnServer. The event at the end fires on every instance for any
    /// change, not only for this transition.
    /// </summary>
    void HookTabletEngravingCount(int oldValue, int newValue)
    {
        if (isServer)
        {
            if (oldValue > 0 && newValue <= 0)
            {
                Debug.Log($"타블렛 각인 비활성화. 인챈트 된 아이템 복구");

                using (new Permission(this))
                {
                    List<ItemMetadata> toBeSpawned = new List<ItemMetadata>();

                    // 기본 각인 타블렛
                    foreach (var tablet in engravings)
                    {
                        toBeSpawned.Add(new ItemMetadata(tablet.instanceID, tablet.entityID, 1));
                        RemoveEngravingOnServer(tablet);
                    }
                    foreach (var fixedEng in fixedEngravingsOnServer)
                    {
                        toBeSpawned.Add(new ItemMetadata(fixedEng.instanceID, fixedEng.entityID, 1));
                    }
                    fixedEngravingsOnServer.Clear();

                    // 인벤토리로 아이템 돌려주기
                    foreach (var item in toBeSpawned)
                    {
                        LocalAddItem(item.instanceID, item.entityID, 1, 0, false);
                    }

                    engravings.Clear();
                }
            }
        }
        OnTabletEngravingCountChangedClientside?.Invoke(newValue);
    }

    /// <summary>
    /// Passes the tablet and rotation to the RPC unchanged.
    /// </summary>
    public void SendMessageTabletRotated(StoneTablet tablet, int rotation)
    {
        RpcSendMessageTabletRotated(tablet, rotation);
    }
    // 인벤토리 자동 배치
    public void RequestAutoArrangeInventoryForBestCharmLevels(int maxIterations = 4, bool allowTabletRotation = true)
    {
        if (isServer)
            AutoArrangeInventoryForBestCharmLevels(maxIterations, allowTabletRotation);
        else
            CmdAutoArrangeInventoryForBestCharmLevels(maxIterations, allowTabletRotation);
    }

    [Command]
    void CmdAutoArrangeInventoryForBestCharmLevels(int maxIterations, bool allowTabletRotation)
    {
        AutoArrangeInventoryForBestCharmLevels(maxIterations, allowTabletRotation);
    }

    /// <summary>
    /// A greedy local search. Each iteration tries single moves from the current state: every other
    /// rotation of each rotatable tablet (up to 3 per tablet) and every swap of two non-equivalent
    /// slots (45 pairs for 10 slots). Each candidate is applied to the live inventory and scored.
    /// Returns false without changes when there is at most one slot or no charm. The inventory
    /// always ends in the kept state.
    /// </summary>
    [Server]
    public bool AutoArrangeInventoryForBestCharmLevels(int maxIterations = 4, bool allowTabletRotation = true)
    {
        if (!isServer)
        {
            Debug.LogError("서버에서만 자동 배치를 수행할 수 있음");
            return false;
        }
        if (CurrentInventoryStorage <= 1 || charms.Count == 0)
            return false;

        AutoArrangeState state = CaptureAutoArrangeState();
        float bestScore = EvaluateCurrentAutoArrangeScore();
        bool improvedAny = false;

        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            // Candidates only need to beat the score the iteration started with; the best one is
            // remembered as a separate clone.
            AutoArrangeState bestState = state.Clone();
            float bestIterationScore = bestScore;

            if (allowTabletRotation)
            {
                for (int slotIndex = 0; slotIndex < state.slots.Count; slotIndex++)
                {
                    AutoArrangeSlotState slot = state.slots[slotIndex];
                    if (!slot.hasItem || slot.tablet == null || !DungeonManager.IsTabletRotatable(slot.tablet.instanceID, slot.tablet.isRotatable))
                        continue;

                    // Rotations run from 0 to 3, and the current rotation is skipped, leaving up
                    // to three alternatives.
                    for (int rotation = 0; rotation < 4; rotation++)
                    {
                        if (rotation == slot.rotation)
                            continue;

                        AutoArrangeState rotatedState = state.Clone();
                        rotatedState.slots[slotIndex].rotation = rotation;
                        float rotatedScore = ApplyAutoArrangeStateAndEvaluate(rotatedState);
                        if (rotatedScore > bestIterationScore)
                        {
                            bestState = rotatedState;
                            bestIterationScore = rotatedScore;
                        }
                    }
                }
            }

            for (int leftIndex = 0; leftIndex < state.slots.Count; leftIndex++)
            {
                for (int rightIndex = leftIndex + 1; rightIndex < state.slots.Count; rightIndex++)
                {
                    // Swapping two equivalent slots, such as two empty ones, would give an
                    // identical layout, so that swap is skipped.
                    if (AreAutoArrangeSlotsEquivalent(state.slots[leftIndex], state.slots[rightIndex]))
                        continue;

                    AutoArrangeState swappedState = state.Clone();
                    (swappedState.slots[leftIndex], swappedState.slots[rightIndex]) = (swappedState.slots[rightIndex], swappedState.slots[leftIndex]);
                    float swappedScore = ApplyAutoArrangeStateAndEvaluate(swappedState);
                    if (swappedScore > bestIterationScore)
                    {
                        bestState = swappedState;
                        bestIterationScore = swappedScore;
                    }
                }
            }

            // Every score term is a whole number, so any real gain is at least 1, well above this
            // margin. Ties therefore end the search instead of making it cycle.
            const float epsilon = 0.01f;
            if (bestIterationScore <= bestScore + epsilon)
            {
                // 더 이상 개선되지 않으면 원본 상태로 복구 후 종료
                ApplyAutoArrangeStateAndEvaluate(state);
                // Candidate applies left the inventory in the last tried layout, and the line
                // above restores the kept state before leaving.
                break;
            }

            // The best candidate is re-applied so the live inventory and bestScore match the new
            // current state.
            state = bestState.Clone();
            bestScore = ApplyAutoArrangeStateAndEvaluate(state);
            improvedAny = true;
        }

        if (!improvedAny)
        {
            // Reached when maxIterations is 0 or less; it re-applies the captured state.
            ApplyAutoArrangeStateAndEvaluate(state);
        }

        return improvedAny;
    }
    /// <summary>
    /// Skips destroyed or null charms. Capped level is clamped to the range 0..maxLevel and counts
    /// only for charms whose effect is enabled. overflowPenalty is added, so levels above the
    /// maximum raise the score slightly. Example: charm A shows 3 with max 2 and is enabled; charm
    /// B shows -1 and is disabled. Capped total is 2, effective count is 1, displayed total is 2,
    /// overflow is 1, missing count is 1 and negative total is 1. The score is 20000 + 1000 + 20 +
    /// 1 - 750 - 250 = 20021.
    /// </summary>
    [Server]
    public float EvaluateCurrentAutoArrangeScore()
    {
        int effectiveCharmCount = 0;
        int fullyMissingCharmCount = 0;
        int totalCappedLevel = 0;
        int totalDisplayedLevel = 0;
        int overflowPenalty = 0;
        int negativePenalty = 0;

        foreach (Charm_Basic charm in charms.Values)
        {
            if (!charm)
                continue;

            int displayedLevel = charm.DisplayedLevel;
            totalDisplayedLevel += displayedLevel;

            if (displayedLevel < 0)
                negativePenalty += -displayedLevel;

            int cappedLevel = Mathf.Clamp(displayedLevel, 0, charm.maxLevel);
            if (charm.IsEffectEnabled)
            {
                effectiveCharmCount++;
                totalCappedLevel += cappedLevel;
            }
            else
            {
                fullyMissingCharmCount++;
            }

            if (displayedLevel > charm.maxLevel)
                overflowPenalty += displayedLevel - charm.maxLevel;
        }

        // 1순위: 전체 캡 적용 레벨이 높은 쪽 선호
        // 2순위: 효과 발동 수가 많은 쪽 선호
        // 3순위: 실제 읽힌 총 레벨이 높은 쪽 선호
        // 효과 미발동 부적 수와 음수 레벨은 패널티
        return (totalCappedLevel * 10000f)
             + (effectiveCharmCount * 1000f)
             + (totalDisplayedLevel * 10f)
             + overflowPenalty
             - (fullyMissingCharmCount * 750f)
             - (negativePenalty * 250f);
    }
    
    /// <summary>
    /// Only the rearrangement runs inside the Permission scope; scoring reads the charms
    /// afterwards.
    /// </summary>
    [Server]
    float ApplyAutoArrangeStateAndEvaluate(AutoArrangeState state)
    {
        using (new Permission(this))
        {
            ApplyAutoArrangeState(state);
        }
        return EvaluateCurrentAutoArrangeScore();
    }

    /// <summary>
    /// Records one slot per index from 0 to CurrentInventoryStorage - 1 through IdxToPos, with a
    /// default entry for empty cells. Charm and tablet components are held by reference, and the
    /// tablet's rotation is copied into the slot so candidate states can vary it.
    /// </summary>
    [Server]
    AutoArrangeState CaptureAutoArrangeState()
    {
        AutoArrangeState state = new AutoArrangeState();

        for (int i = 0; i < CurrentInventoryStorage; i++)
        {
            ItemPosition pos = IdxToPos(i);
            NewItemOwnInstance item = inventoryMatrix.GetValueOrDefault(pos);

            if (item == null)
            {
                state.slots.Add(new AutoArrangeSlotState());
                continue;
            }

            state.slots.Add(new AutoArrangeSlotState
            {
                hasItem = true,
                instanceID = item.InstanceID,
                entityID = item.EntityID,
                quantity = item.Quantity,
                charm = item.Charm,
                tablet = item.StoneTablet,
                rotation = item.StoneTablet ? item.StoneTablet.rotation : 0
            });
        }

        return state;
    }

    /// <summary>
    /// A slot count that differs from the storage size aborts before anything changes. Otherwise
    /// every cell is cleared from inventoryMatrix, charms and stoneTablets, and filled cells are
    /// rebuilt from the slots. Each charm and tablet gets its networked indices set to its new
    /// cell, and each tablet also gets its rotation from the slot.
    /// </summary>
    [Server]
    void ApplyAutoArrangeState(AutoArrangeState state)
    {
        if (state == null)
            return;

        if (state.slots.Count != CurrentInventoryStorage)
        {
            Debug.LogError("자동 배치 상태의 슬롯 수가 현재 인벤토리 크기와 다름");
            return;
        }

        for (int i = 0; i < CurrentInventoryStorage; i++)
        {
            ItemPosition pos = IdxToPos(i);
            inventoryMatrix.Remove(pos);
            charms.Remove(pos);
            stoneTablets.Remove(pos);
        }

        for (int i = 0; i < state.slots.Count; i++)
        {
            AutoArrangeSlotState slot = state.slots[i];
            if (!slot.hasItem)
                continue;

            ItemPosition pos = IdxToPos(i);
            inventoryMatrix[pos] = new NewItemOwnInstance(slot.instanceID, slot.entityID, pos.x, pos.y, slot.quantity, slot.charm, slot.tablet);

            if (slot.charm != null)
            {
                charms[pos] = slot.charm;
                slot.charm.NetworkxIdx = pos.x;
                slot.charm.NetworkyIdx = pos.y;
            }

            if (slot.tablet != null)
            {
                stoneTablets[pos] = slot.tablet;
                slot.tablet.NetworkxIdx = pos.x;
                slot.tablet.NetworkyIdx = pos.y;
                slot.tablet.Networkrotation = slot.rotation;
            }
        }
    }

    /// <summary>
    /// Two empty slots count as equal. Filled slots must match on every field, including rotation
    /// and the same charm and tablet components.
    /// </summary>
    static bool AreAutoArrangeSlotsEquivalent(AutoArrangeSlotState left, AutoArrangeSlotState right)
    {
        if (left.hasItem != right.hasItem)
            return false;
        if (!left.hasItem)
            return true;

        return left.instanceID == right.instanceID
            && left.entityID == right.entityID
            && left.quantity == right.quantity
            && left.rotation == right.rotation
            && left.charm == right.charm
            && left.tablet == right.tablet;
    }
}
