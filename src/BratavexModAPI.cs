/*
 * Static hub between the game and add-ons. Add-ons subscribe to the public events, and game code
 * calls the internal Load/Notify methods to raise them. Each raise calls the subscribers one by
 * one inside its own try, so an exception in one add-on is logged and the remaining subscribers
 * still run. GetDebuff works differently: it asks only the most recent subscriber for a
 * replacement debuff and drops that subscriber if it throws. The file also adds and removes
 * network prefabs in the spawn list of Mirror's NetworkManager.singleton, and ClearAll drops every
 * subscription.
 */
using Mirror;
using System;
using System.Collections.Generic;
using UnityEngine;

public static class BratavexModAPI
{
    public const string WORK_IN_PROGRESS_README = "The MOD System is still under development. Most features are not work properly yet.";
    public const string WORK_IN_PROGRESS_README_URL = "https://studio.example/mod-api";
    /// <summary>
    /// Used as the log prefix by most of the invoke helpers here.
    /// </summary>
    public const string NAME = "BratavexMod";

    // ── Generic Invoke Helpers ────────────────────────────────

    private static void SafeInvoke(Action action, string eventName)
    {
        // A null delegate means there are no subscribers, so nothing is raised.
        if (action == null) return;
        // Calling each entry of the invocation list separately keeps one throwing handler from
        // skipping the handlers after it, which a plain action() call would do.
        foreach (var d in action.GetInvocationList())
        {
            try { ((Action)d)(); }
            catch (Exception e) { Debug.LogError($"[{NAME}] {eventName} mod error: {e}"); }
        }
    }

    /// <summary>
    /// Same per-subscriber isolation as SafeInvoke, for events with one argument.
    /// </summary>
    private static void SafeInvokeT<T>(Action<T> action, T arg, string eventName)
    {
        if (action == null) return;
        foreach (var d in action.GetInvocationList())
        {
            try { ((Action<T>)d)(arg); }
            catch (Exception e) { Debug.LogError($"[ModAPI] {eventName} 모드 로드 실패: {e}"); }
        }
    }

    /// <summary>
    /// Three-argument version, used by the floor allocation events.
    /// </summary>
    private static void SafeInvoke3<T1, T2, T3>(Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3, string eventName)
    {
        if (action == null) return;
        foreach (var d in action.GetInvocationList())
        {
            try { ((Action<T1, T2, T3>)d)(arg1, arg2, arg3); }
            catch (Exception e) { Debug.LogError($"[{NAME}] {eventName} mod error: {e}"); }
        }
    }

    // ── Public Events ─────────────────────────────────────────

    public static event Action OnLoadMiracleDatabase;
    public static event Action OnLoadWeaponDatabase;
    public static event Action OnLoadStatusDatabase;
    public static event Action OnLoadItemDatabase;
    public static event Action OnLoadKeywordDatabase;
    public static event Action OnLoadPassiveDatabase;
    public static event Action OnLoadCostumeDatabase;
    public static event Action OnLoadPropDatabase;
    /// <summary>
    /// Raised through NotifyAllModDatabasesReady, separately from the per-database events.
    /// </summary>
    public static event Action OnAllDatabasesReady;
    public static event Action<BratavexModLocalizationContext> OnLocalizationReady;
    public static event Action<string, string, FloorGenerator> OnFloorAllocatedServerside;
    public static event Action<string, string, FloorGenerator> OnFloorAllocatedClientside;
    public static event Action<PlayerAvatar, DamageInstance> OnPlayerEvade;
    /// <summary>
    /// A Func event: GetDebuff uses only the return value of the last subscriber.
    /// </summary>
    public static event Func<CharacterDebuff, UnitAvatar, CharacterDebuff> OnGetDebuff;

    // ── Internal Notify Methods ───────────────────────────────

    internal static void LoadModMiracleDatabase() => SafeInvoke(OnLoadMiracleDatabase, "Miracle");
    internal static void LoadModWeaponDatabase() => SafeInvoke(OnLoadWeaponDatabase, "Weapon");
    internal static void LoadModStatusDatabase() => SafeInvoke(OnLoadStatusDatabase, "Status");
    internal static void LoadModItemDatabase() => SafeInvoke(OnLoadItemDatabase, "Item");
    internal static void LoadModKeywordDatabase() => SafeInvoke(OnLoadKeywordDatabase, "Keyword");
    internal static void LoadModPassiveDatabase() => SafeInvoke(OnLoadPassiveDatabase, "Passive");
    internal static void LoadModCostumeDatabase() => SafeInvoke(OnLoadCostumeDatabase, "Costume");
    internal static void LoadModPropDatabase() => SafeInvoke(OnLoadPropDatabase, "Prop");
    internal static void NotifyAllModDatabasesReady() => SafeInvoke(OnAllDatabasesReady, "AllReady");

    internal static void NotifyLocalizationReady(BratavexModLocalizationContext ctx)
        => SafeInvokeT(OnLocalizationReady, ctx, "Localization");

    /// <summary>
    /// Passes the guid, floor name and generator through unchanged to every subscriber.
    /// </summary>
    internal static void NotifyFloorAllocatedServerside(string guid, string floorName, FloorGenerator generator)
        => SafeInvoke3(OnFloorAllocatedServerside, guid, floorName, generator, "FloorAllocatedServerside");

