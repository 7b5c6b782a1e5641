/*
 * Rebuilds the per-cell charm effect state when the inventory's write permission is released, and
 * holds the server-side operations that add or remove starting items, engravings and fixed
 * engravings. ReleasePermission clears writePermission and, if charm effects are enabled, works in
 * a fixed order: it seeds levels from enchant values, runs the pre-refresh hooks in sorted order,
 * searches set effects, adds fixed engraving deltas into the level, ignore-criteria, disable and
 * multiply matrices, applies tablets and engravings, multiplies levels, then searches arrangement
 * bonuses. After that it refreshes every charm and raises the server event, then the client event
 * through an RPC. The arrangement-bonus search anchors each pattern on occupied storage cells and
 * commits bonus IDs to charms only when the whole pattern matches. Most removal and engraving
 * methods refuse to run unless writePermission is held; the index helpers map cells in row-major
 * order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;
using Random = System.Random;

public partial class GridInventory : NetworkBehaviour
{
    private void ReleasePermission()
    {
        // The flag is cleared before any recomputation, so a second call that finds no permission
        // returns at once.
        if (!writePermission) return;
        writePermission = false;

        if (enableCharmEffects)
        {
            //Basic Logic -> 레벨 초기화
            foreach (var charm in charms.Values)
            {
                ItemPosition pos = new ItemPosition(charm.xIdx, charm.yIdx);
                string enchantValue = DungeonManager.Instance.GetGlobalItemStatValue(charm.Item.InstanceID, "Enchant");
                // A cell with no entry starts at 0, and the parsed Enchant value is added on top
                // of any level already stored. For example, a stored 2 with Enchant "3" gives 5. A
                // non-numeric or null Enchant string fails int.TryParse and leaves the 2
                // unchanged.
                int enchantedLevel = 0;
                if (levelMatrix.ContainsKey(pos))
                {
                    enchantedLevel = levelMatrix[pos];
                }
                if (int.TryParse(enchantValue, out var enchant))
                {
                    enchantedLevel += enchant;
                }

                levelMatrix[pos] = enchantedLevel;
                // The max level is overwritten from the charm each time rather than accumulated.
                maxLevelMatrix[pos] = charm.maxLevel;
            }

            //Reset CharmSetEffect
            #region OnPreEffectRefreshed
            //Charm Preset Logic, before refresh
            try
            {
                // Create a sorted list of charms for ordered processing
                using (ListPool<Charm_Basic>.Get(out var sortedCharms))
                {
                    sortedCharms.AddRange(charms.Values);
                    // Sorting with CompareByOrder makes the pre-refresh hooks run in a defined
                    // order instead of the dictionary's unspecified enumeration order.
                    sortedCharms.Sort(CompareByOrder);

                    foreach (var charm in sortedCharms)
                    {
                        charm.OnPreSetEffectRefreshed();
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. A throwing hook skips the hooks after it,
                // but the rest of the refresh still runs.
                Debug.LogError($"Error in OnPreSetEffectRefreshed: {e}");
            }
            #endregion

            //Apply CharmSetEffect
            #region Basic Logic
            // Charm_Set 탐색
            SearchSetEffectInInventory();

            // Each fixed engraving holds per-cell deltas that are added to whatever is already
            // stored, so several engravings on one cell stack. For example, level 4 plus a
            // fixedLevel of 2 gives 6, and a cell with no level yet gets 2.
            foreach (var fixedEngraving in fixedEngravingsOnServer)
            {
                foreach (var kvp in fixedEngraving.fixedLevel)
                {
                    if (levelMatrix.TryGetValue(kvp.Key, out var level))
                        levelMatrix[kvp.Key] = level + kvp.Value;
                    else
                        levelMatrix[kvp.Key] = kvp.Value;
                }

                foreach (var kvp in fixedEngraving.fixedIgnoreCriteria)
                {
                    if (ignoreCriteriaMatrix.TryGetValue(kvp.Key, out var criteria))
                        ignoreCriteriaMatrix[kvp.Key] = criteria + kvp.Value;
                    else
                        ignoreCriteriaMatrix[kvp.Key] = kvp.Value;
                }

                foreach (var kvp in fixedEngraving.fixedDisable)
                {
                    if (disableMatrix.TryGetValue(kvp.Key, out var disable))
                        disableMatrix[kvp.Key] = disable + kvp.Value;
                    else
                        disableMatrix[kvp.Key] = kvp.Value;
                }

                // Multipliers from fixed engravings are summed, not multiplied, so two engravings
                // each giving 2 leave a multiplier of 4.
                foreach (var kvp in fixedEngraving.fixedMultiplyLevel)
                {
                    if (multiplyLevelMatrix.TryGetValue(kvp.Key, out var multiplier))
                        multiplyLevelMatrix[kvp.Key] = multiplier + kvp.Value;
                    else
                        multiplyLevelMatrix[kvp.Key] = kvp.Value;
                }
            }

            //Engraving
            foreach (var stoneTablet in stoneTablets.Values)
            {
                // Tablets and engravings apply after the fixed engraving deltas and before the
                // multiply step, so anything they write into the level or multiply matrices is
                // included in the multiplication below.
                stoneTablet.ApplyEffect();
            }
            foreach (var engraving in engravings)
            {
                engraving.ApplyEffect();
            }
            #endregion

            //Multiply Level
            #region Multiply Effect
            foreach (var kvp in multiplyLevelMatrix)
            {
                // Only cells that already have a level are multiplied, and a zero multiplier is
                // skipped so it does not wipe the level. For example, level 3 with multiplier 4
                // becomes 12, and multipliedLevel records the 4.
                if (!levelMatrix.TryGetValue(kvp.Key, out var baseLevel)) continue;
                if (kvp.Value == 0) continue;
                multipliedLevel[kvp.Key] = kvp.Value;
                levelMatrix[kvp.Key] = baseLevel * kvp.Value;
            }
            #endregion

            #region Arrangement Bonus
            try
            {
                // A failure in the arrangement search is logged and does not stop the charm
                // refresh below.
                if (ArrangementBonusEnabled())
                {
                    SearchArrangementBonusInInventory();
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"Error in SearchArrangementBonusInInventory: {e}");
            }
            #endregion

            //Refresh all
            foreach (var charm in charms.Values)
            {
                // Every charm is refreshed before any OnCharmEffectRefreshed hook runs, so each
                // hook sees all charms already refreshed.
                charm.RefreshCharm();
            }
            foreach (var charm in charms.Values)
            {
                charm.OnCharmEffectRefreshed();
            }
        }

        //Item
        #region OnCharmEffectRefreshed
        OnCharmEffectRefreshedForServer?.Invoke();
        #endregion

        // The server event above and this RPC run even when charm effects are disabled. Clients
        // raise their own event when the RPC arrives.
        RpcReleasePermission();
    }

    #region ArrangementBonus
    private void SearchArrangementBonusInInventory()
    {
        // Bonus IDs are collected per charm across all patterns before any are applied. Charms
        // absent from this map get an empty set, which replaces bonuses from the previous refresh.
        var nextArrangementBonuses = new Dictionary<Charm_Basic, HashSet<string>>();
        foreach (var arrangementBonus in ItemDatabase.GetAllArrangementBonuses())
        {
            if (!IsValidArrangementBonus(arrangementBonus))
            {
                continue;
            }

            SearchArrangementBonusInInventory(arrangementBonus, nextArrangementBonuses);
        }

        foreach (var charm in charms.Values)
        {
            if (nextArrangementBonuses.TryGetValue(charm, out var activeBonusIDs))
            {
                charm.ApplyArrangementBonuses(activeBonusIDs);
                continue;
            }

            charm.ApplyArrangementBonuses(Array.Empty<string>());
        }
    }

    /// <summary>
    /// Rejects null or disabled patterns, empty patterns, entries without an item, and patterns
    /// with two entries on the same offset, which would require one cell to hold two items.
    /// </summary>
    private bool IsValidArrangementBonus(ArrangementBonusEntity arrangementBonus)
    {
        if (arrangementBonus == null || !arrangementBonus.isEnabled)
        {
            return false;
        }

        if (arrangementBonus.arrangements == null || arrangementBonus.arrangements.Length == 0)
        {
            return false;
        }

        var offsets = new HashSet<ItemPosition>();
        foreach (var arrangement in arrangementBonus.arrangements)
        {
            if (arrangement == null || arrangement.item == null)
            {
                return false;
            }

            if (!offsets.Add(arrangement.offset))
            {
                return false;
            }
        }

        return true;
    }

    private void SearchArrangementBonusInInventory(ArrangementBonusEntity arrangementBonus, Dictionary<Charm_Basic, HashSet<string>> nextArrangementBonuses)
    {
        // The first arrangement serves as the anchor. Any storage cell holding an item that
        // appears anywhere in the pattern is tried as that anchor's position. For example, an
        // anchor offset (1,0) and an item at (3,2) give origin (2,2). The match result is ignored
        // here because matches are recorded in nextArrangementBonuses as a side effect.
        var originArrangement = arrangementBonus.arrangements[0];
        var expectedItemCounts = BuildArrangementBonusExpectedItemCounts(arrangementBonus);

        foreach (var kvp in inventoryMatrix)
        {
            if (!IsArrangementBonusSearchPosition(kvp.Key))
            {
                continue;
            }

            if (kvp.Value == null || !expectedItemCounts.ContainsKey(kvp.Value.EntityID))
            {
                continue;
            }

            var origin = new ItemPosition(kvp.Key.x - originArrangement.offset.x, kvp.Key.y - originArrangement.offset.y);
            IsArrangementBonusMatched(arrangementBonus, origin, expectedItemCounts, nextArrangementBonuses);
        }
    }

    private Dictionary<int, int> BuildArrangementBonusExpectedItemCounts(ArrangementBonusEntity arrangementBonus)
    {
        var expectedItemCounts = new Dictionary<int, int>();
        foreach (var arrangement in arrangementBonus.arrangements)
        {
            var itemID = arrangement.item.id;
            // Counts how many cells of the pattern need each item id. Two entries of id 5 and one
            // of id 7 give {5:2, 7:1}.
            expectedItemCounts[itemID] = expectedItemCounts.GetValueOrDefault(itemID) + 1;
        }

        return expectedItemCounts;
    }

    /// <summary>
    /// Cells are checked against the remaining item counts, not against the item named at each
    /// offset. Items of the same pattern may therefore swap places and still match.
    /// </summary>
    private bool IsArrangementBonusMatched(ArrangementBonusEntity arrangementBonus, ItemPosition origin, Dictionary<int, int> expectedItemCounts, Dictionary<Charm_Basic, HashSet<string>> nextArrangementBonuses)
    {
        var remainingItemCounts = new Dictionary<int, int>(expectedItemCounts);
        // Bonus IDs are queued per item id in arrangement order. The n-th matching item of an id
        // found during the walk receives the n-th queued ID.
        var activeBonusIDsByItemID = new Dictionary<int, Queue<string>>();
        var matchedBonusesByOwner = new List<KeyValuePair<Charm_Basic, string>>();

        foreach (var arrangement in arrangementBonus.arrangements)
        {
            var itemID = arrangement.item.id;
            if (!activeBonusIDsByItemID.TryGetValue(itemID, out var activeBonusIDs))
            {
                activeBonusIDs = new Queue<string>();
                activeBonusIDsByItemID[itemID] = activeBonusIDs;
            }

            activeBonusIDs.Enqueue(arrangement.activeBonusID);
        }

        foreach (var arrangement in arrangementBonus.arrangements)
        {
            var pos = origin + arrangement.offset;
            // Any pattern cell that falls outside the grid or the unlocked storage fails the whole
            // candidate origin.
            if (!IsArrangementBonusSearchPosition(pos))
            {
                return false;
            }

            if (!inventoryMatrix.TryGetValue(pos, out var targetItem) || targetItem == null)
            {
                return false;
            }

            // An item not in the pattern, or one more copy of an item than the pattern needs,
            // fails the match, because the id's count entry is removed once it reaches zero.
            if (!remainingItemCounts.TryGetValue(targetItem.EntityID, out var remainingCount))
            {
                return false;
            }
            else
            {
                var activeBonusID = "";
                if (activeBonusIDsByItemID.TryGetValue(targetItem.EntityID, out var activeBonusIDs) && activeBonusIDs.Count > 0)
                {
                    activeBonusID = activeBonusIDs.Dequeue();
                }

                // An empty bonus ID or an item without a Charm still counts toward the match but
                // grants nothing.
                if (!string.IsNullOrEmpty(activeBonusID) && targetItem.Charm != null)
                {
                    matchedBonusesByOwner.Add(new KeyValuePair<Charm_Basic, string>(targetItem.Charm, activeBonusID));
                }

                if (remainingCount <= 1)
                {
                    remainingItemCounts.Remove(targetItem.EntityID);
                }
                else
                {
                    remainingItemCounts[targetItem.EntityID] = remainingCount - 1;
                }
            }
        }

        if (remainingItemCounts.Count != 0)
        {
            return false;
        }

        // Bonuses are written only after the full pattern matched, so a partial match adds
        // nothing. Using a HashSet means a pattern found again from another anchor cell does not
        // add the same ID twice.
        foreach (var kvp in matchedBonusesByOwner)
        {
            if (!nextArrangementBonuses.TryGetValue(kvp.Key, out var activeBonusIDs))
            {
                activeBonusIDs = new HashSet<string>();
                nextArrangementBonuses[kvp.Key] = activeBonusIDs;
            }

            activeBonusIDs.Add(kvp.Value);
        }

        return true;
    }

    private bool IsArrangementBonusSearchPosition(ItemPosition pos)
    {
        // The cell must lie inside the grid, and its row-major index must be below
        // CurrentInventoryStorage. For example, with Width 5, cell (2,1) has index 7 and needs a
        // storage of at least 8.
        if (pos.x < 0 || pos.x >= Width || pos.y < 0 || pos.y >= Height)
        {
            return false;
        }

        return PosToIdx(pos) < CurrentInventoryStorage;
    }
    #endregion

    //Server -> Client
    [ClientRpc]
    private void RpcReleasePermission()
    {
        //Permission
        #region OnCharmEffectRefreshed
        OnCharmEffectRefreshedForClient?.Invoke();
        #endregion
    }

    [Server]
    public int AddStartingItem(ItemMetadata item, int playerIdx)
    {
        // A fresh instance id is generated and the item is recorded in startingItems in every
        // case. It is only placed, bound to the player and restricted when AccessDeny_InDungeon is
        // false, and the id is returned either way.
        item.instanceID = ItemDatabase.GenerateInstanceID(new Random());
        startingItems.Add(item);
        if (BratavexNetworkAuthenticator.AccessDeny_InDungeon == false)
        {
            AddItem(item, 0, true, false);
            DungeonManager.Instance.BoundOnServer(item.instanceID, playerIdx);
            DungeonManager.Instance.OwnRestrictionOnServer(item.instanceID,
                ERestrictedOwnType.StartingItem);
            return item.instanceID;
        }

        return item.instanceID;
    }

    /// <summary>
    /// Removes every trace of the instance in turn: the placed item, the engraving, fixed
    /// engravings, the first temporary-inventory entry, the item instance, the first
    /// paired-artifact record (after disenchanting its partner), and the sub-bag entry.
    /// </summary>
    [Server]
    public void RemoveDimensionPocketItem(int instanceID)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        var item = FindItemByInstanceID(instanceID);
        if (item != null) ForceRemoveItem(item.XIdx, item.YIdx);
        var engraving = FindEngravingByInstanceID(instanceID);
        if (engraving != null) RemoveEngravingOnServer(engraving);
        // This call repeats the permission check, which passes here because the check above
        // already required it.
        RemoveFixedEngravingOnServer(instanceID);
        for (var i = temporaryInventory.Count - 1; i >= 0; i--)
        {
            if (temporaryInventory[i].instanceID == instanceID)
            {
                temporaryInventory.RemoveAt(i);
                break;
            }
        }

        Item.DestroyItemInstance(instanceID);
        //Restore
        for (int i = uniquePairArtifactConvertDataServerside.Count - 1; i >= 0; i--)
        {
            if (uniquePairArtifactConvertDataServerside[i].instanceID == instanceID)
            {
                DungeonManager.Instance.DisenchantOnServer(uniquePairArtifactConvertDataServerside[i]
                    .enchantedInstanceID);
                uniquePairArtifactConvertDataServerside.RemoveAt(i);
                break;
            }
        }

        //Remove Sub Bag Item
        if (TryGetSubBagItemByInstanceID(instanceID, out var sbyteVal, out var dataVal))
        {
            subBagMatrix.Remove(sbyteVal);
        }
    }

    /// <summary>
    /// Follows the same removal sequence as RemoveDimensionPocketItem and also drops the instance
    /// from startingItems.
    /// </summary>
    [Server]
    public void RemoveStartingItem(int instanceID)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        var item = FindItemByInstanceID(instanceID);
        if (item != null) ForceRemoveItem(item.XIdx, item.YIdx);
        var engraving = FindEngravingByInstanceID(instanceID);
        if (engraving != null) RemoveEngravingOnServer(engraving);
        RemoveFixedEngravingOnServer(instanceID);
        for (var i = temporaryInventory.Count - 1; i >= 0; i--)
        {
            if (temporaryInventory[i].instanceID == instanceID)
            {
                temporaryInventory.RemoveAt(i);
                break;
            }
        }

        Item.DestroyItemInstance(instanceID);
        //Restore
        for (int i = uniquePairArtifactConvertDataServerside.Count - 1; i >= 0; i--)
        {
            if (uniquePairArtifactConvertDataServerside[i].instanceID == instanceID)
            {
                DungeonManager.Instance.DisenchantOnServer(uniquePairArtifactConvertDataServerside[i]
                    .enchantedInstanceID);
                uniquePairArtifactConvertDataServerside.RemoveAt(i);
                break;
            }
        }

        //Remove Sub Bag Item
        if (TryGetSubBagItemByInstanceID(instanceID, out var sbyteVal, out var dataVal))
        {
            subBagMatrix.Remove(sbyteVal);
        }

        //Remove
        for (var i = startingItems.Count - 1; i >= 0; i--)
        {
            // This loop has no break, so every startingItems entry with this id is removed, unlike
            // the single-entry loops above.
            if (startingItems[i].instanceID == instanceID)
            {
                startingItems.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Re-adds each recorded starting item with its existing instance id and rebinds it to the
    /// player. This method does not check writePermission.
    /// </summary>
    [Server]
    public void RestockStartingItem(int playerIdx)
    {
        foreach (var item in startingItems)
        {
            AddItem(item, 0, false, false);
            DungeonManager.Instance.BoundOnServer(item.instanceID, playerIdx);
            DungeonManager.Instance.OwnRestrictionOnServer(item.instanceID,
                ERestrictedOwnType.StartingItem);
        }
    }

    #region Essential Methods

    public void DoClickAction(ItemPosition pos)
    {
        // On the server the click runs directly. A client forwards it as a command instead.
        if (isServer)
        {
            LocalDoClickAction(pos);
            return;
        }

        CmdDoClickAction(pos);
    }

    [Server]
    private void LocalDoClickAction(ItemPosition pos)
    {
        var item = FindItem(pos);
        if (item == null) return;

        // The Permission object lives until the method returns, so the item's click action runs
        // inside its scope.
        using var permission = new Permission(this);
        item.DoClickAction();
    }

    [Server]
    public void GlobalEnable()
    {
        using var permission = new Permission(this);
        // A counter rather than a flag, so matching GlobalEnable and GlobalDisable calls cancel
        // out. All charms are refreshed to pick up the new value.
        globalActiveValue++;
        foreach (var charm in charms.Values)
        {
            charm.RefreshCharm();
        }
    }

    [Server]
    public void GlobalDisable()
    {
        using var permission = new Permission(this);
        globalActiveValue--;
        foreach (var charm in charms.Values)
        {
            charm.RefreshCharm();
        }
    }

    //Fixed Engraving
    [Server]
    public void ServerCreateFixedEngravingFromExternalItem(bool requirePermission, bool createdByExternalSystem,
        int entityID,
        int instanceID, int rotation, sbyte x, sbyte y)
    {
        // When requirePermission is false the caller may create the engraving without holding
        // write permission.
        if (requirePermission && !writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        //Fixed
        var itemEntity = ItemDatabase.FindItemById(entityID);
        // Only stone-tablet items whose prefab carries a StoneTablet component produce a fixed
        // engraving. Any other entity id is ignored without a log.
        if (itemEntity.type == EItemType.StoneTablet && itemEntity.resourcePrefab.TryGetComponent(out StoneTablet tablet))
        {
            var fixedEngraving = new FixedEngraving(entityID, instanceID, createdByExternalSystem);
            var queryStr = tablet.GetQuery(instanceID);
            var conditionQueryStr = tablet.GetConditionQuery(instanceID);
            fixedEngraving.ApplyEffect(this, conditionQueryStr, queryStr, Width, Height,
                CurrentInventoryStorage, x, y, rotation);
            fixedEngravingsOnServer.Add(fixedEngraving);
        }
    }

    [Server]
    public void LoadFixedEngravingOnServer(int entityID, int instanceID, List<StoneTablet.AdditionEffectData> effects)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        // Loaded engravings are always marked as not created by an external system, and their
        // effects come from the saved data rather than from a tablet query.
        var fixedEngraving = new FixedEngraving(entityID, instanceID, false);
        fixedEngraving.LoadEffect(effects);
        fixedEngravingsOnServer.Add(fixedEngraving);
    }

    [Server]
    public void RemoveFixedEngravingOnServer(int instanceID)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        // Iterates backward so removal keeps the remaining indices valid. Every engraving with the
        // id has its effect removed before it leaves the list.
        for (int i = fixedEngravingsOnServer.Count - 1; i >= 0; i--)
            if (fixedEngravingsOnServer[i].instanceID == instanceID)
            {
                fixedEngravingsOnServer[i].RemoveEffect();
                fixedEngravingsOnServer.RemoveAt(i);
            }
    }

    [Server]
    public void AddEngravingOnServer(int entityID, int instanceID, int rotation, sbyte x, sbyte y)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        var tabletObject = Instantiate(ItemDatabase.FindItemById(entityID).resourcePrefab);
        var tablet = tabletObject.GetComponent<StoneTablet>();
        tablet.Connect(this);
        tablet.NetworkinstanceID = instanceID;
        tablet.NetworkentityID = entityID;
        tablet.Networkrotation = rotation;
        tablet.NetworkxIdx = x;
        tablet.NetworkyIdx = y;
        // With an owning client connection, the tablet is spawned with this object as its owner,
        // so it shares that client's authority. Without one, it is spawned unowned.
        if (connectionToClient == null)
        {
            NetworkServer.Spawn(tabletObject);
        }
        else
        {
            NetworkServer.Spawn(tabletObject, gameObject);
        }

        engravings.Add(tablet);
    }

    [Server]
    public void RemoveEngravingOnServer(StoneTablet engraving)
    {
        if (!writePermission)
        {
            Debug.LogError("인벤토리 쓰기 권한 없음");
            return;
        }

        // The tablet is disconnected and removed from the list before its network object is
        // destroyed.
        engraving.Disconnect();
        engravings.Remove(engraving);
        NetworkServer.Destroy(engraving.gameObject);
    }

    #endregion

    /// <summary>
    /// Row-major layout. With Width 4, cell (1,2) maps to 2*4+1 = 9, and IdxToPos(9) gives (1,2)
    /// back. The sbyte casts limit coordinates to -128..127.
    /// </summary>
    public int PosToIdx(sbyte x, sbyte y) => y * Width + x;
    public int PosToIdx(ItemPosition pos) => pos.y * Width + pos.x;
    public ItemPosition IdxToPos(int i) => new ItemPosition((sbyte)(i % Width), (sbyte)(i / Width));

    //Hoisting friendly
    public static int PosToIdx(int x, int y, int width) => y * width + x;
    /// <summary>
    /// These static versions take the width as a parameter, so they need no instance.
    /// </summary>
    public static ItemPosition IdxToPos(int i, int width) => new ItemPosition((sbyte)(i % width), (sbyte)(i / width));

    //External Api
    public ComboEffectBase FindComboEffect(string categoryName) => lastAppliedComboEffects.GetValueOrDefault(categoryName);
}
