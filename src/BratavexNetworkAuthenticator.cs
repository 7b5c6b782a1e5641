/*
 * Checks a connecting client's game version and gives it a player GUID that it keeps for rejoining
 * the same run. The client sends a VersionMessage with Application.version and its stored rejoin
 * GUID. The server then either accepts it fresh, accepts a whitelisted rejoin or rejects it, and
 * answers with a VersionResponseMessage. The client stores the returned GUID in PlayerPrefs and
 * calls ClientAccept or ClientReject based on that reply. staleKickInProgressGuids is shared by
 * the server handler and the stale-connection coroutine, so each GUID has at most one kick running
 * at a time.
 */
using Febucci.UI;
using Mirror;
using Steamworks;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 버전 체크 
/// </summary>
public class BratavexNetworkAuthenticator : NetworkAuthenticator
{
    /// <summary>PlayerPrefs: 룸 소유자 PlayerGuid 우선 재접속용</summary>
    public const string LastRejoinGuidPrefKey = "LastRejoinGuid";

    /// <summary>PlayerPrefs: 방장 본인 PlayerGuid (방장 재입장 시 자신 DB에 보상 복구)</summary>
    public const string HostSelfGuidPrefKey = "HostSelfGuid";

    /// <summary>
    /// Any nonzero IsInDungeon value blocks new joins in OnServerVersionMessage, leaving only
    /// whitelisted rejoins; this is false when no DungeonManager instance exists.
    /// </summary>
    public static bool AccessDeny_InDungeon => DungeonManager.Instance != null && DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("IsInDungeon", 0) != 0;

    /// <summary>
    /// Shown on the host's HUD when a client's version differs, filled with the MY_VERSION and
    /// CLIENT_VERSION keywords.
    /// </summary>
    public LocalizedString serversideClientConnectionDenied = new LocalizedString("UI_Multiplayer_Error_DenyClient_DifferentVersion");

    public override void OnStartServer()
    {
        base.OnStartServer();
        // Clears entries from an earlier server session so they can't stop stale kicks in this
        // one.
        staleKickInProgressGuids.Clear();
        // The false argument lets this message arrive even on a connection that is not yet
        // authenticated.
        NetworkServer.RegisterHandler<VersionMessage>(OnServerVersionMessage, false);
        Debug.Log("Register VersionMessage Handler");
    }
    public override void OnStartClient()
    {
        base.OnStartClient();
        // Registered without requiring authentication because the response arrives before this
        // client calls ClientAccept.
        NetworkClient.RegisterHandler<VersionResponseMessage>(OnClientVersionResponseMessage, false);
        Debug.Log("Register VersionResponseMessage Handler");
    }

    //===================================================================================
    // Server Events
    //===================================================================================
    public static bool allowConnection = true;
    public override void OnServerAuthenticate(NetworkConnectionToClient conn)
    {
        // Accepts every connection right away. The real version and GUID decision is made later in
        // OnServerVersionMessage, and its reply drives the client's own accept or reject.
        ServerAccept(conn);
    }

    //===================================================================================
    // Server Message
    //===================================================================================
    public struct VersionMessage : NetworkMessage { public string version; public string playerGuid; }
    /// <summary>
    /// playerGuid is empty on every rejection; on success it is the GUID the client stores and
    /// sends again next time. errorMessage also carries success codes, and the client checks for
    /// SUCCESS_WELCOME_REJOIN.
    /// </summary>
    public struct VersionResponseMessage : NetworkMessage { public bool success; public string errorMessage; public string playerGuid; }

    /// <summary>
    /// GUIDs whose stale-kick coroutine is still running. A second attempt with the same GUID
    /// during that window is rejected instead of starting another kick.
    /// </summary>
    private readonly HashSet<string> staleKickInProgressGuids = new HashSet<string>();
    //===================================================================================
    // Client Methods
    //===================================================================================
    public override void OnClientAuthenticate()
    {
        Debug.Log("On Client Authenticate");
        // A host's own client runs in the same process as the server, so it skips the version
        // exchange; OnServerVersionMessage also sends nothing to the local connection.
        if (NetworkServer.active)
        {
            ClientAccept();
            return;
        }
        Debug.Log("Send Version Message To Server : " + Application.version);
        Debug.Log($"NetworkClient.connection.isAuthenticated : {NetworkClient.connection.isAuthenticated}");
        // The GUID is empty on a first connection; on later ones it lets the server recognise a
        // returning player.
        VersionMessage message = new VersionMessage()
        {
            version = Application.version,
            playerGuid = GetLastRejoinGuid(),
        };
        NetworkClient.Send(message);
    }