    /// <summary>
    /// Client-side counterpart with the same arguments.
    /// </summary>
    internal static void NotifyFloorAllocatedClientside(string guid, string floorName, FloorGenerator generator)
        => SafeInvoke3(OnFloorAllocatedClientside, guid, floorName, generator, "FloorAllocatedClientside");

    internal static void NotifyPlayerEvade(PlayerAvatar player, DamageInstance damage)
    {
        // Written out inline, but follows the same per-subscriber try pattern as the helpers.
        if (OnPlayerEvade == null) return;
        foreach (var d in OnPlayerEvade.GetInvocationList())
        {
            try { ((Action<PlayerAvatar, DamageInstance>)d)(player, damage); }
            catch (Exception e) { Debug.LogError($"[{NAME}] PlayerEvade mod error: {e}"); }
        }
    }

    internal static CharacterDebuff GetDebuff(CharacterDebuff debuffPrefab, UnitAvatar caster)
    {
        // With no subscribers, the original prefab is used unchanged.
        if (OnGetDebuff == null) return debuffPrefab;

        Delegate[] delegates = OnGetDebuff.GetInvocationList();
        // Only the last delegate in the invocation list is called; earlier subscribers get no say.
        var lastDelegate = (Func<CharacterDebuff, UnitAvatar, CharacterDebuff>)delegates[delegates.Length - 1];

        try
        {
            // A null return falls back to the original prefab.
            return lastDelegate(debuffPrefab, caster) ?? debuffPrefab;
        }
        catch (Exception)
        {
            // A throwing subscriber is unsubscribed, so the next call reaches the one before it.
            // For example, with A then B subscribed, B throws once and the prefab is returned;
            // later calls run A.
            OnGetDebuff -= lastDelegate;
            return debuffPrefab;
        }
    }

    // ── Network Prefab Registration ───────────────────────────

    /// <summary>
    /// NetworkManager에 네트워크 프리팹을 등록합니다.
    /// </summary>
    public static bool RegisterNetworkPrefab(GameObject prefab)
    {
        if (prefab == null)
        {
            Debug.LogError("[BratavexMod] RegisterNetworkPrefab: prefab이 null입니다.");
            return false;
        }

        // Mirror spawns only objects with a NetworkIdentity, so prefabs without one are refused.
        if (!prefab.TryGetComponent<NetworkIdentity>(out _))
        {
            Debug.LogError($"[BratavexMod] RegisterNetworkPrefab: '{prefab.name}'에 NetworkIdentity 컴포넌트가 없습니다. 네트워크 프리팹에는 NetworkIdentity가 필요합니다.");
            return false;
        }

        // Needs a live NetworkManager; calling before one exists returns false.
        var networkManager = NetworkManager.singleton;
        if (networkManager == null)
        {
            Debug.LogError("[BratavexMod] RegisterNetworkPrefab: NetworkManager가 아직 초기화되지 않았습니다.");
            return false;
        }

        // A duplicate returns false, so RegisterNetworkPrefabs counts only prefabs that were newly
        // added.
        if (networkManager.spawnPrefabs.Contains(prefab))
        {
            Debug.LogWarning($"[BratavexMod] RegisterNetworkPrefab: '{prefab.name}'은 이미 등록되어 있습니다.");
            return false;
        }

        networkManager.spawnPrefabs.Add(prefab);
        Debug.Log($"[BratavexMod] RegisterNetworkPrefab: '{prefab.name}' 등록 완료.");
        return true;
    }

    /// <summary>
    /// 여러 네트워크 프리팹을 한 번에 등록합니다.
    /// </summary>
    public static int RegisterNetworkPrefabs(IEnumerable<GameObject> prefabs)
    {
        // Example: given three prefabs, one without a NetworkIdentity and one already registered,
        // the result is 1.
        int registered = 0;
        foreach (var prefab in prefabs)
        {
            if (RegisterNetworkPrefab(prefab))
                registered++;
        }
        return registered;
    }

    /// <summary>
    /// NetworkManager에서 네트워크 프리팹을 제거합니다.
    /// </summary>
    public static bool UnregisterNetworkPrefab(GameObject prefab)
    {
        if (prefab == null) return false;

        var networkManager = NetworkManager.singleton;
        if (networkManager == null) return false;

        // List.Remove removes the first match and returns false when the prefab isn't listed, in
        // which case nothing is logged.
        bool removed = networkManager.spawnPrefabs.Remove(prefab);
        if (removed)
            Debug.Log($"[BratavexMod] UnregisterNetworkPrefab: '{prefab.name}' 제거 완료.");

        return removed;
    }

    // ── Lifecycle ─────────────────────────────────────────────

    internal static void ClearAll()
    {
        // Every event is reset here, so no subscriber survives
        // ClearAll.
        OnLoadMiracleDatabase   = null;
        // Prefabs added through RegisterNetworkPrefab are not touched here and stay in
        // spawnPrefabs.
        OnLoadWeaponDatabase    = null;
        OnLoadStatusDatabase    = null;
        OnLoadItemDatabase      = null;
        OnLoadKeywordDatabase   = null;
        OnLoadPassiveDatabase   = null;
        OnLoadCostumeDatabase   = null;
        OnLoadPropDatabase      = null;
        OnAllDatabasesReady     = null;
        OnLocalizationReady     = null;
        OnFloorAllocatedServerside = null;
        OnFloorAllocatedClientside = null;
        OnPlayerEvade           = null;
        OnGetDebuff             = null;
    }
}
