/*
 * Drives the multiplayer menu on top of a Steam lobby manager: it searches, creates, joins and
 * leaves Steam lobbies, and it connects to or disconnects from the Mirror host that sits behind
 * them. Lobby events from the manager switch the panel between four groups (search, create,
 * entered lobby, rejoin), and RefreshDefaultSelectable then picks the focused control for
 * whichever group is visible. Lobby metadata keys written by the host ("pw", "Chapter", game
 * version, game server) are the same ones that joiners filter and check before connecting. Shared
 * flags (enterHostRequest, moveMultiZone, manualJoinPhase) carry intent from a button press to the
 * asynchronous lobby callback that completes it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Febucci.UI.Core;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.API;
using Mirror;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class UI_MultiplayerPanel : UIBase, IUIPlayerSettable
{
    /// <summary>
    /// Lobby typed in by code, held while its metadata is requested; it is only meaningful while
    /// manualJoinPhase is 1 or 2.
    /// </summary>
    private LobbyData manualJoinLobby = (string)null;
    /// <summary>
    /// Manual join state machine: 0 idle, 1 waiting for the lobby's data update, 2 data arrived and
    /// Update should run the normal join checks on the next frame.
    /// </summary>
    private int manualJoinPhase = 0;

    public LocalizedString createLobbyMessageString = new("UI_Multiplayer_CreateLobby");
    public LocalizedString joinLobbyMessageString = new("UI_Multiplayer_JoinLobby");
    public LocalizedString leaveLobbyMessageString = new("UI_Multiplayer_LeaveLobby");
    public LocalizedString rejoinFailedMessageString = new("UI_Multiplayer_RejoinFailed");
    public LocalizedString cancelRejoinWarningString = new("UI_Multiplayer_CancelRejoinWarning");
    public LocalizedString versionString = new("UI_Multiplayer_Version");
    public LocalizedString notPlayableDiffChapterMessage = new("UI_Multiplayer_NotPlayableDiffChapter");
    public LocalizedString differentVersionErrorMessage = new("UI_Multiplayer_Error_DifferentVersion");

    /// <summary>
    /// Icon per lobby member, keyed by user so join/leave events can find and replace or destroy
    /// the matching icon.
    /// </summary>
    Dictionary<UserData, UI_MultiplayerUserIcon> lobbyMemberIcons = new();

    /// <summary>
    /// Set only by the confirmed create dialog; HandleCreated reads it to move the host to the
    /// MultiZone floor and then clears it, so lobbies created automatically from OnOpened do not
    /// move the player.
    /// </summary>
    bool moveMultiZone;
    /// <summary>
    /// Marks that the next successful lobby entry should also connect to the lobby owner's host;
    /// HandleEnterSuccess consumes it.
    /// </summary>
    bool enterHostRequest;
    
    public GameObject searchLobbyGroup;

    public GameObject createLobbyGroup;

    public GameObject enteredLobbyGroup;
    public GameObject rejoinGroup;
    
    public GameObject refreshLobbyListButton;
    public GameObject createLobbyButton;
    public GameObject enterMultizoneButton;
    public GameObject leaveLobbyButton;
    public GameObject rejoinButton;
    
    public TextMeshProUGUI versionText;
    public Button enterMultiZoneButton;
    public GameObject memberPrefab;
    public Transform contentRoot;
    
    PlayerAvatar playerAvatar;
    
    HeathenEngineering.SteamworksIntegration.LobbyManager networkLobby = null;
    
    [Header("Lobby List")]
    public Transform lobbyListZone;
    public UI_MultiplayerLobbyElement lobbyElementPrefab;
    public List<UI_MultiplayerLobbyElement> lobbyElements = new();
    
    [Header("Create Lobby")]
    public TMP_InputField lobbyNameInput;
    public UI_HorizontalSelectionBox privacyBox;
    public UI_HorizontalSelectionBox memberBox;
    
    [Header("Entered Lobby")]
    public TextMeshProUGUI roomCodeText;
    public TextMeshProUGUI roomNameText;
    public GameObject roomCodeHideObj;
    bool isRoomCodeHide;
    string roomCode = "";
    
    /// <summary>
    /// Throttles the avatar refresh in Update to once every 2 seconds.
    /// </summary>
    Timer enteredLobbyUpdateTimer = new Timer(2.0f);

    protected override void Awake()
    {
        base.Awake();
        SteamDeckKeyboard.Bind(lobbyNameInput, SteamDeckKeyboard.Mode.SingleLine);

        // Lobby events are only wired when the Steam manager object exists and the Steam app is
        // initialized; otherwise networkLobby stays null and most lobby actions below do nothing.
        GameObject steamManagerObj = SingletonObject.Find("SteamManager");
        if (steamManagerObj && App.Initialized)
        {
            if (steamManagerObj.TryGetComponent<HeathenEngineering.SteamworksIntegration.LobbyManager>(out networkLobby))
            {
                networkLobby.evtEnterSuccess.AddListener(HandleEnterSuccess);
                networkLobby.evtCreateFailed.AddListener(HandleCreateFail);
                networkLobby.evtCreated.AddListener(HandleCreated);
                networkLobby.evtLeave.AddListener(HandleLeave);
                networkLobby.evtFound.AddListener(HandleFound);
                networkLobby.evtUserJoined.AddListener(HandleUserJoined);
                networkLobby.evtUserLeft.AddListener(HandleUserLeft);
                // Global lobby data updates are used only to finish the manual join-by-code flow.
                Matchmaking.Client.EventLobbyDataUpdate.AddListener(ManualJoinLobbyDataUpdated);
            }
        }

        if (networkLobby)
        {
            // If the panel is created while already in a lobby, it reuses HandleEnterSuccess to
            // show the entered-lobby view; enterHostRequest is false here, so no host connection
            // is attempted.
            if (networkLobby.HasLobby)
            {
                HandleEnterSuccess(networkLobby.Lobby);
            }
            else
            {
                searchLobbyGroup.SetActive(true);
                createLobbyGroup.SetActive(false);
                enteredLobbyGroup.SetActive(false);
                if (rejoinGroup != null)
                {
                    rejoinGroup.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Removes the same listeners added in Awake so the lobby manager, which outlives this panel,
    /// does not call back into a destroyed object.
    /// </summary>
    private void OnDestroy()
    {
        if (networkLobby != null)
        {
            networkLobby.evtEnterSuccess.RemoveListener(HandleEnterSuccess);
            networkLobby.evtCreateFailed.RemoveListener(HandleCreateFail);
            networkLobby.evtCreated.RemoveListener(HandleCreated);
            networkLobby.evtLeave.RemoveListener(HandleLeave);
            networkLobby.evtFound.RemoveListener(HandleFound);
            networkLobby.evtUserJoined.RemoveListener(HandleUserJoined);
            networkLobby.evtUserLeft.RemoveListener(HandleUserLeft);
            Matchmaking.Client.EventLobbyDataUpdate.RemoveListener(ManualJoinLobbyDataUpdated);
        }
    }

    private void Update()
    {
        // The join itself runs here rather than in the data callback, so OnJoinButton sees the
        // lobby's fetched version and "Chapter" values; the state is reset after one attempt,
        // whatever the result.
        if (manualJoinPhase == 2)
        {
            OnJoinButton(manualJoinLobby);
            manualJoinPhase = 0;
            manualJoinLobby = default;
        }

        if (enteredLobbyUpdateTimer.Update(Time.deltaTime))
        {
            if (networkLobby && networkLobby.HasLobby)
            {
                // Pushes cached avatars from ScreenFader into the icons; an avatar loaded later by
                // CreateMemberIcon therefore shows up within about two seconds. Missing entries
                // give the default value.
                foreach (var kv in lobbyMemberIcons)
                {
                    if (kv.Value)
                    {
                        kv.Value.SetAvatar(ScreenFader.Instance.avatars.GetValueOrDefault(kv.Key.SteamId));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Picks the control to focus by group priority: rejoin, then search, then create, then entered
    /// lobby. In the entered view it prefers the MultiZone button, then the leave button, otherwise
    /// nothing.
    /// </summary>
    void RefreshDefaultSelectable()
    {
        if (rejoinGroup != null && rejoinGroup.activeSelf)
        {
            // Falls back to the refresh button when the rejoin group has no button assigned.
            defaultSelectable = rejoinButton != null
                ? rejoinButton.gameObject
                : refreshLobbyListButton.gameObject;
        }
        else if (searchLobbyGroup.gameObject.activeSelf)
        {
            defaultSelectable = refreshLobbyListButton.gameObject;
        }
        else if (createLobbyGroup.gameObject.activeSelf)
        {
            defaultSelectable = createLobbyButton.gameObject;
        }
        else if (enteredLobbyGroup.gameObject.activeSelf)
        {
            if (enterMultizoneButton.gameObject.activeSelf)
            {
                defaultSelectable = enterMultizoneButton.gameObject;
            }
            else if (leaveLobbyButton.gameObject.activeSelf)
            {
                defaultSelectable = leaveLobbyButton.gameObject;
            }
            else
            {
                defaultSelectable = null;
            }
        }
        else
        {
            defaultSelectable = null;
        }

        if (!defaultSelectable)
        {
            Debug.LogWarning("No default selectable found");
        }
    }
    public override void OnOpened()
    {
        base.OnOpened();
        // Any join intent from a previous opening is dropped so a stale lobby entry cannot trigger
        // a host connection.
        enterHostRequest = false;

        // The room code always starts masked each time the panel opens.
        isRoomCodeHide = true;
        UpdateRoomCode(isRoomCodeHide);

        versionText.text = Loc.Convert(versionString.ToString(), "VERSION", Application.version);

        // Entering MultiZone is hidden during a run, while the player is already on the MultiZone
        // floor and where the run has no MultiZone (the prologue).
        var isEnterMultiZonePossible = true;

        if (DungeonManager.Instance.isRunStarted)
        {
            isEnterMultiZonePossible = false;
        }
        else
        {
            var floorData = DungeonManager.Instance.FindFloorByName("MultiZone");
            // A missing MultiZone floor also hides the button, as does already standing on it.
            if (floorData == null || playerAvatar.currentFloorGuid == floorData.guid)
            {
                isEnterMultiZonePossible = false;
            }
        }
        
        enterMultiZoneButton.gameObject.SetActive(isEnterMultiZonePossible);
        RefreshDefaultSelectable();

        // Old search results are destroyed before any new search, since HandleFound only appends.
        var iter = lobbyElements.GetEnumerator();
        while(iter.MoveNext())
        {
            var cur = iter.Current;
            Destroy(cur.gameObject);
        }
        lobbyElements.Clear();

        // Pending disconnect reward is granted here only when there is no last session to rejoin;
        // with a session, it stays pending until a rejoin or an explicit cancel.
        if (PlayerLocalDataStorage.HasPendingDisconnectSapphire && !SteamInvitation.HasLastSession)
        {
            PlayerLocalDataStorage.GrantPendingDisconnectSapphire();
        }

        var steamManagerObj = SingletonObject.Find("SteamManager");
        if (steamManagerObj && App.Initialized && networkLobby)
        {
            if (!networkLobby.HasLobby)
            {
                // With more than one player already present and no lobby, a server creates a lobby
                // for the existing session instead of searching.
                if (PlayerSpawner.MultiplayerList.Count > 1)
                {
                    if (Mirror.NetworkServer.active)
                    {
                        networkLobby.Create();
                    }
                }
                else
                {
                    // A server with a remembered last session offers the rejoin view instead of
                    // the lobby list.
                    if (Mirror.NetworkServer.active && SteamInvitation.HasLastSession && rejoinGroup != null)
                    {
                        ShowRejoinGroup();
                    }
                    else
                    {
                        // Search distance comes from the saved option, 1 when unset, cast straight
                        // to the Steam distance filter enum; results are capped at 20 lobbies.
                        var selectedFilter = OptionsBinding.Instance.Options.GetInt("MultiplayerLobbySearchFilter", 1);
                        networkLobby.searchArguments.distance = (ELobbyDistanceFilter)selectedFilter;
                        ApplyOpenLobbyFilter();
                        networkLobby.Search(20);
                    }
                }
            }
        }
        else
        {
            Debug.LogWarning("Steam 멀티플레이어용 네트워크 매니저가 없습니다");
            Debug.LogError("SteamInitializationErrorQueueString: " + App.InitializationErrorMessage); 
        }
    }

    /// <summary>
    /// Replaces all string filters with one rule: only lobbies whose "pw" value equals "open".
    /// HandleCreated writes "open", so new lobbies match, and a lobby whose "pw" is changed to
    /// anything else drops out of search results.
    /// </summary>
    void ApplyOpenLobbyFilter()
    {
        if (networkLobby == null) return;
        networkLobby.searchArguments.stringFilters.Clear();
        networkLobby.searchArguments.stringFilters.Add(new StringFilter
        {
            key = "pw",
            value = "open",
            comparison = ELobbyComparison.k_ELobbyComparisonEqual
        });
    }

    void ShowRejoinGroup()
    {
        searchLobbyGroup.SetActive(false);
        createLobbyGroup.SetActive(false);
        enteredLobbyGroup.SetActive(false);
        if (rejoinGroup != null) rejoinGroup.SetActive(true);
        RefreshDefaultSelectable();
        DoControlSelection(defaultSelectable);
    }

    /// <summary>
    /// Returns to the search view and, if the player is alone and not in a lobby, starts a fresh
    /// filtered search, the same way OnOpened does.
    /// </summary>
    void FallbackToSearchAfterRejoinFailure()
    {
        if (rejoinGroup != null) rejoinGroup.SetActive(false);
        searchLobbyGroup.SetActive(true);
        createLobbyGroup.SetActive(false);
        enteredLobbyGroup.SetActive(false);
        RefreshDefaultSelectable();
        DoControlSelection(defaultSelectable);

        if (networkLobby && !networkLobby.HasLobby && PlayerSpawner.MultiplayerList.Count == 1)
        {
            var selectedFilter = OptionsBinding.Instance.Options.GetInt("MultiplayerLobbySearchFilter", 1);
            networkLobby.searchArguments.distance = (ELobbyDistanceFilter)selectedFilter;
            ApplyOpenLobbyFilter();
            networkLobby.Search(20);
        }
    }

    public void OnRejoinButton()
    {
        // A second press while a rejoin is running is ignored.
        if (SteamInvitation.IsRejoinInProgress) return;

        if (!Mirror.NetworkServer.active)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open("You cannot rejoin in non-server mode.", 3.0f);
            return;
        }

        enterHostRequest = false;

        // The callback may run later, after the panel has closed, so it only changes groups when
        // IsOpened; it shows the rejoin view again while a last session still exists, otherwise
        // the search view.
        bool launched = SteamInvitation.TryRejoinLastSession(delegate(string reason)
        {
            Debug.LogWarning("Rejoin failed: " + reason);
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(rejoinFailedMessageString.ToString());
            if (IsOpened)
            {
                if (SteamInvitation.HasLastSession)
                {
                    ShowRejoinGroup();
                }
                else
                {
                    FallbackToSearchAfterRejoinFailure();
                }
            }
        });

        // When the rejoin cannot even start, failure is reported at once and the panel goes back
        // to searching.
        if (!launched)
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(rejoinFailedMessageString.ToString());
            FallbackToSearchAfterRejoinFailure();
        }
    }

    /// <summary>
    /// If a disconnect reward is still pending, the player must confirm first; otherwise cancelling
    /// happens immediately.
    /// </summary>
    public void OnCancelRejoinButton()
    {
        if (PlayerLocalDataStorage.HasPendingDisconnectSapphire)
        {
            UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(
                cancelRejoinWarningString.ToString(),
                () => ConfirmCancelRejoin());
            return;
        }

        ConfirmCancelRejoin();
    }

    /// <summary>
    /// Grants the pending reward, then forgets both the rejoin id and the last session, so OnOpened
    /// will no longer offer the rejoin view.
    /// </summary>
    void ConfirmCancelRejoin()
    {
        PlayerLocalDataStorage.GrantPendingDisconnectSapphire();
        BratavexNetworkAuthenticator.ClearLastRejoinGuid();
        SteamInvitation.ClearLastSession();
        FallbackToSearchAfterRejoinFailure();
    }

    public void RefreshLobbyList()
    {
        // Only a solo player can search; with more than one player, it only logs a warning.
        if (PlayerSpawner.MultiplayerList.Count == 1)
        {
            var iter = lobbyElements.GetEnumerator();
            while(iter.MoveNext())
            {
                var cur = iter.Current;
                Destroy(cur.gameObject);
            }
            lobbyElements.Clear();

            var steamManagerObj = SingletonObject.Find("SteamManager");
            if (steamManagerObj && HeathenEngineering.SteamworksIntegration.API.App.Initialized && networkLobby)
            {
                if (!networkLobby.HasLobby)
                {
                    var selectedFilter = OptionsBinding.Instance.Options.GetInt("MultiplayerLobbySearchFilter", 1);
                    networkLobby.searchArguments.distance = (ELobbyDistanceFilter)selectedFilter;
                    ApplyOpenLobbyFilter();
                    networkLobby.Search(20);
                }
            }
            else
            {
                Debug.LogWarning("Steam 멀티플레이어용 네트워크 매니저가 없습니다");
                return;
            }
        }
        else
        {
            Debug.LogWarning("이미 멀티플레이어에 참가했습니다.");
        }
    }

    public override void OnClosed()
    {
        base.OnClosed();
        // Clearing the manual join state makes a lobby data update that arrives after closing fail
        // the phase check in ManualJoinLobbyDataUpdated, so no join happens.
        manualJoinPhase = 0;
        manualJoinLobby = default;
    }

    /// <summary>
    /// Both quest progress events lead to UpdateChapter, so the lobby's "Chapter" value follows the
    /// host's story progress while the lobby is open.
    /// </summary>
    public void Connect(GameObject playerObject)
    {
        playerAvatar = playerObject.GetComponent<PlayerAvatar>();
        playerAvatar.localDataStorage.OnMainQuestProgressChangedClientside += UpdateChapter;
        playerAvatar.localDataStorage.OnMainQuestProgressUpdatedAfterC4Clientside += UpdateChapter;
    }

    /// <summary>
    /// Must be paired with Connect; it reads playerAvatar before clearing it.
    /// </summary>
    public void Disconnect()
    {
        playerAvatar.localDataStorage.OnMainQuestProgressChangedClientside -= UpdateChapter;
        playerAvatar.localDataStorage.OnMainQuestProgressUpdatedAfterC4Clientside -= UpdateChapter;
        playerAvatar = null;
    }

    public void OpenSteamOverlay()
    {
        Overlay.Client.Activate(OverlayDialog.friends);
    }

    #region 생성

    /// <summary>
    /// The confirmed path sets moveMultiZone so HandleCreated moves the host to the MultiZone floor
    /// once Steam reports the lobby.
    /// </summary>
    public void OnConfirmCreateButton()
    {
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(createLobbyMessageString.ToString(), () =>
        {
            if (networkLobby)
            {
                moveMultiZone = true;
                networkLobby.Create();
            }
            else
            {
                Debug.LogWarning("Steam Multiplayer용 네트워크 매니저가 아님");
            }
        });
    }

    public void OnCancelCreateButton()
    {
        searchLobbyGroup.SetActive(true);
        createLobbyGroup.SetActive(false);
        enteredLobbyGroup.SetActive(false);
        if (rejoinGroup != null) rejoinGroup.SetActive(false);
        RefreshDefaultSelectable();
        DoControlSelection(defaultSelectable);
    }

    /// <summary>
    /// Only the server side can host; a pure client gets a message and stays on the search view.
    /// </summary>
    public void OnCreateButton()
    {
        if (!Mirror.NetworkServer.active)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open("You cannot create lobby in non-server mode.", 3.0f);
            return;
        }

        searchLobbyGroup.SetActive(false);
        createLobbyGroup.SetActive(true);
        enteredLobbyGroup.SetActive(false);
        if (rejoinGroup != null) rejoinGroup.SetActive(false);
        RefreshDefaultSelectable();
        DoControlSelection(defaultSelectable);
        // Defaults: privacy 1, which HandleCreated maps to friends-only, and member selection 0,
        // which maps to a 2-player maximum.
        privacyBox.ChangeValue(1);
        memberBox.ChangeValue(0);
        try
        {
            // UserData.Me can throw when Steam user data is not ready, so the name falls back to
            // "ERR" and the exception is logged.
            lobbyNameInput.text = UserData.Me.Name + "'s World";
        }
        catch (Exception e)
        {
            lobbyNameInput.text = "ERR";
            Debug.LogException(e);
        }
    }
    #endregion

    #region 참가

    /// <summary>
    /// Runs every join check in order: race block, exact version match, then chapter eligibility.
    /// The Steam join is requested only if all pass, with enterHostRequest set so
    /// HandleEnterSuccess connects to the host.
    /// </summary>
    public void OnJoinButton(LobbyData lobby)
    {
        if (DungeonManager.Instance)
        {
            var raceEntity = DungeonManager.Instance.Race;
            if (raceEntity != null && raceEntity.isMultiplayerBlocked)
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(raceEntity.multiplayerBlockedMessage.ToString(), 3.0f);
                return;
            }
        }

        var gameVersion = lobby.GameVersion;
        if (Application.version != gameVersion)
        {
            var kvs = new Loc.KeywordValue[]
            {
                new("MY_VERSION", Application.version),
                new("LOBBY_VERSION", gameVersion)
            };
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(differentVersionErrorMessage.ToString(), kvs), 3.0f);
            return;
        }
        
        var chapterStr = lobby["Chapter"];

        // "Chapter" is "N" or "N-D". "3" gives chapter 3, detail 0; "4-2" gives 4 and 2. An
        // unparsable part such as "ERR" leaves -1 and reaches the error message below.
        var chapterSplited = chapterStr.Split('-');
        
        var chapterNum = -1;
        var chapterDetail = -1;
        if (chapterSplited.Length == 1)
        {
            if (int.TryParse(chapterSplited[0], out var parsedChapter)) { chapterNum = parsedChapter; }
            chapterDetail = 0;
        }
        else
        {
            if (int.TryParse(chapterSplited[0], out var parsedChapter)) { chapterNum = parsedChapter; }
            if (int.TryParse(chapterSplited[1], out var parsedDetail)) { chapterDetail = parsedDetail; }
        }

        if (chapterNum >= 0 && chapterDetail >= 0)
        {
            var joinable = false;
            // Chapter 0 lobbies are open to everyone. Chapters 1–3 need main quest progress of at
            // least 1, 3 and 5.
            if (chapterNum == 0)
            {
                joinable = true;
            }
            else
            {
                // Without a PlayerLocalDataStorage component, joinable stays false for every
                // chapter above 0.
                if (playerAvatar.TryGetComponent<PlayerLocalDataStorage>(out var lds))
                {
                    if (chapterNum == 1)
                    {
                        if (lds.mainQuestProgress >= 1)
                        {
                            joinable = true;
                        }
                    }
                    else if (chapterNum == 2)
                    {
                        if (lds.mainQuestProgress >= 3)
                        {
                            joinable = true;
                        }
                    }
                    else if (chapterNum == 3)
                    {
                        if (lds.mainQuestProgress >= 5)
                        {
                            joinable = true;
                        }
                    }
                    else
                    {
                        // Later chapters need progress 11 or more, then compare the local current
                        // chapter to the lobby's. Lobby "4-2" is joinable at local 5-0 or 4-2, but
                        // not at 4-1.
                        if (lds.mainQuestProgress >= 11) {
                            var curNode = lds.GetCurrentMainQuestNode();
                            if (QuestDatabase.TryGetCurrentMainQuestChapter(curNode, out var curChapterNum, out var curChapterDetail))
                            {
                                if (curChapterNum > chapterNum)
                                {
                                    joinable = true;
                                } else if (curChapterNum == chapterNum)
                                {
                                    if (curChapterDetail >= chapterDetail)
                                    {
                                        joinable = true;
                                    }
                                }
                            }
                        }
                    }
                    Debug.Log($"Chapter is {chapterStr}, My Quest Progress is {lds.mainQuestProgress}, joinable is {joinable}");
                }
            } 

            if (joinable)
            {
                enterHostRequest = true;
                networkLobby.Join(lobby);
            }
            else
            {
                UIManager.Instance.GetElement<UI_SystemMessage>().Open(notPlayableDiffChapterMessage.ToString(), 3.0f);
            }
        }
        else
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open("Error Loading Chapter Data", 3.0f);
        }
    }

    /// <summary>
    /// Join by typed code: only for a server that is not in a lobby and not already waiting on a
    /// manual join. It looks up the lobby and asks Steam for its data; ManualJoinLobbyDataUpdated
    /// and Update finish the join.
    /// </summary>
    public void OnJoinButton()
    {
        if (networkLobby == null) return;
        if (manualJoinPhase != 0) return;
        if (!NetworkServer.active) return;
        if (!networkLobby.HasLobby)
        {
            UIManager.Instance.GetElement<UI_MessageBox_InputYesNo>().Open(joinLobbyMessageString.ToString(), (code) => {
                // enterHostRequest is set as soon as the dialog is confirmed, before the code is
                // checked.
                enterHostRequest = true;
                if (code.Length > 0)
                {
                    try
                    {
                        // A code that does not parse or names an invalid lobby is only logged; the
                        // phase stays 0, so another attempt is allowed.
                        var lobby = LobbyData.Get(code.Trim());
                        if (lobby.IsValid)
                        {
                            manualJoinPhase = 1;
                            manualJoinLobby = lobby;
                            manualJoinLobby.RequestData();
                        }
                        else
                        {
                            Debug.LogWarning("Invalid Lobby ID was provided, no action taken.");
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"Error joining lobby {code.Trim()}: {e.Message}");
                    }
                }
            }, null, "", "Enter Lobby Code", true, 0);
        }
    }

    #endregion

    #region 나가기

    public void OnLeaveButton()
    {
        if (playerAvatar == null)
        {
            return;
        }

        // Leaving is refused while the player is inside a dungeon.
        if (playerAvatar.isInDungeon > 0)
        {
            return;
        }
        
        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYesNo(leaveLobbyMessageString.ToString(), () =>
        {
            if (networkLobby && networkLobby.HasLobby)
            {
                // The owner kicks every other member before leaving. The members are copied into a
                // list first, so kicks do not happen while the live member collection is being
                // walked.
                if (networkLobby.Lobby.IsOwner)
                {
                    List<LobbyMemberData> copiedList = new();
                    var iter = networkLobby.Members.GetEnumerator();
                    while (iter.MoveNext())
                    {
                        var current = iter.Current;
                        if (current.user.id != UserData.Me.id)
                        {
                            copiedList.Add(current);
                        }
                    }
                    
                    var copiedIter = copiedList.GetEnumerator();
                    while (copiedIter.MoveNext())
                    {
                        var current = copiedIter.Current;
                        current.Kick();
                    }
                    
                }
                networkLobby.Leave();
            }
            
            // The host drops every other Mirror connection, keeping only its own player's, then
            // returns to the TheRabbittown floor. A client stops instead and goes to the title
            // scene.
            if (Mirror.NetworkServer.active)
            {
                try
                {
                    List<NetworkConnectionToClient> copiedList = new();
                    var iter = Mirror.NetworkServer.connections.GetEnumerator();
                    while (iter.MoveNext())
                    {
                        var current = iter.Current;
                        if (current.Value != null && current.Value != playerAvatar.connectionToClient)
                        {
                            copiedList.Add(current.Value);
                        }
                    }

                    Debug.Log($"Disconnecting {copiedList.Count} clients");
                    var copiedIter = copiedList.GetEnumerator();
                    while (copiedIter.MoveNext())
                    {
                        var current = copiedIter.Current;
                        current.Disconnect();
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("Error disconnecting from server: " + e.Message);
                }
                // 방장은 그대로 돌아가고, 클라이언트는 타이틀로 돌려보냄
            
                var rabbittownFloorData = DungeonManager.Instance.FindFloorByName("TheRabbittown");
                if (rabbittownFloorData != null)
                {
                    DungeonManager.Instance.MoveFloor(playerAvatar, rabbittownFloorData.guid);
                }
            }
            else if (NetworkClient.active)
            {
                var networkManager = NetworkManager.singleton as BratavexNetworkManager;
                // requestSelfLeave is set before StopClient so the network manager can tell this
                // leave was requested by the player.
                networkManager.requestSelfLeave = true;
                networkManager.StopClient();
                networkManager.GoToTitleScene();
            }
        });
        // Runs right after the dialog opens, not after confirmation, so a pending join intent is
        // cleared even if the player answers no.
        enterHostRequest = false;
    }

    #endregion

    /// <summary>
    /// Moves the manual join from phase 1 to 2 only for the lobby that was requested, ignoring
    /// updates for any other lobby.
    /// </summary>
    private void ManualJoinLobbyDataUpdated(LobbyDataUpdateEventData data)
    {
        if (manualJoinPhase == 1 && manualJoinLobby == data.lobby)
        {
            Debug.Log("Manual Join Lobby Data Updated : " + data.lobby.Name);
            manualJoinLobby = data.lobby;
            manualJoinPhase = 2;
        }
    }

    /// <summary>
    /// The owner moves its own avatar to the MultiZone floor. A member connects to the game server
    /// id stored on the lobby, which HandleCreated sets to the owner's user id.
    /// </summary>
    public void EnterMultiZone()
    {
        if (networkLobby.HasLobby)
        {
            if (networkLobby.Lobby.IsOwner)
            {
                var floorData = DungeonManager.Instance.FindFloorByName("MultiZone");
                if (floorData != null)
                {
                    DungeonManager.Instance.MoveFloor(playerAvatar, floorData.guid);
                }
            }
            else
            {
                var serverId = networkLobby.Lobby.GameServer;
                if (serverId.id.IsValid())
                {
                    SteamInvitation.ConnectToOtherHost(serverId.id.ToString());
                }
                else
                {
                    UIManager.Instance.GetElement<UI_SystemMessage>().Open("Could not found Game Server. Try again.", 3.0f);
                }
            }
        }
    }

    public void HandleLeave()
    {
        searchLobbyGroup.SetActive(true);
        enteredLobbyGroup.SetActive(false);
        createLobbyGroup.SetActive(false);
        if (rejoinGroup != null) rejoinGroup.SetActive(false);
        ClearLobbyMemberIcons();
        RefreshDefaultSelectable();
        DoControlSelection(defaultSelectable);
    }

    /// <summary>
    /// Results with a different game version are skipped. Others are appended to lobbyElements,
    /// which the caller clears before each search.
    /// </summary>
    public void HandleFound(LobbyData[] lobbies)
    {
        foreach (var lobby in lobbies)
        {
            var otherVersion = lobby.GameVersion;
            if (otherVersion != Application.version)
            {
                Debug.LogWarning($"{lobby} : DIFF VERSION LOBBY {otherVersion} != {Application.version}");
                continue;
            }
            var lobbyElement = Instantiate(lobbyElementPrefab, lobbyListZone);
            lobbyElement.SetLobby(lobby, this);
            lobbyElements.Add(lobbyElement);
        }
    }

    /// <summary>
    /// Runs on the creating host. It switches to the entered view, then writes the metadata that
    /// searchers and joiners read: version, name, type, size, game server, "pw" and "Chapter".
    /// </summary>
    public void HandleCreated(LobbyData data)
    {
        searchLobbyGroup.SetActive(false);
        createLobbyGroup.SetActive(false);
        enteredLobbyGroup.SetActive(true);
        if (rejoinGroup != null) rejoinGroup.SetActive(false);
        RefreshDefaultSelectable();
        DoControlSelection(defaultSelectable);
        
        data.GameVersion = Application.version;
        data.Name = lobbyNameInput.text;
        // Privacy mapping: 0 public, 1 friends-only, any other value private.
        if (privacyBox.CurrentSelection == 0)
        {
            data.Type = ELobbyType.k_ELobbyTypePublic;
        } else if (privacyBox.CurrentSelection == 1)
        {
            data.Type = ELobbyType.k_ELobbyTypeFriendsOnly;
        }
        else
        {
            data.Type = ELobbyType.k_ELobbyTypePrivate;
        }

        // Selection 0 allows 2 members, 1 allows 3, and so on.
        data.MaxMembers = memberBox.CurrentSelection + 2;
        data.SetGameServer(UserData.Me.id);
        data["pw"] = "open";
        // The lobby's string form is the code shown, copied and typed by others into the manual
        // join dialog.
        roomCode = data.ToString();

        roomCodeText.text = "(*******)";
        roomNameText.text = data.Name;

        try
        {
            // Before progress 11, the chapter comes from the current race. After that it is
            // "chapter-detail" when detail is above 0, so 4 and 2 give "4-2" and 4 and 0 give "4".
            // On any failure it writes "ERR", which OnJoinButton rejects with its error message.
            if (playerAvatar.localDataStorage.mainQuestProgress < 11)
            {
                var race = RaceDatabase.FindById(DungeonManager.Instance.raceId);
                data["Chapter"] = race.actualChapterNum.ToString();
            }
            else
            {
                if (QuestDatabase.TryGetCurrentMainQuestChapter(playerAvatar.GetComponent<PlayerLocalDataStorage>().GetCurrentMainQuestNode(), out var chapter, out var detail))
                {
                    if (detail > 0)
                    {
                        data["Chapter"] = chapter + "-" + detail;
                    }
                    else
                    {
                        data["Chapter"] = chapter.ToString();
                    }
                }
                else
                {
                    Debug.LogError("Couldn't detect any quests");
                    data["Chapter"] = "ERR";
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error getting actual chapter number: " + e.Message);
            data["Chapter"] = "ERR";
        }
        
        if (moveMultiZone)
        {
            var floorData = DungeonManager.Instance.FindFloorByName("MultiZone");
            if (floorData != null)
            {
                DungeonManager.Instance.MoveFloor(playerAvatar, floorData.guid);
            }

            moveMultiZone = false;
        }

        // The host's icon list starts from whoever the new lobby reports as members.
        foreach (var member in data.Members)
        {
            CreateMemberIcon(member.user, data);
        }
        
        if (DungeonManager.Instance)
        {
            // Records the new lobby's Steam id and phase on DungeonManager for code there to act
            // on.
            DungeonManager.Instance.NetworklobbyCreatedPhase = 1;
            DungeonManager.Instance.NetworklobbyCreatedSteamId = data.SteamId.m_SteamID;
            Debug.Log("Lobby Created : " + data.SteamId.m_SteamID);
        }
    }
    
    /// <summary>
    /// Only the owner rewrites "Chapter", using the same format as HandleCreated. If no quest
    /// chapter is found, it falls back to the race's chapter instead of "ERR".
    /// </summary>
    void UpdateChapter()
    {
        if (networkLobby && networkLobby.HasLobby)
        {
            if (networkLobby.Lobby.IsOwner)
            {
                var lobby = networkLobby.Lobby;
                if (playerAvatar.localDataStorage.mainQuestProgress < 11)
                {
                    var race = RaceDatabase.FindById(DungeonManager.Instance.raceId);
                    lobby["Chapter"] = race.actualChapterNum.ToString();
                }
                else
                {
                    if (QuestDatabase.TryGetCurrentMainQuestChapter(playerAvatar.GetComponent<PlayerLocalDataStorage>().GetCurrentMainQuestNode(), out var chapter, out var detail))
                    {
                        if (detail > 0)
                        {
                            lobby["Chapter"] = chapter + "-" + detail;
                        }
                        else
                        {
                            lobby["Chapter"] = chapter.ToString();
                        }
                    }
                    else
                    {
                        Debug.LogWarning("Couldn't detect any quests");
                        var race = RaceDatabase.FindById(DungeonManager.Instance.raceId);
                        lobby["Chapter"] = race.actualChapterNum.ToString();
                    }
                }
                Debug.Log("Update Steam Lobby Chapter Data: " + lobby["Chapter"]);
            }
        }
    }

    /// <summary>
    /// Lets an event that passes an int bind to UpdateChapter; the value is ignored.
    /// </summary>
    void UpdateChapter(int chapter)
    {
        UpdateChapter();
    }

    public void HandleCreateFail(EResult arg0)
    {
        UIManager.Instance.GetElement<UI_SystemMessage>().Open("Lobby Create Failed. Try again.", 3.0f);
    }

    /// <summary>
    /// With a join intent, entry is aborted when the lobby's "pw" counts as locked and differs from
    /// the last joined password saved in PlayerPrefs. The view stays unchanged and the intent is
    /// cleared. Otherwise the entered view is shown, icons are rebuilt, and the owner's host is
    /// connected once.
    /// </summary>
    public void HandleEnterSuccess(LobbyData arg0)
    {
        if (enterHostRequest)
        {
            // A missing "pw" value is treated as an empty string before the lock check.
            var locked = arg0["pw"] ?? "";
            var lastJoined = PlayerPrefs.GetString("LastJoinedLobbyPassword", "");
            if (SteamInvitation.IsPasswordLocked(locked) && locked != lastJoined)
            {
                Debug.LogWarning($"Aborting host connect: lobby run already in progress (locked pw='{locked}').");
                enterHostRequest = false;
                return;
            }
        }

        searchLobbyGroup.SetActive(false);
        createLobbyGroup.SetActive(false);
        enteredLobbyGroup.SetActive(true);
        if (rejoinGroup != null) rejoinGroup.SetActive(false);
        RefreshDefaultSelectable();
        DoControlSelection(defaultSelectable);
        
        roomCode = arg0.ToString();
        UpdateRoomCode(isRoomCodeHide);
        roomNameText.text = arg0.Name;

        ClearLobbyMemberIcons();
        // Icons are rebuilt from scratch so members from a previous lobby never linger.
        foreach (var member in arg0.Members)
        {
            CreateMemberIcon(member.user, arg0);
        }

        if (enterHostRequest)
        {
            var owner = arg0.Owner;
            SteamInvitation.ConnectToOtherHost(owner.user.id.ToString());
            enterHostRequest = false;
        }
    }

    /// <summary>
    /// Join events before or outside a lobby are ignored.
    /// </summary>
    void HandleUserJoined(UserData user)
    {
        if (networkLobby == null || !networkLobby.HasLobby)
        {
            return;
        }

        CreateMemberIcon(user, networkLobby.Lobby);
    }

    /// <summary>
    /// Only users with a tracked icon are removed; unknown users are ignored.
    /// </summary>
    void HandleUserLeft(UserLobbyLeaveData data)
    {
        if (lobbyMemberIcons.TryGetValue(data.user, out var icon))
        {
            lobbyMemberIcons.Remove(data.user);
            Destroy(icon.gameObject);
        }
    }

    /// <summary>
    /// Creating an icon for a user who already has one replaces the old icon, so repeated join
    /// events never duplicate icons. The avatar is loaded only if not already cached in
    /// ScreenFader; Update copies it into the icon later.
    /// </summary>
    void CreateMemberIcon(UserData data, LobbyData lobby)
    {
        if (lobbyMemberIcons.TryGetValue(data, out var existingIcon))
        {
            if (existingIcon)
            {
                Destroy(existingIcon.gameObject);
            }
            lobbyMemberIcons.Remove(data);
        }

        var instantiated = Instantiate(memberPrefab, contentRoot);
        var memberIcon = instantiated.GetComponent<UI_MultiplayerUserIcon>();
        memberIcon.SetUserData(data, lobby);

        if (!ScreenFader.Instance.avatars.ContainsKey(data.SteamId))
        {
            data.LoadAvatar(avatar =>
            {
                ScreenFader.Instance.avatars[data.SteamId] = avatar;
            });
        }
        
        // The dictionary entry is written after the icon is configured, overwriting any removed
        // duplicate.
        lobbyMemberIcons[data] = memberIcon;
    }
    
    /// <summary>
    /// Destroys the tracked icons, then every remaining child of contentRoot, so untracked
    /// leftovers are removed too.
    /// </summary>
    void ClearLobbyMemberIcons()
    {
        foreach (var kv in lobbyMemberIcons)
        {
            if (kv.Value)
            {
                Destroy(kv.Value.gameObject);
            }
        }

        lobbyMemberIcons.Clear();

        if (contentRoot != null)
        {
            for (var i = contentRoot.childCount - 1; i >= 0; i--)
            {
                Destroy(contentRoot.GetChild(i).gameObject);
            }
        }
    }

    public void ToggleRoomCodeHide()
    {
        isRoomCodeHide = !isRoomCodeHide;

        UpdateRoomCode(isRoomCodeHide);
    }

    /// <summary>
    /// roomCodeHideObj is active while the code is masked.
    /// </summary>
    public void UpdateRoomCode(bool isHide)
    {
        roomCodeHideObj.SetActive(isHide);
        roomCodeText.text = isHide ? "(*******)" : "(" + roomCode + ")";
    }

    /// <summary>
    /// Copies the real code even while it is masked on screen; before any lobby is created or
    /// entered, this is the empty string.
    /// </summary>
    public void CopyRoomCode()
    {
        GUIUtility.systemCopyBuffer = roomCode;
    }
}
