/*
 * Holds the networked state of a grid inventory: storage size, per-position level matrices, items,
 * charms, stone tablets, engravings, set-effect counters and drop bonuses, most of it as Mirror
 * sync collections the server writes and clients mirror. It also keeps charm dependencies, a
 * synced list of (position, charm netId) entries. Each change to that list rebuilds a local cache
 * that maps positions to resolved Charm_Basic components, so lookups do not have to scan the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Febucci.UI;
using Mirror;
using Newtonsoft.Json;
using UnityEngine;
using System.Runtime.InteropServices;
using Random = System.Random;

public partial class GridInventory : NetworkBehaviour
{
    public int canBroadcast = 1;

    /// <summary>
    /// Replicated storage limit; slot scans elsewhere only consider grid indices from PosToIdx that
    /// are below this value.
    /// </summary>
    [Header("Storage")] [SyncVar] public short CurrentInventoryStorage = 24;

    /// <summary>
    /// Assigning through this property passes the value to the SyncVar setter with dirty bit 1, so
    /// Mirror replicates it; writing CurrentInventoryStorage directly skips that path.
    /// </summary>
    public short NetworkCurrentInventoryStorage
    {
        get => CurrentInventoryStorage;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref CurrentInventoryStorage, 1uL, null);
    }

    /// <summary>
    /// Column count of the grid; the add-item scans iterate x from 0 up to Width.
    /// </summary>
    [SyncVar] public byte Width = 6;

    #region Matrix

    /// <summary>
    /// Per-position level values. GetPermission rewrites them in place by dividing out multipliers
    /// and subtracting charm enchants and fixed engravings.
    /// </summary>
    [Header("Matrix")] public readonly SyncDictionary<ItemPosition, int> levelMatrix = new();
    public readonly SyncDictionary<ItemPosition, int> maxLevelMatrix = new();
    public readonly SyncDictionary<ItemPosition, int> disableMatrix = new();
    public readonly SyncDictionary<ItemPosition, int> ignoreCriteriaMatrix = new();
    public readonly SyncDictionary<ItemPosition, int> dungeonTempLevels = new();
    
    [Header("Multiply Level")]
    public readonly SyncDictionary<ItemPosition, int> multiplyLevelMatrix = new();
    /// <summary>
    /// Server-local and not synced; GetPermission divides each matching levelMatrix entry by the
    /// stored multiplier and then clears this dictionary.
    /// </summary>
    private Dictionary<ItemPosition, int> multipliedLevel = new();

    public readonly SyncList<ItemPosition> mysticPositions = new();

    #endregion

    [Header("Items")]
    public int globalActiveValue = 1;
    
    // serverside and client side inventory
    public readonly SyncDictionary<ItemPosition, NewItemOwnInstance> inventoryMatrix = new();
    public readonly SyncDictionary<ItemPosition, Charm_Basic> charms = new();
    public readonly SyncDictionary<ItemPosition, StoneTablet> stoneTablets = new();
    [Header("Engraving")]
    public readonly SyncList<StoneTablet> engravings = new();
    /// <summary>
    /// Plain list, so only the server holds it; GetPermission subtracts its fixed level,
    /// ignore-criteria, disable and multiply values from the synced matrices.
    /// </summary>
    public List<FixedEngraving> fixedEngravingsOnServer = new();
    public readonly SyncDictionary<sbyte, ItemMetadata> subBagMatrix = new();
    public readonly SyncList<ItemMetadata> temporaryInventory = new();

    public bool enableCharmEffects = true;
    private NestedBoolean pickableCount = NestedBoolean.True;

    /// <summary>
    /// At most one charm per ItemEntity; RegisterUniqueEffect refuses a second one.
    /// </summary>
    private Dictionary<ItemEntity, Charm_Basic> currentAppliedUniqueEffects = new();
    
    [Header("Set Effect")]
    public readonly SyncDictionary<string, int> currentSetEffectCount = new();
    public readonly SyncDictionary<string, int> currentAppliedSetEffect = new();
    public readonly SyncDictionary<string, int> bonusComboCount = new();
    private List<StatusInstance> setEffectInstancesServer = new();
    public readonly SyncDictionary<string, ComboEffectBase> lastAppliedComboEffects = new();
    
    [Header("Starting Item")]
    public readonly SyncList<ItemMetadata> startingItems = new();
    public List<UniquePairArtifactConvertData> uniquePairArtifactConvertDataServerside = new();
    public readonly SyncDictionary<int, int> uniquePairAddedComboCount = new();
    
    [Header("Item Drop Bonus")]
    public readonly SyncDictionary<string, int> itemDropBonusByCategory = new();
    public readonly SyncDictionary<string, int> itemDropBonusBySemantic = new();

    #region Item

    /// <summary>
    /// Runs on the server and forwards the message name and argument to every client through the
    /// RPC.
    /// </summary>
    [Server]
    public void ServerBroadcastInventoryMessage(string messageName, string arg = "")
    {
        RpcBroadcastInventoryMessage(messageName, arg);
    }

    #endregion

    #region Charm Dependencies

    [Header("Charm Dependencies")]
    public readonly SyncList<DependencyEntry> charmDependencies = new();
 
    /// <summary>
    /// Derived data: position to resolved charm components, rebuilt from charmDependencies and
    /// never edited directly.
    /// </summary>
    private readonly Dictionary<ItemPosition, List<Charm_Basic>> cache = new();


    /// <summary>
    /// Rebuilds the whole cache from the synced list so it is correct whenever any entry changes,
    /// whether on the server or a client.
    /// </summary>
    private void RebuildCache()
    {
        cache.Clear();
        // The server and clients keep separate spawned tables, so the lookup table depends on
        // which side is running.
        var spawned = isServer ? NetworkServer.spawned : NetworkClient.spawned;
        foreach (var d in charmDependencies)
        {
            // Entries whose netId is not spawned on this side are skipped, so the cache may hold
            // fewer charms than the list.
            if (!spawned.TryGetValue(d.charmNetId, out var id)) continue;
            var c = id.GetComponent<Charm_Basic>();
            if (c == null) continue;
            if (!cache.TryGetValue(d.position, out var list)) cache[d.position] = list = new();
            list.Add(c);
        }
    }

    /// <summary>
    /// Ignores which entry changed and does a full rebuild.
    /// </summary>
    private void OnSyncChanged(SyncList<DependencyEntry>.Operation op, int index, DependencyEntry oldItem, DependencyEntry newItem)
    {
        RebuildCache();
    }

    [Server]
    public void AddCharmDependency(ItemPosition position, Charm_Basic charm)
    {
        // A charm without a network identity has no netId to store, so it is ignored.
        if (charm == null || charm.netIdentity == null) return;
        var e = new DependencyEntry { position = position, charmNetId = charm.netIdentity.netId };
        // Skips an identical entry, so one charm is recorded at most once per position.
        if (charmDependencies.Contains(e)) return;
        charmDependencies.Add(e);
    }

    [Server]
    public void RemoveCharmDependency(ItemPosition position, Charm_Basic charm)
    {
        if (charm == null || charm.netIdentity == null) return;
        uint id = charm.netIdentity.netId;
        // Removes only the first match found from the end, which is one entry per call.
        for (var i = charmDependencies.Count - 1; i >= 0; i--)
        {
            var d = charmDependencies[i];
            if (d.charmNetId != id || !d.position.Equals(position)) continue;
            charmDependencies.RemoveAt(i);
            return;
        }
    }

    public IReadOnlyList<Charm_Basic> GetCharmDependencies(ItemPosition position)
    {
        // Positions with no dependencies return emptyList instead of null, so callers can iterate
        // the result without a null check.
        return cache.TryGetValue(position, out var list) ? list : emptyList;
    }

    #endregion
}