    public static string GetLastRejoinGuid()
    {
        // Returns empty when nothing was stored or after ClearLastRejoinGuid.
        return PlayerPrefs.GetString(LastRejoinGuidPrefKey, "");
    }

    public static void SetLastRejoinGuid(string playerGuid)
    {
        // Blank GUIDs are ignored, so an empty playerGuid in a server reply keeps the stored
        // value.
        if (string.IsNullOrWhiteSpace(playerGuid))
        {
            return;
        }
        PlayerPrefs.SetString(LastRejoinGuidPrefKey, playerGuid);
        PlayerPrefs.Save();
    }

    public static void ClearLastRejoinGuid()
    {
        // Skips the disk write when there is nothing to delete.
        if (!PlayerPrefs.HasKey(LastRejoinGuidPrefKey))
        {
            return;
        }
        PlayerPrefs.DeleteKey(LastRejoinGuidPrefKey);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// 방장 본인 PlayerGuid. 최초 1회 생성 후 PlayerPrefs에 보관 → 같은 방 재입장 시에도 동일 guid로 보상 저장 가능.
    /// </summary>
    public static string GetOrCreateHostSelfGuid()
    {
        string stored = PlayerPrefs.GetString(HostSelfGuidPrefKey, "");
        // Once stored, the same GUID is returned on every call, across sessions.
        if (!string.IsNullOrWhiteSpace(stored))
        {
            return stored;
        }
        // Format N gives 32 hex digits without hyphens, the same form the server hands to clients.
        string guid = System.Guid.NewGuid().ToString("N");
        PlayerPrefs.SetString(HostSelfGuidPrefKey, guid);
        PlayerPrefs.Save();
        return guid;
    }

    /// <summary>
    /// 이 클라이언트가 보고하는 PlayerGuid — 방장이면 HostSelfGuid(재입장 일관성), 게스트면 저장된 rejoin guid.
    /// </summary>
    public static string GetMyPlayerGuid()
    {
        // The choice depends on whether this process runs the server, not on stored data.
        if (NetworkServer.active)
        {
            return GetOrCreateHostSelfGuid();
        }
        return GetLastRejoinGuid();
    }

    /// <summary>
    /// 이미 같은 PlayerGuid로 접속한 클라이언트가 없으면 요청 guid 유지, 있으면 신규 guid.
    /// </summary>
    private static string ResolveAcceptedPlayerGuid(BratavexNetworkManager hnm, string requestedPlayerGuid)
    {
        // 새 룸(새 save slot) 시작 직후 이전 run whitelist가 남아 동일 guid로 재접속되는 회귀 방지
        if (SaveManager.SaveVersion == 0 && hnm != null && hnm.numPlayers > 0)
        {
            // This empty GUID reaches the client, which then keeps its old stored GUID because
            // SetLastRejoinGuid ignores blanks. For example, with SaveVersion 0 and numPlayers 1,
            // the result is empty even for a whitelisted GUID.
            return "";
        }

        // 조인 시 같은 런의 whitelist에 있으면 재입장 시에도 같은 guid 유지(튕김 후 보상 지급 보장).
        if (hnm != null && hnm.IsInRejoinWhitelist(requestedPlayerGuid) && !hnm.IsGuidCurrentlyConnected(requestedPlayerGuid))
        {
            // The requested GUID is reused only when it is whitelisted and free; a taken or
            // unknown GUID gets a fresh one below.
            return requestedPlayerGuid;
        }

        string newGuid = System.Guid.NewGuid().ToString("N");
        if (hnm)
        {
            // The fresh GUID is whitelisted at once so this client can later rejoin with it.
            hnm.AddToRejoinWhitelist(newGuid);
        }
        return newGuid;
    }

    void OnServerVersionMessage(NetworkConnectionToClient conn, VersionMessage message)
    {
        // Versions must match exactly as strings; any difference rejects the client.
        if (message.version != Application.version)
        {
            if (UIManager.Instance)
            {
                UI_HUDLogViewer hudLogViewer = UIManager.Instance.GetElement<UI_HUDLogViewer>();
                if (hudLogViewer)
                {
                    Loc.KeywordValue MY_VERSION = new Loc.KeywordValue(nameof(MY_VERSION), Application.version);
                    Loc.KeywordValue CLIENT_VERSION = new Loc.KeywordValue(nameof(CLIENT_VERSION), message.version);
                    hudLogViewer.SpawnLog(Loc.Convert(serversideClientConnectionDenied.ToString(), MY_VERSION, CLIENT_VERSION), Color.yellow);
                }
            }
            Debug.LogWarning("Client version mismatch: " + message.version);

            VersionResponseMessage responseMessage = new VersionResponseMessage()
            {
                success = false,
                errorMessage = "DIFFERENT_VERSION",
                playerGuid = "",
            };

            // The connection was already accepted in OnServerAuthenticate; this reply makes the
            // client leave its lobby and call ClientReject.
            conn.Send(responseMessage);
        }
        else
        {
            Debug.Log("Client version matched");
            Debug.Log(conn);
            // The host's local connection gets no reply because its client already accepted itself
            // in OnClientAuthenticate.
            if (NetworkServer.localConnection != conn)
            {
                Debug.Log("DIFF");

                BratavexNetworkManager hnm = NetworkManager.singleton as BratavexNetworkManager;
                // rejoinWhitelisted is computed once and excludes banned GUIDs and GUIDs held by a
                // live connection.
                bool alreadyConnected = hnm != null && hnm.IsGuidCurrentlyConnected(message.playerGuid);
                bool rejoinWhitelisted = hnm != null && hnm.IsInRejoinWhitelist(message.playerGuid)
                    && !hnm.IsRejoinBanned(message.playerGuid)
                    && !alreadyConnected;

                // When joining is closed (allowConnection false or in a dungeon), only returning
                // players get in. A free whitelisted GUID is accepted at once, and a whitelisted
                // GUID still held by another socket goes through the stale kick. Everyone else is
                // rejected.
                if (allowConnection == false || AccessDeny_InDungeon)
                {
                    if (rejoinWhitelisted)
                    {
                        Debug.Log($"Accept rejoin (whitelisted PlayerGuid={message.playerGuid}) {conn.connectionId}");
                        // OnStartClient에서 소유권/PlayerInfo 재주입하므로 룸 닫기(1인)는 유지해도 됨.
                        hnm.MarkPendingRejoin(message.playerGuid);
                        // Records approval for this connection id before the accept reply is sent.
                        hnm.MarkVersionApproved(conn.connectionId);
                        VersionResponseMessage rejoinMsg = new VersionResponseMessage()
                        {
                            success = true,
                            errorMessage = "SUCCESS_WELCOME_REJOIN",
                            playerGuid = message.playerGuid
                        };
                        conn.Send(rejoinMsg);
                        return;
                    }

                    // The GUID is whitelisted but another connection still holds it. The kick runs
                    // as a coroutine so the server can wait across frames for that connection to
                    // drop.
                    if (hnm != null && alreadyConnected && hnm.IsInRejoinWhitelist(message.playerGuid)
                        && !hnm.IsRejoinBanned(message.playerGuid)
                        && !staleKickInProgressGuids.Contains(message.playerGuid))
                    {
                        StartCoroutine(KickStaleConnectionAndAcceptRejoin(conn, message.playerGuid, hnm));
                        return;
                    }

                    // OWNER_ALREADY_CONNECTED covers a live GUID that is banned or already being
                    // kicked; every other case reports the lobby as closed.
                    string rejectReason = alreadyConnected ? "OWNER_ALREADY_CONNECTED" : "LOBBY_NOT_CREATED_OR_RUN_ALREADY_STARTED";
                    Debug.Log($"Reject rejoin ({rejectReason}). PlayerGuid={message.playerGuid}");
                    VersionResponseMessage rejectMsg = new VersionResponseMessage()
                    {
                        success = false,
                        errorMessage = rejectReason,
                        playerGuid = "",
                    };
                    conn.Send(rejectMsg);
                    return;
                }
                else
                {
                    Debug.Log($"Accept {conn.connectionId}");
                    // Open joins never reject on the GUID; ResolveAcceptedPlayerGuid replaces it
                    // when needed.
                    string acceptedPlayerGuid = ResolveAcceptedPlayerGuid(hnm, message.playerGuid);
                    hnm?.MarkVersionApproved(conn.connectionId);
                    VersionResponseMessage responseMessage = new VersionResponseMessage()
                    {
                        success = true,
                        errorMessage = "SUCCESS_WELCOME_CLIENT",
                        playerGuid = acceptedPlayerGuid
                    };
                    conn.Send(responseMessage);
                }
            }
        }
    }

    /// <summary>
    /// 재입장(같은 PlayerGuid로 재접속) 시 서버에 남아 있는 구 소켓을 강제로 끊고 최대 5초 폴링 후 수락.
    /// Disconnect 직후 동기 체크 기준으로는 큐 중 OnServerDisconnect 가 늦어 OWNER_ALREADY_CONNECTED 로 거절되는 경우가 있음.
    /// </summary>
    IEnumerator KickStaleConnectionAndAcceptRejoin(NetworkConnectionToClient conn, string playerGuid, BratavexNetworkManager hnm)
    {
        // Added first so the handler won't start a second kick for this GUID; the finally block
        // removes it on every exit, including the early yield breaks.
        staleKickInProgressGuids.Add(playerGuid);
        try
        {
            NetworkConnectionToClient stale = hnm.FindConnectionByGuid(playerGuid);
            // Never disconnects the requesting connection itself or the host's local connection.
            if (stale != null && stale != conn && stale != NetworkServer.localConnection)
            {
                Debug.Log($"Kicking stale connection {stale.connectionId} for rejoining guid={playerGuid} (new conn {conn.connectionId})");
                stale.Disconnect();
            }

            // Polls once per frame for up to five seconds of real time, unaffected by timeScale.
            // Starting at 100.0, it stops by 105.0, or sooner once the GUID is free or the server
            // stops.
            float deadline = Time.realtimeSinceStartup + 5f;
            while (NetworkServer.active && hnm.IsGuidCurrentlyConnected(playerGuid) && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }

            if (!NetworkServer.active)
            {
                yield break;
            }

            // The new client may have left while waiting; it then gets no reply.
            if (conn == null || !NetworkServer.connections.ContainsKey(conn.connectionId))
            {
                yield break;
            }

            // The ban is checked again because it may have changed during the wait.
            if (hnm.IsGuidCurrentlyConnected(playerGuid) || hnm.IsRejoinBanned(playerGuid))
            {
                Debug.Log($"Reject rejoin (OWNER_ALREADY_CONNECTED, stale kick failed). PlayerGuid={playerGuid}");
                VersionResponseMessage rejectMsg = new VersionResponseMessage()
                {
                    success = false,
                    errorMessage = "OWNER_ALREADY_CONNECTED",
                    playerGuid = "",
                };
                conn.Send(rejectMsg);
                yield break;
            }

            Debug.Log($"Accept rejoin after stale kick (PlayerGuid={playerGuid}) {conn.connectionId}");
            hnm.MarkPendingRejoin(playerGuid);
            hnm.MarkVersionApproved(conn.connectionId);
            VersionResponseMessage acceptMsg = new VersionResponseMessage()
            {
                success = true,
                errorMessage = "SUCCESS_WELCOME_REJOIN",
                playerGuid = playerGuid
            };
            conn.Send(acceptMsg);
        }
        finally
        {
            staleKickInProgressGuids.Remove(playerGuid);
        }
    }

    void OnClientVersionResponseMessage(VersionResponseMessage message)
    {
        if (message.success)
        {
            Debug.Log($"Connected to server");
            // A blank GUID from the server leaves the stored one unchanged.
            SetLastRejoinGuid(message.playerGuid);
            // Only a rejoin clears the pending disconnect sapphire; a fresh join keeps it.
            if (message.errorMessage == "SUCCESS_WELCOME_REJOIN")
            {
                PlayerLocalDataStorage.ClearPendingDisconnectSapphire();
            }
            ClientAccept();
        }
        else
        {
            Debug.LogWarning($"Failed to connect to server: {message.errorMessage}");
            // The Steam lobby is left before the client rejects itself.
            SteamInvitation.LeaveLobbyOnConnectionRejected();
            ClientReject();
        }
    }
}
