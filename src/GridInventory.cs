/*
 * Holds a unit's networked grid inventory: a position-keyed item matrix that covers the main grid
 * and a potion belt row, plus synced counts for belt slots, sub-bag slots and several bonuses.
 * Storage changes enter through AddStorage, which runs on the server directly or through a
 * command. When slots are removed, it relocates or throws out the items in them, then notifies
 * clients through RPCs that raise the client-side events. The CanAdd and empty-slot queries read
 * the same matrix and CurrentInventoryStorage to decide whether an item fits, stacks or is
 * refused. GetItemDropWeight combines per-category weights from GetCurrentCategoryItemDropWeight
 * with combo counts, category and semantic bonuses and KeywordDatabase constants, while dungeon
 * temporary levels are tracked apart from levelMatrix so they can be rolled back in one call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.InteropServices;

// ReSharper disable Unity.PreferAddressByIdToGraphicsParams
public partial class GridInventory : NetworkBehaviour
{
    // Pre charms first, then Default, then Post.
    private static readonly Comparison<Charm_Basic> CompareByOrder = (left, right) => left.Order.CompareTo(right.Order);
    public const int MaxSubBagCount = 18;
    public const int MaxWidth = 6;
    public const int MaxHeight = 7;

    [Header("Avatar")]
    public UnitAvatar UnitAvatar;

    [Header("Potion Belt")]
    [SyncVar(hook = nameof(HookPotionStorageCount))]
    public int numberOfPotionStorage;

    /// <summary>
    /// Setter passes the value to Mirror's sync-var setter with dirty bit 4uL and
    /// HookPotionStorageCount as the change hook, so clients receive the new belt size.
    /// </summary>
    public int NetworknumberOfPotionStorage
    {
        get => numberOfPotionStorage;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref numberOfPotionStorage, 4uL, HookPotionStorageCount);
    }
    
    /// <summary>
    /// Server-side target for the belt size; LateUpdate copies it into the synced count whenever
    /// the two differ, so it overrides any other value written to numberOfPotionStorage within a
    /// frame.
    /// </summary>
    int pendingPotionStorage = 0;
    [Header("Sub Bag")]
    [SyncVar(hook = nameof(HookSubBagStorageCount))]
    public int numberOfSubBagStorage;

    /// <summary>
    /// Same pattern as the potion property, using dirty bit 8uL and HookSubBagStorageCount.
    /// </summary>
    public int NetworknumberOfSubBagStorage
    {
        get => numberOfSubBagStorage;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref numberOfSubBagStorage, 8uL, HookSubBagStorageCount);
    }

    public const sbyte SUBBAG_NOTIFY_YIDX = -2;
    

    [Header("Inventory Attributes")]
    public bool UnlimitedStackCount = false;
    /// <summary>
    /// Checked by LocalAddStorage inside a Permission scope; a false value makes the storage change
    /// log an error and stop.
    /// </summary>
    private bool writePermission;
    private StatusInstance comboEffectBonusInstance;

    [Header("Unique Pair")]
    [SyncVar(hook = nameof(HookUniquePairCount))]
    public int uniquePairCount = 3;

    [Header("Tablet Engraving")]
    [SyncVar(hook = nameof(HookTabletEngravingCount))]
    public int tabletEngravingCount = 0;

    [SyncVar]
    public int dimensionPocket;

    /// <summary>
    /// Added per set-effect count to the combo share in GetCurrentCategoryItemDropWeight.
    /// </summary>
    [SyncVar]
    public int adaptiveItemDropBonus;

    /// <summary>
    /// No hook is passed, so a change only updates the value on clients.
    /// </summary>
    public int NetworkadaptiveItemDropBonus
    {
        get => adaptiveItemDropBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref adaptiveItemDropBonus, 128uL, null);
    }
    
    /// <summary>
    /// Always returns false, so any branch gated on it stays off.
    /// </summary>
    public static bool ArrangementBonusEnabled()
    {
        return false;
    }
    
    /// <summary>
    /// Row count of the current grid, derived from storage rather than stored.
    /// </summary>
    public byte Height => GetHeight(CurrentInventoryStorage);

    /// <summary>
    /// Rounds up so a partly filled last row still counts: with Width 6, 14 slots give 14 / 6 =
    /// 2.33, which becomes 3 rows. The byte cast assumes the result fits in 0 to 255.
    /// </summary>
    public byte GetHeight(int storage)
    {
        return (byte)Mathf.CeilToInt((float)storage / Width);
    }

    public event Action<int> OnPotionStorageCountChanged;

    public event Action<int> OnSubBagStorageCountChanged;
    
    /// <summary>
    /// Raises the level at pos and records the same delta in dungeonTempLevels, so both maps move
    /// together. Example: a level of 1, plus 2 and then plus 3, ends at level 6 with a temp total
    /// of 5. A negative addLevel lowers both.
    /// </summary>
    [Server]
    public void AddDungeonTempLevel(ItemPosition pos, int addLevel)
    {
        int prev = 0;
        if (levelMatrix.TryGetValue(pos, out var previousLevel))
        {
            prev = previousLevel;
        }
        int newLevel = prev + addLevel;
        levelMatrix[pos] = newLevel;

        if (!dungeonTempLevels.ContainsKey(pos))
        {
            dungeonTempLevels[pos] = 0;
        }
        dungeonTempLevels[pos] += addLevel;
    }

    /// <summary>
    /// Undoes every temporary delta by re-adding its negation, which returns each position to its
    /// level before the dungeon bonuses; the entries in levelMatrix themselves remain.
    /// </summary>
    [Server]
    public void ClearDungeonTempLevels()
    {
        // Iterates a copy because AddDungeonTempLevel writes into dungeonTempLevels, and changing
        // a Dictionary while enumerating it throws.
        foreach (var kvp in new Dictionary<ItemPosition, int>(dungeonTempLevels))
        {
            AddDungeonTempLevel(kvp.Key, -kvp.Value);
        }
        dungeonTempLevels.Clear();
    }

    public bool IsPickable
    {
        get => pickableCount.IsTrue();
        set => pickableCount.SetValue(value);
    }
    /// <summary>
    /// Live view of the stoneTablets values, so later changes to the dictionary show through.
    /// </summary>
    public IEnumerable<StoneTablet> CurrentStoneTablets => stoneTablets.Values;
    public int CurrentStoneTabletsCount => stoneTablets.Count;

    public event Action OnItemUpdatedForServer;
    public event UpdateItemDelegate OnItemUpdatedForClient;
    public event Action<NewItemOwnInstance> OnItemAddedForServer;
    public event Action<NewItemOwnInstance> OnItemAddedForClient;
    public event Action<ItemMetadata> OnItemRewardAcquiredServerside;
    public event Action<ItemPosition> OnItemRemovedForServer;
    public event Action<ItemPosition> OnItemRemovedForClient;
    public event Action OnCharmEffectRefreshedForServer;
    public event Action OnCharmEffectRefreshedForClient;
    /// <summary>
    /// Raised on each client by RpcChangeInventoryStorage and RpcChangeInventoryHeight with the old
    /// and new values.
    /// </summary>
    public event Action<int, int> OnInventoryStorageChangedClientside;
    public event Action<int, int> OnInventoryHeightChangedClientside;
    public event Action<string, int> OnComboEffectMessageReceivedClientside;
    public event Action<ItemPosition> OnUniquePairEnchantedClientside;
    public event Action<StoneTablet, int> OnTabletRotatedClientside;
    public event Action OnClear;
    public event Action<CannotThrowItemReason> CannotThrowItemEventClientsidce;
    public event Action<string, string> OnReceivedInventoryMessageClientside;
    public AltarOfIdentify BindedAltarOfIdentify { get; set; }
    public event Action<int> OnTabletEngravingCountChangedClientside;
    public event Action<EItemIdentificationResult, Vector2Int, NewItemOwnInstance> OnItemIdentified;

    /// <summary>
    /// Subscribes in Awake and unsubscribes in OnDestroy, so the matrix change handler lives and is
    /// released with the component.
    /// </summary>
    void Awake()
    {
        inventoryMatrix.OnChange += HandleInventoryMatrixChanged;
    }

    void OnDestroy()
    {
        inventoryMatrix.OnChange -= HandleInventoryMatrixChanged;
    }
    /// <summary>
    /// On each server frame, forces the synced belt count to match pendingPotionStorage; the
    /// NetworkServer.active check stops it from running when no server is up.
    /// </summary>
    [ServerCallback]
    void LateUpdate()
    {
        if (!NetworkServer.active)
            return;

        if (pendingPotionStorage != numberOfPotionStorage)
        {
            NetworknumberOfPotionStorage = pendingPotionStorage;
        }
    }
    /// <summary>
    /// The server subscribes to charm dependency changes; OnStopServer removes the callback and
    /// clears all items with ForceRemoveAll.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        charmDependencies.Callback += OnSyncChanged;
    }
    
    public override void OnStopServer()
    {
        base.OnStopServer();
        charmDependencies.Callback -= OnSyncChanged; 
        ForceRemoveAll();
    }
    
    /// <summary>
    /// On a host isServer is true, so the client side skips subscribing and OnSyncChanged is
    /// attached once, not twice.
    /// </summary>
    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!isServer)
            charmDependencies.Callback += OnSyncChanged;
    }
    
    public override void OnStopClient()
    {
        base.OnStopClient();
        if (!isServer)
            charmDependencies.Callback -= OnSyncChanged;
    }
    /// <summary>
    /// Entry point for resizing: the server applies the change directly, while a client sends
    /// CmdAddStorage and the server then runs the same LocalAddStorage.
    /// </summary>
    public void AddStorage(short add)
    {
        if (isServer)
            LocalAddStorage(add);
        else
            CmdAddStorage(add);
    }
    
    [Command]
    private void CmdAddStorage(short add)
    {
        LocalAddStorage(add);
    }

    /// <summary>
    /// Applies a signed change to the grid size. When shrinking, it first walks the slots being
    /// removed from the last index down. Each item is moved to another empty slot of its type if
    /// one is counted, or else thrown next to the owner. It then sets the synced storage, sends the
    /// height RPC only when the row count changed, and always sends the storage RPC.
    /// </summary>
    private void LocalAddStorage(short add)
    {
        using (new Permission(this))
        {
            // A zero change returns before the permission check, so no error is logged and no RPC
            // is sent.
            if (add == 0)
            {
                return;
            }
            if (!writePermission)
            {
                Debug.LogError("인벤토리 쓰기 권한 없음");
                return;
            }
            
            if (add < 0)
            {
                // Example: storage 12 with add -3 visits idx 11, 10 and 9, the three slots that
                // fall outside the new grid.
                for (int idx = CurrentInventoryStorage-1; idx >= CurrentInventoryStorage + add; idx--)
                {
                    var pos = this.IdxToPos(idx);
                    var item = FindItem(pos);
                    
                    if (item != null)
                    {
                        // IDs and quantity are copied before ForceRemoveItem so that LocalAddItem
                        // can recreate the item after its old slot is cleared.
                        var metadata = new ItemMetadata(item.InstanceID, item.EntityID, item.Quantity);
                        if (GetEmptySlotCount(item.Entity.type) > 0)
                        {
                            ForceRemoveItem(pos.x, pos.y);
                            LocalAddItem(metadata.instanceID, metadata.entityID, metadata.quantity);
                        }
                        else
                        {
                            // Dropped at the owner's position plus a random offset inside a unit
                            // circle.
                            LocalThrowItem(pos.x,pos.y,(Vector2)transform.position + UnityEngine.Random.insideUnitCircle);
                        }
                    }
                    else
                    {
                        Debug.Log("Item not found at idx " + idx);
                    }
                }
            }
            int old = CurrentInventoryStorage;
            int oldHeight = Height;
            // Storage is written before Height is read again, since Height is derived from
            // CurrentInventoryStorage.
            NetworkCurrentInventoryStorage = (short)(CurrentInventoryStorage + add);
            int newHeight = Height;

            if (newHeight != oldHeight)
            {
                RpcChangeInventoryHeight(oldHeight, newHeight);    
            }
            
            RpcChangeInventoryStorage(old, CurrentInventoryStorage);
        }
    }

    [ClientRpc]
    void RpcChangeInventoryHeight(int oldHeight, int newHeight)
    {
        OnInventoryHeightChangedClientside?.Invoke(oldHeight, newHeight);
    }
    
    [ClientRpc]
    void RpcChangeInventoryStorage(int oldStorage, int newStorage)
    {
        OnInventoryStorageChangedClientside?.Invoke(oldStorage,newStorage);
    }
    

    /// <summary>
    /// Accumulates weight per semantic key; repeated calls add up and negative weights reduce the
    /// total. GetItemDropWeight reads the GRIMOIRE key from it.
    /// </summary>
    public void AddItemDropBonusBySemantic(string semantic, int weight)
    {
        if (!itemDropBonusBySemantic.ContainsKey(semantic))
        {
            itemDropBonusBySemantic[semantic] = weight;
        }
        else
        {
            itemDropBonusBySemantic[semantic] += weight;
        }
    }

    /// <summary>
    /// Same accumulation, keyed by category name; GetCurrentCategoryItemDropWeight later scales the
    /// total by the plus or minus multiplier.
    /// </summary>
    public void AddItemDropWeight(ItemDropBonusData data)
    {
        if (!itemDropBonusByCategory.ContainsKey(data.categoryName))
        {
            itemDropBonusByCategory[data.categoryName] = data.weight;
            return;
        }
        itemDropBonusByCategory[data.categoryName] += data.weight;
    }

    /// <summary>
    /// Clears both bonus tables at once; combo counts and adaptiveItemDropBonus are untouched.
    /// </summary>
    public void ClearItemDropBonus()
    {
        itemDropBonusByCategory.Clear();
        itemDropBonusBySemantic.Clear();
    }

    /// <summary>
    /// Computes the drop weight for one item entity. Charm items use the charm's possible
    /// categories and check bond state through lastAppliedComboEffects, while plain items use
    /// entity.categories and GetSetEffectCount. Dual items with every category active sum their
    /// category weights times bondArtifactBonusMultiplier; otherwise the highest single category
    /// weight wins. Extra-damage items are doubled, and the grimoire bonus is added last.
    /// </summary>
    public int GetItemDropWeight(ItemEntity entity)
    {
        // Starts at the sentinel -999 so that any category weight above it replaces it through
        // Mathf.Max.
        int maxValue = -999;
        int providedGrimoireCharmBonus = 0;
        Charm_Basic charm = null;
        
        if (entity.resourcePrefab)
        {
            charm = entity.resourcePrefab.GetComponent<Charm_Basic>();
        }
        
        // The grimoire bonus applies only to Charm_Magic charms and is added after the
        // extra-damage doubling, so it is never doubled.
        if (itemDropBonusBySemantic.TryGetValue("GRIMOIRE", out var grimoireValue) && charm && charm is Charm_Magic)
        {
            Debug.Log(string.Format("마법서 드롭 확률 보너스 가중치: {0}", grimoireValue));
            providedGrimoireCharmBonus = grimoireValue;
        }

        if (charm)
        {
            var possibleCategories = new List<string>(charm.GetPossibleCategory(entity));
            // 해당 참에 연결된 카테고리가 아무것도 없다면
            if (possibleCategories.Count == 0)
            {
                maxValue = KeywordDatabase.GetConstValue("defaultItemDropWeight", true);
            }
            else if (entity.isDual)
            {
                // Bond counts as active only when every category of the entity has a recorded
                // combo with a positive count; a single miss switches to the per-category maximum.
                bool bondEnabled = true;
                foreach (var category in entity.categories)
                {
                    if (!lastAppliedComboEffects.TryGetValue(category, out var lastAppliedComboEffect))
                    {
                        bondEnabled = false;
                        break;
                    }
                    if (lastAppliedComboEffect.lastAppliedComboEffectCount <= 0)
                    {
                        bondEnabled = false;
                        break;
                    }
                }

                if (!bondEnabled)
                {
                    // A -999 from any category means a negative category bonus under bond rules;
                    // the weight becomes 0 and no later category can raise it.
                    foreach (var category in possibleCategories)
                    {
                        var charmItemDropWeight = GetCurrentCategoryItemDropWeight(category, 0, true, bondEnabled, true);
                        if (charmItemDropWeight <= -999)
                        {
                            maxValue = 0;
                            break;
                        }
                        
                        maxValue = Mathf.Max(maxValue, charmItemDropWeight);
                    }
                }
                else
                {
                    // A non-positive configured multiplier falls back to 1, so the sum is never
                    // zeroed or flipped.
                    int bondArtifactMultiplier = KeywordDatabase.GetConstValue("bondArtifactBonusMultiplier", true);
                    if (bondArtifactMultiplier <= 0)
                    {
                        bondArtifactMultiplier = 1;
                    }
                    int sum = 0;
                    // first is false only on the first pass, so only the first category's weight
                    // includes defaultItemDropWeight rather than the default being counted once
                    // per category. Example: weights of 12 with the default and 5 without, times a
                    // multiplier of 2, sum to 34.
                    bool first = false;
                    foreach (var category in entity.categories)
                    {
                        sum += GetCurrentCategoryItemDropWeight(category, 0, true, bondEnabled, first == false) * bondArtifactMultiplier;
                        first = true;
                    }
                    maxValue = sum;
                }
                
                Debug.Log($"<color=blue>Bond Artifact {entity.name} Drop Weight: {maxValue}</color>");
            }
            else
            {
                // Non-dual charm: the highest weight among its possible categories, each including
                // the default weight.
                foreach (var category in possibleCategories)
                {
                    var current = GetCurrentCategoryItemDropWeight(category, 0, false, false, true);
                    maxValue = Mathf.Max(maxValue, current);
                }
            }
        }
        // 참이 없는 아이템
        else
        {
            // 해당 아이템에 연결된 카테고리가 아무것도 없다면
            if (entity.categories.Count == 0)
            {
                maxValue = KeywordDatabase.GetConstValue("defaultItemDropWeight", true);
            }
            else if (entity.isDual)
            {
                // Without a charm, bond needs a positive set-effect count in every category.
                bool bondEnabled = true;
                foreach (var category in entity.categories)
                {
                    if (GetSetEffectCount(category) <= 0)
                    {
                        bondEnabled = false;
                        break;
                    }
                }

                if (!bondEnabled)
                {
                    foreach (var category in entity.categories)
                    {
                        var charmItemDropWeight = GetCurrentCategoryItemDropWeight(category, 0, true, bondEnabled, true);
                        if (charmItemDropWeight <= -999)
                        {
                            maxValue = 0;
                            break;
                        }
                        
                        maxValue = Mathf.Max(maxValue, charmItemDropWeight);                        
                    }
                }
                else
                {
                    int bondArtifactMultiplier = KeywordDatabase.GetConstValue("bondArtifactBonusMultiplier", true);
                    if (bondArtifactMultiplier <= 0)
                    {
                        bondArtifactMultiplier = 1;
                    }
                    int sum = 0;
                    bool first = false;
                    foreach (var category in entity.categories)
                    {
                        sum += GetCurrentCategoryItemDropWeight(category, 0, true, bondEnabled, first == false) * bondArtifactMultiplier;
                        first = true;
                    }
                    maxValue = sum;
                    Debug.Log($"<color=blue>Bond Artifact {entity.name} Drop Weight: {maxValue}</color>");
                }
            }
            else
            {
                foreach (var category in entity.categories)
                {
                    var current = GetCurrentCategoryItemDropWeight(category, 0, false, false, true);
                    maxValue = Mathf.Max(maxValue, current);
                }
            }
        }

        // Example: a maximum of 15 becomes 30, and a grimoire value of 4 then makes 34.
        if (entity.isExtraDamage)
        {
            maxValue *= 2;
            Debug.Log("Extra Damage Item Drop Weight: " + maxValue);
        }
        
        int result = maxValue + providedGrimoireCharmBonus;
        
        return result;
    }

    /// <summary>
    /// 카테고리 중 하나의 드랍률 가중치
    /// </summary>
    public int GetCurrentCategoryItemDropWeight(string category, int defaultAdaptiveWeight, bool bondBonus = false, bool allBondCategoryAcquired = false, bool addDefaultWeight = true)
    {
        // Builds the weight in steps: step1 is the combo share, step2 is the scaled category
        // bonus, and step3 is their sum plus the default when addDefaultWeight is set.
        int defaultItemDropWeight = KeywordDatabase.GetConstValue("defaultItemDropWeight", true);
        int seteffectCount = GetSetEffectCount(category);
        // Combo share is the set-effect count times (adaptiveItemDropBonus +
        // defaultAdaptiveWeight). Example: 3 effects, a bonus of 2 and a default adaptive weight
        // of 0 give 6.
        int sameComboCountSharedDropWeight = seteffectCount * (adaptiveItemDropBonus + defaultAdaptiveWeight);
        int step1;
        
        if (!bondBonus)
        {
            // Outside bond rules the share is capped by maxSameComboItemDropWeight; with a cap of
            // 5, the 6 above becomes 5.
            int maxDropWeight1 = KeywordDatabase.GetConstValue("maxSameComboItemDropWeight", true);
            step1 = Mathf.Min(sameComboCountSharedDropWeight, maxDropWeight1);    
        }
        else
        {
            if (allBondCategoryAcquired)
            {
                // With every bond category active, the share is not capped.
                step1 = sameComboCountSharedDropWeight;
                
                int bondApply = 0;
                
                // Tiers are cumulative: 10 or more set effects add all four configured bonuses, 6
                // or 7 add the 6 and 4 bonuses, and fewer than 4 add none.
                if (seteffectCount >= 10)
                {
                    int bondArtifact10ComboAdditionalWeight = KeywordDatabase.GetConstValue("bondArtifact10ComboAdditionalWeight", true);
                    bondApply += bondArtifact10ComboAdditionalWeight;
                }
                if (seteffectCount >= 8)
                {
                    int bondArtifact8ComboAdditionalWeight = KeywordDatabase.GetConstValue("bondArtifact8ComboAdditionalWeight", true);
                    bondApply += bondArtifact8ComboAdditionalWeight;
                }
                if (seteffectCount >= 6)
                {
                    int bondArtifact6ComboAdditionalWeight = KeywordDatabase.GetConstValue("bondArtifact6ComboAdditionalWeight", true);
                    bondApply += bondArtifact6ComboAdditionalWeight;
                }
                if (seteffectCount >= 4)
                {
                    int bondArtifact4ComboAdditionalWeight = KeywordDatabase.GetConstValue("bondArtifact4ComboAdditionalWeight", true);
                    bondApply += bondArtifact4ComboAdditionalWeight;
                }
                step1 += bondApply;
            }
            else
            {
                // For a bond item missing a category, step1 cancels all but 1 of the default; with
                // a default of 10, step1 is -9 and the result before any category bonus is 1.
                step1 = -(defaultItemDropWeight - 1);
            }
        }

        int bySpecificCategoryDropWeight = itemDropBonusByCategory.GetValueOrDefault(category, 0);
        
        // A bonus of zero counts as balanced and gives a step2 of 0.
        bool isBalanced =  bySpecificCategoryDropWeight >= 0;
        // Positive bonuses are scaled by fruitSkewerPlusValue and negative ones by
        // fruitSkewerMinusValue. Example: a bonus of -2 with a minus value of 3 gives -6.
        var step2 = bySpecificCategoryDropWeight * (isBalanced ? KeywordDatabase.GetConstValue("fruitSkewerPlusValue", true) : KeywordDatabase.GetConstValue("fruitSkewerMinusValue", true));

        // A negative step2 discards the combo share, so only the reduced bonus and the default
        // remain.
        if (step2 < 0)
        {
            step1 = 0;
        }

        // Under bond rules any negative category bonus returns the -999 sentinel, which
        // GetItemDropWeight turns into a weight of 0.
        if (bondBonus && bySpecificCategoryDropWeight < 0)
        {
            return -999;
        }
        
        var step3 = step2 + step1;

        if (addDefaultWeight)
        {
            step3 += defaultItemDropWeight;
        }

        return step3;
    }
    
    /// <summary>
    /// Linear scan by charm reference; a null charm returns null without scanning.
    /// </summary>
    public NewItemOwnInstance FindItemByCharm(Charm_Basic charm)
    {
        if (charm == null)
            return null;
        foreach (var item_ins in this.inventoryMatrix.Values)
        {
            if (item_ins.Charm == charm)
            {
                return item_ins;
            }
        }
        return null;
    }
    
    private static readonly List<Charm_Basic> emptyList = new List<Charm_Basic>();
    
    /// <summary>
    /// Returns null when nothing sits at pos.
    /// </summary>
    public NewItemOwnInstance FindItem(ItemPosition pos)
    {
        return this.inventoryMatrix.GetValueOrDefault(pos);
    }

    public NewItemOwnInstance FindItem(SByte x, SByte y)
    {
        return FindItem(new ItemPosition(x, y));
    }
    
    /// <summary>
    /// Linear scan over grid and belt items; null entries are skipped.
    /// </summary>
    public NewItemOwnInstance FindItemByInstanceID(int instanceID)
    {
        foreach (var item in inventoryMatrix.Values)
        {
            if (item != null && item.InstanceID == instanceID)
            {
                return item;
            }
        }

        return null;
    }

    public StoneTablet FindEngravingByInstanceID(int instanceID)
    {
        foreach (var tablet in engravings)
        {
            if (tablet != null && tablet.instanceID == instanceID)
            {
                return tablet;
            }
        }
        return null;
    }
    

    /// <summary>
    /// The inner break adds each item at most once, even if its category list repeats the name.
    /// </summary>
    public List<NewItemOwnInstance> FindItemByCategory(string category)
    {
        var itemList = new List<NewItemOwnInstance>();
        foreach (var item_ins in inventoryMatrix.Values)
        {
            foreach (var itemCategory in item_ins.Entity.categories)
            {
                if (itemCategory == category)
                {
                    itemList.Add(item_ins);
                    break;
                }
            }
        }
        return itemList;
    }

    public const int CUSTOM_TABLET_ID = 2101;
    
    /// <summary>
    /// True when any item is a StartUp item and one of its category names resolves through
    /// ItemDatabase to the given category entity.
    /// </summary>
    public bool HasStartUpItem(ItemCategoryEntity category)
    {
        foreach (var item_ins in inventoryMatrix.Values)
        {
            foreach (var itemCategory in item_ins.Entity.categories)
            {
                if (ItemDatabase.FindItemCategory(itemCategory) == category && item_ins.Entity.itemBehaviour == ItemEntity.EItemBehaviour.StartUp)
                {
                    return true;
                }
            }
        }
        return false;
    }
    
    public bool HasAnyItemOfType(EItemType type)
    {
        foreach (var item_ins in inventoryMatrix.Values)
        {
            if (item_ins.Entity.type == type)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks sub-bag entries by entity ID; IDs the database cannot resolve are skipped.
    /// </summary>
    public bool HasAnySubBagItemOfType(EItemType type)
    {
        foreach (var pair in subBagMatrix.Values)
        {
            var entity = ItemDatabase.FindItemById(pair.entityID);
            if (entity && entity.type == type)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reports the first matching item met while enumerating the matrix, belt included; all three
    /// outs are -1 when none is found.
    /// </summary>
    public bool HasItem(ItemEntity item, out sbyte outX, out sbyte outY, out sbyte quantity)
    {
        sbyte A = quantity = -1;
        outX = outY = A;
        foreach (var pair in this.inventoryMatrix)
        {
            var item_ins = pair.Value;

            if (item_ins.EntityID == item.id)
            {
                outX = item_ins.XIdx;
                outY = item_ins.YIdx;
                quantity = item_ins.Quantity;
                return true;
            }
        }
        return false;
    }
    
    /// <summary>
    /// Counts belt items too, since they share inventoryMatrix.
    /// </summary>
    public bool IsEmpty()
    {
        return inventoryMatrix.Count == 0;
    }

    /// <summary>
    /// Checks the potion belt only; belt slots live in inventoryMatrix at row 100, with x from 0 to
    /// numberOfPotionStorage - 1. An existing stack of the same entity is checked first; otherwise
    /// the item needs a free belt slot and a quantity within the stack limit.
    /// </summary>
    public ItemAdditionCheckResult CanAddPotionStorage(ItemEntity entity, int quantity)
    {
        if (entity.type != EItemType.Potion)
        {
            return ItemAdditionCheckResult.TypeMatchFail;
        }
        
        if (numberOfPotionStorage == 0)
        {
            return ItemAdditionCheckResult.Full;
        }
        
        ItemAdditionCheckResult result;
        bool findSame = false;
        SByte same_pos = 0;
        int maxStackCount = ItemDatabase.MaxStackCount(entity.type);

        for (sbyte x = 0; x < numberOfPotionStorage; x++)
        {
            NewItemOwnInstance check_ins;  
            ItemPosition pos = new ItemPosition(x, 100);
            if (inventoryMatrix.TryGetValue(pos, out check_ins)
                && check_ins.Entity == entity)
            {
                findSame = true;
                same_pos = x;
                break;
            }
        }

        if (findSame)
        {
            // Example: a stack of 3 plus 2 with a limit of 5 gives 5, so Success_Stack; adding 3
            // instead gives LimitQuantity.
            var su = inventoryMatrix[new ItemPosition(same_pos, 100)].Quantity + (int)quantity;

            if (UnlimitedStackCount || su <= maxStackCount)
            {
                result = ItemAdditionCheckResult.Success_Stack;
            }
            else
            {
                result = ItemAdditionCheckResult.LimitQuantity;
            }
        }
        else
        {
            if (HasEmptyPotionSlot(out SByte _))
            {
                if (quantity <= maxStackCount)
                {
                    result = ItemAdditionCheckResult.Success;
                }
                else
                {
                    result = ItemAdditionCheckResult.LimitQuantity;
                }
            }
            else
            {
                result = ItemAdditionCheckResult.Full;
            }
        }

        return result;
    }

    /// <summary>
    /// Fit check used when swapping into pos. A unique charm already held elsewhere is refused, but
    /// one held at pos itself passes, so swapping it in place is allowed. Stackable items look for
    /// an existing stack, potions on the belt first and then the grid within storage; non-stackable
    /// items must have quantity 1.
    /// </summary>
    private ItemAdditionCheckResult CanAddItemAtPositionForSwap(int entityID, sbyte quantity, ItemPosition pos)
    {
        var entity = ItemDatabase.FindItemById(entityID); 

        if (entity == null)
            return ItemAdditionCheckResult.ItemNotFound;

        if (entity.type == EItemType.Charm)
        {
            var charm = entity.resourcePrefab.GetComponent<Charm_Basic>();
            // HasItem returns the first copy it finds, so the comparison is against that copy's
            // position.
            if (charm.isUniqueEffect && HasItem(entity, out var x, out var y, out _))
            {
                if (x != pos.x || y != pos.y)
                {
                    return ItemAdditionCheckResult.HasSameUnique;
                }
            }
        }

        var current_ins = FindItem(pos);
            
        int maxStackCount = ItemDatabase.MaxStackCount(entity.type);
        // 최대 중첩 횟수가 1보다 큰 아이템이라면
        if (maxStackCount > 1)
        {
            bool foundSameAsItem = false;
            var foundItemPosition = new ItemPosition();
            bool SettingSameItemPosition = false;

            if (entity.type == EItemType.Potion)
            {
                for (sbyte i = 0; i < numberOfPotionStorage; ++i)
                {
                    if (inventoryMatrix.TryGetValue(new ItemPosition(i, 100), out var check_ins))
                    {
                        if (check_ins.EntityID == entityID)
                        {
                            foundSameAsItem = true;
                            foundItemPosition = new ItemPosition(i, 100);
                            SettingSameItemPosition = true;
                            break;
                        }
                    }
                }
            }

            // The grid scan runs only when no belt stack was found; it goes column by column, and
            // PosToIdx limits it to slots within storage.
            if (!SettingSameItemPosition)
            {
                for (sbyte x = 0; x < Width; x++)
                {
                    for (sbyte y = 0; y < Height; y++)
                    {
                        if (PosToIdx(x, y) < CurrentInventoryStorage && this.inventoryMatrix.TryGetValue(new ItemPosition(x, y), out var check_ins))
                        {
                            if (check_ins.EntityID == entityID)
                            {
                                foundSameAsItem = true;
                                foundItemPosition = new ItemPosition(x, y);
                                break;
                            }
                        }
                    }

                    if (foundSameAsItem)
                    {
                        break;
                    }
                }    
            }
            
            // ^^ 주체를 찾으면
            if (foundSameAsItem)
            {
                // 주체에 들어있는 아이템 강도
                var ins = inventoryMatrix[foundItemPosition];
                // 이것까지 더한 갯수가
                sbyte checkMaxCount = (sbyte)(ins.Quantity + quantity);
                // 0. 만약에 언리미티드스택이라면 성공
                if (UnlimitedStackCount || checkMaxCount <= maxStackCount)
                {
                    return ItemAdditionCheckResult.Success_Stack;
                }
                else
                {
                    return ItemAdditionCheckResult.LimitQuantity;
                }
            }
            else
            {
                if (quantity <= maxStackCount)
                {
                    return ItemAdditionCheckResult.Success;
                }
                else
                {
                    return ItemAdditionCheckResult.LimitQuantity;
                }
            }
        }
        else
        {
            if (quantity == 1)
            {
                return ItemAdditionCheckResult.Success;
            }
            else
            {
                return ItemAdditionCheckResult.LimitQuantity;
            }
        }
    }

    /// <summary>
    /// Fit check for adding anywhere. The order is: refuse a duplicate unique charm, then try an
    /// existing stack anywhere in the matrix, then a matching sub-bag stack from TryGetSubBagItem,
    /// then a free slot for the type. Non-stackable items with a quantity other than 1 report Full
    /// rather than LimitQuantity.
    /// </summary>
    public ItemAdditionCheckResult CanAddItem(ItemEntity entity, int quantity = 1)
    {
        ItemAdditionCheckResult result;
        if (entity.type == EItemType.Charm)
        {
            var charm = entity.resourcePrefab.GetComponent<Charm_Basic>();
            if (charm.isUniqueEffect && HasItem(entity, out var _, out var _, out var _))
            {
                return ItemAdditionCheckResult.HasSameUnique;
            }
        }
            
        int maxStackCount = ItemDatabase.MaxStackCount(entity.type);
        // 최대 중첩 횟수가 1보다 큰 아이템이라면
        if (maxStackCount > 1)
        {
            bool foundSameAsItem = false;
            var foundItemPosition = new ItemPosition();
            // Matches by entity reference, so a stack on either the belt or the grid counts.
            foreach (var pair in this.inventoryMatrix)
            {
                var item_ins = pair.Value;

                if (item_ins.Entity == entity)
                {
                    foundSameAsItem = true;
                    foundItemPosition = new ItemPosition(item_ins.XIdx, item_ins.YIdx);
                    break;
                }
            }
            
            // ^^ 주체를 찾으면
            if (foundSameAsItem)
            {
                // 주체에 들어있는 아이템 강도
                var ins = inventoryMatrix[foundItemPosition];
                // 이것까지 더한 갯수가
                int checkMaxCount = ins.Quantity + quantity;
                // 0. 만약에 언리미티드스택이라면 성공
                if (UnlimitedStackCount || checkMaxCount <= maxStackCount)
                {
                    result = ItemAdditionCheckResult.Success_Stack;
                }
                else
                {
                    result = ItemAdditionCheckResult.LimitQuantity;
                }
            }
            else
            {
                // With no stack in the matrix, a matching sub-bag entry is tried next, and it can
                // stack even when the grid is full.
                if (this.TryGetSubBagItem(entity.id, out sbyte x, out var metadata))
                {
                    if (UnlimitedStackCount || metadata.quantity + quantity <= maxStackCount)
                    {
                        result = ItemAdditionCheckResult.Success_Stack;
                    }
                    else
                    {
                        result = ItemAdditionCheckResult.LimitQuantity;
                    }
                }
                else if(GetEmptySlotCount(entity.type) > 0)
                {
                    if (quantity <= maxStackCount)
                    {
                        result = ItemAdditionCheckResult.Success;
                    }
                    else
                    {
                        result = ItemAdditionCheckResult.LimitQuantity;
                    }
                }
                else
                {
                    result = ItemAdditionCheckResult.Full;
                }
            }
        }
        else
        {
            if (GetEmptySlotCount(entity.type) > 0)
            {
                if (quantity == 1)
                {
                    result = ItemAdditionCheckResult.Success;
                }
                else
                {
                    result = ItemAdditionCheckResult.Full;
                }
            }
            else
            {
                result = ItemAdditionCheckResult.Full;
            }
        }

        return result;
    }
    
    /// <summary>
    /// Potions may use the belt or the grid, so their count is total capacity minus every item.
    /// Other types can use only the grid, so belt items are subtracted out first. Example: storage
    /// 12 and a belt of 3 holding 2 potions, with 10 items in all, give 12 + 3 - 10 = 5 for potions
    /// and 12 - (10 - 2) = 4 for other types.
    /// </summary>
    public int GetEmptySlotCount(EItemType type)
    {
        if (type == EItemType.Potion)
        {
            return CurrentInventoryStorage + numberOfPotionStorage - this.inventoryMatrix.Count;
        }
        else
        {
            int s = 0;
            for (sbyte i = 0; i < numberOfPotionStorage; i++)
            {
                // Belt entries holding null are not counted as occupied.
                if (inventoryMatrix.TryGetValue(new ItemPosition(i, 100), out var item) && item != null)
                {
                    s++;
                }
            }
            
            return CurrentInventoryStorage - (inventoryMatrix.Count - s);
        }
    }
    
    /// <summary>
    /// Scans row by row, left to right, and returns the first free slot whose index is within
    /// storage, or (-1, -1) when the grid is full.
    /// </summary>
    public bool HasEmptySlot(out ItemPosition emptyPos)
    {
        for (SByte y = 0; y < Height; y++)
        {
            for (SByte x = 0; x < Width; x++)
            {
                if (PosToIdx(x, y) < CurrentInventoryStorage)
                {
                    if (!this.inventoryMatrix.TryGetValue(new ItemPosition(x, y), out var item))
                    {
                        emptyPos = new ItemPosition(x, y);
                        return true;
                    }
                }
            }
        }

        emptyPos = new ItemPosition(-1, -1);
        return false;
    }

    /// <summary>
    /// Same scan as HasEmptySlot, counting grid slots only; belt slots are not included.
    /// </summary>
    public int GetEmptySlotCount()
    {
        int count = 0;
        for (SByte y = 0; y < Height; y++)
        {
            for (SByte x = 0; x < Width; x++)
            {
                if (PosToIdx(x, y) < CurrentInventoryStorage)
                {
                    if (!this.inventoryMatrix.TryGetValue(new ItemPosition(x, y), out var item))
                    {
                        count += 1;
                    }
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Returns the lowest free belt x, or -1 when every belt slot is used or the belt has no slots.
    /// </summary>
    public bool HasEmptyPotionSlot(out SByte potionPos)
    {
        for (SByte x = 0; x < numberOfPotionStorage; x++)
        {
            if (!this.inventoryMatrix.TryGetValue(new ItemPosition(x, 100), out var item))
            {
                potionPos = x;
                return true;
            }
        }

        potionPos = -1;
        return false;
    }

    /// <summary>
    /// Counts belt slots with no entry at row 100.
    /// </summary>
    public int GetEnptyPotionStorageCount()
    {
        int count = 0;
        for (SByte x = 0; x < numberOfPotionStorage; x++)
        {
            if (!this.inventoryMatrix.TryGetValue(new ItemPosition(x, 100), out var item))
            {
                count++;
            }
        }

        return count;
    }
}
