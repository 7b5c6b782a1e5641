/*
 * Runs the server and client side of a co-op run on top of Mirror's NetworkManager. On server
 * start it wipes the per-session rejoin state, reloads the saved whitelist and bans, spawns the
 * dungeon, and calls NewGame, which picks the starting chapter from save switches. A remote
 * connection must be marked version-approved within 20 seconds and before AddPlayer, or it is
 * dropped. When a player leaves, the server saves that player's session and keeps their
 * Sephirite/TabletMix_Personal objects and unacquired exp under their player guid, for a rejoin to
 * take back or a ban to destroy. isShuttingDown mutes saving, preserving and client UI work while
 * going to the title screen or quitting.
 */
using HeathenEngineering.SteamworksIntegration;
using Mirror;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static UnityEngine.Rendering.DebugUI;

public class BratavexNetworkManager : NetworkManager
{
    public int leaveLobbyMessageFlag = 0;
    public LocalizedString differentVersionErrorMessage = new LocalizedString("UI_Multiplayer_Error_DifferentVersion");

    // 커맨드라인 -allow_rejoin 여부. 최초 평가 후 캐시한다.
    private static bool? _allowRejoinCache;
    /// <summary>
    /// The scan runs once per process. The result is cached even when it is false or an exception
    /// was logged, so the flag cannot change later in the session. The match ignores case, so
    /// "-ALLOW_REJOIN" also turns it on.
    /// </summary>
    public static bool AllowRejoin
    {
        get
        {
            if (_allowRejoinCache.HasValue) return _allowRejoinCache.Value;
            bool result = false;
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                if (args != null)
                {
                    foreach (string a in args)
                    {
                        if (string.Equals(a, "-allow_rejoin", StringComparison.OrdinalIgnoreCase))
                        {
                            result = true;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            _allowRejoinCache = result;
            return result;
        }
    }

    // 재접속 화이트리스트 (서버 전용, guid 기반)
    readonly HashSet<string> rejoinWhitelist = new HashSet<string>();

    // 영구 재접속 금지 guid. 세이브에 기록되고, RestoreRejoinWhitelistFromSave 에서 화이트리스트 복원 시 제외된다.
    readonly HashSet<string> bannedRejoinGuids = new HashSet<string>();

    // 버전 핸드셰이크를 통과한 연결 ID. AddPlayer 시 확인.
    readonly HashSet<int> versionApprovedConnIds = new HashSet<int>();

    /// <summary>
    /// Guids flagged by MarkPendingRejoin and cleared by ConsumePendingRejoin, BanRejoinGuid,
    /// ClearRunScopedRejoinState and OnStartServer.
    /// </summary>
    readonly HashSet<string> pendingRejoinGuids = new HashSet<string>();

    public override void Awake()
    {
        // Turned off so that an exception thrown while handling a connection's message does not by
        // itself make Mirror drop that connection.
        exceptionsDisconnect = false;
        base.Awake();
    }

    public override void OnStopServer()
    {
        // Pairs with the Subscribe in OnStartServer. OnStopClient skips its own Unsubscribe while
        // a server is active, so on a host this call is the one that ends the subscription.
        PelvaRex.ExceptionDisconnectReporter.Unsubscribe();
        base.OnStopServer();
    }

    public override void OnStartServer()
    {
        base.OnStartServer();

        PelvaRex.ExceptionDisconnectReporter.Subscribe();
        Debug.Log("서버 최초 시작");
        // Static, so it is shared by every manager instance and reset at each server start.
        serverPlayerIndex = 0;

        // Every rejoin table is emptied before RestoreRejoinWhitelistFromSave runs. Doing it
        // afterwards would wipe the guids and bans just restored, and skipping it would let a
        // previous server session's state carry over.
        rejoinWhitelist.Clear();
        pendingRejoinGuids.Clear();
        bannedRejoinGuids.Clear();
        versionApprovedConnIds.Clear();
        preservedObjectsByGuid.Clear();
        preservedExpByGuid.Clear();
        isShuttingDown = false;
        RestoreRejoinWhitelistFromSave();

        // NewGame dereferences DungeonManager.Instance, so the dungeon object is instantiated and
        // network-spawned first.
        NetworkServer.Spawn(Instantiate(dungeonPrefab).gameObject);
        NewGame();
    }

    // 화이트리스트를 TMP run 세이브에서 복원
    void RestoreRejoinWhitelistFromSave()
    {
        // Nothing is restored without a save version, a current run, or a run flagged RunStarted;
        // in those cases the whitelist stays empty.
        if (SaveManager.SaveVersion == 0) return;
        if (SaveManager.CurrentRun == null) return;
        if (!SaveManager.CurrentRun.GetBool("RunStarted", false)) return;

        // Bans are stored as one string of bracketed guids, such as "[g1][g2]". Matching "[" +
        // guid + "]" stops a partial hit: guid "g" does not match "[g1]".
        string banned = SaveManager.CurrentRun.GetString(BannedRejoinGuidsRunKey, "");

        // Slots 0 to SavedPlayerCount-1 are read as Player{i}Guid; blank slots are skipped.
        int count = SaveManager.CurrentRun.GetInt("SavedPlayerCount", 0);
        for (int i = 0; i < count; i++)
        {
            string guid = SaveManager.CurrentRun.GetString($"Player{i}Guid", "");
            if (string.IsNullOrWhiteSpace(guid)) continue;
            // A banned guid is recorded in bannedRejoinGuids and never whitelisted, so
            // IsRejoinBanned still refuses it after a server restart.
            if (banned.Contains("[" + guid + "]"))
            {
                bannedRejoinGuids.Add(guid);
                Debug.Log($"RestoreRejoinWhitelistFromSave: slot={i}, guid={guid} — banned(kicked), skip");
                continue;
            }

            AddToRejoinWhitelist(guid);
            Debug.Log($"RestoreRejoinWhitelistFromSave: slot={i}, guid={guid}");
        }
    }

    // ─── Rejoin whitelist / 강제 퇴장 헬퍼 ───────────────────────────
    public bool IsInRejoinWhitelist(string playerGuid)
    {
        // A null or blank guid is never reported as whitelisted, and AddToRejoinWhitelist ignores
        // it.
        if (string.IsNullOrWhiteSpace(playerGuid)) return false;
        return rejoinWhitelist.Contains(playerGuid);
    }

    public void AddToRejoinWhitelist(string playerGuid)
    {
        if (string.IsNullOrWhiteSpace(playerGuid)) return;
        rejoinWhitelist.Add(playerGuid);
    }

    public void ClearRejoinWhitelist()
    {
        rejoinWhitelist.Clear();
    }

    public bool IsRejoinBanned(string playerGuid)
    {
        if (string.IsNullOrWhiteSpace(playerGuid)) return false;
        return bannedRejoinGuids.Contains(playerGuid);
    }

    /// <summary>
    /// Adds the guid to the bans and takes it out of the whitelist and the pending set. It writes
    /// the ban into the run save at most once. It then destroys the player's preserved objects and
    /// drops their stored exp, so a banned player has nothing left to reclaim.
    /// </summary>
    public void BanRejoinGuid(string playerGuid)
    {
        if (string.IsNullOrWhiteSpace(playerGuid)) return;
        bannedRejoinGuids.Add(playerGuid);
        rejoinWhitelist.Remove(playerGuid);
        // pending rejoin 도 함께 정리.
        pendingRejoinGuids.Remove(playerGuid);

        // 금지 목록을 SaveManager.CurrentRun 에 기록.
        if (SaveManager.CurrentRun != null)
        {
            string banned = SaveManager.CurrentRun.GetString(BannedRejoinGuidsRunKey, "");
            // Prevents a duplicate entry when the same guid is banned twice.
            if (!banned.Contains("[" + playerGuid + "]"))
            {
                SaveManager.CurrentRun.SetString(BannedRejoinGuidsRunKey, banned + "[" + playerGuid + "]");
            }
        }

        // Preserved identities that no longer exist are skipped. The whole entry is removed either
        // way.
        if (preservedObjectsByGuid.TryGetValue(playerGuid, out var preserved))
        {
            foreach (var po in preserved)
            {
                if (po.id != null)
                    NetworkServer.Destroy(po.id.gameObject);
            }
            preservedObjectsByGuid.Remove(playerGuid);
        }
        preservedExpByGuid.Remove(playerGuid);
        Debug.Log($"BanRejoinGuid: {playerGuid}");
    }

    // guid 로 현재 접속 중인 플레이어 / 연결 찾기
    public bool IsGuidCurrentlyConnected(string playerGuid)
    {
        if (string.IsNullOrWhiteSpace(playerGuid)) return false;
        // Linear scan of PlayerSpawner.MultiplayerList that skips null entries. The first spawner
        // with a matching guid counts.
        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            if (spawner == null) continue;
            if (spawner.playerGuid == playerGuid) return true;
        }
        return false;
    }

    public NetworkConnectionToClient FindConnectionByGuid(string playerGuid)
    {
        if (string.IsNullOrWhiteSpace(playerGuid)) return null;
        foreach (var spawner in PlayerSpawner.MultiplayerList)
        {
            if (spawner == null) continue;
            // Returns the connection of the first matching spawner, or null when no spawner
            // matches or the guid is blank.
            if (spawner.playerGuid == playerGuid) return spawner.connectionToClient;
        }
        return null;
    }

    // ─── Version handshake tracking ─────────────────────
    public void MarkVersionApproved(int connectionId)
    {
        // Duplicates are harmless in the set. OnServerDisconnect removes the id, so a reused
        // connection id has to pass the handshake again.
        versionApprovedConnIds.Add(connectionId);
    }

    public void MarkPendingRejoin(string playerGuid)
    {
        if (string.IsNullOrWhiteSpace(playerGuid)) return;
        pendingRejoinGuids.Add(playerGuid);
    }

    public bool ConsumePendingRejoin(string playerGuid)
    {
        if (string.IsNullOrWhiteSpace(playerGuid)) return false;
        // HashSet.Remove returns true only when the guid was present. Each MarkPendingRejoin is
        // therefore consumed by exactly one call, and a second call returns false.
        return pendingRejoinGuids.Remove(playerGuid);
    }

    /// <summary>
    /// Removes the guid's entry before returning, so the objects are handed out only once and a
    /// second call returns false. The returned list is new and holds only the identities, not their
    /// floor guids. After DestroyPreservedObjectsOnFloor emptied the entry, this still returns true
    /// with an empty list.
    /// </summary>
    public bool TryTakePreservedObjects(string playerGuid, out List<NetworkIdentity> objects)
    {
        objects = null;
        if (string.IsNullOrWhiteSpace(playerGuid)) return false;
        if (!preservedObjectsByGuid.TryGetValue(playerGuid, out var preserved)) return false;
        preservedObjectsByGuid.Remove(playerGuid);

        objects = new List<NetworkIdentity>(preserved.Count);
        foreach (var item in preserved)
        {
            objects.Add(item.id);
        }
        return true;
    }

    public int TakePreservedExp(string playerGuid)
    {
        if (string.IsNullOrWhiteSpace(playerGuid)) return 0;
        // Returns the accumulated amount once and then 0, because the entry is removed.
        if (!preservedExpByGuid.TryGetValue(playerGuid, out var amount)) return 0;
        preservedExpByGuid.Remove(playerGuid);
        return amount;
    }

    public void DestroyPreservedObjectsOnFloor(string floorGuid)
    {
        if (string.IsNullOrWhiteSpace(floorGuid)) return;

        // Walks every player's list backwards so RemoveAt does not skip entries. Example for floor
        // f1 with [A(f1), B(f2), C(f1)]: i=2 removes C, i=1 keeps B, i=0 removes A, leaving [B].
        // Matching entries are removed even when their identity is gone or not server-side, but
        // only live server identities are destroyed. Emptied lists stay in the dictionary.
        foreach (var preserved in preservedObjectsByGuid.Values)
        {
            for (int i = preserved.Count - 1; i >= 0; i--)
            {
                if (preserved[i].floorGuid != floorGuid) continue;

                var identity = preserved[i].id;
                if (identity != null && identity.isServer)
                {
                    NetworkServer.Destroy(identity.gameObject);
                }
                preserved.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Used by RestartGameCoroutine. It destroys all preserved objects and drops pending rejoins
    /// and stored exp, but leaves the whitelist and the bans in place.
    /// </summary>
    void ClearRunScopedRejoinState()
    {
        pendingRejoinGuids.Clear();

        foreach (var preserved in preservedObjectsByGuid.Values)
        {
            foreach (var item in preserved)
            {
                if (item.id != null && item.id.isServer)
                    NetworkServer.Destroy(item.id.gameObject);
            }
        }
        preservedObjectsByGuid.Clear();
        preservedExpByGuid.Clear();
    }

    public override void OnServerConnect(NetworkConnectionToClient conn)
    {
        base.OnServerConnect(conn);

        // 버전 핸드셰이크 watchdog: 로컬(host) 연결 제외, 신규 연결이 20초 내 미인증 시 끊음
        if (conn != NetworkServer.localConnection)
        {
            // The host's local connection never gets a watchdog, because OnServerAddPlayer does
            // not require it to be approved.
            StartCoroutine(HandshakeTimeoutWatchdog(conn));
        }

        if (GameTimeManager.Instance)
        {
            // The pause state is recomputed whenever a connection joins, and again when one
            // leaves.
            GameTimeManager.Instance.UpdatePauseState();
        }
    }

    System.Collections.IEnumerator HandshakeTimeoutWatchdog(NetworkConnectionToClient conn)
    {
        // After 20 seconds the connection is dropped only if it still exists, is not the host's,
        // is still listed in NetworkServer.connections, and was never marked approved.
        yield return new WaitForSeconds(20f);
        if (conn == null) yield break;
        if (conn == NetworkServer.localConnection) yield break;
        if (!NetworkServer.connections.ContainsKey(conn.connectionId)) yield break;
        if (versionApprovedConnIds.Contains(conn.connectionId)) yield break;

        Debug.LogWarning($"Handshake timeout: disconnecting unverified connection {conn.connectionId}");
        conn.Disconnect();
    }

    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        // 서버 측 이중 방어선
        if (conn != NetworkServer.localConnection && !versionApprovedConnIds.Contains(conn.connectionId))
        {
            Debug.LogWarning($"Reject AddPlayer from unverified connection {conn.connectionId} (no version handshake)");
            conn.Disconnect();
            return;
        }

        // 층 진입은 기본 Mirror 방식으로 처리한다.
        base.OnServerAddPlayer(conn);
    }

    /// <summary>
    /// The order matters. The session save and PreserveOwnedRejoinables both read conn.identity and
    /// its PlayerSpawner, so they run before base.OnServerDisconnect. Mirror's base handler
    /// destroys the connection's player and the objects it owns.
    /// </summary>
    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // 실제 서버 disconnect 시 즉시 세션 저장
        TempSavePlayerSessionsBeforeDisconnect(conn);

        // Clean Up
        if (conn != null)
        {
            versionApprovedConnIds.Remove(conn.connectionId);
            if (conn != null && conn.identity != null && DungeonManager.Instance != null)
            {
                // Floor occupancy is keyed by the player's netId, so it has to be released while
                // conn.identity still exists.
                DungeonManager.Instance.RemovePlayerFloorOccupancy(conn.identity.netId);
            }

            PreserveOwnedRejoinables(conn);
        }

        base.OnServerDisconnect(conn);

        try
        {
            Debug.Log($"Server : disconnected {conn}");
            // The game-over check needs the host connection at key 0 with a PlayerSpawner. If
            // either is missing it returns early, which also skips the pause-state update below.
            if (NetworkServer.connections.Count > 0)
            {
                if (NetworkServer.connections.TryGetValue(0, out var hostConnection) == false || hostConnection == null || hostConnection.identity == null)
                {
                    return;
                }
                if (hostConnection.identity.TryGetComponent(out PlayerSpawner hostSpawner) == false)
                {
                    return;
                }

                // Counts other connections whose player has a UnitAvatar that is not dead.
                // Example: the host is dead and the only living client leaves, so the count is 0
                // and RpcGameOver is sent through the host's spawner.
                int livingPlayerCount = 0;
                foreach (var item in NetworkServer.connections)
                {
                    if (item.Value == null) continue;
                    if (item.Value == conn) continue;                                    // 방금 끊긴 conn 자체 제외
                    if (item.Value.identity == null) continue;
                    if (item.Value.identity.TryGetComponent(out UnitAvatar unit) == false) continue;
                    if (unit.IsDead) continue;
                    livingPlayerCount += 1;
                }

                if (livingPlayerCount == 0)
                {
                    hostSpawner.RpcGameOver();
                }
            }

            if (GameTimeManager.Instance)
            {
                GameTimeManager.Instance.UpdatePauseState();
            }
        }
        catch (Exception ex)
        {
            // Only the message is logged; the stack trace is not.
            Debug.LogError("Error occurred while OnServerDisconnect : " + ex.Message);
        }
    }

    // 실제 서버 disconnect 직전 플레이어 1명의 현재 세션 데이터를 TMP run 저장에 기록한다.
    void TempSavePlayerSessionsBeforeDisconnect(NetworkConnectionToClient conn)
    {
        // No session is written while shutting down, without a started run, or in a demo build.
        if (isShuttingDown) return;
        if (SaveManager.Current == null || SaveManager.CurrentRun == null) return;
        if (!SaveManager.CurrentRun.GetBool("RunStarted", false)) return;

        if (PlayerSpawner.MultiplayerList.Count == 1) return; // 마지막 플레이어는 저장하지 않음
        if (ScreenFader.Instance && ScreenFader.Instance.DemoBuild) return; // 데모 빌드는 저장 안 함

        // 서버 자신이 소유한 플레이어는 제외
        if (conn != null && conn.identity != null && !conn.identity.isOwned)
        {
            PlayerSpawner playerSpawner = conn.identity.GetComponent<PlayerSpawner>();
            if (playerSpawner)
            {
                playerSpawner.SaveCurrentSessionData();
            }
        }
    }

    void PreserveOwnedRejoinables(NetworkConnectionToClient conn)
    {
        // Nothing is kept during shutdown, outside a started run, or for a player without a
        // PlayerSpawner or guid.
        if (isShuttingDown || conn == null || conn.identity == null) return;
        if (SaveManager.CurrentRun == null || !SaveManager.CurrentRun.GetBool("RunStarted", false)) return;
        if (!conn.identity.TryGetComponent(out PlayerSpawner spawner)) return;
        if (string.IsNullOrWhiteSpace(spawner.playerGuid)) return;

        string guid = spawner.playerGuid;
        // 플레이어의 PlayerAvatar.currentFloorGuid 를 보존 층으로 사용.
        string floorGuid = spawner.PlayerAvatar != null ? spawner.PlayerAvatar.currentFloorGuid : null;
        LevelController playerLevelController = conn.identity.GetComponent<LevelController>();

        try
        {
            // conn.owned is copied first because RemoveClientAuthority below takes objects out of
            // the connection's owned set, and changing a collection while enumerating it throws.
            foreach (var identity in new List<NetworkIdentity>(conn.owned))
            {
                if (identity == null) continue;

                // Sephirites skipped here keep their client authority, so they stay with the
                // connection through base.OnServerDisconnect.
                if (identity.GetComponent<Sephirite>() is Sephirite sephirite &&
                    playerLevelController != null && playerLevelController.levelUpQueue.Contains(sephirite))
                {
                    // 레벨업 대기열에 있는 세피라이트는 보존하지 않는다.
                    continue;
                }

                // Only Sephirite or TabletMix_Personal objects are preserved. Every other owned
                // object is left to the base disconnect handling.
                bool isRejoinableOwned = identity.GetComponent<Sephirite>() != null
                                      || identity.GetComponent<TabletMix_Personal>() != null;
                if (!isRejoinableOwned) continue;

                // Without client authority the object is no longer in the connection's owned set,
                // so Mirror's disconnect cleanup does not destroy it. It remains a server object
                // until a rejoin takes it, a ban, floor clear or restart destroys it.
                identity.RemoveClientAuthority();

                if (!preservedObjectsByGuid.TryGetValue(guid, out var preserved))
                {
                    preserved = new List<PreservedRejoinable>();
                    preservedObjectsByGuid[guid] = preserved;
                }
                preserved.Add(new PreservedRejoinable(identity, floorGuid));
            }

            int preservedExp = Exp.SumUnacquiredAmountForConnection(conn);
            if (preservedExp > 0)
            {
                // Exp accumulates across disconnects. For example, 30 already stored plus 20 now
                // gives 50 for that guid.
                preservedExpByGuid.TryGetValue(guid, out int existingExp);
                preservedExpByGuid[guid] = existingExp + preservedExp;
            }

            // The count is the player's total list across all their disconnects, not only this
            // one.
            int preservedCount = preservedObjectsByGuid.TryGetValue(guid, out var log) ? log.Count : 0;
            if (preservedCount > 0 || preservedExp > 0)
            {
                Debug.Log($"PreserveOwnedRejoinables: guid={guid}, sephirite={preservedCount}, exp={preservedExp}");
            }
        }
        catch (Exception ex)
        {
            // If an exception stops the loop, objects already preserved stay in the table.
            Debug.LogError("Error in PreserveOwnedRejoinables: " + ex.Message);
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();

        // Resets the self-leave flags and the shutdown flag so that a new client session starts on
        // the default disconnect path.
        requestSelfLeave = false;
        selfLeaveToGameOver = false;
        isShuttingDown = false;
        PelvaRex.ExceptionDisconnectReporter.Subscribe();

        Debug.Log("Start Client, network server active state is " + NetworkServer.active.ToString());
    }

    public override void OnStopClient()
    {
        // On a host the server side still needs the subscription; OnStopServer removes it.
        if (!NetworkServer.active)
        {
            PelvaRex.ExceptionDisconnectReporter.Unsubscribe();
        }

        base.OnStopClient();
    }

    public override void OnClientConnect()
    {
        base.OnClientConnect();
        if (GameTimeManager.Instance)
        {
            GameTimeManager.Instance.UpdatePauseState();
        }

        HideConnectingScreen();     // 연결 성공 시 즉시 스크린 OFF
    }

    // Steam 로비에 있으면 나간다.
    private void LeaveSteamLobby()
    {
        try
        {
            GameObject sm = SingletonObject.Find("SteamManager");
            if (sm == null || !HeathenEngineering.SteamworksIntegration.API.App.Initialized) return;
            if (!sm.TryGetComponent<HeathenEngineering.SteamworksIntegration.LobbyManager>(out var lm)) return;
            if (!lm.HasLobby) return;
            lm.Leave();
        }
        catch { }
    }

    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();

        HideConnectingScreen();     // 접속 실패/끊김 시에도 강제 OFF
        // During app quit or a title transition the method returns right after hiding the
        // connecting screen, skipping the stash and the UI work below.
        if (IsShuttingDownNow)
        {
            return; // 앱 종료/에디터 플레이 중지 중의 disconnect는 stale UI 호출을 피한다.
        }
        Debug.Log("Client Disonnect");
        try
        {
            // 재접속을 위해 들고 온 Sapphire 보관
            if (AllowRejoin && !requestSelfLeave && BratavexNetworkAuthenticator.AccessDeny_InDungeon
                && NetworkClient.localPlayer != null
                && NetworkClient.localPlayer.TryGetComponent(out PlayerLocalDataStorage storage))
            {
                storage.StashPendingDisconnectSapphire();
            }

            if (GameTimeManager.Instance)
            {
                GameTimeManager.Instance.UpdatePauseState();
            }

            if (CombatManager.Instance)
            {
                CombatManager.Instance.ResetSession();
            }

            if (UIManager.Instance)
            {
                // For a disconnect the player did not request, every open UI except the game-over
                // label is closed, then a "HOST DISCONNECTED." box is shown.
                if (requestSelfLeave == false)
                {
                    Debug.Log("Close All UI");
                    // Iterates from the end, which keeps the remaining indices valid if closing an
                    // element removes it from its stack.
                    for (int i = UIManager.Instance.AllControlStack.Count - 1; i >= 0; i--)
                    {
                        for (int j = UIManager.Instance.AllControlStack[i].Count - 1; j >= 0; j--)
                        {
                            if (UIManager.Instance.AllControlStack[i][j] is UI_GameOverLabel)
                            {
                                continue;
                            }

                            UIManager.Instance.AllControlStack[i][j].Close();
                        }
                    }

                    // With rejoin allowed, confirming the box always leaves the lobby and loads
                    // the title scene.
                    if (AllowRejoin)
                    {
                        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(
                            "HOST DISCONNECTED.",
                            () =>
                            {
                                LeaveSteamLobby();
                                GoToTitleScene();
                            });
                    }
                    else
                    {
                        // Without rejoin and while IsInDungeon is nonzero, the game-over label is
                        // opened and confirming only leaves the lobby without changing scene.
                        // Outside a dungeon, confirming also goes to the title.
                        if (DungeonManager.Instance && DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("IsInDungeon") != 0)
                        {
                            var unit = UIManager.Instance.GetElement<UI_GameOverLabel>();
                            if (!unit.IsOpened)
                            {
                                unit.Open();
                            }
                            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(
                                "HOST DISCONNECTED.",
                                () =>
                                {
                                    LeaveSteamLobby();
                                });
                        }
                        else
                        {
                            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes("HOST DISCONNECTED.", () =>
                            {
                                LeaveSteamLobby();
                                GoToTitleScene();
                            });
                        }

                        // Reached only on the branch without rejoin, so the last session record is
                        // kept only when rejoin is allowed.
                        SteamInvitation.ClearLastSession();
                    }
                }
                else if (selfLeaveToGameOver == true)
                {
                    Debug.Log("Self leave to game over");
                    for (int i = UIManager.Instance.AllControlStack.Count - 1; i >= 0; i--)
                    {
                        for (int j = UIManager.Instance.AllControlStack[i].Count - 1; j >= 0; j--)
                        {
                            if (UIManager.Instance.AllControlStack[i][j] is UI_GameOverLabel)
                            {
                                continue;
                            }

                            UIManager.Instance.AllControlStack[i][j].Close();
                        }
                    }

                    var unit = UIManager.Instance.GetElement<UI_GameOverLabel>();
                    if (!unit.IsOpened)
                    {
                        unit.Open();
                    }
                }
            }

            // Cleared after every handled disconnect so the next one takes the default path.
            selfLeaveToGameOver = false;
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    public void GoToTitleScene()
    {
        Debug.Log("Go To Title Scene");

        // Already on the title scene means no shutdown mark and no coroutine.
        if (SceneManager.GetActiveScene().name == titleSceneName) return;

        // 코루틴 시작 전에 종료 중으로 표시.
        MarkAsShuttingDown();

        StartCoroutine(GoToTitleSceneCoroutine());
    }

    IEnumerator GoToTitleSceneCoroutine()
    {
        // The static waitForExternalConnect flag blocks a second transition while one is in
        // progress.
        if (SteamInvitation.waitForExternalConnect == true)
        {
            Debug.Log("GoToTitleScene : 이미 외부 연결 대기중");
            yield break;
        }

        SteamInvitation.waitForExternalConnect = true;

        if (ScreenFader.Instance != null)
        {
            ScreenFader.Instance.ClearLoadingScreen();
            // The loading screen is shown fully opaque for the 1.2 second wait before the scene
            // load.
            ScreenFader.Instance.loadingScreenImage.alpha = 1f;
        }

        yield return new WaitForSeconds(1.2f);

        // Checked again because the scene may have changed during the wait.
        if (SceneManager.GetActiveScene().name != titleSceneName)
        {
            SceneManager.LoadScene(titleSceneName);
        }

        isShuttingDown = false;
        SteamInvitation.waitForExternalConnect = false;
    }

    public override void OnServerSceneChanged(string sceneName)
    {
        base.OnServerSceneChanged(sceneName);
        try
        {
            Debug.Log("OnServerSceneChanged");
            // A missing ScreenFader throws here, and the catch below logs it.
            ScreenFader.Instance.ClearLoadingScreen();
            ScreenFader.Instance.loadingScreenImage.alpha = 1f;
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    public override void OnClientSceneChanged()
    {
        base.OnClientSceneChanged();
        try
        {
            Debug.Log("OnClientSceneChanged");
            ScreenFader.Instance.ClearLoadingScreen();
            ScreenFader.Instance.loadingScreenImage.alpha = 1f;
        }
        catch (Exception ex)
        {
            Debug.LogException(ex);
        }
    }

    /// <summary>
    /// Empties the static registries of orbs, exp, dice, money and items, then destroys every
    /// server-spawned object that has none of the listed components. Players, the dungeon manager
    /// and the other listed kinds survive. The spawned values are copied first because
    /// NetworkServer.Destroy removes entries from NetworkServer.spawned.
    /// </summary>
    public void ClearNetworkObjects()
    {
        HPOrb.ClearExpInstances();
        Exp.ClearExpInstances();
        Dice.ClearDiceInstances();
        Money.ClearMoneyInstances();
        Item.ClearItemInstances();

        var items = new List<NetworkIdentity>(NetworkServer.spawned.Values);
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (items[i].TryGetComponent(out NetworkPlayer player1)) continue;
            if (items[i].TryGetComponent(out DungeonManager dun)) continue;
            if (items[i].TryGetComponent(out PlayerAvatarAim p2)) continue;
            if (items[i].TryGetComponent(out AvatarSpawn_Apperance q2)) continue;
            if (items[i].TryGetComponent(out FarmAbility f2)) continue;
            if (items[i].TryGetComponent(out PassiveObjectMetadata f3)) continue;
            if (items[i].TryGetComponent(out Charm_Basic f4)) continue;
            if (items[i].TryGetComponent(out StoneTablet f5)) continue;
            if (items[i].TryGetComponent(out UnitElemental_DarkCloud f6)) continue;
            if (items[i].TryGetComponent(out UnitElemental_FlameGround f7)) continue;
            if (items[i].TryGetComponent(out CharacterBuff f8)) continue;
            if (items[i].TryGetComponent(out CostumeEquipEffect f9)) continue;
            NetworkServer.Destroy(items[i].gameObject);
        }
    }

    /// <summary>
    /// Server-side run setup: repairs switch state, fixes the seed, picks the chapter, builds
    /// faction relations, loads the dungeon, restores the global item stats, sets the time of day
    /// and applies hard mode.
    /// </summary>
    public void NewGame()
    {
        Debug.Log("New Game (Serverside call)");

        // reset
        chapter3And4SaveFileCorrupted = false;

        // 처음으로 돌아가기 연출 특수상황 체크
        if (SwitchManager.GetDestinySwitch(nameof(SwitchNames.Chapter6_DefeatBoss)))
        {
            if (!SwitchManager.GetDestinySwitch(nameof(SwitchNames.Chapter6_Earthquake)))
            {
                Debug.Log($"Chapter6_Earthquake: adjust error state");
                SwitchManager.SetDestinySwitch(nameof(SwitchNames.Chapter6_Earthquake), true);
            }

            if (!SwitchManager.GetDestinySwitch(nameof(SwitchNames.Chapter6_Alert)))
            {
                Debug.Log($"Chapter6_Alert: adjust error state");
                SwitchManager.SetDestinySwitch(nameof(SwitchNames.Chapter6_Alert), true);
            }
        }

        // Get Seed
        if (SaveManager.CurrentRun.ContainsKey("Seed") == false)
        {
            // The seed is generated only when the run has none, so a loaded run keeps its seed.
            // Random.Range with ints excludes the maximum, so int.MaxValue is never produced.
            int seed = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
            SaveManager.CurrentRun.SetInt("Seed", seed);
        }

        int seedAdaptation = SaveManager.CurrentRun.GetInt("Seed", -1);
        Debug.Log($"<color=lime>Seed = {seedAdaptation}</color>");

        // Get Story Index
        int startChapterIndex;
        // A chapter forced through RestartGame overrides every other rule and is written into the
        // run.
        if (forceChapter != -1)
        {
            startChapterIndex = forceChapter;
            SaveManager.CurrentRun.SetInt("CurrentGame", startChapterIndex);
        }
        else if (SaveManager.CurrentRun.ContainsKey("CurrentGame") == false)
        {
            // Chapter selection runs only for a run with no CurrentGame. Branches are tested in
            // order: PrologueClear unset gives 0, then any chapter 3 clear, then Chapter2Clear
            // gives 13, Chapter1Clear gives 9, FirstDeathCutScene gives 7, and otherwise 6.
            int chapter3ClearCount = SaveManager.Current.GetInt("Chapter3ClearCount", 0);

            if (SwitchManager.GetDestinySwitch(nameof(SwitchNames.MoleScenario)))
            {
                startChapterIndex = 100;
            }
            if (SwitchManager.GetDestinySwitch(nameof(SwitchNames.PrologueClear)) == false)
            {
                startChapterIndex = 0; // 프롤로그로 시작
            }
            else if (chapter3ClearCount > 0)
            {
                if (SwitchManager.GetDestinySwitch(nameof(SwitchNames.DeepCave_Hero_Meet_1)) == false ||
                    SwitchManager.GetDestinySwitch(nameof(SwitchNames.DeepCave_Hero_Meet_2)) == false ||
                    SwitchManager.GetDestinySwitch(nameof(SwitchNames.DeepCave_Hero_Meet_3)) == false)
                {
                    startChapterIndex = 12; // 3챕터 엔딩으로 시작
                }

                if (chapter3ClearCount >= 1 && SwitchManager.GetDestinySwitch(nameof(SwitchNames.DeepCave_Hero_Meet_1)) == false)
                {
                    startChapterIndex = 12; // 3챕터 엔딩으로 시작
                }
                else if (chapter3ClearCount >= 2 && SwitchManager.GetDestinySwitch(nameof(SwitchNames.DeepCave_Hero_Meet_2)) == false)
                {
                    startChapterIndex = 12; // 3챕터 엔딩으로 시작
                }
                else if (chapter3ClearCount >= 3 && SwitchManager.GetDestinySwitch(nameof(SwitchNames.DeepCave_Hero_Meet_3)) == false)
                {
                    startChapterIndex = 12; // 3챕터 엔딩으로 시작
                }
                else
                {
                    // Default for this branch. Example: chapter3ClearCount is 3 and all three Meet
                    // switches are set. Every test above fails, so this else runs. Because Meet_3
                    // is set, the start becomes the first main quest node's targetRaceId other
                    // than -1, or 13 if there is none.
                    startChapterIndex = 13;

                    int finalQuestTargetRaceId = 13;
                    List<MainQuestNodeEntity> questArray = QuestDatabase.GetCurrentMainQuestNode(SaveManager.Current);

                    bool criteriaExists = false;
                    foreach (MainQuestNodeEntity q in questArray)
                    {
                        if (!string.IsNullOrWhiteSpace(q.criteria))
                        {
                            Debug.Log($"BratavexNetworkManager : Quest Criteria = {q.criteria}");
                            criteriaExists = true;
                            break;
                        }
                    }

                    foreach (MainQuestNodeEntity q in questArray)
                    {
                        if (q.targetRaceId != -1)
                        {
                            Debug.Log($"minimum quest is {q.name}, target Race ID is {q.targetRaceId}");
                            finalQuestTargetRaceId = q.targetRaceId;
                            break;
                        }
                    }

                    if (SwitchManager.GetDestinySwitch(nameof(SwitchNames.DeepCave_Hero_Meet_3)))
                    {
                        startChapterIndex = finalQuestTargetRaceId;
                    }
                    else if (criteriaExists)
                    {
                        // Without Meet_3, a quest node that has criteria sets the corrupted-save
                        // flag, and the chapter stays 13.
                        chapter3And4SaveFileCorrupted = true;
                    }
                }
            }
            else if (SwitchManager.GetDestinySwitch(nameof(SwitchNames.Chapter2Clear)))
            {
                // Chapter 3's begin cutscene, until its graph marks it seen (its trigger waits for the flag).
                if (SaveManager.Current.GetBool("Chapter3BeginCutScene", true))
                {
                    SaveManager.Current.SetBool("Chapter3BeginCutScene", true);
                    // Cutscene objects are created at (-1000, -1000).
                    Instantiate(chapter3BeginCutScenePrefab, new Vector3(-1000f, -1000f), Quaternion.identity);
                }

                startChapterIndex = 13; // 3챕터로 이동
            }
            else if (SwitchManager.GetDestinySwitch(nameof(SwitchNames.Chapter1Clear)))
            {
                if (SaveManager.Current.GetBool("Chapter2BeginCutSceneEvent", true))
                {
                    Instantiate(chapter2BeginCutScenePrefab, new Vector3(-1000f, -1000f), Quaternion.identity);
                }

                startChapterIndex = 9; // 2챕터로 이동
            }
            else if (SaveManager.Current.GetBool("FirstDeathCutScene"))
            {
                startChapterIndex = 7; // 1챕터 보스 없이 시작
            }
            else
            {
                startChapterIndex = 6; // 1챕터부터 시작
            }

            Debug.Log($"<color=lime>Race ID = {startChapterIndex}</color>");
            SaveManager.CurrentRun.SetInt("CurrentGame", startChapterIndex);
        }
        else
        {
            // An existing run reuses its saved chapter, defaulting to 6. A saved 11 is rewritten
            // to 10 both in memory and in the save.
            startChapterIndex = SaveManager.CurrentRun.GetInt("CurrentGame", 6);

            if (startChapterIndex == 11)
            {
                startChapterIndex = 10; // 랜덤 룰렛으로 건너뜀
                SaveManager.CurrentRun.SetInt("CurrentGame", startChapterIndex);
            }
        }

        // 시나리오 구성
        RaceEntity startRace = RaceDatabase.FindById(startChapterIndex);
        // Faction relations are rebuilt from the chosen race's defaultRelation before the dungeon
        // loads.
        RuntimeFactionManager.Instance.CreateNewRelation(startRace.defaultRelation);

        // dungeon load
        DungeonManager.Instance.LoadDungeon();

        // 저장된 globalItemStatTable 복원
        {
            // Pairs are read from GlobalItemStatCount{i}_Key and GlobalItemStatCount{i}_Value for
            // i from 0 to the saved count minus 1. RestartGameCoroutine empties the table before
            // its NewGame call.
            int globalItemStatCount = SaveManager.CurrentRun.GetInt("GlobalItemStatCount", 0);
            for (int i = 0; i < globalItemStatCount; i++)
            {
                string key = SaveManager.CurrentRun.GetString($"GlobalItemStatCount{i}_Key", "");
                string value = SaveManager.CurrentRun.GetString($"GlobalItemStatCount{i}_Value", "");
                DungeonManager.Instance.globalItemStatTable.Add(key, value);
            }
        }

        // 시간 조정
        if (startChapterIndex == 8 || startChapterIndex == 9)
        {
            DungeonManager.Instance.SetTime(0f);
        }
        else if (SwitchManager.GetDestinySwitch(nameof(SwitchNames.Chapter6_Victory)))
        {
            DungeonManager.Instance.SetTime(SaveManager.Current.GetFloat(nameof(SwitchNames.Chapter6TimeOverride), 0.5f));
        }
        else
        {
            DungeonManager.Instance.SetTime(0.5f);
        }

        HardModeManager.Instance.ActivateHardModeOnServer(startChapterIndex);
    }

    /// <summary>
    /// Guards against overlapping restarts. It stays true until the coroutine finishes, including
    /// its final one-second wait, and calls made meanwhile are ignored.
    /// </summary>
    bool restarting = false;

    public void RestartGame(bool firstDeath = false, int forceChapter = -1)
    {
        if (restarting) return;

        Debug.Log($"리스타트 (forceChapter = {forceChapter})");

        restarting = true;
        // Stored in the field so NewGame reads it; the coroutine resets it to -1 at the end.
        this.forceChapter = forceChapter;
        StartCoroutine(RestartGameCoroutine(firstDeath));
    }
    int forceChapter = -1;

    /// <summary>
    /// Restart sequence: unlock the lobby, reset each player's state, recreate the temporary run
    /// save, optionally record the first death, clear network objects and preserved rejoin state,
    /// run NewGame, then restart every player's spawner.
    /// </summary>
    IEnumerator RestartGameCoroutine(bool firstDeath)
    {
        // 런 종료 시 Steam 로비 비밀번호 해제
        UnlockSteamLobbyAfterRun();


        foreach (KeyValuePair<int, NetworkConnectionToClient> kvp in NetworkServer.connections)
        {
            // Each connection has its own try block, so one player's failure does not stop the
            // reset of the others.
            try
            {
                if (kvp.Value == null || kvp.Value.identity == null)
                {
                    continue;
                }

                // miracle 초기화
                if (kvp.Value.identity.TryGetComponent(out MiracleController mcRestart))
                {
                    mcRestart.ClearMiracle();
                }

                if (kvp.Value.identity.TryGetComponent(out PlayerAvatar player))
                {
                    player.Inventory.ForceRemoveAll();
                    player.Inventory.ClearDungeonTempLevels();
                    player.Inventory.ClearItemDropBonus();
                    player.Inventory.NetworkadaptiveItemDropBonus = 0;

                    player.spawner.consumeFruitSkewerBonus.Clear();
                    player.spawner.NetworkadditionalAdaptiveItemDropBonus = 0;

                    player.savableParameters.Clear();
                    player.ClearBuffs();
                    player.SetMoney(0);



                    player.NetworkreservedMp = 0;
                    player.NetworkreceivedDamage = 0;

                    player.ClearOrphanedStatusInstance();
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("RestartGameCoroutine : Error resetting player data : " + ex.Message + " ///// " + ex.StackTrace);
                Debug.LogException(ex);
            }
        }

        DungeonManager.Instance.globalItemStatTable.Clear();

        // The temporary run file is named after the selected profile plus "TMP". It is deleted and
        // recreated with short waits between the steps.
        string targetPlayerPrefsKey = OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName);

        // TMP 세이브 데이터 초기화
        SaveManager.DeleteFile(targetPlayerPrefsKey + "TMP", true);

        yield return new WaitForSeconds(0.1f);
        SaveManager.CreateNewTMP(targetPlayerPrefsKey);




        yield return new WaitForSeconds(0.1f);

        // Records the first-death flag in the main save. NewGame's chapter selection reads it as
        // index 7 when none of the earlier branches apply.
        if (firstDeath)
        {
            SaveManager.Current.SetBool("FirstDeathCutScene", true);
            SaveManager.Save(true);
        }

        // Old objects and preserved rejoin state are cleared before NewGame, so nothing from the
        // previous run is carried into the new dungeon. The whitelist and the bans are kept.
        ClearNetworkObjects();
        ClearRunScopedRejoinState();

        yield return new WaitForSeconds(0.1f);
        NewGame();


        foreach (KeyValuePair<int, NetworkConnectionToClient> kvp in NetworkServer.connections)
        {
            try
            {
                if (kvp.Value == null || kvp.Value.identity == null)
                {
                    continue;
                }

                // Spawners are restarted only after NewGame has set up the new run.
                if (kvp.Value.identity.TryGetComponent(out PlayerSpawner spawner))
                {
                    spawner.RestartNewGame(firstDeath ? 999 : 0);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("RestartGameCoroutine : Error restarting player : " + ex.Message + " ///// " + ex.StackTrace);
                Debug.LogException(ex);
            }
        }

        yield return new WaitForSeconds(1f);

        forceChapter = -1;
        restarting = false;
    }
    /// <summary>
    /// Only the lobby owner can change it. A null "pw" counts as empty, and the value is written
    /// only when it is not already "open".
    /// </summary>
    void UnlockSteamLobbyAfterRun()
    {
        // 로비 소유자일 때 비밀번호를 "open" 으로 되돌린다.
        try
        {
            GameObject sm = SingletonObject.Find("SteamManager");
            if (sm == null || !HeathenEngineering.SteamworksIntegration.API.App.Initialized) return;
            if (!sm.TryGetComponent<HeathenEngineering.SteamworksIntegration.LobbyManager>(out var lm)) return;
            if (!lm.HasLobby || !lm.Lobby.IsOwner) return;

            HeathenEngineering.SteamworksIntegration.LobbyData lobby = lm.Lobby;
            string pw = lobby["pw"] ?? "";
            if (pw != "open")
            {
                lobby["pw"] = "open";
                Debug.Log($"UnlockSteamLobbyAfterRun: lobby password reset to open");
            }
        }
        catch (Exception e) { Debug.LogError("UnlockSteamLobbyAfterRun: " + e.Message); }
    }

    [Header("ConnectingScreen")]
    public GameObject connectingScreenPrefab;
    /// <summary>
    /// Static and kept across scene loads, so one screen at most exists per process. Show does
    /// nothing if a screen already exists or no prefab is set.
    /// </summary>
    static GameObject connectingScreenInstance;

    public void ShowConnectingScreen()
    {
        if (connectingScreenInstance) return;
        if (connectingScreenPrefab)
        {
            connectingScreenInstance = Instantiate(connectingScreenPrefab);
            DontDestroyOnLoad(connectingScreenInstance);
        }
    }

    public void HideConnectingScreen()
    {
        if (connectingScreenInstance)
        {
            Destroy(connectingScreenInstance);
            connectingScreenInstance = null;
        }
    }

    [Header("CustomScene")]
    public string titleSceneName = "Title";

    public static int serverPlayerIndex;
    public DungeonManager dungeonPrefab;

    // Cut Scene
    [Header("Cut Scene")]
    public GameObject chapter2BeginCutScenePrefab;
    public GameObject chapter3BeginCutScenePrefab;

    /// <summary>
    /// Set when the player leaves deliberately. It suppresses the sapphire stash and the
    /// host-disconnected UI in OnClientDisconnect, and OnStartClient clears it.
    /// </summary>
    public bool requestSelfLeave = false;
    [NonSerialized]
    public bool selfLeaveToGameOver = false;

    /// <summary>
    /// Reset at the start of every NewGame and set only by the chapter 3 branch that finds quest
    /// criteria without Meet_3.
    /// </summary>
    public bool chapter3And4SaveFileCorrupted = false;

    public const string BannedRejoinGuidsRunKey = "BannedRejoinGuids";

    /// <summary>
    /// Set by GoToTitleScene, MarkAsShuttingDown and OnApplicationQuit. Cleared by OnStartServer,
    /// OnStartClient and the end of the title coroutine.
    /// </summary>
    bool isShuttingDown = false;

    public void MarkAsShuttingDown()
    {
        isShuttingDown = true;
    }

    /// <summary>
    /// False whenever the Mirror singleton is not this class.
    /// </summary>
    public static bool IsShuttingDownNow
    {
        get
        {
            return NetworkManager.singleton is BratavexNetworkManager manager &&
                   manager.isShuttingDown;
        }
    }

    /// <summary>
    /// A preserved object together with the floor its owner was on at disconnect, so
    /// DestroyPreservedObjectsOnFloor can clear one floor's leftovers.
    /// </summary>
    struct PreservedRejoinable
    {
        public NetworkIdentity id;
        public string floorGuid;

        public PreservedRejoinable(NetworkIdentity id, string floorGuid)
        {
            this.id = id;
            this.floorGuid = floorGuid;
        }
    }
    /// <summary>
    /// Both tables are keyed by player guid and filled by PreserveOwnedRejoinables.
    /// </summary>
    readonly Dictionary<string, List<PreservedRejoinable>> preservedObjectsByGuid = new Dictionary<string, List<PreservedRejoinable>>();
    readonly Dictionary<string, int> preservedExpByGuid = new Dictionary<string, int>();

    public static float CalculateLatency(NetworkConnectionToClient conn)
    {
        if (conn == null) return 0;

        // Takes 66% of the connection's round-trip time and caps it at 0.25. Examples: rtt 0.3
        // gives 0.198, while rtt 0.5 gives 0.33, which is clamped to 0.25. A null connection gives
        // 0.
        float raw = (float)(conn.rtt * 0.66);
        if (raw > 0.25f) return 0.25f;
        return raw;
    }

    public override void OnApplicationQuit()
    {
        Debug.Log("OnApplicationQuit");
        // Marked before Unsubscribe and base.OnApplicationQuit, so disconnects raised during quit
        // skip session saving, preserving and the client UI.
        isShuttingDown = true;
        PelvaRex.ExceptionDisconnectReporter.Unsubscribe();
        base.OnApplicationQuit();
    }
}
