/*
 * Keeps one player's locally saved progress and per-session state on a networked player object,
 * and syncs it to other peers through Mirror SyncVars, SyncLists and a SyncDictionary. When this
 * client gains authority, it reads the save, derives quest progress, weapon unlocks, costume and
 * shop data, and sends them to the server in one spawner command. Update, which runs only on the
 * owning client, polls UI busy state, drives the shared multiplayer cursor and runs the
 * run-after-delay movement state. Sapphire earned in a run that ends by disconnect is parked in
 * PlayerPrefs under a per-profile key and added to the save on a later load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using System.Runtime.InteropServices;

/// <summary>
/// Expects PlayerSpawner and PlayerAvatar on the same GameObject: Awake fetches both without null
/// checks, and OnDestroy unsubscribes from the spawner.
/// </summary>
public class PlayerLocalDataStorage : NetworkBehaviour
{
    [Header("Main Quest Progress")]
    [SyncVar(hook = nameof(HookMainQuestProgress))]
    public int mainQuestProgress;

    /// <summary>
    /// Setters like this one pass the value through Mirror's GeneratedSyncVarSetter with this
    /// field's own dirty-bit mask, so the change is queued for sync. Here HookMainQuestProgress is
    /// also passed, so the setter runs the hook as well.
    /// </summary>
    public int NetworkmainQuestProgress
    {
        get => mainQuestProgress;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref mainQuestProgress, 1uL, HookMainQuestProgress);
    }
    
    /// <summary>
    /// Picked by SetGoToEachOtherSessionOnGameOver from the current main quest nodes; holds one of
    /// the three constants below.
    /// </summary>
    [SyncVar]
    public int goToEachOtherSessionOnGameOver_Local = GO_TO_EACH_OTHER_SESSION_ON_GAME_OVER_LOCAL_NONE;
    public const int GO_TO_EACH_OTHER_SESSION_ON_GAME_OVER_LOCAL_NONE=0;
    public const int GO_TO_EACH_OTHER_SESSION_ON_GAME_OVER_LOCAL_GO_TO_EACH_OTHER_SESSION=1;
    public const int GO_TO_EACH_OTHER_SESSION_ON_GAME_OVER_LOCAL_LEAVE_LOBBY=2;
    [Header("Boss clear reward error restore")]
    public List<TreeShopRewardByDestinySwitch> treeShopRewardByDestinySwitch = new List<TreeShopRewardByDestinySwitch>();
    [Serializable]
    public class TreeShopRewardByDestinySwitch
    {
        public TreeShopItemEntity treeShopReward;
        public string destinySwitchName = "";
    }

    [Header("Doing Sole UI Thing")]
    public GameObject thingLoopFxPrefab;
    /// <summary>
    /// Looping effect shown over this player on other peers while the player is busy in UI; created
    /// in Start and toggled by the two UI hooks.
    /// </summary>
    public GameObject thingLoopFxObject;
    private Timer uiThingTimer = new Timer(1f);
    [SyncVar(hook = nameof(HookDoingSomeUIThingValue))]
    public bool doingSomeUIThings;
    [SyncVar(hook = nameof(HookPreparingUIThingsValue))]
    public bool preparingUIThings;

    [Header("Ready To Leave")]
    [SyncVar]
    public bool readyToLeave;

    public bool NetworkreadyToLeave
    {
        get => readyToLeave;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref readyToLeave, 16uL, null);
    }

    [Header("Default")]
    [SyncVar]
    public int defaultWeapon;

    public int NetworkdefaultWeapon
    {
        get => defaultWeapon;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref defaultWeapon, 32uL, null);
    }

    [SyncVar]
    public string defaultCostume = "PinkRabbit";

    public string NetworkdefaultCostume
    {
        get => defaultCostume;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref defaultCostume, 64uL, null);
    }

    [SyncVar]
    public string defaultCostumeSkin = "";

    public string NetworkdefaultCostumeSkin
    {
        get => defaultCostumeSkin;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref defaultCostumeSkin, 128uL, null);
    }

    /// <summary>
    /// 본격적으로 로컬 데이터를 불러오기 완료했는지에 대한 플래그. 호스트에게 플레이어가 리소스들을 다 불러오고 초기화가 완료되었음을 알리는 용도로 사용
    /// </summary>
    [SyncVar]
    public bool completeLoadDefaultInfos;

    /// <summary>
    /// Not synced; sent to the server inside CmdSetDefaultPlayerData. It is 2 when the
    /// PotionStorageUnlocked switch is on and 0 otherwise.
    /// </summary>
    public int potionStorageCount = 0;
    public int convertSephiriteToDice = 0;
    [SyncVar]
    public sbyte startingPotionLV1Count = 0;

    [Header("Dimension Pocket")]
    public readonly SyncList<int> dimensionPocketItem = new SyncList<int>();

    [Header("아공간 상점")]
    public List<int> purchasedPocketDimensionItem = new List<int>();
    
    [SyncVar]
    public short deathCount = 0;

    public short NetworkdeathCount
    {
        get => deathCount;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref deathCount, 1024uL, null);
    }
    
    /// <summary>
    /// Rebuilt by UpdateFruitSkewerBonus from the save, skipping categories ItemDatabase cannot
    /// find.
    /// </summary>
    public readonly SyncList<GridInventory.ItemDropBonusData> fruitSkewerBonus = new SyncList<GridInventory.ItemDropBonusData>();
    [Header("Fruit Skewer (태그 보너스)")]
    [SyncVar]
    public int adaptiveItemDropBonus = 0;

    public int NetworkadaptiveItemDropBonus
    {
        get => adaptiveItemDropBonus;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref adaptiveItemDropBonus, 2048uL, null);
    }

    [Header("Achievement Auto Unlocker")]
    public GameObject achievementAutoUnlockerPrefab;

    [Header("Sapphire")]
    [SyncVar]
    public int sapphire;

    public int Networksapphire
    {
        get => sapphire;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref sapphire, 4096uL, null);
    }

    /// <summary>
    /// Sapphire spent during the current run. GetSapphire subtracts it from the total, and
    /// StashPendingDisconnectSapphire subtracts it from the run's earnings.
    /// </summary>
    public int sapphireUseInRun = 0;

    public const string PendingDisconnectSapphirePrefKey = "PendingDisconnectSapphire";

    [NonSerialized]
    public bool runSapphireSettled = false;
    
    #region 마우스 커서 공유 & 조작권 이동. 멀터 한정 사용
    [Header("Mouse Cursor")]
    [SyncVar(hook = nameof(HandleCursorLocationChanged))]
    public int cursorLocation;

    [SyncVar(hook = nameof(HandleCursorPosChanged))]
    public Vector2 cursorPos = Vector2.zero;
    public MultiplayerMouseCursor clientCursorPrefab;
    private MultiplayerMouseCursor myCursorObject;
    #endregion


    [Header("Input")]
    [SyncVar]
    public bool isInputReceived = false;

    public bool NetworkisInputReceived
    {
        get => isInputReceived;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref isInputReceived, 32768uL, null);
    }

    [SyncVar]
    public Vector2 currentInput = Vector2.zero;
    private bool isRunningCountingDown = false;
    /// <summary>
    /// Delay before movement turns into running; it is reset to zero each time a countdown starts
    /// or stops.
    /// </summary>
    private Timer runningCountdownTimer = new Timer(0.3333f);
    [SyncVar]
    public bool isRunning = false;
    /// <summary>
    /// Fixed velocity captured when running begins. It is halved by a normal stop and zeroed by a
    /// forced stop.
    /// </summary>
    public Vector3 runningVelocity;

    [Header("Weapon")]
    public readonly SyncDictionary<EWeaponType, bool> isWeaponUnlocked = new SyncDictionary<EWeaponType, bool>();
    private string sawCreditDestinySwitchName_Normal = "SawCredit_Normal";
    private string sawCreditDestinySwitchName_Hard = "SawCredit_Hard";
    public const string MUST_OPEN_CREDIT_KEY_HARD = "MustOpenCredit_Hard";
    public const string MUST_OPEN_CREDIT_KEY_NORMAL = "MustOpenCredit";

    [SyncVar]
    public bool randomWeaponOnStart = false;

    public bool NetworkrandomWeaponOnStart
    {
        get => randomWeaponOnStart;
        [param: In]
        set => GeneratedSyncVarSetter(value, ref randomWeaponOnStart, 262144uL, null);
    }

    private PlayerSpawner spawner;
    private PlayerAvatar avatar;
    public PlayerAvatar Avatar => avatar;
    
    /// <summary>
    /// The message is shown by OnFloorRenderFinalizedVeryFirst when the current run's save version
    /// is older than SaveManager.SaveVersion.
    /// </summary>
    public LocalizedString differentSaveVersionMessage = new LocalizedString("SystemMessage_DifferentSaveVersion");

    /// <summary>
    /// Total spendable sapphire = saved amount + sapphire gained this run, as tracked by the
    /// spawner, − sapphire used this run. For example, 500 + 120 − 50 = 570. It needs Awake to have
    /// set spawner.
    /// </summary>
    public int GetSapphire()
    {
        return sapphire + spawner.sapphireInRun - sapphireUseInRun;
    }

    /// <summary>
    /// Falls back to the default slot name when the options singleton or its Options object is
    /// missing, so a key can still be built early in startup.
    /// </summary>
    private static string GetSelectedProfileForPending()
    {
        if (OptionsBinding.Instance != null && OptionsBinding.Instance.Options != null)
            return OptionsBinding.Instance.Options.GetString("SelectedProfile", SaveManager.defaultSlotName);
        return SaveManager.defaultSlotName;
    }

    /// <summary>
    /// Builds the profile-scoped key, e.g. "PendingDisconnectSapphire_" plus the slot name. If the
    /// scoped key is absent but an unscoped legacy key exists, the old value is moved into the
    /// scoped key and the old key is deleted. That move happens once, at the first access.
    /// </summary>
    private static string PendingKey()
    {
        var key = PendingDisconnectSapphirePrefKey + "_" + GetSelectedProfileForPending();
        if (!PlayerPrefs.HasKey(key) && PlayerPrefs.HasKey(PendingDisconnectSapphirePrefKey))
        {
            PlayerPrefs.SetInt(key, PlayerPrefs.GetInt(PendingDisconnectSapphirePrefKey, 0));
            PlayerPrefs.DeleteKey(PendingDisconnectSapphirePrefKey);
            PlayerPrefs.Save();
        }

        return key;
    }

    /// <summary>
    /// True for any nonzero stored value, negative ones included, whereas
    /// GetPendingDisconnectSapphire clamps negatives to 0.
    /// </summary>
    public static bool HasPendingDisconnectSapphire => PlayerPrefs.GetInt(PendingKey(), 0) != 0;

    /// <summary>
    /// Writes and flushes at once, so the amount survives the process being killed right after a
    /// disconnect.
    /// </summary>
    public static void SetPendingDisconnectSapphire(int amount)
    {
        PlayerPrefs.SetInt(PendingKey(), amount);
        PlayerPrefs.Save();
    }

    public static void ClearPendingDisconnectSapphire()
    {
        var key = PendingKey();
        if (!PlayerPrefs.HasKey(key))
            return;
        PlayerPrefs.DeleteKey(key);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// A clamped read, so a stored −40 reads as 0 here even though GrantPendingDisconnectSapphire
    /// applies the raw −40.
    /// </summary>
    public static int GetPendingDisconnectSapphire()
    {
        return Mathf.Max(0, PlayerPrefs.GetInt(PendingKey(), 0));
    }

    /// <summary>로드 시 대기분을 세이브에 반영하고 비웁니다.</summary>
    public static void GrantPendingDisconnectSapphire()
    {
        // Reads the raw value, so a negative pending amount (more spent than earned) is subtracted
        // from the save.
        var pending = PlayerPrefs.GetInt(PendingKey(), 0);
        // With nothing pending or no loaded save there is nothing to apply, but the key is still
        // removed so it cannot be applied later.
        if (pending == 0 || SaveManager.Current == null)
        {
            ClearPendingDisconnectSapphire();
            return;
        }

        var current = SaveManager.Current.GetInt("Sapphire", 0);
        // Clamped at zero: with 100 saved and −30 pending the result is 70, but with 10 saved and
        // −30 pending it is 0, not −20.
        var granted = Mathf.Max(0, current + pending);
        SaveManager.Current.SetInt("Sapphire", granted);
        SaveManager.Save();

        // Keeps the live local player's synced sapphire equal to the value just written, when that
        // player object already exists.
        if (NetworkClient.localPlayer != null && NetworkClient.localPlayer.TryGetComponent(out PlayerLocalDataStorage storage))
            storage.sapphire = granted;

        ClearPendingDisconnectSapphire();
    }

    public void StashPendingDisconnectSapphire()
    {
        // 게임오버 정산이 끝났으면(정상 종료) 이중 적립을 막기 위해 보류분을 쌓지 않는다
        if (runSapphireSettled)
        {
            Debug.Log("StashPendingDisconnectSapphire: skipped (run already settled at game over)");
            return;
        }

        var lc = GetComponent<LevelController>();
        var avatar = spawner != null ? spawner.PlayerAvatar : GetComponent<PlayerAvatar>();
        var earnedThisRun = UI_GameOverLabel.CalculateRunEarnedSapphire(lc, spawner, avatar);
        // Can be negative when more was spent than earned this run, e.g. 20 earned and 35 used
        // stores −15.
        var pending = earnedThisRun - sapphireUseInRun;
        SetPendingDisconnectSapphire(pending);
    }

    public void SetGoToEachOtherSessionOnGameOver()
    {
        Debug.Log("SetGoToEachOtherSessionOnGameOver");
        try
        {
            // Reset first so a node list without any session-switch node leaves NONE. When several
            // nodes set goToEachOtherSessionOnClear, the last one in the list decides between
            // LEAVE_LOBBY and GO_TO_EACH_OTHER_SESSION.
            goToEachOtherSessionOnGameOver_Local = GO_TO_EACH_OTHER_SESSION_ON_GAME_OVER_LOCAL_NONE;
            foreach (var node in GetCurrentMainQuestNode())
            {
                if (node.goToEachOtherSessionOnClear)
                {
                    if (node.leaveLobbyOnClear)
                        goToEachOtherSessionOnGameOver_Local = GO_TO_EACH_OTHER_SESSION_ON_GAME_OVER_LOCAL_LEAVE_LOBBY;
                    else
                        goToEachOtherSessionOnGameOver_Local = GO_TO_EACH_OTHER_SESSION_ON_GAME_OVER_LOCAL_GO_TO_EACH_OTHER_SESSION;
                }
            }

            Debug.Log($"goToEachOtherSessionOnGameOver_Local : {goToEachOtherSessionOnGameOver_Local}");
        }
        catch (Exception e)
        {
            Debug.LogError("PlayerLocalDataStorage SetGoToEachOtherSessionOnGameOver Error");
            Debug.LogError(e);
            Debug.LogError(e.StackTrace);
            Debug.LogException(e);
        }
    }

    private void Awake()
    {
        spawner = GetComponent<PlayerSpawner>();
        // Keeps the shared cursor's color matched to the player index whenever the spawner reports
        // a change on the client; undone in OnDestroy.
        spawner.OnPlayerIdxChangedClientside += ChangeCursorColor;
        avatar = GetComponent<PlayerAvatar>();
    }

    // Start is called before the first frame update
    private void Start()
    {
        // The cursor is created without a parent, so it outlives this object unless OnDestroy
        // destroys it. HandleCursorLocationChanged later re-parents it.
        myCursorObject = Instantiate(clientCursorPrefab);
        myCursorObject.SetPlayerIdx(spawner.currentPlayerIdx);

        thingLoopFxObject = Instantiate(thingLoopFxPrefab, transform);
        // Raised 1.5 units above the player's root and left inactive until a UI hook turns it on.
        thingLoopFxObject.transform.localPosition = new Vector3(0, 1.5f);
        thingLoopFxObject.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (myCursorObject)
        {
            Destroy(myCursorObject.gameObject);
            myCursorObject = null;
        }

        if (thingLoopFxObject)
        {
            Destroy(thingLoopFxObject.gameObject);
            thingLoopFxObject = null;
        }

        // Unsubscribing keeps the spawner's event from calling ChangeCursorColor on a destroyed
        // component.
        spawner.OnPlayerIdxChangedClientside -= ChangeCursorColor;
    }

    // Update is called once per frame
    private void Update()
    {
        // Only the owning client samples local UI and input state. Other peers see the results
        // only through the synced fields and their hooks.
        if (!authority) return;

        // UI busy state is sampled only on the ticks where uiThingTimer.Update returns true, i.e.
        // at the pace of its 1f period, and written only when it changed, to avoid needless sync
        // traffic.
        if (uiThingTimer.Update(Time.deltaTime))
        {
            var result = UIManager.Instance.doingUIThingValue > 0;
            if (doingSomeUIThings != result)
            {
                doingSomeUIThings = result;
            }
        }

        // Preparing state is sampled every frame, unlike the timed busy check above.
        var preparoingResult = UIManager.Instance.preparingUIThingsValue > 0;
        if (preparingUIThings != preparoingResult)
            preparingUIThings = preparoingResult;

        {
            // With a mouse the shared cursor follows the on-screen UI cursor. With a gamepad it
            // jumps to the selected UI element, and it stays put when nothing is selected.
            if (cursorLocation != 0 && myCursorObject && ControlsChangeHandler.Current)
            {
                if (ControlsChangeHandler.Current.IsUsingKeyboardAndMouse)
                {
                    myCursorObject.transform.position = UI_Cursor.Current.transform.position;
                }
                else
                {
                    if (EventSystem.current.currentSelectedGameObject)
                    {
                        myCursorObject.transform.position =
                            EventSystem.current.currentSelectedGameObject.transform.position;
                    }
                }

                // The owner's anchored position is what other peers apply in
                // HandleCursorPosChanged.
                cursorPos = myCursorObject.rectTransform.anchoredPosition;
            }
        }

        if (isRunningCountingDown)
        {
            // Entering battle cancels a pending countdown, which also halves any running velocity
            // through StopRun(false).
            if (avatar.IsInBattle)
            {
                // 전투 시작하면 달리기 바로 멈춰서(전투 중이면)
                StopRunningCountdown();
            }
            else
            {
                if (!isRunning)
                    if (runningCountdownTimer.Update(Time.deltaTime))
                    {
                        isRunning = true;
                        // Velocity is fixed at the moment running starts. For example, input (0.6,
                        // 0.8) × moveSpeed 5 × 1 × runSpeedMultiplier 1.5 gives (4.5, 6, 0). It
                        // does not follow later input.
                        runningVelocity = currentInput.normalized * avatar.moveSpeed * avatar.moveSpeedMultiplier * avatar.runSpeedMultiplier;
                    }
            }
        }

        // Each failed condition calls StopRunningCountdown, and each call halves runningVelocity.
        // If the avatar both cannot move and is in battle in one frame, a velocity of (4, 0) ends
        // at (1, 0).
        if (isRunning)
        {
            if (!avatar.CanMove)
            {
                // 갔다가 벽(등)에 막혀서 Span 0 나오는 경우에 달리기 멈추기
                StopRunningCountdown();
            }

            if (avatar.CanRun.IsFalse())
            {
                StopRunningCountdown();
            }

            if (avatar.IsInBattle)
            {
                StopRunningCountdown();
            }
        }
    }

    public void ChangeChapter(int chapter)
    {
        // Only forwards to listeners; no chapter is stored here.
        OnChapterChangedClientside?.Invoke(chapter);
    }

    public List<MainQuestNodeEntity> GetCurrentMainQuestNode()
    {
        return QuestDatabase.GetCurrentMainQuestNode(SaveManager.Current);
    }

    public void UpdateMainQuestProgress()
    {
        // Checks the highest hero meeting first, so a later meeting outranks earlier ones; its
        // TreeTalk switch adds one step. Meet_2 plus its TreeTalk gives 4, for example.
        var depth0CaveProgress = 0;
        if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_3", false))
            if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_3_TreeTalk", false))
                depth0CaveProgress = 6;
            else
                depth0CaveProgress = 5;
        else if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_2", false))
            if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_2_TreeTalk", false))
                depth0CaveProgress = 4;
            else
                depth0CaveProgress = 3;
        else if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_1", false))
            if (SwitchManager.GetDestinySwitch("DeepCave_Hero_Meet_1_TreeTalk", false))
                depth0CaveProgress = 2;
            else
                depth0CaveProgress = 1;
        
        // Written through the property so that the value syncs and HookMainQuestProgress fires.
        NetworkmainQuestProgress = CalculateMainQuestProgress(
            prologueClear: SwitchManager.GetDestinySwitch("PrologueClear", false),
            chapter2Clear: SwitchManager.GetDestinySwitch("Chapter2Clear", false),
            chapter1Clear: SwitchManager.GetDestinySwitch("Chapter1Clear", false),
            chapter2Complete: SwitchManager.GetDestinySwitch("Chapter2Complete", false),
            chapter1Complete: SwitchManager.GetDestinySwitch("Chapter1Complete", false),
            chapter3Begin: SwitchManager.GetDestinySwitch("Chapter3Begin", false),
            chapter3ClearPhase: depth0CaveProgress);

        // 11 is the highest value CalculateMainQuestProgress returns, reached when the cave phase
        // is 6 or above.
        if (mainQuestProgress == 11)
        {
            OnMainQuestProgressUpdatedAfterC4Clientside?.Invoke();
        }

        // Runs on every progress refresh, so weapon unlocks follow the current destiny switches.
        CheckWeaponUnlocked();
    }

    public void CheckWeaponUnlocked()
    {
        try
        {
            // Rebuilt from scratch so that no key is added twice. Sword and shield are always
            // unlocked, and each other weapon depends on its own destiny switch.
            isWeaponUnlocked.Clear();
            isWeaponUnlocked.Add(EWeaponType.SwordAndShield, true);
            if (SwitchManager.GetDestinySwitch("GreatswordUnlocked", false))
                isWeaponUnlocked.Add(EWeaponType.GreatSword, true);
            if (SwitchManager.GetDestinySwitch("DaggerUnlocked", false))
                isWeaponUnlocked.Add(EWeaponType.Dagger, true);
            if (SwitchManager.GetDestinySwitch("CrossbowUnlocked", false))
                isWeaponUnlocked.Add(EWeaponType.Crossbow, true);
            if (SwitchManager.GetDestinySwitch("KatanaUnlocked", false))
                isWeaponUnlocked.Add(EWeaponType.Katana, true);
            if (SwitchManager.GetDestinySwitch("StaffUnlocked", false))
                isWeaponUnlocked.Add(EWeaponType.Staff, true);
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
    }

    /// <summary>
    /// Maps story switches to a 0–11 step. No prologue gives 0. Any cave phase above 0 outranks the
    /// chapter flags: phases 1–5 give 6–10 and anything higher gives 11. With chapter 2 cleared,
    /// the step is 5 only when it is also complete and chapter 3 has begun, otherwise 4. With
    /// chapter 1 cleared, the step is 3 when complete, otherwise 2. If only the prologue is
    /// cleared, the result is 1.
    /// </summary>
    public static int CalculateMainQuestProgress(bool prologueClear, bool chapter2Clear, bool chapter1Clear, bool chapter2Complete, bool chapter1Complete, bool chapter3Begin, int chapter3ClearPhase)
    {
        if (!prologueClear)
            return 0;

        if (chapter3ClearPhase > 0)
        {
            if (chapter3ClearPhase == 1)
                return 6;
            if (chapter3ClearPhase == 2)
                return 7;
            if (chapter3ClearPhase == 3)
                return 8;
            if (chapter3ClearPhase == 4)
                return 9;
            if (chapter3ClearPhase == 5)
                return 10;
            return 11;
        }

        if (chapter2Clear)
        {
            if (!chapter2Complete)
                return 4;
            if (chapter3Begin)
                return 5;
            return 4;
        }

        if (chapter1Clear)
        {
            if (!chapter1Complete)
                return 2;
            return 3;
        }

        return 1;
    }

    public void SetDimensionPocket(IEnumerable<ItemMetadata> items, bool ignoreSave = false)
    {
        // items is enumerated twice, once by Count and once by the loop, so it must yield the same
        // sequence both times for the count and indexed keys to agree.
        SaveManager.Current.SetInt($"DimensionPocketCount", items.Count());

        var index = 0;
        foreach (var item in items)
        {
            SaveManager.Current.SetInt($"DimensionPocket{index}_InstanceID", item.instanceID);
            SaveManager.Current.SetInt($"DimensionPocket{index}_EntityID", item.entityID);
            SaveManager.Current.SetInt($"DimensionPocket{index}_Quantity", item.quantity);
            index++;
        }

        // With ignoreSave the values still change in SaveManager.Current but are not written to
        // disk yet.
        if(!ignoreSave)
            SaveManager.Save();
        UpdateDimensionPocket(items);
    }

    public void UpdateDimensionPocket(IEnumerable<ItemMetadata> items)
    {
        // Replaces rather than merges, so the synced list mirrors exactly the given items.
        dimensionPocketItem.Clear();
        foreach (var item in items)
        {
            dimensionPocketItem.Add(item.entityID);
        }
    }

    public void UpdateFruitSkewerBonus()
    {
        fruitSkewerBonus.Clear();
        var count = SaveManager.Current.GetInt("FruitSkewer_FruitCount", 0);
        for (var i = 0; i < count; i++)
        {
            var categoryName = SaveManager.Current.GetString($"FruitSkewer_Fruit{i}_Category", "");
            var weight = SaveManager.Current.GetInt($"FruitSkewer_Fruit{i}_Value", 0);
            // Entries whose category is not in ItemDatabase are skipped. The loop still advances,
            // so saved indices need not be contiguous with the list.
            if (ItemDatabase.FindItemCategory(categoryName) == null)
                continue;
            fruitSkewerBonus.Add(new GridInventory.ItemDropBonusData
            {
                categoryName = categoryName,
                weight = weight
            });
        }

        // Defaults to 1 when the save has no value.
        adaptiveItemDropBonus = SaveManager.Current.GetInt("FruitSkewer_AdaptiveItemDropBonus", 1);
    }

    /// <summary>
    /// Runs on the client that owns this player. It gathers the whole saved profile and sends it to
    /// the server in the single CmdSetDefaultPlayerData call at the end.
    /// </summary>
    public override void OnStartAuthority()
    {
        base.OnStartAuthority();

        Debug.Log("Load Player Data From Player's Local Storage");

        // Runs first; it also refreshes weapon unlocks before the command is sent.
        UpdateMainQuestProgress();

        var playerName = SaveManager.Current.GetString("PlayerName", "HOST");
        defaultWeapon = SaveManager.Current.GetInt("StartingWeaponID", 0);
        defaultCostume = SaveManager.Current.GetString("PlayerCostume", "PinkRabbit");
        var costume = CostumeDatabase.FindCostumeByID(defaultCostume);
        // If the costume ID is unknown, defaultCostumeSkin keeps its current value. Otherwise the
        // skin saved for that costume is used, falling back to the costume's default skin.
        if (costume)
        {
            var currentSkin =
                CostumeDatabase.GetCostumeSkinByID(
                    SaveManager.Current.GetString($"PlayerCostume_CurrentSkin_{costume.id}", ""));
            if (currentSkin != null)
            {
                defaultCostumeSkin = currentSkin.skinID;
            }
            else
            {
                defaultCostumeSkin = CostumeDatabase.FindDefaultCostumeSkin(defaultCostume).skinID;
            }
        }

        sapphire = SaveManager.Current.GetInt("Sapphire", 0);
        // A stored value below −2,100,000,000 is shifted up by int.MaxValue. For example,
        // −2,147,483,000 becomes 647.
        if (sapphire < -2100000000)
        {
            sapphire = sapphire + 2147483647;
        }

        var equippedFarmAbilityCount = SaveManager.Current.GetInt("EquippedFarmAbilityCount", 0);
        var equippedFarmAbilities = new int[equippedFarmAbilityCount];
        for (var i = 0; i < equippedFarmAbilityCount; i++)
        {
            // Missing slots read as −1, and the array length equals the saved count.
            var farmAbilityID = SaveManager.Current.GetInt($"EquippedFarmAbility{i}", -1);
            equippedFarmAbilities[i] = farmAbilityID;
        }
        
        var farmAbilities = FarmAbilityDatabase.FindAbilitiesByType(FarmAbility.Type.Small);
        var farmAbilityExps = new List<FarmAbilityExpData>();
        foreach (var farmAbility in farmAbilities)
        {
            farmAbilityExps.Add(new FarmAbilityExpData
            {
                id = farmAbility.id,
                exp = SaveManager.Current.GetInt($"FarmAbility{farmAbility.id}Exp", 0)
            });
        }

        var passives = PassiveDatabase.GetAll();
        var passiveDatas = new List<PlayerAvatar.PassiveStatSaveData>();
        foreach (var passive in passives)
        {
            var passivePoint = SaveManager.Current.GetInt($"PassivePoint_{passive.id}", 0);
            if (passivePoint > 0)
            {
                passiveDatas.Add(new PlayerAvatar.PassiveStatSaveData
                {
                    id = passive.id,
                    point = passivePoint
                });
            }
        }

        var inscriptions = new List<DestinyInscriptionPurchaseData>();
        foreach (var e in TreeShopItemDatabase.GetAll())
        {
            // Auto items count as bought once when they have no switch name or their switch is on.
            // The other items use their saved purchase count and are sent only when it is above
            // zero.
            if (e.group == TreeShopItemEntity.EGroup.Auto)
            {
                if (string.IsNullOrWhiteSpace(e.autoSwitchName)
                    || SwitchManager.GetDestinySwitch(e.autoSwitchName, default(bool)))
                {
                    inscriptions.Add(new DestinyInscriptionPurchaseData
                    {
                        id = e.id,
                        purchasedCount = 1
                    });
                }
            }
            else
            {
                var purchasedCount = SaveManager.Current.GetInt($"TreeShopItem_{e.id}_PurchasedCount", 0);
                if (purchasedCount > 0)
                {
                    inscriptions.Add(new DestinyInscriptionPurchaseData
                    {
                        id = e.id,
                        purchasedCount = purchasedCount
                    });
                }
            }
        }

        startingPotionLV1Count = 0;
        if (SwitchManager.GetDestinySwitch("StartingPotionLV1", false))
            startingPotionLV1Count = 1;

        potionStorageCount = SwitchManager.GetDestinySwitch("PotionStorageUnlocked", false) ? 2 : 0;
        convertSephiriteToDice = SwitchManager.GetDestinySwitch("ConvertSephiriteToDiceUnlocked", false) ? 1 : 0;

        // This local list shadows the synced field. It holds bought pocket-dimension item IDs and
        // is what the command receives. The saved pocket slots below go into the synced field
        // through this.
        var dimensionPocketItem = new List<int>();
        foreach (var item in ItemDatabase.GetAllPocketDimensionItems())
        {
            var purchase = SaveManager.Current.GetInt($"PocketDimension_Item_{item.id}_Buy", 0);
            if (purchase == 1)
                dimensionPocketItem.Add(item.id);
        }

        {
            var dimensionPocketCount = SaveManager.Current.GetInt($"DimensionPocketCount", 0);
            for (var i = 0; i < dimensionPocketCount; i++)
            {
                var instanceID = SaveManager.Current.GetInt($"DimensionPocket{i}_InstanceID", -1);
                var entityID = SaveManager.Current.GetInt($"DimensionPocket{i}_EntityID", -1);
                var itemQuantity = SaveManager.Current.GetInt($"DimensionPocket{i}_Quantity", 1);
                // A slot with a missing entity ID (−1) is skipped.
                if (entityID >= 0)
                    this.dimensionPocketItem.Add(entityID);
            }
        }

        // Must run before the command, which sends fruitSkewerBonus and adaptiveItemDropBonus.
        UpdateFruitSkewerBonus();

        deathCount = (short)SaveManager.Current.GetInt("DeathCount", 0);

        // Stays 0 when Steamworks has not been initialized.
        var playerSteamID = 0UL;
        if (HeathenEngineering.SteamworksIntegration.API.App.Initialized)
        {
            playerSteamID = HeathenEngineering.SteamworksIntegration.UserData.Me.SteamId;
        }
        else
        {
            Debug.Log("스팀 초기화 안되어 있음. ID 초기화 스킵");
        }

        var playerGuid = BratavexNetworkAuthenticator.GetMyPlayerGuid();
        
        var costumesClearedList = new List<string>();
        foreach (var costumeEntity in CostumeDatabase.GetAll())
        {
            var clearLevel = SaveManager.Current.GetInt($"CostumeCleared_{costumeEntity.id}", 0);
            if (clearLevel > 0)
            {
                costumesClearedList.Add(costumeEntity.id);
            }
        }
        
        var hardModeReceivedReward = SaveManager.Current.GetString("HardModeReceivedReward", "");

        CheckWeaponUnlocked();
        
        // Stays 0 when the lookup is skipped or throws.
        var earliestPurchaseUnixTime = 0U;
        
        try
        {
            // 스팀 가족나누기 또는 무료 주말로 다운로드 받은 경우에는 earliest purchase time을 가져오는 Steamworks API 호출하지 않음
            if (SingletonObject.Find("SteamManager") &&
                HeathenEngineering.SteamworksIntegration.API.App.Initialized &&
                !Steamworks.SteamApps.BIsSubscribedFromFamilySharing() &&
                !Steamworks.SteamApps.BIsSubscribedFromFreeWeekend())
            {
                earliestPurchaseUnixTime = Steamworks.SteamApps.GetEarliestPurchaseUnixTime(Steamworks.SteamUtils.GetAppID());
            }
        }
        catch (Exception e)
        {
            Debug.LogError(e);
        }
        
        spawner.CmdSetDefaultPlayerData(playerSteamID, playerGuid, playerName,
            defaultWeapon, defaultCostume, defaultCostumeSkin,
            farmAbilityExps.ToArray(), inscriptions.ToArray(), equippedFarmAbilities, this.potionStorageCount,
            this.convertSephiriteToDice, dimensionPocketItem.ToArray(),
            passiveDatas.ToArray(), startingPotionLV1Count, costumesClearedList.ToArray(), hardModeReceivedReward, fruitSkewerBonus.ToArray(), adaptiveItemDropBonus, earliestPurchaseUnixTime);
    }

    private void HandleCursorPosChanged(Vector2 oldValue, Vector2 newValue)
    {
        // The owner drives cursorPos from Update. Other peers only apply the synced position to
        // their copy of the cursor.
        if (!authority)
        {
            if (myCursorObject)
            {
                myCursorObject.rectTransform.anchoredPosition = newValue;
            }
        }
    }

    public void OnFloorRenderFinalizedVeryFirst(string floorGuid)
    {
        // When leaveLobbyMessageFlag is 1, the saved last session is dropped before the rejoin
        // check below, so the rejoin panel cannot open for it.
        if ((NetworkManager.singleton as BratavexNetworkManager).leaveLobbyMessageFlag == 1)
        {
            // 저장된 마지막 세션을 지웁니다.
            SteamInvitation.ClearLastSession();
        }
        
        // 호스트에서만, 마지막 세션이 남아 있으면 재접속 패널을 엽니다.
        if (NetworkServer.active && SteamInvitation.HasLastSession)
        {
            UIManager.Instance.GetElement<UI_MultiplayerRejoinPanel>().Open();
        }
        
        try
        {
            var isDungeon = DungeonManager.Instance.dungeonEnvironment.GetValueOrDefault("IsInDungeon", 0);
            if (isDungeon != 0)
            {
                // Runs only inside a dungeon. A run saved with an older version than
                // SaveManager.SaveVersion, or with no version at all (−1), triggers the long-click
                // confirmation.
                var saveVersion = SaveManager.CurrentRun.GetInt("SaveVersion", -1);;
                if (saveVersion < SaveManager.SaveVersion)
                {
                    Debug.LogError($"Save version is different from the current version. Save version: {saveVersion}, Current version: {SaveManager.SaveVersion}");
                    UIManager.Instance.GetElement<UI_MessageBoxHolder>().OpenYes_LongClick(differentSaveVersionMessage.ToString(), () =>
                    {
                        if (DungeonManager.Instance)
                        {
                            DungeonManager.Instance.isGiveUpRun = true; 
                        }
                        // 모든 플레이어 사망 처리
                        foreach (var connection in NetworkServer.connections.ToList())
                        {
                            if (connection.Value.identity)
                            {
                                var pa = connection.Value.identity.GetComponent<PlayerAvatar>();
                                if (pa)
                                {
                                    pa.Die(2, null);
                                }
                            }
                        }
                    });
                }
            }
            
        }
        catch (Exception e)
        {
            Debug.LogError($"OnFloorRenderFinalizedVeryFirst : {e.Message}");
        }
    }

    public void OnFloorRenderFinalized(string floorGuid)
    {
        Debug.Log($"OnFloorRenderFinalized : {floorGuid}");
        // Everything below runs only outside a dungeon.
        if (spawner.PlayerAvatar.isInDungeon == 0)
        {
            UpdateMainQuestProgress();
            try
            {
                var rejoin = UIManager.Instance.GetElement<UI_MultiplayerRejoinPanel>();
                // Rewards and popups wait while the rejoin panel is open.
                if (!rejoin || !rejoin.IsOpened)
                {
                    var rewarded = false;
                    foreach (var treeShopRewardByDestinySwitch in treeShopRewardByDestinySwitch)
                    {
                        if (!string.IsNullOrWhiteSpace(treeShopRewardByDestinySwitch.destinySwitchName) && SwitchManager.GetDestinySwitch(treeShopRewardByDestinySwitch.destinySwitchName, default(bool)))
                        {
                            var itemStorage = GetComponent<TreeShopItemStorage>();
                            // CanBuyItem keeps each reward from being granted again once bought.
                            // Each qualifying entry opens its own purchase panel.
                            if (itemStorage && itemStorage.CanBuyItem(treeShopRewardByDestinySwitch.treeShopReward))
                            {
                                rewarded = true;
                                itemStorage.BuyItem(treeShopRewardByDestinySwitch.treeShopReward.id);
                                UIManager.Instance.GetElement<UI_TreeShopPurchasePanel>()
                                    .Open(treeShopRewardByDestinySwitch.treeShopReward);
                            }
                        }
                    }

                    // Shown only when no reward panel opened on this floor. The Opened switch is
                    // set right after, so the popup appears once.
                    if (!rewarded && SwitchManager.GetDestinySwitch("Chapter6_Victory", default(bool)) && !SwitchManager.GetDestinySwitch("Chapter6_Victory_Opened", default(bool)))
                    {
                        UIManager.Instance.GetElement<UI_MessageBoxHolder>()
                            .OpenEarlyAccessPopup();
                        SwitchManager.SetDestinySwitch("Chapter6_Victory_Opened", true);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"OnFloorRenderFinalized : {e.Message}");
            }
        }
    }

    /// <summary>
    /// Calls the hook itself with the prior value, so the cursor object is re-parented or hidden
    /// within this call.
    /// </summary>
    public void SerCursorLocation(int value)
    {
        var oldValue = cursorLocation;
        cursorLocation = value;
        HandleCursorLocationChanged(oldValue, value);
    }

    private void HandleCursorLocationChanged(int oldValue, int newValue)
    {
        // Location values other than 0 and 1 leave the cursor as it is. Unparenting on 0 takes it
        // off the world map's pool.
        if (newValue == 0)
        {
            // 위치가 없으면 커서를 끄기
            if (myCursorObject)
            {
                myCursorObject.transform.SetParent(null, false);
                myCursorObject.gameObject.SetActive(false);
            }
        }
        else if (newValue == 1 && myCursorObject)
        {
            var worldMap = UIManager.Instance.GetElement<UI_NewWorldMapPanel>();
            myCursorObject.transform.SetParent(worldMap.cursorPool, false);
            // Hidden on the owner, who already sees the regular UI cursor, and shown on other
            // peers.
            myCursorObject.gameObject.SetActive(!authority);
        }
    }
    
    #region Additional Data

    public void UpdateLv1PotionCount()
    {
        // Same rule as in OnStartAuthority, for re-deriving the count after the switch changes.
        startingPotionLV1Count = 0;
        if (SwitchManager.GetDestinySwitch("StartingPotionLV1", false))
            startingPotionLV1Count = 1;
    }

    #endregion

    private void ChangeCursorColor(int playerIdx)
    {
        if (myCursorObject)
        {
            myCursorObject.SetPlayerIdx(playerIdx);
        }
    }

    public void Move(Vector2 dir)
    {
        // Input is stored normalized, so only direction syncs; a zero vector stays zero.
        currentInput = dir.normalized;
        isInputReceived = true;
    }

    public void Stop()
    {
        currentInput = Vector2.zero;
        isInputReceived = false;
    }

    public void StartRunningCountdown()
    {
        if (avatar.IsInBattle) // 전투 중엔 달리기 x
            return;

        // Calling this again while a countdown is running does not restart the delay.
        if (!isRunningCountingDown)
        {
            isRunningCountingDown = true;
            runningCountdownTimer.SetTimer(0f);
        }
    }

    public void StopRunningCountdown()
    {
        if (isRunningCountingDown)
        {
            isRunningCountingDown = false;
            runningCountdownTimer.SetTimer(0f);
        }

        StopRun(false);
    }

    public void StopRun(bool forced = true)
    {
        isRunning = false;
        if (!forced)
        {
            // An unforced stop halves the speed instead of zeroing it, e.g. (4, 0, 0) becomes (2,
            // 0, 0).
            runningVelocity /= 2;
        }
        else
        {
            runningVelocity = Vector3.zero;
        }
    }
    
    [Client]
    public void PurchasePocketDimensionItem(int itemID, bool acquireItem)
    {
        // Each item is recorded and sent to the server once per session. Repeated purchases are
        // ignored until SavePocketDimensionItem empties the list.
        if(purchasedPocketDimensionItem.Contains(itemID))
            return;
            
        purchasedPocketDimensionItem.Add(itemID);
        spawner.CmdBuyPocketDimensionItem(itemID, acquireItem);
    }

    [Client]
    public void SavePocketDimensionItem(SaveData data)
    {
        foreach (var itemID in purchasedPocketDimensionItem)
        {
            // OnStartAuthority treats exactly 1 under this key as bought.
            data.SetInt($"PocketDimension_Item_{itemID}_Buy", 1);
        }
            
        // Cleared after writing, so the next save writes only purchases made since.
        purchasedPocketDimensionItem.Clear();
    }

    public event Action<int> OnMainQuestProgressChangedClientside;
    
    public event Action OnMainQuestProgressUpdatedAfterC4Clientside;

    public event Action<int> OnChapterChangedClientside;

    private void HookDoingSomeUIThingValue(bool oldValue, bool newValue)
    {
        // The owner never shows its own busy effect. Other peers show it while the player is
        // either busy or preparing, so clearing one flag keeps the effect while the other is still
        // set.
        if (authority) return;

        if (thingLoopFxObject)
            thingLoopFxObject.gameObject.SetActive(newValue || preparingUIThings);
    }

    private void HookPreparingUIThingsValue(bool oldValue, bool newValue)
    {
        if (authority) return;

        if (thingLoopFxObject)
            thingLoopFxObject.gameObject.SetActive(doingSomeUIThings || newValue);
    }

    #region Syncvar Hooks
    
    /// <summary>
    /// Forwards every synced change of mainQuestProgress, including those set through
    /// NetworkmainQuestProgress in UpdateMainQuestProgress.
    /// </summary>
    private void HookMainQuestProgress(int oldValue, int newValue)
    {
        OnMainQuestProgressChangedClientside?.Invoke(newValue);
    }

    #endregion
}
