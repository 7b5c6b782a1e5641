/*
 * Handles Steam lobby invites, joins, kicks and rejoining the last locked lobby, and connects
 * LobbyManager events to the Mirror network manager and the game UI. Lobby events arrive through
 * listeners registered in Awake. Update is enabled only when there is work to do: a kick to
 * process, or an invite whose lobby data has arrived. It disables itself once that work is
 * handled. An invite moves through invitePhase: a handler or the command line requests lobby data
 * and sets phase 1, HandleDataUpdated moves it to phase 2, and Update then compares version, race
 * and quest chapter before joining or showing a reason. The last joined lobby is kept in
 * PlayerPrefs; TryRejoinLastSession joins it, and HandleEnterSuccess or HandleLobbyJoinFailed then
 * connects through ConnectToOtherHost or reports failure to the waiting callback.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;
using HeathenEngineering.SteamworksIntegration;
using Steamworks;
using System.Collections.Generic;
using UnityEngine.Events;
using System.Linq;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;

public class SteamInvitation : MonoBehaviour
{
    /// <summary>
    /// The lobby from a pending invite; set when its data is requested, replaced with the refreshed
    /// value in HandleDataUpdated, and reset to default once Update has decided on it.
    /// </summary>
    LobbyData backgroundInvited;

    /// <summary>
    /// Invite state: 0 means no pending invite, 1 means lobby data was requested, and 2 means the
    /// data arrived and Update should evaluate it. The invite handlers refuse a new invite unless
    /// this is 0.
    /// </summary>
    int invitePhase = 0;

    /// <summary>
    /// Set by HandleAskedLeave, which also enables Update, so the next Update runs the kick branch
    /// once.
    /// </summary>
    bool isKicked = false;

    /// <summary>
    /// Makes the command-line invite check run only on the first Update that isn't handling a kick.
    /// </summary>
    bool firstCommandlineInviteCheck = false;

    /// <summary>
    /// Static so initialization errors reported to any instance outlive that instance.
    /// </summary>
    public static Queue<string> SteamInitializationErrorQueue = new Queue<string>();

    /// <summary>
    /// Pairs a Steam enter response with the text GetLocalizedLobbyErrorMessage shows for it; the
    /// message holds the success string until it is set.
    /// </summary>
    [Serializable]
    public class JoinFailMessage
    {
        public EChatRoomEnterResponse response;
        public LocalizedString message = new LocalizedString("Steam_Lobby_Success");
    }

    /// <summary>
    /// Gates the error log that repeats while an evaluated invite waits for a DungeonManager.
    /// </summary>
    Timer logTimer = new Timer(1f);

    public LocalizedString inviteGuide = new LocalizedString("UI_Multiplayer_InviteGuide");
    public LocalizedString leaveGuide = new LocalizedString("UI_Multiplayer_LeaveGuide");
    public LocalizedString differentVersionErrorMessage = new LocalizedString("UI_Multiplayer_Error_DifferentVersion");
    public LocalizedString kickedMessage = new LocalizedString("UI_Multiplayer_Kicked");
    public LocalizedString notPlayableYetMessage = new LocalizedString("UI_Multiplayer_NotPlayableYet");
    public LocalizedString notPlayableDiffChapterMessage = new LocalizedString("UI_Multiplayer_NotPlayableDiffChapter");
    public LocalizedString cannotJoinChapter5Message = new LocalizedString("UI_Multiplayer_CannotJoin_Chapter5");
    public LocalizedString userJoinedLog = new LocalizedString("MultiplayerMessage_Steam_PartyJoined");
    public LocalizedString userLeftLog = new LocalizedString("MultiplayerMessage_Steam_PartyLeft");
    public LocalizedString kickedByHostMessage = new LocalizedString("Steam_Kicked_By_Host");
    public LocalizedString unknownErrorMessage = new LocalizedString("Steam_Lobby_Unknown_Error");
    public LocalizedString lobbyLockedMessage = new LocalizedString("UI_Multiplayer_LobbyLocked");

    /// <summary>
    /// Searched in order by GetLocalizedLobbyErrorMessage; the first entry with a matching response
    /// wins.
    /// </summary>
    public List<JoinFailMessage> joinFailMessages = new List<JoinFailMessage>();

    LobbyManager lobbyManager;

    /// <summary>
    /// Lets the static rejoin helpers reach this component's LobbyManager and start coroutines on
    /// it.
    /// </summary>
    private static SteamInvitation instance;

    /// <summary>
    /// PlayerPrefs keys for the last-session snapshot; SaveLastSession writes all three and
    /// ClearLastSession removes them together.
    /// </summary>
    public const string LastLobbyIdPrefKey = "LastJoinedLobbyId";
    public const string LastLobbyPasswordPrefKey = "LastJoinedLobbyPassword";
    public const string LastLobbyProfilePrefKey = "LastJoinedLobbyProfile";
    /// <summary>
    /// Lobby data key holding the party password; an empty value or LobbyPasswordOpenValue counts
    /// as unlocked (see IsPasswordLocked).
    /// </summary>
    public const string LobbyPasswordKey = "pw";
    public const string LobbyPasswordOpenValue = "open";
    /// <summary>
    /// Set by TryRejoinLastSession and cleared by whichever of HandleEnterSuccess or
    /// HandleLobbyJoinFailed reports the outcome.
    /// </summary>
    private static bool pendingRejoinAfterEnter = false;
    /// <summary>
    /// The starting value keeps IsRejoinInProgress false before any attempt, since the elapsed time
    /// is then at least 999 seconds.
    /// </summary>
    private static float rejoinAttemptStartedRealtime = -999f;
    /// <summary>
    /// Failure callback from TryRejoinLastSession. It is cleared on success before connecting, and
    /// cleared before it is invoked in NotifyRejoinFailed, so it fires at most once.
    /// </summary>
    private static Action<string> rejoinFailedCallback;

    /// <summary>
    /// A LobbyManager must be on the same GameObject; its events, plus the global
    /// initialization-error and lobby-data events, drive every handler below. HandleDataUpdated is
    /// registered twice: on the LobbyManager and on the matchmaking client event.
    /// </summary>
    private void Awake()
    {
        Debug.Log("SteamInvitation Awake");
        instance = this;
        lobbyManager = GetComponent<LobbyManager>();
        lobbyManager.evtEnterSuccess.AddListener(HandleEnterSuccess);
        lobbyManager.evtEnterFailed.AddListener(HandleLobbyJoinFailed);
        lobbyManager.evtLeave.AddListener(HandleLeave);
        lobbyManager.evtAskedToLeave.AddListener(HandleAskedLeave);
        lobbyManager.evtUserJoined.AddListener(HandleUserJoined);
        lobbyManager.evtUserLeft.AddListener(HandleUserLeft);
        lobbyManager.evtDataUpdated.AddListener(HandleDataUpdated);
        HeathenEngineering.SteamworksIntegration.API.App.evtSteamInitializationError.AddListener(HandleSteamInitializationError);
        HeathenEngineering.SteamworksIntegration.API.Matchmaking.Client.EventLobbyDataUpdate.AddListener(HandleDataUpdated);
        logTimer.Ratio = 1f;
    }

    private void OnDestroy()
    {
        Debug.Log("SteamInvitation OnDestroy");

        // Clears the static only while it still points here, so a newer instance that set it in
        // its own Awake keeps its reference.
        if (instance == this)
        {
            instance = null;
        }

        // Unsubscribes what Awake added so the events don't call handlers on a destroyed
        // component.
        lobbyManager.evtEnterSuccess.RemoveListener(HandleEnterSuccess);
        lobbyManager.evtEnterFailed.RemoveListener(HandleLobbyJoinFailed);
        lobbyManager.evtLeave.RemoveListener(HandleLeave);
        lobbyManager.evtAskedToLeave.RemoveListener(HandleAskedLeave);
        lobbyManager.evtUserJoined.RemoveListener(HandleUserJoined);
        lobbyManager.evtUserLeft.RemoveListener(HandleUserLeft);
        lobbyManager.evtDataUpdated.RemoveListener(HandleDataUpdated);

        HeathenEngineering.SteamworksIntegration.API.App.evtSteamInitializationError.RemoveListener(HandleSteamInitializationError);
        if (HeathenEngineering.SteamworksIntegration.API.App.HasInitializationError)
        {
            HandleSteamInitializationError(HeathenEngineering.SteamworksIntegration.API.App.InitializationErrorMessage);
        }
        HeathenEngineering.SteamworksIntegration.API.Matchmaking.Client.EventLobbyDataUpdate.RemoveListener(HandleDataUpdated);
    }

    /// <summary>
    /// Logs the error as text and as an exception, then queues it in the static queue.
    /// </summary>
    private void HandleSteamInitializationError(string arg0)
    {
        Debug.LogError($"SteamInitializationError : {arg0}");
        Debug.LogException(new Exception(arg0));
        SteamInitializationErrorQueue.Enqueue(arg0);
    }

    private void Update()
    {
        // Returns without disabling, so Update keeps checking each frame until a NetworkManager
        // exists.
        if (!NetworkManager.singleton)
        {
            Debug.LogError($"NetworkManager is not active. Waiting...");
            return;
        }

        if (isKicked)
        {
            Debug.Log($"Kicked");

            // Only a pure client that isn't in the middle of ConnectToOtherHost stops its
            // connection here. A host, or a client already switching hosts, skips this and only
            // clears state below.
            if (!NetworkServer.active && NetworkClient.active && !waitForExternalConnect)
            {
                // With AccessDeny_InDungeon set, the client stops with no message box. Otherwise
                // requestSelfLeave is set before StopClient, and the player must confirm the kick
                // message to return to the title scene.
                if (BratavexNetworkAuthenticator.AccessDeny_InDungeon)
                {
                    ((BratavexNetworkManager)NetworkManager.singleton).StopClient();
                }
                else
                {
                    ((BratavexNetworkManager)NetworkManager.singleton).requestSelfLeave = true;
                    ((BratavexNetworkManager)NetworkManager.singleton).StopClient();
                    UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(kickedByHostMessage.ToString(), delegate
                    {
                        ((BratavexNetworkManager)NetworkManager.singleton).GoToTitleScene();
                    });
                }
            }

            // The saved session and rejoin guid are dropped so the kicked player has no snapshot
            // to rejoin with.
            ClearLastSession();

            if (PlayerLocalDataStorage.HasPendingDisconnectSapphire && SaveManager.Current != null)
            {
                PlayerLocalDataStorage.GrantPendingDisconnectSapphire();
            }

            // Resets the flag and disables Update so the kick is handled only once.
            isKicked = false;
            enabled = false;
            return;
        }
        else if (!firstCommandlineInviteCheck)
        {
            Debug.Log($"First Commandline Invite Check");

            // A nonzero id is a lobby passed on the command line. It enters the same phase-1 path
            // as an in-game invite, and HandleDataUpdated re-enables Update when its data arrives.
            var id = HeathenEngineering.CommandLine.GetSteamLobbyInvite();
            if (id != 0)
            {
                backgroundInvited = (LobbyData)id;
                backgroundInvited.RequestData();
                invitePhase = 1;
            }
            firstCommandlineInviteCheck = true;
            enabled = false;
        }
        else if (lobbyManager.HasLobby)
        {
            Debug.Log($"Lobby Manager Has Lobby");

            invitePhase = 0;
            backgroundInvited = default;
            enabled = false;
        }
        else if (invitePhase == 2)
        {
            // Returns with invitePhase still 2 and Update still enabled, so the evaluation retries
            // on later frames until a DungeonManager exists.
            if (DungeonManager.Instance == null)
            {
                if (logTimer.Update(Time.deltaTime))
                {
                    Debug.LogError($"Background Invite Process Pending : Must start game first");
                }
                return;
            }

            if (backgroundInvited.IsValid)
            {
                // Result codes: 0 join, 1 not playable yet, 2 behind the host's chapter, 3 host
                // chapter unknown, 100 version mismatch, 555 blocked by the current race. joinResult
                // starts at 1, so with no current save, or the portal switch off, the player only
                // sees the not-playable-yet message.
                int joinResult = 1;

                // The version check comes first: any mismatch with the lobby's GameVersion gives
                // 100, whatever the chapter.
                string lobbyVersion = backgroundInvited.GameVersion;

                if (Application.version != lobbyVersion)
                {
                    joinResult = 100;
                }
                else
                {
                    RaceEntity race = null;

                    if (DungeonManager.Instance != null)
                    {
                        race = DungeonManager.Instance.Race;
                    }

                    // 555 is decided from the current race; the text shown for it is read from the
                    // race again below.
                    if (race != null && race.isMultiplayerBlocked)
                    {
                        joinResult = 555;
                    }
                    else
                    {
                        // The host's progress is read from the lobby's "Chapter" value, written
                        // either as a chapter alone or as chapter-step.
                        string chapter = backgroundInvited["Chapter"];

                        // Split runs before the empty check, but an empty or null chapter is
                        // caught next, so chapterParts is only read when chapter has text.
                        string[] chapterParts = chapter.Split('-');

                        int hostChapter = -1;
                        int hostStep = -1;

                        // A missing or empty "Chapter" value is treated as chapter 1000 step 0.
                        // With the towntree portal enabled that gives joinResult 3, which falls through
                        // to the unknown-error message.
                        if (string.IsNullOrEmpty(chapter))
                        {
                            hostChapter = 1000;
                            hostStep = 0;
                        }
                        else
                        {
                            // Examples: "7" gives chapter 7 step 0; "4-2" gives chapter 4 step 2;
                            // "x-2" gives chapter 1000 step 2; "5-y" gives chapter 5 step 0. Any
                            // parts after the second are ignored.
                            if (chapterParts.Length == 1)
                            {
                                if (int.TryParse(chapterParts[0], out int parsedChapter))
                                {
                                    hostChapter = parsedChapter;
                                }
                                else
                                {
                                    hostChapter = 1000;
                                }
                                hostStep = 0;
                            }
                            else
                            {
                                if (int.TryParse(chapterParts[0], out int parsedChapter))
                                {
                                    hostChapter = parsedChapter;
                                }
                                else
                                {
                                    hostChapter = 1000;
                                }
                                if (int.TryParse(chapterParts[1], out int parsedStep))
                                {
                                    hostStep = parsedStep;
                                }
                                else
                                {
                                    hostStep = 0;
                                }
                            }
                        }

                        // Without a current save, joinResult stays 1.
                        if (SaveManager.Current != null)
                        {
                            // step counts DeepCave meetings. The highest meeting reached gives 1,
                            // 3 or 5, plus one when its tree talk is also set, so meeting 2 with
                            // its tree talk gives 4. It is used only as the last input to
                            // CalculateMainQuestProgress.
                            int step = 0;
                            if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_3"))
                            {
                                if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_3_TreeTalk"))
                                {
                                    step = 6;
                                }
                                else
                                {
                                    step = 5;
                                }
                            }
                            else if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_2"))
                            {
                                if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_2_TreeTalk"))
                                {
                                    step = 4;
                                }
                                else
                                {
                                    step = 3;
                                }
                            }
                            else if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_1"))
                            {
                                if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_1_TreeTalk"))
                                {
                                    step = 2;
                                }
                                else
                                {
                                    step = 1;
                                }
                            }

                            // Without this switch, joinResult stays 1, the not-playable-yet case.
                            if (SwitchManager.GetDestinySwitch("EnableTowntreePortal"))
                            {
                                if (hostChapter == 1000)
                                {
                                    joinResult = 3;
                                }
                                else if (hostChapter >= 4)
                                {
                                    // For host chapters of 4 and up, the current main quest
                                    // decides. A later chapter joins, and the same chapter joins
                                    // when the player's step is at least the host's. Example with
                                    // host "4-2": player 4-3 gives 0; player 4-1 or 3-9 gives 2;
                                    // no readable quest chapter also gives 2.
                                    if (QuestDatabase.TryGetCurrentMainQuestChapter(SaveManager.Current, out int playerChapter, out int playerStep))
                                    {
                                        if (playerChapter > hostChapter)
                                        {
                                            joinResult = 0;
                                        }
                                        else if (playerChapter == hostChapter)
                                        {
                                            if (playerStep >= hostStep)
                                            {
                                                joinResult = 0;
                                            }
                                            else
                                            {
                                                joinResult = 2;
                                            }
                                        }
                                        else
                                        {
                                            joinResult = 2;
                                        }
                                    }
                                    else
                                    {
                                        joinResult = 2;
                                    }
                                }
                                else
                                {
                                    // Chapters below 4 compare the host chapter with a progress
                                    // value built from story switches and step; the player joins
                                    // when that value is at least the host chapter. Example with
                                    // host "3": progress 3 joins, progress 2 gives 2.
                                    int progress = PlayerLocalDataStorage.CalculateMainQuestProgress(SwitchManager.GetDestinySwitch("PrologueClear"), SwitchManager.GetDestinySwitch("Chapter2Clear"), SwitchManager.GetDestinySwitch("Chapter1Clear"), SwitchManager.GetDestinySwitch("Chapter2Complete"), SwitchManager.GetDestinySwitch("Chapter1Complete"), SwitchManager.GetDestinySwitch("Chapter3Begin"), step);

                                    if (progress >= hostChapter)
                                    {
                                        joinResult = 0;
                                    }
                                    else
                                    {
                                        joinResult = 2;
                                    }
                                }
                            }
                        }
                    }
                }

                // Only result 0 joins. Every other result shows a message when a UIManager and a
                // UI_SystemMessage exist, and shows nothing otherwise.
                if (joinResult == 0)
                {
                    lobbyManager.Join(backgroundInvited);
                }
                else if (UIManager.Instance != null)
                {
                    var systemMessage = UIManager.Instance.GetElement<UI_SystemMessage>();

                    if (systemMessage != null)
                    {
                        if (joinResult == 1)
                        {
                            systemMessage.Open(notPlayableYetMessage.ToString(), 3.5f);
                        }
                        else if (joinResult == 2)
                        {
                            systemMessage.Open(notPlayableDiffChapterMessage.ToString(), 3f);
                        }
                        else if (joinResult == 100)
                        {
                            // The version message gets its MY_VERSION and LOBBY_VERSION keywords
                            // replaced with the local and lobby versions.
                            Loc.KeywordValue version = new Loc.KeywordValue("MY_VERSION", Application.version);
                            Loc.KeywordValue lobby = new Loc.KeywordValue("LOBBY_VERSION", lobbyVersion);
                            systemMessage.Open(Loc.Convert(differentVersionErrorMessage.ToString(), version, lobby), 3f);
                        }
                        else if (joinResult == 555)
                        {
                            RaceEntity race = DungeonManager.Instance.Race;

                            // Rechecks the race, so nothing is shown if it no longer blocks
                            // multiplayer.
                            if (race != null && race.isMultiplayerBlocked)
                            {
                                systemMessage.Open(race.multiplayerBlockedMessage.ToString(), 3f);
                            }
                        }
                        else
                        {
                            // Covers result 3, a host chapter that couldn't be read.
                            systemMessage.Open(unknownErrorMessage.ToString(), 3f);
                        }
                    }
                }

                // Whatever the outcome, the invite is consumed; a failed check doesn't retry.
                invitePhase = 0;
                backgroundInvited = default;
                enabled = false;
            }
            else
            {
                // An invalid lobby handle drops the invite without any message to the player.
                Debug.LogError($"Invalid Background Invite");
                invitePhase = 0;
                backgroundInvited = default;
                enabled = false;
            }
        }
        else
        {
            // Reached when Update is enabled with no kick, no lobby and invitePhase 0 or 1; it
            // resets the invite and disables Update.
            Debug.LogError($"Background Invite Process Error");

            invitePhase = 0;
            backgroundInvited = default;
            enabled = false;
        }
    }

    /// <summary>
    /// Can be called by both subscriptions made in Awake. The phase check and the password
    /// comparison mean a repeated call for the same update changes nothing more.
    /// </summary>
    private void HandleDataUpdated(LobbyDataUpdateEventData arg0)
    {
        if (invitePhase == 1)
        {
            // Only the pending invite's lobby advances the phase; updates for other lobbies leave
            // it at 1.
            if (backgroundInvited == arg0.lobby)
            {
                Debug.Log($"evtDataUpdated : {arg0.lobby.Name}");
                backgroundInvited = arg0.lobby;
                invitePhase = 2;
                enabled = true;
            }
        }

        // Host changed password (e.g. locked the party) → keep our persisted
        // snapshot in sync so a later rejoin attempt won't hit a stale value.
        if (lobbyManager.HasLobby
            && lobbyManager.Lobby == arg0.lobby
            && !arg0.lobby.IsOwner)
        {
            // Missing password data counts as empty, the same value SaveLastSession stores for
            // null.
            string currentPw = arg0.lobby[LobbyPasswordKey] ?? "";
            string persistedPw = PlayerPrefs.GetString(LastLobbyPasswordPrefKey, "");
            if (currentPw != persistedPw)
            {
                Debug.Log($"Lobby password updated: '{persistedPw}' -> '{currentPw}'");
                SaveLastSession(arg0.lobby.SteamId.m_SteamID, currentPw);
            }
        }
    }

    /// <summary>
    /// Completes a pending rejoin by connecting to the lobby's game server, leaves a locked lobby
    /// that doesn't match the saved snapshot, or otherwise records the lobby as the last session.
    /// </summary>
    private void HandleEnterSuccess(LobbyData arg0)
    {
        Debug.Log($"evtEnter");

        if (arg0.IsOwner)
        {
            // Host created/joined own lobby - no need to persist a "join" entry,
            // but also no point in rejoin guard checks.
            return;
        }

        // Both sides default to empty, so an unlocked lobby and a missing snapshot compare equal.
        string pw = arg0[LobbyPasswordKey] ?? "";
        string persistedPw = PlayerPrefs.GetString(LastLobbyPasswordPrefKey, "");

        if (pendingRejoinAfterEnter)
        {
            // Cleared first so that, if this rejoin fails, the deferred leave in
            // LeaveLobbyEndOfFrame isn't held back by the flag.
            pendingRejoinAfterEnter = false;

            // Password (PlayerPrefs) is advisory for rejoin UX — some clients persist
            // "open" while lobby data still has a different guid. The real guard is
            // BratavexNetworkAuthenticator.LastRejoinGuid matching GameServer.id.
            if (pw != persistedPw)
            {
                Debug.LogWarning($"Rejoin password snapshot differs (expected='{persistedPw}', actual='{pw}') — proceeding anyway; guid whitelist is the authority.");
            }

            LobbyGameServer gs = arg0.GameServer;
            if (gs.id.IsValid())
            {
                // Cleared before connecting so no later failure path can report this attempt as
                // failed.
                rejoinFailedCallback = null;
                Debug.Log($"Rejoin: ConnectToOtherHost({gs.id})");
                // Passes the game server id's string form as the connection address.
                ConnectToOtherHost(gs.id.ToString());
            }
            else
            {
                Debug.LogError("Rejoin failed: lobby has no valid GameServer id");
                NotifyRejoinFailed("LobbyNotFound");
            }
            return;
        }

        // Example: a lobby with "open" or an empty password never triggers this. Any other
        // password triggers it unless the snapshot holds the same value from an earlier join.
        if (IsPasswordLocked(pw) && pw != persistedPw)
        {
            // Spell game-rule block: even if someone presents this lobby (e.g. a
            // sapphire disconnect during spell play), do not admit unless password
            // matches persisted paid-rejoin snapshot.
            Debug.LogWarning($"Joined locked lobby. password='{pw}', saved='{persistedPw}'. Leaving.");
            lobbyManager.Leave();
            if (UIManager.Instance != null)
            {
                var sys = UIManager.Instance.GetElement<UI_SystemMessage>();
                if (sys != null)
                {
                    sys.Open(lobbyLockedMessage.ToString(), 3f);
                }
            }
            return;
        }

        // Saved even for unlocked lobbies; HasLastSession later filters those out by password.
        SaveLastSession(arg0.SteamId.m_SteamID, pw);
    }

    // True while waiting for the async rejoin Join result from Steam. UI_Host uses this
    // to show a "congratulations / reconnecting" message instead of the default
    // "host not found" failure card. Expires after ~20s to avoid a permanently stuck state.
    public static bool IsRejoinInProgress
    {
        get
        {
            // Example: an attempt started at 100 s reads true at 115 s and false at 121 s, even if
            // nothing has cleared the flag.
            return pendingRejoinAfterEnter && (Time.realtimeSinceStartup - rejoinAttemptStartedRealtime) < 20f;
        }
    }

    // Needed on both host (OnServerAddPlayer guard) and client (password check).
    // Extracted so both places share one definition of "locked".
    public static bool IsPasswordLocked(string pw)
    {
        // Example: null, "" and "open" count as unlocked; any other string counts as locked.
        return !string.IsNullOrEmpty(pw) && pw != LobbyPasswordOpenValue;
    }

    /// <summary>
    /// True only when rejoin is allowed, a nonzero numeric lobby id is saved under the current
    /// profile slot, and the saved password is locked.
    /// </summary>
    public static bool HasLastSession
    {
        get
        {
            if (!BratavexNetworkManager.AllowRejoin)
            {
                return false;
            }
            if (!PlayerPrefs.HasKey(LastLobbyIdPrefKey))
            {
                return false;
            }
            if (!ulong.TryParse(PlayerPrefs.GetString(LastLobbyIdPrefKey, ""), out ulong id) || id == 0)
            {
                return false;
            }
            if (PlayerPrefs.GetString(LastLobbyProfilePrefKey, "") != CurrentProfileSlot())
            {
                return false;
            }
            // Only locked lobbies (password is a real guid, not "open") are eligible
            // for rejoin — mirrors the rule enforced at OnServerAddPlayer.
            return IsPasswordLocked(PlayerPrefs.GetString(LastLobbyPasswordPrefKey, ""));
        }
    }

    // Mirrors BratavexNetworkAuthenticator.CharacterName lookup so rejoin scoping stays
    // consistent with host-side SaveManager profile selection.
    private static string CurrentProfileSlot()
    {
        if (OptionsBinding.Instance != null && OptionsBinding.Instance.Options != null)
        {
            // Falls back to the default slot name when no options are loaded or no profile is
            // selected.
            return OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName);
        }
        return SaveManager.defaultSlotName;
    }

    /// <summary>
    /// When rejoin is disallowed, this does nothing and any earlier snapshot stays; otherwise it
    /// writes all three keys and saves at once.
    /// </summary>
    private static void SaveLastSession(ulong lobbyId, string password)
    {
        if (!BratavexNetworkManager.AllowRejoin)
        {
            return;
        }
        PlayerPrefs.SetString(LastLobbyIdPrefKey, lobbyId.ToString());
        PlayerPrefs.SetString(LastLobbyPasswordPrefKey, password ?? "");
        PlayerPrefs.SetString(LastLobbyProfilePrefKey, CurrentProfileSlot());
        PlayerPrefs.Save();
    }

    public static void ClearLastSession()
    {
        // PlayerPrefs.Save runs only when a key was actually removed; the rejoin guid is cleared
        // either way.
        bool changed = false;
        if (PlayerPrefs.HasKey(LastLobbyIdPrefKey))
        {
            PlayerPrefs.DeleteKey(LastLobbyIdPrefKey);
            changed = true;
        }
        if (PlayerPrefs.HasKey(LastLobbyPasswordPrefKey))
        {
            PlayerPrefs.DeleteKey(LastLobbyPasswordPrefKey);
            changed = true;
        }
        if (PlayerPrefs.HasKey(LastLobbyProfilePrefKey))
        {
            PlayerPrefs.DeleteKey(LastLobbyProfilePrefKey);
            changed = true;
        }
        if (changed)
        {
            PlayerPrefs.Save();
        }
        BratavexNetworkAuthenticator.ClearLastRejoinGuid();
    }

    // Notify UI_Host (or any UI wired to the failure path) that the rejoin attempt
    // did not reach a host — so it can render a proper "host not found" card instead
    // of staying blocked on the loading bar. Always clears the queued callback so
    // accidental invocation (e.g. later stray Enter) cannot double-notify.
    private static void NotifyRejoinFailed(string reason)
    {
        // The deferred leave is queued before the callback runs.
        LeaveStaleLobbyDeferred();

        // Taken and cleared before the call, so a callback that starts a new rejoin keeps the
        // callback it has just set.
        Action<string> cb = rejoinFailedCallback;
        rejoinFailedCallback = null;
        if (cb != null)
        {
            cb(reason);
        }
    }

    // Leave the Steam lobby after rejoin fails. Deferred to end-of-frame because this
    // path can run inside HandleConnectionResponse / Enter callbacks — leaving the
    // lobby synchronously tears down the NetworkManager mid-callback and triggers
    // "Server Disconnected" + MainMenu reload loops.
    private static void LeaveStaleLobbyDeferred()
    {
        // Needs a live instance that is in a lobby; otherwise there is nothing to leave and
        // nothing to run the coroutine on.
        if (instance != null && instance.lobbyManager != null && instance.lobbyManager.HasLobby)
        {
            instance.StartCoroutine(instance.LeaveLobbyEndOfFrame());
        }
    }

    private IEnumerator LeaveLobbyEndOfFrame()
    {
        yield return new WaitForEndOfFrame();
        // A rejoin started during the wait sets the flag again, and its new lobby is then not
        // left.
        if (!pendingRejoinAfterEnter && lobbyManager != null && lobbyManager.HasLobby)
        {
            Debug.Log("Rejoin failed: leaving stale lobby (deferred) to clear phantom UI.");
            lobbyManager.Leave();
        }
    }

    // Invoked by UIManager when the in-game authenticator rejects our connection.
    // Those rejections happen after NM.networkAddress is set so NM.OnApplicationQuit's
    // !networkAddress guard didn't cover this path — the lobby lingered.
    public static void LeaveLobbyOnConnectionRejected()
    {
        if (instance != null && instance.lobbyManager != null && instance.lobbyManager.HasLobby)
        {
            Debug.Log("Connection rejected: leaving Steam lobby to avoid ghost membership.");
            instance.lobbyManager.Leave();
        }
    }

    /// <summary>
    /// Returns true only when a Join has been issued; the outcome arrives later through
    /// HandleEnterSuccess or HandleLobbyJoinFailed. Unlike HasLastSession, it checks neither
    /// AllowRejoin nor whether the saved password is locked.
    /// </summary>
    public static bool TryRejoinLastSession(Action<string> onFailed = null)
    {
        if (!PlayerPrefs.HasKey(LastLobbyIdPrefKey))
        {
            Debug.Log("TryRejoinLastSession: 저장된 로비 ID 없음");
            return false;
        }
        string idStr = PlayerPrefs.GetString(LastLobbyIdPrefKey, "");
        // An unreadable or zero id discards the whole snapshot, while a profile mismatch below
        // keeps the snapshot for its own slot.
        if (!ulong.TryParse(idStr, out ulong id) || id == 0)
        {
            Debug.LogError($"TryRejoinLastSession: 로비 ID 파싱 실패 ({idStr})");
            ClearLastSession();
            return false;
        }
        if (PlayerPrefs.GetString(LastLobbyProfilePrefKey, "") != CurrentProfileSlot())
        {
            Debug.Log("TryRejoinLastSession: 다른 슬롯의 세션이라 재입장 스킵");
            return false;
        }
        if (!HeathenEngineering.SteamworksIntegration.API.App.Initialized)
        {
            Debug.LogError("TryRejoinLastSession: Steam 미초기화");
            return false;
        }
        // Finds the LobbyManager on the SteamManager singleton object instead of going through
        // instance.
        GameObject go = SingletonObject.Find("SteamManager");
        if (go == null)
        {
            Debug.LogError("TryRejoinLastSession: SteamManager 없음");
            return false;
        }
        if (!go.TryGetComponent<LobbyManager>(out var lobby))
        {
            Debug.LogError("TryRejoinLastSession: LobbyManager 없음");
            return false;
        }
        // Any current lobby is left before the saved one is joined.
        if (lobby.HasLobby)
        {
            Debug.Log($"TryRejoinLastSession: 기존 로비 정리 (id={lobby.Lobby.SteamId.m_SteamID})");
            lobby.Leave();
        }
        // The flag, callback and start time are set before Join so the enter callbacks see a
        // rejoin in progress.
        rejoinFailedCallback = onFailed;
        pendingRejoinAfterEnter = true;
        rejoinAttemptStartedRealtime = Time.realtimeSinceStartup;
        Debug.Log($"TryRejoinLastSession: Join lobby {id}");
        lobby.Join(id);
        return true;
    }

    /// <summary>
    /// Leaves first, then enables Update so that on the next frame its kick branch stops the client
    /// and clears the saved session.
    /// </summary>
    private void HandleAskedLeave()
    {
        Debug.Log($"evtAskedLeave");
        lobbyManager.Leave();
        isKicked = true;
        enabled = true;
    }

    private void HandleLeave()
    {
        Debug.Log($"evtLeave");
    }

    /// <summary>
    /// Join and leave notices are written to the game log only before a run starts.
    /// </summary>
    private void HandleUserJoined(UserData arg0)
    {
        if (DungeonManager.Instance && !DungeonManager.Instance.isRunStarted)
        {
            GameLogWriter.Instance.WriteLog(Loc.Convert(userJoinedLog.ToString(), "PLAYER", arg0.Nickname), Color.yellow);
        }
    }

    private void HandleUserLeft(UserLobbyLeaveData left)
    {
        if (DungeonManager.Instance && !DungeonManager.Instance.isRunStarted)
        {
            GameLogWriter.Instance.WriteLog(Loc.Convert(userLeftLog.ToString(), "PLAYER", left.user.Nickname), Color.yellow);
        }
    }
    /// <summary>
    /// Shows the invite guide only before a run starts; Awake doesn't subscribe this handler.
    /// </summary>
    public void HandleLobbyCreate(LobbyData data)
    {
        if (DungeonManager.Instance && !DungeonManager.Instance.isRunStarted)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(inviteGuide.ToString(), 3.5f);
        }
    }


    public void HandleLobbyJoinFailed(EChatRoomEnterResponse data)
    {
        // A rejoin failure goes to the rejoin callback instead of the message box. The flag is
        // cleared before NotifyRejoinFailed so the deferred lobby leave can proceed.
        if (pendingRejoinAfterEnter)
        {
            // Steam-side Join never reached evtEnterSuccess. Surface this back to
            // whatever UI is waiting on rejoin (UI_Host) instead of stranding it.
            Debug.LogWarning($"Rejoin failed at lobby Join phase: {data}");
            pendingRejoinAfterEnter = false;
            NotifyRejoinFailed(data.ToString());
            return;
        }
        if (DungeonManager.Instance && !DungeonManager.Instance.isRunStarted)
        {
            // The UI lookups are wrapped so a failure here is logged instead of leaving the event
            // callback as an exception.
            try
            {
                string errorMessage = GetLocalizedLobbyErrorMessage(data);
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes($"Join Lobby Failed : {errorMessage}");
            }
            catch (Exception e)
            {
                Debug.LogError($"HandleLobbyJoinFailed : {e.Message}");
                Debug.LogException(e);
            }
        }
    }

    private string GetLocalizedLobbyErrorMessage(EChatRoomEnterResponse response)
    {
        foreach (var failMessage in joinFailMessages)
        {
            if (failMessage.response == response)
            {
                return failMessage.message.ToString();
            }
        }

        // A response with no mapping shows "ERROR : " followed by the enum name.
        return $"ERROR : {response.ToString()}";
    }

    /// <summary>
    /// Like HandleLobbyInviteAccepted, this ignores a new invite while one is pending and only
    /// requests data. Update stays off until HandleDataUpdated sees the data for this lobby.
    /// </summary>
    public void HandleBackgroundInviteJoined(LobbyData lobby)
    {
        if (invitePhase != 0)
        {
            Debug.LogError($"HandleLobbyInviteAccepted : 이미 초대 수락 함");
            return;
        }

        // The return value is only logged.
        bool requested = lobby.RequestData();

        invitePhase = 1;
        backgroundInvited = lobby;

        Debug.Log($"HandleLobbyInviteJoined : {requested}");
    }

    public void HandleLobbyInviteAccepted(LobbyData lobby, UserData data)
    {
        if (invitePhase != 0)
        {
            Debug.LogError($"HandleLobbyInviteAccepted : 이미 초대 수락 함");
            return;
        }

        bool requested = lobby.RequestData();

        invitePhase = 1;
        backgroundInvited = lobby;

        Debug.Log($"HandleLobbyInviteAccepted : {requested}");
    }

    /// <summary>
    /// True while ConnectToOtherHostCoroutine runs; it turns away a second connection request and
    /// makes Update's kick branch skip stopping the client.
    /// </summary>
    public static bool waitForExternalConnect = false;

    public static void ConnectToOtherHost(string address)
    {
        // Because this method is static, the coroutine runs on the ScreenFader instance.
        ScreenFader.Instance.StartCoroutine(ConnectToOtherHostCoroutine(address));
    }

    public static IEnumerator ConnectToOtherHostCoroutine(string address)
    {
        if (waitForExternalConnect)
        {
            Debug.Log($"ConnectToOtherHostCoroutine : 이미 외부 연결 대기중");
            yield break;
        }

        // Set before the current session stops; requestSelfLeave is then set ahead of StopHost or
        // StopClient, as in Update's kick branch.
        waitForExternalConnect = true;


        ((BratavexNetworkManager)NetworkManager.singleton).requestSelfLeave = true;

        if (NetworkServer.active)
        {
            NetworkManager.singleton.StopHost();
        }
        else
        {
            NetworkManager.singleton.StopClient();
        }

        // Waits for any running fade to finish, then a fixed two seconds.
        while (ScreenFader.Instance.IsFading)
        {
            yield return null;
        }

        Debug.Log($"Server Disconnected");
        yield return new WaitForSeconds(2f);
        // Reloads the selected profile; if loading fails, nothing connects and the flag is
        // released after the final wait.
        string slotName = OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName);
        if (SaveManager.Load(slotName))
        {
            // Save state is prepared before any connection starts, and the coroutine then waits
            // for a NetworkManager to exist again.
            SaveManager.CreateNewTMP(slotName);

            SaveManager.ApplyPostLoadSaveFixes();

            yield return new WaitForSeconds(0.3f);
            while (!NetworkManager.singleton)
            {
                yield return null;
            }

            Debug.Log($"Request to connect {address}");
            // "localhost" starts a host. Any other address starts a client after showing the
            // connecting screen and writing the current SaveVersion into the run save.
            if (address == "localhost")
            {
                NetworkManager.singleton.StartHost();
            }
            else
            {
                BratavexNetworkManager bratavexManager = NetworkManager.singleton as BratavexNetworkManager;
                if (bratavexManager)
                {
                    bratavexManager.ShowConnectingScreen();
                }
                SaveManager.CurrentRun.SetInt("SaveVersion", SaveManager.SaveVersion);
                NetworkManager.singleton.networkAddress = address;
                NetworkManager.singleton.StartClient();
            }
        }


        // The flag stays set for two seconds after StartHost or StartClient, so kick handling and
        // new connection requests keep waiting through that time.
        yield return new WaitForSeconds(2f);
        waitForExternalConnect = false;
        yield break;
    }
}
