/*
 * Runs one networked player object from spawn to destroy. Awake collects the sibling components
 * and hooks their events to UI, sound and log handlers. It also spawns the HP bar, name label and
 * cursor. On the server, OnStartServer fills the item unlock pools. The client's profile then
 * arrives through CmdSetDefaultPlayerData, which picks a save slot and calls Initialize to rebuild
 * the run from the current run save, then returns anything kept for a rejoin.
 * SaveCurrentSessionData writes the same keys back, flat when the save version is 0 and prefixed
 * with Player{slot} otherwise, so the load and save code must change together. Authority-only
 * handlers are attached in OnStartAuthority and removed in RemoveAuthority, and a phase counter
 * lets Update run the title screens once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using Mirror;
using HeathenEngineering.SteamworksIntegration;
using HeathenEngineering.SteamworksIntegration.API;
using FMODUnity;
using TMPro;
using UnityEngine.InputSystem;
using System.Runtime.InteropServices;


/// <summary>
/// Each instance adds itself to the static MultiplayerList in Awake and removes itself in
/// OnDestroy, so the list holds the local player and the remote players on every peer. Pings,
/// start-floor choice and host lookup read this list to tell solo play from multiplayer and to find
/// the host's avatar.
/// </summary>
public class PlayerSpawner : NetworkBehaviour
{
    /// <summary>
    /// EA(조기액세스) 구매 컷오프 시각 (Unix epoch seconds, UTC).
    /// 구매 시각을 받아 isEAPlayer 플래그를 결정하는 데 사용한다.
    /// </summary>
    private const uint EA_CUTOFF = 1785481200u;

    /// <summary>
    /// Run-save key for how many per-player slots exist. Slots are numbered from 0 to this count
    /// minus one. ResolveCurrentPlayerIdxForSave scans that range for a matching GUID, and
    /// RegisterCurrentPlayerIdxForSave only ever raises the count.
    /// </summary>
    public const string SavedPlayerCountKey = "SavedPlayerCount";

    public LocalizedString chapter3And4SaveFileCorruptedString = new LocalizedString("SystemMessage_Chapter3And4SaveFileCorrupted");
    public LocalizedString leaveLobbyByHostScenarioMessageString = new LocalizedString("SystemMessage_LeaveLobbyByHostScenario");

    /// <summary>
    /// Set only in CmdSetDefaultPlayerData, where a null argument becomes an empty string, so the
    /// server-side value is never null. It is the key for the save slot lookup, the pending-rejoin
    /// check and the preserved objects and exp. It is not a SyncVar, so this field does not
    /// replicate the value.
    /// </summary>
    public string playerGuid = "";

    /// <summary>
    /// EA(조기액세스) 구매자 여부.
    /// CmdSetDefaultPlayerData에서 구매 시각이 EA_CUTOFF 이하일 때 true로 설정된다.
    /// </summary>
    [SyncVar]
    public bool isEAPlayer;

    /// <summary>
    /// 가끔 멀티존으로 가지 않고 이동해야 할 때 사용하는 변수
    /// </summary>
    public bool doNotGoToMultiZoneTrigger;

    /// <summary>
    /// 현재 존재하는 모든 플레이어 스포너 목록
    /// </summary>
    public static List<PlayerSpawner> MultiplayerList = new List<PlayerSpawner>();

    /// <summary>
    /// 머리 위 플레이어 HP바 프리팹
    /// </summary>
    public UI_MultiplayerHPBar hpBarPrefab;
    /// <summary>
    /// Created inactive in Awake and linked back through SetSpawner. OnDestroy destroys it and
    /// clears the reference.
    /// </summary>
    public UI_MultiplayerHPBar HPBarObject { get; private set; }

    [Header("Player Instance")]
    public LocalizedString playerFactionName = new LocalizedString("Faction_Player_Name");

    /// <summary>
    /// 머리 위 플레이어 닉네임 프리팹
    /// </summary>
    public TextMeshProUGUI worldUserNamePrefab;
    /// <summary>
    /// Instantiated under the world UI root as its first sibling and left inactive. LateUpdate
    /// keeps it one unit above the player, and OnDestroy destroys it.
    /// </summary>
    public TextMeshProUGUI WorldUserName { get; private set; }

    public LocalizedString inventoryFullString = new LocalizedString("SystemMessage_InventoryIsFull");
    public LocalizedString inventoryLimitQuantityString = new LocalizedString("SystemMessage_LimitQuantity");
    public LocalizedString cannotThrowItemString = new LocalizedString("SystemMessage_CannotThrowItem");
    public LocalizedString cannotThrowItemInMultiZoneString = new LocalizedString("SystemMessage_CannotThrowItemInMultiZone");

    public int gotoMySessionOnGameOverServerside = 0;

    public bool isInTownLobby = false;

    public PlayerAvatar PlayerAvatar { get; private set; }
    public QuestController QuestController { get; private set; }
    public PlayerLocalDataStorage LocalDataStorage { get; private set; }
    public ConversationListenBehaviour ListenBehaviour { get; private set; }
    public PocketDimensionItemStorage PocketDimensionItemStorage { get; private set; }

    [SyncVar]
    public ulong steamID;

    public bool ManualStart { get; set; } = true;

    /// <summary>
    /// Replicates to clients. On change Mirror calls HookSapphireInRun, which raises
    /// OnSapphireInRunChangedClientside. A client changes the value by asking the server through
    /// CmdSetSapphireInRun.
    /// </summary>
    [SyncVar(hook = "HookSapphireInRun")]
    public int sapphireInRun = 0;

    /// <summary>
    /// Assigning through this property marks the value for sync and runs HookSapphireInRun.
    /// CmdSetSapphireInRun writes through it so a client's requested amount reaches every peer.
    /// </summary>
    public int NetworksapphireInRun
    {
        get => sapphireInRun;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref sapphireInRun, 4uL, HookSapphireInRun);
    }

    /// <summary>
    /// 이 세션에서 사파이어 보너스 효과 카테고리 수
    /// </summary>
    [Header("Fruit Skewer Bonus")]
    public int sapphireBonusCategoryCount = 1;

    /// <summary>
    /// 각 사파이어 보너스의 값 (백분율 포인트)
    /// </summary>
    public int sapphireBonusValue = 20;

    /// <summary>
    /// 이 세션에서 사파이어 보너스 효과 카테고리 목록
    /// </summary>
    public readonly SyncList<string> sapphireBonusCategoryList = new SyncList<string>();

    /// <summary>
    /// 이번 레이스에서 소비한 과일 보너스 목록
    /// </summary>
    public readonly SyncList<GridInventory.ItemDropBonusData> consumeFruitSkewerBonus = new SyncList<GridInventory.ItemDropBonusData>();

    [SyncVar]
    public int additionalAdaptiveItemDropBonus;

    /// <summary>
    /// Writing through this property marks the value for sync with no hook. Initialize adds the
    /// saved adaptive bonus to this value and to the inventory's adaptiveItemDropBonus, and
    /// SaveCurrentSessionData stores it again.
    /// </summary>
    public int NetworkadditionalAdaptiveItemDropBonus
    {
        get => additionalAdaptiveItemDropBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref additionalAdaptiveItemDropBonus, 8uL, null);
    }

    /// <summary>
    /// Set in CmdSetDefaultPlayerData only when the server itself owns this object, which is the
    /// host's own player. Initialize looks for this flag in MultiplayerList so a joining player can
    /// start on the host's floor.
    /// </summary>
    [SyncVar]
    public bool isHost;

    [Header("Multiplayer Icon")]
    [SyncVar(hook = "HookPlayerIdxChanged")]
    public int currentPlayerIdx = -1;
    public event Action<int> OnSapphireInRunChangedClientside;
    public event Action<int> OnPlayerIdxChangedClientside;

    /// <summary>
    /// 외부에서 플레이어 저장 슬롯 인덱스를 읽어야 할 때 사용해야 하는 누적 index
    /// rejoin 복원 후에는 currentPlayerIdx와 달라질 수 있음
    /// </summary>
    [SyncVar]
    public int currentPlayerIdxForSave;

    /// <summary>
    /// Spawned in Start at the player's position with a back reference to this spawner, and
    /// destroyed in OnDestroy.
    /// </summary>
    public MultiplayerCursor_Transform cursorPrefab;
    public MultiplayerCursor_Transform cursorObject;

    /// <summary>
    /// 인비저블 UI 등을 전부 닫음
    /// </summary>
    public void CloseSomeUI()
    {
        // Stacks and their entries are walked from last to first, so the loop still visits every
        // entry if closing one removes it from its stack. UI_EmptyPanel entries are left open.
        // Both the travel-prepared event and teleports call this method.
        Debug.Log("Close All UI");

        if (UIManager.Instance)
        {
            for (int i = UIManager.Instance.AllControlStack.Count - 1; i >= 0; i--)
            {
                for (int j = UIManager.Instance.AllControlStack[i].Count - 1; j >= 0; j--)
                {
                    if (!(UIManager.Instance.AllControlStack[i][j] is UI_EmptyPanel))
                    {
                        UIManager.Instance.AllControlStack[i][j].Close();
                    }
                }
            }
        }
    }
    [Header("Player Prefabs")]
    public InteractableChecker interactableCheckerPrefab;
    /// <summary>
    /// Instantiated in Awake under the avatar's transform so it moves with the avatar. Its
    /// highlight and disable events only forward to the Interactable that was found.
    /// </summary>
    InteractableChecker interactableChecker;

    SkillController skillController;
    WeaponSkillController weaponSkillController;

    LevelController levelController;
    FarmAbilityController farmAbilityController;
    MiracleController miracleController;
    WeaponControllerSimple weaponController;
    TreeShopItemStorage treeShopItemStorage;
    IntegratedActionController integratedActionController;

    /// <summary>
    /// Progress of the owning client's start-up. 0 means no authority. OnStartAuthority sets 1. The
    /// first teleport sets 2 in CloseWorldMapOnMove. Update sets 3 after its one-time title checks.
    /// RemoveAuthority resets it to 0, but only when it is at least 1.
    /// </summary>
    int authorityStartPhase;
    /// <summary>
    /// Set by CmdSetDefaultPlayerData from the network manager's pending-rejoin check. Initialize
    /// reads it to spawn a rejoining player dead when the session is inside a dungeon.
    /// </summary>
    bool isRejoinDetected;

    /// <summary>
    /// Assumes every listed component, the inventory, ScreenFader.Instance and UIManager.Instance
    /// already exist. Each subscription made here has a matching removal in OnDestroy, so any new
    /// handler needs both.
    /// </summary>
    private void Awake()
    {
        // Runs on every peer, so the server and each client keep their own list of all spawned
        // players.
        MultiplayerList.Add(this);

        PlayerAvatar = GetComponent<PlayerAvatar>();
        farmAbilityController = GetComponent<FarmAbilityController>();
        levelController = GetComponent<LevelController>();
        QuestController = GetComponent<QuestController>();
        skillController = GetComponent<SkillController>();
        weaponSkillController = GetComponent<WeaponSkillController>();
        weaponController = GetComponent<WeaponControllerSimple>();
        miracleController = GetComponent<MiracleController>();        
        treeShopItemStorage = GetComponent<TreeShopItemStorage>();
        LocalDataStorage = GetComponent<PlayerLocalDataStorage>();
        integratedActionController = GetComponent<IntegratedActionController>();
        PocketDimensionItemStorage = GetComponent<PocketDimensionItemStorage>();

        // Serverside handlers check for game over and reapply debuffs. Clientside handlers drive
        // effects, logs and UI closing. Handlers that need authority are added later, in
        // OnStartAuthority.
        PlayerAvatar.OnDie += HandleDieServerside;
        PlayerAvatar.OnDieClientside += HandleDieClientside;
        PlayerAvatar.OnReviveFromOtherPlayerClientside += HandleReviveClientside;
        PlayerAvatar.OnRevive += HandleReviveServerside;
        PlayerAvatar.OnSetPositionClientside += CloseWorldMapOnMove;
        PlayerAvatar.OnTravelPreparedClientside += CloseSomeUI;
        PlayerAvatar.OnDamagedClientside += ShowDamagedUI;
        PlayerAvatar.Inventory.OnTabletEngravingCountChangedClientside += HandleTabletEngravingCountChanged;
        PlayerAvatar.Inventory.OnItemAddedForClient += ShowItemAdditionUI;
        PlayerAvatar.Inventory.OnItemIdentified += ShowItemIdentificationResultUI;
        PlayerAvatar.OnKillUnitClientside += OnKillUnitClientside;

        // The checker's actorBody is this object and not the avatar child, so the interaction code
        // sees the player root.
        interactableChecker = Instantiate(interactableCheckerPrefab, PlayerAvatar.transform);
        interactableChecker.actorBody = gameObject;
        interactableChecker.highlightInteraction += OnInteractionHighlighted;
        interactableChecker.disableInteraction += OnInteractionDisabled;

        QuestController.OnQuestCleared += ShowQuestClearUI;
        QuestController.OnQuestFailed += ShowQuestFailUI;

        ScreenFader.Instance.OnChangeFadeState += OnChangeFadeState;

        // Kept inactive here. SetSpawner gives the bar its source spawner, and other code decides
        // when to show it.
        HPBarObject = Instantiate(hpBarPrefab);
        HPBarObject.gameObject.SetActive(false);
        HPBarObject.SetSpawner(this);

        WorldUserName = Instantiate(worldUserNamePrefab, UIManager.Instance.GetRootFromType(EUIObjectPoolingParent.World).transform);
        // Set as first sibling so the name draws behind later world UI under the same root.
        WorldUserName.transform.SetAsFirstSibling();
        WorldUserName.gameObject.SetActive(false);
    }
    /// <summary>
    /// Runs after Awake. The cursor starts at the spawn position and keeps a reference back to this
    /// spawner.
    /// </summary>
    private void Start()
    {
        cursorObject = Instantiate(cursorPrefab, transform.position, Quaternion.identity);
        cursorObject.playerTransform = this;
    }
    /// <summary>
    /// RemoveAuthority runs first, while the avatar and controllers it unsubscribes from still
    /// exist. ScreenFader is checked because the singleton may already be gone. The instantiated HP
    /// bar, name label and cursor are destroyed here, since they live outside this object.
    /// </summary>
    private void OnDestroy()
    {
        RemoveAuthority();
        MultiplayerList.Remove(this);

        if (cursorObject)
        {
            Destroy(cursorObject.gameObject);
            cursorObject = null;
        }

        PlayerAvatar.OnDie -= HandleDieServerside;
        PlayerAvatar.OnDieClientside -= HandleDieClientside;
        PlayerAvatar.OnReviveFromOtherPlayerClientside -= HandleReviveClientside;
        PlayerAvatar.OnRevive -= HandleReviveServerside;

        interactableChecker.highlightInteraction -= OnInteractionHighlighted;
        interactableChecker.disableInteraction -= OnInteractionDisabled;

        PlayerAvatar.OnSetPositionClientside -= CloseWorldMapOnMove;
        PlayerAvatar.OnTravelPreparedClientside -= CloseSomeUI;
        PlayerAvatar.OnDamagedClientside -= ShowDamagedUI;
        PlayerAvatar.Inventory.OnItemAddedForClient -= ShowItemAdditionUI;
        PlayerAvatar.Inventory.OnItemIdentified -= ShowItemIdentificationResultUI;
        PlayerAvatar.Inventory.OnTabletEngravingCountChangedClientside -= HandleTabletEngravingCountChanged;
        PlayerAvatar.OnKillUnitClientside -= OnKillUnitClientside;

        QuestController.OnQuestFailed -= ShowQuestFailUI;
        QuestController.OnQuestCleared -= ShowQuestClearUI;

        if (ScreenFader.Instance)
        {
            ScreenFader.Instance.OnChangeFadeState -= OnChangeFadeState;
        }

        if (HPBarObject)
        {
            Destroy(HPBarObject.gameObject);
            HPBarObject = null;
        }

        if (WorldUserName)
        {
            Destroy(WorldUserName.gameObject);
            WorldUserName = null;
        }
    }

    /// <summary>
    /// Shows the engraving tutorial at most once per save. It needs a positive count and an open
    /// passive or costume panel. The flag is cleared and saved at once, so the tutorial does not
    /// come back in a later session.
    /// </summary>
    private void HandleTabletEngravingCountChanged(int item)
    {
        if (item > 0)
        {
            Debug.Log("Tablet Engraving Tutorial Check");
            if (UIManager.Instance)
            {
                UI_PassivePanel passivePanel = UIManager.Instance.GetElement<UI_PassivePanel>();
                UI_CostumePanel costumePanel = UIManager.Instance.GetElement<UI_CostumePanel>();

                if ((passivePanel && passivePanel.IsOpened) ||
                    (costumePanel && costumePanel.IsOpened))
                {
                    if (SaveManager.Current.GetBool("TabletEngravingTutorial", true))
                    {
                        UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenImageYes(tabletEngravingTutorialTitle.ToString(), tabletEngravingTutorialImagePrefab, tabletEngravingTutorialTextPrefab, null);
                        SaveManager.Current.SetBool("TabletEngravingTutorial", false);
                        SaveManager.Save();
                    }
                }
            }
        }
    }
    #region Chapter Start Tutorial
    /// <summary>
    /// First shows any one-off messages queued on the network manager: a corrupted chapter save
    /// notice and the host-left-lobby notice. Each flag is reset so the message appears once.
    /// Outside a dungeon it stops there. Inside one, race ids 13 and 12 open the chapter 3 tutorial
    /// once per save.
    /// </summary>
    public void OpenChapterStartTutorial()
    {
        var nw = NetworkManager.singleton as BratavexNetworkManager;
        if (nw != null)
        {
            if (nw.chapter3And4SaveFileCorrupted && UIManager.Instance)
            {
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(chapter3And4SaveFileCorruptedString.ToString(), null);
                nw.chapter3And4SaveFileCorrupted = false;
            }

            if (nw.leaveLobbyMessageFlag == 1 && UIManager.Instance)
            {
                UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes(leaveLobbyByHostScenarioMessageString.ToString(), null);
                nw.leaveLobbyMessageFlag = 0;
            }
        }

        // isInDungeon is 0 outside a dungeon. Zero and negative values both count as outside here.
        if (PlayerAvatar.isInDungeon <= 0)
        {
            return;
        }

        int raceId = DungeonManager.Instance.raceId;
        var raceEntity = RaceDatabase.FindById(raceId);

        if (raceEntity != null)
        {
            if (raceId == 13 || raceId == 12)
            {
                if (UIManager.Instance && SaveManager.Current.GetBool("Chapter3Tutorial_DungeonChange", true))
                {
                    Debug.Log("Chapter 3 Start Tutorial");

                    UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(chapter3StartTutorialTitle.ToString(), chapter3StartTutorialImagePrefab, chapter3StartTutorialTextPrefab, null);
                    SaveManager.Current.SetBool("Chapter3Tutorial_DungeonChange", false);
                    SaveManager.Save();
                }
            }
        }
    }
    #endregion

    private void Update()
    {
        // Phase 2 is set by the first teleport after authority. Moving to 3 before the checks
        // makes this block run exactly once. It also waits until SaveManager.Current exists.
        if (isClient && authorityStartPhase == 2 && SaveManager.Current != null)
        {
            authorityStartPhase = 3;

            // The FakeTitle bool in the run save opens the fake title lobby and stops the BGM. It
            // then opens any first-run panels whose options are still unset.
            bool fakeTitle = SaveManager.CurrentRun.GetBool("FakeTitle", false);
            Debug.Log($"FTitle : {fakeTitle}");

            if (fakeTitle)
            {
                UIManager.Instance.GetElement<UI_FakeTitleLobby>().Open();
                SoundManager.Instance.StopBGM();

                if (!OptionsBinding.Instance.Options.GetBool("Photosensitive_NeverShowAgain", false))
                {
                    UI_EAScreen eaScreen = UIManager.Instance.GetElement<UI_EAScreen>();
                    if (eaScreen)
                    {
                        eaScreen.Open();
                    }
                }

                if (OptionsBinding.Instance)
                {
                    // The data agreement panel opens until DataCollectionAgreementInitialized is
                    // set. The language panel opens while GamePlayLanguage is empty.
                    if (!OptionsBinding.Instance.Options.GetBool("DataCollectionAgreementInitialized", false))
                    {
                        UIManager.Instance.GetElement<UI_DataAgreementPanel>().Open();
                    }

                    if (string.IsNullOrEmpty(OptionsBinding.Instance.Options.GetString("GamePlayLanguage", "")))
                    {
                        UIManager.Instance.GetElement<UI_LanguagePanel>().Open();
                    }
                }
            }
        }

        // Ping cooldown. After a ping isPingCreated blocks new ones, and it is cleared when
        // createPingInvervalTimer.Update returns true. That only happens on the owning client, so
        // only that client's flag ever resets here.
        if (isClient && isOwned && isPingCreated && createPingInvervalTimer.Update(Time.deltaTime))
        {
            isPingCreated = false;
        }

        // Hard mode unlock popup, checked only outside dungeons and only until
        // showHardModeTutorialPopup is set. If Chapter2Complete is off, the delay flag is set, so
        // later polls wait for the 0.5 s timer before checking the switch again. If it is on, the
        // popup is either settled without showing or shown after the 3 s timer.
        if (PlayerAvatar && PlayerAvatar.isInDungeon <= 0 && !showHardModeTutorialPopup)
        {
            if (!chapter2CompleteCheckDelay || chapter2CompleteCheckDelayTimer.Update(Time.deltaTime))
            {
                if (SwitchManager.GetDestinySwitch("Chapter2Complete", false))
                {
                    chapter2CompleteCheckDelay = false;

                    bool tutorialShown = SaveManager.Current.GetBool("HardModeUnlockTutorial", false);
                    int purchasedCount = SaveManager.Current.GetInt($"TreeShopItem_{hardModeTreeshopItem.id}_PurchasedCount", 0);

                    // If the tutorial was already shown, or the hard mode tree-shop item is bought
                    // up to maxQuantity, no popup appears. For example, with maxQuantity 1 and a
                    // purchased count of 1, the flag is saved as true and the check stops.
                    if (tutorialShown || purchasedCount >= hardModeTreeshopItem.maxQuantity)
                    {
                        if (purchasedCount >= hardModeTreeshopItem.maxQuantity)
                        {
                            SaveManager.Current.SetBool("HardModeUnlockTutorial", true);
                            SaveManager.Save();
                        }

                        showHardModeTutorialPopup = true;
                        return;
                    }

                    if (hardModeTutorialPopupDelayTimer.Update(Time.deltaTime))
                    {
                        // While a control stack is open or a quest-clear or new-chapter notice is
                        // showing, the method returns without setting showHardModeTutorialPopup,
                        // so the check runs again on later frames.
                        if (UIManager.Instance.CurrentControlStack != null ||
                            UIManager.Instance.GetElement<UI_MainQuestClearNoti>().IsOpened ||
                            UIManager.Instance.GetElement<UI_NewChapterNoti>().IsOpened)
                        {
                            return;
                        }

                        // The save flag is written only inside the confirm callback. If that
                        // callback never runs, the popup appears again in the next session.
                        // showHardModeTutorialPopup is what stops repeats within this session.
                        UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(hardModeTutorialTitle.ToString(), hardModeTutorialImagePrefab, hardModeTutorialTextPrefab, () =>
                        {
                            SaveManager.Current.SetBool("HardModeUnlockTutorial", true);
                            SaveManager.Save();
                        });

                        showHardModeTutorialPopup = true;
                        return;
                    }
                }
                else
                {
                    // From now on each check of the switch first waits for
                    // chapter2CompleteCheckDelayTimer, so the switch is not read every frame while
                    // chapter 2 is incomplete.
                    chapter2CompleteCheckDelay = true;
                }
            }
        }
    }

    /// <summary>
    /// LateUpdate is used so the label follows the position the player has after this frame's
    /// movement.
    /// </summary>
    private void LateUpdate()
    {
        if (WorldUserName)
        {
            WorldUserName.transform.position = transform.position + new Vector3(0f, 1f, 0f);
        }
    }

    #region Hard Mode Tutorial
    [Header("HardMode Tutorial")]
    public TreeShopItemEntity hardModeTreeshopItem;

    /// <summary>
    /// Image and text arrays are passed together to UI_MessageBox_MultiImageYes, like the other
    /// tutorial array pairs below.
    /// </summary>
    public RectTransform[] hardModeTutorialImagePrefab;
    public RectTransform[] hardModeTutorialTextPrefab;

    /// <summary>
    /// Once true, the hard mode block in Update is skipped for the rest of this object's life.
    /// </summary>
    bool showHardModeTutorialPopup;
    public Timer chapter2CompleteCheckDelayTimer = new Timer(0.5f);
    bool chapter2CompleteCheckDelay;

    /// <summary>
    /// Delay between Chapter2Complete being seen and the popup opening.
    /// </summary>
    public Timer hardModeTutorialPopupDelayTimer = new Timer(3f);

    public LocalizedString hardModeTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_HardMode");
    #endregion
    [Header("Ping")]
    public MultiplayerPing multiplayerPingPrefab;

    /// <summary>
    /// The last ping this player made on this peer. ClientCreateMultiplayPing destroys it before
    /// making a new one, so each player has at most one ping.
    /// </summary>
    private MultiplayerPing pingObject;

    /// <summary>
    /// Sets how long isPingCreated blocks new pings after one is made.
    /// </summary>
    private Timer createPingInvervalTimer = new Timer(0.75f);

    bool isPingCreated = false;

    #region UI Management
    [Header("Magic Tutorial")]
    public RectTransform[] magicTutorialImagePrefab;
    public RectTransform[] magicTutorialTextPrefab;
    public LocalizedString magicTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_Magic");

    [Header("StoneTablet Tutorial")]
    public RectTransform[] tabletTutorialImages;
    public RectTransform[] tabletTutorialTexts;
    public LocalizedString tabletTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_Tablet");

    [Header("Tablet Engraving Tutorial")]
    public RectTransform tabletEngravingTutorialImagePrefab;
    public RectTransform tabletEngravingTutorialTextPrefab;
    public LocalizedString tabletEngravingTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_TabletEngraving");

    [Header("Chapter 3 Start Tutorial")]
    /// <summary>
    /// 3챕터 시작 시 보여주는 메시지
    /// </summary>
    public RectTransform[] chapter3StartTutorialImagePrefab;
    public RectTransform[] chapter3StartTutorialTextPrefab;
    public LocalizedString chapter3StartTutorialTitle = new LocalizedString("TutorialMessageBoxTitle_Chapter3Start");

    [Header("Log")]
    public LocalizedString gainExpString = new LocalizedString("PlayerLog_GainExp");
    public LocalizedString levelUpString = new LocalizedString("PlayerLog_LevelUp");
    public LocalizedString acquireItemString = new LocalizedString("PlayerLog_AcquireItem");
    public LocalizedString acquireItemMultiPlayString = new LocalizedString("PlayerLog_AcquireItem_MultiPlay");
    public LocalizedString acquireMultipleItemString = new LocalizedString("PlayerLog_AcquireMultipleItem");

    public LocalizedString equipWeaponString = new LocalizedString("PlayerLog_EquipWeapon");
    public LocalizedString dynamicEnemyString = new LocalizedString("PlayerLog_DynamicEnemy");


    [Header("Quest")]
    public LocalizedString questClearString = new LocalizedString("UI_QuestClear");
    public LocalizedString questFailString = new LocalizedString("UI_QuestFail");

    [Header("Identify")]
    public LocalizedString IdentifyFailGoldString = new LocalizedString("UI_IdentifyFail_Gold");
    #endregion
    #region Effect FX
    [Header("Damaged")]
    public GameObject damagedFxPrefab;
    public EventReference damagedSoundEvent;
    public EventReference elementalDamagedSoundEvent;

    [Header("Die")]
    public GameObject dieFxPrefab;

    public EventReference dieSoundEvent;

    public StudioEventEmitter summonFailedEvent;
    public StudioEventEmitter useSkillFailedEvent;

    [Header("Inventory")]
    public StudioEventEmitter acquireItemEvent;
    public StudioEventEmitter questClearEvent;
    public StudioEventEmitter questFailEvent;

    public LocalizedString playerDieString = new LocalizedString("PlayerLog_Die");
    public LocalizedString playerReviveString = new LocalizedString("PlayerLog_ReviveFromPlayer");
    public LocalizedString playerReviveStringLocal = new LocalizedString("PlayerLog_ReviveFromPlayer_Local");
    public LocalizedString pocketDimensionItemNoStorageString = new LocalizedString("PlayerLog_PocketDimensionItemNoStorage");
    #endregion
    #region Elemental Status Effect

    [Header("Elemental Log")]
    public LocalizedString elemental_FireString = new LocalizedString("PlayerLog_Elemental_Fire");
    public LocalizedString elemental_IceString = new LocalizedString("PlayerLog_Elemental_Ice");
    public LocalizedString elemental_PoisonString = new LocalizedString("PlayerLog_Elemental_Poison");
    public LocalizedString elemental_ElectricString = new LocalizedString("PlayerLog_Elemental_Electric");

    #endregion

    #region Item Unlock * Sapphire NFT
    /// <summary>
    /// Pools of item ids this player can get. OnStartServer fills them. CmdSetDefaultPlayerData,
    /// CmdUnlockNewItems and CmdBuyPocketDimensionItem add to them, and only the last two skip ids
    /// already present.
    /// </summary>
    [Header("Item Unlock Pool")]
    /// <summary>
    /// 캐릭터가 획득할 수 있는 차모 목록
    /// </summary>
    public readonly SyncList<int> unlockedCharms = new SyncList<int>();

    /// <summary>
    /// 캐릭터가 획득할 수 있는 차원 서판 목록
    /// </summary>
    public readonly SyncList<int> unlockedStoneTablets = new SyncList<int>();

    /// <summary>
    /// 캐릭터가 획득할 수 있는 포션 목록
    /// </summary>
    public readonly SyncList<int> unlockedPotions = new SyncList<int>();

    #endregion

    /// <summary>
    /// Runs on the server only. It assigns the player index, then loads every ItemEntity under
    /// Resources/Item. Ids of Active items go into the pool for their type: charm, stone tablet or
    /// potion. TestOnly items are added only while ScreenFader reports test mode. Other types and
    /// active types are ignored.
    /// </summary>
    public override void OnStartServer()
    {
        base.OnStartServer();
        // Post-increment: if the shared counter is 0, this player gets 0 and the next spawner gets
        // 1. The counter is never decreased here, so a rejoining player gets a new, higher index.
        currentPlayerIdx = BratavexNetworkManager.serverPlayerIndex++;
        currentPlayerIdxForSave = currentPlayerIdx;

        ItemEntity[] everyItem = Resources.LoadAll<ItemEntity>("Item");

        foreach (var item in everyItem)
        {
            if (item.activeType == EItemActiveType.Active)
            {
                if (item.type == EItemType.Charm)
                {
                    unlockedCharms.Add(item.id);
                }
                else if (item.type == EItemType.StoneTablet)
                {
                    unlockedStoneTablets.Add(item.id);
                }
                else if (item.type == EItemType.Potion)
                {
                    unlockedPotions.Add(item.id);
                }
            }
            else if (item.activeType == EItemActiveType.TestOnly)
            {
                if (ScreenFader.Instance && ScreenFader.Instance.IsTestMode)
                {
                    if (item.type == EItemType.Charm)
                    {
                        unlockedCharms.Add(item.id);
                    }
                    else if (item.type == EItemType.StoneTablet)
                    {
                        unlockedStoneTablets.Add(item.id);
                    }
                    else if (item.type == EItemType.Potion)
                    {
                        unlockedPotions.Add(item.id);
                    }
                }
            }
        }
    }
    /// <summary>
    /// rejoin 세이브 슬롯 식별자가 있으면 해당 슬롯 저장을 사용하고
    /// 새 플레이어의 저장 경로에 참여시킴
    /// </summary>
    /// <param name="playerGuid">클라이언트가 원래 사용하던 저장 식별자</param>
    [Server]
    private void ResolveCurrentPlayerIdxForSave(string playerGuid)
    {
        // With a legacy save version, no run save or a blank GUID, no slot lookup is possible. The
        // fresh index is kept and only registered.
        if (SaveManager.SaveVersion == 0 || SaveManager.CurrentRun == null || string.IsNullOrWhiteSpace(playerGuid))
        {
            RegisterCurrentPlayerIdxForSave(playerGuid);

            return;
        }

        // Checks Player{i}Guid for every i from 0 up to the saved count, and the first match wins.
        // For example, with SavedPlayerCount 3 and the GUID stored at Player1Guid, slot 1 is used
        // even when currentPlayerIdx is 4.
        int savedCount = SaveManager.CurrentRun.GetInt(SavedPlayerCountKey, 0);

        for (int i = 0; i < savedCount; i++)
        {
            if (SaveManager.CurrentRun.GetString($"Player{i}Guid", "") == playerGuid)
            {
                currentPlayerIdxForSave = i;

                Debug.Log($"Rejoin save slot resolved: PlayerGuid={playerGuid}, slot={i}");

                RegisterCurrentPlayerIdxForSave(playerGuid);
                return;
            }
        }

        // No stored GUID matched, so the player keeps currentPlayerIdx as its slot and claims it
        // with this GUID.
        RegisterCurrentPlayerIdxForSave(playerGuid);
    }

    /// <summary>
    /// 저장/불러오기에서 사용할 플레이어 키와 GUID 연결 정보 등록
    /// 저장/불러오기 전에 설정해야 재참여 시 다른 슬롯을 덮어쓰지 않음
    /// </summary>
    [Server]
    private void RegisterCurrentPlayerIdxForSave(string playerGuid)
    {
        // Writes nothing for legacy saves or when there is no run save.
        if (SaveManager.SaveVersion == 0 || SaveManager.CurrentRun == null)
            return;

        int savedCount = SaveManager.CurrentRun.GetInt(SavedPlayerCountKey, 0);
        // The count only grows. Slot 4 with count 3 makes the count 5. Slot 1 with count 3 leaves
        // it at 3. Slots below the count that were never written, such as slot 3 in the first
        // case, keep no GUID.
        SaveManager.CurrentRun.SetInt(SavedPlayerCountKey, Mathf.Max(savedCount, currentPlayerIdxForSave + 1)); // 저장 시 슬롯 개수 갱신
        if (!string.IsNullOrWhiteSpace(playerGuid))
        {
            // The GUID is written only when one is given, so a blank GUID never replaces a slot's
            // owner.
            SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}Guid", playerGuid); // guid 슬롯 갱신
        }
    }

    [Command]
    public void CmdSetDefaultPlayerData(ulong steamID, string playerGuid, string name, int weaponId, string costume, string skinID, FarmAbilityExpData[] exp,
        DestinyInscriptionPurchaseData[] inscription, int[] equippedFarmAbilities,
        int potionStorageCount, int convertSephiriteToDice, int[] purchasedPocketDimensionItems,
        PlayerAvatar.PassiveStatSaveData[] passiveStat, int lv1Potion, string[] costumeClear, string hardmodeRewards, GridInventory.ItemDropBonusData[] fruitSkewerBonus, int adaptiveItemDropBonus,
        uint purchaseDateUnixTime)
    {
        Debug.Log($"플레이어 기본 정보 받아옴 : {name}, {weaponId}, {costume}, {skinID}");

        this.steamID = steamID;
        this.playerGuid = playerGuid ?? "";
        // A purchase time of 0 never counts as early access. Any other value counts when it is at
        // or before EA_CUTOFF.
        this.isEAPlayer = (purchaseDateUnixTime != 0u) && (purchaseDateUnixTime <= EA_CUTOFF);
        ResolveCurrentPlayerIdxForSave(this.playerGuid);

        // PlayerGuid가 재참여 대기 중인 플레이어와 일치하는지 BratavexNetworkManager에 확인
        var bratavexNm = NetworkManager.singleton as BratavexNetworkManager;
        // Stays false when the network manager is not a BratavexNetworkManager.
        isRejoinDetected = bratavexNm != null && bratavexNm.ConsumePendingRejoin(this.playerGuid);

        PlayerAvatar.SetPlayerName(name);
        PlayerAvatar.Inventory.ServerSetDefaultPotionStorage(potionStorageCount);
        PlayerAvatar.AddCustomStat(ECustomStat.GiveUpRewardDice, convertSephiriteToDice);

        treeShopItemStorage.Load(inscription);
        farmAbilityController.Load(exp, equippedFarmAbilities);

        // hardmodeRewards is a comma-separated string. Each piece is passed to the avatar as it
        // is.
        if (!string.IsNullOrEmpty(hardmodeRewards))
        {
            foreach (var reward in hardmodeRewards.Split(','))
            {
                PlayerAvatar.ServerReceiveHardModeReward(reward);
            }
        }

        PlayerAvatar.LoadPassiveStatOnServer(passiveStat);

        bool isManullyKilled = false;

        // Initialize returning false and Initialize throwing are handled the same way. Both set
        // the flag, the rest of the join continues, and the avatar is killed at the very end.
        try
        {
            if (!Initialize(weaponId, costume, skinID, 0))
            {
                isManullyKilled = true;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);

            isManullyKilled = true;
        }

        if (isManullyKilled)
        {
            // Shown only on a peer that has a UIManager.
            if (UIManager.Instance)
                UIManager.Instance.GetElement<UI_SystemMessage>().Open("<color=red>ERROR OCCURRED. RESTART THE GAME.</color>");//When join with bugged Save
        }

        #region Unlock Pocket Dimension Item

        // Only items whose activeType is PocketDimensionShop are added. The ids go into the pools
        // without a duplicate check.
        foreach (var item in purchasedPocketDimensionItems)
        {
            var itemEntity = ItemDatabase.FindItemById(item);

            if (itemEntity && itemEntity.activeType == EItemActiveType.PocketDimensionShop)
            {
                if (itemEntity.type == EItemType.Charm)
                {
                    unlockedCharms.Add(itemEntity.id);
                }
                else if (itemEntity.type == EItemType.StoneTablet)
                {
                    unlockedStoneTablets.Add(itemEntity.id);
                }
                else if (itemEntity.type == EItemType.Potion)
                {
                    unlockedPotions.Add(itemEntity.id);
                }
            }
        }
        #endregion
        #region 코스튬 클리어 해금

        // Each costume id the client reports as cleared adds that costume's clearUnlocks to the
        // pools for their type. Unknown costume ids are skipped.
        foreach (var itemID in costumeClear)
        {
            var costumeEntity = CostumeDatabase.FindCostumeByID(itemID);

            if (costumeEntity)
            {
                foreach (var costumeClearItem in costumeEntity.clearUnlocks)
                {
                    Debug.Log($"코스튬 클리어 아이템 : {costumeClearItem.id}");
                    if (costumeClearItem.type == EItemType.Charm)
                    {
                        unlockedCharms.Add(costumeClearItem.id);
                    }
                    else if (costumeClearItem.type == EItemType.StoneTablet)
                    {
                        unlockedStoneTablets.Add(costumeClearItem.id);
                    }
                    else if (costumeClearItem.type == EItemType.Potion)
                    {
                        unlockedPotions.Add(costumeClearItem.id);
                    }
                }
            }
        }
        #endregion

        // Read from the IsInDungeon environment entry. The level 1 potion from the profile is
        // added only when this value is 0.
        int raceId = DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("IsInDungeon", 0);

        if (lv1Potion > 0 && raceId == 0)
        {
            // Item entity 0 with quantity 1 and a fresh instance id from an unseeded Random. It
            // goes to AddItem with 0 as the second argument.
            ItemMetadata itemstat = new ItemMetadata(ItemDatabase.GenerateInstanceID(new System.Random()), 0, (sbyte)1);
            PlayerAvatar.Inventory.AddItem(itemstat, 0);
        }

        // On the server isOwned holds only for the host's own player. That object becomes isHost,
        // and its name is stored as the dungeon's host name.
        if (isOwned)
        {
            isHost = true;

            if (DungeonManager.Instance)
                DungeonManager.Instance.hostName = name;
        }

        PlayerAvatar.RpcJoinLog(name);

        if (isManullyKilled)
        {
            // Runs after the join log and every unlock, so a player with an unreadable save still
            // gets a complete object but starts dead.
            PlayerAvatar.ForceDie();
        }
    }

    /// <summary>
    /// 세이브 데이터로부터 플레이어 상태를 복원하고 시작 층으로 이동시킴
    /// </summary>
    [Server]
    private bool Initialize(int weaponId, string costumeName, string skinID, int loadingScreen)
    {
        bool succeeded = true;

        Debug.Log("Reset For New Game");

        // The SaveVersion stored in the run picks the key layout. 0 means flat keys such as
        // PlayerMoney. Any other value means keys prefixed with Player{currentPlayerIdxForSave},
        // such as Player2Money. The versioned branch of SaveCurrentSessionData stores SaveVersion
        // in the run, so a run it wrote loads with the prefixed keys.
        int saveVersion = SaveManager.CurrentRun.GetInt("SaveVersion", 0);

        PlayerAvatar.dealsStatistics.Clear();
        PlayerAvatar.dealsStatistics_LastLocation.Clear();

        int dealCount;
        int dealCountLastLocation = 0;

        if (saveVersion == 0)
        {
            dealCount = SaveManager.CurrentRun.GetInt("DealStatisticsCount", 0);
        }
        else
        {
            dealCount = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}DealStatisticsCount", 0);
            dealCountLastLocation = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}DealStatisticsCount_LastLocation", 0);
        }

        // Each damage-statistic entry is read on its own. An entry whose key fails to deserialize
        // or read is skipped, and the loop goes on with the next one.
        for (int i = 0; i < dealCount; i++)
        {
            try
            {
                string keyName = saveVersion == 0 ? $"DealStatistics{i}_Key" : $"Player{currentPlayerIdxForSave}DealStatistics{i}_Key";
                string valueName = saveVersion == 0 ? $"DealStatistics{i}_Value" : $"Player{currentPlayerIdxForSave}DealStatistics{i}_Value";

                DamageKey key = DamageKey.Deserialize(SaveManager.CurrentRun.GetString(keyName, ""));
                PlayerAvatar.dealsStatistics[key] = SaveManager.CurrentRun.GetFloat(valueName, 0f);
            }
            catch
            {
            }
        }

        // Legacy saves leave dealCountLastLocation at 0, so this loop reads only versioned saves.
        for (int i = 0; i < dealCountLastLocation; i++)
        {
            try
            {
                string keyName = saveVersion == 0 ? $"DealStatistics_LastLocation{i}_Key" : $"Player{currentPlayerIdxForSave}DealStatistics_LastLocation{i}_Key";
                string valueName = saveVersion == 0 ? $"DealStatistics_LastLocation{i}_Value" : $"Player{currentPlayerIdxForSave}DealStatistics_LastLocation{i}_Value";

                DamageKey key = DamageKey.Deserialize(SaveManager.CurrentRun.GetString(keyName, ""));
                PlayerAvatar.dealsStatistics_LastLocation[key] = SaveManager.CurrentRun.GetFloat(valueName, 0f);
            }
            catch
            {
            }
        }

        string receivedDamageKey = saveVersion == 0 ? "PlayerReceivedDamage" : $"Player{currentPlayerIdxForSave}ReceivedDamage";
        string receivedShieldDamageKey = saveVersion == 0 ? "PlayerReceivedShieldDamage" : $"Player{currentPlayerIdxForSave}ReceivedShieldDamage";

        // Saved shield damage is added to received damage, and the shield key is then set to 0, so
        // a later load does not add it again. For example, 120 plus 30 gives 150, and the shield
        // key becomes 0.
        PlayerAvatar.receivedDamage = SaveManager.CurrentRun.GetFloat(receivedDamageKey, 0f) + SaveManager.CurrentRun.GetFloat(receivedShieldDamageKey, 0f);
        SaveManager.CurrentRun.SetFloat(receivedShieldDamageKey, 0f);

        if (saveVersion != 0)
        {
            string lastLocationDamageKey = $"Player{currentPlayerIdxForSave}ReceivedDamage_LastLocation";
            string lastLocationShieldDamageKey = $"Player{currentPlayerIdxForSave}ReceivedShieldDamage_LastLocation";

            // The same folding for the last-location totals, which only versioned saves keep.
            PlayerAvatar.receivedDamage_LastLocation = SaveManager.CurrentRun.GetFloat(lastLocationDamageKey, 0f) + SaveManager.CurrentRun.GetFloat(lastLocationShieldDamageKey, 0f);
            SaveManager.CurrentRun.SetFloat(lastLocationShieldDamageKey, 0f);
        }

        string floorTravelHistoryCountKey = saveVersion == 0 ? "FloorTravelHistoryCount" : $"Player{currentPlayerIdxForSave}FloorTravelHistoryCount";

        // The history is cleared first, so entries from an earlier Initialize call do not pile up.
        PlayerAvatar.floorTravelHistory.Clear();

        int floorTravelHistoryCount = SaveManager.CurrentRun.GetInt(floorTravelHistoryCountKey, 0);
        for (int i = 0; i < floorTravelHistoryCount; i++)
        {
            string historyKey = saveVersion == 0 ? $"FloorTravelHistory{i}" : $"Player{currentPlayerIdxForSave}FloorTravelHistory{i}";
            PlayerAvatar.floorTravelHistory.Add(SaveManager.CurrentRun.GetString(historyKey, ""));
        }

        // int.MinValue means no saved id. Legacy saves always roll a new id from the dungeon's
        // player seed generator. Keeping the same id keeps later RandomID-seeded rolls, such as
        // the sapphire categories, the same across reloads.
        int savedRandomID = saveVersion == 0 ? int.MinValue : SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}RandomID", int.MinValue);
        int randomID;

        if (savedRandomID != int.MinValue)
        {
            randomID = savedRandomID;
            Debug.Log($"{PlayerAvatar}'s Random ID restored from save: {randomID}");
        }
        else
        {
            randomID = DungeonManager.Instance.playerSeedRand.Next();
            Debug.Log($"{PlayerAvatar}'s Random ID : {randomID}");
        }

        PlayerAvatar.SetRandomID(randomID);

        // A dead avatar is revived at full HP before anything else is restored. The saved HP is
        // applied later.
        if (PlayerAvatar.IsDead)
        {
            PlayerAvatar.Revive(PlayerAvatar.MaxHp);
        }

        // The race comes from CurrentGame, with 6 used when the key is missing.
        int raceId = SaveManager.CurrentRun.GetInt("CurrentGame", 6);
        RaceEntity race = RaceDatabase.FindById(raceId);

        FloorData startFloor = null;
        bool isStartFloor = false;
        string spawnPoint = "FLOORSTARTING";
        Vector3? bossBattlePosition = null;

        int isInDungeon = DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("IsInDungeon", 0);
        PlayerAvatar.isInDungeon = isInDungeon;

        // Inside a dungeon a non-host player joins the host: its floor, its spawn point, and its
        // exact position if a boss battle is running on that floor. The host, or a player whose
        // host floor cannot be found, uses LastFloorGuid instead.
        if (isInDungeon != 0)
        {
            if (!isOwned)
            {
                PlayerAvatar hostAvatar = null;

                // The first spawner flagged isHost with an avatar is taken as the host.
                foreach (var spawner in MultiplayerList)
                {
                    if (spawner != null && spawner.isHost && spawner.PlayerAvatar != null)
                    {
                        hostAvatar = spawner.PlayerAvatar;
                        break;
                    }
                }

                if (hostAvatar != null && !string.IsNullOrEmpty(hostAvatar.currentFloorGuid) &&
                    DungeonManager.Instance.generatedFloors.TryGetValue(hostAvatar.currentFloorGuid, out var hostFloor))
                {
                    startFloor = hostFloor;

                    if (!string.IsNullOrEmpty(hostAvatar.currentSpawnPoint))
                    {
                        spawnPoint = hostAvatar.currentSpawnPoint;
                    }

                    // 호스트가 보스전 중이면 호스트 위치에 합류
                    foreach (var floorGenerator in FloorGenerator.FloorGenerators)
                    {
                        if (floorGenerator == null || floorGenerator.guid != hostAvatar.currentFloorGuid)
                            continue;

                        foreach (var bossSpawner in floorGenerator.GetComponentsInChildren<BossSpawner>(true))
                        {
                            if (bossSpawner != null && bossSpawner.IsBossBattleInProgress)
                            {
                                bossBattlePosition = hostAvatar.transform.position;
                                break;
                            }
                        }

                        break;
                    }
                }
            }

            // When LastFloorGuid is empty or unknown, startFloor stays null and the move below
            // reports failure.
            if (startFloor == null)
            {
                string lastFloorGuid = SaveManager.CurrentRun.GetString("LastFloorGuid", "");

                if (!string.IsNullOrEmpty(lastFloorGuid) && DungeonManager.Instance.generatedFloors.TryGetValue(lastFloorGuid, out var lastFloor))
                {
                    startFloor = lastFloor;
                }
            }
        }
        else
        {
            // Outside a dungeon, more than one player sends even the host to MultiZone. Race 12
            // and the one-shot doNotGoToMultiZoneTrigger turn that off. A non-host player always
            // goes to MultiZone. Otherwise the race's starting floor and spawn point are used, and
            // race 6 uses FLOORSTARTING2 until the MainDungeonPortal switch is on.
            bool goToMultiZone = MultiplayerList.Count > 1;

            if (raceId == 12 || doNotGoToMultiZoneTrigger)
            {
                goToMultiZone = false;
            }

            // The trigger is cleared even when it was not used, so it affects exactly one
            // Initialize call.
            doNotGoToMultiZoneTrigger = false;

            if (!isOwned || goToMultiZone)
            {
                startFloor = DungeonManager.Instance.FindFloorByName("MultiZone");
                spawnPoint = "FLOORSTARTING";
                isStartFloor = true;
            }
            else
            {
                string startingSpawnPoint = race.GetStartingSpawnPoint();

                if (race.id == 6 && !SwitchManager.GetDestinySwitch("MainDungeonPortal", false))
                {
                    startingSpawnPoint = "FLOORSTARTING2";
                }

                startFloor = DungeonManager.Instance.FindFloorByName(race.GetStartingFloorName());
                spawnPoint = startingSpawnPoint;
                isStartFloor = true;
            }
        }

        // A missing floor or an exception in MoveFloor sets succeeded to false, but the restore
        // goes on below, so stats and inventory still load.
        try
        {
            if (startFloor != null)
            {
                DungeonManager.Instance.MoveFloor(PlayerAvatar, startFloor.guid, spawnPoint, loadingScreen, isStartFloor, false, false, false, false, bossBattlePosition);
            }
            else
            {
                Debug.LogError("게임 시작 오류 발생. 시작 층을 찾을 수 없음");
                succeeded = false;
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
            succeeded = false;
        }

        PlayerAvatar.SetRace(race);
        PlayerAvatar.showHPBarWhenDamaged = false;

        string moneyKey = saveVersion == 0 ? "PlayerMoney" : $"Player{currentPlayerIdxForSave}Money";
        // When no money is saved for this slot, the starting money from the tree-shop purchases
        // loaded before Initialize is used.
        int money = SaveManager.CurrentRun.GetInt(moneyKey, treeShopItemStorage.GettStartingMoney());
        PlayerAvatar.AddMoney(money);

        if (saveVersion == 0)
        {
            // Only legacy saves read permanent statuses, from the persistent save rather than the
            // run save. Each one is applied to the avatar.
            foreach (var statusMetadata in SaveManager.Current.GetString("PermanentStatus", "").Split(','))
            {
                if (!string.IsNullOrEmpty(statusMetadata))
                {
                    StatusInstance status = StatusDatabase.CreateStatusEntity(statusMetadata);
                    status.SetTarget(PlayerAvatar);
                    status.ApplyStatus(true);
                }
            }
        }

        string levelKey = saveVersion == 0 ? "PlayerLevel" : $"Player{currentPlayerIdxForSave}Level";
        string expKey = saveVersion == 0 ? "PlayerEXP" : $"Player{currentPlayerIdxForSave}EXP";

        int level = SaveManager.CurrentRun.GetInt(levelKey, 1);
        int exp = SaveManager.CurrentRun.GetInt(expKey, 0);
        levelController.Initialize(level, exp);

        string rewardCountKey = saveVersion == 0 ? "RemainingLevelUpRewardCount" : $"Player{currentPlayerIdxForSave}RemainingLevelUpRewardCount";
        int rewardCount = SaveManager.CurrentRun.GetInt(rewardCountKey, 0);

        // Pending level-up rewards are rebuilt from their saved seeds, with -1 passed when a seed
        // key is missing.
        for (int i = 0; i < rewardCount; i++)
        {
            string seedKey = saveVersion == 0 ? $"RemainingLevelUpReward{i}_Seed" : $"Player{currentPlayerIdxForSave}RemainingLevelUpReward{i}_Seed";
            int seed = SaveManager.CurrentRun.GetInt(seedKey, -1);
            levelController.GenerateItem(seed);
        }

        // Miracles are cleared and then re-added from the save. Empty ids are skipped.
        miracleController.ClearMiracle();

        string miracleCountKey = saveVersion == 0 ? "PlayerMiracleCount" : $"Player{currentPlayerIdxForSave}MiracleCount";
        int miracleCount = SaveManager.CurrentRun.GetInt(miracleCountKey, 0);

        for (int i = 0; i < miracleCount; i++)
        {
            string miracleKey = saveVersion == 0 ? $"PlayerMiracle{i}" : $"Player{currentPlayerIdxForSave}Miracle{i}";
            string miracleId = SaveManager.CurrentRun.GetString(miracleKey, "");

            if (!string.IsNullOrEmpty(miracleId))
            {
                miracleController.AddMiracle(miracleId);
            }
        }

        // Race 0 forces the PinkRabbit costume with its default skin, and below it forces weapon
        // -1. A costume or skin stored for this slot is read after this, so it still wins.
        if (raceId == 0)
        {
            costumeName = "PinkRabbit";
            skinID = CostumeDatabase.FindDefaultCostumeSkin("PinkRabbit").skinID;
        }

        if (SaveManager.CurrentRun.HasKey($"Player{currentPlayerIdxForSave}Costume"))
        {
            costumeName = SaveManager.CurrentRun.GetString($"Player{currentPlayerIdxForSave}Costume", costumeName);
        }

        if (SaveManager.CurrentRun.HasKey($"Player{currentPlayerIdxForSave}Skin"))
        {
            skinID = SaveManager.CurrentRun.GetString($"Player{currentPlayerIdxForSave}Skin", skinID);
        }

        CostumeEntity costume = CostumeDatabase.FindCostumeByID(costumeName);

        // An unknown costume falls back to PinkRabbit. An unknown skin id is replaced by the
        // costume's default skin when one exists.
        if (!costume)
        {
            Debug.LogError("코스튬 엔티티를 찾을 수 없음: " + costumeName);
            costumeName = "PinkRabbit";
            costume = CostumeDatabase.FindCostumeByID(costumeName);
        }

        if (costume && !CostumeDatabase.GetCostumeSkinByID(skinID))
        {
            CostumeSkinEntity defaultSkin = CostumeDatabase.FindDefaultCostumeSkin(costume.id);

            if (defaultSkin)
            {
                skinID = defaultSkin.skinID;
            }
        }

        PlayerAvatar.EquipCostume(costumeName, skinID);

        int defaultWeaponId = weaponId;

        // A costume's defaultWeapon takes priority over the weaponId the client sent.
        if (costume && costume.defaultWeapon)
        {
            defaultWeaponId = costume.defaultWeapon.id;
        }

        int equipWeaponId;

        // Inside a dungeon the saved weapon is used, with the default as fallback, and outside the
        // default is used. Race 0 forces -1. A race with restorePlayerLastInfo uses LastWeapon
        // from the persistent save when it is set. Ids not found in WeaponDatabase, such as -1,
        // skip the equip call.
        if (isInDungeon != 0)
        {
            string weaponKey = saveVersion == 0 ? "PlayerWeapon" : $"Player{currentPlayerIdxForSave}Weapon";
            equipWeaponId = SaveManager.CurrentRun.GetInt(weaponKey, defaultWeaponId);
        }
        else
        {
            equipWeaponId = defaultWeaponId;
        }

        if (raceId == 0)
        {
            equipWeaponId = -1;
        }
        else if (race && race.restorePlayerLastInfo)
        {
            int lastWeapon = SaveManager.Current.GetInt("LastWeapon", -1);

            if (lastWeapon != -1)
            {
                equipWeaponId = lastWeapon;
            }
        }

        if (WeaponDatabase.FindWeaponById(equipWeaponId) != null)
        {
            weaponController.EquipWeapon(false, equipWeaponId, false);
        }

        // Stat bonuses gained during the run are rebuilt as orphaned status instances. Empty
        // metadata strings are skipped.
        string addedStatsCountKey = saveVersion == 0 ? "AddedStatsInSessionCount" : $"Player{currentPlayerIdxForSave}AddedStatsInSessionCount";
        int addedStatsCount = SaveManager.CurrentRun.GetInt(addedStatsCountKey, 0);

        for (int i = 0; i < addedStatsCount; i++)
        {
            string statKey = saveVersion == 0 ? $"AddedStatsInSession{i}" : $"Player{currentPlayerIdxForSave}AddedStatsInSession{i}";
            string statMetadata = SaveManager.CurrentRun.GetString(statKey, "");

            if (!string.IsNullOrEmpty(statMetadata))
            {
                StatusInstance status = StatusDatabase.CreateStatusEntity(statMetadata);
                PlayerAvatar.AddOrphanedStatusInstance(status);
            }
        }

        // Only versioned saves keep mystic positions. The list is cleared first.
        if (saveVersion != 0)
        {
            PlayerAvatar.Inventory.mysticPositions.Clear();

            int mysticPositionCount = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}MysticPositionCount", 0);

            for (int i = 0; i < mysticPositionCount; i++)
            {
                int x = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}MysticPosition{i}_X", 0);
                int y = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}MysticPosition{i}_Y", 0);
                PlayerAvatar.Inventory.mysticPositions.Add(new ItemPosition(x, y));
            }
        }

        // Lowered here and raised again just before the rejoin check, so all inventory restoration
        // runs with the lowered value. Both ends must stay paired if steps are added or moved.
        PlayerAvatar.Inventory.canBroadcast--;

        string tempLevelCountKey = saveVersion == 0 ? "PlayerTempLevelInInventoryCount" : $"Player{currentPlayerIdxForSave}TempLevelInInventoryCount";
        int tempLevelCount = SaveManager.CurrentRun.GetInt(tempLevelCountKey, 0);

        for (int i = 0; i < tempLevelCount; i++)
        {
            string xKey = saveVersion == 0 ? $"PlayerTempLevelInInventory{i}_X" : $"Player{currentPlayerIdxForSave}TempLevelInInventory{i}_X";
            // The y key ends in a lowercase _y in both branches, matching SaveCurrentSessionData.
            // Renaming one side alone would lose the saved values.
            string yKey = saveVersion == 0 ? $"PlayerTempLevelInInventory{i}_y" : $"Player{currentPlayerIdxForSave}TempLevelInInventory{i}_y";
            string tempLevelKey = saveVersion == 0 ? $"PlayerTempLevelInInventory{i}_Level" : $"Player{currentPlayerIdxForSave}TempLevelInInventory{i}_Level";

            sbyte x = (sbyte)SaveManager.CurrentRun.GetInt(xKey, 0);
            sbyte y = (sbyte)SaveManager.CurrentRun.GetInt(yKey, 0);
            int tempLevel = SaveManager.CurrentRun.GetInt(tempLevelKey, 0);

            PlayerAvatar.Inventory.AddDungeonTempLevel(new ItemPosition(x, y), tempLevel);
        }

        // Unique pair entries are rebuilt only when all three ids are present. Any -1 drops the
        // entry.
        PlayerAvatar.Inventory.uniquePairArtifactConvertDataServerside.Clear();

        string uniquePairCountKey = saveVersion == 0 ? "PlayerUniquePairCount" : $"Player{currentPlayerIdxForSave}UniquePairCount";
        int uniquePairCount = SaveManager.CurrentRun.GetInt(uniquePairCountKey, 0);

        for (int i = 0; i < uniquePairCount; i++)
        {
            string enchantedKey = saveVersion == 0 ? $"PlayerUniquePair{i}_EnchantedInstanceID" : $"Player{currentPlayerIdxForSave}UniquePair{i}_EnchantedInstanceID";
            string instanceKey = saveVersion == 0 ? $"PlayerUniquePair{i}_InstanceID" : $"Player{currentPlayerIdxForSave}UniquePair{i}_InstanceID";
            string entityKey = saveVersion == 0 ? $"PlayerUniquePair{i}_EntityID" : $"Player{currentPlayerIdxForSave}UniquePair{i}_EntityID";

            int enchantedInstanceID = SaveManager.CurrentRun.GetInt(enchantedKey, -1);
            int instanceID = SaveManager.CurrentRun.GetInt(instanceKey, -1);
            int entityID = SaveManager.CurrentRun.GetInt(entityKey, -1);

            if (enchantedInstanceID != -1 && instanceID != -1 && entityID != -1)
            {
                PlayerAvatar.Inventory.uniquePairArtifactConvertDataServerside.Add(new GridInventory.UniquePairArtifactConvertData(enchantedInstanceID, instanceID, entityID));
            }
        }

        // Grid slots are read for every storage index through IdxToPos. Potions live in a separate
        // row at y 100 with x as the slot, so the third potion slot is (2, 100). All found items
        // go in through one AddItems call.
        List<ItemMetadataWithPosition> loadedItems = new List<ItemMetadataWithPosition>();

        for (int i = 0; i < PlayerAvatar.Inventory.CurrentInventoryStorage; i++)
        {
            ItemPosition pos = PlayerAvatar.Inventory.IdxToPos(i);

            string entityKey = saveVersion == 0 ? $"PlayerInventory{pos.x},{pos.y}_Entity" : $"Player{currentPlayerIdxForSave}Inventory{pos.x},{pos.y}_Entity";
            int entityID = SaveManager.CurrentRun.GetInt(entityKey, -1);

            if (entityID != -1)
            {
                string instanceKey = saveVersion == 0 ? $"PlayerInventory{pos.x},{pos.y}_InstanceID" : $"Player{currentPlayerIdxForSave}Inventory{pos.x},{pos.y}_InstanceID";
                string quantityKey = saveVersion == 0 ? $"PlayerInventory{pos.x},{pos.y}_Quantity" : $"Player{currentPlayerIdxForSave}Inventory{pos.x},{pos.y}_Quantity";

                int instanceID = SaveManager.CurrentRun.GetInt(instanceKey, -1);
                // The quantity defaults to 1 and is narrowed to sbyte, as the item metadata stores
                // it.
                sbyte quantity = (sbyte)SaveManager.CurrentRun.GetInt(quantityKey, 1);

                loadedItems.Add(new ItemMetadataWithPosition(instanceID, entityID, quantity, pos.x, pos.y));
            }
        }

        for (int i = 0; i < PlayerAvatar.Inventory.numberOfPotionStorage; i++)
        {
            ItemPosition pos = new ItemPosition(i, 100);

            string entityKey = saveVersion == 0 ? $"PlayerPotion{i}_Entity" : $"Player{currentPlayerIdxForSave}Potion{i}_Entity";
            int entityID = SaveManager.CurrentRun.GetInt(entityKey, -1);

            if (entityID != -1)
            {
                string instanceKey = saveVersion == 0 ? $"PlayerPotion{i}_InstanceID" : $"Player{currentPlayerIdxForSave}Potion{i}_InstanceID";
                string quantityKey = saveVersion == 0 ? $"PlayerPotion{i}_Quantity" : $"Player{currentPlayerIdxForSave}Potion{i}_Quantity";

                int instanceID = SaveManager.CurrentRun.GetInt(instanceKey, -1);
                sbyte quantity = (sbyte)SaveManager.CurrentRun.GetInt(quantityKey, 1);

                loadedItems.Add(new ItemMetadataWithPosition(instanceID, entityID, quantity, pos.x, pos.y));
            }
        }

        PlayerAvatar.Inventory.AddItems(loadedItems.ToArray(), false, false);

        // Engravings, fixed engravings and tablet rotations are restored inside a
        // GridInventory.Permission scope, which ends with the using block.
        using (new GridInventory.Permission(PlayerAvatar.Inventory))
        {
            string engravingCountKey = saveVersion == 0 ? "PlayerInventory_Engraving_Count" : $"Player{currentPlayerIdxForSave}Inventory_Engraving_Count";
            int engravingCount = SaveManager.CurrentRun.GetInt(engravingCountKey, 0);

            for (int i = 0; i < engravingCount; i++)
            {
                string instanceKey = saveVersion == 0 ? $"PlayerInventory_Engraving{i}_Instance" : $"Player{currentPlayerIdxForSave}Inventory_Engraving{i}_Instance";
                string entityKey = saveVersion == 0 ? $"PlayerInventory_Engraving{i}_Entity" : $"Player{currentPlayerIdxForSave}Inventory_Engraving{i}_Entity";
                string xKey = saveVersion == 0 ? $"PlayerInventory_Engraving{i}_X" : $"Player{currentPlayerIdxForSave}Inventory_Engraving{i}_X";
                string yKey = saveVersion == 0 ? $"PlayerInventory_Engraving{i}_Y" : $"Player{currentPlayerIdxForSave}Inventory_Engraving{i}_Y";
                string rotationKey = saveVersion == 0 ? $"PlayerInventory_Engraving{i}_R" : $"Player{currentPlayerIdxForSave}Inventory_Engraving{i}_R";

                int instanceID = SaveManager.CurrentRun.GetInt(instanceKey, -1);
                int entityID = SaveManager.CurrentRun.GetInt(entityKey, -1);
                sbyte x = (sbyte)SaveManager.CurrentRun.GetInt(xKey, 0);
                sbyte y = (sbyte)SaveManager.CurrentRun.GetInt(yKey, 0);
                int rotation = SaveManager.CurrentRun.GetInt(rotationKey, 0);

                if (entityID != -1)
                {
                    PlayerAvatar.Inventory.AddEngravingOnServer(entityID, instanceID, rotation, x, y);
                }
            }

            // Fixed engravings exist only in versioned saves. Each saved effect's type is cast
            // back from the stored int, and its level and position are read with it.
            if (saveVersion != 0)
            {
                int fixedEngravingCount = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving_Count", 0);

                for (int i = 0; i < fixedEngravingCount; i++)
                {
                    int instanceID = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i}_Instance", -1);
                    int entityID = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i}_Entity", -1);
                    int effectCount = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i}_EffectCount", 0);

                    List<StoneTablet.AdditionEffectData> effects = new List<StoneTablet.AdditionEffectData>();

                    for (int j = 0; j < effectCount; j++)
                    {
                        int effectType = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i}_Effect{j}_Type", -1);
                        int levelParam = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i}_Effect{j}_Param", 0);
                        int x = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i}_Effect{j}_X", 0);
                        int y = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i}_Effect{j}_Y", 0);

                        effects.Add(new StoneTablet.AdditionEffectData()
                        {
                            effectType = (StoneTablet.EffectType)effectType,
                            levelParam = levelParam,
                            position = new ItemPosition(x, y)
                        });
                    }

                    PlayerAvatar.Inventory.LoadFixedEngravingOnServer(entityID, instanceID, effects);
                }
            }

            // Rotations are applied after the engravings, for every stone tablet now in the
            // inventory, using its instanceID in the key.
            foreach (StoneTablet stoneTablet in PlayerAvatar.Inventory.stoneTablets.Values)
            {
                if (stoneTablet)
                {
                    string rotationKey = saveVersion == 0 ? $"PlayerInventory_StoneTabletRotation_{stoneTablet.instanceID}" : $"Player{currentPlayerIdxForSave}Inventory_StoneTabletRotation_{stoneTablet.instanceID}";
                    stoneTablet.rotation = SaveManager.CurrentRun.GetInt(rotationKey, 0);
                }
            }
        }

        string rerollDiceKey = saveVersion == 0 ? "PlayerRerollDice" : $"Player{currentPlayerIdxForSave}RerollDice";
        // When no value is saved, the reroll dice start full at maxRerollDice.
        PlayerAvatar.rerollDice = SaveManager.CurrentRun.GetInt(rerollDiceKey, PlayerAvatar.maxRerollDice);

        string additionalLifeKey = saveVersion == 0 ? "PlayerAdditionalLifeUsed" : $"Player{currentPlayerIdxForSave}AdditionalLifeUsed";
        PlayerAvatar.additionalLifeUsed = (sbyte)SaveManager.CurrentRun.GetInt(additionalLifeKey, 0);

        PocketDimensionItemStorage.ClearAllPlayer();

        string sapphireKey = saveVersion == 0 ? "SapphireInRun" : $"Player{currentPlayerIdxForSave}SapphireInRun";
        // A saved negative amount is clamped to 0.
        sapphireInRun = SaveManager.CurrentRun.GetInt(sapphireKey, 0);

        if (sapphireInRun < 0)
        {
            sapphireInRun = 0;
        }

        // Versioned saves also restore sapphire use and pocket dimension purchases. Id 0 is
        // skipped, and each purchase is passed false as its second argument.
        if (saveVersion > 0)
        {
            LocalDataStorage.sapphireUseInRun = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}SapphireUseInRun", 0);
            LocalDataStorage.purchasedPocketDimensionItem.Clear();

            int pocketDimensionItemCount = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}PocketDimensionItemCount", 0);

            for (int i = 0; i < pocketDimensionItemCount; i++)
            {
                int pocketItemId = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}PocketDimensionItem{i}", 0);

                if (pocketItemId != 0)
                {
                    LocalDataStorage.PurchasePocketDimensionItem(pocketItemId, false);
                }
            }
        }

        string darkCloudKey = saveVersion == 0 ? "PlayerDarkCloud" : $"Player{currentPlayerIdxForSave}DarkCloud";
        PlayerAvatar.savedDarkCloudServerside = SaveManager.CurrentRun.GetInt(darkCloudKey, 0);

        string hpKey = saveVersion == 0 ? "PlayerHP" : $"Player{currentPlayerIdxForSave}HP";
        string mpKey = saveVersion == 0 ? "PlayerMP" : $"Player{currentPlayerIdxForSave}MP";
        string reservedMpKey = saveVersion == 0 ? "PlayerMP_Reserved" : $"Player{currentPlayerIdxForSave}MP_Reserved";

        // HP and MP default to their maximums when no value is saved. They are set after costume,
        // weapon and statuses are in place.
        float hp = SaveManager.CurrentRun.GetFloat(hpKey, PlayerAvatar.MaxHp);
        int mp = SaveManager.CurrentRun.GetInt(mpKey, PlayerAvatar.MaxMp);
        int reservedMp = SaveManager.CurrentRun.GetInt(reservedMpKey, 0);

        PlayerAvatar.SetHp(hp);
        PlayerAvatar.mp = mp;
        PlayerAvatar.reservedMp = reservedMp;

        if (DungeonManager.Instance)
        {
            // The crime debuff is applied once for each stored crime. HandleReviveServerside
            // applies it again the same way after a revive.
            int crimeCount = SaveManager.CurrentRun.GetInt("CrimeCount", 0);

            for (int i = 0; i < crimeCount; i++)
            {
                PlayerAvatar.ApplyBuff<CharacterBuff>(DungeonManager.Instance.crimeDebuff, 1f, null, true);
            }
        }

        if (saveVersion > 0)
        {
            // Fruit bonuses go into both consumeFruitSkewerBonus and the inventory's item-drop
            // weights. Entries whose category no longer exists are dropped first.
            int fruitCount = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}FruitSkewer_FruitCount", 0);

            if (fruitCount > 0)
            {
                List<GridInventory.ItemDropBonusData> fruitBonuses = new List<GridInventory.ItemDropBonusData>();

                for (int i = 0; i < fruitCount; i++)
                {
                    string category = SaveManager.CurrentRun.GetString($"Player{currentPlayerIdxForSave}FruitSkewer_Fruit{i}_Category", "");
                    int weight = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}FruitSkewer_Fruit{i}_Value", 0);

                    if (ItemDatabase.FindItemCategory(category) != null)
                    {
                        fruitBonuses.Add(new GridInventory.ItemDropBonusData() { categoryName = category, weight = weight });
                    }
                }

                foreach (var bonus in fruitBonuses)
                {
                    consumeFruitSkewerBonus.Add(bonus);
                    PlayerAvatar.Inventory.AddItemDropWeight(bonus);
                }
            }

            int adaptiveBonus = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}FruitSkewer_AdaptiveItemDropBonus", 0);

            // The saved adaptive bonus is added to both the synced total and the inventory. It is
            // added rather than assigned, so calling Initialize again adds it on top.
            if (adaptiveBonus != 0)
            {
                additionalAdaptiveItemDropBonus += adaptiveBonus;
                PlayerAvatar.Inventory.adaptiveItemDropBonus += adaptiveBonus;
            }

            // Empty parameter strings are skipped, which matches the save side, where empty
            // entries are counted but never written.
            PlayerAvatar.savableParameters.Clear();

            int savableParameterCount = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}SavableParameterCount", 0);

            for (int i = 0; i < savableParameterCount; i++)
            {
                string parameter = SaveManager.CurrentRun.GetString($"Player{currentPlayerIdxForSave}SavableParameter{i}", "");

                if (!string.IsNullOrEmpty(parameter))
                {
                    PlayerAvatar.savableParameters.Add(parameter);
                }
            }

            // The sub bag has 18 fixed slots, numbered 0 to 17. A slot is loaded only when HasItem
            // is nonzero and the instance, entity and quantity are all valid.
            for (sbyte i = 0; i < 18; i++)
            {
                if (SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}SubBag{i}_HasItem", 0) != 0)
                {
                    int instanceID = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}SubBag{i}_InstanceID", -1);
                    int entityID = SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}SubBag{i}_EntityID", 0);
                    sbyte quantity = (sbyte)SaveManager.CurrentRun.GetInt($"Player{currentPlayerIdxForSave}SubBag{i}_Quantity", 1);

                    if (instanceID != -1 && entityID != 0 && quantity != 0)
                    {
                        PlayerAvatar.Inventory.subBagMatrix.Add(i, new ItemMetadata(instanceID, entityID, quantity));
                    }
                }
            }
        }

        // Sapphire bonus categories are rolled from distinct, existing categories of charms in
        // unlockedCharms that are not Disabled or Hidden. TestOnly charms count only in test mode.
        // Picks repeat until sapphireBonusCategoryCount distinct entries are chosen or the
        // categories run out. For example, a count of 1 with [A, B, C] keeps one random pick.
        System.Random random = new System.Random(PlayerAvatar.RandomID);
        List<string> categories = new List<string>();

        foreach (int charmId in unlockedCharms)
        {
            ItemEntity charm = ItemDatabase.FindItemById(charmId);

            if (charm.activeType != EItemActiveType.Disabled && charm.activeType != EItemActiveType.Hidden)
            {
                if (charm.activeType != EItemActiveType.TestOnly || (ScreenFader.Instance && ScreenFader.Instance.IsTestMode))
                {
                    foreach (string category in charm.categories)
                    {
                        if (!categories.Contains(category) && ItemDatabase.FindItemCategory(category) != null)
                        {
                            categories.Add(category);
                        }
                    }
                }
            }
        }

        sapphireBonusCategoryList.Clear();

        // The second bound stops the loop from asking for more distinct picks than there are
        // categories, for example when no charm has a known category.
        while (sapphireBonusCategoryList.Count < sapphireBonusCategoryCount && sapphireBonusCategoryList.Count < categories.Count)
        {
            string category = categories.GetRandom(random);

            if (!sapphireBonusCategoryList.Contains(category))
            {
                sapphireBonusCategoryList.Add(category);
            }
        }

        PlayerAvatar.Inventory.canBroadcast++;

        // A rejoining player inside a dungeon is placed back dead, and only after a successful
        // start.
        if (isRejoinDetected && succeeded && isInDungeon != 0)
        {
            PlayerAvatar.ServerSpawnAsDead();
        }

        if (succeeded)
        {
            // Preserved objects and rewards are returned only when the player was placed on a
            // floor.
            RestorePreservedRejoinables();
        }

        return succeeded;
    }

    /// <summary>
    /// 재참여한 플레이어에게 보존되어 있던 오브젝트, 경험치, 보상 등을 돌려줌
    /// </summary>
    [Server]
    private void RestorePreservedRejoinables()
    {
        var nw = NetworkManager.singleton as BratavexNetworkManager;

        if (nw == null)
        {
            return;
        }

        try
        {
            if (nw.TryTakePreservedObjects(playerGuid, out List<NetworkIdentity> preservedObjects))
            {
                foreach (var identity in preservedObjects)
                {
                    // Only identities still spawned on the server can have authority assigned.
                    if (identity != null && identity.isServer)
                    {
                        identity.AssignClientAuthority(connectionToClient);
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error restoring preserved objects (guid=" + playerGuid + "): " + e.Message);
        }

        try
        {
            int preservedExp = nw.TakePreservedExp(playerGuid);

            if (preservedExp > 0 && levelController != null)
            {
                levelController.AddExp(preservedExp);
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error restoring preserved exp (guid=" + playerGuid + "): " + e.Message);
        }

        try
        {
            SephiriteSpawner.SpawnPendingForConnection(connectionToClient);
        }
        catch (Exception e)
        {
            Debug.LogError("Error spawning pending sephirite (guid=" + playerGuid + "): " + e.Message);
        }

        try
        {
            BossSpawner.ApplyPendingClearsForConnection(connectionToClient);
        }
        catch (Exception e)
        {
            Debug.LogError("Error applying pending boss clears (guid=" + playerGuid + "): " + e.Message);
        }
    }

    public void RequestStartingItems(IEnumerable<ItemMetadata> items)
    {

    }

    /// <summary>
    /// 레이스 변경 시 차원 주머니 아이템을 추가함
    /// </summary>
    public void AddDimensionPocketItemsOnServer(int[] items)
    {
        Debug.Log("Add Dimension Pocket Items");

        // The capacity budget is the inventory's dimensionPocket value, capped at
        // DIMENSIONPOCKETLIMIT. Items are handled in order, and each costs a capacity based on its
        // rarity. The first item that does not fit ends the loop, so later, cheaper items are
        // never tried. For example, a budget of 5 with costs 3, 3, 1 adds only the first item.
        int leftDimensionPocket = PlayerAvatar.Inventory.dimensionPocket;

        if (leftDimensionPocket > KeywordDatabase.GetConstValue("DIMENSIONPOCKETLIMIT", true))
        {
            leftDimensionPocket = KeywordDatabase.GetConstValue("DIMENSIONPOCKETLIMIT", true);
        }

        List<ItemMetadata> purchaseItems = new List<ItemMetadata>();

        if (items != null)
        {
            foreach (var i in items)
            {
                var item = ItemDatabase.FindItemById(i);

                if (item)
                {
                    int capacity = UI_DimensionPocketPanel.GetCapacity(item.rarity);
                    if (leftDimensionPocket - capacity < 0)
                    {
                        Debug.Log("Not enough Dimension Pocket capacity");
                        break;
                    }
                    else
                    {
                        leftDimensionPocket -= capacity;//남은 차원 소모

                        int rand = ItemDatabase.GenerateInstanceID(new System.Random());
                        ItemMetadata itemstat = new ItemMetadata(rand, i, (sbyte)1);

                        purchaseItems.Add(itemstat);
                    }
                }
            }
        }

        if(purchaseItems.Count > 0)
        {
            PlayerAvatar.Inventory.AddItems(purchaseItems.ToArray(), false, false);

            foreach (var l in purchaseItems)
            {
                // Each added instance is bound to currentPlayerIdx on the server.
                DungeonManager.Instance.BoundOnServer(l.instanceID, currentPlayerIdx);
            }
        }
    }

    [Server]
    public void RestartNewGame(int loadingScreen)
    {
        Initialize(LocalDataStorage.defaultWeapon, LocalDataStorage.defaultCostume, LocalDataStorage.defaultCostumeSkin, loadingScreen);

        PlayerAvatar.Inventory.RestockStartingItem(currentPlayerIdx);

        if (LocalDataStorage.startingPotionLV1Count > 0)
        {
            ItemMetadata itemstat = new ItemMetadata(ItemDatabase.GenerateInstanceID(new System.Random()), 0, (sbyte)1);
            PlayerAvatar.Inventory.AddItem(itemstat, 0);
        }

        if (connectionToClient != null)
        {
            TargetRestartNewGame(connectionToClient);
        }
    }

    /// <summary>
    /// 새 게임 시작 시 클라이언트의 임시 세이브를 새로 만들고 재시작 이벤트를 알림
    /// </summary>
    [TargetRpc]
    public void TargetRestartNewGame(NetworkConnectionToClient conn)
    {
        // Only a remote client, not the host, deletes its {profile}TMP file and creates a new one
        // stamped with the current save version. Every receiver resets runSapphireSettled and
        // raises OnGameRestartedClientSide.
        if (!isServer)
        {
            var name = OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName);

            SaveManager.DeleteFile(name + "TMP");
            SaveManager.CreateNewTMP(name);
            SaveManager.CurrentRun.SetInt("SaveVersion", SaveManager.SaveVersion);
        }

        if (LocalDataStorage != null)
        {
            LocalDataStorage.runSapphireSettled = false;
        }

        OnGameRestartedClientSide?.Invoke();
    }

    [Command]
    public void CmdSetSapphireInRun(int amount)
    {
        // Written through the property so the hook runs and the value replicates.
        NetworksapphireInRun = amount;
    }

    public event System.Action OnGameRestartedClientSide;

    [TargetRpc]
    public void TargetRequestJoinLobby(NetworkConnectionToClient conn, LobbyData lobbyData)
    {
        // Joins the lobby through the Steam lobby manager on the SteamManager singleton. It does
        // nothing when that object or its LobbyManager is missing, or the Steam app is not
        // initialized.
        var steamManager = SingletonObject.Find("SteamManager");

        if (steamManager && App.Initialized)
        {
            var lobbyManager = steamManager.GetComponent<LobbyManager>();

            if (lobbyManager)
            {
                lobbyManager.Join(lobbyData);
            }
        }
    }

    /// <summary>
    /// Raised only on the host, from ClientGameOver.
    /// </summary>
    public event System.Action OnGameOverServerside;

    // A client that reaches the end asks the server to end the game for everyone.
    [Command]
    public void Cmd_GameOver()
    {
        // The server broadcasts to every client, the host included, through RpcGameOver.
        RpcGameOver();
    }

    [ClientRpc]
    public void RpcGameOver()
    {
        ClientGameOver();
    }

    [Client]
    public void ClientGameOver()
    {
        // Both this Command path and HandleDieServerside can broadcast game over. An open
        // game-over label turns later calls into no-ops.
        if (UIManager.Instance.GetElement<UI_GameOverLabel>().IsOpened)
            return;

        if (isServer)
        {
            // On the host, server-side subscribers run first. An exception from one of them is
            // logged and does not stop the game-over UI.
            try
            {
                OnGameOverServerside?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        CloseSomeUI();

        UIManager.Instance.GetElement<UI_GameOverLabel>().Open();
        // Closes the open UI, shows the label and resets the combat session, in that order.
        CombatManager.Instance.ResetSession();

        try
        {
            if (UIManager.Instance.GetElement<UI_CharacterStatusPanel>().showWeaponToggle.isOn)
            {
                UIManager.Instance.GetElement<UI_CharacterStatusPanel>().showWeaponToggle.isOn = false;
            }
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    #region Inventroy Shortcuts

    private void OnInteractionHighlighted(Interactable interactable)
    {
        interactable.InteractionHighlighted();
    }

    private void OnInteractionDisabled(Interactable interactable)
    {
        interactable.InteractionDisabled();
    }
    #endregion

    #region Callbak Functions

    /// <summary>
    /// Subscribed only for the owning client in OnStartAuthority. It plays the pickup sound. The
    /// first magic or weapon-skill charm, or the first stone tablet, opens its tutorial once per
    /// save, after the three inventory tooltips are closed.
    /// </summary>
    private void ShowItemAddition(NewItemOwnInstance item)
    {
        if (acquireItemEvent)
        {
            acquireItemEvent.Play();
        }

        if (item.Charm)
        {
            if (SaveManager.Current.GetBool("MagicTutorial_New", true) &&
                (item.Charm is Charm_Magic || item.Charm is Charm_WeaponSkill))
            {
                UIManager.Instance.GetElement<UI_CharmTooltip>().Close();
                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().Close();
                UIManager.Instance.GetElement<UI_ItemTooltip>().Close();//Close All Inventory Tooltip;

                UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(magicTutorialTitle.ToString(), magicTutorialImagePrefab, magicTutorialTextPrefab, null);
                SaveManager.Current.SetBool("MagicTutorial_New", false);
                SaveManager.Save();
            }
        }
        else if (item.StoneTablet)
        {
            if (SaveManager.Current.GetBool("StoneTableTutorial", true))
            {
                UIManager.Instance.GetElement<UI_CharmTooltip>().Close();
                UIManager.Instance.GetElement<UI_StoneTabletTooltip>().Close();
                UIManager.Instance.GetElement<UI_ItemTooltip>().Close();//Close All Inventory Tooltip;

                UIManager.Instance.GetElement<UI_MessageBox_MultiImageYes>().Open(tabletTutorialTitle.ToString(), tabletTutorialImages, tabletTutorialTexts, null);
                SaveManager.Current.SetBool("StoneTableTutorial", false);
                SaveManager.Save();
            }
        }
    }

    /// <summary>
    /// Marks a WitchHat item as found in the persistent save. Unlike the tutorial flags, this is
    /// not followed by SaveManager.Save.
    /// </summary>
    private void RecordWitchHatItemDiscovery(NewItemOwnInstance item)
    {
        var itemEntity = ItemDatabase.FindItemById(item.EntityID);
        if (itemEntity && itemEntity.activeType == EItemActiveType.WitchHat)
        {
            SaveManager.Current.SetBool($"WitchHat_Item_{itemEntity.id}_Found", true);
        }
    }

    private void ShowCannotThrowItemUI(GridInventory.CannotThrowItemReason reason)
    {
        // The Quest reason shows the multi-zone message and CannotThrow shows the general one.
        // Other reasons show nothing.
        if (reason == GridInventory.CannotThrowItemReason.Quest)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotThrowItemInMultiZoneString.ToString(), 3f);
        }
        else if (reason == GridInventory.CannotThrowItemReason.CannotThrow)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(cannotThrowItemString.ToString(), 3f);
        }
    }

    /// <summary>
    /// Subscribed for every spawner, so each peer logs pickups by everyone. The local player's own
    /// pickups use the plain message, and others also name the player. A missing entity is shown as
    /// ERROR ITEM.
    /// </summary>
    private void ShowItemAdditionUI(NewItemOwnInstance item)
    {
        var entity = item.Entity;

        string itemName = DungeonManager.GetItemName(item.InstanceID, entity ? entity.Name : "ERROR ITEM");

        if (netIdentity == NetworkClient.localPlayer)
        {
            GameLogWriter.Instance.WriteLog(
                Loc.Convert(
                    acquireItemString.ToString(),
                    "ITEM",
                    itemName));
        }
        else
        {
            Loc.KeywordValue[] keys = new Loc.KeywordValue[2];

            keys[0] = new Loc.KeywordValue("PLAYERNAME", PlayerAvatar.Name);
            keys[1] = new Loc.KeywordValue("ITEM", itemName);

            GameLogWriter.Instance.WriteLog(
                Loc.Convert(
                    acquireItemMultiPlayString.ToString(),
                    keys));
        }
    }

    private void ShowItemIdentificationResultUI(EItemIdentificationResult result, Vector2Int origin, NewItemOwnInstance identified)
    {
        // Only a lack of money produces a message. Other results are ignored here.
        if (result == EItemIdentificationResult.NotEnoughMoney)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(IdentifyFailGoldString.ToString(), 3f);
        }
    }

    public void CreateMultiplayPing(bool allowOnMultiplayer, Vector2 createPos)
    {
        // With only one spawner, nothing happens unless allowOnMultiplayer is true. isPingCreated
        // then blocks repeats until the cooldown in Update clears it. The host broadcasts
        // directly, and a client asks the server through the Command.
        if (MultiplayerList.Count <= 1 && !allowOnMultiplayer)
        {
            return;
        }

        if (isPingCreated)
            return;

        isPingCreated = true;
        if (isServer)
        {
            RpcCreateMultiplayPing(createPos);
        }
        else
        {
            CmdRequestCreateMultiplayPing(createPos);
        }
    }

    /// <summary>
    /// This overload skips the solo check. It pings at the aim object when there is one, and
    /// otherwise at the position the avatar is looking at.
    /// </summary>
    public void CreateMultiplayPing()
    {
        if (isPingCreated)
            return;

        isPingCreated = true;
        var createPos = PlayerAvatar.aimObject ? (Vector2)PlayerAvatar.aimObject.transform.position : PlayerAvatar.CurrentLookingPosition;
        if (isServer)
        {
            RpcCreateMultiplayPing(createPos);
        }
        else
        {
            CmdRequestCreateMultiplayPing(createPos);
        }
    }

    //플레이어가 핑을 생성하도록 요청, 이후 서버에서 모든 클라이언트에 Rpc하여 핑 생성.
    [Command]
    private void CmdRequestCreateMultiplayPing(Vector2 createPos)
    {
        // The position comes from the client and is broadcast to every client unchanged.
        RpcCreateMultiplayPing(createPos);
    }

    [ClientRpc]
    private void RpcCreateMultiplayPing(Vector2 createPos)
    {
        ClientCreateMultiplayPing(createPos);
    }

    //실제로 모든 클라이언트에서 핑 생성
    [Client]
    public void ClientCreateMultiplayPing(Vector2 createPos)
    {
        // Each player keeps at most one ping on each peer. A new ping replaces the previous one.
        if (pingObject)
        {
            Destroy(pingObject.gameObject);
            pingObject = null;
        }
        pingObject = Instantiate(multiplayerPingPrefab, createPos, Quaternion.identity);
        pingObject.SetCursor(currentPlayerIdx);
    }

    private void ShowQuestClearUI(IQuest quest)
    {
        // Only the last quest in a chain, the one with no NextQuest, shows the clear message and
        // sound.
        if (quest.NextQuest != null)
            return;

        UIManager.Instance.GetElement<UI_SystemMessage>().Open(Loc.Convert(questClearString.ToString(), "NAME", quest.QuestName.ToString()));

        if (questClearEvent)
        {
            questClearEvent.Play();
        }
    }
    private void ShowQuestFailUI(IQuest quest)
    {
        GameLogWriter.Instance.WriteLog(Loc.Convert(questFailString.ToString(), "NAME", quest.QuestName.ToString()), Color.red);
    }

    private void ShowSkillResultUI(ECanUseSkillResult result)
    {
        // The localized key is SystemMessage_UseSkill followed by the name of the enum member, so
        // each failure result needs its own matching localization key.
        if (result != ECanUseSkillResult.Succeeded && result != ECanUseSkillResult.Succeeded_SequenceAction)
        {
            UIManager.Instance.GetElement<UI_SystemMessage>().Open(
                Loc.@_($"SystemMessage_UseSkill{result}"));
        }
    }

    private void ShowDamagedUI(DamageData damage)
    {
        // Only for the local player. Elemental effect damage plays its own sound and returns
        // before the hit effect and camera shake. All other damage plays damagedSoundEvent, then
        // spawns the hit effect and shakes the camera.
        if (isLocalPlayer)
        {
            //데미지 타입별 사운드 팝업 처리
            if (damage.damageType == EDamageType.ElementalEffectDamage)
            {
                if (!elementalDamagedSoundEvent.IsNull)
                {
                    // A one-shot FMOD instance placed at the player. It is released right after
                    // start, and FMOD frees it when playback ends.
                    var inst = RuntimeManager.CreateInstance(elementalDamagedSoundEvent);

                    inst.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    inst.start();
                    inst.release();
                }

                return;
            }
            else if ((!damage.IsHPDamaged && !damage.IsShieldDamaged && !damage.IsMPShieldDamaged) || damage.IsHPDamaged)//DefaultDamage 포함
            {
                if (!damagedSoundEvent.IsNull)
                {
                    var inst = RuntimeManager.CreateInstance(damagedSoundEvent);

                    inst.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    inst.start();
                    inst.release();
                }
            }
            else if (damage.IsMPShieldDamaged)
            {
                if (!damagedSoundEvent.IsNull)
                {
                    var inst = RuntimeManager.CreateInstance(damagedSoundEvent);

                    inst.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    inst.start();
                    inst.release();
                }
            }
            else if (damage.IsShieldDamaged)
            {
                if (!damagedSoundEvent.IsNull)
                {
                    var inst = RuntimeManager.CreateInstance(damagedSoundEvent);

                    inst.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                    inst.start();
                    inst.release();
                }
            }

            if (damagedFxPrefab)
            {
                SpriteFx.Pool.Spawn(damagedFxPrefab, transform.position)
                    .SetBodyYPos(PlayerAvatar.TopdownActor.CenterYPos);
            }

            GameCamera.Instance.targetTracker.CreateCameraShaking(transform.position, EShakeCameraType.Impact, Vector2.right * 0.25f, 0.25f, 1f);
        }
    }

    private void HandleDieServerside(DamageInstance damage)
    {
        // When death means game over, players are counted through server connections whose
        // identity has a UnitAvatar. Game over is broadcast only when at least one exists and all
        // are dead. For example, two of three dead does nothing, and the third death triggers it.
        if (PlayerAvatar.dieIsGameOver.IsTrue())
        {
            int dieCount = 0;
            int playerCount = 0;

            foreach (var pair in NetworkServer.connections)
            {
                if (pair.Value != null && pair.Value.identity != null && pair.Value.identity.TryGetComponent<UnitAvatar>(out var unit))
                {
                    playerCount++;

                    if (unit.IsDead)
                    {
                        dieCount++;
                    }
                }
            }

            Debug.Log("Current Player : " + playerCount);
            Debug.Log("Die Count : " + dieCount);

            if (playerCount > 0 && dieCount == playerCount)
            {
                Debug.Log("Game Over");
                RpcGameOver();
            }
        }
    }

    private void HandleDieClientside()
    {
        // The local player gets the death effect and sound. Other players' deaths are written to
        // the log in red instead.
        if (isLocalPlayer)
        {
            SpriteFx.Pool.Spawn(dieFxPrefab, transform.position);

            if (!dieSoundEvent.IsNull)
            {
                var inst = RuntimeManager.CreateInstance(dieSoundEvent);

                inst.set3DAttributes(RuntimeUtils.To3DAttributes(transform.position));
                inst.start();
                inst.release();
            }
        }
        else
        {
            GameLogWriter.Instance.WriteLog(Loc.Convert(playerDieString.ToString(), "PLAYER", PlayerAvatar.Name), Color.red);
        }
    }

    private void HandleReviveClientside(PlayerAvatar doctor, PlayerAvatar patient)
    {
        // Both avatars must still exist. The log names the patient as PLAYER and the reviver as
        // ANOTHER.
        if (!doctor || !patient)
            return;

        Loc.KeywordValue[] keys = new Loc.KeywordValue[]
        {
            new Loc.KeywordValue("PLAYER", patient.Name),
            new Loc.KeywordValue("ANOTHER", doctor.Name)
        };

        GameLogWriter.Instance.WriteLog(Loc.Convert(playerReviveString.ToString(), keys), Color.green);
    }

    private void HandleReviveServerside()
    {
        if (DungeonManager.Instance)
        {
            // Applies the crime debuff again once for each stored crime, the same way Initialize
            // does on load.
            int crimeCount = SaveManager.CurrentRun.GetInt("CrimeCount", 0);

            for (int i = 0; i < crimeCount; i++)
            {
                PlayerAvatar.ApplyBuff<CharacterBuff>(DungeonManager.Instance.crimeDebuff, 1f, null, true);
            }
        }
    }

    private void CloseWorldMapOnMove(Vector3 pos, bool teleport) {
        // Only teleports close the UI. The first teleport after OnStartAuthority moves the start
        // phase from 1 to 2, which releases the one-time checks in Update.
        if (teleport) {
            CloseSomeUI();

            if (authorityStartPhase == 1) {
                authorityStartPhase = 2;
            }
        }
    }

    private void RemoveAuthority() {
        try {
            // Does nothing unless OnStartAuthority has run. It undoes that method's registrations
            // and subscriptions and resets the phase to 0. Exceptions, for example from singletons
            // that are already destroyed, are logged as a warning.
            if (authorityStartPhase >= 1) {
                Debug.Log("Stop Authority");

                CombatManager.Instance.ClearCurrentPlayer();

                UIManager.Instance.DisconnectPlayerObject();


                PlayerAvatar.Inventory.OnItemAddedForClient -= ShowItemAddition;
                PlayerAvatar.Inventory.OnItemAddedForClient -= RecordWitchHatItemDiscovery;
                PlayerAvatar.Inventory.CannotThrowItemEventClientsidce -= ShowCannotThrowItemUI;

                skillController.OnUsedMagicClientside -= ShowSkillResultUI;
                weaponSkillController.OnUsedSkill -= ShowSkillResultUI;

                authorityStartPhase = 0;
            }
        } catch {
            Debug.LogWarning("Error in RemoveAuthority, but this is OK");
        }
    }

    public override void OnStartAuthority()
    {
        base.OnStartAuthority();
        Debug.Log($"Player Spawner : OnStartAuthority");
        // Set before any registration, so RemoveAuthority can undo these steps even if a later
        // step throws.
        authorityStartPhase = 1;

        // Makes this avatar the current player for combat, camera, UI and input. Only the owning
        // client reaches this method.
        CombatManager.Instance.SetCurrentPlayer(PlayerAvatar);

        GameCamera.Instance.SetObserver(PlayerAvatar);

        UIManager.Instance.ConnectPlayerObject(gameObject);

        PlayerInputController.Instance.SetPlayerObject(gameObject);

        PlayerAvatar.Inventory.OnItemAddedForClient += ShowItemAddition;
        PlayerAvatar.Inventory.OnItemAddedForClient += RecordWitchHatItemDiscovery;
        PlayerAvatar.Inventory.CannotThrowItemEventClientsidce += ShowCannotThrowItemUI;

        skillController.OnUsedMagicClientside += ShowSkillResultUI;
        weaponSkillController.OnUsedSkill += ShowSkillResultUI;
    }

    /// <summary>
    /// 서버가 플레이어 아바타별 저장 데이터를 현재 런 세이브에 기록함
    /// </summary>
    public void SaveCurrentSessionData() {
        if (SaveManager.SaveVersion == 0) {
            SaveManager.CurrentRun.SetFloat("PlayerHP", PlayerAvatar.hp);
            SaveManager.CurrentRun.SetInt("PlayerMP", PlayerAvatar.mp);
            SaveManager.CurrentRun.SetInt("PlayerMP_Reserved", PlayerAvatar.reservedMp);
            SaveManager.CurrentRun.SetInt("PlayerRerollDice", PlayerAvatar.rerollDice);
            SaveManager.CurrentRun.SetInt("PlayerAdditionalLifeUsed", PlayerAvatar.additionalLifeUsed);
            int leftStat = levelController.AvailableStatPoint;
            SaveManager.CurrentRun.SetInt("PlayerAvailableStatPoint", leftStat);

            SaveManager.CurrentRun.SetInt("PlayerMiracleCount", miracleController.miracles.Count);
            for (int i = 0; i < miracleController.miracles.Count; i++) {
                SaveManager.CurrentRun.SetString($"PlayerMiracle{i}", miracleController.miracles[i].id);
            }

            SaveManager.CurrentRun.SetInt("PlayerMoney", PlayerAvatar.Money);

            // Empty grid slots are written as -1 so a later load skips slots that used to hold an
            // item. Charms also save their own data through SaveItemOnServer.
            for (int i = 0; i < PlayerAvatar.Inventory.CurrentInventoryStorage; i++) {
                ItemPosition pos = PlayerAvatar.Inventory.IdxToPos(i);
                NewItemOwnInstance item = PlayerAvatar.Inventory.FindItem(pos.x, pos.y);

                if (item != null) {
                    SaveManager.CurrentRun.SetInt($"PlayerInventory{pos.x},{pos.y}_Entity", item.Entity.id);
                    SaveManager.CurrentRun.SetInt($"PlayerInventory{pos.x},{pos.y}_InstanceID", item.InstanceID);
                    SaveManager.CurrentRun.SetInt($"PlayerInventory{pos.x},{pos.y}_Quantity", item.Quantity);

                    if (item.Charm) {
                        item.Charm.SaveItemOnServer(SaveManager.CurrentRun);
                    }
                } else {
                    SaveManager.CurrentRun.SetInt($"PlayerInventory{pos.x},{pos.y}_Entity", -1);
                }
            }

            // Every potion slot writes all three keys. Empty slots use -1, -1 and 0.
            for (int i = 0; i < PlayerAvatar.Inventory.numberOfPotionStorage; i++) {
                ItemPosition pos = new ItemPosition(i, 100);
                NewItemOwnInstance item = PlayerAvatar.Inventory.FindItem(pos.x, pos.y);

                if (item != null) {
                    SaveManager.CurrentRun.SetInt($"PlayerPotion{pos.x}_Entity", item.Entity.id);
                    SaveManager.CurrentRun.SetInt($"PlayerPotion{pos.x}_InstanceID", item.InstanceID);
                    SaveManager.CurrentRun.SetInt($"PlayerPotion{pos.x}_Quantity", item.Quantity);
                } else {
                    SaveManager.CurrentRun.SetInt($"PlayerPotion{pos.x}_Entity", -1);
                    SaveManager.CurrentRun.SetInt($"PlayerPotion{pos.x}_InstanceID", -1);
                    SaveManager.CurrentRun.SetInt($"PlayerPotion{pos.x}_Quantity", 0);
                }
            }

            int iterator = 0;
            SaveManager.CurrentRun.SetInt("PlayerInventory_Engraving_Count", PlayerAvatar.Inventory.engravings.Count);

            // Engravings get indexes in iteration order, and the saved count equals the
            // collection's count, so indexes run from 0 to count minus one.
            foreach (StoneTablet stoneTablet in PlayerAvatar.Inventory.engravings) {
                SaveManager.CurrentRun.SetInt($"PlayerInventory_Engraving{iterator}_Instance", stoneTablet.instanceID);
                SaveManager.CurrentRun.SetInt($"PlayerInventory_Engraving{iterator}_Entity", stoneTablet.entityID);
                SaveManager.CurrentRun.SetInt($"PlayerInventory_Engraving{iterator}_X", stoneTablet.xIdx);
                SaveManager.CurrentRun.SetInt($"PlayerInventory_Engraving{iterator}_Y", stoneTablet.yIdx);
                SaveManager.CurrentRun.SetInt($"PlayerInventory_Engraving{iterator}_R", stoneTablet.rotation);
                iterator++;
            }

            SaveManager.CurrentRun.SetInt($"PlayerTempLevelInInventoryCount", PlayerAvatar.Inventory.dungeonTempLevels.Count);

            int iterator2 = 0;

            foreach (var pair in PlayerAvatar.Inventory.dungeonTempLevels)
            {
                SaveManager.CurrentRun.SetInt($"PlayerTempLevelInInventory{iterator2}_X", pair.Key.x);
                SaveManager.CurrentRun.SetInt($"PlayerTempLevelInInventory{iterator2}_y", pair.Key.y);
                SaveManager.CurrentRun.SetInt($"PlayerTempLevelInInventory{iterator2}_Level", pair.Value);
                iterator2++;
            }

            foreach (StoneTablet stoneTablet in PlayerAvatar.Inventory.stoneTablets.Values)
            {
                if (stoneTablet)
                {
                    SaveManager.CurrentRun.SetInt($"PlayerInventory_StoneTabletRotation_{stoneTablet.instanceID}", stoneTablet.rotation);
                }
            }



            SaveManager.CurrentRun.SetInt("PlayerUniquePairCount", PlayerAvatar.Inventory.uniquePairArtifactConvertDataServerside.Count);
            for (int i = 0; i < PlayerAvatar.Inventory.uniquePairArtifactConvertDataServerside.Count; i++)
            {
                var data = PlayerAvatar.Inventory.uniquePairArtifactConvertDataServerside[i];

                SaveManager.CurrentRun.SetInt($"PlayerUniquePair{i}_EnchantedInstanceID", data.enchantedInstanceID);
                SaveManager.CurrentRun.SetInt($"PlayerUniquePair{i}_InstanceID", data.instanceID);
                SaveManager.CurrentRun.SetInt($"PlayerUniquePair{i}_EntityID", data.entityID);
            }

            if (weaponController.currentWeapon) {
                SaveManager.CurrentRun.SetInt("PlayerWeapon", weaponController.currentWeapon.entityId);
            } else {
                SaveManager.CurrentRun.SetInt("PlayerWeapon", -1);
            }

            SaveManager.CurrentRun.SetInt("FloorTravelHistoryCount", PlayerAvatar.floorTravelHistory.Count);

            for (int i = 0; i < PlayerAvatar.floorTravelHistory.Count; i++) {
                SaveManager.CurrentRun.SetString($"FloorTravelHistory{i}", PlayerAvatar.floorTravelHistory[i]);
            }

            SaveManager.CurrentRun.SetFloat("PlayerReceivedDamage", PlayerAvatar.receivedDamage);

            SaveManager.CurrentRun.SetInt("DealStatisticsCount", PlayerAvatar.dealsStatistics.Count);
            var iter = 0;
            // iter is incremented inside the value key, after the key line has used it, so each
            // key and value pair shares one index.
            foreach (var deals in PlayerAvatar.dealsStatistics) {
                SaveManager.CurrentRun.SetString($"DealStatistics{iter}_Key", deals.Key.Serialize());
                SaveManager.CurrentRun.SetFloat($"DealStatistics{iter++}_Value", deals.Value);
            }

            SaveManager.CurrentRun.SetInt("AddedStatsInSessionCount", PlayerAvatar.orphanedStatusInstancesServerside.Count);
            for (int i = 0; i < PlayerAvatar.orphanedStatusInstancesServerside.Count; i++) {
                SaveManager.CurrentRun.SetString($"AddedStatsInSession{i}", PlayerAvatar.orphanedStatusInstancesServerside[i].ToMetadata());
            }

            SaveManager.CurrentRun.SetInt("PlayerLevel", levelController.currentLevel);
            SaveManager.CurrentRun.SetInt("PlayerEXP", levelController.currentExp);

            SaveManager.CurrentRun.SetInt("RemainingLevelUpRewardCount", levelController.levelUpQueue.Count);
            iter = 0;
            foreach (Sephirite sephirite in levelController.levelUpQueue) {
                SaveManager.CurrentRun.SetInt($"RemainingLevelUpReward{iter++}_Seed", sephirite.CurrentSeed);
            }

            SaveManager.CurrentRun.SetInt("SapphireInRun", sapphireInRun);
        } else {
            SaveManager.CurrentRun.SetInt("SaveVersion", SaveManager.SaveVersion);
            // The slot and GUID are registered before any Player{n} key is written, so the data
            // lands under this slot and a later rejoin can find it by GUID.
            RegisterCurrentPlayerIdxForSave(playerGuid);

            SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}Name", PlayerAvatar.Name);
            // The Steam id is written only when it is nonzero.
            if (steamID != 0uL) {
                SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}SteamID", steamID.ToString());
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}RandomID", PlayerAvatar.RandomID);
            SaveManager.CurrentRun.SetFloat($"Player{currentPlayerIdxForSave}HP", PlayerAvatar.hp);
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}MP", PlayerAvatar.mp);
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}MP_Reserved", PlayerAvatar.reservedMp);
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}RerollDice", PlayerAvatar.rerollDice);
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}AdditionalLifeUsed", PlayerAvatar.additionalLifeUsed);

            SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}Costume", PlayerAvatar.currentCostume);
            SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}Skin", PlayerAvatar.currentCostumeSkin);

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}MiracleCount", miracleController.miracles.Count);
            for (int i = 0; i < miracleController.miracles.Count; i++) {
                SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}Miracle{i}", miracleController.miracles[i].id);
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Money", PlayerAvatar.Money);

            for (int i = 0; i < PlayerAvatar.Inventory.CurrentInventoryStorage; i++) {
                ItemPosition pos = PlayerAvatar.Inventory.IdxToPos(i);
                NewItemOwnInstance item = PlayerAvatar.Inventory.FindItem(pos.x, pos.y);

                if (item != null) {
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory{pos.x},{pos.y}_Entity", item.Entity.id);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory{pos.x},{pos.y}_InstanceID", item.InstanceID);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory{pos.x},{pos.y}_Quantity", item.Quantity);

                    if (item.Charm)
                    {
                        item.Charm.SaveItemOnServer(SaveManager.CurrentRun);
                    }
                } else {
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory{pos.x},{pos.y}_Entity", -1);
                }
            }

            for (int i = 0; i < PlayerAvatar.Inventory.numberOfPotionStorage; i++) {
                ItemPosition pos = new ItemPosition(i, 100);
                NewItemOwnInstance item = PlayerAvatar.Inventory.FindItem(pos.x, pos.y);

                if (item != null) {
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Potion{pos.x}_Entity", item.Entity.id);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Potion{pos.x}_InstanceID", item.InstanceID);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Potion{pos.x}_Quantity", item.Quantity);
                } else {
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Potion{pos.x}_Entity", -1);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Potion{pos.x}_InstanceID", -1);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Potion{pos.x}_Quantity", 0);
                }
            }

            int iterator = 0;
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_Engraving_Count", PlayerAvatar.Inventory.engravings.Count);

            foreach (StoneTablet stoneTablet in PlayerAvatar.Inventory.engravings) {
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_Engraving{iterator}_Instance", stoneTablet.instanceID);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_Engraving{iterator}_Entity", stoneTablet.entityID);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_Engraving{iterator}_X", stoneTablet.xIdx);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_Engraving{iterator}_Y", stoneTablet.yIdx);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_Engraving{iterator}_R", stoneTablet.rotation);

                iterator++;
            }

            int count = 0;
            // Fixed engravings created by an external system are not saved. They are counted first
            // so the saved count matches the indexes written. For example, three fixed engravings
            // with one external give count 2 and indexes 0 and 1.
            foreach (var fixedEngraving in PlayerAvatar.Inventory.fixedEngravingsOnServer)
            {
                if (fixedEngraving.createdByExternalSystem)
                    continue;

                count++;
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving_Count", count);
            int i2 = 0;
            foreach (var fixedEngraving in PlayerAvatar.Inventory.fixedEngravingsOnServer)
            {
                if (fixedEngraving.createdByExternalSystem)
                    continue;

                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i2}_Instance", fixedEngraving.instanceID);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i2}_Entity", fixedEngraving.entityID);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i2}_EffectCount", fixedEngraving.effectRange.Count);

                for (int i = 0; i < fixedEngraving.effectRange.Count; i++)
                {
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i2}_Effect{i}_Type", (int)fixedEngraving.effectRange[i].effectType);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i2}_Effect{i}_Param", fixedEngraving.effectRange[i].levelParam);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i2}_Effect{i}_X", fixedEngraving.effectRange[i].position.x);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_FixedEngraving{i2}_Effect{i}_Y", fixedEngraving.effectRange[i].position.y);
                }

                i2++;
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}TempLevelInInventoryCount", PlayerAvatar.Inventory.dungeonTempLevels.Count);

            int iterator2 = 0;

            foreach (var pair in PlayerAvatar.Inventory.dungeonTempLevels) {
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}TempLevelInInventory{iterator2}_X", pair.Key.x);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}TempLevelInInventory{iterator2}_y", pair.Key.y);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}TempLevelInInventory{iterator2}_Level", pair.Value);
                iterator2++;
            }

            foreach (StoneTablet stoneTablet in PlayerAvatar.Inventory.stoneTablets.Values) {
                if (stoneTablet) {
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Inventory_StoneTabletRotation_{stoneTablet.instanceID}", stoneTablet.rotation);
                }
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}UniquePairCount", PlayerAvatar.Inventory.uniquePairArtifactConvertDataServerside.Count);
            for (int i = 0; i < PlayerAvatar.Inventory.uniquePairArtifactConvertDataServerside.Count; i++) {
                var data = PlayerAvatar.Inventory.uniquePairArtifactConvertDataServerside[i];

                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}UniquePair{i}_EnchantedInstanceID", data.enchantedInstanceID);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}UniquePair{i}_InstanceID", data.instanceID);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}UniquePair{i}_EntityID", data.entityID);
            }

            if (weaponController.currentWeapon) {
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Weapon", weaponController.currentWeapon.entityId);
            } else {
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Weapon", -1);
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}FloorTravelHistoryCount", PlayerAvatar.floorTravelHistory.Count);

            for (int i = 0; i < PlayerAvatar.floorTravelHistory.Count; i++) {
                SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}FloorTravelHistory{i}", PlayerAvatar.floorTravelHistory[i]);
            }

            SaveManager.CurrentRun.SetFloat($"Player{currentPlayerIdxForSave}ReceivedDamage", PlayerAvatar.receivedDamage);
            SaveManager.CurrentRun.SetFloat($"Player{currentPlayerIdxForSave}ReceivedDamage_LastLocation", PlayerAvatar.receivedDamage_LastLocation);

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}DealStatisticsCount", PlayerAvatar.dealsStatistics.Count);
            iterator = 0;
            foreach (var deals in PlayerAvatar.dealsStatistics) {
                SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}DealStatistics{iterator}_Key", deals.Key.Serialize());
                SaveManager.CurrentRun.SetFloat($"Player{currentPlayerIdxForSave}DealStatistics{iterator++}_Value", deals.Value);
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}DealStatisticsCount_LastLocation", PlayerAvatar.dealsStatistics_LastLocation.Count);
            iterator = 0;
            foreach (var deals in PlayerAvatar.dealsStatistics_LastLocation) {
                SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}DealStatistics_LastLocation{iterator}_Key", deals.Key.Serialize());
                SaveManager.CurrentRun.SetFloat($"Player{currentPlayerIdxForSave}DealStatistics_LastLocation{iterator++}_Value", deals.Value);
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}AddedStatsInSessionCount", PlayerAvatar.orphanedStatusInstancesServerside.Count);
            for (int i = 0; i < PlayerAvatar.orphanedStatusInstancesServerside.Count; i++) {
                SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}AddedStatsInSession{i}", PlayerAvatar.orphanedStatusInstancesServerside[i].ToMetadata());
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}Level", levelController.currentLevel);
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}EXP", levelController.currentExp);

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}RemainingLevelUpRewardCount", levelController.levelUpQueue.Count);
            iterator = 0;
            foreach (Sephirite sephirite in levelController.levelUpQueue) {
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}RemainingLevelUpReward{iterator++}_Seed", sephirite.CurrentSeed);
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}SapphireInRun", sapphireInRun);
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}SapphireUseInRun", LocalDataStorage.sapphireUseInRun);

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}PocketDimensionItemCount", LocalDataStorage.purchasedPocketDimensionItem.Count);

            for (int i = 0; i < LocalDataStorage.purchasedPocketDimensionItem.Count; i++)
            {
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}PocketDimensionItem{i}", LocalDataStorage.purchasedPocketDimensionItem[i]);
            }

            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}MysticPositionCount", PlayerAvatar.Inventory.mysticPositions.Count);
            for (int i = 0; i < PlayerAvatar.Inventory.mysticPositions.Count; i++) {
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}MysticPosition{i}_X", PlayerAvatar.Inventory.mysticPositions[i].x);
                SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}MysticPosition{i}_Y", PlayerAvatar.Inventory.mysticPositions[i].y);
            }

            // Fruit entries are written in list order. Initialize reads them back in that order
            // and keeps only known categories.
            int fruitCount = consumeFruitSkewerBonus.Count;
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}FruitSkewer_FruitCount", fruitCount);
            if (fruitCount > 0) {
                for (int i = 0; i < fruitCount; i++) {
                    SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}FruitSkewer_Fruit{i}_Category", consumeFruitSkewerBonus[i].categoryName);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}FruitSkewer_Fruit{i}_Value", consumeFruitSkewerBonus[i].weight);
                }
            }
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}FruitSkewer_AdaptiveItemDropBonus", additionalAdaptiveItemDropBonus);

            // The count includes empty parameters, but their keys are not written. On load they
            // read as empty strings and are skipped.
            SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}SavableParameterCount", PlayerAvatar.savableParameters.Count);

            for (int i = 0; i < PlayerAvatar.savableParameters.Count; i++)
            {
                if (!string.IsNullOrEmpty(PlayerAvatar.savableParameters[i]))
                {
                    SaveManager.CurrentRun.SetString($"Player{currentPlayerIdxForSave}SavableParameter{i}", PlayerAvatar.savableParameters[i]);
                }
            }

            // All 18 sub-bag slots are written. Empty ones get HasItem 0 so stale item keys in the
            // slot are ignored on load.
            for (sbyte i = 0; i < 18; i++)
            {
                if (PlayerAvatar.Inventory.subBagMatrix.TryGetValue(i, out var meta))
                {
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}SubBag{i}_HasItem", 1);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}SubBag{i}_InstanceID", meta.instanceID);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}SubBag{i}_EntityID", meta.entityID);
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}SubBag{i}_Quantity", meta.quantity);
                }
                else
                {
                    SaveManager.CurrentRun.SetInt($"Player{currentPlayerIdxForSave}SubBag{i}_HasItem", 0);
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Picks a weighted random charm of the target rarity from a copy of unlockedCharms. It keeps
    /// only single charms whose prefab has a Charm_Basic. It leaves out owned unique-effect charms,
    /// and their connected unique items, unless unique pairs apply. It also leaves out charms
    /// marked cannotBeReward and weapon charms for another weapon type. It returns null when
    /// nothing is left.
    /// </summary>
    public ItemEntity GetMysticPotItem(EItemRarity targetRarity, System.Random rand) {
        var weaponController = PlayerAvatar ? PlayerAvatar.GetComponent<WeaponControllerSimple>() : null;

        WeightedItemSelector itemSelector = new WeightedItemSelector();
        List<ItemEntity> duplicatedItem = new List<ItemEntity>();
        List<ItemEntity> extraHitItems = new List<ItemEntity>();

        List<int> unlockedCharmCopy = new List<int>(unlockedCharms);

        foreach (int i in unlockedCharmCopy) {
            var charm = ItemDatabase.FindItemById(i);

            if (charm != null && charm.rarity == targetRarity && !charm.isDual
                && charm.resourcePrefab && charm.resourcePrefab.TryGetComponent<Charm_Basic>(out var charmComp)) {

                //플레이어에게 해당 차모가 이미 있고, 아이템이 고유 차모인 경우 선택에서 제외됨
                if (PlayerAvatar && PlayerAvatar.Inventory.HasItem(charm, out _, out _, out _)) {
                    if (charmComp.isUniqueEffect && charmComp.connectedUniqueItems.Count > 0) {
                        duplicatedItem.AddRange(charmComp.connectedUniqueItems);
                    }

                    if (PlayerAvatar.Inventory.uniquePairCount > 0) {
                        Charm_Basic existedItem = null;
                        foreach (var inInventory in PlayerAvatar.Inventory.charms.Values) {
                            if (inInventory && inInventory.Item != null && inInventory.Item.EntityID == charm.id) {
                                existedItem = inInventory;
                                break;
                            }
                        }

                        if (existedItem && existedItem.DisplayedLevel >= existedItem.maxLevel) {
                            //이미 최대 레벨인 소지 아이템은 제외
                            continue;
                        }
                    } else if (charmComp.isUniqueEffect) {
                        continue; //특수 효과이며 고유 페어가 아닌 아이템은 1개만 지급 가능
                    }
                }

                if (!charm.cannotBeReward) {
                    // Uses the inventory's drop weight for this charm. Initialize feeds fruit
                    // skewer bonuses into the same inventory through AddItemDropWeight.
                    var weight = PlayerAvatar.Inventory.GetItemDropWeight(charm);
                    if (!charmComp.isWeaponRelatedCharm ||
                        (weaponController && weaponController.currentWeapon && charmComp.relatedWeapon == weaponController.currentWeapon.weaponType)) //플레이어 소지 무기와 일치하는 차모만 추가
                    {
                        itemSelector.AddItem(new WeightedItem(charm, weight));
                        if (charm.isExtraDamage) {
                            extraHitItems.Add(charm);
                        }
                    }
                }
            }
        }

        // Removals run after all charms are added, so connected unique items are left out even if
        // they appeared earlier in the loop.
        foreach (var item in duplicatedItem)//이미 해당 아이템이 존재할 경우 선택지에서 제외
        {
            itemSelector.RemoveItem(item.id);
        }

        if (itemSelector.Count == 0) return null;

        return itemSelector.GetRandom(rand).item;
    }
    private void OnChangeFadeState(bool value)
    {
        // Only the owner reports its fade state. The host sets the SyncVar directly, and a client
        // asks the server through the Command, so every peer sees whether this player's screen is
        // fading.
        if(isOwned)
        {
            if(isServer)
            {
                isActionFadeScreen = value;
            }
            else
            {
                CmdOnChangeFadeState(value);
            }
        }
    }
    [SyncVar] public bool isActionFadeScreen;
    [Command]
    public void CmdOnChangeFadeState(bool value)
    {
        isActionFadeScreen = value;
    }
    [Command]
    public void CmdUnlockNewItems(int[] itemIds)
    {
        // Unknown ids and types other than charm, stone tablet and potion are ignored. Ids already
        // in a pool are not added again.
        foreach(var itemID in itemIds)
        {
            var item = ItemDatabase.FindItemById(itemID);

            if(item)
            {
                if (item.type == EItemType.Charm)
                {
                    if (!unlockedCharms.Contains(item.id))
                    {
                        unlockedCharms.Add(item.id);
                    }
                }
                else if (item.type == EItemType.StoneTablet)
                {
                    if (!unlockedStoneTablets.Contains(item.id))
                    {
                        unlockedStoneTablets.Add(item.id);
                    }
                }
                else if (item.type == EItemType.Potion)
                {
                    if (!unlockedPotions.Contains(item.id))
                    {
                        unlockedPotions.Add(item.id);
                    }
                }
            }
        }
    }

    private void HookPlayerIdxChanged(int oldValue, int newValue)
    {
        // Raised only on clients, including the host's client side.
        if (isClient)
        {
            OnPlayerIdxChangedClientside?.Invoke(newValue);
        }
    }

    [Command]
    public void CmdBuyPocketDimensionItem(int itemID, bool acquireItem)
    {
        // Only PocketDimensionShop items are accepted. Charms and stone tablets are added to their
        // pools without duplicates. With acquireItem, a new instance goes into the inventory if a
        // slot of that type is free. Otherwise it goes into the temporary inventory and the owning
        // client is told.
        var item = ItemDatabase.FindItemById(itemID);

        if (item && item.activeType == EItemActiveType.PocketDimensionShop)
        {
            if(item.activeType == EItemActiveType.PocketDimensionShop)
            {
                if(item.type == EItemType.Charm)
                {
                    if(!unlockedCharms.Contains(item.id))
                    {
                        unlockedCharms.Add(item.id);
                    }
                }
                else if(item.type == EItemType.StoneTablet)
                {
                    if (!unlockedStoneTablets.Contains(item.id))
                    {
                        unlockedStoneTablets.Add(item.id);
                    }
                }
            }

            if (acquireItem)
            {
                int rand = ItemDatabase.GenerateInstanceID(new System.Random());
                ItemMetadata itemstat = new ItemMetadata(rand, item.id, (sbyte)1);

                if (PlayerAvatar.Inventory.GetEmptySlotCount(item.type) > 0)
                {
                    PlayerAvatar.Inventory.AddItem(itemstat, 0, true, false);
                }
                else
                {
                    PlayerAvatar.Inventory.temporaryInventory.Add(itemstat);
                    TargetPocketDimensionTempInventory(connectionToClient, itemstat.entityID);
                }
            }
        }
    }

    [TargetRpc]
    void TargetPocketDimensionTempInventory(NetworkConnectionToClient conn, int entityID)
    {
        // The name falls back to ??? when the entity id is unknown on this client.
        string itemName = "???";

        var item = ItemDatabase.FindItemById(entityID);

        if (item)
        {
            itemName = item.Name;
        }

        UIManager.Instance.GetElement<UI_SystemMessage>().Open(
            Loc.Convert(pocketDimensionItemNoStorageString.ToString(), "ITEMNAME", itemName), 3f);
    }

    private void OnKillUnitClientside(UnitKillData data)
    {
        // Per-faction kill counter in the persistent save, raised by one on each peer where the
        // event fires. It is not followed by SaveManager.Save here.
        int killCount = SaveManager.Current.GetInt("Killed_EnemyFaction_" + data.factionName, 0);
        SaveManager.Current.SetInt("Killed_EnemyFaction_" + data.factionName, killCount + 1);
    }

    private void HookSapphireInRun(int oldValue, int newValue)
    {
        // Runs for every change of sapphireInRun delivered to this peer, and passes only the new
        // value.
        OnSapphireInRunChangedClientside?.Invoke(newValue);
    }
}
